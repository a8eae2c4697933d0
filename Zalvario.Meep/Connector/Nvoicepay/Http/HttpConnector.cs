/*
 * Sends requests to a remote payments API over two shared static HttpClient instances, one for the
 * token endpoint and one for every other call. Each public entry point first calls
 * ConfigureHttpClient, which rebuilds a client only when its configured base address changes and
 * resets the path prefix that later requests put before each endpoint path. GetNewAccessToken
 * obtains a bearer token, while the other requests send whatever the static
 * Configuration.AccessToken holds. GetBatchResult turns the batch's remote status and follow-up
 * fetches into a BatchStatusResponse, and the report methods request a report, poll its status and
 * then download it. Because clients, prefix and authorization path are static, all callers share
 * whichever configuration was applied last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalvario.Meep.Connector.Nvoicepay.Http
{
	internal class HttpConnector
	{
		/// <summary>
		/// Used by every call except the token request, and replaced by ConfigureHttpClient
		/// whenever the base address parsed from BaseUrl differs from the current one.
		/// </summary>
		private static HttpClient HttpClient { get; set; }

		/// <summary>
		/// Used only by GetNewAccessToken, so the token endpoint can live on a different host than
		/// the API.
		/// </summary>
		private static HttpClient HttpAuthorizationClient { get; set; }

		/// <summary>
		/// These phrases are compared, exactly and case-sensitively, with exception messages in
		/// GetBatchResult, which works because FetchBatchData throws with the response's
		/// ReasonPhrase as the message.
		/// </summary>
		internal static readonly string NotFoundReasonPhrase = "Not Found";

		internal static readonly string BadRequestReasonPhrase = "Bad Request";

		internal static readonly string InternalServerErrorReasonPhrase = "Internal Server Error";

		/// <summary>
		/// Relative to the authorization client's base address; ConfigureHttpClient overwrites it
		/// only when the authentication URL has a non-blank remainder after its base.
		/// </summary>
		public static string AuthorizationPath = "/connect/token";

		/// <summary>
		/// ConfigureHttpClient sets this to the remainder of BaseUrl after its base address, and
		/// each request puts it before an endpoint path; a prefix of "/v1" makes the report
		/// download path "/v1/api/Reports/getReport?api-version=3.0".
		/// </summary>
		public static string ApiPathPrefix = "";

		/// <summary>
		/// Each endpoint carries its own api-version query, so the versions differ per endpoint
		/// (1.0, 2.0 or 3.0).
		/// </summary>
		public static string PostPaymentBatch { get; } = "/api/Invoice/uploadCompleteInvoiceBatchFromFile?api-version=1.0";

		public static string PostGetPaymentsFromBatch { get; } = "/api/Payment/getPaymentsFromBatch?api-version=1.0";

		public static string PostGetInvoiceBatchStatus { get; } = "/api/Invoice/getInvoiceBatchStatus?api-version=1.0";

		public static string PostGetInvoiceBatch { get; } = "/api/Invoice/getInvoiceBatch?api-version=2.0";

		public static string PostListInvoices { get; } = "/api/Invoice/listInvoices?api-version=2.0";

		public static string PostGetReturnFile { get; } = "/api/ReturnFile/getReturnFile?api-version=1.0";

		public static string PostRequestOutstandingChecksReport { get; } = "/api/Reports/requestOutstandingChecksReport?api-version=3.0";

		public static string PostRequestUnprocessedNvpMastercardTransactionsReport { get; } = "/api/Reports/RequestUnprocessedNVPMastercardTransactionsReport?api-version=3.0";

		public static string PostRequestPaymentReconciliationReport { get; } = "/api/Reports/requestPaymentReconciliationReport?api-version=3.0";

		public static string PostRequestVendorPaymentMethod { get; } = "/api/Reports/requestVendorPaymentMethod?api-version=3.0";

		public static string PostGetReportStatus { get; } = "/api/Reports/getReportStatus?api-version=3.0";

		public static string PostGetReport { get; } = "/api/Reports/getReport?api-version=3.0";

		/// <summary>
		/// Performs a client-credentials grant with a form-encoded body and blocks on the reply;
		/// the returned token is the access_token field, and expiration is set 300 seconds before
		/// the server's lifetime runs out, so expires_in of 3600 gives local time now plus 3300
		/// seconds.
		/// </summary>
		public static string GetNewAccessToken(Configuration config, out DateTime expiration)
		{
			ConfigureHttpClient(config);
			HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, AuthorizationPath);
			httpRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			List<KeyValuePair<string, string>> credentials = new List<KeyValuePair<string, string>>();
			credentials.Add(new KeyValuePair<string, string>("client_id", config.ClientId));
			credentials.Add(new KeyValuePair<string, string>("client_secret", config.ClientSecret));
			credentials.Add(new KeyValuePair<string, string>("grant_type", "client_credentials"));
			httpRequestMessage.Content = new FormUrlEncodedContent(credentials);
			// Goes through the authorization client, whose base address comes from
			// AuthenticationUrl rather than BaseUrl.
			HttpResponseMessage httpResponseMessage = HttpAuthorizationClient.SendAsync(httpRequestMessage).Result;
			if (!httpResponseMessage.IsSuccessStatusCode)
			{
				// Only the reason phrase reaches the caller; the response body is not read on this
				// path.
				throw new Exception(httpResponseMessage.ReasonPhrase);
			}
			dynamic json = JsonConvert.DeserializeObject(httpResponseMessage.Content.ReadAsStringAsync().Result);
			expiration = DateTime.Now.AddSeconds(Convert.ToDouble(json.expires_in) - 300.0);
			return json.access_token;
		}

		/// <summary>
		/// Uploads the batch as multipart form data with the file name minus its extension, the
		/// company ID and the XML payload; on failure it returns null and puts the explanation in
		/// message instead of throwing.
		/// </summary>
		public static UploadBatchResponse SendPaymentBatch(Configuration config, string fileName, Stream batch, out string message)
		{
			ConfigureHttpClient(config);
			HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, ApiPathPrefix + PostPaymentBatch);
			httpRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Configuration.AccessToken);
			MultipartFormDataContent multipartFormDataContent = new MultipartFormDataContent();
			multipartFormDataContent.Add(new StringContent(Path.GetFileNameWithoutExtension(fileName)), "FileName");
			multipartFormDataContent.Add(new StringContent(config.CompanyId), "CompanyID");
			// The stream is read from its current position when the request is sent, so the caller
			// must position it at the start of the batch.
			StreamContent streamContent = new StreamContent(batch);
			streamContent.Headers.ContentType = new MediaTypeHeaderValue("text/xml");
			streamContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
			{
				Name = "Payload",
				FileName = fileName
			};
			multipartFormDataContent.Add(streamContent, "Payload");
			httpRequestMessage.Content = multipartFormDataContent;
			HttpResponseMessage httpResponseMessage = HttpClient.SendAsync(httpRequestMessage).Result;
			if (!httpResponseMessage.IsSuccessStatusCode)
			{
				string content = httpResponseMessage.Content.ReadAsStringAsync().Result;
				// An empty error body deserializes to null, which is why the fallback to the
				// reason phrase is needed.
				ErrorResponse errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(content);
				message = errorResponse?.GetMessage() ?? httpResponseMessage.ReasonPhrase;
				return null;
			}
			UploadBatchResponse result = JsonConvert.DeserializeObject<UploadBatchResponse>(httpResponseMessage.Content.ReadAsStringAsync().Result);
			// Success is signalled by a non-null result with an empty message; the caller still
			// has to inspect the result's own status.
			message = "";
			return result;
		}

		/// <summary>
		/// Posts the batch and company IDs as JSON, using GetBatchRequest's ToString output as the
		/// body, and returns the raw response text.
		/// </summary>
		private static async Task<string> FetchBatchData(string url, Configuration config, string batch)
		{
			ConfigureHttpClient(config);
			HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, ApiPathPrefix + url);
			request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Configuration.AccessToken);
			GetBatchRequest getBatchRequest = new GetBatchRequest
			{
				PaymentBatchId = batch,
				CompanyId = config.CompanyId
			};
			StringContent stringContent = new StringContent(getBatchRequest.ToString());
			stringContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
			request.Content = stringContent;
			HttpResponseMessage httpResponseMessage = await HttpClient.SendAsync(request);
			if (!httpResponseMessage.IsSuccessStatusCode)
			{
				// The message is exactly the ReasonPhrase so GetBatchResult can sort failures by
				// comparing it with the phrase constants.
				throw new Exception(httpResponseMessage.ReasonPhrase);
			}
			return httpResponseMessage.Content.ReadAsStringAsync().Result;
		}

		/// <summary>
		/// Maps the remote batch status to a RemoteBatchStatus: ReturnFileReady fetches the return
		/// file and yields Ready or Voided, ValidationError fetches the invoice list and yields
		/// Invalid, and any other status text yields Pending with a null Result; StringResponse is
		/// left unset on every path.
		/// </summary>
		public static async Task<BatchStatusResponse> GetBatchResult(Configuration config, string batch)
		{
			try
			{
				string batchResponse = await FetchBatchData(PostGetInvoiceBatch, config, batch);
				// The comparisons below are ordinal and case-sensitive, so a status differing only
				// in case falls through to Pending.
				string status = JObject.Parse(batchResponse)["status"].Value<string>();
				if (status.Equals("ReturnFileReady"))
				{
					string returnFile = await FetchBatchData(PostGetReturnFile, config, batch);
					// The wrapper is built by splicing raw response text into a JSON string, so
					// both replies must be valid JSON values; if not, Parse throws and, since that
					// message matches no reason phrase, the exception is rethrown.
					JObject jObject = JObject.Parse("{" + Environment.NewLine + "\"BatchResponse\":" + batchResponse + "," + Environment.NewLine + "\"PaymentsResponse\":" + returnFile + Environment.NewLine + "}");
					// The return file can come in two shapes, with payments under
					// CustomReturnFile.Payments or under ReturnFile.Payments.Payment; a ready
					// batch with neither is reported as Voided rather than Ready.
					if (jObject.SelectToken("$.PaymentsResponse.CustomReturnFile.Payments") == null && jObject.SelectToken("$.PaymentsResponse.ReturnFile.Payments.Payment") == null)
					{
						return new BatchStatusResponse
						{
							Status = RemoteBatchStatus.Voided,
							Result = jObject
						};
					}
					return new BatchStatusResponse
					{
						Status = RemoteBatchStatus.Ready,
						Result = jObject
					};
				}
				if (status.Equals("ValidationError"))
				{
					string invoices = await FetchBatchData(PostListInvoices, config, batch);
					JObject result = JObject.Parse("{" + Environment.NewLine + "\"BatchResponse\":" + batchResponse + "," + Environment.NewLine + "\"PaymentsFromBatch\":" + invoices + Environment.NewLine + "}");
					return new BatchStatusResponse
					{
						Status = RemoteBatchStatus.Invalid,
						Result = result
					};
				}
				// Any status other than the two above, including text the code does not know, is
				// treated as still in progress.
				return new BatchStatusResponse
				{
					Status = RemoteBatchStatus.Pending,
					Result = null
				};
			}
			catch (Exception ex)
			{
				// A server error is read as a temporary condition, so the caller sees Pending and
				// can ask again later.
				if (ex.Message.Equals(InternalServerErrorReasonPhrase))
				{
					return new BatchStatusResponse
					{
						Status = RemoteBatchStatus.Pending,
						Result = null
					};
				}
				// Both 404 and 400 are reported as NotFound, so an unknown batch ID and a rejected
				// request look the same to the caller.
				if (ex.Message.Equals(NotFoundReasonPhrase) || ex.Message.Equals(BadRequestReasonPhrase))
				{
					return new BatchStatusResponse
					{
						Status = RemoteBatchStatus.NotFound,
						Result = null
					};
				}
				// Anything else, such as a 401 with an expired token or a parse failure,
				// propagates with its original stack.
				throw;
			}
		}

		/// <summary>
		/// Requests the report, polls its status until it reads Completed, then downloads it. A Failed
		/// or Error status throws; otherwise only cancellation ends an unfinished wait.
		/// </summary>
		public static async Task<string> GetOutstandingChecksReportAsync(Configuration config, IList<string> locations, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken, int pollInterval = 1000)
		{
			ConfigureHttpClient(config);
			string reportId = await RequestOutstandingChecksReport(config, locations, fromDate, toDate);
			while (true)
			{
				// Checked once per loop before each status request, so a cancellation takes effect
				// only after the current request and any sleep already in progress.
				cancellationToken.ThrowIfCancellationRequested();
				string status = await GetReportStatus(config, reportId);
				if (status.Equals("Completed"))
				{
					break;
				}
				if (status.Equals("Failed") || status.Equals("Error"))
				{
					throw new Exception("Report " + reportId + " ended with status " + status);
				}
				// Waits pollInterval milliseconds (1000 by default) between status requests; the
				// cancellation token is not observed during this wait.
				Thread.Sleep(pollInterval);
			}
			string reportData = await GetReportData(config, reportId);
			return reportData;
		}

		/// <summary>
		/// Starts an outstanding-checks report for the given locations and date range and returns
		/// the reportId from the reply, which the polling loop then passes to GetReportStatus and
		/// GetReportData.
		/// </summary>
		internal static async Task<string> RequestOutstandingChecksReport(Configuration config, IList<string> locations, DateTime fromDate, DateTime toDate)
		{
			HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, ApiPathPrefix + PostRequestOutstandingChecksReport);
			request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Configuration.AccessToken);
			GetReportRequest getReportRequest = new GetReportRequest
			{
				Locations = locations,
				StartDate = fromDate.ToString(CultureInfo.InvariantCulture),
				EndDate = toDate.ToString(CultureInfo.InvariantCulture),
				CompanyId = config.CompanyId
			};
			StringContent stringContent = new StringContent(getReportRequest.ToString());
			stringContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
			request.Content = stringContent;
			HttpResponseMessage response = await HttpClient.SendAsync(request);
			if (!response.IsSuccessStatusCode)
			{
				// Unlike the status and download calls, a failure here throws the response body as
				// the message rather than the reason phrase.
				throw new Exception(response.Content.ReadAsStringAsync().Result);
			}
			JObject jObject = JObject.Parse(response.Content.ReadAsStringAsync().Result);
			return jObject["reportId"].Value<string>();
		}

		/// <summary>
		/// Same request, poll and download sequence as the outstanding-checks report, ending only
		/// on Completed, on Failed or Error, on cancellation, or on an exception from a request.
		/// </summary>
		public static async Task<string> GetUnprocessedNvpMastercardTransactionsReportAsync(Configuration config, IList<string> locations, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken, int pollInterval = 1000)
		{
			ConfigureHttpClient(config);
			string reportId = await RequestUnprocessedNvpMastercardTransactionsReport(config, locations, fromDate, toDate);
			while (true)
			{
				cancellationToken.ThrowIfCancellationRequested();
				string status = await GetReportStatus(config, reportId);
				if (status.Equals("Completed"))
				{
					break;
				}
				if (status.Equals("Failed") || status.Equals("Error"))
				{
					throw new Exception("Report " + reportId + " ended with status " + status);
				}
				Thread.Sleep(pollInterval);
			}
			string reportData = await GetReportData(config, reportId);
			return reportData;
		}

		/// <summary>
		/// Starts the unprocessed transactions report for the date range and returns its reportId;
		/// a failed request throws with the response body as the message.
		/// </summary>
		internal static async Task<string> RequestUnprocessedNvpMastercardTransactionsReport(Configuration config, IList<string> locations, DateTime fromDate, DateTime toDate)
		{
			HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, ApiPathPrefix + PostRequestUnprocessedNvpMastercardTransactionsReport);
			request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Configuration.AccessToken);
			GetReportRequest getReportRequest = new GetReportRequest
			{
				StartDate = fromDate.ToString(CultureInfo.InvariantCulture),
				EndDate = toDate.ToString(CultureInfo.InvariantCulture),
				CompanyId = config.CompanyId
			};
			StringContent stringContent = new StringContent(getReportRequest.ToString());
			stringContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
			request.Content = stringContent;
			HttpResponseMessage response = await HttpClient.SendAsync(request);
			if (!response.IsSuccessStatusCode)
			{
				throw new Exception(response.Content.ReadAsStringAsync().Result);
			}
			JObject jObject = JObject.Parse(response.Content.ReadAsStringAsync().Result);
			return jObject["reportId"].Value<string>();
		}

		/// <summary>
		/// Same request, poll and download sequence as the other report methods, applied to the
		/// vendor payment method report.
		/// </summary>
		public static async Task<string> GetVendorPaymentMethodAsync(Configuration config, IList<string> locations, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken, int pollInterval = 1000)
		{
			ConfigureHttpClient(config);
			string reportId = await RequestVendorPaymentMethod(config, locations, fromDate, toDate);
			while (true)
			{
				cancellationToken.ThrowIfCancellationRequested();
				string status = await GetReportStatus(config, reportId);
				if (status.Equals("Completed"))
				{
					break;
				}
				if (status.Equals("Failed") || status.Equals("Error"))
				{
					throw new Exception("Report " + reportId + " ended with status " + status);
				}
				Thread.Sleep(pollInterval);
			}
			string reportData = await GetReportData(config, reportId);
			return reportData;
		}

		/// <summary>
		/// Starts the vendor payment method report for the date range and returns its reportId,
		/// throwing the response body on failure.
		/// </summary>
		internal static async Task<string> RequestVendorPaymentMethod(Configuration config, IList<string> locations, DateTime fromDate, DateTime toDate)
		{
			HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, ApiPathPrefix + PostRequestVendorPaymentMethod);
			request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Configuration.AccessToken);
			GetReportRequest getReportRequest = new GetReportRequest
			{
				StartDate = fromDate.ToString(CultureInfo.InvariantCulture),
				EndDate = toDate.ToString(CultureInfo.InvariantCulture),
				CompanyId = config.CompanyId
			};
			StringContent stringContent = new StringContent(getReportRequest.ToString());
			stringContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
			request.Content = stringContent;
			HttpResponseMessage response = await HttpClient.SendAsync(request);
			if (!response.IsSuccessStatusCode)
			{
				throw new Exception(response.Content.ReadAsStringAsync().Result);
			}
			JObject jObject = JObject.Parse(response.Content.ReadAsStringAsync().Result);
			return jObject["reportId"].Value<string>();
		}

		/// <summary>
		/// Returns the raw status text; callers stop polling on an exact, case-sensitive Completed,
		/// Failed or Error.
		/// </summary>
		internal static async Task<string> GetReportStatus(Configuration config, string reportId)
		{
			HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, ApiPathPrefix + PostGetReportStatus);
			request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Configuration.AccessToken);
			GetReportInfoRequest getReportInfoRequest = new GetReportInfoRequest
			{
				ReportId = reportId,
				CompanyId = config.CompanyId
			};
			StringContent stringContent = new StringContent(getReportInfoRequest.ToString());
			stringContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
			request.Content = stringContent;
			HttpResponseMessage response = await HttpClient.SendAsync(request);
			if (!response.IsSuccessStatusCode)
			{
				// A failed status request throws, which ends the caller's polling loop with that
				// exception instead of retrying.
				throw new Exception(response.ReasonPhrase);
			}
			JObject jObject = JObject.Parse(response.Content.ReadAsStringAsync().Result);
			// Reads the top-level status field of the reply.
			return jObject["status"].Value<string>();
		}

		/// <summary>
		/// Downloads a finished report and returns the body unparsed, so the caller decides how to
		/// read its format.
		/// </summary>
		internal static async Task<string> GetReportData(Configuration config, string reportId)
		{
			HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, ApiPathPrefix + PostGetReport);
			request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Configuration.AccessToken);
			GetReportInfoRequest getReportInfoRequest = new GetReportInfoRequest
			{
				ReportId = reportId,
				CompanyId = config.CompanyId
			};
			StringContent stringContent = new StringContent(getReportInfoRequest.ToString());
			stringContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
			request.Content = stringContent;
			HttpResponseMessage httpResponseMessage = await HttpClient.SendAsync(request);
			if (!httpResponseMessage.IsSuccessStatusCode)
			{
				throw new Exception(httpResponseMessage.ReasonPhrase);
			}
			return httpResponseMessage.Content.ReadAsStringAsync().Result;
		}

		/// <summary>
		/// Parses both configured URLs into a base address and a remainder, rebuilding each client
		/// only when its base differs; on the first call the clients are null, so the
		/// null-conditional comparison differs and both are created.
		/// </summary>
		private static void ConfigureHttpClient(Configuration config)
		{
			if (!Utils.ParseUrl(config.BaseUrl, out var baseUri, out var restOfUrl))
			{
				throw new Exception("Base URL is invalid (" + config.BaseUrl + ")");
			}
			// Uri equality compares values, so an unchanged base URL keeps the existing client and
			// its connections.
			if (HttpClient?.BaseAddress != baseUri)
			{
				// The old client is disposed before being replaced, so a request still running on
				// it from another caller could be cut off.
				HttpClient?.Dispose();
				HttpClient = new HttpClient
				{
					BaseAddress = baseUri
				};
			}
			// Overwritten on every call, even when the client is kept, so the prefix always
			// follows the current BaseUrl.
			ApiPathPrefix = restOfUrl;
			if (!Utils.ParseUrl(config.AuthenticationUrl, out var authenticationBaseUri, out restOfUrl))
			{
				throw new Exception("Authentication URL is invalid (" + config.AuthenticationUrl + ")");
			}
			if (HttpAuthorizationClient?.BaseAddress != authenticationBaseUri)
			{
				HttpAuthorizationClient?.Dispose();
				HttpAuthorizationClient = new HttpClient
				{
					BaseAddress = authenticationBaseUri
				};
			}
			// A blank remainder keeps the previous AuthorizationPath, which starts as
			// "/connect/token".
			if (!string.IsNullOrWhiteSpace(restOfUrl))
			{
				AuthorizationPath = restOfUrl;
			}
			// Sets the allowed TLS versions process-wide, affecting every connection in the
			// application, not just these clients.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
		}
	}
}
