/*
 * Converts object graphs to and from JSON by walking the type infos of a DataContract. Each public
 * ReadObject or WriteObject call puts a token reader or writer in a field, runs the recursive Read
 * or Write from the contract root, and then clears that field and the hierarchy stack in a finally
 * block. Write picks a branch from the value's type, and Read picks one from the target type and
 * the current token. Each nested object, array or dictionary is pushed on m_hierarchy while its
 * contents are handled, and IJsonSerializable types can see that stack through the serializer's
 * own ISerializationContext. The reader, writer and stack live in fields, so a call must finish
 * before another starts on the same instance.
 */
#region Using Directives

using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Web.Mvc.Sencha.Serialization.Contracts;

using Numeric = System.Double;
using ContractTypeInfo=System.Web.Mvc.Sencha.Serialization.Contracts.TypeInfo;

#endregion

namespace System.Web.Mvc.Sencha.Serialization
{
    public partial class JsonSerializer : XmlObjectSerializer, ISupportTextSerialization, ISerializationContext
    {
        /// <summary>
        /// Resolves CLR types to contract type infos. Its Root is where every top-level Read and
        /// Write starts, and GetKnownType looks types up in it or adds them to it.
        /// </summary>
        private DataContract m_contract;
        /// <summary>
        /// Set only while a WriteObject call runs. ISerializationContext.WriteObject throws
        /// NotSupportedException while it is null.
        /// </summary>
        private IJsonWriter m_writer;
        /// <summary>
        /// Set only while a ReadObject call runs. ISerializationContext.ReadObject throws
        /// NotSupportedException while it is null.
        /// </summary>
        private IJsonReader m_reader;
        /// <summary>
        /// Holds the containers currently being read or written, innermost on top. Each Push in the
        /// read and write helpers is paired with a Pop, and the entry points clear the stack in
        /// finally, so a failure midway leaves no stale entries for the next call.
        /// </summary>
        private Stack<object> m_hierarchy;

        /// <summary>
        /// Passes this instance to IJsonSerializable callbacks as an ISerializationContext. The
        /// context members are implemented explicitly, so they are reachable only through this
        /// cast.
        /// </summary>
        private ISerializationContext Context
        {
            get { return this; }
        }

        /// <summary>
        /// When true, IJsonSerializable types are written and read member by member like any other
        /// object, and their WriteJson and ReadJson are not called.
        /// </summary>
        public bool IgnoreCustomSerialization { get; set; }

        /// <summary>
        /// When true, a value expected as object that is not a JSON object takes its type from the
        /// token. An array becomes object[], a boolean becomes bool, a number becomes decimal and a
        /// string stays a string. Any other token throws.
        /// </summary>
        public bool AutoTypeDetection { get; set; }

        /// <summary>
        /// When true, a non-array JSON value read into an array type becomes a one-element array
        /// holding that value.
        /// </summary>
        public bool ArrayInterchange { get; set; }

        /// <summary>
        /// When true, a non-string JSON value read into a string target is returned as its own JSON
        /// text instead of failing.
        /// </summary>
        public bool StringInterchange { get; set; }

        /// <summary>
        /// When true, a JSON member that matches no contract member, even after promotion to an
        /// heir, is skipped instead of throwing.
        /// </summary>
        public bool SkipUnknownMember { get; set; }

        /// <summary>
        /// When true, a value for a read-only member is read and then dropped instead of throwing.
        /// </summary>
        public bool SkipUnaccessibleMembers { get; set; }

        /// <summary>
        /// When true, enum values are written as numbers converted to ulong. Otherwise they fall
        /// through to the string case and are written as their names.
        /// </summary>
        public bool SerializeEnumAsSubtype { get; set; }

        /// <summary>
        /// When true, a byte[] is written as one base64 string, and a string token read into byte[]
        /// is decoded from base64. Otherwise byte arrays take the array path, one number per
        /// element.
        /// </summary>
        public bool SerializeByteArrayAsBase64 { get; set; }

        /// <summary>
        /// When true, types missing from the contract are added the first time they are met. When
        /// false, such types cause a SerializationException.
        /// </summary>
        public bool SerializeAnyType { get; set; }

