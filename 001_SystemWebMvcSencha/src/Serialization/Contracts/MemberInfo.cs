/*
 * Member description used by the serialization contracts. It pairs an opaque metadata object, such
 * as a property descriptor, with the invoker that knows how to use it, and forwards value reads,
 * writes and resets to that invoker. Code in this assembly fills the descriptive properties after
 * construction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace System.Web.Mvc.Sencha.Serialization.Contracts
{
    public sealed class MemberInfo
    {
        /// <summary>
        /// Passed back to the invoker on every call; its kind depends on which metadata descriptor
        /// produced it.
        /// </summary>
        internal readonly Object InternalMember;

        public ICollection<Attribute> Attributes { get; internal set; }
        public String Name { get; internal set; }
        public ICollection<String> AlternativeNames { get; internal set; }

        public Type MemberType { get; internal set; }
        public ICollection<Type> AlternativeMemberTypes { get; set; }
        public TypeConverter Converter { get; internal set; }
        public Boolean IsReadOnly { get; internal set; }

        private MemberInvoker m_invoker;

        public Boolean CanResetValue(Object component)
        {
            return m_invoker.CanResetValue(InternalMember, component);
        }

        public void ResetValue(Object component)
        {
            m_invoker.ResetValue(InternalMember, component);
        }

        public Object GetValue(Object component)
        {
            return m_invoker.GetValue(InternalMember, component);
        }

        public void SetValue(Object component, Object value)
        {
            m_invoker.SetValue(InternalMember, component, value);
        }

        internal MemberInfo(Object metadataMember, MemberInvoker invoker)
        {
            if (invoker == null)
            {
                throw new ArgumentNullException("invoker");
			}
			if (metadataMember == null)
			{
				throw new ArgumentNullException("memberInstance");
			}
            m_invoker = invoker;
            InternalMember = metadataMember;
        }

		public override int GetHashCode()
		{
			// Hashes by name, with a null name treated as empty.
			return (Name ?? String.Empty).GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;
			else if (obj == null)
				return false;
			else if (obj.GetType() != this.GetType())
				return false;

			var other = obj as MemberInfo;
			// Two members are equal only when they wrap the very same metadata object, compared by
			// reference.
			return this.InternalMember == other.InternalMember;
		}

        public override String ToString()
        {
            // Example: a member Id of type Int32 prints as Id System.Int32.
            return String.Format("{0} {1}", this.Name, this.MemberType);
        }
    }
}
