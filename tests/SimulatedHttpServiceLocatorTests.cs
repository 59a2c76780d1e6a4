/*
 * These tests compose the plug-in through Program.CreateCatalog, as the host does, and speak raw
 * HTTP/1.0 to the server over TCP. Each request goes Get, then Send, then Connect, and Get reduces
 * the reply to the status code, a space and the body. The feature-toggle environment variable and
 * Console.Error are process-wide state that the tests set and restore themselves.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NationalInstruments.Core.Web;
using NationalInstruments.Diagnostics.HttpServiceLocator.Example;
using NationalInstruments.FeatureToggles;
using NationalInstruments.Restricted.FeatureToggles;
using Xunit;

namespace NationalInstruments.Diagnostics.HttpServiceLocator.Tests
{
    /// <summary>
    /// Composes the plug-in as the example host does and sends it real requests. The server is
    /// shared across the process, so these tests stay in one class, which xunit runs one at a time.
    /// </summary>
    public class SimulatedHttpServiceLocatorTests
    {
        public SimulatedHttpServiceLocatorTests()
        {
            // xunit builds a new instance for each test, so this runs before every test and
            // restores the toggle that ToggleGatesTheProvider clears.
            Environment.SetEnvironmentVariable(
                FeatureToggleValueCache.EnabledTogglesVariable,
                DiagnosticsHttpServiceLocatorFeatureToggles.SimulatedServiceLocator);
        }

        [Fact]
        public void ToggleGatesTheProvider()
        {
            // Single throws if no part, or more than one part, exports the port-provider contract.
            var providerPart = new AssemblyCatalog(typeof(SimulatedHttpServiceLocatorPortProvider).Assembly).Parts
                .Single(part => part.ExportDefinitions.Any(export => export.ContractName == typeof(IHttpServiceLocatorPortProvider).FullName));
            Assert.Equal(DiagnosticsHttpServiceLocatorFeatureToggles.SimulatedServiceLocator, providerPart.Metadata["RequiredFeatureToggle"]);
            Assert.True(DiagnosticsHttpServiceLocatorFeatureToggles.IsSimulatedServiceLocatorEnabled);

            // FeatureToggleValueCache reads the variable when it is constructed, and
            // CreateCatalog's filter constructs one per part, so the catalog made next drops the
            // provider and the lookup gives null.
            Environment.SetEnvironmentVariable(FeatureToggleValueCache.EnabledTogglesVariable, null);
            using (var container = new CompositionContainer(Program.CreateCatalog()))
            {
                Assert.Null(container.GetExportedValueOrDefault<IHttpServiceLocatorPortProvider>());
            }
        }

        [Fact]
        public void PublishThenGetAnswersEachKey()
        {
            using (var container = new CompositionContainer(Program.CreateCatalog()))
            {
                int port = container.GetExportedValue<IHttpServiceLocatorPortProvider>().Port;
                // %0D%0A%0D%0A is CRLF CRLF; the reads below expect only the text after that blank
                // line, so the bare value published next reads back empty.
                Assert.Equal("200 ", Get(port, "publish?pub/one=%0D%0A%0D%0Aname1=127.0.0.1:1001"));
                Assert.Equal("200 ", Get(port, "publish?pub/two=%0D%0A%0D%0Aname2=127.0.0.1:1002"));
                Assert.Equal("200 ", Get(port, "publish?pub/bare=name3=127.0.0.1:1003"));

                Assert.Equal("200 name1=127.0.0.1:1001", Get(port, "pub/one"));
                Assert.Equal("200 name2=127.0.0.1:1002", Get(port, "pub/two"));
                Assert.Equal("200 ", Get(port, "pub/bare"));
                // The body itself begins with the code, so the result shows "404" twice.
                Assert.Equal($"404 404 http://127.0.0.1:{port}/pub/never <p> NotFound", Get(port, "pub/never"));
            }
        }

        [Fact]
        public void DeleteAndDeleteTreeRemoveOnlyTheirKeys()
        {
            using (var container = new CompositionContainer(Program.CreateCatalog()))
            {
                int port = container.GetExportedValue<IHttpServiceLocatorPortProvider>().Port;
                Publish(port, "del/one", "del/two", "del/tree/a", "del/tree/b/c");

                Assert.Equal("200 ", Get(port, "delete?del/one"));
                // The trailing slash makes this a prefix, and both del/tree/a and the deeper
                // del/tree/b/c must go, while del/two stays.
                Assert.Equal("200 ", Get(port, "deletetree?del/tree/"));

                Assert.StartsWith("404 ", Get(port, "del/one"));
                Assert.StartsWith("404 ", Get(port, "del/tree/a"));
                Assert.StartsWith("404 ", Get(port, "del/tree/b/c"));
                Assert.Equal("200 n=a", Get(port, "del/two"));
            }
        }

        [Fact]
        public void ListGivesEachChildOnceAndEndsWithABlankLine()
        {
            using (var container = new CompositionContainer(Program.CreateCatalog()))
            {
                int port = container.GetExportedValue<IHttpServiceLocatorPortProvider>().Port;
                Publish(port, "lst/a", "lst/b/c", "lst/b/d", "other/e");

                string listed = Get(port, "list?lst/");
                Assert.EndsWith("\r\n\r\n", listed);
                var lines = listed.Substring("200 ".Length).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
                // The server's line order is not fixed, so the lines are sorted ordinally. lst/b
                // has two children but appears once as "D b", lst/a is a leaf "F a", and other/e
                // lies outside the prefix.
                Assert.Equal(new[] { "D b", "F a" }, lines.OrderBy(line => line, StringComparer.Ordinal));
                Assert.Equal("200 \r\n\r\n", Get(port, "list?none/"));
            }
        }

        [Fact]
        public void ProvidersShareOneServerUntilTheLastIsDisposed()
        {
            // These are not in using blocks because the order of disposal is what is tested.
            var first = new CompositionContainer(Program.CreateCatalog());
            var second = new CompositionContainer(Program.CreateCatalog());
            var firstProvider = first.GetExportedValue<IHttpServiceLocatorPortProvider>();
            int port = firstProvider.Port;
            Assert.Equal(port, second.GetExportedValue<IHttpServiceLocatorPortProvider>().Port);
            Publish(port, "shared");

            // Releasing one of the two providers must leave the shared server answering.
            first.Dispose();
            Assert.Equal("200 n=a", Get(port, "shared"));
            second.Dispose();
            Assert.Throws<ObjectDisposedException>(() => firstProvider.Port);
            // Once the last provider is gone, the TcpClient constructor's connect is refused.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));

            using (var third = new CompositionContainer(Program.CreateCatalog()))
            {
                int newPort = third.GetExportedValue<IHttpServiceLocatorPortProvider>().Port;
                // The restarted server starts empty, so the earlier key is gone.
                Assert.StartsWith("404 ", Get(newPort, "shared"));
            }
        }

        [Fact]
        public void RefusalsCloseOrReport()
        {
            var errors = new StringWriter();
            TextWriter standardError = Console.Error;
            // The server writes errors from its own threads, so the captured writer is
            // synchronized.
            Console.SetError(TextWriter.Synchronized(errors));
            try
            {
                using (var container = new CompositionContainer(Program.CreateCatalog()))
                {
                    int port = container.GetExportedValue<IHttpServiceLocatorPortProvider>().Port;
                    // A POST is expected to be closed without any response bytes.
                    Assert.Equal(string.Empty, Send(port, "POST /svc HTTP/1.0\r\n\r\n"));

                    using (var client = Connect(port, "GET /foo?bar HTTP/1.0\r\n\r\n"))
                    {
                        // The error is reported asynchronously, so the connection stays open while
                        // the loop polls up to 100 times 50 ms, about five seconds.
                        for (int i = 0; i < 100 && !errors.ToString().Contains("unknown method type foo"); i++)
                        {
                            Thread.Sleep(50);
                        }
                    }
                    Assert.Contains("unknown method type foo", errors.ToString());
                }
            }
            finally
            {
                Console.SetError(standardError);
            }
        }

        /// <summary>
        /// Stores the pair n=a under each key.
        /// </summary>
        private static void Publish(int port, params string[] keys)
        {
            foreach (var key in keys)
            {
                Get(port, $"publish?{key}=%0D%0A%0D%0An=a");
            }
        }

        /// <summary>
        /// Sends a GET and gives the status code, a space and the body.
        /// </summary>
        private static string Get(int port, string path)
        {
            string response = Send(port, $"GET /{path} HTTP/1.0\r\n\r\n");
            int bodyStart = response.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4;
            // "HTTP/1.0 " is 9 characters and the next 4 are the code and a space, so "HTTP/1.0
            // 200 OK" gives "200 ".
            return response.Substring("HTTP/1.0 ".Length, 4) + response.Substring(bodyStart);
        }

        private static string Send(int port, string request)
        {
            using (var client = Connect(port, request))
            using (var reader = new StreamReader(client.GetStream(), Encoding.UTF8))
            {
                // This reads until the server closes the connection. ReceiveTimeout makes a silent
                // server raise an IOException after 5 s instead of hanging.
                return reader.ReadToEnd();
            }
        }

        private static TcpClient Connect(int port, string request)
        {
            var client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 };
            byte[] bytes = Encoding.UTF8.GetBytes(request);
            // The request is written but the stream is left open, and the caller owns the client
            // and must dispose it.
            client.GetStream().Write(bytes, 0, bytes.Length);
            return client;
        }
    }
}
