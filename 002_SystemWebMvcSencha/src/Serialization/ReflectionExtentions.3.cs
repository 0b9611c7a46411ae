/*
 * Finds the constructed generic type that a type is, inherits from or implements for a given open
 * generic definition. IsInstantiationOf returns whether one was found, and FindInstantiationOf
 * returns the type itself. Both use the full, non-shallow search.
 */
using System;

namespace System.Web.Mvc.Sencha.Serialization
{
    static class ReflectionExtentions
    {
        public static bool IsInstantiationOf(this Type competedGenericType, Type openGenericType)
        {
            return InternalIstantiationOf(competedGenericType, openGenericType, false) != null;
        }

        public static Type FindInstantiationOf(this Type competedGenericType, Type openGenericType)
        {
            return InternalIstantiationOf(competedGenericType, openGenericType, false);
        }

        #region Private members

        /// <summary>
        /// With shallow set, only the type itself is tested. The base-class loop and the interface
        /// loop call it that way, so each ancestor is tested directly. Example: List&lt;int&gt;
        /// against IEnumerable&lt;&gt; fails the direct test and the base chain up to Object, then
        /// returns IEnumerable&lt;int&gt; from the interfaces.
        /// </summary>
        private static Type InternalIstantiationOf(Type competedType, Type openGenericType, bool shallow)
        {
            if (competedType == null || openGenericType == null)
                return null;

            if (!openGenericType.IsGenericType || !openGenericType.IsGenericTypeDefinition)
                return null;

            // An interface cannot derive from a class, so no match is possible in that case.
            if (competedType.IsInterface && !openGenericType.IsInterface)
                return null;

            if (competedType.IsGenericType && !competedType.IsGenericTypeDefinition && competedType.GetGenericTypeDefinition() == openGenericType)
            {
                return competedType;
            }
            if (shallow)
                return null;

            Type cur = competedType.BaseType;
            while (cur != null)
            {
                if (InternalIstantiationOf(cur, openGenericType, true) != null)
                    return cur;
                cur = cur.BaseType;
            }

            // Interfaces are searched only when the open definition is itself an interface.
            if (!openGenericType.IsInterface)
                return null;

            // GetInterfaces includes interfaces inherited through base classes, and the first
            // match in the order it returns wins.
            foreach (var iface in competedType.GetInterfaces())
            {
                if (InternalIstantiationOf(iface, openGenericType, true) != null)
                    return iface;
            }

            return null;
        }
        #endregion
    }
}
