/*
 * Supplies JsonReaderBase with characters read from a seekable, readable stream decoded as UTF-8.
 * It keeps the current character and an end flag, and backtracks by saving and restoring the
 * stream's offset.
 */
using System;
using System.Reflection.Emit;
using System.Text;
using System.IO;

namespace System.Web.Mvc.Sencha.Serialization
{
    internal class JsonStreamReader : JsonReaderBase
    {
        BinaryReader m_reader = null;
        /// <summary>
        /// The current character starts as a space until the first character is read.
        /// </summary>
        char m_curSym = (char)' ';
        protected Int64 m_storedPos = 0;

        public JsonStreamReader(Stream str)
            : base()
        {
            if (str == null)
            {
                throw new ArgumentNullException("str");
            }
            if (!str.CanSeek)
            {
                throw new ArgumentException(Loc.GetString("Exception_OperationOnUnseakableStream"), "str");
            }
            if (!str.CanRead)
            {
                throw new ArgumentException(Loc.GetString("Exception_OperationOnUnreadableStream"), "str");
            }

            // Reading always begins at offset 0, whatever position the caller left the stream at.
            str.Position = 0;
            m_reader = new BinaryReader(str, Encoding.UTF8);
            this.ReadNext();
        }

        bool m_isEnd = false;

        protected override bool IsEnd()
        {
            return m_isEnd;
        }

        protected override void StorePosition()
        {
            m_storedPos = m_reader.BaseStream.Position;
        }

        protected override void RestorePosition()
        {
            // The stored offset lies just past the character current at store time, so stepping
            // back one byte and advancing makes that character current again.
            m_reader.BaseStream.Position = m_storedPos - 1;
            this.Advance();
        }

        protected override char Symbol()
        {
            return m_curSym;
        }

        protected override void Advance()
        {
            // The end is met when no character is left to read, not when the last one is read.
            m_isEnd = m_reader.BaseStream.Position >= m_reader.BaseStream.Length;
            if (!m_isEnd) m_curSym = m_reader.ReadChar();
        }

        protected override void Skip(Int32 symbolsToSkip)
        {
            // Moves the stream forward by symbolsToSkip - 1 bytes without changing the current
            // character; for example, Skip(3) moves two bytes ahead.
            m_reader.BaseStream.Position += (symbolsToSkip - 1);
        }
    }
}
