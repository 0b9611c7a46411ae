/*
 * Tokenizes JSON-like text one token per ReadNext call, exposing the token kind in Token and any
 * text or literal value in Value. JsonReaderBase does the classification over an abstract cursor
 * (Symbol, Advance, Skip, IsEnd) plus a single stored position used for lookahead and
 * backtracking. JsonTextReader implements that cursor over a TextReader. It records the characters
 * read after StorePosition so that RestorePosition can replay them. Colons, commas and whitespace
 * between tokens are skipped without checking the structure, so structure checks are left to the
 * caller.
 */
using System.IO;
using System.Text;
using System.Globalization;

namespace System.Web.Mvc.Sencha.Serialization
{
    #region JsonReaderBase
    internal abstract class JsonReaderBase : IJsonReader
    {
        JsonToken m_curToken;
        object m_curValue;

        #region Properties

        /// <summary>
        /// Gets token read by ReadNext
        /// </summary>
        public JsonToken Token
        {
            get
            {
                return m_curToken;
            }
            protected set
            {
                m_curToken = value;
            }
        }

        /// <summary>
        /// Gets associated value
        /// </summary>
        public object Value
        {
            get
            {
                return m_curValue;
            }
            protected set
            {
                m_curValue = value;
            }
        }
        #endregion

        #region Internals
        /// <summary>
        /// Evaluates end of input
        /// </summary>
        /// <returns></returns>
        protected abstract bool IsEnd();

        /// <summary>
        /// Stores current position
        /// </summary>
        protected abstract void StorePosition();

        /// <summary>
        /// Restores previously stored position
        /// </summary>
        protected abstract void RestorePosition();

        /// <summary>
        /// Gets current symbol
        /// </summary>
        /// <returns></returns>
        protected abstract char Symbol();

        /// <summary>
        /// Advances to next symbol
        /// </summary>
        protected abstract void Advance();

        /// <summary>
        /// Skips given number of symbol
        /// </summary>
        /// <param name="symbolsToSkip"></param>
        protected abstract void Skip(int symbolsToSkip);

        #endregion

        #region Public api

        /// <summary>
        /// Advances to next details and evaluates Token and Value
        /// </summary>
        /// <returns></returns>
        public bool ReadNext()
        {
            // Advances first, moving off the character the previous token left the cursor on; on a
            // new reader this moves from position -1 to the first character.
            Advance();
            // Colons and commas are treated like whitespace, so [1,,2] and [1 2] tokenize the same
            // as [1,2].
            // The byte-order mark that the stream writer puts first is skipped like whitespace.
            while (!IsEnd() && (Char.IsWhiteSpace(Symbol()) || Symbol() == ':' || Symbol() == ',' || Symbol() == '\uFEFF'))
                Advance();
            // Token and Value are cleared before reading, so when false is returned at end of
            // input, Token is None and Value is null.
            Reset();
            if (IsEnd())
            {
                return false;
            }
            switch (Symbol())
            {
                case '{':
                    m_curToken = JsonToken.ObjectBegin;
                    break;
                case '}':
                    m_curToken = JsonToken.ObjectEnd;
                    break;
                case '[':
                    m_curToken = JsonToken.ArrayBegin;
                    break;
                case ']':
                    m_curToken = JsonToken.ArrayEnd;
                    break;
                case 't':
                    // Look compares from the current character and restores the position either
                    // way; Skip(4) then leaves the cursor on the 'e', the word's last character, as
                    // every literal leaves it for the next ReadNext's Advance. A word such as
                    // 'tiger' does not match and is read as an unquoted literal.
                    if (Look("true"))
                    {
                        m_curToken = JsonToken.Boolean;
                        m_curValue = true;
                        Skip(4);
                    }
                    else
                    {
                        goto default;
                    }
                    break;
                case 'f':
                    if (Look("false"))
                    {
                        m_curToken = JsonToken.Boolean;
                        m_curValue = false;
                        Skip(5);
                    }
                    else
                    {
                        goto default;
                    }
                    break;
                case 'n':
                    if (Look("null"))
                    {
                        m_curToken = JsonToken.Null;
                        Skip(4);
                    }
                    else
                    {
                        goto default;
                    }
                    break;
                // NaN, as written by the JSON writer for float or double NaN, is read back as a
                // Number token holding Single.NaN.
                case 'N':
                    if (Look("NaN"))
                    {
                        m_curToken = JsonToken.Number;
                        m_curValue = Single.NaN;
                        Skip(3);
                    }
                    else
                    {
                        goto default;
                    }
                    break;
                // Anything else, including quotes, digits and '-', starts a string literal, member
                // name or number.
                default: ReadString(); break;
            }
            return true;
        }

