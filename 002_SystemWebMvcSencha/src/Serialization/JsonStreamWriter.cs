/*
 * Sends the text built by JsonWriterBase to a writable stream through a UTF-8 StreamWriter. Output
 * is buffered there, so Flush is needed before the stream holds all of it.
 */
using System;
using System.IO;
using System.Text;

namespace System.Web.Mvc.Sencha.Serialization
{
    internal class JsonStreamWriter: JsonWriterBase
    {
        private StreamWriter m_datastream;

        public JsonStreamWriter(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            if (!stream.CanWrite)
                throw new ArgumentException(Loc.GetString("Exception_OperationOnUnwriteableStream"), "stream");

            m_datastream = new StreamWriter(stream, Encoding.UTF8);
        }

        public override void Flush()
        {
            m_datastream.Flush();
        }

        public override void WriteInternal(string str)
        {
            m_datastream.Write(str);
        }

        public override void WriteInternal(char sym)
        {
            m_datastream.Write(sym);
        }
    }
}
