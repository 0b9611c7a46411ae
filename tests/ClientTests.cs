/*
 * Drives an RpcConnection subclass against the running example app over HTTP. It covers
 * synchronous calls, begin/end pairs in batched and unbatched modes, aborts, and failures that
 * surface as exceptions. Each test class gets the shared ExampleApp fixture through the "example"
 * collection, so all of them hit one server process and build router addresses from its base Url.
 * Client only exposes the protected request methods as public ones, and End also caps the wait at
 * 60 seconds. The last test reads a raw response array directly, without a server.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Web.Mvc.Sencha.Serialization;
using Lannera.Direct;
using Lannera.Direct.Client;
using Lannera.Direct.Exceptions;
using Xunit;

namespace Sencha.Tests
{
    public class Home
    {
        public string City { get; set; }
        public int Zip { get; set; }
    }

    /// <summary>
    /// The lowercase property names match the keys of the Describe result ("name", "age", "admin",
    /// "home"), and the age, admin and home.City assertions depend on that.
    /// </summary>
    public class Member
    {
        public string name { get; set; }
        public int age { get; set; }
        public bool admin { get; set; }
        public Home home { get; set; }
    }

    // The client of a router, as a program makes one.
    class Client : RpcConnection
    {
        public Client(string url) : base(new Uri(url)) { }

        /// <summary>
        /// Blocks until the answer arrives; resultType is the type the result is read as, so Add
        /// with a=2 and b=3 and typeof(int) comes back as a boxed 5.
        /// </summary>
        public object Call(string controller, string action, IDictionary<string, object> arguments, Type resultType)
        {
            return Request(controller, action, arguments, resultType);
        }

        public IAsyncResult Begin(string controller, string action, IDictionary<string, object> arguments, Type resultType)
        {
            // Passes a null callback and null state, so the result can only be collected through
            // End.
            return BeginRequest(controller, action, arguments, resultType, null, null);
        }

        public object End(IAsyncResult call)
        {
            // a call that never ends fails the test instead of holding it
            var end = Task.Run(() => EndRequest(call));
            // WhenAny completes with whichever task finishes first; if the delay wins, the
            // assertion fails while EndRequest keeps running in the background. GetResult then
            // rethrows EndRequest's own exception unwrapped rather than as an AggregateException,
            // which the Throws<SerializationException> and Throws<WebException> checks rely on.
            Assert.True(Task.WhenAny(end, Task.Delay(TimeSpan.FromSeconds(60))).Result == end, "EndRequest did not return");
            return end.GetAwaiter().GetResult();
        }

        public bool Abort(IAsyncResult call)
        {
            return AbortRequest(call);
        }
    }

    [Collection("example")]
    public class ClientTests
    {
        readonly ExampleApp m_app;

        public ClientTests(ExampleApp app)
        {
            m_app = app;
        }

        /// <summary>
        /// Arguments alternate name and value, so Args("a", 2, "b", 3) gives {a:2, b:3}. An odd
        /// count fails on the last pair's missing value, a repeated name throws from
        /// Dictionary.Add, and no arguments gives the empty dictionary the timeout checks send.
        /// </summary>
        static Dictionary<string, object> Args(params object[] pairs)
        {
            var args = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) args.Add((string)pairs[i], pairs[i + 1]);
            return args;
        }

        [Fact]
        public void RequestReturnsTheActionResult()
        {
            var client = new Client(m_app.Url + "/Router/Route");
            Assert.Equal(5, client.Call("Sample", "Add", Args("a", 2, "b", 3), typeof(int)));
            Assert.Equal("hello Bo", client.Call("Targets", "Greet", Args("name", "Bo"), typeof(string)));

            // Describe returns its four arguments as one object, so the nested Home passed in the
            // dictionary has to come back with City "X".
            var person = (Member)client.Call("Targets", "Describe", Args("name", "Ann", "age", 3, "admin", true, "home", new Home { City = "X", Zip = 5 }), typeof(Member));
            Assert.Equal(3, person.age);
            Assert.True(person.admin);
            Assert.Equal("X", person.home.City);
        }

        [Fact]
        public void BeginAndEndRequestAnswerAsynchronously()
        {
            // With Batched off, Begin sends its call alone; that path is checked before batching
            // is switched on.
            var client = new Client(m_app.Url + "/Router/Route") { Batched = false };
            Assert.Equal("hello Al", client.End(client.Begin("Targets", "Greet", Args("name", "Al"), typeof(string))));

            client.Batched = true;
            var first = client.Begin("Sample", "Add", Args("a", 1, "b", 1), typeof(int));
            var second = client.Begin("Targets", "Greet", Args("name", "Cy"), typeof(string));
            var abandoned = client.Begin("Targets", "Greet", Args("name", "Di"), typeof(string));
            // calls made together leave in one batch
            Assert.Same(first.AsyncWaitHandle, second.AsyncWaitHandle);
            // Aborting one of three calls that share a pending batch returns true, and the other
            // two must still be answered.
            Assert.True(client.Abort(abandoned));
            Assert.Equal(2, client.End(first));
            Assert.Equal("hello Cy", client.End(second));
        }

        [Fact]
        public void FailuresComeBackAsExceptions()
        {
            var hooks = new Client(m_app.Url + "/Hooks/Router/Route");
            // The Hooks router's OnRequestException turns the failure into an error named
            // "Request" whose message is the exception type name, and the client raises it as a
            // RemoteInvocationException carrying that error.
            var remote = Assert.Throws<RemoteInvocationException>(() => hooks.Call("Sample", "Fail", Args("message", "boom"), typeof(object)));
            Assert.Equal("Request", remote.OriginalError.Name);
            Assert.Equal("InvalidOperationException", remote.OriginalError.Message);

            // an answer that is no batch of responses ends the call with its error
            var notRouter = new Client(m_app.Url + "/Sample/Describe") { Batched = false };
            // /Sample/Describe answers with HTML text, which cannot be read as a batch of
            // responses.
            Assert.Throws<SerializationException>(() => notRouter.End(notRouter.Begin("Targets", "Greet", Args("name", "x"), typeof(string))));

            // Port 0 lets the system pick a free port. Nothing reads the connections the listener
            // queues, so the call waits past its 500 ms RequestTimeout.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                // accepted and never answered
                var silent = new Client("http://127.0.0.1:" + port + "/Router/Route") { RequestTimeout = 500 };
                Assert.Equal(WebExceptionStatus.Timeout, Assert.Throws<WebException>(() => silent.Call("Targets", "Greet", Args(), typeof(string))).Status);
            }
            finally
            {
                // Stopping the listener leaves the port closed, so the next client's connection is
                // refused and reported as ConnectFailure.
                listener.Stop();
            }
            var closed = new Client("http://127.0.0.1:" + port + "/Router/Route");
            Assert.Equal(WebExceptionStatus.ConnectFailure, Assert.Throws<WebException>(() => closed.Call("Targets", "Greet", Args(), typeof(string))).Status);
            // an unreachable server ends an asynchronous call with its error too
            closed.Batched = false;
            // Because this call is unbatched, End is the point where the connect failure has to
            // come out.
            var unreachable = closed.Begin("Targets", "Greet", Args(), typeof(string));
            Assert.Equal(WebExceptionStatus.ConnectFailure, Assert.Throws<WebException>(() => closed.End(unreachable)).Status);
        }

        [Fact]
        public void IncomingResponseReadsControllerAndAction()
        {
            // The "action" and "method" keys fill Controller and Action, and Result keeps the raw
            // JSON text, so the string "hi" reads back with its quotes.
            var response = ((RpcConnection.IncomingResponse[])Json.DeserializeFromString(typeof(RpcConnection.IncomingResponse[]),
                "[{\"type\":\"rpc\",\"tid\":1,\"action\":\"Targets\",\"method\":\"Greet\",\"error\":null,\"result\":\"hi\"}]"))[0];
            Assert.Equal("Targets", response.Controller);
            Assert.Equal("Greet", response.Action);
            Assert.Equal("\"hi\"", (string)response.Result);
        }
    }
}
