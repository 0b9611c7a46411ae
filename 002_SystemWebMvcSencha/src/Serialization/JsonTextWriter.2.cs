/*
 * Sends the output of JsonWriterBase to a TextWriter, writing each character or string straight
 * through and flushing the wrapped writer on Flush.
 */
using System;
using System.IO;

namespace System.Web.Mvc.Sencha.Serialization
{
    class JsonTextWriter : JsonWriterBase
    {
        private TextWriter m_writer;

        /// <summary>
        /// The writer is required, and this class never disposes it.
        /// </summary>
        public JsonTextWriter(TextWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");

            m_writer = writer;
        }

        public override void Flush()
        {
            m_writer.Flush();
        }

        public override void WriteInternal(string str)
        {
            m_writer.Write(str);
        }

        public override void WriteInternal(char sym)
        {
            m_writer.Write(sym);
        }
    }
}
