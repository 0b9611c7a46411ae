/*
 * Emits JSON either as a token with its value or as raw JSON text.
 */
namespace System.Web.Mvc.Sencha.Serialization {
    public interface IJsonWriter {
        void Write(JsonToken token, object value);
        void Write(string pureJson);
        void Flush();
    }
}