        /// <summary>
        /// Passed to the writers for dates, and used by DateTime.ParseExact when a date string is
        /// read.
        /// </summary>
        public string DataTimeFormat { get; set; }

        /// <summary>
        /// The culture the writers use, and the one used to parse primitive strings and convert
        /// dictionary keys. The constructor sets it to the invariant culture.
        /// </summary>
        public IFormatProvider NumberFormat { get; set; }


        public JsonSerializer(Type serializableType)
            : this(serializableType, new DataContractInterpreter(), new ReflectionMetadataDescriptor())
        {
        }

        /// <summary>
        /// The extra types are registered after the contract is built, so values declared as object
        /// or as a base type can resolve to them. A null array adds nothing.
        /// </summary>
        public JsonSerializer(Type serializableType, Type[] knownTypes)
            : this(serializableType, new DataContractInterpreter(), new ReflectionMetadataDescriptor())
        {
            if (knownTypes != null) foreach (var type in knownTypes) AddKnownType(type);
        }

        public JsonSerializer(Type serializableType, MetadataInterpreter interpreter, MetadataDescriptor descriptor)
            : this(new DataContract(serializableType, interpreter, descriptor))
        {
        }

        /// <summary>
        /// The defaults are set before the default profile is applied, so a profile can override
        /// the number and date formats.
        /// </summary>
        public JsonSerializer(DataContract contract)
        {
            if (contract == null) throw new ArgumentNullException("contract");

            NumberFormat = CultureInfo.InvariantCulture;
            DataTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";

            if (SerializerProfiles.Default != null)
            {
                SerializerProfiles.Default.ApplyTo(this);
            }

            m_contract = contract;
            m_hierarchy = new Stack<object>(10);
        }


        /// <summary>
        /// Reads a single value from the stream, starting at the contract root. The reader field is
        /// dropped and the hierarchy emptied whether or not the read succeeds.
        /// </summary>
        public override object ReadObject(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException("stream");

            try
            {
                m_reader = new JsonStreamReader(stream);
                return Read(m_contract.Root);
            }
            catch (SyntaxException ex)
            {
                // специально всякие мелкие ошибочки превращаем в сериализационные исключения, дабы не раскрывать внутреннего устройства
                throw new SerializationException(Loc.GetString("Exception_DeserializationException", ex.Message), ex);
            }
            finally
            {
                m_reader = null;
                m_hierarchy.Clear();
            }
        }

        /// <summary>
        /// TextReader overload of the stream reader above, with the same cleanup and exception
        /// handling.
        /// </summary>
        public virtual object ReadObject(TextReader input)
        {
            if (input == null) throw new ArgumentNullException("input");

            try
            {
                m_reader = new JsonTextReader(input);
                return Read(m_contract.Root);
            }
            catch (SyntaxException ex)
            {
                // специально всякие мелкие ошибочки превращаем в сериализационные исключения, дабы не раскрывать внутреннего устройства
                throw new SerializationException(Loc.GetString("Exception_DeserializationException", ex.Message), ex);
            }
            finally
            {
                m_reader = null;
                m_hierarchy.Clear();
            }
        }


        /// <summary>
        /// Writes the graph from the contract root. A SyntaxException becomes a
        /// SerializationException, and the writer field and hierarchy are reset either way.
        /// </summary>
        public override void WriteObject(Stream stream, object graph)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            try
            {
                m_writer = new JsonStreamWriter(stream) { DataTimeFormat = DataTimeFormat, NumberFormat = NumberFormat };
                Write(graph, m_contract.Root);
                // Flushes buffered tokens to the stream before the finally block drops the writer
                // reference.
                m_writer.Flush();
            }
            catch (SyntaxException ex)
            {
                // специально всякие мелкие ошибочки превращаем в сериализационные исключения, дабы не раскрывать внутреннего устройства
                throw new SerializationException(Loc.GetString("Exception_SerializationException", ex.Message), ex);
            }
            finally
            {
                m_writer = null;
                m_hierarchy.Clear();
            }
        }

