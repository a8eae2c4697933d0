/*
 * Holds the JSON reply to a batch upload, mapped by JsonProperty names; IsSuccessful accepts only
 * a Finalized status.
 */
using System;
using Newtonsoft.Json;

namespace Zalvario.Meep.Connector.Nvoicepay.Http
{
	internal class UploadBatchResponse
	{
		[JsonProperty("paymentBatchID")]
		public string PaymentBatchId { get; set; }

		[JsonProperty("status")]
		public string Status { get; set; }

		[JsonProperty("createdDate")]
		public DateTimeOffset CreatedDate { get; set; }

		[JsonProperty("invoiceCount")]
		public long InvoiceCount { get; set; }

		/// <summary>
		/// Always succeeds, handing back the batch ID as the message.
		/// </summary>
		public bool Analyze(out string message)
		{
			message = PaymentBatchId;
			return true;
		}

		public bool IsSuccessful(out string message)
		{
			// Only Finalized counts as success; a null Status does not.
			if ("Finalized".Equals(Status))
			{
				message = "";
				return true;
			}
			message = "Unexpected status returned " + Status;
			return false;
		}
	}
}
