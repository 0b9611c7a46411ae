/*
 * Pull tokenizer for loosely formed JSON. Each ReadNext moves past the current token and any
 * separators, then sets Token and Value for the next token, returning false at the end of input.
 * Derived readers supply the cursor: Symbol, Advance, Skip, IsEnd and one saved position. Between
 * calls, Symbol holds the last character of the current token. Strings and keys may use single
 * quotes, double quotes or none.
 */
using System;
using System.Text;

namespace System.Web.Mvc.Sencha.Serialization
{
    internal abstract class JsonReaderBase : IJsonReader
    {
        protected abstract bool IsEnd();
        protected abstract void StorePosition();
        protected abstract void RestorePosition();
        protected abstract char Symbol();
        protected abstract void Advance();
        protected abstract void Skip(int symbolsToSkip);

        public JsonToken Token
        {
            get { return m_curToken; }
            protected set { m_curToken = value; }
        }

        public object Value
        {
            get { return m_curValue; }
            protected set { m_curValue = value; }
        }

        /// <summary>
        /// Advance comes first because Symbol still rests on the previous token's last character.
        /// Whitespace, ':' and ',' are then skipped, so they never appear as tokens and their
        /// placement is not checked.
        /// </summary>
        public bool ReadNext()
        {
            Advance();

            while ( !IsEnd() && (Char.IsWhiteSpace( Symbol() ) || Symbol() == ':' || Symbol() == ',') )
                Advance();

            // Cleared before the end check, so a false return leaves Token as None and Value as
            // null.
            Reset();

            if ( IsEnd() )
                return false;

            switch ( Symbol() )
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

                // A 't', 'f', 'n' or 'N' that does not begin true, false, null or NaN starts a
                // bare string instead, such as tree.
                case 't':
                    if ( Look( "true" ) ) {
                        m_curToken = JsonToken.Boolean;
                        m_curValue = true;
                        // Skip is expected to leave the cursor so that the next Advance reads the
                        // character after the keyword; Symbol itself is not refreshed until then.
                        Skip( 4 );
                    }
                    else
                        ReadString();
                    break;

                case 'f':
                    if ( Look( "false" ) ) {
                        m_curToken = JsonToken.Boolean;
                        m_curValue = false;
                        Skip( 5 );
                    }
                    else
                        ReadString();
                    break;

                case 'n':
                    if ( Look( "null" ) ) {
                        m_curToken = JsonToken.Null;
                        Skip( 4 );
                    }
                    else
                        ReadString();
                    break;

                case 'N':
                    if ( Look( "NaN" ) ) {
                        m_curToken = JsonToken.Number;
                        m_curValue = Single.NaN;
                        Skip( 3 );
                    }
                    else
                        ReadString();
                    break;

                default:
                    ReadString();
                    break;
            }

            return true;
        }

