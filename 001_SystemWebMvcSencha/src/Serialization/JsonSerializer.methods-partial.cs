/*
 * Every XmlObjectSerializer member that works on XML readers and writers throws
 * NotSupportedException, because JSON is read and written only through the stream, TextReader and
 * TextWriter overloads.
 */
#region Using Directives


using System.Web.Mvc.Sencha.Serialization.Contracts;
using System.Xml;

#endregion

namespace System.Web.Mvc.Sencha.Serialization
{
    public partial class JsonSerializer
    {
        public override bool IsStartObject(XmlDictionaryReader m_reader)
        {
            throw new NotSupportedException();
        }

        public override object ReadObject(XmlDictionaryReader m_reader, bool verifyObjectName)
        {
            throw new NotSupportedException();
        }

        public override void WriteEndObject(XmlDictionaryWriter m_writer)
        {
            throw new NotSupportedException();
        }

        public override void WriteObjectContent(XmlDictionaryWriter m_writer, object graph)
        {
            throw new NotSupportedException();
        }

        public override void WriteStartObject(XmlDictionaryWriter m_writer, object graph)
        {
            throw new NotSupportedException();
        }
    }
}
