/*
 * Turns a sequence of Write(token, value) calls into indented JSON text, sending every piece
 * through the abstract WriteInternal so subclasses choose the destination. Two parallel stacks
 * track nesting: one holds the open container tokens, the other whether the current level already
 * holds an item and so needs a comma before the next. Commas go before member names and before
 * array elements, never before the value that follows a member. Callers must therefore write
 * ObjectBegin or ArrayBegin before any members or elements and pair every begin with its end.
 */
namespace System.Web.Mvc.Sencha.Serialization
{
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Defines an abstract class for Json encoder with the ability to conditionaly 
    /// escape non-ascii characters. This lets the encoder handle non-Unicode encodings.
    /// </summary>
    internal abstract class JsonWriterBase : IJsonWriter
    {
        /// <summary>
        /// One entry per open object or array; its count also sets the tab indentation depth.
        /// </summary>
        private Stack<bool> m_separatorsStack = new Stack<bool>(10);

        /// <summary>
        /// The top entry tells Write whether the current container is an array, where every element
        /// needs a separator.
        /// </summary>
        private Stack<JsonToken> m_tokenStack = new Stack<JsonToken>(10);

        /// <summary>
        /// With this default, a local DateTime is converted to UTC before it is written, because
        /// the format ends in Z.
        /// </summary>
        private string m_dateTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";

        private IFormatProvider m_numberFormat = CultureInfo.InvariantCulture;

        public string DataTimeFormat
        {
            get
            {
                return m_dateTimeFormat;
            }
            set
            {
                m_dateTimeFormat = value ?? "yyyy-MM-ddTHH:mm:ss.fffZ";
            }
        }

        public IFormatProvider NumberFormat
        {
            get
            {
                return m_numberFormat;
            }
            set
            {
                m_numberFormat = value ?? CultureInfo.InvariantCulture;
            }
        }

        /// <summary>
        /// Flushes writter buffer.
        /// </summary>
        public abstract void Flush();

        /// <summary>
        /// Writes to string builder.
        /// </summary>
        /// <param name="str"></param>
        public abstract void WriteInternal(string str);

        /// <summary>
        /// Writes to string builder.
        /// </summary>
        /// <param name="sym"></param>
        public abstract void WriteInternal(char sym);

        /// <summary>
        /// Write a pair (token, value).
        /// </summary>
        public void Write(JsonToken token, object value)
        {
            // None writes nothing, not even the trailing space.
            if (token == JsonToken.None) return;

            // A member always needs a separator, so a Member written at top level with no open
            // container makes PlaceSeparator's Peek throw on the empty stack.
            if (token == JsonToken.Member) PlaceSeparator();
            else if (m_tokenStack.Count > 0 && m_tokenStack.Peek() == JsonToken.ArrayBegin
                && token != JsonToken.ArrayEnd)
                PlaceSeparator();

            switch (token)
            {
                case JsonToken.ArrayBegin:
                    Pad(); ABegin(); Newline();
                    m_separatorsStack.Push(false);
                    m_tokenStack.Push(JsonToken.ArrayBegin);
                    break;
                case JsonToken.ArrayEnd:
                    // Popping before Pad indents the closing bracket at the parent's depth, one
                    // tab less than its contents.
                    m_separatorsStack.Pop();
                    m_tokenStack.Pop();
                    Newline(); Pad(); AEnd();
                    break;
                case JsonToken.Date:
                    Date(value);
                    break;
                case JsonToken.Member:
                    Pad(); String(value); Semi();
                    break;
                case JsonToken.Null: Null(); break;
                case JsonToken.Number: Number(value); break;
                case JsonToken.Boolean: Boolean(value); break;
                case JsonToken.ObjectBegin:
                    Pad(); Begin(); Newline();
                    m_separatorsStack.Push(false);
                    m_tokenStack.Push(JsonToken.ObjectBegin);
                    break;
                case JsonToken.ObjectEnd:
                    m_separatorsStack.Pop();
                    m_tokenStack.Pop();
                    Newline(); Pad(); End();
                    break;
                case JsonToken.StringLiteral:
                    String(value);
                    break;
                case JsonToken.Unknown:
                    throw new ArgumentException("token");
            }
            // Every written token is followed by a space; e.g. ArrayBegin, Number 1, Number 2,
            // ArrayEnd gives "[", newline, space, "1 ", comma, newline, "2 ", newline, "] ".
            Sp();
        }

