/*
 * Describes a type's members through opaque member objects, so callers can list members, read
 * their names, types, attributes and access, and get or set values without knowing where the
 * metadata comes from. Three shared describers are exposed: two reflection-based ones that differ
 * in IncludePrivateMembers, and one backed by System.ComponentModel. The component version works
 * on PropertyDescriptor objects from TypeDescriptor, and its member-specific calls go through
 * ConvertToPropertyDescriptor, which rejects any other object. Value access goes through a
 * MemberInvoker, whose component implementation forwards each call to the descriptor.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Lannera.Serialization.Exceptions;
using System.Diagnostics.Contracts;

namespace Lannera.Serialization.Contracts
{
    public abstract class MetadataDescriber
    {
        /// <summary>
        /// Both reflection describers come from the same class and differ only in the
        /// IncludePrivateMembers setting.
        /// </summary>
        public static readonly MetadataDescriber ReflectionPublicOnly = new ReflectionMetadataDescriber() { IncludePrivateMembers = false };
        public static readonly MetadataDescriber ReflectionPublicAndPrivate = new ReflectionMetadataDescriber() { IncludePrivateMembers = true };

        public static readonly MetadataDescriber ComponentModel = new ComponentMetadataDescriber();

        /// <summary>
        /// Members are returned as plain objects so each describer can use its own metadata type;
        /// the other abstract methods take these same objects back.
        /// </summary>
        public abstract Object[] GetMembers(Type contractedType);
        public abstract Attribute[] GetAttributes(Object metadataMember);
        public abstract string GetName(Object metadataMember);
        public abstract Type GetMemberType(object metadataMember);
        public abstract TypeConverter GetMemberConverter(object metadataMember);
        public abstract bool IsMemberReadOnly(object metadataMember);
        public abstract MemberInvoker GetMemberInvoker(object metadataMember);
        public abstract Type GetDeclaringType(object metadataMember);
        public abstract MemberAccessModifiers GetMemberAccessModifiers(object metadataMember);

    }

    /// <summary>
    /// Members are the PropertyDescriptors that TypeDescriptor reports for a type. GetDeclaringType
    /// and GetMemberAccessModifiers also accept a Type, and GetAttributes and GetName fall back to
    /// TypeDescriptor for other objects.
    /// </summary>
    internal class ComponentMetadataDescriber : MetadataDescriber
    {
        public override Attribute[] GetAttributes(object member)
        {
            if (member == null) throw new ArgumentNullException("member");
            AttributeCollection attributes = null;

            if (member is PropertyDescriptor)
            {
                attributes = (member as PropertyDescriptor).Attributes;
            }
            else
            {
                // For anything other than a descriptor, TypeDescriptor returns the attributes of
                // the object treated as a component.
                attributes = TypeDescriptor.GetAttributes(member);
            }

            return attributes.Cast<Attribute>().ToArray();
        }

        public override string GetName(object member)
        {
            if (member == null) throw new ArgumentNullException("member");
            string name = null;

            if (member is PropertyDescriptor)
            {
                name = (member as PropertyDescriptor).Name;
            }
            else
            {
                // Names of other objects come from TypeDescriptor.GetComponentName and are
                // returned as they are.
                name = TypeDescriptor.GetComponentName(member);
            }

            return name;
        }

        public override object[] GetMembers(Type contractedType)
        {
            if (contractedType == null) throw new ArgumentNullException("contractedType");
            // TypeDescriptor.GetProperties lists properties only, so fields are never members
            // here.
            return TypeDescriptor.GetProperties(contractedType).Cast<object>().ToArray();
        }

        public override Type GetMemberType(object member)
        {
            if (member == null) throw new ArgumentNullException("member");
            var property = ConvertToPropertyDescriptor(member);

            return property.PropertyType;
        }

        public override TypeConverter GetMemberConverter(object member)
        {
            if (member == null) throw new ArgumentNullException("member");
            var property = ConvertToPropertyDescriptor(member);

            return property.Converter;
        }

        public override bool IsMemberReadOnly(object member)
        {
            if (member == null) throw new ArgumentNullException("member");
            var property = ConvertToPropertyDescriptor(member);

            return property.IsReadOnly;
        }
        
        /// <summary>
        /// One invoker serves every member because it keeps no state and resolves the member on
        /// each call; the member argument is not examined.
        /// </summary>
        static readonly ComponentMemberInvoker g_DefaultInvoker = new ComponentMemberInvoker();
        public override MemberInvoker GetMemberInvoker(object member)
        {
            return g_DefaultInvoker;
        }

        public override Type GetDeclaringType(object member)
        {
            if (member == null) throw new ArgumentNullException("member");
            if (member is Type)
            {
                // For a Type, this is its enclosing type, or null when the type is not nested.
                return (member as Type).DeclaringType;
            }
            return ConvertToPropertyDescriptor(member).ComponentType;
        }

        public override MemberAccessModifiers GetMemberAccessModifiers(object member)
        {
            if (member == null) throw new ArgumentNullException("member");
            if (member is Type)
            {
                // Type.IsPublic is false for nested types, so even a public nested type is
                // reported as Private here.
                if ((member as Type).IsPublic)
                {
                    return MemberAccessModifiers.Public;
                }
                else
                {
                    return MemberAccessModifiers.Private;
                }
            }

            // Example: a read-only property gives Read, and a writable one gives Read | Write; the
            // conditional supplies 0 when no extra flag applies.
            return MemberAccessModifiers.Read | (ConvertToPropertyDescriptor(member).IsReadOnly ? 0 : MemberAccessModifiers.Write);
        }

        /// <summary>
        /// Extracts a PropertyDescriptor from a given member and ensures that no other member type has been passed in error.
        /// </summary>
        /// <param name="member">A member of type PropertyDescriptor.</param>
        /// <returns>An instance of type PropertyDescriptor.</returns>
        public static PropertyDescriptor ConvertToPropertyDescriptor(object member)
        {
            if (member == null) throw new ArgumentNullException("member");
            var result = member as PropertyDescriptor;
            // The exception carries both the expected PropertyDescriptor type and the actual
            // runtime type.
            if (result == null) throw new ArgumentTypeMismatchException("member", member.GetType(), typeof(PropertyDescriptor));
            return result;
        }
        /// <summary>
        /// Each call checks both arguments, converts memberInstance through
        /// ConvertToPropertyDescriptor, then forwards to the matching PropertyDescriptor method for
        /// the component.
        /// </summary>
        internal class ComponentMemberInvoker : MemberInvoker
        {
            public override bool CanResetValue(object memberInstance, object component)
            {
                if (memberInstance == null) throw new ArgumentNullException("memberInstance");
                if (component == null) throw new ArgumentNullException("component");
                var member = ConvertToPropertyDescriptor(memberInstance);
                return member.CanResetValue(component);
            }

            public override object GetValue(object memberInstance, object component)
            {
                if (memberInstance == null) throw new ArgumentNullException("memberInstance");
                if (component == null) throw new ArgumentNullException("component");
                var member = ConvertToPropertyDescriptor(memberInstance);
                return member.GetValue(component);
            }

            public override void ResetValue(object memberInstance, object component)
            {
                if (memberInstance == null) throw new ArgumentNullException("memberInstance");
                if (component == null) throw new ArgumentNullException("component");
                var member = ConvertToPropertyDescriptor(memberInstance);
                member.ResetValue(component);
            }

            public override void SetValue(object memberInstance, object component, object value)
            {
                if (memberInstance == null) throw new ArgumentNullException("memberInstance");
                if (component == null) throw new ArgumentNullException("component");
                var member = ConvertToPropertyDescriptor(memberInstance);
                member.SetValue(component, value);
            }
        }
    }

    /// <summary>
    /// memberInstance is one of the member objects a MetadataDescriber returns, and component is
    /// the instance whose value is read, written or reset.
    /// </summary>
    public abstract class MemberInvoker
    {
        public abstract bool CanResetValue(object memberInstance, object component);
        public abstract object GetValue(object memberInstance, object component);
        public abstract void ResetValue(object memberInstance, object component);
        public abstract void SetValue(object memberInstance, object component, object value);
    }
}
