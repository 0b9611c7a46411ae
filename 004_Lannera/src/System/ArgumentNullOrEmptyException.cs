// ReSharper disable CheckNamespace

namespace System
{
	using System.Runtime.Serialization;
	using System.Web.Mvc.Sencha;

	/// <summary>Represents a null or empty argument instance exception.</summary>
	[Serializable]
	internal sealed class ArgumentNullOrEmptyException : ArgumentException
	{
		/// <summary>Initializes a new instance of the <see cref="ArgumentNullOrEmptyException" /> class.</summary>
		public ArgumentNullOrEmptyException() : base(DefaultMessage("")) { }

		/// <summary>Initializes a new instance of the <see cref="ArgumentNullOrEmptyException" /> class. </summary>
		/// <param name="paramName">The parameter name that caused the exception. </param>
		public ArgumentNullOrEmptyException(string paramName) : base(DefaultMessage(paramName), paramName) { }

		/// <summary>Initializes a new instance of the <see cref="ArgumentNullOrEmptyException" /> class. </summary>
		/// <param name="message">A message that describes the error that occurred. </param>
		/// <param name="innerException">An inner exception. </param>
		public ArgumentNullOrEmptyException(string message, Exception innerException) : base(message, innerException) { }

		/// <summary>Initializes a new instance of the <see cref="ArgumentNullOrEmptyException" /> class. </summary>
		/// <param name="paramName">The parameter name that caused the exception. </param>
		/// <param name="message">A message that describes the error that occurred. </param>
		public ArgumentNullOrEmptyException(string paramName, string message) : base(message, paramName) { }

		/// <summary>Initializes a new instance of the <see cref="ArgumentNullOrEmptyException" /> class. </summary>
		/// <param name="paramName">The parameter name that caused the exception. </param>
		/// <param name="message">A message that describes the error that occurred. </param>
		/// <param name="innerException">An inner exception.</param>
		public ArgumentNullOrEmptyException(string paramName, string message, Exception innerException) : base(message, paramName, innerException) { }

		/// <summary>Initializes a new instance of the <see cref="ArgumentNullOrEmptyException" /> class. </summary>
		/// <param name="info">An object that holds the serialized object data. </param>
		/// <param name="context">An object that describes the source or destination of the serialized data. </param>
		/// <exception cref="SerializationException">The class name is null or <see cref="P:Exception.HResult" /> is zero (0). </exception>
		/// <exception cref="ArgumentNullException">info is null. </exception>
		private ArgumentNullOrEmptyException(SerializationInfo info, StreamingContext context) : base(info, context) { }

		/// <summary>Returns the default message for the <see cref="ArgumentNullOrEmptyException" /> exception.</summary>
		/// <param name="paramName">The parameter name is null or empty.</param>
		/// <returns>String message.</returns>
		private static string DefaultMessage(string paramName)
		{
			// Builds the message for the constructors that take no message of their own: the
			// resource key Exception_ArgumentEmptyOrNull is looked up through Loc, with paramName
			// as its only format argument. The method is static because it is called in the
			// base-constructor initializer, before the instance exists. The parameterless
			// constructor passes an empty string, so its message carries no parameter name, while
			// the paramName constructor uses the same value both here and as ParamName.
			// Constructors that take an explicit message skip this lookup entirely.
			return Loc.GetString("Exception_ArgumentEmptyOrNull", new object[] { paramName });
		}
	}
}
