using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Web.Mvc.Sencha.Serialization.Contracts;

namespace System.Web.Mvc.Sencha.Serialization
{
    /// <summary>
    ///     <para>
    /// Provides API for processing JSON in the XML manner.
    ///     </para>
    /// </summary>
    ///
    public static class Json
    {
        #region [- Constants -]
        /// <summary>
        /// The date time format being used by serializers.
        /// </summary>
        public const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";		
        #endregion
        #region [- Static Fields -]
        private static IFormatProvider s_DefaultFormatProvider = System.Globalization.CultureInfo.InvariantCulture;
        private static Encoding s_DefaultEncoding = Encoding.UTF8;
        private static JsonSerializerFactory s_SerializerFactory = JsonSerializerFactory.Sencha();
        #endregion

        #region [- Static Properties -]
        /// <summary>
        ///     <para>
        /// Gets or sets the format provider for all <see cref="Json" /> instances.
        /// This field is static.
        ///     </para>
        /// </summary>
        /// 
        public static IFormatProvider DefaultFormatProvider
        {
            get { return s_DefaultFormatProvider; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                s_DefaultFormatProvider = value;
            }
        }

        /// <summary>
        ///     <para>
        /// Default encoding for processing of JSON.
        ///     </para>
        /// </summary>
        /// 
        public static Encoding DefaultEncoding
        {
            get { return s_DefaultEncoding; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                s_DefaultEncoding = value;
            }
        }

        public static JsonSerializerFactory SerializerFactory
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

        #region [- Serialization to streams -]

        /// <summary>
        /// Serializes the object to JSON String.
        /// </summary>
        /// <param name="objectToSerialize">the object to serialize to JSON object string.</param>
        /// <param name="jsonOutput">Destination stream.</param>
        /// <exception cref="ArgumentNullException">Zero or null string specified as an argument.</exception>
        /// <exception cref="ArgumentException">Stream does not provide write operations.</exception>
        public static void Serialize(object objectToSerialize, Stream jsonOutput)
        {
            if (jsonOutput == null)
                throw new ArgumentNullException("jsonOutput");
            if (!jsonOutput.CanWrite)
                throw new ArgumentException(Loc.GetString("Exception_OperationOnUnwriteableStream"), "jsonOutput");
            
            if (objectToSerialize == null)
            {
                var nullBytes = DefaultEncoding.GetBytes("null");
                jsonOutput.Write(nullBytes, 0, nullBytes.Length);
                return;
            }

            Serialize(objectToSerialize, objectToSerialize.GetType(), jsonOutput);
        }

        /// <summary>
        /// Serializes the object to JSON String.
        /// </summary>
        /// <param name="objectToSerialize">the object to serialize to JSON object string.</param>
        /// <param name="objectType" type="Type">
        /// The type of <paramref name="objectToSerialize" />.
        /// </param>
        /// <param name="jsonOutput">Destination stream.</param>
        /// <exception cref="ArgumentNullException">Zero or null string specified as an argument.</exception>
        /// <exception cref="ArgumentException">Stream does not provide write operations.</exception>
        public static void Serialize(object objectToSerialize, Type objectType, Stream jsonOutput)
        {
            if (jsonOutput == null)
                throw new ArgumentNullException("jsonOutput");
            if (objectType == null)
                throw new ArgumentNullException("objectType");
            if (!jsonOutput.CanWrite)
                throw new ArgumentException(Loc.GetString("Exception_OperationOnUnwriteableStream"), "jsonOutput");

            var serializer 	= SerializerFactory.CreateSerializer(objectType);
            serializer.WriteObject(jsonOutput, objectToSerialize);
        }

        /// <summary>
        /// Deserializes an object from serialized JSON object string.
        /// </summary>
        /// <param name="objectType" type="Type">
        /// The type of object serialized. Passed in order to avoid objects usage.
        /// </param>
        /// <param name="jsonStream" type="Stream">
        /// The <see cref="Stream" /> to use as a source of JSON text.
        /// </param>
        /// <returns type="object">
        /// The deserialized object.
        /// </returns>
        /// <exception cref="ArgumentNullException">Zero or null string specified as an argument.</exception>
        /// <exception cref="ArgumentException">Stream does not provide read operations.</exception>
        public static object Deserialize(Type objectType, Stream jsonStream)
        {
            if (objectType == null)
                throw new ArgumentNullException("objectType");
            if (jsonStream == null)
                throw new ArgumentNullException("jsonStream");
            if (!jsonStream.CanRead)
                throw new ArgumentException(Loc.GetString("Exception_OperationOnUnreadableStream"), "jsonStream");