        #endregion

        #region Internals

        /// <summary>
        /// Parses and evaluates value and token it represents 
        /// </summary>
        private void ReadString()
        {
            // A single or double quote opens a quoted literal that only the same quote ends;
            // anything else starts an unquoted literal, ended by whitespace, ',', ':', ']' or '}'.
            char quote = Symbol();
            bool isQuoted = quote == '\'' || quote == '\"';
            if (isQuoted)
                Advance();
            char[] d = new char[4];

            var sb = new StringBuilder(100);
            // Each pass consumes one character or one escape sequence and leaves the cursor on the
            // next one. IsEnd is tested inside the loop because, at end of input, Symbol keeps
            // returning the last character.
            while (isQuoted ? (Symbol() != quote) : !IsLiteralTerminator(Symbol()))
            {
                if (IsEnd())
                {
                    // Reaching the end finishes an unquoted literal normally but makes a quoted
                    // one throw SyntaxException.
                    if (!isQuoted)
                        break;
                    throw new SyntaxException(Loc.GetString("Exception_UnterminatedStringLiteral"));
                }
                if (Symbol() == '\\')
                {
                    Advance();
                    if (Symbol() == 'n')
                        sb.Append('\n');
                    else if (Symbol() == '\\')
                        sb.Append('\\');
                    else if (Symbol() == '\'')
                        sb.Append('\'');
                    else if (Symbol() == '\"')
                        sb.Append('\"');
                    else if (Symbol() == 'r')
                        sb.Append('\r');
                    else if (Symbol() == 'f')
                        sb.Append('\f');
                    else if (Symbol() == 't')
                        sb.Append('\t');
                    else if (Symbol() == 'b')
                        sb.Append('\b');
                    else if (Symbol() == 'v')
                        sb.Append('\v');
                    else if (Symbol() == '/')
                        sb.Append('/');
                    else if (Symbol() == 'u')
                    {
                        // unicode escape sequence
                        Advance();
                        d[0] = Symbol();
                        Advance();
                        d[1] = Symbol();
                        Advance();
                        d[2] = Symbol();
                        Advance();
                        d[3] = Symbol();
                        short charCode = Int16.Parse(new string(d), NumberStyles.HexNumber);
                        sb.Append((char)charCode);
                    }
                    else if (Symbol() == 'x')
                    {
                        // hex escape sequence
                        Advance();
                        d[0] = Symbol();
                        Advance();
                        d[1] = Symbol();
                        // Uses only the first two slots of the shared digit buffer, so \x41 gives
                        // 'A'.
                        short charCode = Int16.Parse(new string(d, 0, 2), NumberStyles.HexNumber);
                        sb.Append((char)charCode);
                    }
                    else if (Char.IsDigit(Symbol()))
                    {
                        // octal escape sequence
                        d[0] = Symbol();
                        Advance();
                        d[1] = Symbol();
                        Advance();
                        d[2] = Symbol();
                        short charCode = Convert.ToInt16(new string(d, 0, 3), 8);
                        sb.Append((char)charCode);
                    }
                    else
                    {
                        // Any other escaped character, such as \q, throws SyntaxException.
                        throw new SyntaxException(Loc.GetString("Exception_UnknownEscapeSequence"));
                    }
                }
                else
                {
                    sb.Append(Symbol());
                }
                // Stores the position of the character just consumed before advancing, so if the
                // loop stops on ']' or '}' the cursor can be put back one step.
                StorePosition();
                Advance();
            }
            // Backing up onto the literal's last character lets the next ReadNext's Advance land
            // on the bracket and report it as ObjectEnd or ArrayEnd. For example, with [ab] the
            // cursor returns to 'b'. A quoted literal leaves the cursor on its closing quote, so
            // this never fires for one.
            if (IsClosingToken(Symbol()))
                RestorePosition();

            // Following code deals with attempts to deserialize Token as literal
            //only for un-quoted strings (quote were not present)
            m_curValue = sb.ToString();
            m_curToken = JsonToken.StringLiteral;
            // A ':' after optional whitespace following the cursor marks the literal as a member
            // name. For "a": 1 the cursor is on the closing quote, and the next non-space
            // character is ':'; an unquoted a:1 ends with the cursor on the ':' itself.
            if ((!isQuoted && Symbol() == ':') || LookNoWs(':'))
            {
                m_curToken = JsonToken.Member;
                return;
            }
            // Only unquoted literals can become numbers, so "12" in quotes stays a string literal.
            if (!isQuoted)
            {
                // The flag becomes true as soon as a character is neither a digit nor '.', and the
                // token is Number only while the flag stays false. So 12.5 is a Number, while -3
                // and 1e5 stay StringLiteral. In both cases Value keeps the text.
                bool onlyDigitsAndPoints = false;
                for (int i = 0; i < sb.Length; i++)
                {
                    if (!Char.IsDigit(sb[i]) && sb[i] != '.')
                    {
                        onlyDigitsAndPoints = true;
                    }
                }
                if (!onlyDigitsAndPoints)
                {
                    m_curToken = JsonToken.Number;
                }
            }
        }

