/*
 * Offers static entry points that turn objects into JSON on streams and strings and back, each
 * creating its serializer from the shared SerializerFactory for the given type. The format
 * provider, encoding and factory are process-wide static settings whose setters refuse null, so a
 * change affects every later call. Overloads without a type use the object's runtime type, and a
 * null object becomes the literal null. String conversions use the serializer's text interface
 * when it offers one and otherwise go through a memory stream.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.IO;
using System.Globalization;


namespace System.Web.Mvc.Sencha.Serialization
{
	/// <summary>
	/// Provides serialization and deserialization capabilities for CLR types to/from JSON format.
	/// </summary>
	public static class Json
	{
		#region Constants

		public const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";

		#endregion


		#region Static members

		#region Static

		static private IFormatProvider s_DefaultFormatProvider = CultureInfo.InvariantCulture;
		static private Encoding s_DefaultEncoding = Encoding.UTF8;
		static private JsonSerializerFactory s_SerializerFactory = JsonSerializerFactory.Sencha();

		static public IFormatProvider DefaultFormatProvider
		{
			get { return s_DefaultFormatProvider; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");
				s_DefaultFormatProvider = value;
			}
		}

		static public Encoding DefaultEncoding
		{
			get { return s_DefaultEncoding; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");
				s_DefaultEncoding = value;
			}
		}

		static public JsonSerializerFactory SerializerFactory
		{
			get { return s_SerializerFactory; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");
				s_SerializerFactory = value;
			}
		}

		#endregion


		#region Serialization/Deserialization

		static public void Serialize(object objectToSerialize, Stream jsonOutput)
		{
			if (jsonOutput == null)
				throw new ArgumentNullException("jsonOutput");
			if (!jsonOutput.CanWrite)
				throw new ArgumentException(Loc.GetString("Exception_OperationOnUnwriteableStream"), "jsonOutput");

			// A null object has no runtime type to pick a serializer from, so the literal null is
			// written directly in DefaultEncoding.
			if (objectToSerialize != null)
				Serialize(objectToSerialize, objectToSerialize.GetType(), jsonOutput);
			else
			{
				Byte[] bytes = DefaultEncoding.GetBytes("null");
				jsonOutput.Write(bytes, 0, bytes.Length);
			}
		}

		/// <summary>
		/// Unlike the untyped overload, a null object here is handed to the serializer rather than
		/// written as null.
		/// </summary>
		static public void Serialize(object objectToSerialize, Type objectType, Stream jsonOutput)
		{
			if (jsonOutput == null)
				throw new ArgumentNullException("jsonOutput");
			if (objectType == null)
				throw new ArgumentNullException("objectType");
			if (!jsonOutput.CanWrite)
				throw new ArgumentException(Loc.GetString("Exception_OperationOnUnwriteableStream"), "jsonOutput");

			// The serializer is created for the declared type, which may differ from the object's
			// runtime type.
			XmlObjectSerializer serializer = SerializerFactory.CreateSerializer(objectType);
			serializer.WriteObject(jsonOutput, objectToSerialize);
		}

		static public object Deserialize(Type objectType, Stream jsonStream)
		{
			if (objectType == null)
				throw new ArgumentNullException("objectType");
			if (jsonStream == null)
				throw new ArgumentNullException("jsonStream");
			if (!jsonStream.CanRead)
				throw new ArgumentException(Loc.GetString("Exception_OperationOnUnreadableStream"), "jsonStream");

			XmlObjectSerializer serializer = SerializerFactory.CreateSerializer(objectType);
			return serializer.ReadObject(jsonStream);
		}

		static public Stream SerializeToStream(object objectToSerialize)
		{
			// Returns a writable stream holding just the encoded literal null.
			if (objectToSerialize == null)				
				return new MemoryStream(DefaultEncoding.GetBytes("null"), true);

			return SerializeToStream(objectToSerialize, objectToSerialize.GetType());
		}

		static public Stream SerializeToStream(object objectToSerialize, Type objectType)
		{
			if (objectType == null)
				throw new ArgumentNullException("objectType");

			// Initial capacity only; the memory stream grows as the serializer writes.
			MemoryStream outputStream = new MemoryStream(100 * 1024); // 100KB is initial stream capacity

			Serialize(objectToSerialize, objectType, outputStream);
			// Rewinds so the caller reads the JSON from its start.
			outputStream.Position = 0;

			return outputStream;
		}

		/// <summary>
		/// Same as Deserialize, including its argument checks.
		/// </summary>
		static public object DeserializeFromStream(Type objecType, Stream jsonStream)
		{
			return Deserialize(objecType, jsonStream);
		}

		static public string SerializeToString(object objectToSerialize)
		{
			if (objectToSerialize == null)
				return "null";

			return SerializeToString(objectToSerialize, objectToSerialize.GetType());
		}

		static public string SerializeToString(object objectToSerialize, Type objectType)
		{
			if (objectType == null)
				throw new ArgumentNullException("objectType");

			// Checked before creating a serializer, so null needs no factory call.
			if (objectToSerialize == null)
				return "null";

			XmlObjectSerializer serializer = SerializerFactory.CreateSerializer(objectType);
			if (serializer is ISupportTextSerialization)
			{
				StringWriter sw = new StringWriter(new StringBuilder(10 * 1024)); // 10KB is initial stream capacity				
				(serializer as ISupportTextSerialization).WriteObject(sw, objectToSerialize);				
				return sw.ToString();
			}

			MemoryStream ms = new MemoryStream(10 * 1024); // 10KB is initial stream capacity			
			serializer.WriteObject(ms, objectToSerialize);
			// Rewinds before reading back; StreamReader decodes as UTF-8 unless a byte order mark
			// says otherwise.
			ms.Position = 0;
			return new StreamReader(ms).ReadToEnd();
		}

		static public object DeserializeFromString(Type objectType, string jsonString)
		{
			if (jsonString == null)
				throw new ArgumentNullException("jsonString");
			// Any text beginning with null gives a null result without creating a serializer.
			if (jsonString.StartsWith("null"))
				return null; // json says kind of  "I'm nothing"

			if (objectType == null)
				throw new ArgumentNullException("objectType");
			if (String.IsNullOrEmpty(jsonString))
				throw new ArgumentNullOrEmptyException("jsonString");

			XmlObjectSerializer serializer = SerializerFactory.CreateSerializer(objectType);
			// Text-capable serializers read straight from a StringReader, with no encoding step.
			if (serializer is ISupportTextSerialization)
			{
				object result = (serializer as ISupportTextSerialization).ReadObject(new StringReader(jsonString));
				return result;
			}
			else
			{
				// The stream path encodes the text as UTF-8 rather than DefaultEncoding.
				Byte[] bytes = Encoding.UTF8.GetBytes(jsonString);
				MemoryStream ms = new MemoryStream(bytes);
				object result = serializer.ReadObject(ms);
				return result;
			}
		}

		#endregion

		#endregion
	}
}
