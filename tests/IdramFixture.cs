/*
 * Runs one test server for every test in the "Idram" collection and points the plug-in's settings
 * at it. Customer calls that server as the customer would. Start builds a Front that writes to a
 * StringWriter, and Run feeds that Front commands and returns only what they printed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FrontHost;
using IdramServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.IdramPlugin.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IdramPlugin.Tests
{
    // Starts the Idram server stand-in on a free port and points the plug-in's settings at it.
    public class IdramFixture : IDisposable
    {
        /// <summary>
        /// Static so that the static Customer helper can reach the server started by the fixture
        /// instance.
        /// </summary>
        private static string prefix;
        private readonly Server server;

        public IdramFixture()
        {
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // for the server to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            prefix = $"http://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();
            server = new Server(prefix);
            // A background thread keeps serving without holding the test process open.
            new Thread(server.Serve) { IsBackground = true }.Start();
            Settings.Default["qr_server"] = prefix + "qr";
            Settings.Default["auth_url"] = prefix + "connect/token";
            Settings.Default["cashlink_server"] = prefix;
            Settings.Default["refund_retry_interval"] = 0;
        }

        public void Dispose() => server.Stop();

        // What the customer does in the Idram app; answers the reply's value.
        public static string Customer(string action, object request)
        {
            var client = new WebClient { Encoding = Encoding.UTF8 };
            client.Headers.Add("Content-Type", "application/json");
            var reply = client.UploadString(prefix + "Customer/" + action, JsonConvert.SerializeObject(request));
            // The reply is JSON, and its "value" field is returned as a string.
            return (string)JObject.Parse(reply)["value"];
        }

        public static (Front front, StringWriter output) Start()
        {
            var output = new StringWriter();
            var front = new Front(output);
            front.Start();
            return (front, output);
        }

        public static string Run(Front front, StringWriter output, string commands)
        {
            // Clearing the buffer first makes the result hold only this run's output, so Contains
            // checks cannot match earlier text.
            output.GetStringBuilder().Clear();
            front.Run(new StringReader(commands));
            return output.ToString();
        }
    }

    /// <summary>
    /// xUnit creates one IdramFixture for all classes in this collection and disposes it after the
    /// last test; the assembly attribute runs the tests one at a time, since they share
    /// Settings.Default.
    /// </summary>
    [CollectionDefinition("Idram")]
    public class IdramCollection : ICollectionFixture<IdramFixture>
    {
    }
}
