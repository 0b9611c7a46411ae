/*
 * Searches a type for a closed form of a given open generic type: first the type itself, then its
 * base classes, then, for interfaces, its inherited interfaces. Both public methods run the full
 * search. The shallow flag is set only on the recursive calls, so that each candidate there is
 * checked by itself alone.
 */
using System;

namespace System.Web.Mvc.Sencha.Serialization {

    internal static class ReflectionExtentions {

        public static bool IsInstantiationOf(this Type competedGenericType, Type openGenericType) {

            return InternalIstantiationOf(competedGenericType, openGenericType, false) != null;
        }

        public static Type FindInstantiationOf(this Type competedGenericType, Type openGenericType) {

            return InternalIstantiationOf(competedGenericType, openGenericType, false);
        }

        private static Type InternalIstantiationOf(Type competedType, Type openGenericType, bool shallow) {

            if(competedType == null || openGenericType == null) {
                return null;
            }

            // Only an open definition such as List<> is accepted as the target; a closed type like
            // List<int> returns null.
            if(!openGenericType.IsGenericType || !openGenericType.IsGenericTypeDefinition) {
                return null;
            }

            // An interface is never an instantiation of an open class; a class may implement an
            // open interface, which the search below finds.
            if(competedType.IsInterface && !openGenericType.IsInterface) {
                return null;
            }

            // is direct instantiation
            if((competedType.IsGenericType && !competedType.IsGenericTypeDefinition) &&
                competedType.GetGenericTypeDefinition() == openGenericType) {

                return competedType;
            }

            if(shallow) {
                return null;
            }

            // Take a class deriving from Dictionary<string, int>, checked against Dictionary<,>.
            // The walk reaches that base and returns the closed Dictionary<string, int>, not the
            // derived class.
            Type baseType = competedType.BaseType;

            while(baseType != null) {

                if(InternalIstantiationOf(baseType, openGenericType, true) != null) {
                    return baseType;
                }

                baseType = baseType.BaseType;
            }

            if(!openGenericType.IsInterface) {
                return null;
            }

            // This is reached only when both types are interfaces; GetInterfaces lists every
            // inherited interface, and each one is tested shallowly.
            foreach(Type ifaceType in competedType.GetInterfaces()) {

                if(InternalIstantiationOf(ifaceType, openGenericType, true) != null) {
                    return ifaceType;
                }
            }

            return null;
        }
    }
}
