/*
 * Turns a sequence of JsonToken calls into compact JSON text. Callers emit tokens in document
 * order through Write(token, value). Two stacks, kept in step, record for each open object or
 * array its kind and whether a child has been written yet; that record decides where commas go.
 * Subclasses supply only the raw character output and Flush. The newline, space and padding hooks
 * write nothing, so the output has no whitespace.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
namespace System.Web.Mvc.Sencha.Serialization
{
    /// <summary>
    /// Writes JSON formatted output
    /// </summary>
    internal abstract class JsonWriterBase : IJsonWriter
    {
        /// <summary>
        /// Stack storing info if delimiter (, or :) should be placed 
        /// </summary>
        Stack<bool> m_separatorsStack = new Stack<bool>(10);
        /// <summary>
        /// Stack storing bracket tokens
        /// Array or Object
        /// </summary>
        Stack<JsonToken> m_tokenStack = new Stack<JsonToken>(10);
        /// <summary>
        /// Format used to write DateTime values
        /// </summary>
        string m_dateTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";
        /// <summary>
        /// Format used to write numbers
        /// </summary>
        IFormatProvider m_numberFormat = CultureInfo.InvariantCulture;
        /// <summary>
        /// Writes a string
        /// </summary>
        /// <param name="str"></param>
        public abstract void WriteInternal(string str);
        /// <summary>
        /// Writes a character
        /// </summary>
        /// <param name="sym"></param>
        public abstract void WriteInternal(char sym);
        /// <summary>
        /// Flushes writer
        /// </summary>
        public abstract void Flush();
        /// <summary>
        /// Format of date to write
        /// </summary>
        public string DataTimeFormat
        {
            get { return m_dateTimeFormat; }
            // Null restores the default pattern. 'T' and 'Z' are copied as literal characters, and
            // the DateTime is formatted as it stands, with no time-zone conversion here.
            set { m_dateTimeFormat = value ?? "yyyy-MM-ddTHH:mm:ss.fffZ"; }
        }
        /// <summary>
        /// Format used to write numbers
        /// </summary>
        public IFormatProvider NumberFormat
        {
            get { return m_numberFormat; }
            // Null restores the invariant culture, which keeps '.' as the decimal point whatever
            // the thread culture.
            set { m_numberFormat = value ?? CultureInfo.InvariantCulture; }
        }
        /// <summary>
        /// Writes a token of particular type
        /// </summary>
        /// <param name="token"></param>
        /// <param name="value"></param>
        public void Write(JsonToken token, object value)
        {
            // None writes nothing and leaves both stacks unchanged.
            if (token == JsonToken.None)
                return;
            // A Member is a new child and may need a leading comma. So is any token directly
            // inside an array, except the array's closing bracket. A value following a Member gets
            // no comma, because the top of the stack is then ObjectBegin. For example,
            // ObjectBegin, Member 'a', Number 1, Member 'b', Number 2, ObjectEnd gives
            // {"a":1,"b":2}.
            if (token == JsonToken.Member)
            {
                PlaceSeparator();
            }
            else if (m_tokenStack.Count > 0 && m_tokenStack.Peek() == JsonToken.ArrayBegin && token != JsonToken.ArrayEnd)
            {
                PlaceSeparator();
            }
            switch (token)
            {
                case JsonToken.ArrayBegin:
                    Pad();
                    ABegin();
                    Newline();
                    // A new container starts with no children, so its first child gets no comma;
                    // for ArrayBegin, Number 1, Number 2, ArrayEnd the output is [1,2].
                    m_separatorsStack.Push(false);
                    m_tokenStack.Push(JsonToken.ArrayBegin);
                    break;
                case JsonToken.ArrayEnd:
                    // Both stacks are popped together; an end token with nothing open throws
                    // InvalidOperationException from Stack.Pop.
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
                    // The member name goes through the same escaping as string values and must be
                    // a string.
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
                // Unknown is rejected with ArgumentException; any other unlisted value only fails
                // a debug assertion and writes nothing.
                case JsonToken.Unknown:
                    throw new ArgumentException("token");
                default: Debug.Fail("Missing switch"); break;
            }
            Sp();
        }

        /// <summary>
        /// Writes a string
        /// </summary>
        /// <param name="json"></param>
        public void Write(string json)
        {
            // Raw text bypasses escaping and the separator stacks. The caller must place any comma
            // itself, and the stacks do not count this text as a child.
            WriteInternal(json);
        }
        /// <summary>
        /// Places , if necessary
        /// </summary>
        private void PlaceSeparator()
        {
            // True means a sibling was already written in the current container. An open container
            // is required, since Peek on an empty stack throws InvalidOperationException.
            if (m_separatorsStack.Peek())
            {
                Comma();
            }
            else
            {
                // The first child writes no comma but flips the flag, so every later sibling does
                // get one.
                m_separatorsStack.Pop();
                m_separatorsStack.Push(true);
            }
        }
        /// <summary>
        /// Writes a newline char
        /// </summary>
        private void Newline()
        {
        }
        /// <summary>
        /// Writes a space
        /// </summary>
        private void Sp()
        {
        }
        /// <summary>
        /// Writes padding. In our case , pad is empty
        /// </summary>
        private void Pad()
        {
        }
        /// <summary>
        /// Writes a semicolon char
        /// </summary>
        private void Semi()
        {
            // Writes the ':' between a member name and its value.
            WriteInternal(':');
        }
        /// <summary>
        /// Writes a null value
        /// </summary>
        private void Null()
        {
            WriteInternal("null");
        }
        /// <summary>
        /// Writes a comma char
        /// </summary>
        private void Comma()
        {
            WriteInternal(',');
            Newline();
        }
        /// <summary>
        /// Writes a quote char
        /// </summary>
        private void Quote()
        {
            WriteInternal('\"');
        }
        /// <summary>
        /// Writes an object begin char
        /// </summary>
        private void Begin()
        {
            WriteInternal('{');
        }
        /// <summary>
        /// Writes an object end char
        /// </summary>
        private void End()
        {
            WriteInternal('}');
        }
        /// <summary>
        /// Writes an array begin char
        /// </summary>
        private void ABegin()
        {
            WriteInternal('[');
        }
        /// <summary>
        /// Writes an array end char
        /// </summary>
        private void AEnd()
        {
            WriteInternal(']');
        }
        /// <summary>
        /// Writes a number
        /// </summary>
        /// <param name="num"></param>
        private void Number(object num)
        {
            // Object.Equals compares with the boxed type's own Equals, which treats NaN as equal
            // to NaN, unlike ==. Float and double are checked separately because a boxed float
            // never equals a boxed double. The bare NaN written here is what the reader in this
            // library turns back into Single.NaN.
            if (Object.Equals(num, Double.NaN) || Object.Equals(num, Single.NaN))
            {
                WriteInternal("NaN");
            }
            else
            {
                // Formats with NumberFormat, so under the invariant default 1.5 is written as 1.5
                // and 1234567 gets no group separators.
                WriteInternal(string.Format(NumberFormat, "{0}", num));
            }
        }
        /// <summary>
        /// Writes a bool value
        /// </summary>
        /// <param name="value"></param>
        private void Boolean(object value)
        {
            // Unboxes, so the value must be a boxed bool; null or another type throws.
            if ((bool)value)
            {
                WriteInternal("true");
            }
            else
            {
                WriteInternal("false");
            }
        }
        /// <summary>
        /// Writes a DateTime value
        /// </summary>
        /// <param name="date"></param>
        private void Date(object date)
        {
            // Null becomes the null literal; any other value must be a DateTime, or the cast
            // throws InvalidCastException.
            if (date == null)
            {
                Null();
                return;
            }
            WriteInternal('\"');
            // Formats with the date pattern and the NumberFormat provider, then wraps the text in
            // double quotes as a string.
            // A local time is turned to UTC before a format that labels it as UTC ('Z').
            DateTime value = (DateTime)date;
            if (value.Kind == DateTimeKind.Local && m_dateTimeFormat.EndsWith("Z"))
                value = value.ToUniversalTime();
            WriteInternal(value.ToString(m_dateTimeFormat, NumberFormat));
            WriteInternal('\"');
        }
        /// <summary>
        /// Writes a string literal
        /// </summary>
        /// <param name="str"></param>
        private void String(object str)
        {
            // Must be a string; null fails at Length with NullReferenceException.
            string sVal = (string)str;
            Quote();
            for (int i = 0; i < sVal.Length; i++)
            {
                if (sVal[i] == '\n')
                {
                    WriteInternal(@"\n");
                }
                else if (sVal[i] == '\\')
                {
                    WriteInternal(@"\\");
                }
                else if (sVal[i] == '\'')
                {
                    // A single quote needs no escape inside a double-quoted string and is written
                    // as is.
                    WriteInternal("'");
                }
                else if (sVal[i] == '\"')
                {
                    WriteInternal("\\\"");
                }
                else if (sVal[i] == '\r')
                {
                    WriteInternal(@"\r");
                }
                else if (sVal[i] == '\f')
                {
                    WriteInternal(@"\f");
                }
                else if (sVal[i] == '\t')
                {
                    WriteInternal(@"\t");
                }
                else if (sVal[i] == '\b')
                {
                    WriteInternal(@"\b");
                }
                else
                {
                    WriteInternal(sVal[i]);
                }
            }
            Quote();
        }
    }
}
