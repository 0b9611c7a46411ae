using System;
using System.Reflection;

namespace System.Web.Mvc.Sencha.Direct
{
    /// <summary>
    ///   Can be used to skip action during Ext.Direct API generation
    /// </summary>
    public class DirectMethodIgnoreAttribute : Attribute
    {
        public static bool IsDefined(ICustomAttributeProvider attrs)
        {
            if (attrs == null)
            {
                throw new ArgumentNullException("attrs");
            }

            object[] attributes = attrs.GetCustomAttributes(typeof(DirectMethodIgnoreAttribute), true);
            return (attributes != null && attributes.Length > 0);
        }
    }
}
