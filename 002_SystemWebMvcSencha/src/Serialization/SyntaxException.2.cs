/*
 * Reports a parsing or deserializing failure with the line and column where it occurred,
 * defaulting the message to a localized generic syntax error.
 */
using System;
using System.Text;

namespace System.Web.Mvc.Sencha.Serialization
{
	/// <summary>
	/// Following .NET Framework design guidelines. Thrown during parsing/deserializing.
	/// </summary>
	public class SyntaxException : FormatException
	{
		public int Line { get; private set; }

		public int Column { get; private set; }

		public SyntaxException()
			: base(Loc.GetString("Exception_GenericSyntaxError"))
		{
		}

		public SyntaxException(int line, int col)
			: this(Loc.GetString("Exception_GenericSyntaxError"), null, line, col)
		{
		}

		/// <summary>
		/// Line and column are recorded as zero when only a message is given.
		/// </summary>
		public SyntaxException(string message)
			: this(message, 0, 0)
		{
		}

		public SyntaxException(string message, int line, int col)
			: this(message, null, line, col)
		{
		}

		public SyntaxException(string message, Exception internalExc, int line, int col)
			: base(message, internalExc)
		{
			Line = line;
			Column = col;
		}
	}
}
