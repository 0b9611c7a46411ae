using System;
using System.IO;
using System.Text;

namespace System.Web.Mvc.Sencha.Serialization
{
    /// <summary>
    /// JsonReader, which read json objects from storage which
    /// implemented TextReader interface.
    /// </summary>
    internal class JsonTextReader : JsonReaderBase
    {
        /// <summary>
        /// Storage for json.
        /// </summary>
        private TextReader m_reader;

        /// <summary>
        /// Buffer for symbols, which were read before position store.
        /// </summary>
        private StringBuilder m_buffer;

        /// <summary>
        /// Flat shows, that symbols must be stored in m_buffer.
        /// </summary>
        private bool m_usingBuffer;

        /// <summary>
        /// Stored position.
        /// </summary>
        protected long m_storedPos;

        /// <summary>
        /// Flag shows, that there are no more symbols to read.
        /// </summary>
        private bool m_isEnd;

        /// <summary>
        /// Actual symbol.
        /// </summary>
        private char m_curSym = ' ';

        /// <summary>
        /// Start position of buffer.
        /// </summary>
        private long m_bufferStart = -1;

        /// <summary>
        /// Actual position.
        /// </summary>
        private long m_position = -1;

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonTextReader" /> class.
        /// </summary>
        /// <param name="reader">
        /// JsonReader which implemented TextReader.
        /// </param>
        public JsonTextReader(TextReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            m_reader = reader;

            // Read first symbol.
            ReadNext();
        }

        /// <summary>
        /// Checks whether actual symbol already read and placed in buffer.
        /// </summary>
        /// <returns>
        /// True, if symbol in the buffer, otherwise false.
        /// </returns>
        bool IsInBuffer()
        {
            // it can't be in buffer, if there is no buffer.
            if (m_buffer == null)
            {
                return false;
            }

            return (m_position >= m_bufferStart) && (m_position < m_bufferStart + m_buffer.Length);
        }

        /// <summary>
        /// Checks whether actual position in storage is end of data.
        /// </summary>
        /// <returns>
        /// True, if data end reached, false otherwise.
        /// </returns>
        protected override bool IsEnd()
        {
            return m_isEnd;
        }

        /// <summary>
        /// Stores position in a source. Reset position it methods ResettePosition
        /// and SkipToPosition.
        /// </summary>
        /// <remarks>
        /// JsonReaderBase uses StorePosition and ResetPosition to return from recurse
        /// descent parsing and from position skipping.
        /// </remarks>
        protected override void StorePosition()
        {
            m_storedPos = m_position;

            // we can use buffer, only to save position. Othewise, reading will be too slow.
            // also, if there is a lot of data in buffer, StorePosition changes buffer start.
            if (IsInBuffer())
            {
                // for performance remove all symbols, which were before position.
                int count = (int)(m_position - m_bufferStart);
                m_buffer.Remove(0, count);
                m_bufferStart = m_position;
            }
            else
            {
                // probably, SkipToPosition was used: change buffer start.
                m_bufferStart = m_position;

                // drop buffer and start filling it...
                if (m_buffer == null)
                {
                    // by default buffer has minimal size.
                    m_buffer = new StringBuilder(100);
                }
                else
                {
                    // keep allocated memory.
                    m_buffer.Remove(0, m_buffer.Length);
                }

                // push in buffer current symbol.
                m_buffer.Append(m_curSym);
            }

            m_usingBuffer = true;
        }

        /// <summary>
        /// Resets position in source to stored position.
        /// </summary>
        protected override void RestorePosition()
        {
            m_position = m_storedPos;

            m_curSym = m_buffer[0];
            m_usingBuffer = false;

            // we can read any symbol anyway.
            m_isEnd = false;
        }

        /// <summary>
        /// Gets actual symbol.
        /// </summary>
        /// <returns>
        /// Symbol of source in actual position.
        /// </returns>
        protected override char Symbol()
        {
            if (m_position == -1)
            {
                throw new InvalidOperationException();
            }

            return m_curSym;
        }

        /// <summary>
        /// Moves to next symbol.
        /// </summary>
        protected override void Advance()
        {
            m_position++;

            if (IsInBuffer())
            {
                m_curSym = m_buffer[(int)(m_position - m_bufferStart)];
            }
            else
            {
                int nextSym = m_reader.Read();
                if (nextSym == -1)
                {
                    m_isEnd = true;
                    return;
                }

                m_curSym = (char)nextSym;

                if (m_usingBuffer)
                {
                    m_buffer.Append(m_curSym);
                }
            }
        }

        /// <summary>
        /// Skips the specified number of symbols.
        /// </summary>
        /// <param name="symbolsToSkip">Number of symbols to skip.</param>
        /// <remarks>
        /// Written specially for optimization of SkipBlank method.
        /// </remarks>
        protected override void Skip(int symbolsToSkip)
        {
            // the current symbol counts as the first one skipped, as in the stream reader
            while (--symbolsToSkip > 0)
            {
                Advance();
            }
        }
    }
}
