// Stand-in for the support service's LogInfo endpoint: prints each report that it receives.
using System;
using System.IO;
using System.Net;
using System.Text.Json;

namespace SupportService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/Api/Apps/LogInfo/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine($"Listening on {prefix}");
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    using var reader = new StreamReader(context.Request.InputStream);
                    var report = JsonDocument.Parse(reader.ReadToEnd()).RootElement;
                    string head = $"appGuid: {report.GetProperty("appGuid").GetGuid()}, " +
                        $"appVersion: {report.GetProperty("appVersion").GetString()}, " +
                        $"logKind: {report.GetProperty("logKind").GetString()}";
                    Console.WriteLine(head);
                    Console.WriteLine(report.GetProperty("message").GetString());
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }
    }
}
