/*
 * Reads only the batch status string from a batch JSON response.
 */
using Newtonsoft.Json;

namespace Zalvario.Meep.Connector.Nvoicepay.Http
{
  class GetBatchResponse
  {
    [JsonProperty("status")]
    public string Status { get; set; }
  }
}
