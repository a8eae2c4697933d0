// Stand-in for the RPS middleware client library, which no package registry serves: only the
// members that RPSSharedServiceManager calls. The environment variable RPS_MIDDLEWARE_URL, when
// set, replaces the configured URL so that runs reach a server on this machine.
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using RpsMiddlewareClient.DataContracts;

namespace RPSMiddlewareClient
{
    public static class RpsMiddlewareClient
    {
        private static readonly HttpClient Http = new HttpClient();
        private static Config _config;

        public static void InitializeClient(Config config)
        {
            _config = config;
        }

        /// <summary>
        /// Posts the batch to the orchestrator and returns its (status, message), or ("ERROR",
        /// reason) when the call fails.
        /// </summary>
        public static Tuple<string, string> ActualizePaymentBatch(string batchId, string erpCallType)
        {
            try
            {
                if (_config == null)
                    return Tuple.Create("ERROR", "The client is not initialized");
                var url = Environment.GetEnvironmentVariable("RPS_MIDDLEWARE_URL");
                if (string.IsNullOrWhiteSpace(url))
                    url = _config.RpsMiddlewareURL;
                var body = JsonSerializer.Serialize(new { batchId, erpCallType, enrollmentGuid = _config.MIDEnrollmentGUID });
                var request = new HttpRequestMessage(HttpMethod.Post, url.TrimEnd('/') + "/actualizePaymentBatch")
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };
                request.Headers.Add("Ocp-Apim-Subscription-Key", _config.OcpApimSubscriptionKey ?? "");
                var response = Http.SendAsync(request).Result;
                var text = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode && string.IsNullOrWhiteSpace(text))
                    return Tuple.Create("ERROR", response.ReasonPhrase);
                using (var json = JsonDocument.Parse(text))
                {
                    var root = json.RootElement;
                    return Tuple.Create(root.GetProperty("status").GetString(), root.GetProperty("message").GetString());
                }
            }
            catch (Exception ex)
            {
                return Tuple.Create("ERROR", ex.GetBaseException().Message);
            }
        }
    }
}
