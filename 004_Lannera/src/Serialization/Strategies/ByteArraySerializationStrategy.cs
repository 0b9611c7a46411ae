/*
 * Encodes byte arrays as Base64 JSON string literals and decodes them back. It inherits from the
 * custom strategy only to reuse its type bookkeeping; both methods are overridden, so
 * IJsonSerializable is never involved. The shared Instance is built from the default contract's
 * known byte[] type. The constructor rejects any type info whose CLR type is not exactly byte[].
 */
namespace Lannera.Serialization.Strategies
{
using System;

using Lannera.Serialization.Contracts;
using Lannera.Serialization.Exceptions;

public sealed class ByteArraySerializationStrategy : 
    CustomSerializationStrategy
    {
    public static SerializationStrategy Instance = new ByteArraySerializationStrategy(DataContractCache.DefaultContract.GetKnownType(typeof(Byte[])));

    // Methods
    public ByteArraySerializationStrategy(TypeInfo byteArrayType) : base(byteArrayType)
        {
        if (byteArrayType == null)
            throw new ArgumentNullException("byteArrayType");

        if (byteArrayType.GetClrType () != typeof (Byte[]))
            throw new TypeContractViolation (GetType(), byteArrayType, "be array of bytes");
        }

    public override Object Deserialize(IJsonReader reader, ISerializationContext context)
        {
        if (reader == null)
            throw new ArgumentNullException("reader");

        if (context == null)
            throw new ArgumentNullException("context");

        // Any token whose value is not a string, including a JSON null, yields null rather than an
        // error. A string that is not valid Base64 makes Convert.FromBase64String throw
        // FormatException.
        String encoded = reader.Value as String;
        if (encoded == null)
            return null;

        return Convert.FromBase64String (encoded);
        }

    public override void Serialize(IJsonWriter writer, ISerializationContext context, Object value)
        {
        if (writer == null)
            throw new ArgumentNullException("writer");

        if (context == null)
            throw new ArgumentNullException("context");

        if (value != null && !(value is Byte[]))
            throw new TypeContractViolation(GetType(), this.SerializableType, "be array of bytes");

        if (value == null)
            {
            writer.WriteNull ();
            return;
            }

        // For example, the bytes 1, 2, 3 become the literal "AQID".
        String encoded = Convert.ToBase64String (value as Byte[]);
        writer.WriteStringLiteral (encoded);
        }

    public override String ToString()
        {
        return String.Format ("byte[] as Base64, {0}", m_objectType);
        }
    }
}
