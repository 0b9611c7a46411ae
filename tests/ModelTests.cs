/*
 * Checks the JSON a Model serializes to, first for a model built in the test and then for the
 * model the example's Sample controller serves at /Sample/Person.
 */
using System.Web.Mvc.Sencha.Models;
using System.Web.Mvc.Sencha.Serialization;
using Xunit;

namespace Sencha.Tests
{
    [Collection("example")]
    public class ModelTests
    {
        readonly ExampleApp m_app;

        public ModelTests(ExampleApp app)
        {
            m_app = app;
        }

        [Fact]
        public void ModelGivesItsClientConfiguration()
        {
            // Only the validations made through its length and exclusion methods go into the
            // model; rules itself is just used to call them.
            var rules = new Validation("presence", "name");
            var model = new Model("Person")
            {
                Fields = new[] { new Field("age", Field.TypeInt) },
                Associations = new[] { new Association(Association.BelongsTo) { AssociatedModel = "Home" } },
                Validations = new[] { rules.length("age", 1, null), rules.exclusion("age", new[] { "0" }) }
            };
            // Defaults show up in full: the field gets its name as mapping, allowBlank and useNull
            // true, sortDir ASC and dateFormat "c". Unset association and validation properties
            // are written as null rather than left out.
            Assert.Equal("{\"modelName\":\"Person\",\"fields\":[{\"allowBlank\":true,\"dateFormat\":\"c\",\"mapping\":\"age\",\"name\":\"age\",\"sortDir\":\"ASC\",\"type\":\"int\",\"useNull\":true}]," +
                "\"associations\":[{\"type\":\"belongsTo\",\"associatedModel\":\"Home\",\"ownerModel\":null,\"primaryKey\":null,\"foreignKey\":null,\"filterProperty\":null,\"name\":null}]," +
                "\"validations\":[{\"type\":\"length\",\"field\":\"age\",\"min\":1,\"max\":null,\"list\":null,\"matcher\":null},{\"type\":\"exclusion\",\"field\":\"age\",\"min\":null,\"max\":null,\"list\":[\"0\"],\"matcher\":null}]}",
                Json.SerializeToString(model));

            // the sample controller returns a model through its Json()
            var served = m_app.Get("/Sample/Person");
            Assert.StartsWith("{\"modelName\":\"Person\",\"fields\":[{", served);
            // The served model's inclusion rule lists its allowed values as strings.
            Assert.Contains("{\"type\":\"inclusion\",\"field\":\"age\",\"min\":null,\"max\":null,\"list\":[\"1\",\"2\"],\"matcher\":null}", served);
        }
    }
}
