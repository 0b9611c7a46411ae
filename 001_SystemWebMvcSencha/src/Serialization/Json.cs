/*
 * Central JSON entry point: each serialize and deserialize call builds a fresh serializer from the
 * shared SerializerFactory, by default the library's own Sencha factory, and feeds it a stream, a
 * string or a text reader. The format provider, encoding and factory are static settings shared by
 * all callers, and their setters reject null. Null objects are written as the literal null without
 * consulting a serializer. A generic dictionary wrapper lets callers read and write any
 * IDictionary<,> by object keys and enumerate it as DictionaryEntry pairs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Reflection.Emit;
using System.Globalization;

namespace System.Web.Mvc.Sencha.Serialization
{
    public static class Json
    {
        /// <summary>
        /// These statics apply to the whole app domain; changing one affects every later call.
        /// </summary>
        private static IFormatProvider s_DefaultFormatProvider = CultureInfo.InvariantCulture;
        private static Encoding s_DefaultEncoding = Encoding.UTF8;
        private static JsonSerializerFactory s_SerializerFactory = JsonSerializerFactory.Sencha();

        /// <summary>
        /// The DateTime format used by Sencha
        /// </summary>
        public const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";


        public static IFormatProvider DefaultFormatProvider
        {
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                s_DefaultFormatProvider = value;
            }
            get
            {
                return s_DefaultFormatProvider;
            }
        }

        public static Encoding DefaultEncoding
        {
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                s_DefaultEncoding = value;
            }
            get
            {
                return s_DefaultEncoding;
            }
        }

        public static JsonSerializerFactory SerializerFactory
        {
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                Json.s_SerializerFactory = value;
            }
            get
            {
                return Json.s_SerializerFactory;
            }
        }

        /// <summary>
        /// Serialize an object to a stream.
        /// </summary>
        public static void Serialize(object objectToSerialize, Stream jsonOutput)
        {
            if (jsonOutput == null)
            {
                throw new ArgumentNullException("jsonOutput");
            }
            // Writability is checked up front, so a read-only stream fails with a localized
            // ArgumentException before any serialization starts.
            if (!jsonOutput.CanWrite)
            {
                throw new ArgumentException(Loc.GetString("Exception_OperationOnUnwriteableStream"), "jsonOutput");
            }

            if (objectToSerialize == null)
            {
                // A null object needs no serializer; the literal is encoded with DefaultEncoding.
                byte[] buffer = DefaultEncoding.GetBytes("null");
                jsonOutput.Write(buffer, 0, buffer.Length);
            }
            else
            {
                // The runtime type is used, so a derived instance serializes with its own
                // contract.
                Serialize(objectToSerialize, objectToSerialize.GetType(), jsonOutput);
            }
        }

        public static void Serialize(object objectToSerialize, Type objectType, Stream jsonOutput)
        {
            if (jsonOutput == null)
            {
                throw new ArgumentNullException("jsonOutput");
            }
            if (objectType == null)
            {
                throw new ArgumentNullException("objectType");
            }
            if (!jsonOutput.CanWrite)
            {
                throw new ArgumentException(Loc.GetString("Exception_OperationOnUnwriteableStream"), "jsonOutput");
            }

            // create instance of serializer and write data into it
            XmlObjectSerializer serializer = SerializerFactory.CreateSerializer(objectType);

            // The serializer comes from whichever factory is current at call time and is created
            // anew on each call.
            serializer.WriteObject(jsonOutput, objectToSerialize);
        }

        public static object Deserialize(Type objectType, Stream jsonStream)
        {
            if (objectType == null)
            {
                throw new ArgumentNullException("objectType");
            }
            if (jsonStream == null)
            {
                throw new ArgumentNullException("jsonStream");
            }
            if (!jsonStream.CanRead)
            {
                throw new ArgumentException(Loc.GetString("Exception_OperationOnUnreadableStream"), "jsonStream");
            }

            XmlObjectSerializer serializer = SerializerFactory.CreateSerializer(objectType);

            return serializer.ReadObject(jsonStream);
        }

        public static Stream SerializeToStream(object objectToSerialize)
        {
            // For null, the stream holds just the bytes of null and is already at position zero.
            if (objectToSerialize == null)
                return new MemoryStream(s_DefaultEncoding.GetBytes("null"));
            return SerializeToStream(objectToSerialize, objectToSerialize.GetType());
        }
        public static Stream SerializeToStream(object objectToSerialize, Type objectType)
        {
            if (objectType == null)
            {
                throw new ArgumentNullException("objectType");
            }

            // The buffer starts with room for 100 KB and grows as needed; the position is rewound
            // so the caller reads from the start.
            MemoryStream itemStream = new MemoryStream(100 * 1024);
            Serialize(objectToSerialize, objectType, itemStream);
            itemStream.Position = 0;
            return itemStream;
        }

        public static object DeserializeFromStream(Type objecType, Stream jsonStream)
        {
            return Deserialize(objecType, jsonStream);
        }

        public static string SerializeToString(object objectToSerialize)
        {
            if (objectToSerialize == null)
                return "null";
            return SerializeToString(objectToSerialize, objectToSerialize.GetType());
        }

        public static string SerializeToString(object objectToSerialize, Type objectType)
        {
            if (objectType == null)
            {
                throw new ArgumentNullException("objectType");
            }
            // Null returns the literal null before any serializer is created.
            if (objectToSerialize == null)
                return "null";

            XmlObjectSerializer serializer = SerializerFactory.CreateSerializer(objectType);

            // Serializers that can write text go straight into a StringWriter, skipping the round
            // trip through bytes.
            if (serializer is ISupportTextSerialization)
            {
                StringWriter writer = new StringWriter(new StringBuilder(10 * 1024));
                ((serializer as ISupportTextSerialization)).WriteObject(writer, objectToSerialize);
                return writer.ToString();
            }
            else
            {
                MemoryStream ms = new MemoryStream(10 * 1024);

                serializer.WriteObject(ms, objectToSerialize);

                ms.Position = 0L;
                // The other path writes bytes and reads them back with StreamReader, which detects
                // the encoding from a byte order mark and otherwise reads UTF-8.
                return new StreamReader(ms).ReadToEnd();
            }
		}

        public static object DeserializeFromString(Type objectType, string jsonString)
        {
            // A null string is an error, unlike a null object when serializing.
            if (jsonString == null)
                throw new ArgumentNullException("jsonString");

            // Any input beginning with the characters null returns null, and this check runs
            // before objectType is validated, so a null type with such input does not throw.
            if (jsonString.StartsWith("null"))
                return null;

            if (objectType == null)
            {
                throw new ArgumentNullException("objectType");
            }
            // After the null check, only the empty string reaches this, and it throws
            // ArgumentNullOrEmptyException.
            if (string.IsNullOrEmpty(jsonString))
            {
                throw new ArgumentNullOrEmptyException("jsonString");
            }

            XmlObjectSerializer serializer = SerializerFactory.CreateSerializer(objectType);

            if (serializer is ISupportTextSerialization)
            {
                return (serializer as ISupportTextSerialization).ReadObject(new StringReader(jsonString));
            }
            else
            {
                // default serializer is used
                // it requires a stream as input - there is no way to 
                // desrialize object from string directly
                byte[] buffer = Encoding.UTF8.GetBytes(jsonString);
                // The bytes here are UTF-8 whatever DefaultEncoding is set to.
                MemoryStream reader = new MemoryStream(buffer);
                object result = serializer.ReadObject(reader);
                return result;
            }
        }
    }

    /// <summary>
    /// Untyped view over any IDictionary&lt;,&gt;, so callers can handle dictionaries without
    /// knowing their key and value types.
    /// </summary>
    abstract class GenericDictionaryWrap : IEnumerable<DictionaryEntry>
    {
        public abstract Type KeyType { get; }
        public abstract Type ValueType { get; }
        public abstract object this[object key] { get; set; }

        public abstract IEnumerator<DictionaryEntry> GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public static GenericDictionaryWrap Create(object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // FindInstantiationOf looks up an IDictionary<,> instantiation for the value's type;
            // when it returns null, the value is rejected with ArgumentException.
            Type type = value.GetType().FindInstantiationOf(typeof(IDictionary<,>));
            if (type == null)
            {
                throw new ArgumentException("value");
            }

            var args = type.GetGenericArguments();
            // The match itself becomes ItemT, and its two generic arguments become KeyT and
            // ValueT; e.g. arguments string and int give GenericDictionaryWrap<match, string,
            // int>.
            var specific = typeof(GenericDictionaryWrap<,,>).MakeGenericType(type, args[0], args[1]);
            // Activator passes the original value to the constructor that takes IDictionary<KeyT,
            // ValueT>.
            return (GenericDictionaryWrap)Activator.CreateInstance(specific, value);
        }
    }

    class GenericDictionaryWrap<ItemT, KeyT, ValueT> : GenericDictionaryWrap
        where ItemT : IDictionary<KeyT, ValueT> {
        /// <summary>
        /// Operations go straight to the wrapped dictionary; no copy is made.
        /// </summary>
        IDictionary<KeyT, ValueT> m_internalDict;

        public override Type KeyType
        {
            get { return typeof(KeyT); }
        }

        public override Type ValueType
        {
            get { return typeof(ValueT); }
        }

        public GenericDictionaryWrap(IDictionary<KeyT, ValueT> dict)
        {
            this.m_internalDict = dict;
        }

        public override object this[object key]
        {
            get
            {
                // Keys and values are cast to the exact generic types, so a boxed int key for a
                // long-keyed dictionary throws InvalidCastException.
                return m_internalDict[(KeyT)key];
            }
            set
            {
                m_internalDict[(KeyT)key] = (ValueT)value;
            }
        }

        public override IEnumerator<DictionaryEntry> GetEnumerator()
        {
            // Entries are produced lazily as enumeration proceeds, each pair boxed into a
            // DictionaryEntry.
            foreach (KeyValuePair<KeyT, ValueT> kv in m_internalDict)
                yield return new DictionaryEntry(kv.Key, kv.Value);
        }
    }
}
