using System;

namespace System.Web.Mvc.Sencha.Serialization
{
    /// <summary>
    /// Checks whether a type is, derives from, or implements a constructed form of an open generic
    /// type such as List&lt;&gt;, and returns that constructed type.
    /// </summary>
    internal static class ReflectionExtentions
    {
        public static bool IsInstantiationOf(this Type competedGenericType, Type openGenericType)
        {
            return InternalIstantiationOf(competedGenericType, openGenericType, false) != null;
        }
        public static Type FindInstantiationOf(this Type competedGenericType, Type openGenericType)
        {
            return InternalIstantiationOf(competedGenericType, openGenericType, false);
        }

        /// <summary>
        /// The shallow flag limits a check to the type itself; the full search uses it so each base
        /// or interface is tested alone while the outer loop does the walking.
        /// </summary>
        private static Type InternalIstantiationOf(Type competedType, Type openGenericType, bool shallow)
        {
            if (competedType == null || openGenericType == null) return null;
            // The second argument must be an open definition like List<>, not List<int>, or
            // nothing matches.
            if (!openGenericType.IsGenericType || !openGenericType.IsGenericTypeDefinition) return null;
            if (competedType.IsInterface && !openGenericType.IsInterface) return null;

            if (competedType.IsGenericType && !competedType.IsGenericTypeDefinition && 
                competedType.GetGenericTypeDefinition() == openGenericType)
            {
                return competedType;
            }
            if (shallow) return null;

            // test base types
            var baseType = competedType.BaseType;
            while(baseType != null)
            {
                // Example: for class Foo : List<int> and List<>, Foo itself is not generic, so its
                // base List<int> matches and is returned.
                if (InternalIstantiationOf(baseType, openGenericType, true) != null) return baseType;
                baseType = baseType.BaseType;
            }

            // test interfaces
            if (!openGenericType.IsInterface) return null;
            foreach (var interf in competedType.GetInterfaces())
            {
                if (InternalIstantiationOf(interf, openGenericType, true) != null) return interf;
            }

            // no
            return null;
        }
    }
}
