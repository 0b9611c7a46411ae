/*
 * Signals an argument that must be neither null nor empty. Unless the caller supplies a message,
 * the message is built from a localized resource key and the parameter name.
 */
namespace System.Web.Mvc.Sencha
{
	/// <summary>
	/// An exception for the case when an argument must not be null or empty.
	/// </summary>
	public class ArgumentNullOrEmptyException : ArgumentException
	{
		/// <summary>
		/// No parameter name is known here, so the default message is built with an empty name.
		/// </summary>
		public ArgumentNullOrEmptyException()
			: base(DefaultMessage(""))
		{}

		public ArgumentNullOrEmptyException(string paramName)
			: base(DefaultMessage(paramName), paramName)
		{}

		public ArgumentNullOrEmptyException(string message, Exception innerException)
			: base(message, innerException)
		{ }

		public ArgumentNullOrEmptyException(string paramName, string message)
			: base(message, paramName)
		{}

		public ArgumentNullOrEmptyException(string paramName, string message, Exception innerException)
			: base(message, paramName, innerException)
		{}

		private static string DefaultMessage(string paramName)
		{
			return Loc.GetString("Exception_ArgumentEmptyOrNull", paramName);
		}
	}
}
