/*
 * Turns a sequence of Write(token, value) calls into compact JSON text, leaving the actual output
 * to WriteInternal in derived writers. Two parallel stacks follow the open objects and arrays: one
 * records the container kind, the other whether it already holds an item, and together they place
 * the commas. Begin and end tokens must balance, and members must be written inside an open
 * container.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace System.Web.Mvc.Sencha.Serialization
{
    internal abstract class JsonWriterBase : IJsonWriter
    {
        public string DataTimeFormat
        {
            get { return m_dateTimeFormat; }
            // A null setting falls back to the same default format, which writes UTC-marked ISO
            // timestamps with milliseconds.
            set { m_dateTimeFormat = value ?? "yyyy-MM-ddTHH:mm:ss.fffZ"; }
        }

        public IFormatProvider NumberFormat
        {
            get { return m_numberFormat; }
            // Null falls back to the invariant culture, so 1.5 is written as 1.5 and never with a
            // comma.
            set { m_numberFormat = value ?? CultureInfo.InvariantCulture; }
        }

        public void Write(JsonToken token, object value)
        {
            if (token == JsonToken.None)
                return;

            // Commas go before every member and before each array item except the closing bracket.
            // A value after a member gets none, since the top of the stack is ObjectBegin. For
            // example, ObjectBegin, Member a, Number 1, Member b, Number 2, ObjectEnd writes
            // {"a":1,"b":2}.
            if (token == JsonToken.Member)
                PlaceSeparator();
            else 
            if (m_tokenStack.Count > 0 && m_tokenStack.Peek() == JsonToken.ArrayBegin && token != JsonToken.ArrayEnd)
                PlaceSeparator();

            switch (token)
            {
                case JsonToken.ArrayBegin:
                    Pad();
                    ABegin();
                    Newline();

                    m_separatorsStack.Push(false);
                    m_tokenStack.Push(JsonToken.ArrayBegin);

                    break;

                case JsonToken.ArrayEnd:
                    // An end token with no matching begin makes Pop throw
                    // InvalidOperationException.
                    m_separatorsStack.Pop();
                    m_tokenStack.Pop();

                    Newline();
                    Pad();
                    AEnd();
                    break;

                case JsonToken.Date:
                    Date(value);
                    break;

                case JsonToken.Member:
                    Pad();
                    String(value);
                    Semi();

                    break;

                case JsonToken.Null:
                    Null();
                    break;

                case JsonToken.Number:
                    Number(value);
                    break;
                case JsonToken.Boolean:
                    Boolean(value);
                    break;

                case JsonToken.ObjectBegin:
                    Pad();
                    Begin();
                    Newline();

                    m_separatorsStack.Push(false);
                    m_tokenStack.Push(JsonToken.ObjectBegin);

                    break;

                case JsonToken.ObjectEnd:
                    m_separatorsStack.Pop();
                    m_tokenStack.Pop();

                    Newline();
                    Pad();
                    End();
                    break;

                case JsonToken.StringLiteral:
                    String(value);
                    break;

                case JsonToken.Unknown:
                    throw new ArgumentException("token");
            }

            Sp();
        }

        /// <summary>
        /// Writes raw text without touching the stacks, so any comma needed before it is left to
        /// the caller.
        /// </summary>
        public void Write(string json)
        {
            WriteInternal(json);
        }

        public abstract void Flush();

        public abstract void WriteInternal(string str);
        public abstract void WriteInternal(char sym);

        private readonly Stack<bool> m_separatorsStack = new Stack<bool>(10);
        private readonly Stack<JsonToken> m_tokenStack = new Stack<JsonToken>(10);

        private string m_dateTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";
        private IFormatProvider m_numberFormat = CultureInfo.InvariantCulture;

        /// <summary>
        /// Writes a comma if the current container already holds an item; otherwise it only marks
        /// the container as non-empty. Peek throws on an empty stack, which is what a member
        /// written outside any container runs into.
        /// </summary>
        private void PlaceSeparator()
        {
            if ( m_separatorsStack.Peek() )
                Comma();
            else {
                m_separatorsStack.Pop();
                m_separatorsStack.Push( true );
            }
        }

        /// <summary>
        /// Newline, Sp and Pad write nothing, which keeps the output on one line without
        /// indentation.
        /// </summary>
        private void Newline()
        {
        }

        private void Sp()
        {
        }

        private void Pad()
        {
        }

        private void Semi()
        {
            WriteInternal(':');
        }

        private void Null()
        {
            WriteInternal( "null" );
        }

        private void Comma()
        {
            WriteInternal( ',' );
            Newline();
        }

        private void Quote()
        {
            WriteInternal( '"' );
        }

        private void Begin()
        {
            WriteInternal( '{' );
        }

        private void End()
        {
            WriteInternal( '}' );
        }

        private void ABegin()
        {
            WriteInternal( '[' );
        }

        private void AEnd()
        {
            WriteInternal( ']' );
        }

        private void Number( object num )
        {
            // JSON has no literal for infinities or NaN, so these double and float values are
            // written as null. Object.Equals matches NaN to NaN, where == would not.
            if (num is double)
            {
                if (Object.Equals(num, Double.PositiveInfinity) || Object.Equals(num, Double.NegativeInfinity) ||
                    Object.Equals(num, Double.NaN))
                {
                    WriteInternal("null");
                    return;
                }
            }

            if (num is float)
            {
                if (Object.Equals(num, Single.PositiveInfinity) || Object.Equals(num, Single.NegativeInfinity) ||
                    Object.Equals(num, Single.NaN))
                {
                    WriteInternal("null");
                    return;
                }
            }

            WriteInternal(string.Format(NumberFormat, "{0}", num));
        }

        private void Boolean( object value )
        {
            // The value must be a boxed bool; anything else fails the cast.
            if ( (bool)value )
                WriteInternal( "true" );
            else
                WriteInternal( "false" );
        }

        private void Date( object date )
        {
            if ( date == null ) {
                Null();
                return;
            }

            WriteInternal( '"' );
            // a local time is turned to UTC before a format that labels it as UTC ('Z')
            var value = (DateTime)date;
            // Only Local values are converted; Utc and Unspecified values are formatted as they
            // are.
            if ( value.Kind == DateTimeKind.Local && m_dateTimeFormat.EndsWith( "Z" ) )
                value = value.ToUniversalTime();
            WriteInternal( value.ToString(m_dateTimeFormat, NumberFormat) );
            WriteInternal( '"' );
        }

        private void String( object str )
        {
            // Escapes the same control characters, backslash and double quote that the reader's
            // ReadString decodes, and passes every other character through unchanged. A line break
            // becomes \n inside the quotes.
            var input = (String)str;

            Quote();
            for ( var i = 0; i < input.Length; ++i )
            {
                if ( input[i] == '\n' )
                    WriteInternal( "\\n" );
                else if ( input[i] == '\\' )
                    WriteInternal( "\\\\" );
                else if ( input[i] == '"' )
                    WriteInternal( "\\\"" );
                else if ( input[i] == '\r' )
                    WriteInternal( "\\r" );
                else if ( input[i] == '\f' )
                    WriteInternal( "\\f" );
                else if ( input[i] == '\t' )
                    WriteInternal( "\\t" );
                else if ( input[i] == '\b' )
                    WriteInternal( "\\b" );
                else if ( input[i] == '\v' )
                    WriteInternal( "\\v" );
                else
                    WriteInternal( input[i] );
            }

            Quote();
        }
    }
}