        /// <summary>
        /// TextWriter overload of the stream writer above, with the same flush, cleanup and
        /// exception handling.
        /// </summary>
        public virtual void WriteObject(TextWriter output, object graph)
        {
            if (output == null) throw new ArgumentNullException("output");
            try
            {
                m_writer = new JsonTextWriter(output) { DataTimeFormat = DataTimeFormat, NumberFormat = NumberFormat };
                Write(graph, m_contract.Root);
                m_writer.Flush();
            }
            catch (SyntaxException ex)
            {
                // специально всякие мелкие ошибочки превращаем в сериализационные исключения, дабы не раскрывать внутреннего устройства
                throw new SerializationException(Loc.GetString("Exception_SerializationException", ex.Message), ex);
            }
            finally
            {
                m_writer = null;
                m_hierarchy.Clear();
            }
        }


        /// <summary>
        /// The order of the checks matters. byte[] is tested before the primitive and enumerable
        /// checks because a byte array is also IEnumerable. Dictionaries are tested before
        /// enumerables because they implement IEnumerable too. Anything left over is written as an
        /// object.
        /// </summary>
        private void Write(object value, ContractTypeInfo valueType)
        {
            if (value == null)
            {
                m_writer.Write(JsonToken.Null, null);
                return;
            }

            var type = valueType.GetNativeType();
            // When the declared type is object or unresolved, the runtime type is used instead.
            // For example, an int held in an object member is written as a number, not as an empty
            // object.
            if (type == null || type == typeof(object))
            {
                // типа object - подменим типом значения
                type = GetKnownType(value.GetType()).GetNativeType();
            }

            // A non-null boxed Nullable<int> is an int, so the Nullable wrapper is unwrapped and
            // the primitive branch can match it.
            if (type.IsGenericType && !type.IsGenericTypeDefinition && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                type = type.GetGenericArguments()[0];
            }

            if (SerializeByteArrayAsBase64 && type == typeof(Byte[]))
            {
                var str = Convert.ToBase64String(value as Byte[]);
                m_writer.Write(JsonToken.StringLiteral, str);
                return;
            }

            // самое простое - примитивы
            if (Array.IndexOf(Primitives, type) != -1 || type.IsEnum)
            {
                WritePrimitive(value, type);
                return;
            }

            if (IsDictionary(type))
            {
                WriteDictionary(value);
                return;
            }

            if (type.IsArray || IsCollection(type) || typeof(IEnumerable).IsAssignableFrom(type))
            {
                WriteArray(value);
                return;
            }

            // ни на что не похоже - запихиваем в объект
            WriteObject(value, type);
        }


        /// <summary>
        /// A custom IJsonSerializable writer sees this value on top of the hierarchy while it runs.
        /// Otherwise the members of the runtime type's contract are written in contract order, each
        /// against its declared member type.
        /// </summary>
        private void WriteObject(object value, Type valueType)
        {
            if (valueType == null) valueType = value.GetType();

            m_hierarchy.Push(value);

            if (!IgnoreCustomSerialization && (value is IJsonSerializable))
            {
                (value as IJsonSerializable).WriteJson(m_writer, Context);
                m_hierarchy.Pop();
                return;
            }

            // the value's own type, so that a derived object keeps its members behind a base-typed member
            ContractTypeInfo contract = GetKnownType(value.GetType());
            m_writer.Write(JsonToken.ObjectBegin, null);
            foreach (MemberInfo member in contract.Members)
            {
                m_writer.Write(JsonToken.Member, member.Name);
                // The declared member type is passed here. If it is object, Write swaps in the
                // runtime type of the member's value.
                Write(member.GetValue(value), GetKnownType(member.MemberType));
            }
            m_writer.Write(JsonToken.ObjectEnd, null);

            m_hierarchy.Pop();
        }

        /// <summary>
        /// Gets the element type from the IEnumerable&lt;T&gt; that the value implements. For a
        /// non-generic enumerable it uses object, so each item is written by its own runtime type.
        /// For example, List&lt;int&gt; items are written as int, while ArrayList items each
        /// resolve their own type.
        /// </summary>
        private void WriteArray(object value)
        {
            var elementType = GetElementType(value.GetType()) ?? typeof(object);

            m_hierarchy.Push(value);

            m_writer.Write(JsonToken.ArrayBegin, null);
            foreach (object item in value as IEnumerable)
                Write(item, GetKnownType(elementType));
            m_writer.Write(JsonToken.ArrayEnd, null);

            m_hierarchy.Pop();
        }

