/*
 * Batch lookup request whose ToString emits JSON under the service's key names, e.g.
 * {"paymentBatchID":"B1","companyID":"C1"}.
 */
using Newtonsoft.Json;

namespace Zalvario.Meep.Connector.Nvoicepay.Http
{
  class GetBatchRequest
  {
    [JsonProperty("paymentBatchID")]
    public string PaymentBatchId { get; set; }

    [JsonProperty("companyID")]
    public string CompanyId { get; set; }

    public override string ToString()
    {
      return JsonConvert.SerializeObject(this);
    }
  }
}
