/*
 * Report-info request whose ToString serializes both IDs to JSON under the keys reportID and
 * companyID.
 */
using Newtonsoft.Json;

namespace Zalvario.Meep.Connector.Nvoicepay.Http
{
  class GetReportInfoRequest
  {
    [JsonProperty("reportID")]
    public string ReportId { get; set; }

    [JsonProperty("companyID")]
    public string CompanyId { get; set; }

    public override string ToString()
    {
      return JsonConvert.SerializeObject(this);
    }
  }
}
