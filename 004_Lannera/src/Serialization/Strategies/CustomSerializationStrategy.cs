/*
 * Serializes and deserializes objects that read and write their own JSON through
 * IJsonSerializable. Deserialize creates the instance with a parameterless constructor and hands
 * the reader to its ReadJson. Serialize hands the writer to the value's WriteJson. In both
 * directions the object sits on context.Hierarchy only for the length of that call, so nested code
 * can see the object being handled. A JSON null or a null value is accepted only when the type
 * info says the type is nullable.
 */
namespace Lannera.Serialization.Strategies
{
using System;

using Lannera.Serialization.Contracts;
using Lannera.Serialization.Exceptions;

public class CustomSerializationStrategy : SerializationStrategy
    {
    // Methods
    public CustomSerializationStrategy(TypeInfo objectType) 
        : base(objectType)
        {
        if (objectType == null)
            throw new ArgumentNullException("objectType");

        // Cached CLR type, used to create instances and shown by ToString.
        m_objectType = objectType.GetClrType ();   
        }

    public override Object Deserialize(IJsonReader reader, ISerializationContext context)
        {
        if (reader == null)
            throw new ArgumentNullException("reader");

        if (context == null)
            throw new ArgumentNullException("context");
        
        // The contract is checked on the type info before any token is looked at, so a type that
        // does not declare it fails even when the token is null.
        if (!this.SerializableType.IsJsonSerializable)
            throw new TypeContractViolation(GetType(), this.SerializableType, "custom serialization");

        if (reader.Token == JsonToken.Null)
            {
            // Empty for a writing field is interpreted as null token, so we should allow this here
            if (!SerializableType.IsNullable)
                throw new UnexpectedToken(reader, JsonToken.ObjectBegin , JsonToken.ArrayBegin , JsonToken.Boolean , JsonToken.DateTime , JsonToken.Number , JsonToken.StringLiteral);

            return null;
            }

        // Activator.CreateInstance needs a public parameterless constructor on the CLR type and
        // throws MissingMethodException without one.
        Object result = Activator.CreateInstance (m_objectType);

        context.Hierarchy.Push (result);
        (result as IJsonSerializable).ReadJson (reader, context);
        context.Hierarchy.Pop ();

        return result;
        }

    public override void Serialize(IJsonWriter writer, ISerializationContext context, Object value)
        {
        if (writer == null)
            throw new ArgumentNullException("writer");

        if (context == null)
            throw new ArgumentNullException("context");

        if (value == null)
            {
            if (!this.SerializableType.IsNullable)
                throw new ArgumentNullException ("value");
            else 
                {
                writer.WriteNull ();
                return;
                }
            }

        if (!(value is IJsonSerializable))
            throw new TypeContractViolation (GetType(), value.GetType (), "custom serialization");

        context.Hierarchy.Push (value);
        (value as IJsonSerializable).WriteJson (writer, context);
        context.Hierarchy.Pop ();
        }

    public override String ToString()
        {
        return String.Format ("custom, {0}", m_objectType);
        }

    // Fields
    public Type m_objectType;
    }
}
