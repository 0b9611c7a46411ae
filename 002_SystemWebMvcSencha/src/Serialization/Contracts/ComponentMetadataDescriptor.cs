namespace System.Web.Mvc.Sencha.Serialization.Contracts {
    using System.ComponentModel;
    using System.Linq;
    using System.Web.Mvc.Sencha.Serialization.Json;


    #region Component Metadata Descriptor

    /// <summary>
    /// An implementation of metadata provider for basic components, PropertyDescriptor members.
    /// </summary>
    public class ComponentMetadataDescriptor : MetadataDescriptor {
        /// <summary>
        /// A default invoker
        /// </summary>
        private static readonly ComponentMemberInvoker g_DefaultInvoker = new ComponentMemberInvoker();


        /// <summary>
        /// Gets the attributes associated with a specified component.
        /// </summary>
        /// <param name="component">The member whose attributes are reported.</param>
        /// <returns>An array of Attributes.</returns>
        public override Attribute[] GetAttributes(object component) {
            if(component == null)
                throw new ArgumentNullException("component");

            AttributeCollection collection = null;
            if(component is PropertyDescriptor)
                collection = ((PropertyDescriptor)component).Attributes;
            else
                collection = TypeDescriptor.GetAttributes(component);

            return collection.Cast<Attribute>().ToArray();
        }

        /// <summary>
        /// Gets the name of a specified component.
        /// </summary>
        /// <param name="component">The member whose name is returned.</param>
        /// <returns>The name of the member.</returns>
        /// <remarks>This method returns a null reference an empty string if the member has no name.</remarks>
        public override string GetName(object component) {
            if(component == null)
                throw new ArgumentNullException("component");

            string name = null;
            if(component is PropertyDescriptor)
                name = ((PropertyDescriptor)component).Name;
            else
                name = TypeDescriptor.GetComponentName(component);

            return name;
        }


        /// <summary>
        /// Returns a collection of members for a specified type.
        /// </summary>
        /// <param name="component">The type whose members is being returned.</param>
        /// <returns>A list of members of the specified type.</returns>
        public override object[] GetMembers(Type component) {
            if(component == null)
                throw new ArgumentNullException("component");

            return TypeDescriptor.GetProperties(component).Cast<object>().ToArray();
        }

        /// <summary>
        /// Gets the type of a specified member.
        /// </summary>
        /// <param name="descriptor">The member to inspect.</param>
        /// <returns>The type of the member.</returns>
        public override Type GetMemberType(object descriptor) {
            if(descriptor == null)
                throw new ArgumentNullException("descriptor");

            PropertyDescriptor info = ToDescriptor(descriptor);
            return info.PropertyType;
        }

        /// <summary>
        /// Gets a specified member's custom value converter.
        /// </summary>
        /// <param name="descriptor">The member to inspect.</param>
        /// <returns>The type converter instance.</returns>
        public override TypeConverter GetMemberConverter(object descriptor) {
            if(descriptor == null)
                throw new ArgumentNullException("descriptor");

            PropertyDescriptor info = ToDescriptor(descriptor);
            return info.Converter;
        }

        /// <summary>
        /// Determines whether a specified member is read-only.
        /// </summary>
        /// <param name="descriptor">The member to inspect.</param>
        /// <returns>True if the member is read-only; otherwise, false.</returns>
        public override bool IsMemberReadOnly(object descriptor) {
            if(descriptor == null)
                throw new ArgumentNullException("descriptor");

            PropertyDescriptor info = ToDescriptor(descriptor);
            return info.IsReadOnly;
        }

        /// <summary>
        /// Gets the member invoker for a specified member.
        /// </summary>
        /// <param name="descriptor">The member to invoke.</param>
        /// <returns>The member invoker instance.</returns>
        public override MemberInvoker GetMemberInvoker(object descriptor) {
            return g_DefaultInvoker;
        }



        #region Internals


        public static PropertyDescriptor ToDescriptor(object descrObj) {
            if(descrObj == null)
                throw new ArgumentNullException("descrObj");

            PropertyDescriptor descr = descrObj as PropertyDescriptor;
            if(descr == null)
                throw new ArgumentException(Loc.GetString("Exception_ArgumentTypeMismatch", descrObj.GetType(), typeof(PropertyDescriptor)));

            return descr;
        }

        /// <summary>
        /// A default member invoker class if no custom invoker is defined.
        /// </summary>
        private class ComponentMemberInvoker : MemberInvoker {
            /// <summary>
            /// Determines whether a property can be reset to a default value.
            /// </summary>
            /// <param name="memberInstance">Represents the property descriptor.</param>
            /// <param name="component">The component to test for reset capability.</param>
            /// <returns>True if resetting the component property to determined value; otherwise, false.</returns>
            public override bool CanResetValue(object memberInstance, object component) {

                if(memberInstance == null)
                    throw new ArgumentNullException("memberInstance");

                PropertyDescriptor memberInfo = ComponentMetadataDescriptor.ToDescriptor(memberInstance);
                return memberInfo.CanResetValue(component);
            }

            /// <summary>
            /// Gets the value of a specified component and member.
            /// </summary>
            /// <param name="memberInstance">Represents the property descriptor.</param>
            /// <param name="component">The component instance for which to retrieve the value.</param>
            /// <returns>The value of the specified member.</returns>
            public override object GetValue(object memberInstance, object component) {

                if(memberInstance == null)
                    throw new ArgumentNullException("memberInstance");

                PropertyDescriptor memberInfo = ComponentMetadataDescriptor.ToDescriptor(memberInstance);
                return memberInfo.GetValue(component);
            }

            /// <summary>
            /// Resets the component property to a default value.
            /// </summary>
            /// <param name="memberInstance">Represents the property descriptor.</param>
            /// <param name="component">The component to test for reset capability.</param>
            public override void ResetValue(object memberInstance, object component) {
                if(memberInstance == null)
                    throw new ArgumentNullException("memberInstance");

                PropertyDescriptor memberInfo = ComponentMetadataDescriptor.ToDescriptor(memberInstance);
                memberInfo.ResetValue(component);
            }

            /// <summary>
            /// Sets the value of a specified target and member.
            /// </summary>
            /// <param name="memberInstance">Represents the property descriptor.</param>
            /// <param name="component">The component instance for which to retrieve the value.</param>
            /// <param name="value">The value that is requested to set.</param>
            public override void SetValue(object memberInstance, object component, object value) {
                if(memberInstance == null)
                    throw new ArgumentNullException("memberInstance");

                PropertyDescriptor memberInfo = ComponentMetadataDescriptor.ToDescriptor(memberInstance);
                memberInfo.SetValue(component, value);
            }
        }

        #endregion // Internals
    }

    #endregion // Component Metadata Descriptor

}
