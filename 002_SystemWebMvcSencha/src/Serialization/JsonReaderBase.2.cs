/*
 * Tokenizes JSON text one token per ReadNext call, leaving the token kind in Token and any decoded
 * value in Value. Subclasses supply only character access: a cursor moved by Advance and Skip,
 * read by Symbol and tested by IsEnd, plus one saved position that the lookahead helpers use to
 * backtrack. Each read leaves the cursor on the last character of the token just read, which is
 * why the next ReadNext begins with Advance. Colons and commas are skipped like whitespace and
 * never become tokens; a key is recognised instead by the colon that follows it. Strings may be
 * quoted with single or double quotes, and unquoted words become string literals, members or
 * numbers.
 */
namespace System.Web.Mvc.Sencha.Serialization
{
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// Defines an json reader which turns json string into stream of tokens.
    /// </summary>
    internal abstract class JsonReaderBase : IJsonReader
    {
        #region Fields

        /// <summary>
        /// Current readed token.
        /// </summary>
        private JsonToken m_curToken = JsonToken.None;

        /// <summary>
        /// Value of readed token.
        /// </summary>
        private object m_curValue;

        #endregion

        #region Methods

        /// <summary>
        /// Tells that we've reached the end of stream.
        /// </summary>
        protected abstract bool IsEnd();

        /// <summary>
        /// Stores current position.
        /// </summary>
        protected abstract void StorePosition();

        /// <summary>
        /// Restore position while previousely stored.
        /// </summary>
        protected abstract void RestorePosition();

        /// <summary>
        /// Gets current symbol.
        /// </summary>
        protected abstract char Symbol();

        /// <summary>
        /// Switch to next symbol.
        /// </summary>
        protected abstract void Advance();

        /// <summary>
        /// Skip semboles in stream.
        /// </summary>
        protected abstract void Skip(int symbolsToSkip);

        #endregion

        /// <summary>
        /// Current readed token.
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
        /// Value of readed token.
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