        /// <summary>
        /// Checks sym is one of array and object closing brackets symbol
        /// </summary>
        /// <param name="sym"></param>
        /// <returns></returns>
        private bool IsClosingToken(char sym)
        {
            return sym == ']' || sym == '}';
        }

        /// <summary>
        /// Checks sym is literal terminator - closing bracket, whitespace or some of ':' and ','
        /// </summary>
        /// <param name="sym"></param>
        /// <returns></returns>
        private bool IsLiteralTerminator(char sym)
        {
            return Char.IsWhiteSpace(sym) || sym == ',' || sym == ':' || IsClosingToken(sym);
        }

        #region Lookup context methods

        /// <summary>
        /// Looks forward whether sym is symbol
        /// </summary>
        /// <param name="sym"></param>
        /// <returns></returns>
        private bool Look(char sym)
        {
            // Checks the character after the current one without moving the cursor.
            StorePosition();
            try
            {
                if (IsEnd())
                    return false;
                Advance();
                return Symbol() == sym;
            }
            finally
            {
                RestorePosition();
            }
        }
        /// <summary>
        /// Looks forward whether str is following
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private bool Look(string str)
        {
            // Matches str starting at the current character; the finally block restores the
            // position on a match, a mismatch and end of input alike.
            StorePosition();
            int i = 0;
            try
            {
                for (; i < str.Length; i++)
                {
                    if (IsEnd())
                        return false;
                    if (Symbol() != str[i])
                        return false;
                    Advance();
                }
                return true;
            }
            finally
            {
                RestorePosition();
            }
        }
        /// <summary>
        /// Checks whether sym is next symbol to read ignoring all whitespaces
        /// </summary>
        /// <param name="sym"></param>
        /// <returns></returns>
        private bool LookNoWs(char sym)
        {
            // Peeks past the current character and any whitespace after it. It overwrites the
            // stored position, so it must not be called while an earlier stored position is still
            // needed.
            if (IsEnd())
                return false;
            StorePosition();
            try
            {
                Advance();
                while (!IsEnd() && Char.IsWhiteSpace(Symbol()))
                {
                    Advance();
                }
                if (IsEnd())
                    return false;
                return Symbol() == sym;
            }
            finally
            {
                RestorePosition();
            }
        }
        #endregion
        
        /// <summary>
        /// Resets token and value
        /// </summary>
        private void Reset()
        {
            m_curToken = JsonToken.None;
            m_curValue = null;
        }
        #endregion
    }
    #endregion

    #region JsonTextReader

    /// <summary>
    /// Provides JsonReader part interface using TextReader
    /// </summary>
    internal class JsonTextReader : JsonReaderBase
    {

        // context switching

        bool m_isEnd = false;
        /// <summary>
        /// The current character; it keeps its last value once the input is exhausted.
        /// </summary>
        char m_curSym = ' ';

        // reader and forward reading cache

