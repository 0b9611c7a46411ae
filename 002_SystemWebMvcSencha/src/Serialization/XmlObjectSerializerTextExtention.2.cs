/*
 * Adds string and text-reader/writer overloads to XmlObjectSerializer. Serializers implementing
 * ISupportTextSerialization handle text directly. For all others, the text is bridged through an
 * in-memory stream: encoded as UTF-8 on input and decoded from the stream on output.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using System.IO;

namespace System.Web.Mvc.Sencha.Serialization {
    /// <summary>
    /// Provides methods to serialize and deserialize types with <see cref="TextReader"/> and <see cref="TextWriter"/>.
    /// </summary>
    public static class XmlObjectSerializerTextExtention {
        /// <summary>
        /// Deserialize a <see cref="String"/>.
        /// </summary>
        /// <param name="inputStr">The input string</param>
        /// <returns>The deserialized object</returns>
        public static Object ReadObject(this XmlObjectSerializer @this, String inputStr) {
            if (inputStr == null)
                throw new ArgumentNullException("inputStr");

            return @this.ReadObject(new StringReader(inputStr));
        }

        /// <summary>
        /// Deserialize a <see cref="TextReader"/>.
        /// </summary>
        /// <param name="input">The text reader.</param>
        /// <returns>The deserialized object</returns>
        public static Object ReadObject(this XmlObjectSerializer @this, TextReader input) {
            // An extension method can be called on a null reference, so the null check must be
            // explicit.
            if (@this == null)
                throw new NullReferenceException();

            // optimization
            if (@this is ISupportTextSerialization)
                return ((ISupportTextSerialization)@this).ReadObject(input);

            // The whole input is read into memory and encoded as UTF-8, so the serializer's stream
            // overload receives UTF-8 bytes.
            Byte[] data = Encoding.UTF8.GetBytes(input.ReadToEnd());

            var stream = new MemoryStream(data);

            return @this.ReadObject(stream);
        }

        /// <summary>
        /// Serializes an object to <see cref="StringBuilder"/>.
        /// </summary>
        /// <param name="graph">The object to serialize.</param>
        /// <param name="output">The used string builder.</param>
        public static void WriteObject(this XmlObjectSerializer @this, StringBuilder output, Object graph) {
            // StringWriter appends to the builder, so text already in it is kept and the
            // serialized output follows it.
            @this.WriteObject(new StringWriter(output), graph);
        }

        /// <summary>
        /// Serializes an object to <see cref="TextWriter"/>.
        /// </summary>
        /// <param name="graph">The object to serialize.</param>
        /// <param name="output">The used text writer.</param>
        public static void WriteObject(this XmlObjectSerializer @this, TextWriter output, Object graph) {
            if (@this == null)
                throw new NullReferenceException();

            // optimization
            if (@this is ISupportTextSerialization) {
                ((ISupportTextSerialization)@this).WriteObject(output, graph);

                return;
            }

            // Starts with a 10 KB buffer that grows as needed; the whole serialized form is held
            // in memory.
            MemoryStream stream = new MemoryStream(10 * 1024);

            @this.WriteObject(stream, graph);

            // Rewind before reading; otherwise ReadToEnd would start at the end and return an
            // empty string.
            stream.Position = 0;

            // StreamReader detects the encoding from a byte order mark and otherwise reads UTF-8.
            output.Write((new StreamReader(stream, true)).ReadToEnd());
        }
    }
}
