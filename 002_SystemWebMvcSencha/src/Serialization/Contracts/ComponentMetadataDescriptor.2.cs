/*
 * Adapts System.ComponentModel's TypeDescriptor and PropertyDescriptor to the MetadataDescriptor
 * contract. GetMembers hands out property descriptors typed as object. The other member methods
 * take those objects back, convert them through ToDescriptor and delegate to the descriptor.
 * Reading, writing and resetting values goes through one shared invoker, which converts and
 * delegates in the same way. Passing any object that is not a PropertyDescriptor to a member
 * method raises an ArgumentException.
 */
using System.Linq;
using C = System.ComponentModel;

namespace System.Web.Mvc.Sencha.Serialization.Contracts
{
    public class ComponentMetadataDescriptor : MetadataDescriptor
    {
        /// <summary>
        /// A single invoker instance serves every descriptor; it declares no fields, so sharing it
        /// carries no per-member state.
        /// </summary>
        private static readonly ComponentMemberInvoker g_DefaultInvoker = new ComponentMemberInvoker();

        public override Attribute[] GetAttributes(object component)
        {
            if (component == null)
                throw new ArgumentNullException("component");

            C.AttributeCollection attrs = null;
            // A PropertyDescriptor yields the attributes of that property. Any other object is
            // treated as a component, and TypeDescriptor supplies the attributes for it.
            if (component is C.PropertyDescriptor)
            {
                attrs = (component as C.PropertyDescriptor).Attributes;
            }
            else
            {
                attrs = C.TypeDescriptor.GetAttributes(component);
            }

            // The AttributeCollection is copied into a plain Attribute array.
            return attrs.Cast<Attribute>().ToArray();
        }

        public override string GetName(object component)
        {
            if (component == null)
                throw new ArgumentNullException("component");

            string name = null;
            if (component is C.PropertyDescriptor)
            {
                name = (component as C.PropertyDescriptor).Name;
            }
            else
            {
                // For a component that is not a descriptor, TypeDescriptor.GetComponentName can
                // return null, for example when the component has no name, so callers may receive
                // null.
                name = C.TypeDescriptor.GetComponentName(component);
            }
            return name;
        }

        public override object[] GetMembers(Type component)
        {
            if (component == null)
                throw new ArgumentNullException("component");

            // The properties are boxed as object so that callers treat them as opaque handles and
            // pass them back into the methods below.
            return C.TypeDescriptor.GetProperties(component).Cast<object>().ToArray();
        }

        public override Type GetMemberType(object descriptor)
        {
            if (descriptor == null)
                throw new ArgumentNullException("descriptor");

            C.PropertyDescriptor desc = ToDescriptor(descriptor);
            return desc.PropertyType;
        }

        public override C.TypeConverter GetMemberConverter(object descriptor)
        {
            if (descriptor == null)
                throw new ArgumentNullException("descriptor");

            C.PropertyDescriptor desc = ToDescriptor(descriptor);
            return desc.Converter;
        }

        public override bool IsMemberReadOnly(object descriptor)
        {
            if (descriptor == null)
                throw new ArgumentNullException("descriptor");

            C.PropertyDescriptor desc = ToDescriptor(descriptor);
            return desc.IsReadOnly;
        }

        /// <summary>
        /// The descriptor argument is neither checked nor used; the same shared invoker comes back
        /// for every input, including null.
        /// </summary>
        public override MemberInvoker GetMemberInvoker(object descriptor)
        {
            return g_DefaultInvoker;
        }

        /// <summary>
        /// Null raises ArgumentNullException. Any type other than PropertyDescriptor raises
        /// ArgumentException with a localized message that names the actual type and the expected
        /// type.
        /// </summary>
        public static C.PropertyDescriptor ToDescriptor(object descrObj)
        {
            if (descrObj == null)
                throw new ArgumentNullException("descrObj");

            C.PropertyDescriptor desc = descrObj as C.PropertyDescriptor;
            if (desc == null)
                throw new ArgumentException(Loc.GetString("Exception_ArgumentTypeMismatch", descrObj.GetType(), typeof(C.PropertyDescriptor)));
            return desc;
        }

        /// <summary>
        /// In every method, memberInstance is the property descriptor and component is the target
        /// object. Only memberInstance is null-checked here; component goes unchanged to the
        /// PropertyDescriptor call.
        /// </summary>
        private class ComponentMemberInvoker : MemberInvoker
        {
            public override bool CanResetValue(object memberInstance, object component)
            {
                if (memberInstance == null)
                    throw new ArgumentNullException("memberInstance");

                C.PropertyDescriptor desc = ComponentMetadataDescriptor.ToDescriptor(memberInstance);
                return desc.CanResetValue(component);
            }

            public override object GetValue(object memberInstance, object component)
            {
                if (memberInstance == null)
                    throw new ArgumentNullException("memberInstance");

                C.PropertyDescriptor desc = ComponentMetadataDescriptor.ToDescriptor(memberInstance);
                return desc.GetValue(component);
            }

            public override void ResetValue(object memberInstance, object component)
            {
                if (memberInstance == null)
                    throw new ArgumentNullException("memberInstance");

                C.PropertyDescriptor desc = ComponentMetadataDescriptor.ToDescriptor(memberInstance);
                // Callers can ask CanResetValue first; this method simply delegates to the
                // descriptor's reset.
                desc.ResetValue(component);
            }

            public override void SetValue(object memberInstance, object component, object value)
            {
                if (memberInstance == null)
                    throw new ArgumentNullException("memberInstance");

                C.PropertyDescriptor desc = ComponentMetadataDescriptor.ToDescriptor(memberInstance);
                desc.SetValue(component, value);
            }
        }

    }
}
