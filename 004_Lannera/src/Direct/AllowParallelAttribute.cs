/*
 * Marker attribute for methods and classes; IsDefined reports whether a provider carries it,
 * inherited copies included, and throws on a null provider instead of answering false.
 */
namespace Lannera.Direct
{
	using System;
	using System.Reflection;

	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
	public class AllowParallelAttribute : Attribute
	{
		public static bool IsDefined(ICustomAttributeProvider attrs)
		{
			if (attrs == null)
				throw new ArgumentNullException("attrs");

			var found = attrs.GetCustomAttributes(typeof(AllowParallelAttribute), true);
			return found != null && found.Length > 0;
		}
	}
}
