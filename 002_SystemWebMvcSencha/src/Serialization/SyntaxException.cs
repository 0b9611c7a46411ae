using System;
using System.Text;

namespace System.Web.Mvc.Sencha.Serialization
{
    /// <summary>
    /// The exception is thrown when serializer encounters an invalid JSON text during deserialization process.
    /// </summary>
    public class SyntaxException : FormatException
    {
        /// <summary>
        /// Gets the line of JSON stream where error occurred.
        /// </summary>
        /// <remarks>
        /// This is an estimated value.
        /// </remarks>
        public int Line { get; private set; }

        /// <summary>
        /// Gets the column of JSON stream where error occurred.
        /// </summary>
        /// <remarks>
        /// This is an estimated value.
        /// </remarks>
        public int Column { get; private set; }

        /// <summary>
        /// Creates an invalid format exception and fills "syntax error" to message.
        /// </summary>
        public SyntaxException()
            : base(Loc.GetString("Exception_GenericSyntaxError"))
        {
        }

        /// <summary>
        /// Creates an invalid format exception with estimated position.
        /// </summary>
        /// <remarks>
        /// This is an estimated position.
        /// </remarks>
        public SyntaxException(int line, int col)
            : this(Loc.GetString("Exception_GenericSyntaxError"), null, line, col)
        {
        }

        /// <summary>
        /// Creates an invalid format exception with message.
        /// </summary>
        public SyntaxException(string message)
            : this(message, 0, 0)
        {
        }

        /// <summary>
        /// Creates an invalid format exception with message and estimated position.
        /// </summary>
        /// <remarks>
        /// This is an estimated position.
        /// </remarks>
        public SyntaxException(string message, int line, int col)
            : this(message, null, line, col)
        {
        }

        /// <summary>
        /// Creates an invalid format exception with message, inner exception and estimated position.
        /// </summary>
        /// <remarks>
        /// This is an estimated position.
        /// </remarks>
        public SyntaxException(string message, Exception internalExc, int line, int col)
            : base(message, internalExc)
        {
            Line = line;
            Column = col;
        }
    }
}
