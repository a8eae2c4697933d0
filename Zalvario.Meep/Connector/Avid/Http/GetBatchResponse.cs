/*
 * Batch summary deserialized from the service's JSON reply. Its Id is stored as the payment file's
 * numeric remote batch ID, and nested types hold identifier scheme and status pairs.
 */
namespace Zalvario.Meep.Connector.Avid.Http
{
	class GetBatchResponse
	{
		public class ExternalIdentifierProperties
		{
			public string Value { get; set; }
			public string Scheme { get; set; }
		}

		public class StatusProperties
		{
			public int Id { get; set; }
			public string Description { get; set; }
		}

		public int Id { get; set; }
		public ExternalIdentifierProperties ExternalIdentifier { get; set; }
		public StatusProperties Status { get; set; }
		public string DateCreated { get; set; }
		public int PaymentCount { get; set; }
		public double TotalAmount { get; set; }
		public string CreatedBy { get; set; }
	}
}
