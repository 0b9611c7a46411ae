/*
 * Sends every piece of text produced by JsonWriterBase straight into a caller-supplied
 * StringBuilder, so the JSON accumulates in that builder as tokens are written.
 */
namespace System.Web.Mvc.Sencha.Serialization
{
    using System.Text;

    /// <summary>
    /// Defines an json writer which writes to string builder internal.
    /// </summary>
    internal class JsonStringBuilderWriter : JsonWriterBase
    {
        private StringBuilder m_jsString;

        public JsonStringBuilderWriter(StringBuilder builder)
        {
            if(builder == null) throw new ArgumentNullException("builder");            
            m_jsString = builder;
        }

        /// <summary>
        /// Nothing is buffered, because each write appends to the builder at once.
        /// </summary>
        public override void Flush()
        {
        }

        public override void WriteInternal(string str)
        {
            m_jsString.Append(str);
        }

        public override void WriteInternal(char sym)
        {
            m_jsString.Append(sym);
        }
    }
}
