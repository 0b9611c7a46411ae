/*
 * The JSON text of one value, read as it comes and deserialized later, into the type that is known
 * by then.
 */
using System.Web.Mvc.Sencha.Serialization;

namespace Lannera.Serialization {
    public sealed class JsonString : IJsonSerializable {
        private string m_json;

        public static implicit operator string(JsonString json) {
            return json == null ? null : json.m_json;
        }

        /// <summary>The text of a quoted JSON string literal, without its quotes and escapes.</summary>
        public static string UnquoteAndUnescape(string quoted) {
            return (string)new JsonStringReader(quoted).Value;
        }

        public void ReadJson(IJsonReader reader, ISerializationContext context) {
            m_json = Json.SerializeToString(context.ReadObject(typeof(object)));
        }

        public void WriteJson(IJsonWriter writer, ISerializationContext context) {
            writer.Write(m_json);
        }

        public override string ToString() {
            return m_json;
        }
    }
}
