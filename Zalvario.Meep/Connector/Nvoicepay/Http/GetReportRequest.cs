/*
 * Report request body whose ToString serializes to JSON, sending Locations as an array under
 * locationIDs, e.g. {"locationIDs":["L1","L2"],...}. The dates are passed as preformatted strings,
 * not as DateTime.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zalvario.Meep.Connector.Nvoicepay.Http
{
  class GetReportRequest
  {
    [JsonProperty("locationIDs")]
    public IList<string> Locations { get; set; }

    [JsonProperty("startDate")]
    public string StartDate { get; set; }

    [JsonProperty("endDate")]
    public string EndDate { get; set; }

    [JsonProperty("companyID")]
    public string CompanyId { get; set; }

    public override string ToString()
    {
      return JsonConvert.SerializeObject(this);
    }
  }
}
