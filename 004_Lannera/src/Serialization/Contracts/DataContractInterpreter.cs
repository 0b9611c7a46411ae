namespace Lannera.Serialization.Contracts
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.Contracts;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;
    using Lannera.Serialization.Exceptions;
    using Lannera.Serialization.Strategies;

    /// <summary>
    /// Provides an object that manages data contract serialization and deserialization metadata.
    /// </summary>
    internal sealed class DataContractInterpreter : MetadataInterpreter
    {

        private static readonly Type[] ConstructorWithTypeParameter = new[] { typeof(Type) };

        /// <summary>
        /// Interprets the metadata of a given type.
        /// </summary>
        /// <param name="contract">The <see cref="DataContract" /> that will contain the given metadata type.</param>
        /// <param name="descriptor">The <see cref="MetadataDescriber" /> that will be used to obtain the type metadata.</param>
        /// <param name="type">The type whose metadata is interpreted.</param>
        /// <returns>The type information for the given type.</returns>
        /// <exception cref="ArgumentNullException">
        ///   <para><paramref name="contract"/> is <see langword="null"/>.</para>
        ///   <para>-or-</para>
        ///   <para><paramref name="descriptor"/> is <see langword="null"/>.</para>
        ///   <para>-or-</para>
        ///   <para><paramref name="type"/> is <see langword="null"/>.</para>
        /// </exception>
        public override TypeInfo Interpret(DataContract contract, MetadataDescriber descriptor, Type type)
        {
            if (contract == null) { throw new ArgumentNullException("contract"); }
            if (descriptor == null) { throw new ArgumentNullException("descriptor"); }
            if (type == null) { throw new ArgumentNullException("type"); }

            TypeInfo info;
            if (contract.TryGetKnownType(type, out info))
                return info;

            Type t = type;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                t = Nullable.GetUnderlyingType(type);
            }
            else if (type.IsPointer || type.IsByRef)
            {
                t = type.GetElementType();
            }
            TypeKind typeKind = this.GetTypeKind(t);
            List<MemberInfo> members = new List<MemberInfo>(20);
            info = new TypeInfo(type);
            info.Members = members;
            info.Attributes = descriptor.GetAttributes(type);
            info.IsBuiltIn = false;
            info.IsArray = type.IsArray;
            info.IsPrimitive = t.IsPrimitive;
            info.IsReferenceType = !type.IsValueType;
            info.IsValueType = t.IsValueType || t.IsEnum;
            info.IsInterface = type.IsInterface;
            info.IsSerializable = t.IsSerializable || info.Attributes.Any(a => a is SerializableAttribute);
            info.IsJsonSerializable = typeof(IJsonSerializable).IsAssignableFrom(type);
            info.IsNullable = info.IsReferenceType || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>));
            info.IsObjectType = (type == typeof(object));
            info.IsDictionary = typeof(IDictionary).IsAssignableFrom(type) || type.IsInstantiationOf(typeof(IDictionary<,>));
            info.IsEnumerable = (type.IsArray || typeof(IEnumerable).IsAssignableFrom(type) || type.IsInstantiationOf(typeof(IEnumerable<>))) && type != typeof(string) && !info.IsDictionary;
            info.IsNumeric = Array.IndexOf(TypeInfo.Numbers, t) != -1;

            this.AddTypeInfoToContract(contract, info);

            if (type.BaseType != null && type.BaseType.IsGenericType && type.BaseType.GetGenericTypeDefinition() == typeof(TypeSurrogate<>))
            {
                Type[] arguments = type.GetInstantiationArguments(typeof(TypeSurrogate<>));
                TypeInfo surrogateType = this.Interpret(contract, descriptor, arguments[0]);
                info.IsSurrogate = true;
                if (surrogateType.SurrogateType != null)
                {
                    throw new TypeIsAlreadySurrogated(type, surrogateType.GetClrType(), surrogateType.GetClrType());
                }
                surrogateType.SurrogateType = info;
            }

            if (type.IsInterface && type.BaseType == null)
            {
                info.BaseType = contract.GetKnownType(typeof(object));
                contract.AddTypeHeir(info.BaseType, info);
            }
            else if (type.BaseType != null)
            {
                info.BaseType = this.Interpret(contract, descriptor, type.BaseType);
                contract.AddTypeHeir(info.BaseType, info);
            }
            info.Name = this.GetMemberName(descriptor, typeKind, type);
            info.TypeFullName = type.FullName;
            info.SerializationStrategyType = this.GetSerializationStrategyType(descriptor, type, info.Attributes);
            info.ConverterType = this.GetConverterType(info.Attributes);

            if (!info.IsPrimitive && !info.IsEnumerable && !info.IsDictionary)
            {
                foreach (object mi in descriptor.GetMembers(type))
                {
                    if (!this.IsMemberIncluded(descriptor, type, mi))
                        continue;

                    TypeInfo declaringTypeInfo = info;
                    Type declaringType = descriptor.GetDeclaringType(mi);
                    if (declaringType != type)
                    {
                        declaringTypeInfo = contract.GetKnownType(declaringType);
                    }
                    MemberInfo memberInfo = new MemberInfo(declaringTypeInfo, mi, descriptor.GetMemberInvoker(mi));
                    memberInfo.Name = this.GetMemberName(descriptor, typeKind, mi);
                    memberInfo.MemberType = descriptor.GetMemberType(mi);
                    memberInfo.MemberTypeInfo = this.Interpret(contract, descriptor, memberInfo.MemberType);
                    memberInfo.IsReadOnly = descriptor.IsMemberReadOnly(mi);
                    memberInfo.Attributes = descriptor.GetAttributes(mi);
                    memberInfo.ConverterType = this.GetConverterType(memberInfo.Attributes);
                    memberInfo.AlternativeMemberTypes = (IList<TypeInfo>)Enumerable.Empty<TypeInfo>();
                    memberInfo.Ordinal = info.Members.Count;
                    members.Add(memberInfo);
                }
                members.Sort(this.CompareMembers);
            }
            info.Members = members.AsReadOnly();
            this.FindReferencedTypes(contract, info);

            return info;
        }

        #region Type interpreting private members
        /// <summary>
        /// Gets the contract type of the given type.
        /// </summary>
        /// <param name="type">The type whose contract type is</param>
        /// <exception cref="ArgumentNullException"><paramref name="type"/> is <see langword="null"/>.</exception>
        private TypeKind GetTypeKind(Type type)
        {
            if (type == null) { throw new ArgumentNullException("type"); }

            bool hasDataContract = type.IsDefined(typeof(DataContractAttribute), false) || type.IsDefined(typeof(CollectionDataContractAttribute), false);
            bool hasSerializable = type.IsDefined(typeof(SerializableAttribute), false);
            bool hasSerializer = typeof(IXmlSerializable).IsAssignableFrom(type);

            if (hasDataContract)
            {
                return TypeKind.WithContract;
            }
            if (!hasDataContract && !hasSerializable && !hasSerializer)
            {
                return TypeKind.WithoutContract;
            }
            return TypeKind.WithoutContractSerializable;
        }

        /// <summary>
        /// Determines the types referenced from the given type.
        /// </summary>
        /// <param name="contract">The <see cref="DataContract" /> that is used to add the referened types.</param>
        /// <param name="typeInfo">A type information represents the type whose referenced members will be found.</param>
        /// <exception cref="ArgumentNullException"><paramref name="contract"/> is <see langword="null"/>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="typeInfo"/> is <see langword="null"/>.</exception>
        /// <exception cref="TypeDescriptionIsNotFound">There is no type information related with one of the referenced types.</exception>
        private void FindReferencedTypes(DataContract contract, TypeInfo typeInfo)
        {
            if (contract == null)
            {
                throw new ArgumentNullException("contract");
            }
            if (typeInfo == null)
            {
                throw new ArgumentNullException("typeInfo");
            }
            List<Type> referencedTypes = new List<Type>(100);
            foreach (MemberInfo memberInfo in typeInfo.Members)
            {
                foreach (Attribute attribute in memberInfo.Attributes)
                {
                    if (attribute is KnownTypeAttribute)
                    {
                        KnownTypeAttribute knownTypeAttribute = attribute as KnownTypeAttribute;
                        referencedTypes.Add(knownTypeAttribute.Type);
                    }
                }
            }
            foreach (Attribute attribute in typeInfo.Attributes)
            {
                if (attribute is KnownTypeAttribute)
                {
                    KnownTypeAttribute knownTypeAttribute = attribute as KnownTypeAttribute;
                    referencedTypes.Add(knownTypeAttribute.Type);
                }
            }
            Type clrType = typeInfo.GetClrType();
            if (clrType.HasElementType)
            {
                referencedTypes.Add(clrType.GetElementType());
            }
            if (typeInfo.IsDictionary && clrType.IsInstantiationOf(typeof(IDictionary<,>)))
            {
                referencedTypes.AddRange(clrType.GetInstantiationArguments(typeof(IDictionary<,>)));
            }
            else if (typeInfo.IsEnumerable && !typeInfo.IsDictionary && clrType.IsInstantiationOf(typeof(IEnumerable<>)))
            {
                referencedTypes.AddRange(clrType.GetInstantiationArguments(typeof(IEnumerable<>)));
            }
            referencedTypes.AddRange(clrType.GetInterfaces());

            for (int index = 0; index < referencedTypes.Count; index++)
            {
                contract.AddKnownType(referencedTypes[index]);
            }
        }

        /// <summary>
        /// Obtains the converter type of the type from the specified attributes.
        /// </summary>
        /// <param name="attributes">The attributes from which converter type is retrieved.</param>
        /// <exception cref="ArgumentNullException"><paramref name="attributes"/> is <see langword="null"/>.</exception>
        private Type GetConverterType(IList<Attribute> attributes)
        {

            if (attributes == null) { throw new ArgumentNullException("attributes"); }

            foreach (Attribute attribute in attributes)
            {
                if (attribute is TypeConverterAttribute)
                {
                    TypeConverterAttribute converterAttribute = attribute as TypeConverterAttribute;
                    return Type.GetType(converterAttribute.ConverterTypeName, false);
                }
            }
            return null;
        }

        /// <summary>
        /// Obtains the serialization strategy type of the type from the specified attributes.
        /// </summary>
        /// <param name="descriptor">The descriptor object used to determine the type metadata.</param>
        /// <param name="type">The type for which is its serialization strategy type is obtained.</param>
        /// <param name="attributes">The attributes from which serialization strategy type is retrieved.</param>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="descriptor"/> is <see langword="null"/>.</para>
        /// <para>-or-</para>
        /// <para><paramref name="type"/> is <see langword="null"/>.</para>
        /// <para>-or-</para>
        /// <para><paramref name="attributes"/> is <see langword="null"/>.</para>
        /// </exception>
        /// <exception cref="InvalidSerializationStrategyType">The type specified in the <see cref="SerializationStrategyAttribute"/> is not a serialization strategy.</exception>
        private Type GetSerializationStrategyType(MetadataDescriber descriptor, Type type, IList<Attribute> attributes)
        {
            if (descriptor == null) { throw new ArgumentNullException("descriptor"); }
            if (type == null) { throw new ArgumentNullException("type"); }
            if (attributes == null) { throw new ArgumentNullException("attributes"); }

            foreach (Attribute attribute in attributes)
            {
                if (attribute is SerializationStrategyAttribute)
                {
                    Type serializationStrategyType = ((SerializationStrategyAttribute)attribute).SerializationStrategyType;
                    if (!typeof(SerializationStrategy).IsAssignableFrom(serializationStrategyType))
                    {
                        throw new InvalidSerializationStrategyType(serializationStrategyType);
                    }
                    return serializationStrategyType;
                }
            }
            return null;
        }

        /// <summary>
        /// Obtains the name of the member.
        /// </summary>
        /// <param name="descriptor">The descriptor object used to determine the type metadata.</param>
        /// <param name="typeKind">The value that indicates whether the type of the specified member is data contract type or not.</param>
        /// <param name="member">The member whose name is obtained.</param>
        /// <returns>The name of the given member.</returns>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="descriptor"/> is <see langword="null"/>.</para>
        /// <para>-or-</para>
        /// <para><paramref name="member"/> is <see langword="null"/></para>
        /// </exception>
        private string GetMemberName(MetadataDescriber descriptor, TypeKind typeKind, object member)
        {
            if (descriptor == null)
            {
                throw new ArgumentNullException("descriptor");
            }
            if (member == null)
            {
                throw new ArgumentNullException("member");
            }

            string memberName = descriptor.GetName(member);

            foreach (Attribute attribute in descriptor.GetAttributes(member))
            {
                if (attribute is DataContractAttribute)
                {
                    DataContractAttribute contractAttribute = attribute as DataContractAttribute;
                    string name = contractAttribute.Name;
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }
                    return string.Intern(name);
                }
                if ((attribute is DataMemberAttribute) && (typeKind == TypeKind.WithContract))
                {
                    DataMemberAttribute memberAttribute = attribute as DataMemberAttribute;
                    string name = memberAttribute.Name;
                    if (!string.IsNullOrEmpty(name))
                    {
                        return string.Intern(name);
                    }
                }
            }
            return memberName;
        }

        /// <summary>
        /// Determines whether a specifed member is included in the type metadata.
        /// </summary>
        /// <param name="descriptor">The descriptor object used to determine the type metadata.</param>
        /// <param name="type">The type whose given member may be included in the type metadata.</param>
        /// <param name="member">The member which may be included in the type metadata.</param>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="descriptor"/> is <see langword="null"/>.</para>
        /// <para>-or-</para>
        /// <para><paramref name="type"/> is <see langword="null"/>.</para>
        /// <para>-or-</para>
        /// <para><paramref name="member"/> is <see langword="null"/>.</para>
        /// </exception>
        private bool IsMemberIncluded(MetadataDescriber descriptor, Type type, object member)
        {
            if (descriptor == null)
            {
                throw new ArgumentNullException("descriptor");
            }
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            if (member == null)
            {
                throw new ArgumentNullException("member");
            }

            Type declaringType = descriptor.GetDeclaringType(member);
            DataContractInterpreter.TypeKind kind = this.GetTypeKind(declaringType);
            Attribute[] attributes = descriptor.GetAttributes(member);
            if (kind == TypeKind.WithContract)
            {
                return HasAttribute<DataMemberAttribute>(attributes);
            }
            if (kind == TypeKind.WithoutContract)
            {
                return !HasAttribute<IgnoreDataMemberAttribute>(attributes) && ((descriptor.GetMemberAccessModifiers(member) & MemberAccessModifiers.PublicGet) != MemberAccessModifiers.None);
            }
            return ((descriptor.GetMemberAccessModifiers(member) & MemberAccessModifiers.PublicGet) != MemberAccessModifiers.None);
        }

        /// <summary>
        /// Compares two <see cref="MemberInfo"/> classes and determines weather one will be greater than the other.
        /// </summary>
        /// <param name="x">The first <see cref="MemberInfo"/> instance to compare.</param>
        /// <param name="y">The second <see cref="MemberInfo"/> instance to compare.</param>
        private int CompareMembers(MemberInfo x, MemberInfo y)
        {
            if (x == null && y == null) { return 0; }
            if (x == null) { return -1; }
            if (y == null) { return 1; }
            DataMemberAttribute attributeX = FindAttribute<DataMemberAttribute>(x.Attributes);
            DataMemberAttribute attributeY = FindAttribute<DataMemberAttribute>(y.Attributes);
            int depthX = GetMemberDepth(x.DeclaringType);
            int depthY = GetMemberDepth(y.DeclaringType);
            int orderX = (attributeX != null) ? (attributeX.Order * 2) : ((x.Ordinal * 2) - 1);
            int orderY = (attributeY != null) ? (attributeY.Order * 2) : ((y.Ordinal * 2) - 1);
            if (depthX == depthY)
            {
                if (orderX == orderY)
                {
                    return x.Name.CompareTo(y.Name);
                }
                return orderX.CompareTo(orderY);
            }
            return depthX.CompareTo(depthY);
        }

        private static bool HasAttribute<AttrT>(object[] attributes) where AttrT : Attribute
        {
            if (attributes == null)
            {
                throw new ArgumentNullException("attributes");
            }
            for (int index = 0; index < attributes.Length; index++)
            {
                if (attributes[index] is AttrT)
                {
                    return true;
                }
            }
            return false;
        }

        private static AttrT FindAttribute<AttrT>(ICollection<Attribute> attributes) where AttrT : Attribute
        {
            if (attributes == null)
            {
                throw new ArgumentNullException("attributes");
            }

            foreach (Attribute attribute in attributes)
            {
                if (attribute is AttrT)
                {
                    return (AttrT)attribute;
                }
            }
            return default(AttrT);
        }

        private static int GetMemberDepth(TypeInfo typeInfo)
        {
            if (typeInfo == null)
            {
                throw new ArgumentNullException("typeInfo");
            }

            int depth = 0;
            TypeInfo info = typeInfo;
            while (info != null)
            {
                depth++;
                info = info.BaseType;
            }
            return depth;
        }

        /// <summary>
        /// The root type's contract type.
        /// </summary>
        private enum TypeKind : byte
        {
            /// <summary>
            /// The root type has a data contract.
            /// </summary>
            WithContract,
            /// <summary>
            /// The root type has no data contract
            /// </summary>
            WithoutContract,
            /// <summary>
            /// The root type has no data contract but is natively serializable.
            /// </summary>
            WithoutContractSerializable
        }
    }

    #endregion
}
