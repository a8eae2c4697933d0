/*
 * Deserialization target holding both the batch summary and its payments list.
 */
namespace Zalvario.Meep.Connector.Avid.Http
{
	class BatchPaymentsCombinedResponses
	{
		public GetBatchResponse BatchResponse { get; set; }
		public GetPaymentsResponse PaymentsResponse { get; set; }
	}
}
