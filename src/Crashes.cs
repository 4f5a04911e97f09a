using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Reflection;
using System.Threading.Tasks;

namespace EvreTec
{
    /// <summary>
    /// Reporting helper; errors are sent once to the support service's endpoint, with no retry.
    /// </summary>
    public static class Crashes
    {
        private const string RalsatoApiUrl = "https://support.example/Api/Apps/LogInfo";
        private static Guid? appGuid;

        /// <summary>
        /// Wraps data in an ErrorReport carrying the guid given to SetAppGuid, or a fresh random
        /// appGuid per call while none has been set.
        /// </summary>
        public static async Task SendStringToApiAsync(string url, string data)
        {
            using var client = new HttpClient();
            var er = new ErrorReport();
            er.appGuid = appGuid ?? Guid.NewGuid();
            // Falls back to "Inconnue" when there is no entry assembly or it has no version.
            er.appVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "Inconnue";
            er.message = data;
            er.logKind = "0";
            // Serialized with Newtonsoft.Json, so the JSON keys keep the lowercase property names
            // of ErrorReport.
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(er);
            var content = new StringContent(
                json,
                Encoding.UTF8,
                "application/json"
            );
            // The response status is not checked; a failed post ends silently unless PostAsync
            // throws.
            await client.PostAsync(url, content);
        }

        public static void SetAppGuid(string guid)
        {
            appGuid = Guid.Parse(guid);
        }

        /// <summary>
        /// Any failure inside, including network errors, is swallowed so reporting never throws to
        /// the caller.
        /// </summary>
        public static async Task TrackError(Exception ex)
        {
            try
            {
                // Collecter les informations système
                var appInfo = new
                {
                    AppName = AppDomain.CurrentDomain.FriendlyName,
                    AppVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "Inconnue",
                    OSVersion = Environment.OSVersion.ToString(),
                    MachineName = Environment.MachineName,
                    UserName = Environment.UserName,
                    ProcessorCount = Environment.ProcessorCount,
                    Is64BitProcess = Environment.Is64BitProcess,
                    CurrentDirectory = Environment.CurrentDirectory,
                    SystemDirectory = Environment.SystemDirectory,
                    DotNetVersion = Environment.Version.ToString(),
                    CommandLine = Environment.CommandLine,
                    StackTrace = ex.StackTrace ?? "No stack trace available",
                    ExceptionMessage = ex.Message
                };

                // Create a string representation of the appInfo object
                string appInfoString = string.Join(Environment.NewLine, 
                    appInfo.GetType().GetProperties()
                           .Select(p => $"{p.Name}: {p.GetValue(appInfo)}"));

                // Envoyer à l'API
                await SendStringToApiAsync(Environment.GetEnvironmentVariable("CRASHES_API_URL") ?? RalsatoApiUrl, appInfoString);
            }
            catch
            {
                // Capturer les exceptions pour éviter les crashs dans le reporting
            }
        }
    }

    /// <summary>
    /// Property names are the JSON field names the service receives.
    /// </summary>
    public class ErrorReport
    { 
        public string message { get; set; }
        public Guid appGuid { get; set; }
        public string appVersion { get; set; }
        public string logKind { get; set; }
    }
}
