/*
 * Defines the base exception for routing failures; when no message or a null message is given, it
 * takes a localized default text instead.
 */
using System;
using System.Runtime.Serialization;
using System.Web.Mvc.Sencha;

namespace Lannera.Direct
{
	[Serializable]
	public class RoutingException : ApplicationException
	{
		public RoutingException() : base(DefaultMessage())
		{
		}

		/// <summary>
		/// A null message is replaced by the localized routing-failure text, so passing null does
		/// not leave the message empty.
		/// </summary>
		public RoutingException(String message) : base(message ?? DefaultMessage())
		{
		}

		public RoutingException(String message, Exception innerException) : base(message ?? DefaultMessage(), innerException)
		{
		}

		protected RoutingException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		private static String DefaultMessage()
		{
			return Loc.GetString("Exception_DirectRoutingFailed");
		}
	}
}
