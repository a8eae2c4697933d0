/*
 * Talks to the AvidXchange REST API: it gets a bearer token, uploads one payment batch as XML, and
 * polls a batch by its external id. Each public method first calls ConfigureHttpClient, which sets
 * the shared client and ApiPathPrefix. The private Get helper relies on that having run. Every
 * call except the token request sends the bearer token read from the static
 * Configuration.AccessToken, not from the config argument.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalvario.Meep.Connector.Avid.Http {
  /// <summary>
  ///   Calls to the AvidXchange API. The client is shared and rebuilt when the base address of the
  ///   configuration changes; the path prefix is the rest of the configured base URL.
  /// </summary>
  internal static class HttpConnector {
    private static HttpClient HttpClient { get; set; }

    /// <summary>
    /// Every ConfigureHttpClient call overwrites this, so it holds the path part of the last
    /// configuration passed.
    /// </summary>
    public static string ApiPathPrefix = "";

    public static string AuthorizationPath { get; } = "/oauth/token";

    public static string PostPaymentBatch { get; } = "/api/paymentbatches";

    /// <summary>
    /// Ends in "externalId=", so FetchBatch appends the escaped id directly as the query value.
    /// </summary>
    public static string GetBatchByExternalId { get; } = "/api/batches?externalId=";

    /// <summary>
    /// string.Format fills {0} with the Id from the batch lookup.
    /// </summary>
    public static string GetBatchPayments { get; } = "/api/batches/{0}/payments";


    /// <summary>
    ///   New access token from the user name, password and developer token; it is taken to expire
    ///   five minutes early.
    /// </summary>
    public static async Task<AccessToken> GetNewAccessToken(Configuration config) {
      ConfigureHttpClient(config);
      var request = new HttpRequestMessage(HttpMethod.Post, ApiPathPrefix + AuthorizationPath);
      request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
      request.Headers.Add("DeveloperToken", config.DeveloperToken);
      // Password grant: the user name and password go in the form body, and the developer token
      // goes in a header.
      request.Content = new FormUrlEncodedContent(new List<KeyValuePair<string, string>> {
        new KeyValuePair<string, string>("grant_type", "password"),
        new KeyValuePair<string, string>("username", config.UserName),
        new KeyValuePair<string, string>("password", config.Password)
      });
      var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
      if (!response.IsSuccessStatusCode)
        throw new Exception(response.ReasonPhrase);
      var json = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
      // With expires_in 3600, the expiration is set 3300 seconds from now, in local time.
      return new AccessToken {
        Token = json["access_token"].Value<string>(),
        Expiration = DateTime.Now.AddSeconds(json["expires_in"].Value<double>() - 300.0)
      };
    }


    /// <summary>
    ///   Uploads the batch XML; result is "" on success, else the service's message or the reason
    ///   phrase.
    /// </summary>
    public static bool SendPaymentBatch(Configuration config, string xml, out string result) {
      ConfigureHttpClient(config);
      var request = new HttpRequestMessage(HttpMethod.Post, ApiPathPrefix + PostPaymentBatch);
      request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Configuration.AccessToken);
      request.Content = new StringContent(xml, Encoding.UTF8, "application/xml");
      // Blocks on the result, so this method is synchronous while its siblings are async.
      var response = HttpClient.SendAsync(request).Result;
      if (response.IsSuccessStatusCode) {
        result = "";
        return true;
      }
      // The reason phrase is the default. It is replaced only when the body is a JSON object with
      // a non-blank "message". A body that is not a JSON object throws JsonException, which leaves
      // the reason phrase.
      result = response.ReasonPhrase;
      try {
        var message = JObject.Parse(response.Content.ReadAsStringAsync().Result)["message"]?.Value<string>();
        if (!string.IsNullOrWhiteSpace(message))
          result = message;
      }
      catch (JsonException) {
      }
      return false;
    }


    /// <summary>
    ///   Status of the batch with the external id that SendFile recorded. For a final status,
    ///   StringResponse holds the batch and its payments as one JSON object.
    /// </summary>
    public static async Task<BatchStatusResponse> FetchBatch(Configuration config, string externalBatchId) {
      ConfigureHttpClient(config);
      var batch = await Get(GetBatchByExternalId + Uri.EscapeDataString(externalBatchId)).ConfigureAwait(false);
      // 404 means the batch is unknown, any 5xx is treated as transient and retried as Pending,
      // and any other 4xx throws with the reason phrase.
      if (batch.Item1 == HttpStatusCode.NotFound)
        return new BatchStatusResponse { Status = RemoteBatchStatus.NotFound };
      if ((int)batch.Item1 >= 500)
        return new BatchStatusResponse { Status = RemoteBatchStatus.Pending };
      if ((int)batch.Item1 >= 400)
        throw new Exception(batch.Item2);

      var batchResponse = JsonConvert.DeserializeObject<GetBatchResponse>(batch.Item2);
      RemoteBatchStatus status;
      // A missing Status or any other description stays Pending, and the payments are not fetched.
      switch (batchResponse.Status?.Description) {
        case "Processed": status = RemoteBatchStatus.Ready; break;
        case "Rejected": status = RemoteBatchStatus.Invalid; break;
        case "Voided": status = RemoteBatchStatus.Voided; break;
        default: return new BatchStatusResponse { Status = RemoteBatchStatus.Pending };
      }

      // Payments are fetched only for a final status. Any answer but 200 throws with the reason
      // phrase.
      var payments = await Get(string.Format(GetBatchPayments, batchResponse.Id)).ConfigureAwait(false);
      if (payments.Item1 != HttpStatusCode.OK)
        throw new Exception(payments.Item2);
      // The raw bodies are joined as text, so the result is valid JSON only if both bodies are.
      return new BatchStatusResponse {
        Status = status,
        StringResponse = "{\"BatchResponse\":" + batch.Item2 + ",\"PaymentsResponse\":" + payments.Item2 + "}"
      };
    }


    /// <summary>
    /// On success the string is the body; otherwise it is the reason phrase, and the body is read
    /// but dropped.
    /// </summary>
    private static async Task<Tuple<HttpStatusCode, string>> Get(string path) {
      var request = new HttpRequestMessage(HttpMethod.Get, ApiPathPrefix + path);
      request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Configuration.AccessToken);
      var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
      var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
      return Tuple.Create(response.StatusCode, response.IsSuccessStatusCode ? content : response.ReasonPhrase);
    }


    private static void ConfigureHttpClient(Configuration config) {
      if (!Utils.ParseUrl(config.BaseUrl, out var baseUri, out var restOfUrl))
        throw new Exception("Base URL is invalid (" + config.BaseUrl + ")");
      // Uri compares by value, so the client is disposed and rebuilt only when the host part
      // changes.
      if (HttpClient?.BaseAddress != baseUri) {
        HttpClient?.Dispose();
        HttpClient = new HttpClient { BaseAddress = baseUri };
      }
      ApiPathPrefix = restOfUrl;
    }
  }
}
