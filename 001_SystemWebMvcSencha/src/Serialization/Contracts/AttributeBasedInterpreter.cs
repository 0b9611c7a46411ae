/*
 * Builds TypeInfo descriptions of types for serialization, driven by attribute types that a
 * subclass chooses through GetAttributeType. Interpret caches each TypeInfo in the DataContract
 * and recurses into the base type and every referenced type: member types, clarified member types,
 * types named by reference attributes, generic arguments and element types. Members pass through a
 * filter in which an ignore attribute excludes, an include attribute includes, and unmarked
 * members follow a per-type default strategy. Subclasses override the Extract hooks to read names,
 * converters, clarified types and references from attributes; the base class handles only
 * TypeConverterAttribute.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.ComponentModel;

namespace System.Web.Mvc.Sencha.Serialization.Contracts
{
    public abstract class AttributeBasedInterpreter : MetadataInterpreter
    {
        /// <summary>
        /// Decides the fate of members that carry neither an ignore nor an include attribute;
        /// members with either attribute are settled by IsIncluded regardless of strategy.
        /// </summary>
        protected enum MemberSelectionStrategy : byte
        {
            IgnoreAllThenInclude = 0,
            IncludeAllThenIgnore = 1,
        }
        
        public override TypeInfo Interpret(DataContract contract, MetadataDescriptor descriptor, Type contractedType)
        {
            TypeInfo info;
            // A cached TypeInfo is returned as is, which also ends recursion for types that refer
            // to themselves or to each other.
            if (contract.TryGetKnownType(contractedType, out info))
            {
                return info;
            }

            #region Setup type info

            info = new TypeInfo(contractedType);
            info.ReferencedTypes = new List<TypeInfo>(100);
            info.Heirs = new List<TypeInfo>(10);
            info.Members = new List<MemberInfo>(20);

            // setup type
            Type ct = contractedType;
            info.IsArray = ct.IsArray;
            info.IsISerializable = ct.IsSerializable;
            info.IsPrimitive = ct.IsPrimitive;
            info.IsReference = !ct.IsValueType;
            info.IsValueType = ct.IsValueType;
            // Reference types and closed Nullable<T> count as nullable, so string and int? are
            // nullable and int is not.
            info.IsNullable = (info.IsReference || (ct.IsGenericType && (ct.GetGenericTypeDefinition() == typeof(Nullable<>))));
            info.CanBeInstantiated = (!ct.IsAbstract && !ct.IsInterface);

            // Walks the base chain up to object or, for interfaces, stops at once because their
            // BaseType is null; the parent records this type among its heirs.
            if (ct.BaseType != null)
            {
                info.ParentType = this.Interpret(contract, descriptor, ct.BaseType);
                info.ParentType.Heirs.Add(info);
            }

            string altName = descriptor.GetName(contractedType);
            // altName is passed by ref because GetAltNames may replace it with the last alias
            // found, moving the original name into the alternatives.
            ICollection<string> altNames = GetAltNames(descriptor, contractedType, ref altName);

            info.Name = altName;
            info.AlternativeNames = altNames; 
            info.Attributes = descriptor.GetAttributes(contractedType);

            // The type is registered before its members and references are interpreted, so a
            // member whose type is this same type hits the cache instead of recursing forever.
            contract.AddTypeInfo(contractedType, info);

            // The strategy is computed once per type from all its members and then applied to each
            // member.
            MemberSelectionStrategy strategy = DetermineSelectionStrategy(descriptor, contractedType);

            // setup members
            foreach (object metadataMember in descriptor.GetMembers(contractedType))
            {
                if (!IsIncluded(descriptor, metadataMember, strategy))
                {
                    continue;
                }
                altName = descriptor.GetName(metadataMember);
                altNames = GetAltNames(descriptor, metadataMember, ref altName);
                MemberInfo member = new MemberInfo(metadataMember, descriptor.GetMemberInvoker(metadataMember));
                member.Name = altName;
                member.AlternativeNames = altNames; 
                member.Converter = GetConverter(descriptor, metadataMember);
                member.IsReadOnly = descriptor.IsMemberReadOnly(metadataMember);
                member.MemberType = descriptor.GetMemberType(metadataMember);
                member.AlternativeMemberTypes = GetAlternativeMemberTypes(descriptor, metadataMember);
                member.Attributes = descriptor.GetAttributes(metadataMember);
                info.Members.Add(member);
            }
            #endregion

            #region Setup referenced types
            ICollection<Type> refTypes = FindReferences(contractedType, info);

            foreach (Type refType in refTypes)
            {
                TypeInfo ti = this.Interpret(contract, descriptor, refType);

                // The same type can come from several members or attributes, so Contains keeps
                // each referenced TypeInfo once.
                if (!info.ReferencedTypes.Contains(ti))
                {
                    info.ReferencedTypes.Add(ti);
                }
            }

            // The lists are wrapped read-only only after all members and references are added; the
            // casts rely on these still being the List instances created above.
            info.Members = (info.Members as List<MemberInfo>).AsReadOnly();
            info.ReferencedTypes = (info.ReferencedTypes as List<TypeInfo>).AsReadOnly(); 
 
            return info;
            #endregion
        }

        /// <summary>
        /// Gathers candidate types: every member type and clarified type, types pulled from
        /// reference attributes on the type or its members, generic arguments and element types.
        /// The returned list can hold repeats.
        /// </summary>
        private ICollection<Type> FindReferences(Type contractedType, TypeInfo info)
        {
            #region [ find candidates ]
            Type refAttrType = GetAttributeType(ContractAttributeKind.Reference);
            List<Attribute> candidates = new List<Attribute>(100);
            List<Type> references = new List<Type>(100);

            candidates.AddRange(info.Attributes);
            foreach (MemberInfo member in info.Members)
            {
                candidates.AddRange(member.Attributes);
                references.Add(member.MemberType);
                references.AddRange(member.AlternativeMemberTypes);
            }
            #endregion

            #region [ collect references ]
            Type[] extracted;
            foreach (Attribute refAttribute in candidates)
            {
                Type t = refAttribute.GetType();

                // When the subclass defines no reference attribute kind, refAttrType is null and
                // no attribute contributes.
                if (refAttrType == null || !refAttrType.IsAssignableFrom(t))
                {
                    continue;
                }

                extracted = null;
                // The contracted type itself is passed as the metadata member, so an override can
                // look up methods on it.
                if (!this.ExtractReferences(refAttribute, contractedType, ref extracted))
                {
                    continue;
                }

                references.AddRange(extracted); 
            }

            #endregion

            if (contractedType != null)
            { 
                Type ct = contractedType;

                #region [ add generics args ]
                // Only closed generics add arguments, e.g. List<int> adds int; an open
                // definition's arguments are generic parameters.
                if (ct.IsGenericType && !ct.IsGenericTypeDefinition)
                {
                    references.AddRange(ct.GetGenericArguments());
                }
                #endregion

                #region [ add element types ]
                // Arrays, pointers and by-ref types add their element, e.g. int[] adds int.
                if (ct.HasElementType)
                {
                    references.Add(ct.GetElementType());
                }
                #endregion
            }

            return references;
        }

        /// <summary>
        /// Collects distinct, non-empty names from name attributes. If any exist, the last becomes
        /// the primary name and the previous primary joins the alternatives: base "Foo" with
        /// attribute names "a" and "b" gives [Foo, a, b], then baseName becomes "b" and the
        /// alternatives are [Foo, a].
        /// </summary>
        private ICollection<string> GetAltNames(MetadataDescriptor descriptor, object metadataMember, ref string baseName)
        {
            Type attrType = GetAttributeType(ContractAttributeKind.NameAlternation);

            if (attrType == null)
            {
                // Without a name attribute kind there are no alternatives and baseName is left
                // unchanged.
                return new string[0];
            }

            List<string> names = new List<string>(10);
            string altName; 
            foreach (Attribute attribute in descriptor.GetAttributes(metadataMember))
            {
                Type t = attribute.GetType();

                if (!attrType.IsAssignableFrom(t))
                {
                    continue;
                }

                altName = String.Empty;
                if (!this.ExtractName(attribute, metadataMember, ref altName))
                {
                    continue;
                }

                // Repeated names and empty names are dropped, so an attribute without a usable
                // name has no effect.
                if (names.Contains(altName))
                {
                    continue;  
                }

                if (String.IsNullOrEmpty(altName))
                {
                    continue;
                }

                names.Add(altName);
            }

            if (names.Count > 0)
            {
                names.Insert(0, baseName);
                baseName = names[names.Count - 1];
                names.Remove(baseName);  
            }

            return names.AsReadOnly();
        }

        private TypeConverter GetConverter(MetadataDescriptor descriptor, object metadataMember)
        {
            // Without a converter attribute kind the converter comes from TypeDescriptor for the
            // member's type.
            Type convAttrType = GetAttributeType(ContractAttributeKind.Convertor);

            if (convAttrType == null)
            {
                return System.ComponentModel.TypeDescriptor.GetConverter(descriptor.GetMemberType(metadataMember)); 
            }

            Type convType = null;

            foreach (Attribute convAttr in descriptor.GetAttributes(metadataMember))
            {
                if (!convAttrType.IsAssignableFrom(convAttr.GetType()))
                {
                    continue;
                }
                // The first attribute that yields a converter type wins; later ones are not
                // examined.
                if (this.ExtractTypeConverter(convAttr, metadataMember, ref convType))
                {
                    break;
                }
            }
            if (convType != null)
            {
                // The named type needs a public parameterless constructor, and the cast throws if
                // it does not derive from TypeConverter.
                return (TypeConverter)Activator.CreateInstance(convType); 
            }
            else
            {
                return System.ComponentModel.TypeDescriptor.GetConverter(descriptor.GetMemberType(metadataMember)); 
            }
        }

        /// <summary>
        /// Returns the types that clarification attributes name for a member. If no attribute
        /// matches, the result is an empty array; the list is created on the first matching
        /// attribute, so it can stay empty if no extraction succeeds.
        /// </summary>
        private ICollection<Type> GetAlternativeMemberTypes(MetadataDescriptor descriptor, object metadataMember)
        {
            Type clarAttrType = GetAttributeType(ContractAttributeKind.TypeClarification);

            if (clarAttrType == null)
            {
                return Type.EmptyTypes;
            }

            List<Type> res = null;

            Type clTyp;
            foreach (Attribute clarAttr in descriptor.GetAttributes(metadataMember))
            {
                Type t = clarAttr.GetType();

                if (!clarAttrType.IsAssignableFrom(t))
                {
                    continue;
                }

                if (res == null)
                {
                    res = new List<Type>(10);
                }

                clTyp = null;
                if (this.ExtractTypeClarification(clarAttr, metadataMember, ref clTyp))
                { 
                    res.Add(clTyp);
                }
            }

            return res ?? (ICollection<Type>)Type.EmptyTypes;
        }

        /// <summary>
        /// Counts ignore and include attributes over all members of the type. Only when include
        /// attributes exist and no ignore attribute appears are unmarked members excluded; for
        /// example, members marked only with include attributes give IgnoreAllThenInclude, and a
        /// single ignore attribute anywhere switches to IncludeAllThenIgnore.
        /// </summary>
        private MemberSelectionStrategy DetermineSelectionStrategy(MetadataDescriptor descriptor, Type contractedType)
        {
            Type ignAtrrType = GetAttributeType(ContractAttributeKind.MemberIgnore);
            Type inclAtrrType = GetAttributeType(ContractAttributeKind.MemberInclude);

            int countIgn = 0, countIncl = 0;

            foreach (object mi in descriptor.GetMembers(contractedType))
            {
                foreach (Attribute attr in descriptor.GetAttributes(mi))
                {
                    if (ignAtrrType != null && ignAtrrType.IsAssignableFrom(attr.GetType()))
                    {
                        countIgn++;
                    }
                    if (inclAtrrType != null && inclAtrrType.IsAssignableFrom(attr.GetType()))
                    {
                        countIncl++;
                    }
                }
            }

            MemberSelectionStrategy res = (countIgn > 0 || countIncl == 0
                                              ? MemberSelectionStrategy.IncludeAllThenIgnore
                                              : MemberSelectionStrategy.IgnoreAllThenInclude);
            // A subclass gets the last word on the computed strategy.
            this.OverrideSelectionStrategy(ref res);
            return res;
        }

        private bool IsIncluded(MetadataDescriptor descriptor, object metadataMember, MemberSelectionStrategy strategy)
        {
            Type ignAtrrType = GetAttributeType(ContractAttributeKind.MemberIgnore);
            Type inclAtrrType = GetAttributeType(ContractAttributeKind.MemberInclude);

            // With neither attribute kind defined every member is included.
            if (ignAtrrType == null && inclAtrrType == null)
            {
                return true;
            }

            bool? res = null;
            foreach (Attribute attr in descriptor.GetAttributes(metadataMember))
            {
                if (ignAtrrType != null && ignAtrrType.IsAssignableFrom(attr.GetType()))
                {
                    // An ignore attribute excludes the member at once, even if the same member
                    // also carries an include attribute.
                    return false;
                }
                if (inclAtrrType != null && inclAtrrType.IsAssignableFrom(attr.GetType()))
                {
                    res = true;
                }
            }

            // An include attribute decides inclusion; otherwise the type's strategy does.
            return res ?? (strategy == MemberSelectionStrategy.IncludeAllThenIgnore); 
        }

        /// <summary>
        /// The base class maps only the converter kind; null for every other kind turns off that
        /// feature in the callers above.
        /// </summary>
        protected virtual Type GetAttributeType(ContractAttributeKind kind)
        {
            if (kind == ContractAttributeKind.Convertor)
            {
                return typeof(TypeConverterAttribute); 
            }
            return null;
        }
 
        /// <summary>
        /// By default no references are extracted.
        /// </summary>
        protected virtual bool ExtractReferences(Attribute typeRefAttribute, object metadataMember, ref Type[] references)
        {
            references = null;
            return false; 
        }

        protected virtual bool ExtractTypeConverter(Attribute typeConverterAttribute, object metadataMember, ref Type typeConverter)
        {
            #region [ handle System.ComponentModel.TypeConverterAttribute ]
            TypeConverterAttribute tca = typeConverterAttribute as TypeConverterAttribute;
            if (tca != null)
            {
                // An empty converter type name yields nothing, so GetConverter goes on to the next
                // attribute.
                if (String.IsNullOrEmpty(tca.ConverterTypeName))
                {
                    return false;
                }
                // Passing true makes Type.GetType throw when the name cannot be resolved, instead
                // of silently returning null.
                typeConverter = Type.GetType(tca.ConverterTypeName, true);
                return true;
            }
            #endregion

            return false;
        }

        /// <summary>
        /// By default no attribute supplies a name, so types and members keep the descriptor's
        /// names.
        /// </summary>
        protected virtual bool ExtractName(Attribute nameAttribute, object metadataMember, ref string name)
        {
            return false; 
        }

        /// <summary>
        /// By default no clarified member types are extracted.
        /// </summary>
        protected virtual bool ExtractTypeClarification(Attribute typeSpecAttribute, object metadataMember, ref Type typeSpec)
        {
            return false; 
        }

        /// <summary>
        /// Hook for subclasses; the default keeps the computed strategy.
        /// </summary>
        protected virtual void OverrideSelectionStrategy(ref MemberSelectionStrategy strategy)
        {
        }
    }
}