        /// <summary>
        /// Write assigned string.
        /// </summary>
        /// <param name="json"></param>
        public void Write(string json)
        {
            // The text goes out raw, with no separator or stack tracking, so the caller supplies
            // any commas it needs.
            WriteInternal(json);
        }

        #region Private tokens output routine


        /// <summary>
        /// The first item at a level only flips the flag to true; every later item gets a comma and
        /// newline first.
        /// </summary>
        private void PlaceSeparator()
        {
            if (m_separatorsStack.Peek())
                Comma();
            else
            {
                m_separatorsStack.Pop();
                m_separatorsStack.Push(true);
            }
        }

        private void Newline()
        {
            WriteInternal("\r\n");
        }

        private void Sp()
        {
            WriteInternal(' ');
        }

        /// <summary>
        /// Array elements and member values are not padded; only member names, brackets and braces
        /// are indented.
        /// </summary>
        private void Pad()
        {
            for (int i = 0; i < m_separatorsStack.Count; i++)
                WriteInternal('\t');
        }

        private void Semi()
        {
            WriteInternal(':');
        }

        private void Null()
        {
            WriteInternal("null");
        }

        private void Comma()
        {
            WriteInternal(',');
            Newline();
        }

        private void Quote()
        {
            WriteInternal('"');
        }

        private void Begin()
        {
            WriteInternal('{');
        }

        private void End()
        {
            WriteInternal('}');
        }

        private void ABegin()
        {
            WriteInternal('[');
        }

        private void AEnd()
        {
            WriteInternal(']');
        }

        /// <summary>
        /// NaN is caught because boxed Equals treats NaN as equal to itself, unlike the ==
        /// operator.
        /// </summary>
        private void Number(object num)
        {
            // Ext.Direct. INFINITY and NaN are undefined in JSON, so we return null.
            if (num is double &&
                (Object.Equals(num, Double.PositiveInfinity) ||
                Object.Equals(num, Double.NegativeInfinity) ||
                Object.Equals(num, Double.NaN)))
            {
                WriteInternal("null");
            }
            else if (num is float &&
                     (Object.Equals(num, Single.PositiveInfinity) ||
                      Object.Equals(num, Single.NegativeInfinity) ||
                      Object.Equals(num, Single.NaN)))
            {
                WriteInternal("null");
            }
            else
            {
                // NumberFormat defaults to the invariant culture, so 1.5 is written as 1.5
                // whatever the server culture.
                WriteInternal(string.Format(NumberFormat, "{0}", num));
            }
        }

        private void Boolean(object value)
        {
            if ((bool)value)
                WriteInternal("true");
            else
                WriteInternal("false");
        }

        /// <summary>
        /// The value must be a DateTime or null; Utc and Unspecified kinds are formatted as they
        /// are.
        /// </summary>
        private void Date(object date)
        {
            if (date == null)
            {
                Null(); return;
            }

            WriteInternal('"');
            // a local time is turned to UTC before a format that labels it as UTC ('Z')
            DateTime value = (DateTime)date;
            if (value.Kind == DateTimeKind.Local && m_dateTimeFormat.EndsWith("Z"))
                value = value.ToUniversalTime();
            WriteInternal(value.ToString(m_dateTimeFormat, NumberFormat));
            WriteInternal('"');
        }

        private void String(object str)
        {
            string s = (string)str;
            Quote();
            for (int i = 0; i < s.Length; i++)
            {
                // Only these control characters, the backslash and the double quote are escaped;
                // every other character, including non-ASCII ones, is written unchanged.
                if (s[i] == '\n') WriteInternal(@"\n");
                else if (s[i] == '\\') WriteInternal(@"\\");
                else if (s[i] == '"') WriteInternal("\\\"");
                else if (s[i] == '\r') WriteInternal(@"\r");
                else if (s[i] == '\f') WriteInternal(@"\f");
                else if (s[i] == '\t') WriteInternal(@"\t");
                else if (s[i] == '\b') WriteInternal(@"\b");
                else if (s[i] == '\v') WriteInternal(@"\v");
                else WriteInternal(s[i]);
            }
            Quote();
        }

        #endregion
    }
}
