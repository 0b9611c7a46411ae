namespace System.Web.Mvc.Sencha.Serialization.Contracts {
    /// <summary>
    /// Provides a base class for interpreting metadata descriptors.
    /// </summary>
    public abstract class MetadataInterpreter {
        #region Protected Helpers

        /// <summary>
        /// Creates a type information from the specified contracted type.
        /// </summary>
        /// <param name="contractedType">A type that has been marked with model contract attributes.</param>
        /// <returns>A type information instance.</returns>
        protected TypeInfo CreateTypeInfo(Type contractedType) {
            if(contractedType == null)
                throw new ArgumentNullException("contractedType");

            return new TypeInfo(contractedType);
        }

        /// <summary>
        /// Creates a metadata member information.
        /// </summary>
        /// <param name="contractedType">A type that has been marked with model contract attributes.</param>
        /// <param name="invoker">A metadata within the contracted type.</param>
        /// <returns>An instance of metadata member information.</returns>
        protected MemberInfo CreateMemberInfo(Type contractedType, MemberInvoker invoker) {
            if(contractedType == null)
                throw new ArgumentNullException("contractedType");

            if(invoker == null)
                throw new ArgumentNullException("invoker");

            return new MemberInfo(contractedType, invoker);
        }

        #endregion


        /// <summary>
        /// Interprets the contracted type and returns information about it.
        /// </summary>
        /// <param name="contract">The model contract to interpret and provide data in.</param>
        /// <param name="descriptor">The metadata descriptor to use for interpreting the contracted type.</param>
        /// <param name="contractedType">A type which has been marked by contract metadata attributes.</param>
        /// <returns>A type information instance.</returns>
        public abstract TypeInfo Interpret(DataContract contract, MetadataDescriptor descriptor, Type contractedType);
    }

}
