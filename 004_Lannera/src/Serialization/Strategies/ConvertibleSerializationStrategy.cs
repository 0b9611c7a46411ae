/*
 * Turns values into JSON string literals and back through the TypeConverter named by the type
 * info. The converter is created once in the constructor and reused for every call. Each direction
 * first checks that the converter supports strings. It then converts using the culture held in
 * context.Format, or the invariant culture when Format is not a CultureInfo. The constructor fails
 * when the type info names no converter.
 */
namespace Lannera.Serialization.Strategies
{
using System;
using System.ComponentModel;
using System.Globalization;

using Lannera.Serialization.Contracts;
using Lannera.Serialization.Exceptions;

public sealed class ConvertibleSerializationStrategy : CustomSerializationStrategy
    {
    private Type m_convertibleType;
    private TypeConverter m_converter;

    // Methods
    public ConvertibleSerializationStrategy(TypeInfo convertibleType)
        : base(convertibleType)
        {
        if (convertibleType == null)
            throw new ArgumentNullException("convertibleType");

        if (convertibleType.ConverterType == null)
            throw new TypeContractViolation(GetType(), convertibleType, "be convertible");

        // The converter type needs a public parameterless constructor and must derive from
        // TypeConverter, or Activator or the cast throws.
        m_converter = (TypeConverter)Activator.CreateInstance(convertibleType.ConverterType);
        m_convertibleType = convertibleType.GetClrType();
        }

    public override Object Deserialize(IJsonReader reader, ISerializationContext context)
        {
        if (reader == null)
            throw new ArgumentNullException("reader");

        if (context == null)
            throw new ArgumentNullException("context");

        if (!m_converter.CanConvertFrom(typeof(String)))
            throw new TypeContractViolation(GetType(), this.SerializableType, "convertible from string");

        String value = reader.ReadStringLiteral (true);
        // Writing and reading must use the same culture, because the converter's text, such as a
        // decimal separator, can depend on it.
        CultureInfo culture = (context.Format as CultureInfo) ?? CultureInfo.InvariantCulture;

        Object result = m_converter.ConvertFrom(null, culture, value);
        return result;
        }

    public override void Serialize(IJsonWriter writer, ISerializationContext context, Object value)
        {
        if (writer == null)
            throw new ArgumentNullException("writer");

        if (context == null)
            throw new ArgumentNullException("context");

        if (!m_converter.CanConvertTo(typeof(String)))
            throw new TypeContractViolation(GetType(), this.SerializableType, "convertible to string");

        CultureInfo culture = (context.Format as CultureInfo) ?? CultureInfo.InvariantCulture;

        String representation = (String)m_converter.ConvertTo (null, culture, value, typeof (String));
        writer.WriteStringLiteral (representation);
        }

    public override String ToString()
        {
        return String.Format ("convertible({0}) via {1}", this.m_convertibleType.Name, this.m_converter.GetType().Name);
        }
    }
}
