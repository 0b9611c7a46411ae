/*
 * Extension helpers that query attributes on any reflection provider, including MVC descriptors,
 * throwing on a null provider.
 */
namespace Lannera.Direct.Api
{
	using System;
	using System.Reflection;
	using System.Web.Mvc;

	internal static class ApiUtils
	{
		public static ResultT GetAttributeValue<AttributeT, ResultT>(this ICustomAttributeProvider provider, bool inherit, Func<AttributeT, ResultT> getter) where AttributeT : Attribute
		{
			if (provider == null) throw new ArgumentNullException("provider");
			if (getter == null) throw new ArgumentNullException("getter");

			var attrs = provider.GetCustomAttributes(typeof(AttributeT), inherit);
			// No match gives default(ResultT), null for reference or nullable results, so callers
			// chain ?? to reach a fallback.
			if (attrs == null || attrs.Length == 0) return default(ResultT);

			// Only the first returned attribute is read.
			return getter((AttributeT)attrs[0]);
		}

		public static bool IsDefined<AttributeT>(this ICustomAttributeProvider provider, bool inherit) where AttributeT : Attribute
		{
			if (provider == null) throw new ArgumentNullException("provider");

			var attrs = provider.GetCustomAttributes(typeof(AttributeT), inherit);
			return (attrs != null && attrs.Length != 0);
		}
	}
}
