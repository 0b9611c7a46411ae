/*
 * Sends the JSON writer's character output straight to a supplied TextWriter, one string or
 * character per call, with no buffering of its own; Flush passes through to that writer.
 */
using System.IO;
namespace System.Web.Mvc.Sencha.Serialization
{
    /// <summary>
    /// Writes output to TextWriter instance
    /// </summary>
    internal class JsonTextWriter : JsonWriterBase
    {
        #region Private members
        TextWriter m_writer;
        #endregion

        #region Public interface
        /// <summary>
        /// Constructs JsonTextWriter given TextWriter instance
        /// </summary>
        /// <param name="writer"></param>
        public JsonTextWriter(TextWriter writer)
        {
            // Rejects null here, so a missing writer fails at construction instead of on the first
            // write.
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            m_writer = writer;
        }

        public override void Flush()
        {
            // Only flushes; nothing in this class closes the TextWriter.
            m_writer.Flush();
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Writes a string
        /// </summary>
        /// <param name="str"></param>
        public override void WriteInternal(string str)
        {
            m_writer.Write(str);
        }
        /// <summary>
        /// Writes a character
        /// </summary>
        /// <param name="sym"></param>
        public override void WriteInternal(char sym)
        {
            m_writer.Write(sym);
        }
        #endregion
    }
}
