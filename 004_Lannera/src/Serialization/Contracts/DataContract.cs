namespace Lannera.Serialization.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics.Contracts;
    using Lannera.Serialization.Exceptions;

    /// <summary>
    /// Represents a thread-safe repository of type metadata.
    /// </summary>
    public sealed class DataContract : ICloneable
    {
        private Dictionary<Type, TypeInfo> m_allTypes;
        private Dictionary<TypeInfo, IList<TypeInfo>> m_typeHeirs;
        private object m_syncObj;
        private static readonly IList<TypeInfo> EmptyTypes = new ReadOnlyCollection<TypeInfo>(new TypeInfo[0]);

        /// <summary>
        /// Gets the type information for the root object of the type metadata tree.
        /// </summary>
        /// <value>
        /// The type information for the root object of the type metadata tree.
        /// </value>
        public TypeInfo Root { get; private set; }

        /// <summary>
        /// Gets all type metadata in the type metadata tree.
        /// </summary>
        /// <value>
        /// All type metadata in the type metadata tree.
        /// </value>
        public ICollection<TypeInfo> KnownTypes
        {
            // a copy taken under the lock, as the contract may grow meanwhile
            get { lock (this.m_syncObj) return new List<TypeInfo>(m_allTypes.Values); }
        }

        /// <summary>
        /// Gets the object thay manages serialization and deserialization metadata.
        /// </summary>
        /// <value>
        /// The object thay manages serialization and deserialization metadata.
        /// </value>
        public MetadataInterpreter Interpreter { get; private set; }

        /// <summary>
        /// Gets the object used to extract type metadata.
        /// </summary>
        /// <value>
        /// The object used to extract type metadata.
        /// </value>
        public MetadataDescriber Describer { get; private set; }

        /// <summary>
        /// Initializes the type metadata tree just for use internally by the DataContractCache class.
        /// </summary>
        internal DataContract()
            : this(typeof(object), MetadataInterpreter.DataContract, MetadataDescriber.ReflectionPublicOnly)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataContract"/> class.
        /// </summary>
        /// <param name="rootType">Type represented by the <see cref="DataContract.Root"/> property.</param>
        /// <param name="interpreter">The object used to interpret type metadata.</param>
        /// <param name="describer">The object used to extract type metadata.</param>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="rootType"/> is <see langword="null"/>.</para>
        /// <para>-or-</para>
        /// <para><paramref name="interpreter"/> is <see langword="null"/>.</para>
        /// <para>-or-</para>
        /// <para><paramref name="describer"/> is <see langword="null"/>.</para>
        /// </exception>
        private DataContract(Type rootType, MetadataInterpreter interpreter, MetadataDescriber describer)
        {
            if (interpreter == null) { throw new ArgumentNullException("interpreter"); }
            if (describer == null) { throw new ArgumentNullException("describer"); }
            if (rootType == null) { throw new ArgumentNullException("rootType"); }

            this.m_allTypes = new Dictionary<Type, TypeInfo>(80);
            this.m_typeHeirs = new Dictionary<TypeInfo, IList<TypeInfo>>(20);
            this.m_syncObj = new object();

            this.Interpreter = interpreter;
            this.Describer = describer;
            this.Root = this.Interpreter.Interpret(this, this.Describer, rootType);
        }

        /// <summary>
        /// Generates type metadata for the object graph including the specified type and adds the metadata to the <see cref="DataContract"/> instance.
        /// </summary>
        /// <param name="type">The type which metadata is added to the tree.</param>
        /// <returns>
        /// Type metadata for the specified <paramref name="type"/>.
        /// </returns>
        /// <exception cref="ArgumentNullException"><paramref name="type"/> is <see langword="null"/>.</exception>
        /// <exception cref="InvalidSerializationStrategyType">The type specified in the <see cref="SerializationStrategyAttribute"/> is not a serialization strategy.</exception>
        public TypeInfo AddKnownType(Type type)
        {
            if (type == null) { throw new ArgumentNullException("type"); }

            TypeInfo info = null;

            lock (this.m_syncObj)
            {
                if (this.m_allTypes.TryGetValue(type, out info))
                {
                    return info;
                }

                info = this.Interpreter.Interpret(this, this.Describer, type);
            }
            return info;
        }

        /// <summary>
        /// Returns the type information specified by the given type.
        /// </summary>
        /// <param name="type">The type to search with.</param>
        /// <returns>
        /// The type information related with the given type.
        /// </returns>
        /// <exception cref="ArgumentNullException"><paramref name="type"/> is <see langword="null"/>.</exception>
        /// <exception cref="TypeDescriptionIsNotFound">There is no type information related with the given type.</exception>
        public TypeInfo GetKnownType(Type type)
        {
            if (type == null) { throw new ArgumentNullException("type"); }

            TypeInfo info;

            lock (this.m_syncObj)
            {
                if (!this.TryGetKnownType(type, out info))
                {
                    throw new TypeDescriptionIsNotFound(type);
                }
            }
            return info;
        }

        /// <summary>
        /// Retrieves the type information related with the given type.
        /// </summary>
        /// <param name="type">The type to search with.</param>
        /// <param name="result">When this method returns, contains the type information associated with the specified type, if the 
        /// type is found; otherwise, <see langword="null"/>. This parameter is passed uninitialized.</param>
        /// <returns>
        /// <see langword="true"/> if the type associated with the given type; otherwise, <see langword="false"/>.
        /// </returns>
        /// <exception cref="ArgumentNullException"><paramref name="type"/> is <see langword="null"/>.</exception>
        public bool TryGetKnownType(Type type, out TypeInfo result)
        {
            if (type == null) { throw new ArgumentNullException("type"); }
            bool b;
            lock (m_syncObj)
            {
                b = m_allTypes.TryGetValue(type, out result);
            }
            return b;
        }

        /// <summary>
        /// Generates type information for the object graph including the given type and adds the type information to the <see cref="DataContract"/> instance.
        /// </summary>
        /// <param name="types">Types which type information is generated and added to the <see cref="DataContract"/> instance.</param>
        /// <returns>
        /// Type information for the given types.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="types"/> is <see langword="null"/>.</para>
        /// <para>-or-</para>
        /// <para><paramref name="types"/> contain one or more <see langword="null"/> types.</para>
        /// </exception>
        public TypeInfo[] AddKnownTypes(params Type[] types)
        {
            if (types == null)
            {
                throw new ArgumentNullException("types");
            }
            Contract.ForAll(types, t => t != null);
            return this.AddKnownTypes((IList<Type>) types);
        }

        /// <summary>
        /// Generates type information for the object graph including the given types and adds the type information to the <see cref="DataContract"/> instance.
        /// </summary>
        /// <param name="types">Types which type information is generated and added to the <see cref="DataContract"/> instance.</param>
        /// <returns>
        /// Type information for the given types.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="types"/> is <see langword="null"/>.</para>
        /// <para>-or-</para>
        /// <para><paramref name="types"/> contain one or more <see langword="null"/> types.</para>
        /// </exception>
        public TypeInfo[] AddKnownTypes(IList<Type> types)
        {
            if (types == null)
            {
                throw new ArgumentNullException("types");
            }
            Contract.ForAll(types, t => t != null);

            TypeInfo[] knownTypes = new TypeInfo[types.Count];
            for (int index = 0; index < types.Count; index++)
            {
                knownTypes[index] = this.AddKnownType(types[index]);
            }
            return knownTypes;
        }

        /// <summary>
        /// Gets the derived types of the specified type.
        /// </summary>
        /// <param name="typeInfo">The type for which its heirs are retrieved.</param>
        /// <returns>A list with the heirs of the given type.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="typeInfo"/> is <see langword="null"/>.</exception>
        public IList<TypeInfo> GetTypeHeirs(TypeInfo typeInfo)
        {
            if (typeInfo == null)
            {
                throw new ArgumentNullException("typeInfo");
            }

            IList<TypeInfo> list;
            lock (this.m_syncObj)
            {
                if (!this.m_typeHeirs.TryGetValue(typeInfo, out list))
                {
                    return EmptyTypes;
                }
                // a copy, as more heirs may be added meanwhile
                list = new List<TypeInfo>(list);
            }
            return list;
        }

        /// <summary>
        /// Adds the specified <see cref="TypeInfo"/> to the data contract.
        /// </summary>
        /// <param name="info">The <see cref="TypeInfo"/> to add to the data contract.</param>
        /// <exception cref="ArgumentNullException"><paramref name="info"/> is <see langword="null"/>.</exception>
        internal void AddTypeInfo(TypeInfo info)
        {
            if (info == null) { throw new ArgumentNullException("info"); }

            Type clrType;
            lock (this.m_syncObj)
            {
                clrType = info.GetClrType();
                if (m_allTypes.ContainsKey(clrType))
                {
                    return;
                }
                this.m_allTypes.Add(clrType, info);
            }
        }

        /// <summary>
        /// Adds the specified <see cref="TypeInfo"/> to the inheritance tree.
        /// </summary>
        /// <param name="baseType">The base type metadata</param>
        /// <param name="heir">The heir type metadata.</param>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="baseType"/> is <see langword="null"/>.</para>
        /// <para>-or-</para>
        /// <para><paramref name="heir"/> is <see langword="null"/>.</para>
        /// </exception>
        internal void AddTypeHeir(TypeInfo baseType, TypeInfo heir)
        {
            if (baseType == null) { throw new ArgumentNullException("baseType"); }
            if (heir == null) { throw new ArgumentNullException("heir"); }
            IList<TypeInfo> list;
            lock (this.m_syncObj)
            {
                list = null;
                if (!this.m_typeHeirs.TryGetValue(baseType, out list))
                {
                    this.m_typeHeirs.Add(baseType, list = new List<TypeInfo>());
                }
                list.Add(heir);
            }

        }

        /// <summary>
        /// Creates a new <see cref="DataContract"/> instance that represents the type metadata tree including the specified root type.
        /// </summary>
        /// <param name="rootType">The type whose metadata is the root of the type metadata tree.</param>
        /// <returns>
        /// A new <see cref="DataContract"/> instance including the metadata for the specified root type.
        /// </returns>
        /// <exception cref="ArgumentNullException"><paramref name="rootType"/> is <see langword="null"/>.</exception>
        public static DataContract Create(Type rootType)
        {
            if (rootType == null) { throw new ArgumentNullException("rootType"); }
            return Create(rootType, Type.EmptyTypes, MetadataInterpreter.DataContract, MetadataDescriber.ReflectionPublicOnly);
        }

        /// <summary>
        /// Creates a new <see cref="DataContract"/> instance that represents the type metadata tree including the specified root type and known types.
        /// </summary>
        /// <param name="rootType">The type whose metadata is the root of the type metadata tree.</param>
        /// <param name="knownTypes">
        /// A collection of types whose metadata is added to the type metadata tree.
        /// </param>
        /// <returns>
        /// A new <see cref="DataContract"/> instance including the metadata for the specified root type.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="knownTypes"/> is <see langword="null"/>.</para>
        /// <para>-or-</para>
        /// <para><paramref name="rootType"/> is <see langword="null"/>.</para>
        /// </exception>
        public static DataContract Create(Type rootType, Type[] knownTypes)
        {
            if (knownTypes == null) { throw new ArgumentNullException("knownTypes"); }
            if (rootType == null) { throw new ArgumentNullException("rootType"); }
            Contract.ForAll(knownTypes, kt => kt != null);

            return Create(rootType, knownTypes, MetadataInterpreter.DataContract, MetadataDescriber.ReflectionPublicOnly);
        }

        /// <summary>
        /// Creates a new <see cref="DataContract"/> instance that represents the type metadata tree including the specified root type, metadata interpreter and metadata describer.
        /// </summary>
        /// <param name="rootType">The type whose metadata is the root of the type metadata tree.</param>
        /// <param name="interpreter">The object used to interpret type metadata.</param>
        /// <param name="describer">The object used to extract type metadata.</param>
        /// <returns>
        /// A new <see cref="DataContract"/> instance including the metadata for the specified root type.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="rootType"/> is <see langword="null"/>.</para>
        /// <para>-or-</para>
        /// <para><paramref name="interpreter"/> is <see langword="null"/>.</para>
        /// <para>-or-</para>
        /// <para><paramref name="describer"/> is <see langword="null"/>.</para>
        /// </exception>
        public static DataContract Create(Type rootType, MetadataInterpreter interpreter, MetadataDescriber describer)
        {
            if (rootType == null) { throw new ArgumentNullException("rootType"); }
            if (interpreter == null) { throw new ArgumentNullException("interpreter"); }
            if (describer == null) { throw new ArgumentNullException("describer"); }

            return Create(rootType, Type.EmptyTypes, interpreter, describer);
        }

        /// <summary>
        /// Creates a new <see cref="DataContract"/> instance that represents the type metadata tree including the specified root type, known types, metadata interpreter and metadata describer.
        /// </summary>
        /// <param name="rootType">The type whose metadata is the root of the type metadata tree.</param>
        /// <param name="knownTypes">
        /// A collection of types whose metadata is added to the type metadata tree.</param>
        /// <param name="interpreter">The object used to interpret type metadata.</param>
        /// <param name="describer">The object used to extract type metadata.</param>
        /// <returns>
        /// A new <see cref="DataContract"/> instance including the metadata for the specified root type.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="rootType"/> is <see langword="null"/>.</para>
        /// <para>-or-</para>
        /// <para><paramref name="interpreter"/> is <see langword="null"/>.</para>
        /// <para>-or-</para>
        /// <para><paramref name="describer"/> is <see langword="null"/>.</para>
        /// <para>-or-</para>
        /// <para><paramref name="knownTypes"/> is <see langword="null"/>.</para>
        /// </exception>
        public static DataContract Create(Type rootType, Type[] knownTypes, MetadataInterpreter interpreter, MetadataDescriber describer)
        {
            if (rootType == null) { throw new ArgumentNullException("rootType"); }
            if (interpreter == null) { throw new ArgumentNullException("interpreter"); }
            if (describer == null) { throw new ArgumentNullException("describer"); }
            if (knownTypes == null) { throw new ArgumentNullException("knownTypes"); }
            Contract.ForAll(knownTypes, kt => kt != null);

            var contract = (DataContract)DataContractCache.DefaultContract.Clone();
            contract.Interpreter = interpreter;
            contract.Describer = describer;
            contract.Root = contract.AddKnownType(rootType);

            if (knownTypes != null)
            {
                for (int index = 0; index < knownTypes.Length; index++)
                {
                    if (knownTypes[index] != null)
                    {
                        contract.AddKnownType(knownTypes[index]);
                    }
                }
            }

            return contract;
        }

        /// <summary>
        /// Creates a new <see cref="DataContract"/> instance that is exact copy of this instance.
        /// </summary>
        /// <returns>
        /// A new <see cref="DataContract"/> instance that is exact copy of this instance.
        /// </returns>
        public object Clone()
        {
            DataContract contract;
            lock (m_syncObj)
            {
                contract = base.MemberwiseClone() as DataContract;
                contract.m_syncObj = new object();
                contract.m_allTypes = new Dictionary<Type, TypeInfo>(m_allTypes);
                contract.m_typeHeirs = new Dictionary<TypeInfo, IList<TypeInfo>>(m_typeHeirs.Count + 20);
                foreach (TypeInfo key in m_typeHeirs.Keys)
                {
                    contract.m_typeHeirs.Add(key, new List<TypeInfo>(m_typeHeirs[key]));
                }
            }

            return contract;
        }

        /// <summary>
        /// Provides a human readable summary of this <see cref="DataContract"/> instance excluding the description of its members.
        /// </summary>
        /// <returns>
        /// A human readable summary of this <see cref="DataContract"/> instance.
        /// </returns>
        public override string ToString()
        {
            return string.Format("Count: {0}, Root: {1}", KnownTypes.Count, Root.TypeFullName);
        }
    }
}
