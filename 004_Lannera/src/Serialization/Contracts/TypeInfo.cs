/*
 * Holds the serializer's description of one CLR type: its names, base and surrogate descriptors,
 * member list, attributes and a set of classification flags. Apart from the CLR type, all of these
 * have internal setters and are filled in after construction. The CLR type is fixed in the
 * constructor and returned by GetClrType; equality and IsDescendantOf both rest on it. Descendant
 * checks walk the chain of BaseType descriptors, so they see only the bases that were linked in.
 * Numbers lists the numeric CLR types in both plain and nullable form.
 */
namespace Lannera.Serialization.Contracts
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Diagnostics;

	/// <summary>A Serizalizable object.</summary>
	[DebuggerDisplay("{ToString(),nq}")]
	public sealed class TypeInfo : IEquatable<TypeInfo>
	{
		#region Internal Constants

		/// <summary>
		/// Numbers CLR types enumeration.
		/// </summary>
		public static readonly Type[] Numbers = 
		{ 
			// Not Nullable
			typeof(Byte), 
			typeof(SByte), 
			typeof(Decimal),
			typeof(Single), 
			typeof(Double),
			typeof(Int16), 
			typeof(Int32),
			typeof(Int64), 
			typeof(UInt16),
			typeof(UInt32),
			typeof(UInt64), 

			// Nullable
			typeof(Byte?), 
			typeof(SByte?), 
			typeof(Decimal?),
			typeof(Single?), 
				typeof(Double?),
				typeof(Int16?), 
				typeof(Int32?),
				typeof(Int64?), 
				typeof(UInt16?),
				typeof(UInt32?),
				typeof(UInt64?), 
		};

		#endregion
		#region Fields

		/// <summary>An empty read-only member list.</summary>
		private static readonly IList<MemberInfo> EmptyMembers = new ReadOnlyCollection<MemberInfo>(new MemberInfo[0]);

		/// <summary>Actual CLR type behind the metadata infromation.</summary>
		private readonly Type m_type;


		#endregion
		#region Properties

		/// <summary>Gets a serializable type name.</summary>
		/// <value>System.String.</value>
		public string Name { get; internal set; }

		/// <summary>
		/// Set internally alongside Name; it is Name, not TypeFullName, that drives ToString and
		/// GetHashCode.
		/// </summary>
		public string TypeFullName { get; internal set; }

		/// <summary>Gets a serialization descriptor for a base type.</summary>
		/// <value>The base.</value>
		public TypeInfo BaseType { get; internal set; }

		/// <summary>Gets a serializable type information for a CLR surrogate type.</summary>
		/// <value>The surrogate.</value>
		public TypeInfo SurrogateType { get; internal set; }

		/// <summary>Gets a collection of properties.</summary>
		/// <value>The properties.</value>
		public IList<MemberInfo> Members { get; internal set; }

		/// <summary>Gets a collection of attributes.</summary>
		/// <value>IList&lt;Attribute&gt; Attributes.</value>
		public IList<Attribute> Attributes { get; internal set; }

		/// <summary>Gets a value indicating whether this instance is a CLR nullable type.</summary>
		/// <value>Type: <see cref="System.Boolean"/></value>
		public bool IsNullable { get; internal set; }

		/// <summary>Gets a value indicating whether this instance is surrogate.</summary>
		/// <value>Type: <see cref="System.Boolean"/></value>
		public bool IsSurrogate { get; internal set; }

		/// <summary>Gets a value indicating whether this instance is primitive.</summary>
		/// <value>Type: <see cref="System.Boolean"/></value>
		public bool IsPrimitive { get; internal set; }

		/// <summary>Gets a value indicating whether this instance is reference type.</summary>
		/// <value>Type: <see cref="System.Boolean"/></value>
		public bool IsReferenceType { get; internal set; }

		/// <summary>Gets a value indicating whether this instance is value type.</summary>
		/// <value>Type: <see cref="System.Boolean"/></value>
		public bool IsValueType { get; internal set; }

		/// <summary>Gets a value indicating whether this instance is an array.</summary>
		/// <value>Type: <see cref="System.Boolean"/></value>
		public bool IsArray { get; internal set; }

		/// <summary>Gets a value indicating whether this instance is a built-in CLR type.</summary>
		/// <value>Type: <see cref="System.Boolean"/></value>
		public bool IsBuiltIn { get; internal set; }

		/// <summary>Gets a value indicating whether this instance is a collection and is applicable for serialization.</summary>
		/// <value>Type: <see cref="System.Boolean"/></value>
		public bool IsEnumerable { get; internal set; }

		/// <summary>Gets a value indicating whether this instance is a numeric CLR type.</summary>
		/// <value>Type: <see cref="System.Boolean"/></value>
		public bool IsNumeric { get; internal set; }

		/// <summary>Gets a value indicating whether this instance is a dictionary.</summary>
		/// <value>Type: <see cref="System.Boolean"/></value>
		public bool IsDictionary { get; internal set; }

		/// <summary>Gets a value indicating whether this instance is interface.</summary>
		/// <value>Type: <see cref="System.Boolean"/></value>
		public bool IsInterface { get; internal set; }

		/// <summary>Gets a value indicating whether this instance is .CLR object.</summary>
		/// <value>Type: <see cref="System.Boolean"/></value>
		public bool IsObjectType { get; internal set; }

		/// <summary>Gets a value indicating whether this instance is serialziable.</summary>
		/// <value>Type: <see cref="System.Boolean"/></value>
		public bool IsSerializable { get; internal set; }

		/// <summary>Gets a value indicating whether this instance is JSON serialziable.</summary>
		/// <value>Type: <see cref="System.Boolean"/></value>
		public bool IsJsonSerializable { get; internal set; }

		/// <summary>Gets a .CLR serialization strategy type.</summary>
		/// <value>System.Type.</value>
		public Type SerializationStrategyType { get; internal set; }

		/// <summary>Gets a custom CLR converter type which used for large serialization.</summary>
		/// <value>The .CLR converter type.</value>
		public Type ConverterType { get; internal set; }

		#endregion

		#region Construction

		/// <summary>Initializes a new instance of the <see cref="TypeInfo" /> type.</summary>
		/// <param name="contractedType">A public type actual declaration.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="contractedType"/> is null.</exception>
		internal TypeInfo(Type contractedType)
		{
			// The CLR type is the descriptor's identity and cannot change afterwards, so it must
			// be supplied.
			if (contractedType == null) { throw new ArgumentNullException("contractedType"); }

			this.m_type = contractedType;
			// Members starts as a single shared, read-only empty list, so it is never null before
			// members are assigned; adding to that list throws NotSupportedException, so a
			// populated list has to be assigned rather than filled in.
			this.Members = EmptyMembers;
		}

		#endregion
		#region Methods

		/// <summary>Returns actual .CLR type.</summary>
		/// <returns>System.Type.</returns>
		public Type GetClrType()
		{
			// Returns the CLR type supplied at construction, the same value that equality
			// compares.
			return m_type;
		}

		/// <summary>Determines whether the specified type information is subtype for the current one.</summary>
		/// <param name="typeInfo">The type information.</param>
		/// <returns><c>true</c> if the specified type information is descendant; otherwise, <c>false</c>.</returns>
		public bool IsDescendantOf(TypeInfo typeInfo)
		{
			if (typeInfo == null) { throw new ArgumentNullException("typeInfo"); }

			// The walk starts at this descriptor itself, so every type counts as its own
			// descendant. With C.BaseType = B and B.BaseType = A, C.IsDescendantOf(A) checks C,
			// then B, then A and returns true, while A.IsDescendantOf(C) checks only A and returns
			// false because A has no BaseType.
			TypeInfo subtype = this;
			while (subtype != null)
			{
				// Equals compares the wrapped CLR types, so a separately built descriptor for the
				// same CLR type also matches.
				if (subtype.Equals(typeInfo) == true) { return true; }
				subtype = subtype.BaseType;
			}
			return false;
		}
		#endregion

		#region Object Members

		/// <summary>Returns a hash code for this instance of <see cref="TypeInfo"/>.</summary>
		/// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.</returns>
		public override int GetHashCode()
		{
			// Hashes the described CLR type, as Equals compares it.
			return m_type == null ? 0 : m_type.GetHashCode();
		}

		/// <summary>Determines whether the specified <see cref="TypeInfo"/> is equal to this instance.</summary>
		/// <param name="obj">The <see cref="TypeInfo"/> object to compare with this instance.</param>
		/// <returns>true if the specified System.Object is equal to this instance; otherwise, false.</returns>
		public override bool Equals(Object obj)
		{
			if (ReferenceEquals(this, obj)) { return true; }
			if (obj == null) { return false; }

			// Anything that is not a TypeInfo becomes null through the cast and is therefore
			// unequal.
			return Equals(obj as TypeInfo);
		}

		/// <summary>Determines whether the specified <see cref="TypeInfo"/> is equal to this instance.</summary>
		/// <param name="other">The <see cref="TypeInfo"/> object to compare with this instance.</param>
		/// <returns>true if the specified <see cref="TypeInfo"/> is equal to this instance; otherwise, false.</returns>
		public bool Equals(TypeInfo other)
		{
			if (other == null) { return false; }
			if (ReferenceEquals(this, other)) { return true; }
			
			// Two descriptors are equal when they describe the same CLR type; names, members and
			// flags are not compared.
			return Object.Equals(this.m_type, other.m_type);
		}

		/// <summary>Returns a <see cref="System.String"/> that represents this instance.</summary>
		/// <returns>A <see cref="System.String"/> that represents this instance.</returns>
		public override string ToString()
		{
			// Shown in the debugger through DebuggerDisplay; an unset Name formats as an empty
			// string.
			return String.Format("{0}", Name);
		}

		#endregion
	}
}