        /// <summary>
        /// String-to-object dictionaries use their keys as written. Non-generic IDictionary keys
        /// and other generic dictionaries, reached through GenericDictionaryWrap, have their keys
        /// converted with NumberFormat. Values are typed by their runtime type, and null values get
        /// a null type info, which Write turns into a JSON null.
        /// </summary>
        private void WriteDictionary(object dictionary)
        {
            m_hierarchy.Push(dictionary);

            m_writer.Write(JsonToken.ObjectBegin, null);
            if (dictionary is IDictionary<String, Object>)
            {
                var typedDictionary = dictionary as IDictionary<String, Object>;
                foreach (var pair in typedDictionary)
                {
                    m_writer.Write(JsonToken.Member, pair.Key);
                    Write(pair.Value, GetKnownType(pair.Value == null ? null : pair.Value.GetType()));
                }
            }
            else if (dictionary is IDictionary)
            {
                var typedDictionary = dictionary as IDictionary;
                foreach (DictionaryEntry pair in typedDictionary)
                {
                    // With the invariant culture, a key of 1.5 becomes the member name "1.5".
                    m_writer.Write(JsonToken.Member, Convert.ToString(pair.Key, NumberFormat));
                    Write(pair.Value, GetKnownType(pair.Value == null ? null : pair.Value.GetType()));
                }
            }
            else
            {
                var typedDictionary = GenericDictionaryWrap.Create(dictionary);
                foreach (DictionaryEntry pair in typedDictionary)
                {
                    m_writer.Write(JsonToken.Member, Convert.ToString(pair.Key, NumberFormat));
                    Write(pair.Value, GetKnownType(pair.Value == null ? null : pair.Value.GetType()));
                }
            }
            m_writer.Write(JsonToken.ObjectEnd, null);

            m_hierarchy.Pop();
        }


        /// <summary>
        /// The checks run in this order: DateTime, then Stream as base64, then numbers, then enums
        /// as numbers when the flag is set, then bool. Everything else, including char, Guid,
        /// TimeSpan, DateTimeOffset, Uri and enum names, is written as a string through
        /// NumberFormat.
        /// </summary>
        private void WritePrimitive(object value, Type valueType)
        {
            if (valueType == typeof(DateTime))
            {
                m_writer.Write(JsonToken.Date, value);
                return;
            }
            if (valueType == typeof(Stream))
            {
                var stream = value as Stream;
                // Length and Position are needed to size the buffer, so a stream that cannot seek
                // is rejected.
                if (!stream.CanSeek)
                {
                    throw new SerializationException(Loc.GetString("Exception_ValueWriteError", Loc.GetString("Exception_OperationOnUnseakableStream")));
                }

                byte[] bytes = null;
                // если это memory stream - берем то что там в буфере
                if (stream is MemoryStream)
                {
                    // MemoryStream.ToArray returns the whole content whatever the Position is.
                    // Other streams are read from the current position to the end.
                    bytes = (stream as MemoryStream).ToArray();
                }
                else
                {
                    stream.Read(bytes = new byte[stream.Length - stream.Position], 0, ((int)(stream.Length - stream.Position)));
                }
                m_writer.Write(JsonToken.StringLiteral, Convert.ToBase64String(bytes));
                return;
            }
            if (Array.IndexOf(Numbers, valueType) != -1)
            {
                m_writer.Write(JsonToken.Number, value);
                return;
            }
            if (SerializeEnumAsSubtype && valueType.IsEnum)
            {
                // For example, an enum member whose value is 3 is written as the number 3.
                m_writer.Write(JsonToken.Number, (value as IConvertible).ToType(typeof(ulong), null));
                return;
            }

            if (valueType == typeof(bool))
            {
                m_writer.Write(JsonToken.Boolean, value);
                return;
            }

            m_writer.Write(JsonToken.StringLiteral, Convert.ToString(value, NumberFormat));
        }


