using System;

namespace System.Web.Mvc.Sencha.Direct
{
	/// <summary>
    /// Form handler designator. Applying this canges Remote Method proxy to a Form type.
    /// Caller Javascript will invoke Form submitting sending data.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class DirectFormMethodAttribute : Attribute
	{
		public static bool IsDefined(System.Reflection.ICustomAttributeProvider attrs)
		{
			if (attrs == null)
				throw new ArgumentNullException("attrs");
			object[] attributes = attrs.GetCustomAttributes(typeof(DirectFormMethodAttribute), true);
			return (attributes != null && attributes.Length > 0);
		}
	}
}
