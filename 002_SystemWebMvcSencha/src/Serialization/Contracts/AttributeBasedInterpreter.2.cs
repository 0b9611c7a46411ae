namespace System.Web.Mvc.Sencha.Serialization.Contracts {
    using System.Collections.Generic;
    using System.ComponentModel;

    /// <summary>
    /// Provides a base class for implementing attribute-based interpreters.
    /// </summary>
    public abstract class AttributeBasedInterpreter : MetadataInterpreter {

        /// <summary>
        /// Interprets contracted type, including heirs, members and type references, and provides information about them.
        /// </summary>
        /// <param name="contract">The host contract for contract type information to append into.</param>
        /// <param name="descriptor">The metadata descriptor to use for fetching metadata information.</param>
        /// <param name="contractedType">The contracted type to inspect.</param>
        /// <returns>Information about a contracted type.</returns>
        public override TypeInfo Interpret(DataContract contract, MetadataDescriptor descriptor, Type contractedType) {
            TypeInfo info;
            if(contract.TryGetKnownType(contractedType, out info)) {
                return info;
            }

            info = new TypeInfo(contractedType);
            info.ReferencedTypes = new List<TypeInfo>(100);
            info.Heirs = new List<TypeInfo>(10);
            info.Members = new List<MemberInfo>(20);

            Type metaType = contractedType;
            info.IsArray = metaType.IsArray;
            info.IsISerializable = metaType.IsSerializable;
            info.IsPrimitive = metaType.IsPrimitive;
            info.IsReference = !metaType.IsValueType;
            info.IsValueType = metaType.IsValueType;
            info.IsNullable = (info.IsReference) ||
                              (metaType.IsGenericType && metaType.GetGenericTypeDefinition() == typeof(Nullable<>));
            info.CanBeInstantiated = !metaType.IsAbstract && !metaType.IsInterface;
            if(metaType.BaseType != null) {
                info.ParentType = Interpret(contract, descriptor, metaType.BaseType);
                info.ParentType.Heirs.Add(info);
            }

            string originalName = descriptor.GetName(contractedType);
            ICollection<string> alternativeNames = GetAltNames(descriptor, contractedType, ref originalName);
            info.Name = originalName;
            info.AlternativeNames = alternativeNames;
            info.Attributes = descriptor.GetAttributes(contractedType);

            // We need to cache the type info *before* going through members so that we don't break any recursive direct references.
            contract.AddTypeInfo(contractedType, info);

            MemberSelectionStrategy strategy = DetermineSelectionStrategy(descriptor, contractedType);

            MemberInfo memberInfo;
            foreach(object metMemObj in descriptor.GetMembers(contractedType)) {

                if(!IsIncluded(descriptor, metMemObj, strategy))
                    continue;

                originalName = descriptor.GetName(metMemObj);
                alternativeNames = GetAltNames(descriptor, metMemObj, ref originalName);

                memberInfo = new MemberInfo(metMemObj, descriptor.GetMemberInvoker(metMemObj));
                memberInfo.Name = originalName;
                memberInfo.AlternativeNames = alternativeNames;

                memberInfo.Converter = GetConverter(descriptor, metMemObj);
                memberInfo.IsReadOnly = descriptor.IsMemberReadOnly(metMemObj);
                memberInfo.MemberType = descriptor.GetMemberType(metMemObj);
                memberInfo.AlternativeMemberTypes = GetAlternativeMemberTypes(descriptor, metMemObj);

                memberInfo.Attributes = descriptor.GetAttributes(metMemObj);

                info.Members.Add(memberInfo);
            }

            ICollection<Type> references = FindReferences(contractedType, info);
            TypeInfo refType;
            foreach(Type reference in references) {
                refType = Interpret(contract, descriptor, reference);
                if(!info.ReferencedTypes.Contains(refType))
                    info.ReferencedTypes.Add(refType);
            }

            info.Members = ((List<MemberInfo>)info.Members).AsReadOnly();
            info.ReferencedTypes = ((List<TypeInfo>)info.ReferencedTypes).AsReadOnly();

            return info;
        }

        /// <summary>
        /// Inspects type references and returns a list that contains all the referenced types of the specified contract type and its metadata members.
        /// </summary>
        /// <param name="contractedType">The contract type to inspect.</param>
        /// <param name="info">A collected type and metadata information instance.</param>
        /// <returns>A list that contains all the referenced types of the specified contract type and its metadata members.</returns>
        private ICollection<Type> FindReferences(Type contractedType, TypeInfo info) {
            Type refType = GetAttributeType(ContractAttributeKind.Reference);
            List<Attribute> refAttributes = new List<Attribute>(100);
            List<Type> typeList = new List<Type>(100);

            refAttributes.AddRange(info.Attributes);
            foreach(MemberInfo member in info.Members) {
                refAttributes.AddRange(member.Attributes);
                typeList.Add(member.MemberType);
                typeList.AddRange(member.AlternativeMemberTypes);
            }

            Type[] references;
            foreach(Attribute attribute in refAttributes) {
                if(refType == null || !refType.IsAssignableFrom(attribute.GetType()))
                    continue;

                references = null;
                if(this.ExtractReferences(attribute, contractedType, ref references))
                    typeList.AddRange(references);
            }

            Type type;
            if(contractedType != null) {
                type = contractedType;
                if(type.IsGenericType && !type.IsGenericTypeDefinition)
                    typeList.AddRange(type.GetGenericArguments());

                if(type.HasElementType)
                    typeList.Add(type.GetElementType());
            }

            return typeList;
        }

        /// <summary>
        /// Returns a list of names, excluding the base name, that are the alternative names of the
        /// specified metadata member.
        /// </summary>
        /// <param name="descriptor">The metadata descriptor to use for retrieving data.</param>
        /// <param name="metadataMember">The metadata member to inspect for alternative names.</param>
        /// <returns>A list of alternative names for the specified member, excluding the base name.</returns>
        private ICollection<string> GetAltNames(MetadataDescriptor descriptor, object metadataMember, ref string baseName) {
            Type altType = GetAttributeType(ContractAttributeKind.NameAlternation);

            if(altType == null) {
                return new string[0];
            }

            List<string> names = new List<string>(10);
            string name;
            foreach(Attribute attribute in descriptor.GetAttributes(metadataMember)) {
                if(!altType.IsAssignableFrom(attribute.GetType()))
                    continue;

                name = string.Empty;
                if(ExtractName(attribute, metadataMember, ref name))
                    if(!names.Contains(name) && !string.IsNullOrEmpty(name))
                        names.Add(name);
            }

            // Swap the base name with the last alternative name.
            //
            if(names.Count > 0) {
                names.Insert(0, baseName);
                baseName = names[names.Count - 1];
                names.Remove(baseName);
            }

            return names.AsReadOnly();
        }

        /// <summary>
        /// Returns the converter of the specified metadata member.
        /// </summary>
        /// <param name="descriptor">The metadata descriptor to use for retrieving the member converter.</param>
        /// <param name="metadataMember">The metadata member to inspect.</param>
        /// <returns>The converter of the specified metadata member.</returns>
        private TypeConverter GetConverter(MetadataDescriptor descriptor, object metadataMember) {
            Type convType = GetAttributeType(ContractAttributeKind.Convertor);
            if(convType == null)
                return TypeDescriptor.GetConverter(descriptor.GetMemberType(metadataMember));

            Type converterType = null;
            foreach(Attribute attribute in descriptor.GetAttributes(metadataMember)) {
                if(!convType.IsAssignableFrom(attribute.GetType()))
                    continue;

                
                if(ExtractTypeConverter(attribute, metadataMember, ref converterType))
                    break;
            }

            if(converterType != null)
                return (TypeConverter)Activator.CreateInstance(converterType);
            else
                return TypeDescriptor.GetConverter(descriptor.GetMemberType(metadataMember));
        }

        /// <summary>
        /// Returns the alternative member types of the specified metadata member.
        /// </summary>
        /// <param name="descriptor">The metadata descriptor to use for retrieving the alternative member types.</param>
        /// <param name="metadataMember">The metadata member to inspect.</param>
        /// <returns>The list of alternative member types of the specified metadata member.</returns>
        private ICollection<Type> GetAlternativeMemberTypes(MetadataDescriptor descriptor, object metadataMember) {
            Type specType = GetAttributeType(ContractAttributeKind.TypeClarification);
            if(specType == null)
                return Type.EmptyTypes;

            List<Type> altTypes = null;
            Type clrType;
            foreach(Attribute attribute in descriptor.GetAttributes(metadataMember)) {
                if(!specType.IsAssignableFrom(attribute.GetType()))
                    continue;

                if(altTypes == null)
                    altTypes = new List<Type>(10);


                clrType = null;
                if(ExtractTypeClarification(attribute, metadataMember, ref clrType)) {
                    altTypes.Add(clrType);
                }
            }

            return altTypes == null
                ? (ICollection<Type>)Type.EmptyTypes
                : altTypes;
        }

        /// <summary>
        /// Determines the membership selection strategy by inspecting the number of include and ignore
        /// hints that are defined in all the members in a type.
        /// </summary>
        /// <param name="descriptor">The metadata descriptor to use for data retriebal.</param>
        /// <param name="contractedType">The type to inspect.</param>
        /// <returns>The strategy for entire membership in a specified type.</returns>
        private MemberSelectionStrategy DetermineSelectionStrategy(MetadataDescriptor descriptor, Type contractedType) {
            Type ignoreType = GetAttributeType(ContractAttributeKind.MemberIgnore);
            Type includeType = GetAttributeType(ContractAttributeKind.MemberInclude);

            int ignoreCount = 0, includeCount = 0;
            foreach(object metadataMemmber in descriptor.GetMembers(contractedType)) {
                foreach(Attribute attribute in descriptor.GetAttributes(metadataMemmber)) {
                    if(ignoreType != null && ignoreType.IsAssignableFrom(attribute.GetType()))
                        ignoreCount++;

                    if(includeType != null && includeType.IsAssignableFrom(attribute.GetType()))
                        includeCount++;
                }
            }

            MemberSelectionStrategy strategy = (ignoreCount > 0 || includeCount == 0) 
                ? MemberSelectionStrategy.IncludeAllThenIgnore
                : MemberSelectionStrategy.IgnoreAllThenInclude;

            OverrideSelectionStrategy(ref strategy);
            return strategy;
        }

        /// <summary>
        /// Determines whether a specified metadata member should be included depending on the specified include/ignore policy.
        /// </summary>
        /// <param name="descriptor">The metadata descriptor to use for metadata retrieval.</param>
        /// <param name="metadataMember">The metadata member to inspect.</param>
        /// <param name="strategy">The include/ignore strategy to use for help the decision making.</param>
        /// <returns>True if the specified metadata member should be included; otherwise, false.</returns>
        private bool IsIncluded(MetadataDescriptor descriptor, object metadataMember, MemberSelectionStrategy strategy) {
            Type ignoreType = GetAttributeType(ContractAttributeKind.MemberIgnore);
            Type includeType = GetAttributeType(ContractAttributeKind.MemberInclude);
            if(ignoreType == null && includeType == null)
                return true;

            bool? include = null;
            foreach(Attribute attribute in descriptor.GetAttributes(metadataMember)) {
                if(ignoreType != null && ignoreType.IsAssignableFrom(attribute.GetType()))
                    return false;

                if(includeType != null && includeType.IsAssignableFrom(attribute.GetType()))
                    include = true;
            }

            if(!include.HasValue)
                return (strategy == MemberSelectionStrategy.IncludeAllThenIgnore);

            return include.Value;
        }


        /// <summary>
        /// On inherited classes, allows overriding the returned attribute type given the member
        /// attributed type.
        /// </summary>
        /// <param name="kind">The kind of member's attribute to return.</param>
        /// <returns>The type of the attribute that can serve as an anotation for the specified member.</returns>
        protected virtual Type GetAttributeType(ContractAttributeKind kind) {
            switch(kind) {
                case ContractAttributeKind.Convertor:
                    return typeof(TypeConverterAttribute);
            }

            return null;
        }

        /// <summary>
        /// Extracts a list of referenced types from the specified named attribute.
        /// </summary>
        /// <param name="typeRefAttribute">The attribute to extract the references from.</param>
        /// <param name="metadataMember">The member that was marked with the specified attribute.</param>
        /// <param name="references">A variable that receives the array of referenced types.</param>
        /// <returns>True if the specified attribute contained reference information; otherwise, false.</returns>
        protected virtual bool ExtractReferences(Attribute typeRefAttribute, object metadataMember, ref Type[] references) {
            references = null;
            return false;
        }

        /// <summary>
        /// Extracts the type converter from the specified typed attribute.
        /// </summary>
        /// <param name="typeConverterAttribute">The type-converter attribute from which to extract the converter type.</param>
        /// <param name="metadataMember">The member that was marked with the specified attribute.</param>
        /// <param name="typeConverter">A variable that receives the type of the type converter.</param>
        /// <returns>True if the specified attribute contained converter type information; otherwise, false.</returns>
        protected virtual bool ExtractTypeConverter(Attribute typeConverterAttribute, object metadataMember, ref Type typeConverter) {
            TypeConverterAttribute converter = typeConverterAttribute as TypeConverterAttribute;
            if(converter == null || string.IsNullOrEmpty(converter.ConverterTypeName)) {
                return false;
            }

            typeConverter = Type.GetType(converter.ConverterTypeName, true);
            return true;
        }

        /// <summary>
        /// Extracts a name from the specified named attribute.
        /// </summary>
        /// <param name="nameAttribute">The attribute from which to extract the name.</param>
        /// <param name="metadataMember">The member that was marked with the specified attribute.</param>
        /// <param name="name">A variable that receives the name from the attribute.</param>
        /// <returns>True if the specified attribute contained name information; otherwise, false.</returns>
        protected virtual bool ExtractName(Attribute nameAttribute, object metadataMember, ref string name) {
            return false;
        }

        /// <summary>
        /// Extracts a typed clarification information from the specified typed attribute.
        /// </summary>
        /// <param name="typeSpecAttribute">The attribute from which to extract tthe type.</param>
        /// <param name="metadataMember">The member that was marked with the specified attribute.</param>
        /// <param name="typeSpec">A variable that receives the clarified type information.</param>
        /// <returns>True if the specified attribute contained type information; otherwise, false.</returns>
        protected virtual bool ExtractTypeClarification(Attribute typeSpecAttribute, object metadataMember, ref Type typeSpec) {
            return false;
        }

        /// <summary>
        /// On inherited class, allows alternating of the returned member selection policy type.
        /// </summary>
        /// <param name="strategy">The returned member selection policy type.</param>
        protected virtual void OverrideSelectionStrategy(ref MemberSelectionStrategy strategy) {
        }



        /// <summary>
        /// Defines a member policy policy for querying the inclusion of a member.
        /// </summary>
        protected enum MemberSelectionStrategy : byte {
            /// <summary>
            /// Represents a policy that is applied that states: To include a member, it must have reverse "ignore" definition or double "include" definition.
            /// </summary>
            IgnoreAllThenInclude,

            /// <summary>
            /// Represents a policy that is applied that states: To include a member, it must have no reverse "ignore" definition or single "include" definition.
            /// </summary>
            IncludeAllThenIgnore,
        }
    }
}
