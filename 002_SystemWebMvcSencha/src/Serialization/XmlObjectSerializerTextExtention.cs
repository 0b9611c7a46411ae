/*
 * Adds string, TextReader and TextWriter overloads to XmlObjectSerializer. Serializers
 * implementing ISupportTextSerialization handle the text directly. Any other serializer goes
 * through a memory buffer: input is encoded as UTF-8, and output is decoded with byte-order-mark
 * detection.
 */
using System.IO;
using System.Text;
using System.Runtime.Serialization;

namespace System.Web.Mvc.Sencha.Serialization
{
	/// <summary>
	/// Extention methods for XmlObjectSerializer to provide some functions working with strings and System.Texts.
	/// </summary>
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
			if (@this == null)
				throw new NullReferenceException();

			object result;
			if (@this is ISupportTextSerialization)
			{
				result = (@this as ISupportTextSerialization).ReadObject(input);
				return result;
			}

			// The whole reader is consumed into one UTF-8 byte array before deserializing, so the
			// input is held both as a string and as bytes.
			var contents = Encoding.UTF8.GetBytes(input.ReadToEnd());
			var bufStream = new MemoryStream(contents);
			result = @this.ReadObject(bufStream);
			return result;
		}


		public static void WriteObject(this XmlObjectSerializer @this, StringBuilder output, object graph)
		{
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

			MemoryStream buf = new MemoryStream(10 * 1024);
			@this.WriteObject(buf, graph);
			// The buffer is rewound after writing; otherwise the reader would start at its end and
			// return nothing.
			buf.Position = 0;
			output.Write(new StreamReader(buf, true).ReadToEnd());
		}
	}
}