        /// <summary>
        /// Reads the value that starts at the reader's current token and returns it as a CLR
        /// object. The special cases (null, string interchange, base64, auto detection, single-item
        /// arrays, Nullable) are handled before the general dispatch on type.
        /// </summary>
        private object Read(ContractTypeInfo valueType)
        {
            // A null type info is treated as object.
            if (valueType == null)
            {
                valueType = GetKnownType(typeof(object));
            }

            // A JSON null is accepted only where the type info allows null. Otherwise it throws.
            if (m_reader.Token == JsonToken.Null)
            {
                if (!valueType.IsNullable)
                {
                    throw new SerializationException(Loc.GetString("Exception_UnexpectedNull"));
                }
                return null;
            }

            var type = valueType.GetNativeType();
            // For example, reading {"a":1} into a string returns the JSON text of that object.
            // SkipValue with a writer copies every token of the value into the buffer.
            if (StringInterchange && type == typeof(String) && m_reader.Token != JsonToken.StringLiteral)
            {
                var buffer = new System.Text.StringBuilder(100);
                var writer = new JsonStringBuilderWriter(buffer) { DataTimeFormat = DataTimeFormat, NumberFormat = NumberFormat };
                SkipValue(writer);
                writer.Flush();
                return buffer.ToString();
            }

            if (SerializeByteArrayAsBase64 && type == typeof(Byte[]) && m_reader.Token == JsonToken.StringLiteral)
            {
                var bytes = Convert.FromBase64String(m_reader.Value as String);
                return bytes;
            }

            // Object tokens are left out of this switch so they fall through to the dictionary
            // branch below, which handles plain object.
            if (AutoTypeDetection && type == typeof(object) && m_reader.Token != JsonToken.ObjectBegin)
            {
                switch (m_reader.Token)
                {
                    case JsonToken.ArrayBegin: type = typeof(object[]); break;
                    case JsonToken.Boolean: type = typeof(bool); break;
                    case JsonToken.Number: type = typeof(decimal); break;
                    case JsonToken.StringLiteral: type = typeof(string); break;
                    default: throw new SerializationException(Loc.GetString("Exception_UndeterminableValueType", m_reader.Token, m_reader.Value));
                }
            }

            // For example, an int[] target meeting the JSON value 5 yields new int[] { 5 }. Only
            // real arrays qualify, not lists.
            if (ArrayInterchange && IsArray(type) && m_reader.Token != JsonToken.ArrayBegin)
            {
                var valueTypeForSingleItemArray = type.GetElementType();
                var resultSingleItemArray = Array.CreateInstance(valueTypeForSingleItemArray, 1);
                resultSingleItemArray.SetValue(Read(GetKnownType(valueTypeForSingleItemArray)), 0);
                return resultSingleItemArray;
            }

            if (type.IsGenericType && !type.IsGenericTypeDefinition && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                type = type.GetGenericArguments()[0];
                // An empty string read into a Nullable target gives null. For example, "" read
                // into an int? member yields null.
                if (String.Empty == m_reader.Value as String) return null;
            }

            if (Array.IndexOf(Primitives, type) != -1 || type.IsEnum)
            {
                return ReadPrimitive(type);
            }

            // A JSON object read into plain object becomes a Dictionary<string, object>.
            if (IsDictionary(type) || (type == typeof(object)))
            {
                return ReadDictionary(type);
            }

            // This check counts only types that implement IEnumerable<T>, so it comes after the
            // dictionary check, since generic dictionaries are IEnumerable of key-value pairs.
            if (IsCollection(type))
            {
                return ReadArray(type, GetElementType(type));
            }

            return ReadObject(type);
        }


        /// <summary>
        /// String values are parsed by target type: DateTime with the exact DataTimeFormat, Stream
        /// from base64 into a MemoryStream, Uri through its constructor, and everything else
        /// through ConvertToObject. A non-string value is returned unchanged only when the target
        /// type is assignable from it. Otherwise it throws.
        /// </summary>
        private object ReadPrimitive(Type valueType)
        {
            if (m_reader.Value == null) throw new SerializationException(Loc.GetString("Exception_PrimitiveValueExpected", valueType));
            if (m_reader.Value is String)
            {
                if (valueType == typeof(DateTime))
                {
                    return DateTime.ParseExact(m_reader.Value as String, DataTimeFormat, NumberFormat);
                }
                if (valueType == typeof(Stream))
                {
                    return new MemoryStream(Convert.FromBase64String(Convert.ToString(m_reader.Value, NumberFormat)));
                }

                if (valueType == typeof(Uri))
                {
                    return new Uri(Convert.ToString(m_reader.Value, NumberFormat));
                }
                return ConvertToObject(m_reader.Value as String, valueType, NumberFormat);
            }

