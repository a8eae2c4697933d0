/*
 * Pairs one batch response with one payments response in a single object.
 */
namespace Zalvario.Meep.Connector.Nvoicepay.Http
{
  class BatchPaymentsCombinedResponses
  {
    public GetBatchResponse BatchResponse { get; set; }

    public GetPaymentsResponse PaymentsResponse { get; set;}
  }
}
