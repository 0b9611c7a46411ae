/*
 * Describes a type for schema generation by wrapping a System.Type whose other properties are
 * filled in through internal setters. Identity rests on the wrapped type, so two instances built
 * for the same Type compare equal whatever their other properties hold.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Web.Mvc.Sencha.Serialization.Contracts
{
    /// <summary>
    /// Represents the type info used when generating schemas of complex types.
    /// </summary>
    public sealed class TypeInfo : IEquatable<TypeInfo>
    {
        /// <summary>
        /// Shared read-only empties that the constructor installs, so Members, Heirs and
        /// ReferencedTypes start non-null and adding to them throws until a setter replaces them.
        /// AlternativeNames and Attributes start null.
        /// </summary>
        private static readonly ICollection<MemberInfo> EmptyMembers = new ReadOnlyCollection<MemberInfo>(new MemberInfo[0]);
        private static readonly ICollection<TypeInfo> EmptyTypes = new ReadOnlyCollection<TypeInfo>(new TypeInfo[0]);

        /// <summary>
        /// Typed as object but set only from the constructor's Type argument, which GetNativeType
        /// casts back.
        /// </summary>
        internal readonly object InternalType;

        public string Name { get; internal set; }

        public TypeInfo ParentType { get; internal set; }

        public ICollection<string> AlternativeNames { get; internal set; }

        public ICollection<MemberInfo> Members { get; internal set; }

        public ICollection<TypeInfo> Heirs { get; internal set; }

        public ICollection<TypeInfo> ReferencedTypes { get; internal set; }

        public ICollection<Attribute> Attributes { get; internal set; }

        /// <summary>
        /// Indicates is current type nullable or not.
        /// </summary>
        public bool IsNullable { get; internal set; }

        public bool IsISerializable { get; internal set; }

        public bool IsPrimitive { get; internal set; }

        public bool IsReference { get; internal set; }

        public bool IsValueType { get; internal set; }

        public bool IsArray { get; internal set; }

        public bool IsBuiltIn { get; internal set; }

        public bool CanBeInstantiated { get; internal set; }

        internal TypeInfo(Type contractedType)
        {
            this.InternalType = contractedType;

            this.Heirs = EmptyTypes;
            this.ReferencedTypes = EmptyTypes;
            this.Members = EmptyMembers;
        }

        public Type GetNativeType()
        {
            return this.InternalType as Type;
        }

        /// <summary>
        /// Returns a hash code for this node.
        /// </summary>
        /// <returns>The hash code.</returns>
        public override int GetHashCode()
        {
            // Hashes by Name, with a null Name hashing like an empty string, while equality
            // compares InternalType. Equal instances therefore hash alike only when their Names
            // match.
            return (Name ?? String.Empty).GetHashCode();
        }

        /// <summary>
        /// Determines if two nodes are identical.
        /// </summary>
        /// <param name="obj">The node to compare.</param>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj == null)
            {
                return false;
            }

            // The class is sealed, so this exact-type check only rejects objects that are not
            // TypeInfo.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return Equals(obj as TypeInfo);
        }

        public bool Equals(TypeInfo other)
        {
            if (other == null)
            {
                return false;
            }

            // Object.Equals treats two null wrapped types as equal.
            return Object.Equals(InternalType, other.InternalType);
        }

        /// <summary>
        /// Returns the name of this node.
        /// </summary>
        /// <returns>The name.</returns>
        public override string ToString()
        {
            return String.Format("{0}", Name);
        }
    }
}