            if (valueType.IsAssignableFrom(m_reader.Value.GetType()))
            {
                return m_reader.Value;
            }

            throw new SerializationException(Loc.GetString("Exception_CantConvertToType", m_reader.Value, valueType));
        }


        /// <summary>
        /// Member values are collected into a dictionary first, and the instance is created only
        /// after ObjectEnd. This lets the type be promoted midway to a heir that declares a member
        /// the base lacks. The members of the final type are then set from the collected values.
        /// </summary>
        private object ReadObject(Type objectType)
        {
            // a type that reads itself may read any value, not only an object
            if (!IgnoreCustomSerialization && typeof(IJsonSerializable).IsAssignableFrom(objectType))
            {
                var instance = CreateInstance(objectType);
                m_hierarchy.Push(instance);
                (instance as IJsonSerializable).ReadJson(m_reader, Context);
                m_hierarchy.Pop();
                return instance;
            }

            if (m_reader.Token != JsonToken.ObjectBegin) throw new SerializationException(Loc.GetString("Exception_UnexpectedToken", m_reader.Token, JsonToken.ObjectBegin));

            var type = GetKnownType(objectType);
            // Sets the initial capacity to twice the member count, capped at 20.
            var values = new Dictionary<string, object>(Math.Min(20, type.Members.Count * 2));
            m_hierarchy.Push(values);

            // Each pass advances to the next member token. The loop ends at ObjectEnd, or when the
            // reader has no more tokens.
            while (m_reader.ReadNext() && m_reader.Token != JsonToken.ObjectEnd)
            {
                if (m_reader.Token != JsonToken.Member) throw new SerializationException(Loc.GetString("Exception_MemberExpected", m_reader.Token));
                var memberName = m_reader.Value as String;
                if (String.IsNullOrEmpty(memberName)) throw new SerializationException(Loc.GetString("Exception_EmptyMemberName"));

                m_reader.ReadNext();
                MemberInfo member = null;

                // If the current type has no member with this name, the type is promoted to the
                // single heir that declares it, and the search repeats. For example, with a base
                // Shape, a "radius" member declared only on a Circle heir switches the type to
                // Circle before matching.
                while (true)
                {
                    foreach (MemberInfo item in type.Members)
                    {
                        if (item.Name == memberName)
                        {
                            // Two members with the same name in one contract make the name
                            // ambiguous, so this throws.
                            if (member != null) throw new SerializationException(Loc.GetString("Exception_AmbigiusMemberName", objectType, memberName));
                            member = item;
                        }
                    }
                    if (member != null) break;

                    var promoted = PromoteByMember(type, memberName);
                    if (promoted == null) break;
                    type = promoted;
                }
                if (member == null)
                {
                    if (SkipUnknownMember)
                    {
                        // Consumes the whole value of the unknown member without keeping it.
                        SkipValue(null);
                        continue;
                    }
                    throw new SerializationException(Loc.GetString("Exception_MemberNotFound", memberName));
                }
                var value = Read(GetKnownType(member.MemberType));
                // The value is read even for a read-only member, so the reader ends up positioned
                // past it.
                if (member.IsReadOnly)
                {
                    if (!SkipUnaccessibleMembers) throw new SerializationException(Loc.GetString("Exception_MemberIsReadonly", memberName));
                }
                else
                {
                    // Dictionary.Add throws ArgumentException when the JSON repeats a member name.
                    values.Add(member.Name, value);
                }
            }

            m_hierarchy.Pop();
            // Members that were absent from the JSON keep whatever value the newly created
            // instance gives them.
            var result = CreateInstance(type.GetNativeType());
            foreach (MemberInfo member in type.Members)
                if (values.ContainsKey(member.Name))
                    member.SetValue(result, values[member.Name]);
            return result;
        }


