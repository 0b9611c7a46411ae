/*
 * JSON writer whose output goes straight into a caller-supplied StringBuilder, so the text is
 * there as soon as each write returns.
 */
using System;
using System.Linq;
using System.Text;

namespace System.Web.Mvc.Sencha.Serialization
{
    class JsonStringBuilderWriter : JsonWriterBase
    {
        private StringBuilder m_jsString;

        public JsonStringBuilderWriter(StringBuilder builder) 
        {
            if (builder == null)
            {
                throw new ArgumentNullException("builder");
            }
            m_jsString = builder;
        }
        /// <summary>
        /// Nothing is buffered, so there is nothing to flush.
        /// </summary>
        public override void Flush()
        {
            // Do NOTHING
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
