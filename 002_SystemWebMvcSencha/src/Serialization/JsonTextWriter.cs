namespace System.Web.Mvc.Sencha.Serialization
{
    using System;
    using System.IO;
    
    /// <summary>
    /// JsonWriter, which write json objects into any TextWriter.
    /// </summary>
    internal class JsonTextWriter : JsonWriterBase
    {
        /// <summary>
        /// Actual storage for output.
        /// </summary>
        private TextWriter m_writer;

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonTextWriter" /> class.
        /// </summary>
        /// <param name="writer">
        /// Provider of actual output storage.
        /// </param>
        public JsonTextWriter(TextWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            m_writer = writer;
        }

        /// <summary>
        /// Flushes internal buffers to output storage.
        /// </summary>
        public override void Flush()
        {
            m_writer.Flush();
        }

        /// <summary>
        /// Writes a sting directly to a storage.
        /// </summary>
        /// <param name="str">String to write.</param>
        public override void WriteInternal(string str)
        {
            m_writer.Write(str);
        }

        /// <summary>
        /// Writes a symbol directly to a storage.
        /// </summary>
        /// <param name="sym">Symbol to write.</param>
        public override void WriteInternal(char sym)
        {
            m_writer.Write(sym);
        }
    }
}
