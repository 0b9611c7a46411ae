/*
 * Describes one serializable member: its name, alternative names and types, attributes, converter
 * and read-only flag, all set from inside the assembly. Reading, writing and resetting values are
 * passed to a MemberInvoker together with the wrapped metadata object, so one description works
 * for whatever member kind that invoker handles. Two instances are equal only when they wrap the
 * same metadata object, while the hash uses Name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace System.Web.Mvc.Sencha.Serialization.Contracts
{
    public sealed class MemberInfo
    {
        public ICollection<Attribute> Attributes { get; internal set; }

        public string Name { get; internal set; }

        public ICollection<string> AlternativeNames { get; internal set; }

        public Type MemberType { get; internal set; }

        public ICollection<Type> AlternativeMemberTypes { get; set; }

        public TypeConverter Converter { get; internal set; }

        public bool IsReadOnly { get; internal set; }

        public bool CanResetValue(object component)
        {
            return m_invoker.CanResetValue(InternalMember, component);
        }

        public void ResetValue(object component)
        {
            m_invoker.ResetValue(InternalMember, component);
        }

        public object GetValue(object component)
        {
            return m_invoker.GetValue(InternalMember, component);
        }

        public void SetValue(object component, object value)
        {
            m_invoker.SetValue(InternalMember, component, value);
        }

        internal readonly object InternalMember;
        private MemberInvoker m_invoker;

        internal MemberInfo(object metadataMember, MemberInvoker invoker)
        {
            // Both arguments are required because every value operation goes through the invoker
            // with this metadata object.
            if (invoker == null)
                throw new ArgumentNullException("invoker");

            if (metadataMember == null)
                throw new ArgumentNullException("memberInstance");

            m_invoker = invoker;
            InternalMember = metadataMember;
        }

        public override int GetHashCode()
        {
            // A null Name hashes as an empty string.
            return (Name ?? String.Empty).GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (Object.ReferenceEquals(this, obj))
                return true;

            else if (obj == null)
                return false;

            else if (obj.GetType() != this.GetType())
                return false;
            else
            {
                MemberInfo m = obj as MemberInfo;
                // Compares the wrapped metadata objects by reference, so two descriptions built
                // from the same object are equal even when their other properties differ.
                return m.InternalMember == this.InternalMember;
            }
        }

        public override string ToString()
        {
            return String.Format("{0} {1}", Name, MemberType);
        }
    }

    
}
