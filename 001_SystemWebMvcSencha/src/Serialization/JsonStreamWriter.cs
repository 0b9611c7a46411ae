/*
 * Sends JsonWriterBase output through a UTF-8 StreamWriter over the given stream. Written text may
 * stay in the writer's buffer until Flush is called, so callers must flush before relying on the
 * stream's contents.
 */
using System;
using System.Reflection.Emit;
using System.Text;
using System.IO;

namespace System.Web.Mvc.Sencha.Serialization
{
    internal class JsonStreamWriter : JsonWriterBase
    {
        StreamWriter m_datastream = null;

        public JsonStreamWriter(Stream stream)
            : base()
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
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