        /// <summary>
        /// Reads next token.
        /// </summary>
        public bool ReadNext()
        {
            // The cursor sits on the last character of the previous token, or before the text on
            // the first call, so one step lands on the first unread character.
            Advance();
            // Colons and commas count as whitespace here; the role of a colon is recovered later
            // by ReadString's lookahead.
            while (!IsEnd() && (char.IsWhiteSpace(Symbol()) || Symbol() == ':' || Symbol() == ','))
                Advance();
            // Clearing before the end check means a read that hits the end leaves Token as None
            // and Value null instead of the previous token's.
            Reset();
            if (IsEnd()) return false;

            switch (Symbol())
            {
                case '{':
                    {
                        m_curToken = JsonToken.ObjectBegin;
                    }
                    break;
                case '}':
                    {
                        m_curToken = JsonToken.ObjectEnd;
                    }
                    break;
                case '[':
                    {
                        m_curToken = JsonToken.ArrayBegin;
                    }
                    break;
                case ']':
                    {
                        m_curToken = JsonToken.ArrayEnd;
                    }
                    break;
                case 't':
                    {
                        if (Look("true"))
                        {
                            m_curToken = JsonToken.Boolean;
                            m_curValue = true;
                            // Skip counts the current character, so from the 't' of true the
                            // cursor ends on the 'e', the token's last character, as ReadNext
                            // expects. A word that only starts with t, such as a bare tree, falls
                            // through to ReadString.
                            Skip(4);
                        }
                        else ReadString();
                    }
                    break;
                case 'f':
                    {
                        if (Look("false"))
                        {
                            m_curToken = JsonToken.Boolean;
                            m_curValue = false;
                            Skip(5);
                        }
                        else ReadString();
                    }
                    break;
                case 'n':
                    {
                        if (Look("null"))
                        {
                            m_curToken = JsonToken.Null;
                            Skip(4);
                        }
                        else ReadString();
                    }
                    break;
                case 'N':
                    {
                        if (Look("NaN"))
                        {
                            m_curToken = JsonToken.Number;
                            // NaN is reported as a Number holding float.NaN, while other number
                            // tokens carry their text as a string.
                            m_curValue = float.NaN;
                            Skip(3);
                        }
                        else ReadString();
                    }
                    break;
                default:
                    {
                        ReadString();
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Reads a quoted or bare literal starting at the current character, decodes escapes into
        /// Value, and then decides between StringLiteral, Member and Number.
        /// </summary>
        private void ReadString()
        {
            char c = Symbol();
            // The opening quote is kept in c so a quoted literal ends only at the same kind of
            // quote; the other kind may appear unescaped inside it.
            bool quoted = (c == '\'' || c == '\"');
            if (quoted) Advance();

            char[] uc = new char[4];

            StringBuilder s = new StringBuilder(100);

            // A bare literal ends at whitespace, a comma, a colon or a closing bracket.
            while (quoted ? (Symbol() != c) : (!IsLiteralTerminator(Symbol())))
            {
                if (IsEnd())
                {
                    // Reaching the end inside quotes is a syntax error, while a bare literal may
                    // run to the end of the text.
                    if (quoted) throw new SyntaxException(Loc.GetString("Exception_UnterminatedStringLiteral"));
                    else break;
                }
                if (Symbol() == '\\')
                {
                    Advance();
                    if (Symbol() == 'n') s.Append('\n');
                    else if (Symbol() == '\\') s.Append('\\');
                    else if (Symbol() == '\'') s.Append('\'');
                    else if (Symbol() == '"') s.Append('"');
                    else if (Symbol() == 'r') s.Append('\r');
                    else if (Symbol() == 'f') s.Append('\f');
                    else if (Symbol() == 't') s.Append('\t');
                    else if (Symbol() == 'b') s.Append('\b');
                    else if (Symbol() == 'v') s.Append('\v');
                    else if (Symbol() == '/') s.Append('/');
                    else
                    {
                        short unicode;
                        if (Symbol() == 'u')
                        {
                            Advance(); uc[0] = Symbol();
                            Advance(); uc[1] = Symbol();
                            Advance(); uc[2] = Symbol();
                            Advance(); uc[3] = Symbol();
                            unicode = short.Parse(new string(uc), NumberStyles.HexNumber);
                            s.Append((char)unicode);
                        }
                        else if (Symbol() == 'x')
                        {
                            Advance(); uc[0] = Symbol();
                            Advance(); uc[1] = Symbol();

                            unicode = short.Parse(new string(uc, 0, 2), NumberStyles.HexNumber);
                            s.Append((char)unicode);
                        }
                        else if (char.IsDigit(Symbol()))
                        {
                            // A backslash followed by a digit takes three octal digits, e.g. \101
                            // is 65, which is 'A'.
                            uc[0] = Symbol();
                            Advance(); uc[1] = Symbol();
                            Advance(); uc[2] = Symbol();

                            unicode = Convert.ToInt16(new string(uc, 0, 3), 8);
                            s.Append((char)unicode);
                        }
                        else throw new SyntaxException(Loc.GetString("Exception_UnknownEscapeSequence"));
                    }
                }
                else
                {
                    s.Append(Symbol());
                }
                // Saving the position before each step keeps the last character of a bare literal
                // available for backtracking once the loop stops.
                StorePosition();
                Advance();
            }
            // A bare literal that runs into } or ] steps back one character so the next ReadNext
            // reads the bracket as its own token; other terminators are separators that ReadNext
            // skips anyway, and a closing quote is never a closing token.
            if (IsClosingToken(Symbol())) RestorePosition();

            m_curValue = s.ToString();
            m_curToken = JsonToken.StringLiteral;
            // A bare word directly followed by ':' or any literal whose next non-whitespace
            // character is ':' is a member name, so both name: and "name" : give Member.
            if ((!quoted && Symbol() == ':') || LookNoWs(':')) m_curToken = JsonToken.Member;
            else if (!quoted)
            {
                // Only bare literals made entirely of digits and periods become Number, and Value
                // stays the text, e.g. 12.5 gives Number with "12.5", while abc stays
                // StringLiteral.
                bool number = true;
                for (int i = 0; i < s.Length; i++)
                    if (!char.IsDigit(s[i]) && s[i] != '.') { number = false; break; }
                if (number) m_curToken = JsonToken.Number;
            }
        }

        private bool IsClosingToken(char sym)
        {
            if (sym == '}' || sym == ']') return true;
            return false;
        }

        private bool IsLiteralTerminator(char sym)
        {
            if (char.IsWhiteSpace(sym) || sym == ',' || sym == ':') return true;
            return IsClosingToken(sym);
        }

        /// <summary>
        /// Peeks at the character after the current one and always restores the cursor.
        /// </summary>
        private bool Look(char sym)
        {
            StorePosition();
            try
            {
                if (IsEnd()) return false;
                Advance();
                return Symbol() == sym;
            }
            finally
            {
                RestorePosition();
            }
        }

        /// <summary>
        /// Matches str starting at the current character and then restores the cursor, leaving the
        /// caller to Skip past the match.
        /// </summary>
        private bool Look(string str)
        {
            StorePosition();
            int i = 0;
            try
            {
                while (i < str.Length)
                {
                    if (IsEnd()) return false;
                    if (Symbol() != str[i]) return false;
                    Advance();
                    i++;
                }
                return true;
            }
            finally
            {
                RestorePosition();
            }
        }

        /// <summary>
        /// Looks past the current character and any whitespace for sym and restores the cursor; at
        /// the end it returns false without touching the saved position.
        /// </summary>
        private bool LookNoWs(char sym)
        {
            if (IsEnd()) return false;
            StorePosition();
            try
            {
                Advance();
                while (!IsEnd() && char.IsWhiteSpace(Symbol())) Advance();
                if (IsEnd()) return false;
                return Symbol() == sym;
            }
            finally
            {
                RestorePosition();
            }
        }

        /// <summary>
        /// Each ReadNext starts from None and a null value so a token without a value never shows
        /// the previous one.
        /// </summary>
        private void Reset()
        {
            m_curToken = JsonToken.None;
            m_curValue = null;
        }
    }
}
