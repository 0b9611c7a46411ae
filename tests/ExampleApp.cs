/*
 * Runs the example web app as a child process for every test class in the "example" collection and
 * gives them helpers for GET, JSON POST and form POST. The constructor finds the example folder by
 * walking up from the test binaries and picks a free port. It then copies Hooks.dll into the
 * example's bin and polls /Sample/Api until it answers. Dispose stops the process and removes the
 * copy. Xunit creates one instance through ExampleCollection and shares it.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Sencha.Tests
{
    /// <summary>
    /// Starts example/run on a free 127.0.0.1 port, waits until it answers, and stops it at the end.
    /// </summary>
    public sealed class ExampleApp : IDisposable
    {
        readonly Process m_process;

        public string Url { get; private set; }

        /// <summary>The example's folder.</summary>
        public string Folder { get; private set; }

        public ExampleApp()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "example", "run"))) root = Path.GetDirectoryName(root);
            Folder = Path.Combine(root, "example");

            // Binding to port 0 and stopping at once yields a port that was free a moment ago, and
            // the example is then started on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Url = "http://127.0.0.1:" + port;
            // the test router's area joins the example while the tests run
            Directory.CreateDirectory(Path.GetDirectoryName(HooksCopy));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Hooks.dll"), HooksCopy, true);
            // The run script is executed by bash with the port as its only argument.
            m_process = Process.Start(new ProcessStartInfo("bash", Path.Combine(Folder, "run") + " " + port) { UseShellExecute = false });
            // Polls once a second. A WebException means the app is not up yet and is rethrown only
            // after three minutes or once the process has exited.
            for (var deadline = DateTime.Now.AddMinutes(3); ; Thread.Sleep(1000))
            {
                try
                {
                    Get("/Sample/Api");
                    return;
                }
                catch (WebException)
                {
                    if (DateTime.Now > deadline || m_process.HasExited) throw;
                }
            }
        }

        public string Get(string path)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
                return client.DownloadString(Url + path);
        }

        public string Post(string path, string body, string contentType = "application/json")
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = contentType;
                return client.UploadString(Url + path, body);
            }
        }

        public string PostForm(string path, NameValueCollection form)
        {
            using (var client = new WebClient())
                return Encoding.UTF8.GetString(client.UploadValues(Url + path, form)).TrimStart('\uFEFF');
        }

        string HooksCopy
        {
            get { return Path.Combine(Folder, "bin", "Hooks.dll"); }
        }

        public void Dispose()
        {
            // Sends SIGTERM through kill, then waits up to 30 seconds for the app to exit before
            // deleting the Hooks copy.
            Process.Start("kill", "-TERM " + m_process.Id).WaitForExit();
            m_process.WaitForExit(30000);
            File.Delete(HooksCopy);
        }
    }

    [CollectionDefinition("example")]
    public class ExampleCollection : ICollectionFixture<ExampleApp>
    {
    }
}
