/*
 * Converts values between CLR objects and JSON tokens without a per-type contract. WriteValue
 * picks a writer call from the value's type, and ReadValue picks a target type from the requested
 * type or, for object, from the reader's current token. Primitive and string kinds map directly to
 * single writer and reader calls. Lists are written element by element through recursive
 * WriteValue calls, and dictionaries are written as JSON objects. Reading arrays and objects is
 * handed to a dictionary or array strategy built from the contract's known types, with this
 * instance passed as the context, and any other type raises WrongTypeForAdHocSerialization.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using System.Reflection;
using Lannera.Serialization;
using Lannera.Serialization.Contracts;
using Lannera.Serialization.Exceptions;

namespace Lannera.Serialization
{
    /// <summary>
    /// Implements ISerializationContext so it can be passed as the context argument to the
    /// strategies it creates in ReadValue.
    /// </summary>
    internal class AdHocSerializer
        : ISerializationContext
    {
        public AdHocSerializer() { }

        DataContract m_contract;
        /// <summary>
        /// On first access, stores the object returned by cloning the shared default contract, then
        /// returns that same stored instance on every later access.
        /// </summary>
        public DataContract DataContract
        {
            get
            {
                if (m_contract != null)
                {
                    return m_contract;
                }
                else
                {
                    m_contract = (DataContract)DataContractCache.DefaultContract.Clone();
                    return m_contract;
                }
            }
        }

        Features m_features;
        public Features Features
        {
            get
            {
                return m_features;
            }
            set
            {
                // Only the two flags this serializer checks are kept, so reading Features back can
                // return fewer bits than were assigned.
                m_features = value & (Features.SerializeEnumsAsInteger | Features.SerializeByteArrayAsBase64);
            }
        }

        public IFormatProvider Format
        {
            get { return Json.DefaultFormatProvider; }
        }

        public Encoding Encoding
        {
            get { return Json.DefaultEncoding; }
        }

        string[] m_dateTimeFormats = new string[2];
        public string[] DateTimeFormats
        {
            get { return Json.DateTimeFormats; }
        }

        Stack m_stack = new Stack();
        public Stack Hierarchy
        {
            get { return m_stack; }
        }

        /// <summary>
        /// Returns the contract already created through DataContract if there is one, else the
        /// shared default, so ReadValue does not itself trigger the clone.
        /// </summary>
        DataContract ContractInternal
        {
            get
            {
                return m_contract ?? DataContractCache.DefaultContract;
            }
        }

        /// <summary>
        /// Checks run in a fixed order that decides the output for types matching several of them:
        /// enums and Guids come before the type-code switch, and byte[] comes before the IList
        /// branch.
        /// </summary>
        public void WriteValue(IJsonWriter writer, object value, Type valueType)
        {
            // arg assertions
            if (valueType == null) throw new ArgumentNullException("valueType");
            if (writer == null) throw new ArgumentNullException("writer");

            // replace type with instantiation where possible
            if (valueType == typeof(object) && value != null)
            {
                // An object-typed slot uses the runtime type, so a boxed int declared as object
                // still reaches the Int32 case; a null value keeps object and is written as null
                // below.
                valueType = value.GetType();
            }

            // handle Nullable instantination
            if (valueType.IsInstantiationOf(typeof(Nullable<>)))
            {
                // A boxed Nullable<T> that has a value is the boxed T itself, so unwrapping the
                // type lets the switch and casts below match it.
                valueType = Nullable.GetUnderlyingType(valueType);
            }

            // terminate on null values
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            // serialize enums
            if (valueType.IsEnum && (Features & Features.SerializeEnumsAsInteger) != 0)
            {
                // The "D" format gives the underlying integer as digits, but it is still written
                // as a string literal, e.g. a member with value 2 becomes "2" with quotes.
                writer.WriteStringLiteral(Enum.Format(valueType, value, "D"));
                return;
            }
            // others as string
            if (value is Guid || valueType.IsEnum)
            {
                // Without the integer flag, Convert.ToString gives an enum's member name.
                writer.WriteStringLiteral(Convert.ToString(value));
                return;
            }
            // others as base64
            if ((value is byte[]) && (Features & Features.SerializeByteArrayAsBase64) != 0)
            {
                // Example: new byte[] { 1, 2 } is written as "AQI=". Without this flag a byte[]
                // falls through to the IList branch and becomes the array [1,2].
                writer.WriteStringLiteral(Convert.ToBase64String((byte[])value));
                return;
            }

            // Each cast is an unboxing conversion, so the boxed value must be exactly the type
            // behind the type code; a long passed with valueType int would throw
            // InvalidCastException.
            switch (Type.GetTypeCode(valueType))
            {
                // serialize all the native JSON types
                case TypeCode.Boolean: writer.WriteBoolean((bool)value); return;
                case TypeCode.Byte: writer.WriteNumber((byte)value); return;
                case TypeCode.DateTime: writer.WriteDate((DateTime)value); return;
                case TypeCode.Decimal: writer.WriteNumber((decimal)value); return;
                case TypeCode.Double: writer.WriteNumber((double)value); return;
                case TypeCode.Int16: writer.WriteNumber((short)value); return;
                case TypeCode.Int32: writer.WriteNumber((int)value); return;
                case TypeCode.Int64: writer.WriteNumber((long)value); return;
                case TypeCode.SByte: writer.WriteNumber((sbyte)value); return;
                case TypeCode.Single: writer.WriteNumber((float)value); return;
                case TypeCode.UInt16: writer.WriteNumber((ushort)value); return;
                case TypeCode.UInt32: writer.WriteNumber((uint)value); return;
                case TypeCode.UInt64: writer.WriteNumber((ulong)value); return;
                // serialize all strings as string literals
                case TypeCode.Char:
                case TypeCode.String:
                    writer.WriteStringLiteral(Convert.ToString(value));
                    return;
                // handle arbitrary structures and dictionaries
                case TypeCode.Object:
                    if (value is IList)
                    {
                        Type elementType = typeof(object);
                        // The element type is passed down so each item is handled as a declared
                        // value; when it can't be found it stays object, and each item's runtime
                        // type is used instead.
                        if (valueType.IsArray)
                        {
                            elementType = valueType.GetElementType();
                        }
                        else if (valueType.IsInstantiationOf(typeof(IEnumerable<>)))
                        {
                            elementType = valueType.GetInstantiationArguments(typeof(IEnumerable<>))[0];
                        }

                        // write array construct
                        writer.WriteArrayBegin();
                        foreach (object item in (IEnumerable)value)
                        {
                            WriteValue(writer, item, elementType);
                        }
                        writer.WriteArrayEnd();

                        return;
                    }
                    else if (value is IDictionary)
                    {
                        // write object construct
                        IDictionary dictionary = (IDictionary)value;
                        writer.WriteObjectBegin();

                        foreach (object element in dictionary.Keys)
                        {
                            // Keys become member names through Convert.ToString; each value is
                            // passed to WriteMember unconverted.
                            writer.WriteMember(Convert.ToString(element), dictionary[element]);
                        }

                        writer.WriteObjectEnd();
                        return;
                    }
                    else if (valueType.IsInstantiationOf(typeof(IDictionary<,>)))
                    {
                        // write object construct
                        var genDict = Strategies.GenericDictionaryWrap.Create(value);
                        writer.WriteObjectBegin();

                        foreach (DictionaryEntry element in genDict)
                        {
                            writer.WriteMember(Convert.ToString(element.Key), element.Value);
                        }

                        writer.WriteObjectEnd();
                        return;
                    }
                    break;
            }

            // we do not know how to serialize the type
            throw new WrongTypeForAdHocSerialization(valueType, writer);
        }
        /// <summary>
        /// A JSON null returns null for any requested type, value types included, before any other
        /// check.
        /// </summary>
        public object ReadValue(IJsonReader reader, Type valueType)
        {
            // arg assertions
            if (valueType == null) throw new ArgumentNullException("valueType");
            if (reader == null) throw new ArgumentNullException("reader");
            if (reader.Token == JsonToken.Null) return null;

            // handle Nullable instantination
            if (valueType.IsInstantiationOf(typeof(Nullable<>)))
            {
                valueType = Nullable.GetUnderlyingType(valueType);
            }

            // choose correct fall back type
            if (valueType == typeof(object))
            {
                // Example: a Number token requested as object is read as decimal. Tokens not
                // listed leave object, which reaches the Object case, matches neither IDictionary
                // nor IList, and throws.
                switch (reader.Token)
                {
                    case JsonToken.ArrayBegin: valueType = typeof(object[]); break;
                    case JsonToken.Boolean: valueType = typeof(bool); break;
                    case JsonToken.DateTime: valueType = typeof(DateTime); break;
                    case JsonToken.ObjectBegin: valueType = Strategies.DictionarySerializationStrategy.DictionaryType; break;
                    case JsonToken.Number: valueType = typeof(decimal); break;
                    case JsonToken.StringLiteral: valueType = typeof(string); break;
                }
            }


            // handle enums
            if (valueType == typeof(Guid))
            {
                return new Guid(reader.ReadStringLiteral());
            }
            if (valueType.IsEnum)
            {
                // Enum.Parse accepts both member names and numeric strings, so it reads what
                // WriteValue produces with or without the integer flag.
                return Enum.Parse(valueType, reader.ReadStringLiteral());
            }
            if (valueType == typeof(byte[]) && ((Features & Features.SerializeByteArrayAsBase64) != 0))
            {
                // Without the base64 flag, byte[] implements IList and is read by the array
                // strategy below.
                return Convert.FromBase64String(reader.ReadStringLiteral());
            }

            // We are dealing with one of the core types
            switch (Type.GetTypeCode(valueType))
            {
                case TypeCode.Boolean: return reader.ReadBoolean();
                case TypeCode.Byte: return reader.ReadNumber(TypeCode.Byte);
                case TypeCode.DateTime: return reader.ReadDate();
                case TypeCode.Decimal: return reader.ReadNumber(TypeCode.Decimal);
                case TypeCode.Double: return reader.ReadNumber(TypeCode.Double);
                case TypeCode.Int16: return reader.ReadNumber(TypeCode.Int16);
                case TypeCode.Int32: return reader.ReadNumber(TypeCode.Int32);
                case TypeCode.Int64: return reader.ReadNumber(TypeCode.Int64);
                case TypeCode.SByte: return reader.ReadNumber(TypeCode.SByte);
                case TypeCode.Single: return reader.ReadNumber(TypeCode.Single);
                case TypeCode.String: return reader.ReadStringLiteral();
                case TypeCode.UInt16: return reader.ReadNumber(TypeCode.UInt16);
                case TypeCode.UInt32: return reader.ReadNumber(TypeCode.UInt32);
                case TypeCode.UInt64: return reader.ReadNumber(TypeCode.UInt64);
                // An empty string yields '\0' through FirstOrDefault, and characters after the
                // first are ignored.
                case TypeCode.Char: return reader.ReadStringLiteral().FirstOrDefault();

                // This will require a bit more work
                case TypeCode.Object:
                    // IDictionary is tested first, so a type implementing both interfaces is read
                    // as a dictionary. The strategy is built from the known type the contract
                    // registers for IDictionary or object[], not from valueType.
                    Strategies.SerializationStrategy strategy = null;
                    // dictionary types
                    if (typeof(IDictionary).IsAssignableFrom(valueType))
                    {
                        strategy = new Strategies.DictionarySerializationStrategy(ContractInternal.GetKnownType(typeof(IDictionary)));
                    }
                    // list types
                    else if (typeof(IList).IsAssignableFrom(valueType))
                    {
                        strategy = new Strategies.ArraySerializationStrategy(ContractInternal.GetKnownType(typeof(object[])));
                    }
                    else
                    {
                        throw new WrongTypeForAdHocSerialization(valueType, reader);
                    }

                    return strategy.Deserialize(reader, this);
            }

            // we do not know how to serialize the type
            throw new WrongTypeForAdHocSerialization(valueType, reader);
        }
    }
}
