/*
 * Fetches .jslink files from the example's Scripts folder and checks how they are linked,
 * minified, compressed and served for each HTTP verb, plus the error pages for malformed link
 * files. Send returns the response even on an error status, so failures can be checked by status
 * and headers. GetLink writes a temporary link file into Scripts/Test, fetches it through Send and
 * deletes it whatever the outcome.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using Xunit;

namespace Sencha.Tests
{
    [Collection("example")]
    public class ScriptTests
    {
        const string Linked = "var linked = true;";
        readonly ExampleApp m_app;

        public ScriptTests(ExampleApp app)
        {
            m_app = app;
        }

        // Sends a request and returns the response, whatever its status.
        HttpWebResponse Send(string method, string path, string acceptEncoding = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(m_app.Url + path);
            request.Method = method;
            if (acceptEncoding != null) request.Headers[HttpRequestHeader.AcceptEncoding] = acceptEncoding;
            try
            {
                // The filter turns only errors that carry a response into a return value; a
                // failure with no response, such as a refused connection, still throws.
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException error) when (error.Response != null)
            {
                return (HttpWebResponse)error.Response;
            }
        }

        static string Read(Stream body)
        {
            // Disposing the reader also closes the response stream.
            using (var reader = new StreamReader(body, Encoding.UTF8)) return reader.ReadToEnd();
        }

        // Serves a link file written for the test in the example's Scripts/Test folder.
        string GetLink(string name, string linker, out HttpStatusCode status)
        {
            var folder = Path.Combine(m_app.Folder, "Scripts", "Test");
            Directory.CreateDirectory(folder);
            // The given elements are wrapped in a <linker> root with caching disabled.
            File.WriteAllText(Path.Combine(folder, name), "<linker><caching enabled=\"false\"/>" + linker + "</linker>");
            try
            {
                using (var response = Send("GET", "/Scripts/Test/" + name))
                {
                    status = response.StatusCode;
                    return WebUtility.HtmlDecode(Read(response.GetResponseStream()));
                }
            }
            finally
            {
                // Deleting in finally removes the file even when the request throws.
                File.Delete(Path.Combine(folder, name));
            }
        }

        [Fact]
        public void LinkFileJoinsItsSourcesInReferenceOrder()
        {
            using (var response = Send("GET", "/Scripts/app/app.jslink"))
            {
                Assert.Equal("application/javascript", response.ContentType);
                var code = Read(response.GetResponseStream());
                // the folder's scripts, then the inline code, then <files> but the excluded ones, and last the script that references util.js
                Assert.True(code.IndexOf("var util") < code.IndexOf(Linked) && code.IndexOf("var extra") < code.IndexOf(Linked), code);
                // The inline code precedes "var one", which precedes "var greeting".
                Assert.True(code.IndexOf(Linked) < code.IndexOf("var one") && code.IndexOf("var one") < code.IndexOf("var greeting"), code);
                // Excluded entries must not appear anywhere in the linked code.
                Assert.DoesNotContain("skipped", code);
                Assert.DoesNotContain("two", code);
            }
        }

        [Fact]
        public void CompressorsMinifyTheLinkedCode()
        {
            // The minified output is compared as exact text, down to the parameter name n and the
            // missing semicolon at the end.
            var minified = m_app.Get("/Scripts/app/app.min.jslink");
            Assert.StartsWith("var ", minified);
            Assert.Contains("util={greet:function(n){return\"hello \"+n}}", minified);
            Assert.EndsWith("greeting=util.greet(\"main\")", minified.TrimEnd());

            // site.jslink links CSS, served as text/css and minified to a single rule.
            using (var response = Send("GET", "/Scripts/site.jslink"))
            {
                Assert.Equal("text/css", response.ContentType);
                Assert.Equal("body{color:red;margin:0 0 0 0}", Read(response.GetResponseStream()).Trim());
            }

            HttpStatusCode status;
            Assert.Equal("var util={greet:function(n){return\"hello \"+n}}",
                GetLink("yui.jslink", "<compression type=\"YuiCompressor\" kind=\"js\"/><sources><file path=\"../lib/util.js\"/></sources>", out status).Trim());
        }

        [Fact]
        public void GzipAndDeflateBodiesUnpackToTheScript()
        {
            // The plain body is the reference that both compressed bodies must unpack to.
            var plain = m_app.Get("/Scripts/app/app.jslink");
            using (var response = Send("GET", "/Scripts/app/app.jslink", "gzip"))
            {
                Assert.Equal("gzip", response.Headers[HttpResponseHeader.ContentEncoding]);
                Assert.Equal(plain, Read(new GZipStream(response.GetResponseStream(), CompressionMode.Decompress)));
            }
            using (var response = Send("GET", "/Scripts/app/app.jslink", "deflate"))
            {
                Assert.Equal("deflate", response.Headers[HttpResponseHeader.ContentEncoding]);
                Assert.Equal(plain, Read(new DeflateStream(response.GetResponseStream(), CompressionMode.Decompress)));
            }
        }

        [Fact]
        public void VerbsOtherThanGetAnswerWithoutTheScript()
        {
            // HEAD's Content-Length must equal the GET body's size in UTF-8 bytes, not characters.
            var length = Encoding.UTF8.GetByteCount(m_app.Get("/Scripts/app/app.jslink"));
            using (var response = Send("HEAD", "/Scripts/app/app.jslink"))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal(length, response.ContentLength);
            }
            using (var response = Send("OPTIONS", "/Scripts/app/app.jslink"))
                Assert.Equal("GET, HEAD, OPTIONS", response.Headers["Allow"]);
            using (var response = Send("POST", "/Scripts/app/app.jslink"))
            {
                // A POST is refused with 405 but still gets the Allow header.
                Assert.Equal(HttpStatusCode.MethodNotAllowed, response.StatusCode);
                Assert.Equal("GET, HEAD, OPTIONS", response.Headers["Allow"]);
            }
        }

        [Theory]
        [InlineData("<sources><file path=\"nothing.js\"/></sources>", "The script file is not found.")]
        [InlineData("<sources><script path=\"a.js\"/></sources>", "An unknown element was found in 'linker'; expected: code|file|directory|handler|files.")]
        [InlineData("<sources><file/></sources>", "The element <file /> lacks the required attribute 'path'.")]
        public void WrongLinkFilesGiveTheirErrors(string linker, string message)
        {
            HttpStatusCode status;
            // Each malformed link file must answer 500 with a page containing its message: a
            // missing script file, an unknown element, and a file element without a path.
            var page = GetLink("wrong.jslink", linker, out status);
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Contains(message, page);
        }
    }
}
