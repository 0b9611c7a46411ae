/*
 * Posts hand-built request batches, form posts and plain GETs to the example's /DirectRouter/Route
 * and Sample controller, and checks the exact JSON that comes back. Call builds one request object
 * with the Sample action fixed, so only method, tid, data, paramNames and type vary. A second
 * namespace block holds two DirectController subclasses that declare different known types. Its
 * test runs without the server and checks that each controller's serializer resolves the subtype
 * it declares.
 */
using System.Collections.Specialized;
using System.Net;
using Xunit;

namespace Sencha.Tests
{
    [Collection("example")]
    public class DirectTests
    {
        readonly ExampleApp m_app;

        public DirectTests(ExampleApp app)
        {
            m_app = app;
        }

        /// <summary>
        /// Pieces are pasted in unescaped, so data and paramNames must already be JSON text. For
        /// example, Call(1, "Add", "[1,2]", "[\"a\",\"b\"]") yields
        /// {"action":"Sample","method":"Add","type":"rpc","tid":1,"data":[1,2],"paramNames":["a","b"]}.
        /// </summary>
        static string Call(int tid, string method, string data, string paramNames, string type = "rpc")
        {
            return "{\"action\":\"Sample\",\"method\":\"" + method + "\",\"type\":\"" + type + "\",\"tid\":" + tid +
                ",\"data\":" + data + ",\"paramNames\":" + paramNames + "}";
        }

        [Fact]
        public void BatchedCallsAnswerInOrderWithTheirOwnErrors()
        {
            // Three calls go in one batch; the failing middle one must not stop the third, and
            // each answer is found by its tid.
            var answer = m_app.Post("/DirectRouter/Route", "[" +
                Call(1, "Add", "[1,2]", "[\"a\",\"b\"]") + "," +
                Call(2, "Fail", "[\"boom\"]", "[\"message\"]") + "," +
                Call(3, "Sum", "[\"[1,2,3]\"]", "[\"values\"]") + "]");

            Assert.Contains("{\"type\":\"rpc\",\"tid\":1,\"action\":\"Sample\",\"method\":\"Add\",\"result\":3}", answer);
            // the router's OnRequestException answers with the error, without a description
            Assert.Contains("\"tid\":2,\"action\":\"Sample\",\"method\":\"Fail\",\"result\":{\"isError\":true,\"name\":\"System.InvalidOperationException\",\"message\":\"boom\",\"number\":0,\"helpUrl\":null,\"description\":null", answer);
            // Sum receives its list as a single string argument holding JSON text and still
            // answers 6.
            Assert.Contains("\"tid\":3,\"action\":\"Sample\",\"method\":\"Sum\",\"result\":6}", answer);
            // Comparing the positions of the tid markers requires the answers to come back in the
            // order sent: 1, then 2, then 3.
            Assert.True(answer.IndexOf("\"tid\":1") < answer.IndexOf("\"tid\":2") && answer.IndexOf("\"tid\":2") < answer.IndexOf("\"tid\":3"));
        }

        [Fact]
        public void WrongRequestsGiveTheRouterErrors()
        {
            // A call of type "event" gets the router's refusal text instead of a result.
            Assert.Contains("Only 'Direct' RPC is supported currently.",
                m_app.Post("/DirectRouter/Route", "[" + Call(1, "Add", "[1,2]", "[\"a\",\"b\"]", "event") + "]"));
            // Two data values against one parameter name fail the length check.
            Assert.Contains("Request parameters number does not match 'ParameterNames' length.",
                m_app.Post("/DirectRouter/Route", "[" + Call(1, "Add", "[1,2]", "[\"a\"]") + "]"));
            // the router's OnRoutingException answers with the error of a request that cannot be read
            Assert.Contains("\"name\":\"System.Web.Mvc.Sencha.Direct.RequestsDeserializationException\"", m_app.Post("/DirectRouter/Route", "[\"x\"]"));
        }

        [Fact]
        public void FormPostReachesTheActionWithTheFormFields()
        {
            // The ext* fields carry the routing data, and the remaining fields name and age reach
            // Save in that order. They come back as strings, ["Ann","3"], because form values are
            // text.
            var form = new NameValueCollection { { "extAction", "Sample" }, { "extMethod", "Save" }, { "extTID", "7" }, { "extType", "rpc" }, { "extUpload", "false" }, { "name", "Ann" }, { "age", "3" } };
            Assert.StartsWith("{\"type\":\"rpc\",\"tid\":7,\"action\":\"Sample\",\"method\":\"Save\",\"result\":{\"success\":true,\"data\":[\"Ann\",\"3\"],\"errors\":[]",
                m_app.PostForm("/DirectRouter/Route", form));

            // A blank name turns the result into success false with null data and a validation
            // error named after the field.
            form["name"] = "";
            Assert.Contains("\"result\":{\"success\":false,\"data\":null,\"errors\":[{\"isError\":true,\"name\":\"name\",\"message\":\"The name is required.\"",
                m_app.PostForm("/DirectRouter/Route", form));
        }

