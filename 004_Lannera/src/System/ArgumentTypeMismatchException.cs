// ReSharper disable CheckNamespace

namespace System
{
	using System.Runtime.Serialization;
	using System.Web.Mvc.Sencha;
    using System.Linq;

	/// <summary>Represents an expectation of CLR type failure exception.</summary>
	[Serializable]
	internal sealed class ArgumentTypeMismatchException : ArgumentException
	{
		/// <summary>Initializes a new instance of the <see cref="ArgumentTypeMismatchException" /> class.</summary>
		/// <param name="paramName">The parameter which expectation failed.</param>
		/// <param name="actual">The actual .CLR type.</param>
		/// <param name="expectedType">The expected .CLR type.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="paramName"/> is <c>null</c>.</exception>
		public ArgumentTypeMismatchException(string paramName, Type actual, Type expectedType) : base(GetMessage(actual, expectedType), paramName) { }

		/// <summary>Initializes a new instance of the <see cref="ArgumentTypeMismatchException" /> class.</summary>
		/// <param name="paramName">The parameter which expectation failed.</param>
		/// <param name="actual">The actual .CLR type.</param>
		/// <param name="expectedTypes">The expected .CLR type.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="paramName"/> is <c>null</c>.</exception>
		public ArgumentTypeMismatchException(string paramName, Type actual, params Type[] expectedTypes) : base(GetMessage(actual, expectedTypes), paramName) { }

		/// <summary>Initializes a new instance of the <see cref="ArgumentTypeMismatchException" /> class.</summary>
		/// <param name="info">The <see cref="SerializationInfo"/> object.</param>
		/// <param name="context">The <see cref="StreamingContext"/> object.</param>
		/// <exception cref="SerializationException">No appropriate constructor implemented.</exception>
		private ArgumentTypeMismatchException(SerializationInfo info, StreamingContext context) : base(info, context) { }

		#region Utility

		/// <summary>Gets an exception message.</summary>
		/// <param name="actual">The actual .CLR type.</param>
		/// <param name="expected">The expected .CLR type.</param>
		/// <returns>System.String.</returns>
		private static String GetMessage(Type actual, Type expected)
		{
			// Used by the single-type constructor: the actual and expected type names fill the two
			// format slots of the Exception_ArgumentTypeMismatch resource. Both types must be
			// non-null because Name is read on each; a String passed where a Type is expected
			// supplies "String" and "Type".
			return Loc.GetString("Exception_ArgumentTypeMismatch", new object[] { actual.Name, expected.Name });
		}

		/// <summary>Gets an exception message.</summary>
		/// <param name="actual">The actual .CLR type.</param>
		/// <param name="expected">The array of expected .CLR type.</param>
		/// <returns>System.String.</returns>
		private static String GetMessage(Type actual, Type[] expected)
		{
			// A call with one expected Type binds to the single-type constructor, while an
			// explicit array, as in ReflectionMetadataDescriber, binds to the params constructor
			// and lands here. Each expected type is reduced to its simple name, so
			// typeof(PropertyInfo) becomes "PropertyInfo".
			String[] names = Array.ConvertAll(expected, t => t.Name);
			// The names are joined with a comma and a space, giving "PropertyInfo, FieldInfo",
			// which fills the second format slot.
			return Loc.GetString("Exception_ArgumentTypeMismatch", new object[] { actual, String.Join(", ", names) });
		}

		#endregion
	}
}
