/*
 * Base exception for Direct routing errors; every constructor falls back to the localized
 * routing-failed message when given no message or a null one.
 */
using System;

namespace System.Web.Mvc.Sencha.Direct
{
	public class RoutingException : ApplicationException
	{
		public RoutingException() : base(DefaultMessage()) { }

		public RoutingException(string message) : base(message ?? DefaultMessage()) { }

		public RoutingException(string message, Exception innerException) : base(message ?? DefaultMessage(), innerException) { }

        private static string DefaultMessage()
        {
            return Loc.GetString("Exception_DirectRoutingFailed");
        }
	}
}
