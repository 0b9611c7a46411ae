/*
 * Builds a TypeInfo description of a .NET type for serialization, using a MetadataDescriptor to
 * list members, names and attributes, and storing each result in a DataContract. Interpret first
 * recurses into the base type, then registers the type, selects its members, and finally recurses
 * into every type that the members or attributes refer to. GetAttributeType and the Extract hooks
 * decide which attributes act as ignore, include, rename, converter, type-clarification or
 * reference markers. By default only TypeConverterAttribute is recognised, so every member is kept
 * and no alternative names or types appear.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel;

namespace System.Web.Mvc.Sencha.Serialization.Contracts {
	public abstract class AttributeBasedInterpreter : MetadataInterpreter {
		// In this mode of operation, inclusions and exclusions are weighed on
		// a member's presence of attribute. Suppose that we are to interpret
		// fields A, B and C, and assume that in their presence field A has 
		// one of the attributes that are considered 'exclusionary' (e.g. they
		// signify the field shouldn't be serialized in the first place). In 
		// this scenario, field A will be omitted. Fields B and C will also
		// remain intact as long as they haven't been decorated with attributes
		// of the same 'exclusionary' type.
		protected enum MemberSelectionStrategy : byte {
			IgnoreAllThenInclude,
			IncludeAllThenIgnore
		}

		/// <summary>
		/// Returns the stored entry when the contract already knows the type. The new entry's
		/// Members and ReferencedTypes end up read-only, while Heirs stays a mutable list.
		/// </summary>
		public override TypeInfo Interpret(DataContract contract, MetadataDescriptor descriptor, Type contractedType) {
			var typeInfo = default(TypeInfo);
			if (contract.TryGetKnownType(contractedType, out typeInfo))
				return typeInfo;

			typeInfo = new TypeInfo(contractedType);
			typeInfo.ReferencedTypes = new List<TypeInfo>(100);
			typeInfo.Heirs = new List<TypeInfo>(10);
			typeInfo.Members = new List<MemberInfo>(20);

			var type = contractedType;
			typeInfo.IsArray = type.IsArray;
			typeInfo.IsISerializable = type.IsSerializable;
			typeInfo.IsPrimitive = type.IsPrimitive;
			typeInfo.IsReference = !type.IsValueType;
			typeInfo.IsValueType = type.IsValueType;
			// Nullable covers every reference type plus closed Nullable<T>, so int? counts as
			// nullable and int does not.
			typeInfo.IsNullable = typeInfo.IsReference || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>));
			typeInfo.CanBeInstantiated = !(type.IsAbstract || type.IsInterface);
			if (type.BaseType != null) {
				// The parent chain is interpreted before this type is registered, climbing to
				// Object, whose BaseType is null. The child then adds itself to the parent's
				// Heirs, which is why Heirs is never wrapped read-only.
				typeInfo.ParentType = Interpret(contract, descriptor, type.BaseType);
				typeInfo.ParentType.Heirs.Add(typeInfo);
			}

			var name = descriptor.GetName(contractedType);
			var altNames = GetAltNames(descriptor, contractedType, ref name);
			typeInfo.Name = name;
			typeInfo.AlternativeNames = altNames;

			typeInfo.Attributes = descriptor.GetAttributes(contractedType);

			// Registration comes before members and references are resolved, so a reference that
			// leads back to this type can be answered by TryGetKnownType with this partly built
			// entry.
			contract.AddTypeInfo(contractedType, typeInfo);

			// The strategy is worked out once for the whole type and then applied to each member
			// in turn.
			var weighingStrategy = DetermineSelectionStrategy(descriptor, contractedType);
			foreach (var metadataMember in descriptor.GetMembers(contractedType))
				if (IsIncluded(descriptor, metadataMember, weighingStrategy)) {
					name = descriptor.GetName(metadataMember);
					altNames = GetAltNames(descriptor, metadataMember, ref name);
					var memberInfo = new MemberInfo(metadataMember, descriptor.GetMemberInvoker(metadataMember));
					memberInfo.Name = name;
					memberInfo.AlternativeNames = altNames;
					memberInfo.Converter = GetConverter(descriptor, metadataMember);
					memberInfo.IsReadOnly = descriptor.IsMemberReadOnly(metadataMember);
					memberInfo.MemberType = descriptor.GetMemberType(metadataMember);
					memberInfo.AlternativeMemberTypes = GetAlternativeMemberTypes(descriptor, metadataMember);
					memberInfo.Attributes = descriptor.GetAttributes(metadataMember);
					typeInfo.Members.Add(memberInfo);
				}

			// The same type can be returned several times; two int members yield int twice. The
			// Contains check keeps one TypeInfo per type.
			var references = FindReferences(contractedType, typeInfo);
			foreach (var reference in references) {
				var refType = Interpret(contract, descriptor, reference);
				if (!typeInfo.ReferencedTypes.Contains(refType))
					typeInfo.ReferencedTypes.Add(refType);
			}

			// These casts rely on both properties still holding the lists created at the start of
			// Interpret.
			typeInfo.Members = ((List<MemberInfo>) typeInfo.Members).AsReadOnly();
			typeInfo.ReferencedTypes = ((List<TypeInfo>) typeInfo.ReferencedTypes).AsReadOnly();

			return typeInfo;
		}

		/// <summary>
		/// Gathers candidate types to interpret next: member types, clarified alternative member
		/// types, types named by reference-kind attributes on the type or its members, generic
		/// arguments and element types. The result may contain duplicates.
		/// </summary>
		private ICollection<Type> FindReferences(Type contractedType, TypeInfo info) {
			var referenceType = GetAttributeType(ContractAttributeKind.Reference);
			var attrCollection = new List<Attribute>(100);
			var references = new List<Type>(100);
			attrCollection.AddRange(info.Attributes);
			foreach (var memberInfo in info.Members) {
				attrCollection.AddRange(memberInfo.Attributes);
				references.Add(memberInfo.MemberType);
				references.AddRange(memberInfo.AlternativeMemberTypes);
			}
			foreach (var attribute in attrCollection)
				if ((referenceType != null) && referenceType.IsAssignableFrom(attribute.GetType())) {
					var attrRefs = default(Type[]);
					if (ExtractReferences(attribute, contractedType, ref attrRefs))
						references.AddRange(attrRefs);
				}
			// For a closed generic such as List<Foo>, Foo is added; for Foo[], Foo is added as the
			// element type. Open generic definitions contribute nothing here.
			if (contractedType != null) {
				var refType = contractedType;
				if (refType.IsGenericType && !refType.IsGenericTypeDefinition)
					references.AddRange(refType.GetGenericArguments());
				if (refType.HasElementType)
					references.Add(refType.GetElementType());
			}
			return references;
		}

		/// <summary>
		/// The last extracted alternative becomes the primary name and the original name joins the
		/// alternatives. For example, base "Foo" with extracted ["A","B"] becomes ["Foo","A","B"];
		/// baseName is then "B" and the list is ["Foo","A"].
		/// </summary>
		private ICollection<string> GetAltNames(MetadataDescriptor descriptor, object metadataMember, ref string baseName) {
			var nameAltType = GetAttributeType(ContractAttributeKind.NameAlternation);
			if (nameAltType == null)
				return new string[0];
			var altNames = new List<string>(10);
			foreach (var attr in descriptor.GetAttributes(metadataMember))
				if (nameAltType.IsAssignableFrom(attr.GetType())) {
					var altName = String.Empty;
					// Extracted names that are null, empty or already collected are dropped.
					if (ExtractName(attr, metadataMember, ref altName) && !altNames.Contains(altName) && !String.IsNullOrEmpty(altName))
						altNames.Add(altName);
				}
			if (altNames.Count > 0) {
				altNames.Insert(0, baseName);
				baseName = altNames[altNames.Count - 1];
				altNames.Remove(baseName);
			}
			return altNames.AsReadOnly();
		}

		/// <summary>
		/// Without a converter attribute kind, or when no attribute yields a converter type, the
		/// member type's standard TypeDescriptor converter is used.
		/// </summary>
		private TypeConverter GetConverter(MetadataDescriptor descriptor, object metadataMember) {
			var clarifyType = GetAttributeType(ContractAttributeKind.Convertor);
			if (clarifyType == null)
				return TypeDescriptor.GetConverter(descriptor.GetMemberType(metadataMember));
			var converterType = default(Type);
			foreach (var attr in descriptor.GetAttributes(metadataMember))
				if (clarifyType.IsAssignableFrom(attr.GetType()))
					if (ExtractTypeConverter(attr, metadataMember, ref converterType))
						break;
			if (converterType != null)
				return (TypeConverter) Activator.CreateInstance(converterType);
			return TypeDescriptor.GetConverter(descriptor.GetMemberType(metadataMember));
		}

		private ICollection<Type> GetAlternativeMemberTypes(MetadataDescriptor descriptor, object metadataMember) {
			var clarifyType = GetAttributeType(ContractAttributeKind.TypeClarification);
			if (clarifyType == null)
				return Type.EmptyTypes;
			// The list is created only when a matching attribute exists. If extraction then fails,
			// an empty list is returned instead of Type.EmptyTypes.
			var altMemberTypes = default(List<Type>);
			foreach (var attr in descriptor.GetAttributes(metadataMember))
				if (clarifyType.IsAssignableFrom(attr.GetType())) {
					if (altMemberTypes == null)
						altMemberTypes = new List<Type>(10);
					var altMemberType = default(Type);
					if (ExtractTypeClarification(attr, metadataMember, ref altMemberType))
						altMemberTypes.Add(altMemberType);
				}
			return altMemberTypes ?? (ICollection<Type>) Type.EmptyTypes;
		}

		private MemberSelectionStrategy DetermineSelectionStrategy(MetadataDescriptor descriptor, Type contractedType) {
			var ignoreType = GetAttributeType(ContractAttributeKind.MemberIgnore);
			var includeType = GetAttributeType(ContractAttributeKind.MemberInclude);
			var ignCount = 0;
			var incCount = 0;
			foreach (var metadataMember in descriptor.GetMembers(contractedType))
				foreach (var attr in descriptor.GetAttributes(metadataMember)) {
					if ((ignoreType != null) && ignoreType.IsAssignableFrom(attr.GetType()))
						ignCount++;
					if ((includeType != null) && includeType.IsAssignableFrom(attr.GetType()))
						incCount++;
				}
			// Members are dropped by default only when include markers exist and no ignore marker
			// does. Two includes and zero ignores gives IgnoreAllThenInclude; one ignore and three
			// includes gives IncludeAllThenIgnore.
			var strategy = ((ignCount > 0) || (incCount == 0)) ? MemberSelectionStrategy.IncludeAllThenIgnore : MemberSelectionStrategy.IgnoreAllThenInclude;
			OverrideSelectionStrategy(ref strategy);
			return strategy;
		}

		private bool IsIncluded(MetadataDescriptor descriptor, object metadataMember, MemberSelectionStrategy strategy) {
			var ignoreType = GetAttributeType(ContractAttributeKind.MemberIgnore);
			var includeType = GetAttributeType(ContractAttributeKind.MemberInclude);
			if ((ignoreType == null) && (includeType == null))
				return true;
			var inc = default(bool?);
			// An ignore marker excludes the member even if an include marker came earlier in the
			// list. Failing both, the strategy decides: the member is kept only under
			// IncludeAllThenIgnore.
			foreach (var attr in descriptor.GetAttributes(metadataMember)) {
				if ((ignoreType != null) && ignoreType.IsAssignableFrom(attr.GetType()))
					return false;
				if ((includeType != null) && includeType.IsAssignableFrom(attr.GetType()))
					inc = true;
			}
			return inc ?? (strategy == MemberSelectionStrategy.IncludeAllThenIgnore);
		}

		/// <summary>
		/// Returns null for any kind a subclass does not map, and a null type switches off that
		/// feature in the methods above.
		/// </summary>
		protected virtual Type GetAttributeType(ContractAttributeKind kind) {
			return kind == ContractAttributeKind.Convertor ? typeof(TypeConverterAttribute) : default(Type);
		}

		/// <summary>
		/// By default no attribute supplies referenced types.
		/// </summary>
		protected virtual bool ExtractReferences(Attribute typeRefAttribute, object metadataMember, ref Type[] references) {
			references = default(Type[]);
			return false;
		}

		protected virtual bool ExtractTypeConverter(Attribute typeConverterAttribute, object metadataMember, ref Type typeConverter) {
			var converter = (typeConverterAttribute as TypeConverterAttribute);
			if (converter == null || String.IsNullOrEmpty(converter.ConverterTypeName))
				return false;
			// Passing true makes Type.GetType throw when the named converter type cannot be
			// loaded, instead of returning null.
			typeConverter = Type.GetType(converter.ConverterTypeName, true);
			return true;
		}

		/// <summary>
		/// With this default no alternative names are produced, so the descriptor's name is always
		/// used.
		/// </summary>
		protected virtual bool ExtractName(Attribute nameAttribute, object metadataMember, ref string name) {
			return false;
		}

		protected virtual bool ExtractTypeClarification(Attribute typeSpecAttribute, object metadataMember, ref Type typeSpec) {
			return false;
		}

		/// <summary>
		/// Called after the attribute-count heuristic, so a subclass can replace its choice.
		/// </summary>
		protected virtual void OverrideSelectionStrategy(ref MemberSelectionStrategy strategy) {
		}
	}
}