            var serializer 	= SerializerFactory.CreateSerializer(objectType);
            
            return serializer.ReadObject(jsonStream);
        } 
        #endregion

        #region [- Serialization to streams -]

        public static Stream SerializeToStream(object objectToSerialize)
        {
            if (objectToSerialize == null)
                return new MemoryStream(DefaultEncoding.GetBytes("null"), true);

            return SerializeToStream(objectToSerialize, objectToSerialize.GetType());
        }

        public static Stream SerializeToStream(object objectToSerialize, Type objectType)
        {
            if (objectType == null)
                throw new ArgumentNullException("objectType");            

            var stream = new MemoryStream(100 * 1024);
            Serialize(objectToSerialize, objectType, stream);
            stream.Position = 0;

            return stream;
        }

        public static object DeserializeFromStream(Type objecType, Stream jsonStream)
        {
            return Deserialize(objecType, jsonStream);
        }
        #endregion

        #region [- Serialization to string -]

        /// <summary>
        /// Serializes the object to JSON String.
        /// </summary>
        /// <param name="objectToSerialize">the object to serialize to JSON object string.</param>
        /// <returns type="string">
        /// The serialized <paramref name="objectToSerialize" />.
        /// </returns>
        /// <exception cref="ArgumentNullException">Zero or null string specified as an argument.</exception>
        public static string SerializeToString(object objectToSerialize)
        {
            if (objectToSerialize == null)
                return "null";

            return SerializeToString(objectToSerialize, objectToSerialize.GetType());
        }

        /// <summary>
        /// Serializes the object to JSON String.
        /// </summary>
        /// <param name="objectToSerialize">the object to serialize to JSON object string.</param>
        /// <param name="objectType" type="Type">
        /// The type of <paramref name="objectToSerialize" />.
        /// </param>
        /// <returns type="string">
        /// The serialized <paramref name="objectToSerialize" />.
        /// </returns>
        /// <exception cref="ArgumentNullException">Zero or null string specified as an argument.</exception>
        /// 
        public static string SerializeToString(object objectToSerialize, Type objectType)
        {
            if (objectType == null)
                throw new ArgumentNullException("objectType");

            if (objectToSerialize == null)
            {
                return "null";
            }

            var serializer 	= SerializerFactory.CreateSerializer(objectType);
            if (serializer is ISupportTextSerialization)
            {
                var output = new StringWriter(new StringBuilder(10 * 1024));
                
                (serializer as ISupportTextSerialization).WriteObject(output, objectToSerialize);
                
                return output.ToString();
            }

            var stream = new MemoryStream(10 * 1024);
            serializer.WriteObject(stream, objectToSerialize);
            stream.Position = 0;

            return new StreamReader(stream, true).ReadToEnd();
        }

        /// <summary>
        /// Deserializes an object from serialized JSON object string.
        /// </summary>
        /// <param name="jsonString" type="string">
        /// Zero-or-more characters that represent serialized JSON object string.
        /// </param>
        /// <param name="objectType" type="Type">
        /// The type of <paramref name="jsonString" />.
        /// </param>
        /// <returns type="object">
        /// The deserialized <paramref name="jsonString">jsonString</paramref>.
        /// </returns>
        /// <exception cref="ArgumentNullException">Zero or null string or type specified as an argument.</exception>
        /// <exception cref="ArgumentNullOrEmptyException">Zero or null string or type specified as an argument.</exception>
        public static object DeserializeFromString(Type objectType, string jsonString)
        {
            if (jsonString == null)
                throw new ArgumentNullException("jsonString");

            if (jsonString.StartsWith("null"))
                return null;

            if (objectType == null)
                throw new ArgumentNullException("objectType");
            if (string.IsNullOrEmpty(jsonString))
                throw new ArgumentNullOrEmptyException("jsonString");

            var serializer 	= SerializerFactory.CreateSerializer(objectType);
            if (serializer is ISupportTextSerialization)
            {
                var outObject = (serializer as ISupportTextSerialization).ReadObject(new StringReader(jsonString));

                return outObject;
            }

            var inputStringBytes = Encoding.UTF8.GetBytes(jsonString);
            var stream = new MemoryStream(inputStringBytes);

            var outObject_ = serializer.ReadObject(stream);

            return outObject_;
        } 
        #endregion
    }
}