        [Fact]
        public void ApiDescribesTheCallableActions()
        {
            // len is the parameter count, and formHandler marks Save as the action that takes form
            // posts.
            var api = m_app.Get("/Sample/Api");
            Assert.StartsWith("{\"url\":\"/DirectRouter/Route\",\"type\":\"remoting\",\"namespace\":\"Example.Controllers\",\"actions\":{\"Sample\":[", api);
            Assert.Contains("{\"name\":\"Add\",\"len\":2,\"formHandler\":false,\"paramNames\":[\"a\",\"b\"]}", api);
            Assert.Contains("{\"name\":\"Save\",\"len\":2,\"formHandler\":true,\"paramNames\":[\"name\",\"age\"]}", api);
            // None of Api, Twice, First or Parse may appear anywhere in the description.
            foreach (var left in new[] { "\"Api\"", "\"Twice\"", "\"First\"", "\"Parse\"" }) Assert.DoesNotContain(left, api);
        }

        [Fact]
        public void ResultHelpersWriteTheirShapes()
        {
            // Letters with page 1 and pageSize 2 answers records c and d, with total 5, start 1
            // and limit 2.
            Assert.Contains("\"result\":{\"records\":[\"c\",\"d\"],\"total\":5,\"start\":1,\"limit\":2,\"success\":true",
                m_app.Post("/DirectRouter/Route", "[" + Call(1, "Letters", "[1,2]", "[\"page\",\"pageSize\"]") + "]"));

            using (var client = new WebClient())
            {
                // The callback query parameter wraps the Add result in a call to done, served as
                // text/javascript.
                var script = client.DownloadString(m_app.Url + "/Sample/Add?a=1&b=2&callback=done");
                Assert.Equal("text/javascript", client.ResponseHeaders[HttpResponseHeader.ContentType]);
                // Removes a byte order mark that may precede the body.
                Assert.Equal("done(3)", script.Replace("\uFEFF", ""));
            }
        }

        [Fact]
        public void BindersAndCombinedResultAnswer()
        {
            // Count reads the raw JSON array body and answers its length, 2.
            Assert.Equal("2", m_app.Post("/Sample/Count", "[\"x\",\"y\"]"));
            Assert.Equal("<p>sample</p>", m_app.Get("/Sample/Describe"));
            // a JSON result that does not allow GET answers a GET with an error
            var denied = Assert.Throws<WebException>(() => m_app.Get("/Sample/Sum?values=%5B1,2%5D"));
            // The failure is a 500; the WebException carries the response, so its status can be
            // read.
            Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)denied.Response).StatusCode);
        }
    }
}

namespace Sencha.Tests
{
    [System.Runtime.Serialization.DataContract]
    public class Office : Address { [System.Runtime.Serialization.DataMember(Name = "floor")] public int Floor { get; set; } }

    [System.Runtime.Serialization.DataContract]
    public class Flat : Address { [System.Runtime.Serialization.DataMember(Name = "door")] public int Door { get; set; } }

    public class OfficesController : System.Web.Mvc.Sencha.Direct.DirectController
    {
        /// <summary>
        /// The types returned here decide which Address subtype a "home" object can become when
        /// this controller's serializer reads JSON.
        /// </summary>
        protected override System.Type[] GetKnownTypesForSerializer() { return new[] { typeof(Office) }; }
        /// <summary>
        /// Exposes the protected CreateSerializer so the test can read JSON through it.
        /// </summary>
        public System.Runtime.Serialization.XmlObjectSerializer Serializer() { return CreateSerializer(typeof(Person)); }
    }

    public class FlatsController : System.Web.Mvc.Sencha.Direct.DirectController
    {
        protected override System.Type[] GetKnownTypesForSerializer() { return new[] { typeof(Flat) }; }
        public System.Runtime.Serialization.XmlObjectSerializer Serializer() { return CreateSerializer(typeof(Person)); }
    }

    public class KnownTypesTests
    {
        [Fact]
        public void EachControllerSerializesWithItsOwnKnownTypes()
        {
            // An Offices serializer is created first, so the Flats serializer made afterwards must
            // still use Flat rather than carry over Office.
            new OfficesController().Serializer();
            // The "home" object has only "door", which must come back as a Flat with Door 3.
            var person = (Person)new FlatsController().Serializer().ReadObject(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes("{\"home\":{\"door\":3}}")));
            Assert.Equal(3, ((Flat)person.Home).Door);
        }
    }
}
