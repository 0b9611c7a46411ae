/*
 * Gives JsonReaderBase a cursor over a seekable stream, read as UTF-8 characters from its start.
 * The constructor reads the first token, so Token is ready at once.
 */
using System;
using System.IO;
using System.Text;

namespace System.Web.Mvc.Sencha.Serialization
{
    internal class JsonStreamReader : JsonReaderBase
    {
        public JsonStreamReader(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            if (!stream.CanSeek)
                throw new ArgumentException(Loc.GetString("Exception_OperationOnUnseakableStream"), "stream");

            if (!stream.CanRead)
                throw new ArgumentException(Loc.GetString("Exception_OperationOnUnreadableStream"), "stream");

            stream.Position = 0;
            m_reader = new BinaryReader(stream, Encoding.UTF8);
            ReadNext();
        }

        protected override bool IsEnd()
        {
            return m_reader.BaseStream.Position >= m_reader.BaseStream.Length;
        }

        protected override void StorePosition()
        {
            m_storedPos = m_reader.BaseStream.Position;
        }

        protected override void RestorePosition()
        {
            // The saved position is the offset just after the character that was current when
            // saved. Stepping back one and rereading makes that character current again.
            m_reader.BaseStream.Position = m_storedPos - 1;
            Advance();
        }

        protected override char Symbol()
        {
            return m_curSym;
        }

        protected override void Advance()
        {
            m_curSym = m_reader.ReadChar();
        }

        protected override void Skip(int symbolsToSkip)
        {
            // This is called while Symbol holds the first skipped character, so moving n - 1
            // positions leaves the next Advance on the character after the skipped run.
            m_reader.BaseStream.Position += symbolsToSkip - 1;
        }

        private BinaryReader m_reader;
        
        private char m_curSym = ' ';
        protected long m_storedPos;
    }
}