        readonly TextReader m_reader;
        // we should be able to at least read one symbol back
        StringBuilder m_buffer;
        /// <summary>
        /// While true, characters read from the TextReader are appended to m_buffer so they can be
        /// replayed after RestorePosition.
        /// </summary>
        bool m_bufferEnabled = false;
        /// <summary>
        /// Input index of m_buffer[0]; -1 until the first StorePosition.
        /// </summary>
        long m_bufferStart = -1;

        // read position

        long m_position = -1;
        /// <summary>
        /// Set only by StorePosition, together with m_bufferStart to the same value;
        /// RestorePosition relies on this to take the saved character from m_buffer[0].
        /// </summary>
        protected long m_storedPos;

        /// <summary>
        /// Constructs JsonTextReader object initializing it with TextReader instance
        /// Reads first symbol from TextReader as well
        /// </summary>
        /// <param name="reader"></param>
        public JsonTextReader(TextReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            m_reader = reader;
            // Calls the base ReadNext, so Token and Value already describe the first token when
            // construction returns.
            ReadNext();
        }

        #region Implementation

        /// <summary>
        /// Checks whether current position in cache
        /// </summary>
        /// <returns></returns>
        private bool IsInBuffer()
        {
            if (m_buffer == null)
                return false;
            // True when the current position falls in the recorded range from m_bufferStart up to,
            // but not including, m_bufferStart plus the buffer length.
            return m_position >= m_bufferStart && m_position < m_bufferStart + m_buffer.Length;
        }

        /// <summary>
        /// Checks EOF
        /// </summary>
        protected override bool IsEnd()
        {
            return m_isEnd;
        }

        /// <summary>
        /// Stores current position. Switches to forward reading mode
        /// </summary>
        protected override void StorePosition()
        {
            m_storedPos = m_position;
            // Makes the buffer start at the current character. When that character is already
            // buffered, earlier characters are dropped so replay can continue. Otherwise the
            // buffer is restarted holding just the current character.
            if (IsInBuffer())
            {
                int index = (int)(m_position - m_bufferStart);
                m_buffer.Remove(0, index); 
                m_bufferStart = m_position;
            }
            else
            {
                m_bufferStart = m_position;
                if (m_buffer == null)
                {
                    m_buffer = new StringBuilder(100);
                }
                else
                {
                    m_buffer.Remove(0, m_buffer.Length);
                }
                m_buffer.Append(m_curSym);
            }
            m_bufferEnabled = true;
        }

        /// <summary>
        /// Restores last stored positions. Switches to default mode.
        /// </summary>
        protected override void RestorePosition()
        {
            // Example: at 'b' of ab], StorePosition buffers b and Advance reads ] and appends it.
            // RestorePosition returns to 'b', and the next Advance replays ] from the buffer
            // instead of reading the TextReader.
            m_position = m_storedPos;
            m_curSym = m_buffer[0];
            m_bufferEnabled = false;
            // Clears the end flag, because stepping back from past the end puts the cursor on a
            // real character again.
            m_isEnd = false;
        }

        /// <summary>
        /// Gets current symbol
        /// </summary>
        /// <returns></returns>
        protected override char Symbol()
        {
            // Position -1 means nothing has been read yet, so there is no current character.
            if (m_position == -1) throw new InvalidOperationException();
            return m_curSym;
        }
        /// <summary>
        /// Advances to next symbol
        /// </summary>
        protected override void Advance()
        {
            m_position++;
            // Buffered characters are replayed first; the TextReader is read only past the end of
            // the buffer.
            if (IsInBuffer())
            {
                m_curSym = m_buffer[(int)(m_position - m_bufferStart)];
            }
            else
            {
                int curSym = m_reader.Read();
                if (curSym == -1)
                {
                    m_isEnd = true;
                    return;
                }
                m_curSym = (char)curSym;
                if (m_bufferEnabled)
                    m_buffer.Append(m_curSym);
            }
        }

        /// <summary>
        /// Skips given number of symbol
        /// </summary>
        /// <param name="symbolsToSkip"></param>
        protected override void Skip(int symbolsToSkip)
        {
            // The current character counts as the first one skipped. Each step goes through
            // Advance, so skipped characters are also buffered or replayed.
            while (--symbolsToSkip > 0)
                Advance();
        }
        #endregion
    }
    #endregion
}
