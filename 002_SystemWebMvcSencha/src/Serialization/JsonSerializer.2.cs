/*
 * Converts object graphs to and from JSON by walking type metadata held in a DataContract. The
 * public ReadObject and WriteObject methods put a reader or writer on the instance, run the
 * recursive Read or Write from the contract root, turn ArgumentException and SyntaxException into
 * SerializationException, and in finally drop the reader or writer and clear the hierarchy stack.
 * Write picks a primitive, dictionary, array or object writer from the resolved native type; Read
 * does the same after applying the interchange, base64 and auto-detection options. m_hierarchy
 * holds the containers being processed, pushed and popped around each nested level, and custom
 * IJsonSerializable types can reach it through the context. Because the reader, writer and stack
 * are instance fields, concurrent calls on one instance would share them.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Reflection;
using ComponentModel = System.ComponentModel;
using System.Diagnostics;
using System.Web.Mvc.Sencha.Serialization.Contracts;

#endregion

namespace System.Web.Mvc.Sencha.Serialization
{
	public partial class JsonSerializer : XmlObjectSerializer, ISupportTextSerialization
	{
		/// <summary>
		/// Types written as a single JSON scalar by WritePrimitive and read by ReadPrimitive;
		/// Stream and Uri are listed so they are treated as scalars rather than as objects or
		/// collections.
		/// </summary>
		private static readonly Type[] Primitives = new Type[]
		{
			typeof(byte), typeof(decimal), typeof(double), typeof(short),
			typeof(int), typeof(long), typeof(sbyte), typeof(float),
			typeof(ushort), typeof(uint), typeof(bool), typeof(char),
			typeof(DateTime), typeof(DateTimeOffset), typeof(Guid), typeof(string),
			typeof(TimeSpan), typeof(ulong), typeof(Stream), typeof(Uri)
		};

		/// <summary>
		/// Types written with a Number token; the other primitives (char, Guid, TimeSpan,
		/// DateTimeOffset, Uri, string) end up as string literals, with DateTime and bool handled
		/// separately.
		/// </summary>
		private static readonly Type[] Numbers = new Type[]
		{
			typeof(byte), typeof(sbyte), typeof(sbyte), typeof(decimal),
			typeof(float), typeof(double), typeof(short), typeof(int),
			typeof(long), typeof(ushort), typeof(uint), typeof(ulong)
		};

		/// <summary>
		/// Signature used by PopulateArray to find an Add(object) method, which is tried before
		/// Add(elementType).
		/// </summary>
		private static readonly Type[] AddSig = new Type[]
		{
			typeof(object)
		};

		private DataContract m_contract;
		/// <summary>
		/// Set only while a public read or write call is running and null otherwise; the context
		/// methods check this to reject calls made outside a serialization.
		/// </summary>
		private IJsonWriter m_writer;
		private IJsonReader m_reader;
		/// <summary>
		/// Holds the containers currently being written or read, innermost on top; each nested
		/// writer or reader pushes before descending and pops after.
		/// </summary>
		private Stack<object> m_hierarchy;

		/// <summary>
		/// Returns this typed as the interface, so IJsonSerializable code gets the explicit context
		/// methods, which reuse the current reader or writer.
		/// </summary>
		private ISerializationContext Context
		{
			get { return this; }
		}

		/// <summary>
		/// When true, IJsonSerializable types are written and read member by member instead of
		/// through their own WriteJson and ReadJson.
		/// </summary>
		public bool IgnoreCustomSerialization { get; set; }

		/// <summary>
		/// When true, a target of type object takes its type from the incoming token, e.g. a Number
		/// becomes decimal.
		/// </summary>
		public bool AutoTypeDetection { get; set; }

		/// <summary>
		/// When true, a scalar read into an array type becomes a one-element array.
		/// </summary>
		public bool ArrayInterchange { get; set; }

		/// <summary>
		/// When true, a non-string JSON value read into a string target is returned as its JSON
		/// text.
		/// </summary>
		public bool StringInterchange { get; set; }

		public bool SkipUnknownMember { get; set; }

		/// <summary>
		/// When true, JSON values for read-only members are read and discarded instead of raising
		/// an error.
		/// </summary>
		public bool SkipUnaccessibleMembers { get; set; }

		/// <summary>
		/// When true, enums are written as numbers through a UInt64 conversion instead of as names.
		/// </summary>
		public bool SerializeEnumAsSubtype { get; set; }

		public bool SerializeByteArrayAsBase64 { get; set; }

		/// <summary>
		/// When true, types missing from the contract are added to it on first use instead of
		/// raising an error.
		/// </summary>
		public bool SerializeAnyType { get; set; }

		/// <summary>
		/// Used by ReadPrimitive with DateTime.ParseExact and copied onto every writer created for
		/// a call.
		/// </summary>
		public string DataTimeFormat { get; set; }

		public IFormatProvider NumberFormat { get; set; }

		#region Constructors

		/// <summary>
		/// Uses the default interpreter and the reflection-based descriptor to build the contract.
		/// </summary>
		public JsonSerializer(Type serializableType)
			: this(serializableType, new DataContractInterpreter(), new ReflectionMetadataDescriptor()) { }

		public JsonSerializer(Type serializableType, Type[] knownTypes)
			: this(serializableType, new DataContractInterpreter(), new ReflectionMetadataDescriptor())
		{
			// A null knownTypes array is allowed; each listed type is registered after the
			// contract exists.
			if (knownTypes != null)
				foreach (Type knownType in knownTypes)
					AddKnownType(knownType);
		}

		public JsonSerializer(Type serializableType, MetadataInterpreter interpreter, MetadataDescriptor descriptor)
			: this(new DataContract(serializableType, interpreter, descriptor)) { }

		public JsonSerializer(DataContract contract)
		{
			if (contract == null)
				throw new ArgumentNullException("contract");

			// Defaults are set before the default profile is applied, so a profile can override
			// them.
			NumberFormat = CultureInfo.InvariantCulture;
			DataTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";

			if (SerializerProfiles.Default != null)
				SerializerProfiles.Default.ApplyTo(this);

			m_contract = contract;
			m_hierarchy = new Stack<object>(10);
		}

		#endregion

		#region Native Reading

		/// <summary>
		/// Any exception other than ArgumentException and SyntaxException reaches the caller
		/// unwrapped.
		/// </summary>
		public override object ReadObject(Stream stream)
		{
			if (stream == null) throw new ArgumentNullException("stream");

			try
			{
				m_reader = new JsonStreamReader(stream);
				return Read(m_contract.Root);
			}
			catch (ArgumentException e)
			{
				throw new SerializationException(Loc.GetString("Exception_DeserializationException", e.Message), e);
			}
			catch (SyntaxException e)
			{
				throw new SerializationException(Loc.GetString("Exception_DeserializationException", e.Message), e);
			}
			finally
			{
				// Cleared even after a failure, so context calls after return throw
				// NotSupportedException and entries left pushed by an aborted read do not leak
				// into the next call.
				m_reader = null;
				m_hierarchy.Clear();
			}
		}

		public virtual object ReadObject(TextReader input)
		{
			if (input == null) throw new ArgumentNullException("input");

			try
			{
				m_reader = new JsonTextReader(input);
				return Read(m_contract.Root);
			}
			catch (ArgumentException e)
			{
				throw new SerializationException(Loc.GetString("Exception_DeserializationException", e.Message), e);
			}
			catch (SyntaxException e)
			{
				throw new SerializationException(Loc.GetString("Exception_DeserializationException", e.Message), e);
			}
			finally
			{
				m_reader = null;
				m_hierarchy.Clear();
			}
		}

		#endregion

		#region Native Writing

		/// <summary>
		/// The writer copies the current format settings at call time, so changes made between
		/// calls apply to the next call.
		/// </summary>
		public override void WriteObject(Stream stream, object graph)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");

			try
			{
				m_writer = new JsonStreamWriter(stream)
				{
					DataTimeFormat = DataTimeFormat,
					NumberFormat = NumberFormat
				};

				Write(graph, m_contract.Root);
				// Flush runs only when Write completes; after an exception the stream may hold
				// partial output.
				m_writer.Flush();
			}
			catch (ArgumentException e)
			{
				throw new SerializationException(Loc.GetString("Exception_SerializationException", e.Message), e);
			}
			catch (SyntaxException e)
			{
				throw new SerializationException(Loc.GetString("Exception_SerializationException", e.Message), e);
			}
			finally
			{
				m_writer = null;
				m_hierarchy.Clear();
			}
		}

		public virtual void WriteObject(TextWriter output, object graph)
		{
			if (output == null) throw new ArgumentNullException("output");

			try
			{
				m_writer = new JsonTextWriter(output)
				{
					DataTimeFormat = DataTimeFormat,
					NumberFormat = NumberFormat
				};

				Write(graph, m_contract.Root);
				m_writer.Flush();
			}
			catch (ArgumentException e)
			{
				throw new SerializationException(Loc.GetString("Exception_SerializationException", e.Message), e);
			}
			catch (SyntaxException e)
			{
				throw new SerializationException(Loc.GetString("Exception_SerializationException", e.Message), e);
			}
			finally
			{
				m_writer = null;
				m_hierarchy.Clear();
			}
		}

		#endregion

		#region Write Value

		private void Write(object value, TypeInfo valueType)
		{
			Debug.Assert(!(m_writer == null), "internal writter is not set");

			// Null is written as JSON null whatever the declared type, so valueType may be null
			// here.
			if (value == null)
			{
				m_writer.Write(JsonToken.Null, null);
				return;
			}

			Debug.Assert(valueType != null, "value type is not set");

			Type nativeType = valueType.GetNativeType();
			// When the declared type is object or has no native type, the runtime type decides;
			// e.g. an object member holding 5 resolves to int and is written as a number.
			if (nativeType == null || nativeType == typeof(object))
			{
				// lossy type mapping
				nativeType = GetKnownType(value.GetType()).GetNativeType();
			}

			// This check only asserts in debug builds; in other builds a mismatched value
			// continues through the dispatch below.
			if( ! nativeType.IsAssignableFrom(value.GetType()))
				Debug.Assert(false, "invalid value type");

            //// nullable
            if (nativeType.IsGenericType && !nativeType.IsGenericTypeDefinition && nativeType.GetGenericTypeDefinition() == typeof(Nullable<>))
                nativeType = nativeType.GetGenericArguments()[0];
			
			// Nullable<T> has been unwrapped to T by now. byte[] is tested before the collection
			// branch, which would otherwise write it as an array of numbers, and dictionaries are
			// tested before the IEnumerable test because they also implement it.
			if (SerializeByteArrayAsBase64 && nativeType == typeof(byte[]))
			{
				string tmp = Convert.ToBase64String(value as byte[]);
				m_writer.Write(JsonToken.StringLiteral, tmp);
			}
			else if (Array.IndexOf(Primitives, nativeType) != -1 || nativeType.IsEnum)
				WritePrimitive(value, nativeType);
			else if (IsDictionary(nativeType))
				WriteDictionary(value);
			else if (nativeType.IsArray || IsCollection(nativeType) || typeof(IEnumerable).IsAssignableFrom(nativeType))
				WriteArray(value);
			else
				WriteObject(value, nativeType);
		}

		/// <summary>
		/// The value stays pushed on the hierarchy while its members or its custom WriteJson run,
		/// so nested code can see its parent chain.
		/// </summary>
		private void WriteObject(object value, Type valueType)
		{
			if (valueType == null)
				valueType = value.GetType();

			m_hierarchy.Push(value);

			if (!IgnoreCustomSerialization && value is IJsonSerializable)
			{
				(value as IJsonSerializable).WriteJson(m_writer, Context);
			}
			else
			{
				// Members come from the TypeInfo of valueType, which Write passes as the declared
				// type unless that was object; each is written as a Member token followed by its
				// value, typed by the member's declared type.
				TypeInfo contract = GetKnownType(valueType);

				m_writer.Write(JsonToken.ObjectBegin, null);

				foreach (MemberInfo member in contract.Members)
				{
					m_writer.Write(JsonToken.Member, member.Name);
					Write(member.GetValue(value), GetKnownType(member.MemberType));
				}

				m_writer.Write(JsonToken.ObjectEnd, null);
			}

			m_hierarchy.Pop();
		}

		private void WriteArray(object value)
		{
			// For a non-generic IEnumerable the element type is object, so Write resolves each
			// item from its runtime type.
			Type elementType = GetElementType(value.GetType()) ?? typeof(object);

			m_hierarchy.Push(value);

			m_writer.Write(JsonToken.ArrayBegin, null);
			foreach (object item in value as IEnumerable)
				Write(item, GetKnownType(elementType));
			m_writer.Write(JsonToken.ArrayEnd, null);

			m_hierarchy.Pop();
		}

		/// <summary>
		/// Keys become member names; values are typed by their runtime type, and a null value gets
		/// a null TypeInfo that Write never uses because it writes null first.
		/// </summary>
		private void WriteDictionary(object dictionary)
		{
			m_hierarchy.Push(dictionary);
			m_writer.Write(JsonToken.ObjectBegin, null);

			// IDictionary<string, object> is tested first so its string keys are written without
			// conversion.
			if (dictionary is IDictionary<string, object>)
			{
				IDictionary<string, object> typed = dictionary as IDictionary<string, object>;
				foreach (KeyValuePair<string, object> item in typed)
				{
					m_writer.Write(JsonToken.Member, item.Key);
					Write(item.Value, GetKnownType(item.Value != null ? item.Value.GetType() : null));
				}
			}
			else if (dictionary is IDictionary)
			{
				IDictionary untyped = dictionary as IDictionary;
				foreach (DictionaryEntry item in untyped)
				{
					// Non-string keys are turned into member names with NumberFormat, e.g. int key
					// 42 becomes "42".
					m_writer.Write(JsonToken.Member, Convert.ToString(item.Key, NumberFormat));
					Write(item.Value, GetKnownType(item.Value != null ? item.Value.GetType() : null));
				}
			}
			else
			{
				// Reached for generic dictionaries that do not implement the non-generic
				// IDictionary; the wrapper enumerates them as DictionaryEntry items.
				GenericDictionaryWrap wrap = GenericDictionaryWrap.Create(dictionary);
				foreach (DictionaryEntry item in wrap)
				{
					m_writer.Write(JsonToken.Member, Convert.ToString(item.Key, NumberFormat));
					Write(item.Value, GetKnownType(item.Value != null ? item.Value.GetType() : null));
				}
			}

			m_writer.Write(JsonToken.ObjectEnd, null);

			m_hierarchy.Pop();
		}

		private void WritePrimitive(object value, Type valueType)
		{
			Debug.Assert(valueType != null, "value type is not set");

			// DateTime is tested first and written as a Date token; other types follow in order:
			// Stream, numbers, enums when SerializeEnumAsSubtype is set, bool, then string.
			if (valueType == typeof(DateTime))
			{
				m_writer.Write(JsonToken.Date, value);
			}
			else if (valueType == typeof(Stream)) // pack into base64
			{
				Stream stream = value as Stream;

				if (!stream.CanSeek)
					throw new SerializationException(Loc.GetString("Exception_StreamSerializationError",
						Loc.GetString("Exception_OperationOnUnseakableStream")));

				if (!stream.CanRead)
					throw new SerializationException(Loc.GetString("Exception_StreamSerializationError",
						Loc.GetString("Exception_OperationOnUnreadableStream")));

				byte[] bytes = null;
				// MemoryStream.ToArray returns the whole buffer whatever the Position, while other
				// streams are read from the current position to the end.
				if (stream is MemoryStream)
					bytes = (stream as MemoryStream).ToArray();
				else
					stream.Read(bytes = new byte[stream.Length - stream.Position], 0, (int)(stream.Length - stream.Position));

				m_writer.Write(JsonToken.StringLiteral, Convert.ToBase64String(bytes));
			}
			else if (Array.IndexOf(Numbers, valueType) != -1) // numbers
			{
				m_writer.Write(JsonToken.Number, value);
			}
			else if (SerializeEnumAsSubtype && valueType.IsEnum) // enum as number
			{
				// Enum values go through IConvertible to UInt64, e.g. a member with value 3 is
				// written as 3.
				m_writer.Write(JsonToken.Number, (value as IConvertible).ToType(typeof(UInt64), null));
			}
			else if (valueType == typeof(bool)) // as is boolean
			{
				m_writer.Write(JsonToken.Boolean, value);
			}
			else // as string
			{
				// Covers char, Guid, TimeSpan, DateTimeOffset, Uri, string and enums without
				// SerializeEnumAsSubtype, which come out as their names.
				m_writer.Write(JsonToken.StringLiteral, Convert.ToString(value, NumberFormat));
			}
		}

		#endregion

		#region Read Value

		/// <summary>
		/// Expects the reader to sit on the first token of the value; a null TypeInfo falls back to
		/// the one for object.
		/// </summary>
		private object Read(TypeInfo valueType)
		{
			Debug.Assert(m_reader != null, "reader is not set");

			if (valueType == null)
				valueType = GetKnownType(typeof(object));

            
            if (m_reader.Token == JsonToken.Null)
			{
				// A JSON null is accepted only when the TypeInfo reports the type as nullable.
				if (!valueType.IsNullable)
					throw new SerializationException(Loc.GetString("Exception_UnexpectedNullDuringDeserializing", valueType));

				return null;
			}

			Type nativeType = valueType.GetNativeType();

            
			// E.g. target string and input {"a":1}: SkipValue copies each token into a writer over
			// the buffer, so the string holds that JSON text.
			if (StringInterchange && nativeType == typeof(string) && m_reader.Token != JsonToken.StringLiteral)

			{
				StringBuilder buffer = new StringBuilder(100);
				JsonStringBuilderWriter writer = new JsonStringBuilderWriter(buffer)
				{
					DataTimeFormat = DataTimeFormat,
					NumberFormat = NumberFormat
				};

				SkipValue(writer);
				writer.Flush();

				return buffer.ToString();
			}

			if (SerializeByteArrayAsBase64 && nativeType == typeof(byte[]) && m_reader.Token == JsonToken.StringLiteral)
			{
				byte[] bytes = Convert.FromBase64String(m_reader.Value as string);
				return bytes;
			}

			// Only scalars and arrays are detected here; a JSON object stays as object and goes to
			// ReadDictionary below, Null was handled above, and any other token throws.
			if (AutoTypeDetection && nativeType == typeof(object) && m_reader.Token != JsonToken.ObjectBegin)
			{
				switch (m_reader.Token)
				{
					case JsonToken.ArrayBegin:
						nativeType = typeof(object[]);
						break;
					case JsonToken.Boolean:
						nativeType = typeof(bool);
						break;
					case JsonToken.Number:
						nativeType = typeof(decimal);
						break;
					case JsonToken.StringLiteral:
						nativeType = typeof(string);
						break;

					default:
						throw new SerializationException(Loc.GetString("Exception_UndefinedValueType", m_reader.Token, m_reader.Value));
				}
			}

			// E.g. int[] target with input 5 yields new int[] { 5 }; only true arrays qualify, not
			// List<T>.
			if (ArrayInterchange && IsArray(nativeType) && m_reader.Token != JsonToken.ArrayBegin)
			{
				Type elementType = nativeType.GetElementType();

				Array records = Array.CreateInstance(elementType, 1);
				records.SetValue(Read(GetKnownType(elementType)), 0);

				return records;
			}

			// nullable
			if (nativeType.IsGenericType && !nativeType.IsGenericTypeDefinition && nativeType.GetGenericTypeDefinition() == typeof(Nullable<>))
				
			{
				nativeType = nativeType.GetGenericArguments()[0];
				// An empty string literal read into Nullable<T> yields null; any other value is
				// read as T.
				if (string.Empty == m_reader.Value as string)
					return null;
			}

			// Object targets reach ReadDictionary because no other branch builds a type for them.
			if (Array.IndexOf(Primitives, nativeType) != -1 || nativeType.IsEnum)
				
				return ReadPrimitive(nativeType);
			else if (IsDictionary(nativeType) || nativeType == typeof(object))
				return ReadDictionary(nativeType);
			else if (IsCollection(nativeType))
				return ReadArray(nativeType, GetElementType(nativeType));
			else
				return ReadObject(nativeType);
		}

		private object ReadPrimitive(Type valueType)
		{
			Debug.Assert(valueType != null, "value type is not set");
            // A Null token never gets here because Read returns earlier, so a null value means a
            // non-scalar token such as ObjectBegin.
            if (m_reader.Value == null)
                throw new SerializationException(Loc.GetString("Exception_PrimitiveValueExpected", valueType));

			// String values are parsed: DateTime exactly with DataTimeFormat, Stream from base64
			// into a new MemoryStream, Uri through its constructor, anything else through
			// ConvertToObject.
			if (m_reader.Value is string)
			{
				if (valueType == typeof(DateTime))
					return DateTime.ParseExact(m_reader.Value as string, DataTimeFormat, NumberFormat); 
				else if (valueType == typeof(Stream))
					return new MemoryStream(Convert.FromBase64String(Convert.ToString(m_reader.Value, NumberFormat)));
				else if (valueType == typeof(Uri))
					return new Uri(Convert.ToString(m_reader.Value, NumberFormat));
				else
                    return ConvertToObject(m_reader.Value as string, valueType, NumberFormat);
			}
			else if (valueType.IsAssignableFrom(m_reader.Value.GetType()))
			{
				// A non-string value is returned as is only when assignable to the target; this
				// method does no numeric widening or narrowing.
				return m_reader.Value;
			}
			else
			{
				throw new SerializationException(Loc.GetString("Exception_CantConvertToType", m_reader.Value, valueType));
			}
		}

		private object ReadObject(Type objectType)
		{
			if (m_reader.Token != JsonToken.ObjectBegin)
				throw new SyntaxException(Loc.GetString("Exception_UnexpectedToken", m_reader.Token, JsonToken.ObjectBegin));

			// The custom path creates the instance with no arguments first and lets ReadJson
			// consume the object's tokens while that instance is on the hierarchy.
			if (!IgnoreCustomSerialization && typeof(IJsonSerializable).IsAssignableFrom(objectType))
			{
				object customItem = CreateInstance(objectType);

				m_hierarchy.Push(customItem);
				(customItem as IJsonSerializable).ReadJson(m_reader, Context);
				m_hierarchy.Pop();

				return customItem;
			}
			else
			{
				TypeInfo typeContract = GetKnownType(objectType);
				// Member values are collected before the instance exists because the target type
				// may change to an heir mid-read; capacity is twice the member count, capped at
				// 20.
				Dictionary<string, object> buffer = new Dictionary<string, object>(Math.Min(20, typeContract.Members.Count * 2));

				m_hierarchy.Push(buffer);
				// The loop ends on ObjectEnd or when the reader has no more tokens.
				while (m_reader.ReadNext() && m_reader.Token != JsonToken.ObjectEnd)
				{
					if (m_reader.Token != JsonToken.Member)
						throw new SyntaxException(Loc.GetString("Exception_UnexpectedToken", m_reader.Token, JsonToken.Member));

					string memberName = m_reader.Value as string;

					if (string.IsNullOrEmpty(memberName))
						throw new SyntaxException(Loc.GetString("Exception_EmptyMemberName"));

					// Moves onto the value token, which Read expects as its starting position.
					m_reader.ReadNext();

					MemberInfo memberFound = null;
					// Searches the current contract; when nothing matches, PromoteByMember
					// switches to the one heir that declares the name and searches again. E.g. a
					// declared Shape and a member "radius" found only on heir Circle make
					// typeContract Circle, and the result is created as Circle.
					while (true)
					{
						foreach (MemberInfo item in typeContract.Members)
						{
							if (item.Name == memberName)
							{
								if (memberFound != null)
									throw new SerializationException(Loc.GetString("Exception_AmbigiusMemberName", memberName, objectType));

								memberFound = item;
							}
						}

						if (memberFound != null)
							break;

						TypeInfo newTypeContract = PromoteByMember(typeContract, memberName);
						if (newTypeContract == null)
							break;

						typeContract = newTypeContract;
					}

					if (memberFound == null)
					{
						// SkipValue with no buffer consumes the unknown member's value so the loop
						// resumes at the next member.
						if (SkipUnknownMember)
							SkipValue(null);
						else
							throw new SerializationException(Loc.GetString("Exception_MemberNotFound", memberName));

						continue;
					}

					// The value is read even for read-only members so the reader moves past it.
					object memberValue = Read(GetKnownType(memberFound.MemberType));

					if (memberFound.IsReadOnly)
					{
						if (SkipUnaccessibleMembers)
							continue;

						throw new SerializationException(Loc.GetString("Exception_MemberIsReadonly", memberName));
					}

					// A repeated JSON member name makes Add throw ArgumentException, which the
					// public methods wrap as SerializationException.
					buffer.Add(memberFound.Name, memberValue);
				}
				m_hierarchy.Pop();

				// Built from the final, possibly promoted contract; members missing from the JSON
				// keep their constructor values.
				object result = CreateInstance(typeContract.GetNativeType());
				foreach (MemberInfo memberInfo in typeContract.Members)
				{
					if (buffer.ContainsKey(memberInfo.Name))
						memberInfo.SetValue(result, buffer[memberInfo.Name]);
				}

				return result;
			}
		}

		/// <summary>
		/// Key and value types come from an IDictionary&lt;K, V&gt; the type implements, else
		/// string and object; keys stay strings until PopulateDictionary converts them.
		/// </summary>
		private object ReadDictionary(Type dictionaryType)
		{
			if (m_reader.Token != JsonToken.ObjectBegin)
				throw new SyntaxException(Loc.GetString("Exception_UnexpectedToken", m_reader.Token, JsonToken.ObjectBegin));

			Type keyType = typeof(string);
			Type baseElementType = typeof(object);
			Type idict = dictionaryType.FindInstantiationOf(typeof(IDictionary<,>));
			if (idict != null)
			{
				Type[] types = idict.GetGenericArguments();
				keyType = types[0];
				baseElementType = types[1];
			}

			Dictionary<string, object> buffer = new Dictionary<string, object>(10);

			m_hierarchy.Push(buffer);
			while (m_reader.ReadNext() && m_reader.Token != JsonToken.ObjectEnd)
			{
				if (m_reader.Token != JsonToken.Member)
					throw new SyntaxException(Loc.GetString("Exception_UnexpectedToken", m_reader.Token, JsonToken.Member));

				string memberName = null;
				object memberValue = null;

				memberName = m_reader.Value as string;
				m_reader.ReadNext();

				memberValue = Read(GetKnownType(baseElementType));
				// Duplicate keys in the JSON make Add throw ArgumentException.
				buffer.Add(memberName, memberValue);
			}
			m_hierarchy.Pop();

			return PopulateDictionary(dictionaryType, keyType, buffer);
		}

		private object ReadArray(Type arrayType, Type elementType)
		{
			if (m_reader.Token != JsonToken.ArrayBegin)
				throw new SyntaxException(Loc.GetString("Exception_UnexpectedToken", m_reader.Token, JsonToken.ArrayBegin));

			// Items are collected first because the target collection is chosen only after all are
			// read.
			ArrayList result = new ArrayList(100);

			m_hierarchy.Push(result);
			while (m_reader.ReadNext() && m_reader.Token != JsonToken.ArrayEnd)
				result.Add(Read(GetKnownType(elementType)));
			m_hierarchy.Pop();

			return PopulateArray(arrayType, elementType, result);
		}

		#endregion

		#region Misc

		/// <summary>
		/// Consumes the value at the current token and leaves the reader on its last token; when a
		/// buffer is given, every token except None is echoed to it in order.
		/// </summary>
		private void SkipValue(IJsonWriter buffer)
		{
			if (buffer != null && m_reader.Token != JsonToken.None)
				buffer.Write(m_reader.Token, m_reader.Value);

			switch (m_reader.Token)
			{
				case JsonToken.None:
				case JsonToken.ArrayEnd:
				case JsonToken.ObjectEnd:
				case JsonToken.Member:
				case JsonToken.Number:
				case JsonToken.StringLiteral:
				case JsonToken.Date:
				case JsonToken.Null:
					break;

				case JsonToken.ArrayBegin:
					m_reader.ReadNext();
					while (m_reader.Token != JsonToken.ArrayEnd)
					{
						SkipValue(buffer);
						m_reader.ReadNext();
					}
					SkipValue(buffer);
					break;

				// Each pass consumes a member name token and then its value, until the closing
				// ObjectEnd, which is echoed last.
				case JsonToken.ObjectBegin:
					m_reader.ReadNext();
					while (m_reader.Token != JsonToken.ObjectEnd)
					{
						SkipValue(buffer);
						m_reader.ReadNext();
						SkipValue(buffer);
						m_reader.ReadNext();
					}
					SkipValue(buffer);
					break;
			}
		}

		/// <summary>
		/// Null maps to null, by-ref and pointer types map to their element type, and unknown types
		/// are added only when SerializeAnyType is set.
		/// </summary>
		private TypeInfo GetKnownType(Type type)
		{
			if (type == null)
				return null;

			if (type.IsByRef || type.IsPointer)
				type = type.GetElementType();

			if (IsDynamic(type))
				return AddKnownType(type);

			TypeInfo typeInfo = null;
			if (!m_contract.TryGetKnownType(type, out typeInfo))
				if (SerializeAnyType)
					return AddKnownType(type);
				else
					throw new SerializationException(Loc.GetString("Exception_SerializerUnknownType", type));

			return typeInfo;
		}

		private TypeInfo AddKnownType(Type type)
		{
			if (type == null)
				return null;

			if (type.IsByRef || type.IsPointer)
				type = type.GetElementType();

			return m_contract.AddKnownType(type);
		}

		/// <summary>
		/// Picks the single heir whose members contain the name; two or more throw
		/// AmbiguousMatchException, which the public methods do not wrap.
		/// </summary>
		private TypeInfo PromoteByMember(TypeInfo typeContract, string memberName)
		{
			List<TypeInfo> found = new List<TypeInfo>();

			foreach (TypeInfo heir in typeContract.Heirs)
				if (heir.Members.Contains(memberName, false))
					found.Add(heir);

			if (found.Count > 1)
				throw new AmbiguousMatchException(Loc.GetString("Exception_SerializerAmbiguousTypeMatch", typeContract.Name,
					string.Join(", ", found.ConvertAll<string>(t => t.Name).ToArray()), memberName));

			return found.Count == 1 ? found[0] : null;
		}

		private static bool IsDynamic(Type type)
		{
			return false;
		}

		private static bool IsDynamic(object instance)
		{
			return false;
		}

		private static bool IsArray(Type type)
		{
			return type.IsArray;
		}

		private static bool IsCollection(Type type)
		{
			Type elementType = null;
			return IsEnumerable(type, out elementType);
		}

		/// <summary>
		/// Accepts a type that is IEnumerable&lt;T&gt; itself or implements it, taking the first
		/// match from GetInterfaces; string qualifies as IEnumerable&lt;char&gt;, but Primitives
		/// catches it earlier in Read and Write.
		/// </summary>
		private static bool IsEnumerable(Type type, out Type elementType)
		{
			elementType = null;

			// if is IEnumerable<T>
			if (type.IsGenericType && !type.IsGenericTypeDefinition &&
				type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
			{
				elementType = type.GetGenericArguments()[0];
				return true;
			}

			// if is T : IEnumerable<TElement>
			Type[] interfaces = type.GetInterfaces();
			foreach (Type item in interfaces)
			{
				if (item.IsGenericType && !item.IsGenericTypeDefinition &&
					item.GetGenericTypeDefinition() == typeof(IEnumerable<>))
				{
					elementType = item.GetGenericArguments()[0];
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Either the non-generic IDictionary or any IDictionary&lt;,&gt; instantiation counts.
		/// </summary>
		private static bool IsDictionary(Type dictionaryType)
		{
			// T : IDictionary or T : IDictionary<,>
			return typeof(IDictionary).IsAssignableFrom(dictionaryType) ||
				dictionaryType.IsInstantiationOf(typeof(IDictionary<,>));
		}

		private static Type GetElementType(Type type)
		{
			Type result = null;
			IsEnumerable(type, out result);
			return result;
		}

		/// <summary>
		/// Tries string, enum (name matched case-insensitively, or a numeric string), IConvertible,
		/// TypeConverter, Parse(string, IFormatProvider), Parse(string) and a string constructor in
		/// that order, and throws FormatException when none apply; a null formatter means the
		/// invariant culture.
		/// </summary>
		public static object ConvertToObject(string valueToConvert, Type valueType, IFormatProvider formatter)
		{
			if (valueType == null) throw new ArgumentNullException("valueType");
			if (formatter == null) formatter = CultureInfo.InvariantCulture;

			// null handling
			if (valueType.IsByRef && valueToConvert == null) return null;
			if (valueToConvert == null) throw new ArgumentNullException("valueToConvert");

			// string
			if (valueType == typeof(string))
				return valueToConvert;

			// enum
			if (valueType.IsEnum)
				return Enum.Parse(valueType, valueToConvert, true);

			// convertable
			if (Array.IndexOf(valueType.GetInterfaces(), typeof(IConvertible)) != -1)
				return ((IConvertible)valueToConvert).ToType(valueType, formatter);

			// type converter
			ComponentModel.TypeConverter converter = ComponentModel.TypeDescriptor.GetConverter(valueType);
			// Reached for non-IConvertible types such as Guid and TimeSpan; ConvertFrom(object)
			// uses the current culture, not formatter.
			if (converter.CanConvertFrom(typeof(string)))
				return converter.ConvertFrom(valueToConvert);

			// parse static methods
			MethodInfo parse = valueType.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy,
				null, CallingConventions.Any, new Type[] { typeof(string), typeof(IFormatProvider) }, null);
			// The provider overload is preferred so NumberFormat applies to custom Parse methods.
			if (parse != null)
				return parse.Invoke(null, new object[] { valueToConvert, formatter });

			parse = valueType.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy,
				null, CallingConventions.Any, new Type[] { typeof(string) }, null);
			if (parse != null)
				return parse.Invoke(null, new object[] { valueToConvert });

			// constructor with string
			ConstructorInfo strCtr = valueType.GetConstructor(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy,
				null, new Type[] { typeof(string) }, null);

			if (strCtr != null)
				return strCtr.Invoke(new object[] { valueToConvert });

			// can't convert
			throw new FormatException(Loc.GetString("Exception_CantConvertToType", valueToConvert, valueType));

		}

		/// <summary>
		/// MissingMethodException derives from MemberAccessException, so a type lacking a matching
		/// constructor is also reported as a SerializationException.
		/// </summary>
		private object CreateInstance(Type objectType, params object[] args)
		{
			Exception exception = null;

			try { return Activator.CreateInstance(objectType, args); }
			catch (TargetInvocationException e) { exception = e; }
			catch (MethodAccessException e) { exception = e; }
			catch (MemberAccessException e) { exception = e; }

			throw new SerializationException(Loc.GetString("Exception_TypeInstanceCreationFailed", objectType), exception);
		}

		private object PopulateDictionary(Type dictionaryType, Type keyType, Dictionary<string, object> source)
		{
			object targetObject = null;
			// IDictionary becomes a Hashtable, IDictionary<,> and Dictionary<,> become
			// Dictionary<,> behind a wrapper, and other types are created directly and wrapped
			// when they are generic dictionaries.
			if (dictionaryType == typeof(IDictionary))
			{
				targetObject = new Hashtable();
			}
			else if (dictionaryType.IsGenericType &&
				(dictionaryType.GetGenericTypeDefinition() == typeof(IDictionary<,>) ||
				dictionaryType.GetGenericTypeDefinition() == typeof(Dictionary<,>)))
			{
				// normalize to create instance
				dictionaryType = typeof(Dictionary<,>).MakeGenericType(dictionaryType.GetGenericArguments());
				targetObject = GenericDictionaryWrap.Create(
					CreateInstance(dictionaryType)
				);
			}
			else
			{
				targetObject = CreateInstance(dictionaryType);
				if (dictionaryType.IsInstantiationOf(typeof(IDictionary<,>)))
					targetObject = GenericDictionaryWrap.Create(targetObject);
			}


			if (targetObject is IDictionary)
			{
				IDictionary dictionary = targetObject as IDictionary;
				foreach (KeyValuePair<string, object> item in source)
				{
					// Keys are converted from their JSON strings with NumberFormat, e.g. "42"
					// becomes int 42 when keyType is int; indexer assignment lets a later equal
					// key overwrite an earlier one.
					object key = Convert.ChangeType(item.Key, keyType, NumberFormat);
					dictionary[key] = item.Value;
				}

				return dictionary;
			}
			else if (targetObject is GenericDictionaryWrap)
			{
				GenericDictionaryWrap dictionary = targetObject as GenericDictionaryWrap;
				foreach (KeyValuePair<string, object> item in source)
				{
					object key = Convert.ChangeType(item.Key, keyType, NumberFormat);
					dictionary[key] = item.Value;
				}

				return dictionary;
			}

			throw new SerializationException(Loc.GetString("Exception_CantPopulateDictionary", dictionaryType));
		}

		/// <summary>
		/// E.g. List&lt;int&gt; is built through its List(IEnumerable&lt;int&gt;) constructor with
		/// an int[], while List(int capacity) is skipped because its parameter is not
		/// collection-shaped.
		/// </summary>
		private object PopulateArray(Type arrayType, Type elementType, ArrayList items)
		{
			Type IEnumerable = typeof(IEnumerable);
			Type IList = typeof(IList);
			Type ICollection = typeof(ICollection);
			Type ienum_t = typeof(IEnumerable<>).MakeGenericType(elementType);
			Type ilist_t = typeof(IList<>).MakeGenericType(elementType);
			Type icoll_t = typeof(ICollection<>).MakeGenericType(elementType);

			// Collection interfaces cannot be instantiated, so they map to T[].
			if (
				arrayType == ienum_t || arrayType == ilist_t || arrayType == icoll_t
				|| arrayType == IEnumerable || arrayType == IList || arrayType == ICollection
				)
				arrayType = elementType.MakeArrayType();

			if (arrayType.IsArray)
				return items.ToArray(elementType);

			ConstructorInfo[] ctrs = arrayType.GetConstructors();
			foreach (ConstructorInfo ctr in ctrs)
			{
				ParameterInfo[] parameters = ctr.GetParameters();
				if (parameters.Length != 1) continue;
				Type ptype = parameters[0].ParameterType;

				if (ptype != IEnumerable && ptype != IList && ptype != ICollection &&
					ptype != ienum_t && ptype != ilist_t && ptype != icoll_t && ptype != arrayType)
					continue;

				return ctr.Invoke(new object[] { items.ToArray(elementType) });
			}

			// With no suitable constructor, a parameterless instance is filled one item at a time.
			object targetObject = CreateInstance(arrayType);

			if (targetObject is ICollection)
			{
				IList targetArray = targetObject as IList;
				for (int i = 0; i < items.Count; i++)
					targetArray.Add(items[i]);

				return targetArray;
			}
			else
			{
				// Add(object) is looked up before Add(elementType).
				MethodInfo targetMethod = arrayType.GetMethod("Add", AddSig);
				object[] parameters = new object[1];

				if (targetMethod == null)
					targetMethod = arrayType.GetMethod("Add", new Type[] { elementType });

				if (targetMethod == null)
					throw new SerializationException(Loc.GetString("Exception_ArrayTypeDoesNotContainsAddMethod", arrayType));

				for (int i = 0; i < items.Count; i++)
				{
					parameters[0] = items[i];
					targetMethod.Invoke(targetObject, parameters);
				}

				return targetObject;
			}
		}

		#endregion
	}
}