        /// <summary>
        /// Reads a quoted or bare string starting at Symbol and decodes escapes. It then decides
        /// whether the result is a member name, a number or a plain string literal.
        /// </summary>
        private void ReadString()
        {
            char startChar = Symbol();
            var isLiteral = startChar == '\'' || startChar == '"';
            if( isLiteral )
                Advance();

            var hex = new char[4];
            var readStr = new StringBuilder(100);
            // A quoted string ends only at its own opening quote, so "it's" keeps the apostrophe.
            // A bare one ends at whitespace, ',', ':', '}' or ']'.
            while( isLiteral ? Symbol() != startChar : !IsLiteralTerminator(Symbol()) )
            {
                if ( IsEnd() ) {
                    if ( isLiteral )
                        throw new SyntaxException( Loc.GetString("Exception_UnterminatedStringLiteral") );
                    else
                        break;
                }

                if( Symbol() == '\\' ) {
                    Advance();

                    if ( Symbol() == 'n' )
                        readStr.Append( '\n' );
                    else if ( Symbol() == '\\' )
                        readStr.Append( '\\' );
                    else if ( Symbol() == '\'' )
                        readStr.Append( '\'' );
                    else if ( Symbol() == '"' )
                        readStr.Append( '"' );
                    else if ( Symbol() == 'r' )
                        readStr.Append( '\r' );
                    else if ( Symbol() == 'f' )
                        readStr.Append( '\f' );
                    else if ( Symbol() == 't' )
                        readStr.Append( '\t' );
                    else if ( Symbol() == 'b' )
                        readStr.Append( '\b' );
                    else if ( Symbol() == 'v' )
                        readStr.Append( '\v' );
                    else if ( Symbol() == '/' )
                        readStr.Append( '/' );
                    else if( Symbol() == 'u') {
                        Advance();
                        hex[0] = Symbol();
                        Advance();
                        hex[1] = Symbol();
                        Advance();
                        hex[2] = Symbol();
                        Advance();
                        hex[3] = Symbol();

                        short int16Value = Int16.Parse( new string( hex ), System.Globalization.NumberStyles.HexNumber );
                        readStr.Append( (Char) int16Value );
                    }
                    else
                    if ( Symbol() == 'x') {
                        Advance();
                        hex[0] = Symbol();
                        Advance();
                        hex[1] = Symbol();

                        short int16Value = Int16.Parse(new string(hex, 0, 2), System.Globalization.NumberStyles.HexNumber);
                        readStr.Append( (Char) int16Value );
                    }
                    else
                    if ( Char.IsDigit( Symbol() ) ) {
                        // A digit after the backslash starts a three-digit octal escape: \101 is
                        // 1*64 + 0*8 + 1 = 65, which is 'A'.
                        hex[0] = Symbol();
                        Advance();
                        hex[1] = Symbol();
                        Advance();
                        hex[2] = Symbol();

                        short int16Value = Convert.ToInt16(new string(hex, 0, 3), 8);
                        readStr.Append( (Char) int16Value );
                    }
                    else
                        throw new SyntaxException( Loc.GetString("Exception_UnknownEscapeSequence") );
                }
                else
                    readStr.Append( Symbol() );

                // Saving the position of each consumed character lets the closing-bracket check
                // below step back by one character.
                StorePosition();

                Advance();
            }

            // When a bare value runs straight into '}' or ']', the cursor returns to the value's
            // last character. The next ReadNext then lands on the bracket instead of stepping over
            // it.
            if ( IsClosingToken( Symbol() ) )
                RestorePosition();

            m_curValue = readStr.ToString();

            m_curToken = JsonToken.StringLiteral;

            // A bare name followed directly by ':', or any string whose next non-space character
            // is ':', becomes a Member. Both name: and "name" : qualify.
            if ( (!isLiteral && Symbol() == ':') || LookNoWs( ':' ) ) {
                m_curToken = JsonToken.Member;
                return;
            }

            if ( !isLiteral ) {
                var isNumber = false;
                // isNumber is set when a character is neither a digit nor a dot, and the token
                // becomes Number only while it stays false. So 12.5 is a Number, but -3 or 1e5
                // stays a StringLiteral. Value keeps the text either way.
                for ( var i = 0; i < readStr.Length; ++i ) {
                    if ( !Char.IsDigit( readStr[i] ) && readStr[i] != '.' )
                        isNumber = true;
                }

                if ( !isNumber )
                    m_curToken = JsonToken.Number;
            }
        }

        private bool IsClosingToken( char sym )
        {
            return sym == '}' || sym == ']';
        }

        private bool IsLiteralTerminator( char sym )
        {
            return Char.IsWhiteSpace( sym ) || sym == ',' || sym == ':' || IsClosingToken( sym );
        }

        private bool Look( char sym )
        {
            StorePosition();

            try
            {
                if ( IsEnd() )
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
        /// Compares the characters from the current Symbol onward with str. The position is always
        /// restored, so no input is consumed.
        /// </summary>
        private bool Look( string str )
        {
            StorePosition();

            var i = 0;
            try
            {
                for ( ; i < str.Length; ++i ) {
                    if ( IsEnd() )
                        return false;

                    if ( Symbol() != str[i] )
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

        private bool LookNoWs( char sym )
        {
            if ( IsEnd() )
                return false;

            StorePosition();

            try
            {
                Advance();

                while ( !IsEnd() && Char.IsWhiteSpace( Symbol() ) )
                    Advance();

                if ( IsEnd() )
                    return false;

                return Symbol() == sym;
            }
            finally
            {
                RestorePosition();
            }
        }

        private void Reset()
        {
            m_curToken = JsonToken.None;
            m_curValue = null;
        }

        private JsonToken m_curToken;
        private object m_curValue;
    }
}
