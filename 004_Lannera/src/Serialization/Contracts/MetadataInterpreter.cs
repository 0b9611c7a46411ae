namespace Lannera.Serialization.Contracts
{
    using System;
    using System.Diagnostics.Contracts;

    /// <summary>
    /// Provides an object that manages serialization and deserialization metadata.
    /// </summary>
    public abstract class MetadataInterpreter
    {
        /// <summary>
        /// The default data contract <see cref="Lannera.Serialization.Contracts.MetadataInterpreter" />.
        /// </summary>
        public static readonly MetadataInterpreter DataContract = new DataContractInterpreter();
        /// <summary>
        /// Interprets the metadata of a given type.
        /// </summary>
        /// <param name="contract">The <see cref="DataContract" /> that will contain the given metadata type.</param>
        /// <param name="descriptor">The <see cref="MetadataDescriber" /> that will be used to obtain the type metadata.</param>
        /// <param name="contractedType">The type whose metadata is interpreted.</param>
        /// <returns>The type information for the given type.</returns>
        public abstract TypeInfo Interpret(DataContract contract, MetadataDescriber descriptor, Type contractedType);

        /// <summary>
        /// Adds specified <see cref="TypeInfo"/> to the <see cref="DataContract"/>.
        /// </summary>
        /// <param name="contract">The <see cref="DataContract"/> that will contain the given metadata type.</param>
        /// <param name="typeInfo">The <see cref="TypeInfo"/> which will be added to the <see cref="DataContract"/>.</param>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="contract"/> is <see langword="null"/>.</para>
        /// <para>-or-</para>
        /// <para><paramref name="typeInfo"/> is <see langword="null"/>.</para>
        /// </exception>
        protected void AddTypeInfoToContract(DataContract contract, TypeInfo typeInfo)
        {
            if (contract == null) { throw new ArgumentNullException("contract"); }
            if (typeInfo == null) { throw new ArgumentNullException("typeInfo"); }

            contract.AddTypeInfo(typeInfo);
        }

        /// <summary>
        /// Initializes a new instance the <see cref="MetadataInterpreter"/> class.
        /// </summary>
        protected MetadataInterpreter()
        {
        }
    }
}
