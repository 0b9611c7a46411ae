using System;

namespace System.Web.Mvc.Sencha.Serialization
{
    static class ReflectionExtentions
	{
        public static Boolean IsInstantiationOf(this Type competedGenericType, Type openGenericType) 
        {
            return InternalIstantiationOf(competedGenericType, openGenericType, false) != null;
        }

        public static Type FindInstantiationOf(this Type competedGenericType, Type openGenericType)
        { 
            return InternalIstantiationOf(competedGenericType, openGenericType, false);
        }

        /// <summary>
        /// Keeps the stack trace of an exception that is thrown again, where the runtime allows it.
        /// </summary>
        public static void TryToPreserveStackTrace(this Exception exception)
        {
            var preserve = typeof(Exception).GetMethod("InternalPreserveStackTrace", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (preserve != null)
            {
                preserve.Invoke(exception, null);
            }
        }

        private static Type InternalIstantiationOf(Type competedType, Type openGenericType, Boolean shallow) 
        {
            if (competedType == null || openGenericType == null) 
            {
                return null;
            }
            if (!openGenericType.IsGenericType || !openGenericType.IsGenericTypeDefinition) 
            {
                return null; // openGenericType is not open generic type.
            }
            // hack checking for generic interface here to compare eavrything else below correctly
            // because GetInterfaces() method returns all interfaces on all inheritance levels
            if (competedType.IsInterface && !openGenericType.IsInterface) 
	        {
                return null;
	        }

			if (competedType.IsGenericType && !competedType.IsGenericTypeDefinition) 
			{
				if (competedType.GetGenericTypeDefinition()== openGenericType) 
		        {
			        return competedType; // given type is instance of open generic.
		        }
			}

            if (shallow) 
            {
                return null;
            }

            /*
             * Goes upwards thru the inherited classes hierarchy
             */
            Type inherType = competedType.BaseType;
            while (inherType != null) 
            {
                if (InternalIstantiationOf(inherType, openGenericType, true) != null) 
                {
                    return inherType;
                }
                inherType = inherType.BaseType;
            }

            /*
             * checking for closed generic instance interfaces
             */
            if (!openGenericType.IsInterface) 
            {
                return null;
            }
            foreach (Type iType in competedType.GetInterfaces())
            {
                if (InternalIstantiationOf(iType, openGenericType, true) != null) 
                {
                    return iType;
                }
	        }
            return null; // Nothing found
        }

	}
}
