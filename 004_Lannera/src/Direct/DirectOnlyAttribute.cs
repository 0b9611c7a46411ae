/*
 * Action selector and marker attribute: IsDefined checks for it on any provider, inherited copies
 * included, and a method marked with it is selectable only when the request is direct-routed, per
 * IsDirectRouted.
 */
namespace Lannera.Direct
{
	using System;
	using System.Reflection;
	using System.Web.Mvc;

	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
	public class DirectOnlyAttribute : ActionMethodSelectorAttribute
	{
		public static bool IsDefined(ICustomAttributeProvider attrs)
		{
			if (attrs == null)
				throw new ArgumentNullException("attrs");

			var found = attrs.GetCustomAttributes(typeof(DirectOnlyAttribute), true);
			return found != null && found.Length > 0;
		}

		public override bool IsValidForRequest(ControllerContext controllerContext, MethodInfo methodInfo)
		{
			return IsDefined(methodInfo) && controllerContext.RequestContext.IsDirectRouted();
		}
	}
}
