/*
 * Defines the hook a DataContract calls to describe a type, and gives subclasses argument-checked
 * factories for the contract's TypeInfo and MemberInfo objects. MemberInfo here resolves to this
 * namespace's type, not System.Reflection.MemberInfo, because names in the enclosing namespace
 * take precedence over using directives.
 */
using System.Reflection;

namespace System.Web.Mvc.Sencha.Serialization.Contracts {
    /// <summary>
    /// Represents the base for concrete metadata interpreters.
    /// </summary>
    public abstract class MetadataInterpreter {

        /// <summary>
        /// Interprets a specified descriptor and returns a <see cref="TypeInfo"/>.
        /// </summary>
        /// <param name="contract">The contract we are interpreting</param>
        /// <param name="descriptor">The descriptor to interpret.</param>
        /// <param name="contractedType">The type to interpret.</param>
        /// <returns>A <see cref="TypeInfo"/> associated with specified descriptor.</returns>
        public abstract TypeInfo Interpret(DataContract contract, MetadataDescriptor descriptor, Type contractedType);

        /// <summary>
        /// Creates an instance of type info.
        /// </summary>
        /// <param name="contractedType">Type to create type info upon.</param>
        protected TypeInfo CreateTypeInfo(Type contractedType) {

            // Subclasses create TypeInfo through this method, so a null type fails with
            // ArgumentNullException before any construction.
            if(contractedType == null) {
                throw new ArgumentNullException("contractedType");
            }

            return new TypeInfo(contractedType);
        }

        /// <summary>
        /// Creates an instance of member info.
        /// </summary>
        /// <param name="contractedType">Type to create member info upon.</param>
        /// <param name="invoker">The invoker of the member.</param>
        protected MemberInfo CreateMemberInfo(Type contractedType, MemberInvoker invoker) {

            if(contractedType == null) {
                throw new ArgumentNullException("contractedType");
            }

            // Both arguments are required, and the new MemberInfo pairs the given type with the
            // given invoker.
            if(invoker == null) {
                throw new ArgumentNullException("invoker");
            }

            return new MemberInfo(contractedType, invoker);
        }
    }
}
