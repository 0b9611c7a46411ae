/*
 * Abstracts how a serializer discovers and accesses the members of a contracted type. Members are
 * passed around as plain objects, and a descriptor maps each one to a name, type, attributes,
 * converter, read-only flag and a value accessor. The reflection implementation treats those
 * objects as MemberInfo, lists instance properties before fields, and hands out one shared invoker
 * that reads or writes whatever member it is given. IncludePrivateMembers widens both member
 * discovery and the getter and setter checks, so it should be set before members are listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.ComponentModel;

namespace System.Web.Mvc.Sencha.Serialization.Contracts
{
    /// <summary>
    /// The member objects passed to the other methods are of whatever kind GetMembers returns; the
    /// reflection descriptor uses MemberInfo.
    /// </summary>
    public abstract class MetadataDescriptor
    {
        protected MetadataDescriptor() { }

        // ContractType -> array-of MemberObject;
        public abstract object[] GetMembers(Type contractedType);

        // GetAttributes for given MemberObject
        public abstract Attribute[] GetAttributes(object metadataMember);

        // MemberObject -> string;
        public abstract string GetName(object metadataMember);

        // MemberObject -> Type;
        public abstract Type GetMemberType(object metadataMember);

        // MemberObkject -> TypeConverter;
        public abstract TypeConverter GetMemberConverter(object metadataMember);

        // MemberObject -> bool;
        public abstract bool IsMemberReadOnly(object metadataMember);

        // MemberObject -> Value-accessor
        public abstract MemberInvoker GetMemberInvoker(object metadataMember);
    }

    /// <summary>
    /// Every member passed here must be a MemberInfo, and GetMembers needs a Type; other inputs
    /// fail in ToMember or ToType with ArgumentException.
    /// </summary>
    public class ReflectionMetadataDescriptor : MetadataDescriptor
    {
        /// <summary>
        /// Gets or sets a value indicating whether to include private members in
        /// the reflected object data..
        /// </summary>
        /// <value>
        ///     <c>true</c> if include private members; otherwise, <c>false</c>.
        /// </value>
        public bool IncludePrivateMembers { get; set; }

        /// <summary>
        /// Gets the attributes.
        /// </summary>
        /// <param name="metadataMember">A <see cref="MemberInfo"/>.</param>
        /// <returns></returns>
        public override Attribute[] GetAttributes(object metadataMember)
        {
            if (metadataMember == null)
                throw new ArgumentNullException("metadataMember");

            System.Reflection.MemberInfo type = ToMember(metadataMember);
            // Inherited attributes are included because GetCustomAttributes is called with true.
            return type.GetCustomAttributes(true).Cast<Attribute>().ToArray();
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <param name="metadataMember">A <see cref="MemberInfo"/>.</param>
        /// <returns></returns>
        public override string GetName(object metadataMember)
        {
            if (metadataMember == null)
                throw new ArgumentNullException("metadataMember");

            System.Reflection.MemberInfo type = ToMember(metadataMember);
            return type.Name;
        }

        /// <summary>
        /// Gets the members.
        /// First the readable properties of the class are returned and then its fields.
        /// </summary>
        /// <param name="contractedType">Type of the contract.</param>
        /// <returns></returns>
        public override object[] GetMembers(Type contractedType)
        {
            if (contractedType == null)
                throw new ArgumentNullException("contractedType");

            Type type = ToType(contractedType);

            // Only non-indexed properties whose getter is visible under IncludePrivateMembers are
            // kept; e.g. with the flag false, a class with public property P, an indexer and
            // public field F yields [P, F], while a public property with a private getter is
            // dropped.
            IEnumerable<object> props =
                (from p in type.GetProperties(
                    BindingFlags.Public | (BindingFlags.Instance | (IncludePrivateMembers ? BindingFlags.NonPublic : BindingFlags.Default)))
                    where p.GetIndexParameters().Length == 0 && p.GetGetMethod(IncludePrivateMembers) != null
                    select (object)p);

            // Static fields and properties are never returned, since only Instance binding is
            // requested.
            FieldInfo[] fields = type.GetFields(
                    BindingFlags.Public | (BindingFlags.Instance | (IncludePrivateMembers ? BindingFlags.NonPublic : BindingFlags.Default)));

            return props.Concat(fields).ToArray();
        }

        /// <summary>
        /// Gets the type of the member.
        /// </summary>
        /// <param name="metadataMember">A <see cref="MemberInfo"/>.</param>
        /// <returns></returns>
        public override Type GetMemberType(object metadataMember)
        {
            if (metadataMember == null)
                throw new ArgumentNullException("memberInstance");

            System.Reflection.MemberInfo member = ToMember(metadataMember);
            // Only properties and fields are handled; any other MemberInfo, such as a method, gets
            // WrongMemberException.
            if (member is PropertyInfo)
            {
                return ((PropertyInfo)member).PropertyType;
            }
            else if (member is FieldInfo)
            {
                return ((FieldInfo)member).FieldType;
            }
            else
            {
                throw WrongMemberException(member);
            }
        }

        public override TypeConverter GetMemberConverter(object metadataMember)
        {
            // The converter comes from TypeDescriptor for the member's declared type, not the
            // runtime type of its value.
            return TypeDescriptor.GetConverter(GetMemberType(metadataMember));
        }

        public override bool IsMemberReadOnly(object metadataMember)
        {
            if (metadataMember == null)
                throw new ArgumentNullException("memberInstance");

            System.Reflection.MemberInfo member = ToMember(metadataMember);
            if (member is PropertyInfo)
            {
                // A property counts as read-only when no setter is visible under
                // IncludePrivateMembers; e.g. Model.Name, with its private setter, is read-only
                // when the flag is false and writable when it is true.
                return ((PropertyInfo)member).GetSetMethod(IncludePrivateMembers) == null;
            }
            else if (member is FieldInfo)
            {
                // A field is read-only only when it is declared readonly.
                return ((FieldInfo)member).IsInitOnly;
            }
            else
            {
                throw WrongMemberException(member);
            }
        }

        /// <summary>
        /// Stateless accessor: the member to use arrives with each call, which lets one instance
        /// serve every member.
        /// </summary>
        class ReflectionMemberInvoker : MemberInvoker
        {
            public override bool CanResetValue(object memberInstance, object component)
            {
                // Reset is not offered, and ResetValue accordingly throws NotSupportedException.
                return false;
            }

            public override object GetValue(object memberInstance, object component)
            {
                if (memberInstance == null)
                    throw new ArgumentNullException("memberInstance");

                System.Reflection.MemberInfo info = ToMember(memberInstance);

                if (info is PropertyInfo)
                {
                    // Null index arguments suffice because GetMembers excludes indexers.
                    return ((PropertyInfo)info).GetValue(component, null);
                }
                else if (info is FieldInfo)
                {
                    return ((FieldInfo)info).GetValue(component);
                }
                else
                {
                    throw WrongMemberException(info);
                }
            }

            public override void ResetValue(object memberInstance, object component)
            {
                throw new NotSupportedException();
            }

            public override void SetValue(object memberInstance, object component, object value)
            {
                if (memberInstance == null)
                    throw new ArgumentNullException("memberInstance");

                System.Reflection.MemberInfo info = ToMember(memberInstance);
                // The value is stored as given, so it must already be assignable to the member's
                // type; no conversion happens here.
                if (info is PropertyInfo)
                {
                    ((PropertyInfo)info).SetValue(component, value, null);
                }
                else if (info is FieldInfo)
                {
                    ((FieldInfo)info).SetValue(component, value);
                }
                else
                {
                    throw WrongMemberException(info);
                }
            }
        }

        private static readonly ReflectionMemberInvoker s_DefaultInvoker =
            new ReflectionMemberInvoker();

        public override MemberInvoker GetMemberInvoker(object metadataMember)
        {
            // Every member gets the same shared invoker, whatever the argument.
            return s_DefaultInvoker;
        }

        #region --- Type Convertions ---

        private static Exception WrongMemberException(System.Reflection.MemberInfo member)
        {
            // The message names the runtime type of the offending member, such as a method or
            // event info.
            return new ArgumentException(
                Loc.GetString("Exception_WrongMemberTypeFieldOrPropertyExpected", member.GetType().FullName), "memberInstance");
        }

        /// <summary>
        /// Casts the contracted object to Type, reporting the actual and the expected type in the
        /// message on a mismatch.
        /// </summary>
        private static Type ToType(object contractedObject)
        {
            if (contractedObject == null)
                throw new ArgumentNullException("contractedObject");

            Type result = contractedObject as Type;
            if (result == null)
                throw new ArgumentException(
                    Loc.GetString("Exception_ArgumentTypeMismatch", contractedObject.GetType(), typeof(Type)), "contractedObject");
            return result;
        }

        /// <summary>
        /// Casts to MemberInfo so that properties and fields share one entry point before the type
        /// tests in each caller.
        /// </summary>
        private static System.Reflection.MemberInfo ToMember(object contractedObject)
        {
            if (contractedObject == null)
                throw new ArgumentNullException("contractedObject");

            System.Reflection.MemberInfo result = contractedObject as System.Reflection.MemberInfo;
            if (result == null)
                throw new ArgumentException(
                    Loc.GetString("Exception_ArgumentTypeMismatch", contractedObject.GetType(), typeof(System.Reflection.MemberInfo)), "contractedObject");
            return result;
        }
        #endregion
    }

    /// <summary>
    /// Reads, writes and resets a member's value on a given component, with the member passed per
    /// call so that implementations can be shared.
    /// </summary>
    public abstract class MemberInvoker
    {
        protected MemberInvoker() { }

        public abstract bool CanResetValue(object memberInstance, object component);
        public abstract object GetValue(object memberInstance, object component);
        public abstract void ResetValue(object memberInstance, object component);
        public abstract void SetValue(object memberInstance, object component, object value);
    }
}
