/*
 * Metadata source built on System.ComponentModel. A type's members are the PropertyDescriptor
 * objects from TypeDescriptor, and each member's type, converter, read-only flag and attributes
 * are read from those descriptors. Value access goes through one shared stateless invoker, which
 * casts the member object back to PropertyDescriptor and calls its get, set and reset methods. The
 * member-taking methods expect a PropertyDescriptor and throw ArgumentException for anything else.
 */
using System;
using System.Linq;
using System.Text;
using System.ComponentModel;

namespace System.Web.Mvc.Sencha.Serialization.Contracts
{
    public class ComponentMetadataDescriptor : MetadataDescriptor
    {
        /// <summary>
        /// One instance serves all members, since it keeps no state.
        /// </summary>
        private static readonly ComponentMemberInvoker g_DefaultInvoker = new ComponentMemberInvoker();

        public override Attribute[] GetAttributes(object component)
        {
            if (component == null)
                throw new ArgumentNullException("component");

            AttributeCollection attrCollection = null;
            // A property descriptor carries its own attributes; any other object is asked through
            // TypeDescriptor.
            if (component is PropertyDescriptor)
            {
                attrCollection = (component as PropertyDescriptor).Attributes;
            }
            else
            {
                attrCollection = TypeDescriptor.GetAttributes(component);
            }
            // Copies the attributes into a fresh array.
            return attrCollection.Cast<Attribute>().ToArray();
        }

        public override string GetName(object component)
        {
            if (component == null) 
                throw new ArgumentNullException("component");

            String name = null;
            if (component is PropertyDescriptor)
            {
                name = (component as PropertyDescriptor).Name;
            }
            else 
            {
                // For an object that is not a property descriptor, the name comes from
                // TypeDescriptor and can be null.
                name = TypeDescriptor.GetComponentName(component);
            }
            return name;
        }

        public override object[] GetMembers(Type component)
        {
            if (component == null) 
                throw new ArgumentNullException("component");

            // Only properties are returned, not fields; each element is a PropertyDescriptor held
            // as object.
            return TypeDescriptor.GetProperties(component).Cast<object>().ToArray();
        }

        public override Type GetMemberType(object descriptor)
        {
            if (descriptor == null)
                throw new ArgumentNullException("descriptor");

            PropertyDescriptor pd = ToDescriptor(descriptor);
            return pd.PropertyType;
        }

        public override TypeConverter GetMemberConverter(object descriptor)
        {
            if (descriptor == null)
                throw new ArgumentNullException("descriptor");

            PropertyDescriptor pd = ToDescriptor(descriptor);
            return pd.Converter;
        }

        public override bool IsMemberReadOnly(object descriptor)
        {
            if (descriptor == null)
                throw new ArgumentNullException("descriptor");

            PropertyDescriptor pd = ToDescriptor(descriptor);
            return pd.IsReadOnly;
        }

        public override MemberInvoker GetMemberInvoker(object descriptor)
        {
            // The same invoker serves every descriptor, and the argument is not inspected.
            return g_DefaultInvoker;
        }

        /// <summary>
        /// Shared cast helper. Null gives ArgumentNullException, and any other object that is not a
        /// PropertyDescriptor gives ArgumentException with a localized message naming both types.
        /// </summary>
        public static PropertyDescriptor ToDescriptor(object descrObj)
        {
            if (descrObj == null)
                throw new ArgumentNullException("descrObj");

            PropertyDescriptor result = descrObj as PropertyDescriptor;
            if (result == null)
            {
                throw new ArgumentException(Loc.GetString("Exception_ArgumentTypeMismatch", descrObj.GetType(), typeof(PropertyDescriptor)));
            }
            return result;
        }

        /// <summary>
        /// Adapts the MemberInvoker calls to PropertyDescriptor; component is the object whose
        /// property is read or written.
        /// </summary>
        private class ComponentMemberInvoker : MemberInvoker
        {
            public override bool CanResetValue(object memberInstance, object component)
            {
                if (memberInstance == null)
                    throw new ArgumentNullException("memberInstance");
                PropertyDescriptor pd = ToDescriptor(memberInstance);
                return pd.CanResetValue(component);
            }

            public override object GetValue(object memberInstance, object component)
            {
                if (memberInstance == null)
                    throw new ArgumentNullException("memberInstance");
                PropertyDescriptor pd = ToDescriptor(memberInstance);
                return pd.GetValue(component);
            }

            public override void ResetValue(object memberInstance, object component)
            {
                if (memberInstance == null)
                    throw new ArgumentNullException("memberInstance");
                PropertyDescriptor pd = ToDescriptor(memberInstance);
                pd.ResetValue(component);
            }

            public override void SetValue(object memberInstance, object component, object value)
            {
                if (memberInstance == null)
                    throw new ArgumentNullException("memberInstance");
                PropertyDescriptor pd = ToDescriptor(memberInstance);
                pd.SetValue(component, value);
            }
        }
    }
}
