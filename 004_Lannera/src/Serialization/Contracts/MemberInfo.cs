/*
 * Wraps one serializable property or field so the serializer can read its metadata and get, set or
 * reset its value without knowing how that member is reached. The constructor stores the
 * describer-specific member object together with a MemberInvoker, and every value call hands that
 * stored member plus the target component to the invoker, so one invoker instance can serve many
 * members. The descriptive properties have internal setters and are filled in after construction,
 * so they may still be null or default before that happens. Instances sort by Name, while equality
 * compares the wrapped member objects.
 */
namespace Lannera.Serialization.Contracts
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Diagnostics.Contracts;

	/// <summary>Describes a serializable property or field of a contracted type.</summary>
	[DebuggerDisplay("{ToString(),nq}")]
	[ContractVerification(true)]
	public sealed class MemberInfo : IComparable, IComparable<MemberInfo>
	{
		/// <summary>
		/// Performs the actual reads and writes; it receives m_member on every call as the member
		/// to act on.
		/// </summary>
		private readonly MemberInvoker m_invoker;

		/// <summary>
		/// Gets a member instance, which could be assigned to a field or property.
		/// Could be <see cref="System.Reflection.PropertyInfo" />
		/// or <see cref="System.Reflection.FieldInfo" /> or any other value depending on an used serializer engine.
		/// </summary>
		/// <value>The metadata member.</value>
		private readonly object m_member;

		/// <summary>Gets a collection of attributes.</summary>
		/// <value>IList&lt;Attribute&gt; Attributes.</value>
		public IList<Attribute> Attributes
		{
			[DebuggerStepThrough]
			get;
			internal set;
		}

		/// <summary>Gets a type information which declared the member.</summary>
		/// <value>The declaring type.</value>
		public TypeInfo DeclaringType { get; private set; }

		/// <summary>Gets a name of the property or field.</summary>
		/// <value>System.String Name.</value>
		public string Name
		{
			[DebuggerStepThrough]
			get;
			internal set;
		}

		/// <summary>Gets a .CLR type of the property or field.</summary>
		/// <value>System.Type MemberType.</value>
		public Type MemberType
		{
			[DebuggerStepThrough]
			get;
			internal set;
		}

		/// <summary>Gets a contracted type informaion of the property or field.</summary>
		/// <value>The member type info.</value>
		public TypeInfo MemberTypeInfo
		{
			[DebuggerStepThrough]
			get;
			internal set;
		}


		/// <summary>Gets a list contracted type information of all alternative types of the current member.</summary>
		/// <value>The alternative serializable types.</value>
		public IList<TypeInfo> AlternativeMemberTypes
		{
			[DebuggerStepThrough]
			get;
			internal set;
		}


		/// <summary>Gets or sets a custom CLR converter type which used for large serialization.</summary>
		/// <value>The .CLR converter type.</value>
		public Type ConverterType
		{
			[DebuggerStepThrough]
			get;
			internal set;
		}

		/// <summary>Gets an order in which fields in the type were declared in .CLR class.</summary>
		/// <value>Type: <see cref="System.Int32"/></value>
		/// <remarks>Automaitcally sets on deserialize.</remarks>
		public int Ordinal
		{
			[DebuggerStepThrough]
			get;
			internal set;
		}

		/// <summary>Gets a value which indicates whether the member is read only.</summary>
		/// <value>Type: <see cref="System.Boolean"/></value>
		public bool IsReadOnly
		{
			[DebuggerStepThrough]
			get;
			internal set;
		}

		/// <summary>
		/// Asks the invoker whether this member can be reset on component; with
		/// ReflectionMemberInvoker the answer is always false.
		/// </summary>
		public bool CanResetValue(object component)
		{
			return m_invoker.CanResetValue(m_member, component);
		}

		/// <summary>
		/// With ReflectionMemberInvoker this throws NotSupportedException, after a null component
		/// has first been rejected with ArgumentNullException.
		/// </summary>
		public void ResetValue(object component)
		{
			m_invoker.ResetValue(m_member, component);
		}

		/// <summary>
		/// Reads the member's value from component through the invoker; with the reflection
		/// invoker, an exception thrown inside a property getter surfaces as itself rather than
		/// wrapped in TargetInvocationException.
		/// </summary>
		public object GetValue(object component)
		{
			return m_invoker.GetValue(m_member, component);
		}

		/// <summary>
		/// IsReadOnly is not consulted here, so whether a write to a read-only member succeeds is
		/// decided entirely by the invoker.
		/// </summary>
		public void SetValue(object component, object value)
		{
			m_invoker.SetValue(m_member, component, value);
		}

		/// <summary>Initializes a new instance of the <see cref="MemberInfo" /> class.</summary>
		/// <param name="declaringType">A type information which declared the member.</param>
		/// <param name="invoker">A member access handler.</param>
		/// <param name="metadataMember">A property or field informaion.</param>
		/// <exception cref="System.ArgumentNullException">
		/// <paramref name="metadataMember" /> is null.<br />
		/// </exception>
		/// <exception cref="System.ArgumentNullException">
		/// <paramref name="invoker" /> is null.<br />
		/// </exception>
		internal MemberInfo(TypeInfo declaringType, object metadataMember, MemberInvoker invoker)
		{
			// Both the invoker and the member are required because every value call forwards them;
			// declaringType is not checked and may be null.
			if (invoker == null) { throw new ArgumentNullException("invoker"); }
			if (metadataMember == null)
			{
				throw new ArgumentNullException("memberInstance");
			}

			this.m_invoker = invoker;
			this.m_member = metadataMember;
			this.DeclaringType = declaringType;
		}

		/// <summary>Compares the current instance with another object of the same type and returns an integer that indicates whether the current instance precedes, follows, or occurs in the same position in the sort order as the other object.</summary>
		/// <returns>A signed number indicating the relative values of this instance and the value parameter.
		/// <list type="table"><listheader><term>Value</term><description>Description</description></listheader><item>
		/// <term> Less than zero</term><description> This instance is less than the value parameter.</description></item><item><term> Zero</term>
		/// <description> This instance is equal to the value parameter.</description></item><item><term> Greater than zero</term><description> This instance is greater than the value parameter.</description></item></list></returns>
		/// <param name="obj">A value to compare to this instance.</param>
		[DebuggerStepThrough]
		public int CompareTo(Object obj)
		{
			// An argument that is not a MemberInfo becomes null through the as cast, so the result
			// is 1, the same as for null: this instance sorts after it.
			return CompareTo(obj as MemberInfo);
		}

		/// <summary>Compares the current instance with another object of the same type and returns an integer that indicates whether the current instance precedes, follows, or occurs in the same position in the sort order as the other object.</summary>
		/// <returns>A signed number indicating the relative values of this instance and the value parameter.
		/// <list type="table"><listheader><term>Value</term><description>Description</description></listheader><item>
		/// <term> Less than zero</term><description> This instance is less than the value parameter.</description></item><item><term> Zero</term>
		/// <description> This instance is equal to the value parameter.</description></item><item><term> Greater than zero</term><description> This instance is greater than the value parameter.</description></item></list></returns>
		/// <param name="other">A member info object to compare to this instance.</param>
		[DebuggerStepThrough]
		public int CompareTo(MemberInfo other)
		{
			if (other == null) { return 1; }
			// Ordering uses Name alone with the culture-sensitive String.CompareTo, so a member
			// named Age sorts before one named Name, and two members with the same Name compare as
			// 0.
			return Name.CompareTo(other.Name);
		}

		/// <summary>Returns a hash code for this instance of <see cref="MemberInfo"/>.</summary>
		/// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.</returns>
		public override int GetHashCode()
		{
			// Hashes the Name, treating a not-yet-assigned null Name as the empty string so the
			// call never fails before Name is set.
			return (Name ?? String.Empty).GetHashCode();
		}

		/// <summary>Determines whether the specified <see cref="MemberInfo"/> is equal to this instance.</summary>
		/// <param name="obj">The <see cref="MemberInfo"/> object to compare with this instance.</param>
		/// <returns>true if the specified System.Object is equal to this instance; otherwise, false.</returns>
		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Null value comparison is handled inside.")]
		public override bool Equals(Object obj)
		{
			if (ReferenceEquals(this, obj)) { return true; }
			if (obj == null) { return false; }

			// Equality is delegated to the wrapped member objects, so two wrappers around the same
			// PropertyInfo or FieldInfo instance are equal even if their other properties differ.
			if (obj is MemberInfo)
			{
				MemberInfo other = (obj as MemberInfo);
				return m_member.Equals(other.m_member);
			}

			return false;
		}

		/// <summary>Returns a <see cref="System.String"/> that represents this instance.</summary>
		/// <returns>A <see cref="System.String"/> that represents this instance.</returns>
		public override string ToString()
		{
			// Feeds the DebuggerDisplay attribute; an Int32 property named Age shows as "Age
			// System.Int32".
			return String.Format("{0} {1}", Name, MemberType);
		}
	}
}
