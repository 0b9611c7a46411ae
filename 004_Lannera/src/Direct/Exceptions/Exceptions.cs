/*
 * Defines specific routing failures, all deriving from RoutingException so one handler can catch
 * them together. Each public constructor fixes its own localized message, and callers cannot
 * supply another. The protected constructors restore an instance from serialized data, taking the
 * message from the stream rather than from resources.
 */
using System;
using System.Runtime.Serialization;
using System.Web.Mvc.Sencha;

namespace Lannera.Direct.Exceptions
{
	[Serializable]
	sealed class InvalidRequestParameters : RoutingException
	{
		public InvalidRequestParameters() : base(Loc.GetString("Exception_RequestParametersCoundDoesNotMatchParameterNamesCount"))
		{
		}

		protected InvalidRequestParameters(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
		}
	}

	[Serializable]
	sealed class RequestsDeserializationFailed : RoutingException
	{
		/// <summary>
		/// The original deserialization error is kept as the inner exception, so its details stay
		/// available to whoever handles this one.
		/// </summary>
		public RequestsDeserializationFailed(Exception innerException)
			: base(Loc.GetString("Exception_DirectRequestDeserializationException"), innerException)
		{
		}

		protected RequestsDeserializationFailed(
			SerializationInfo info,
			StreamingContext context)
			: base(info, context)
		{
		}
	}

	[Serializable]
	sealed class UnsupportedRequestTypeException : RoutingException
	{
		public UnsupportedRequestTypeException(): base(Loc.GetString("Exception_DirectOnlyRpcSupported"))
		{
		}

		protected UnsupportedRequestTypeException(
			SerializationInfo info,
			StreamingContext context)
			: base(info, context)
		{
		}
	}
}