        /// <summary>
        /// The key and element types come from the target's IDictionary&lt;,&gt; instantiation,
        /// with string and object as the defaults. Each value is read as the element type. Keys
        /// stay strings here and are converted later in PopulateDictionary.
        /// </summary>
        private object ReadDictionary(Type dictionaryType)
        {
            if (m_reader.Token != JsonToken.ObjectBegin) throw new SerializationException(Loc.GetString("Exception_UnexpectedToken", m_reader.Token, JsonToken.ObjectBegin));

            var keyType = typeof(string);
            var elementType = typeof(Object);

            var genericDictionary = dictionaryType.FindInstantiationOf(typeof(IDictionary<,>));
            if (genericDictionary != null)
            {
                var genericTypes = genericDictionary.GetGenericArguments();
                keyType = genericTypes[0];
                elementType = genericTypes[1];
            }

            var result = new Dictionary<string, object>(10);
            m_hierarchy.Push(result);

            while (m_reader.ReadNext() && m_reader.Token != JsonToken.ObjectEnd)
            {
                if (m_reader.Token != JsonToken.Member) throw new SerializationException(Loc.GetString("Exception_MemberExpected", m_reader.Token));
                string itemName = null;
                object itemValue = null;

                itemName = m_reader.Value as String;

                m_reader.ReadNext();
                itemValue = Read(GetKnownType(elementType));

                // A repeated key in the JSON makes Dictionary.Add throw ArgumentException.
                result.Add(itemName, itemValue);
            }

            m_hierarchy.Pop();
            return PopulateDictionary(dictionaryType, keyType, result);
        }


        /// <summary>
        /// Items are gathered in an ArrayList and then converted to the requested collection type
        /// by PopulateArray.
        /// </summary>
        private object ReadArray(Type arrayType, Type elementType)
        {
            if (m_reader.Token != JsonToken.ArrayBegin) throw new SerializationException(Loc.GetString("Exception_UnexpectedToken", m_reader.Token, JsonToken.ArrayBegin));

            var result = new ArrayList(100);
            m_hierarchy.Push(result);

            while (m_reader.ReadNext() && m_reader.Token != JsonToken.ArrayEnd)
            {
                result.Add(Read(GetKnownType(elementType)));
            }

            m_hierarchy.Pop();
            return PopulateArray(arrayType, elementType, result);
        }


        /// <summary>
        /// Consumes the value at the current token and leaves the reader on its last token, which
        /// is the closing ArrayEnd or ObjectEnd or the scalar itself. When a buffer is given, every
        /// token passed over is copied into it.
        /// </summary>
        private void SkipValue(IJsonWriter buffer)
        {
            if (buffer != null && m_reader.Token != JsonToken.None) buffer.Write(m_reader.Token, m_reader.Value);
            switch (m_reader.Token)
            {
                case JsonToken.None: break;
                case JsonToken.ArrayBegin:
                    {
                        m_reader.ReadNext();
                        while (m_reader.Token != JsonToken.ArrayEnd)
                        {
                            SkipValue(buffer);
                            m_reader.ReadNext();
                        }
                        // Called again on the ArrayEnd token only so that token is written to the
                        // buffer. The switch does nothing else with it.
                        SkipValue(buffer);
                        break;
                    }
                case JsonToken.ArrayEnd: break;
                case JsonToken.ObjectBegin:
                    {
                        m_reader.ReadNext();
                        while (m_reader.Token != JsonToken.ObjectEnd)
                        {
                            // Inside an object, each pass handles the member-name token and then
                            // its value.
                            SkipValue(buffer);
                            m_reader.ReadNext();
                            SkipValue(buffer);
                            m_reader.ReadNext();
                        }
                        SkipValue(buffer);
                        break;
                    }
                case JsonToken.ObjectEnd: break;
                case JsonToken.Member: break;
                case JsonToken.Number: break;
                case JsonToken.StringLiteral: break;
                case JsonToken.Date: break;
                case JsonToken.Null: break;
            }
        }
    }
}
