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
    public class CrashesTests
    {
        private static string ClosedUrl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        // Listens on a free loopback port, lets send post to it, and hands back the one body received.
        private static async Task<string> ReceiveOnePost(Func<string, Task> send)
        {
            string url = ClosedUrl();
            using var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Task sending = send(url);
            var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
            using var reader = new StreamReader(context.Request.InputStream);
            string body = await reader.ReadToEndAsync();
            context.Response.Close();
            await sending;
            return body;
        }

        [Fact]
        public async Task SendStringToApiAsync_PostsErrorReportJson()
        {
            string body = await ReceiveOnePost(url => Crashes.SendStringToApiAsync(url, "boom"));

            var report = JsonDocument.Parse(body).RootElement;
            Assert.Equal("boom", report.GetProperty("message").GetString());
            Assert.Equal("0", report.GetProperty("logKind").GetString());
            Assert.False(string.IsNullOrEmpty(report.GetProperty("appVersion").GetString()));
            report.GetProperty("appGuid").GetGuid();
        }

        [Fact]
        public async Task SendStringToApiAsync_ClosedPort_Throws()
        {
            await Assert.ThrowsAsync<HttpRequestException>(() => Crashes.SendStringToApiAsync(ClosedUrl(), "boom"));
        }
    }
}
