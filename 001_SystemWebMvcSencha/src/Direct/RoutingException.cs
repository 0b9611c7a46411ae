/*
 * Exception for failed Ext.Direct routing whose message falls back to the localized
 * Exception_DirectRoutingFailed text.
 */
using System;
using System.Text;
using System.Web.Routing;


namespace System.Web.Mvc.Sencha.Direct
{
    public class RoutingException : ApplicationException
    {
        public RoutingException() : base(RoutingException.DefaultMessage()) { }

        /// <summary>
        /// A null message yields the localized default text rather than the framework's generic
        /// message.
        /// </summary>
        public RoutingException(string message) : base(message ?? RoutingException.DefaultMessage()) { }

        public RoutingException(string message, Exception innerException) : base(message ?? RoutingException.DefaultMessage(), innerException) { }

        private static string DefaultMessage()
        {
            return Loc.GetString("Exception_DirectRoutingFailed");
        }
    }
}
