/*
 * Argument exception for parameters that are null or empty, derived from ArgumentException so
 * existing catch blocks for that type also catch it. Constructors without a message build one from
 * the resource "Exception_ArgumentEmptyOrNull" formatted with the parameter name; the
 * parameterless one uses an empty name. The two-string constructor takes the parameter name first
 * and the message second, the reverse of ArgumentException's own (message, paramName) order, and
 * swaps them when calling the base. Passing them in ArgumentException's order would put the
 * message into ParamName.
 */
using System;

namespace System.Web.Mvc.Sencha {
	/// <summary>
	/// The exception that is thrown when a null reference (Nothing in Visual Basic) 
	/// is passed to a method that does not accept it as a valid argument or null as a value.
	/// </summary>
	/// <remarks>
	/// This exception is thrown if the value of an argument is null or empty.
	/// </remarks>
	public class ArgumentNullOrEmptyException : ArgumentException {
		/// <summary>
		/// Initializes a new instance of the ArgumentNullOrEmptyException class.
		/// </summary>
		public ArgumentNullOrEmptyException() : base(DefaultMessage("")) { }

		/// <summary>
		/// Initializes a new instance of the ArgumentNullOrEmptyException class with the name of the parameter that caused the exception.
		/// </summary>
		/// <param name="paramName">The name of the parameter that throw the exception.</param>
		public ArgumentNullOrEmptyException(string paramName) : base(DefaultMessage(paramName), paramName) { }

		/// <summary>
		/// Initializes a new instance of the ArgumentNullOrEmptyException class with a specified error message and a reference to the inner exception that is the cause of this exception.
		/// </summary>
		/// <param name="message">The error message that explains the reason for the exception.</param>
		/// <param name="innerException">The exception that is the cause of the current exception. If the innerException parameter is not a null reference, the current exception is raised in a catch block that handles the inner exception.</param>
		public ArgumentNullOrEmptyException(string message, Exception innerException) : base(message, innerException) { }

		/// <summary>
		/// Initializes a new instance of the ArgumentNullOrEmptyException class with the name of the parameter that caused the exception and a specified error message.
		/// </summary>
		/// <param name="paramName">The name of the parameter that throw the exception.</param>
		/// <param name="message">The error message that explains the reason for the exception.</param>
		public ArgumentNullOrEmptyException(string paramName, string message) : base(message, paramName) { }

		/// <summary>
		/// Initializes a new instance of the ArgumentNullOrEmptyException class with the name of the parameter that caused the exception, a specified error message and a reference to the inner exception that is the cause of this exception.
		/// </summary>
		/// <param name="paramName">The name of the parameter that throw the exception.</param>
		/// <param name="message">The error message that explains the reason for the exception.</param>
		/// <param name="innerException">The exception that is the cause of the current exception. If the innerException parameter is not a null reference, the current exception is raised in a catch block that handles the inner exception.</param>
		public ArgumentNullOrEmptyException(string paramName, string message, Exception innerException) : base(message, paramName, innerException) { }

		// Private methods
		private static string DefaultMessage(string paramName) {
			// Loc returns the resource key itself when the entry is missing, so the message is
			// never null; the parameter name fills any placeholder in the resource text.
			return Loc.GetString("Exception_ArgumentEmptyOrNull", paramName);
		}
	}
}
