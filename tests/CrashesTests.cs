/*
 * Tests the Crashes reporter and Program.Main against a one-shot HTTP listener on a loopback port.
 * Each test passes a send callback to ReceiveOneReport, which starts listening before it runs the
 * callback and returns the single JSON body it receives. Tests that go through TrackError or Main
 * give the endpoint in CRASHES_API_URL, and Dispose clears that variable again.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace EvreTec.Tests
{
    public class CrashesTests : IDisposable
    {
        /// <summary>
        /// xUnit disposes the test class instance after each test, so an endpoint set by one test
        /// does not carry into the next.
        /// </summary>
        public void Dispose() => Environment.SetEnvironmentVariable("CRASHES_API_URL", null);

        private static string UnusedLoopbackUrl()
        {
            // Port 0 lets the OS pick a free port, and stopping the listener frees it again, so
            // the URL has no server behind it until one is bound.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        // Listens on a free loopback port, lets send post to it, and hands back the one body received, as JSON.
        private static async Task<JsonElement> ReceiveOneReport(Func<string, Task> send)
        {
            string url = UnusedLoopbackUrl();
            using var listener = new HttpListener();
            listener.Prefixes.Add(url);
            // Started before send runs, so the request cannot arrive before anything is listening.
            listener.Start();
            Task sending = send(url);
            // WaitAsync throws a TimeoutException after 30 seconds with no request, so the test
            // fails instead of hanging.
            var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
            using var reader = new StreamReader(context.Request.InputStream);
            string body = await reader.ReadToEndAsync();
            context.Response.Close();
            // Awaited only after the response is closed, because the sender is waiting for that
            // response; awaiting here also passes on any exception from send.
            await sending;
            return JsonDocument.Parse(body).RootElement;
        }

        [Fact]
        public async Task SendStringToApiAsync_PostsErrorReportJson()
        {
            var report = await ReceiveOneReport(url => Crashes.SendStringToApiAsync(url, "boom"));

            Assert.Equal("boom", report.GetProperty("message").GetString());
            Assert.Equal("0", report.GetProperty("logKind").GetString());
            Assert.False(string.IsNullOrEmpty(report.GetProperty("appVersion").GetString()));
            // GetGuid throws unless the value parses as a Guid, so this line checks the format.
            report.GetProperty("appGuid").GetGuid();
        }

        [Fact]
        public async Task SetAppGuid_ReportsCarryThatGuid()
        {
            var guid = Guid.NewGuid();
            Crashes.SetAppGuid(guid.ToString());

            var report = await ReceiveOneReport(url => Crashes.SendStringToApiAsync(url, "boom"));

            Assert.Equal(guid, report.GetProperty("appGuid").GetGuid());
        }

        [Fact]
        public async Task SendStringToApiAsync_ClosedPort_Throws()
        {
            await Assert.ThrowsAsync<HttpRequestException>(() => Crashes.SendStringToApiAsync(UnusedLoopbackUrl(), "boom"));
        }

        [Fact]
        public async Task Main_PrintsStartLineAndReportsTestException()
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                var report = await ReceiveOneReport(url =>
                {
                    Environment.SetEnvironmentVariable("CRASHES_API_URL", url);
                    // Runs on the thread pool so Main cannot block the callback before
                    // ReceiveOneReport starts waiting.
                    return Task.Run(() => Program.Main());
                });
                Assert.Contains("ExceptionMessage: This is a test exception", report.GetProperty("message").GetString());
            }
            finally
            {
                // Restored in finally so a failed assertion does not leave later tests writing
                // into the captured writer.
                Console.SetOut(console);
            }
            Assert.Contains("EvreTec application started.", output.ToString());
        }

        [Fact]
        public async Task TrackError_ReportsMessageAndStackTrace()
        {
            Exception caught;
            // Thrown and caught so the exception has a stack trace, because an exception that was
            // never thrown has a null StackTrace.
            try { throw new InvalidOperationException("disk full"); }
            catch (Exception ex) { caught = ex; }

            var report = await ReceiveOneReport(url =>
            {
                Environment.SetEnvironmentVariable("CRASHES_API_URL", url);
                return Crashes.TrackError(caught);
            });

            string message = report.GetProperty("message").GetString();
            Assert.Contains("ExceptionMessage: disk full", message);
            Assert.Contains("StackTrace: " + caught.StackTrace, message);
        }

        [Fact]
        public async Task TrackError_ClosedPort_DoesNotThrow()
        {
            Environment.SetEnvironmentVariable("CRASHES_API_URL", UnusedLoopbackUrl());
            // The test passes as long as no exception escapes TrackError.
            await Crashes.TrackError(new Exception("boom"));
        }
    }
}
