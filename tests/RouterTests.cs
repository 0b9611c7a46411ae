/*
 * Posts batches to the example's /Router/Route and to the Hooks area router, and checks each
 * call's answer, which carries error and result side by side. Call leaves controller and action
 * free and omits data when it is null. Generic is the exact error the router answers with for a
 * failing action and for a call it refuses, compared whole. The last test checks that an action
 * answering through the router is a 404 when fetched directly, and that a compressed JSON action
 * honours gzip.
 */
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Net;
using Xunit;

namespace Sencha.Tests
{
    [Collection("example")]
    public class RouterTests
    {
        const string Generic = "{\"isError\":true,\"name\":\"Error\",\"message\":\"An error has occurred.\",\"number\":-1,\"helpUrl\":null,\"description\":\"No description is available.\",\"success\":false}";
        readonly ExampleApp m_app;

        public RouterTests(ExampleApp app)
        {
            m_app = app;
        }

        static string Call(int tid, string controller, string action, string data, string type = "rpc")
        {
            // A null data leaves the key out rather than writing "data":null; for example, Call(1,
            // "Targets", "Greet", null) gives
            // {"action":"Targets","method":"Greet","type":"rpc","tid":1}.
            return "{\"action\":\"" + controller + "\",\"method\":\"" + action + "\",\"type\":\"" + type + "\",\"tid\":" + tid + (data == null ? "" : ",\"data\":" + data) + "}";
        }

        [Fact]
        public void BatchedCallsBindNamedArguments()
        {
            // The five calls cover a full Member, a text result, a thrown exception, an unknown
            // controller and an action answering only through the router. Each must be answered
            // under its own tid.
            var answer = m_app.Post("/Router/Route", "[" +
                Call(1, "Targets", "Describe", "{\"name\":\"Ann\",\"age\":3,\"admin\":true,\"home\":{\"City\":\"X\",\"Zip\":5}}") + "," +
                Call(2, "Targets", "Greet", "{\"name\":\"Bo\"}") + "," +
                Call(3, "Sample", "Fail", "{\"message\":\"boom\"}") + "," +
                Call(4, "Nowhere", "Greet", "{}") + "," +
                Call(5, "Targets", "Secret", "{}") + "]");

            Assert.Contains("{\"type\":\"rpc\",\"tid\":1,\"action\":\"Targets\",\"method\":\"Describe\",\"error\":null,\"result\":{\"name\":\"Ann\",\"age\":3,\"admin\":true,\"home\":{\"City\":\"X\",\"Zip\":5}}}", answer);
            // an action that writes no JSON answers with its text
            Assert.Contains("\"tid\":2,\"action\":\"Targets\",\"method\":\"Greet\",\"error\":null,\"result\":\"hello Bo\"}", answer);
            // Fail's exception details are not passed on; the call gets the Generic error and a
            // null result.
            Assert.Contains("\"tid\":3,\"action\":\"Sample\",\"method\":\"Fail\",\"error\":" + Generic + ",\"result\":null}", answer);
            // An unknown controller gives an HTTP 404 error with a help link.
            Assert.Contains("\"tid\":4,\"action\":\"Nowhere\",\"method\":\"Greet\",\"error\":{\"isError\":true,\"name\":\"Http exception\",", answer);
            Assert.Contains("\"helpUrl\":\"http://en.wikipedia.org/wiki/HTTP_404\"", answer);
            // Secret answers "routed" through the router, even though a direct GET of it is a 404
            // below.
            Assert.Contains("\"tid\":5,\"action\":\"Targets\",\"method\":\"Secret\",\"error\":null,\"result\":\"routed\"}", answer);
        }

        [Fact]
        public void CallsOfAnotherTypeOrWithoutDataGiveTheRouterError()
        {
            // Both an "event" call and a call without data make the whole response the Generic
            // error instead of a batch.
            Assert.Equal(Generic, m_app.Post("/Router/Route", "[" + Call(1, "Targets", "Greet", "{\"name\":\"Bo\"}", "event") + "]"));
            Assert.Equal(Generic, m_app.Post("/Router/Route", "[" + Call(1, "Targets", "Greet", null) + "]"));
        }

        [Fact]
        public void FormPostReachesTheActionWithTheFormFields()
        {
            // The space in "Cy Dee" has to survive form encoding and reach Greet intact.
            var form = new NameValueCollection { { "extAction", "Targets" }, { "extMethod", "Greet" }, { "extTID", "4" }, { "extType", "rpc" }, { "extUpload", "false" }, { "name", "Cy Dee" } };
            Assert.Equal("{\"type\":\"rpc\",\"tid\":4,\"action\":\"Targets\",\"method\":\"Greet\",\"error\":null,\"result\":\"hello Cy Dee\"}",
                m_app.PostForm("/Router/Route", form));
        }

        [Fact]
        public void AreaRouterSubclassRunsItsHooks()
        {
            var answer = m_app.Post("/Hooks/Router/Route", "[" +
                Call(1, "Targets", "Greet", "{\"name\":\"Bo\"}") + "," +
                Call(2, "Targets", "Skipped", "{}") + "," +
                Call(3, "Sample", "Fail", "{\"message\":\"boom\"}") + "]");
            // The Hooks router wraps each successful result with "executed".
            Assert.Contains("\"tid\":1,\"action\":\"Targets\",\"method\":\"Greet\",\"error\":null,\"result\":[\"executed\",\"hello Bo\"]}", answer);
            Assert.Contains("\"tid\":2,\"action\":\"Targets\",\"method\":\"Skipped\",\"error\":null,\"result\":[\"executed\",\"skipped\"]}", answer);
            // OnRequestException's JsonResult carries the JsError that answers
            Assert.Contains("\"tid\":3,\"action\":\"Sample\",\"method\":\"Fail\",\"error\":{\"isError\":true,\"name\":\"Request\",\"message\":\"InvalidOperationException\"", answer);
            // OnRoutingException answers with an ErrorActionResult
            Assert.StartsWith("{\"isError\":true,\"name\":\"Routing\",\"message\":\"RequestsDeserializationFailed\"", m_app.Post("/Hooks/Router/Route", "[bad"));
        }

        [Fact]
        public void DirectOnlyAndCompressJsonTakeEffect()
        {
            // Secret is not served to a plain GET and answers 404.
            var error = Assert.Throws<WebException>(() => m_app.Get("/Targets/Secret"));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)error.Response).StatusCode);

            var request = (HttpWebRequest)WebRequest.Create(m_app.Url + "/Targets/Packed");
            // With gzip accepted, Packed answers compressed; unpacked, the body is a JSON string
            // of 100 x characters.
            request.Headers[HttpRequestHeader.AcceptEncoding] = "gzip";
            using (var response = request.GetResponse())
            {
                Assert.Equal("gzip", response.Headers[HttpResponseHeader.ContentEncoding]);
                Assert.Equal("\"" + new string('x', 100) + "\"", new StreamReader(new GZipStream(response.GetResponseStream(), CompressionMode.Decompress)).ReadToEnd());
            }
        }
    }
}
