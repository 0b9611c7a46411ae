/*
 * Serializer surrogate for ControllerDescription: null values are written as JSON null, others
 * delegate to the description's own SerializeTo, and deserializing is not supported and throws.
 */
namespace Lannera.Direct.Api
{
	using System;
	using System.Web.Mvc;
	using Lannera.Serialization;

	public class ControllerDescriptionSurrogate : TypeSurrogate<ControllerDescription>
	{
		public override ControllerDescription Deserialize(IJsonReader reader, ISerializationContext context)
		{
			throw new NotSupportedException();
		}

		public override void Serialize(IJsonWriter writer, ISerializationContext context, ControllerDescription value)
		{
			if (writer == null) throw new ArgumentNullException("writer");

			if (value == null)
			{
				writer.WriteNull();
				return;
			}

			value.SerializeTo(writer);
		}
	}
}
