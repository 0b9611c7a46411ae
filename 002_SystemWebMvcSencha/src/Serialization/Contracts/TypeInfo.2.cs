using System;
using System.Collections.Generic;
using System.Linq;

namespace System.Web.Mvc.Sencha.Serialization.Contracts
{
	/// <summary>
	/// Describes one '<see cref="System.Type"/>-image'. '<see cref="System.Type"/>-image' defines type in terms of JSON serialization.
	/// This approach is used to support calculated contracts, i.e. with no physical type presented.
	/// </summary> 
	public sealed class TypeInfo : IEquatable<TypeInfo>
	{
		static readonly ICollection<MemberInfo> EmptyMembers = new System.Collections.ObjectModel.ReadOnlyCollection<MemberInfo>(new MemberInfo[0]);
		static readonly ICollection<TypeInfo> EmptyTypes = new System.Collections.ObjectModel.ReadOnlyCollection<TypeInfo>(new TypeInfo[0]);

		/// <summary> The underlying object defining this type for/during serialization. </summary>
		internal readonly object InternalType;

		internal TypeInfo(Type contractedType)
		{
			InternalType = contractedType;
			Heirs = EmptyTypes;
			ReferencedTypes = EmptyTypes;
			Members = EmptyMembers;
		}

		/// <summary>
		/// Gets a type that can by use for instantiation when serializing/deserializing. Can be null.
		/// </summary>
		/// <returns></returns>
		public Type GetNativeType()
		{
			return InternalType as Type;
		}

		public override int GetHashCode()
		{
			return (Name ?? String.Empty).GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;
			if (obj == null)
				return false;
			if (obj.GetType() != this.GetType())
				return false;
			return this.Equals(obj as TypeInfo);
		}

		public bool Equals(TypeInfo other)
		{
			if(other == null)
				return false;
			return object.Equals(this.InternalType, other.InternalType);
		}

		public override string ToString()
		{
			return String.Format("{0}", Name);
		}

		/// <summary> Type name used in resulting JSON </summary>
		public string Name { get; internal set; }

		/// <summary> Enclosing type metadata. May be null for top-level types. </summary>
		public TypeInfo ParentType { get; internal set; }

		/// <summary>
		///		Alternative names for this type. Useful when there are legacy APIs that have a number of properties with same names, only
		///		differing in case.
		/// </summary>
		public ICollection<string> AlternativeNames { get; internal set; }

		/// <summary> Members of this type in terms of JSON serialization </summary>
		public ICollection<MemberInfo> Members { get; internal set; }

		/// <summary> Types derived from this one </summary>
		public ICollection<TypeInfo> Heirs { get; internal set; }

		/// <summary> Types referenced from this one. This includes at least all member types and base types. </summary>
		public ICollection<TypeInfo> ReferencedTypes { get; internal set; }

		/// <summary> Custom attributes for this type. Attributes <see cref="ContractAttributeKind"/> are not included here. </summary>
		public ICollection<Attribute> Attributes { get; internal set; }

		/// <summary> Some type <see cref="System.Nullable"/> is wrapping </summary>
		public bool IsNullable { get; internal set; }

		/// <summary> Type <see cref="System.Runtime.Serialization.ISerializable"/> is using for custom serialization logic </summary>
		public bool IsISerializable { get; internal set; }

		/// <summary> Primitive type means that instances of such type have a literal JSON view </summary> 
		public bool IsPrimitive { get; internal set; }

		/// <summary> Reference types were not defined as DataContract. They will be treated as types with public fields only. </summary>
		public bool IsReference { get; internal set; }

		/// <summary> Value type means that this type derived from System.ValueType </summary>
		public bool IsValueType { get; internal set; }

		/// <summary> Array type has no <see cref="System.Collections.Generic.IDictionary{string,object}"/> implementation and has <see cref="System.Collections.IEnumerable"/>. Serializes to an array of it's items. </summary>
		public bool IsArray { get; internal set; }

		/// <summary> BuiltIn types are well known to standard serializer, i.e. <see cref="String"/> or <see cref="System.DateTime"/>. </summary> 
		public bool IsBuiltIn { get; internal set; }

		/// <summary> A type has a default constructor and can be instantiated, it doesn't mean it's 'ctor' is accessible for serializer still. </summary>
		public bool CanBeInstantiated { get; internal set; }
	}
}
