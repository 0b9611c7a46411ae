/*
 * Lets a type read and write its own JSON, given a serialization context.
 */
namespace System.Web.Mvc.Sencha.Serialization {
    public interface IJsonSerializable {
        void ReadJson(IJsonReader reader, ISerializationContext context);
        void WriteJson(IJsonWriter writer, ISerializationContext context);
    }
}
