/*
 * Maps an error JSON body; GetMessage returns the nested message, or null when the error object is
 * missing or its message is null, empty or whitespace.
 */
using Newtonsoft.Json;

namespace Zalvario.Meep.Connector.Nvoicepay.Http
{
  [JsonObject(MemberSerialization.OptIn)]
  class ErrorResponse
  {
    [JsonProperty("error")]
    public ErrorProperties Error { get; set; }

    public string GetMessage()
    {
      return string.IsNullOrWhiteSpace(Error?.Message) ? null : Error.Message;
    }

    public class ErrorProperties
    {
      [JsonProperty("code")]
      public string Code { get; set; }

      [JsonProperty("message")]
      public string Message { get; set; }

      [JsonProperty("Details")]
      public object[] Details;
    }
  }
}
