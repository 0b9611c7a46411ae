/*
 * Lets any XmlObjectSerializer read from strings or TextReaders and write to StringBuilders or
 * TextWriters. Serializers that implement ISupportTextSerialization handle the text directly.
 * Others go through an in-memory byte stream, which holds UTF-8 when reading.
 */
using System.Runtime.Serialization;
using System.IO;
using System.Text;

namespace System.Web.Mvc.Sencha.Serialization
{
    public static class XmlObjectSerializerTextExtention
    {
        public static object ReadObject(this XmlObjectSerializer @this, string inputStr)
        {
            if (inputStr == null)
                throw new ArgumentNullException("inputStr");
            return ReadObject(@this, new StringReader(inputStr));
        }

        public static object ReadObject(this XmlObjectSerializer @this, TextReader input)
        {
            // Throws NullReferenceException, matching what an instance call on null would do.
            if (@this == null)
                throw new NullReferenceException();
            if (@this is ISupportTextSerialization)
            {
                return (@this as ISupportTextSerialization).ReadObject(input);
            }
            // Reads the whole input into memory and encodes it as UTF-8, because the stream
            // overload takes bytes.
            byte[] streamBytes = Encoding.UTF8.GetBytes(input.ReadToEnd());
            using (var xmlStream = new MemoryStream(streamBytes))
                    return @this.ReadObject(xmlStream);
        }

        public static void WriteObject(this XmlObjectSerializer @this, StringBuilder output, object graph)
        {
            // StringWriter appends to the given builder, so the output lands after any content the
            // builder already holds.
            WriteObject(@this, new StringWriter(output), graph);
        }

        public static void WriteObject(this XmlObjectSerializer @this, TextWriter output, object graph)
        {
            if (@this == null)
                throw new NullReferenceException();
            if (@this is ISupportTextSerialization)
            {
                (@this as ISupportTextSerialization).WriteObject(output, graph);
                return;
            }
            using (var xmlStream = new MemoryStream(10240))
            {
                @this.WriteObject(xmlStream, graph);
                // Rewinds so the reader starts from the first written byte rather than from the
                // end.
                xmlStream.Position = 0;
                // The reader detects the encoding from a byte-order mark and otherwise decodes as
                // UTF-8.
                output.Write((new StreamReader(xmlStream, true)).ReadToEnd());
            }
        }
    }
}
