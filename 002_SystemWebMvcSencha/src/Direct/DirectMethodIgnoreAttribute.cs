/*
 * Marks members to skip; IsDefined reports whether the provider carries this attribute, inherited
 * ones included, and throws on a null provider.
 */
using System;
using System.Reflection;

namespace System.Web.Mvc.Sencha.Direct
{
	public class DirectMethodIgnoreAttribute : Attribute
    {
        public static bool IsDefined(ICustomAttributeProvider attrs)
        {
            if (attrs == null)
                throw new ArgumentNullException("attrs");

            var customAttrs = attrs.GetCustomAttributes(typeof(DirectMethodIgnoreAttribute), true);

            return customAttrs != null && customAttrs.Length > 0;
        }
	}
}
