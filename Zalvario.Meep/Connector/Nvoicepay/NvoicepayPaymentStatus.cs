/*
 * Turns a JSON payments response into payment status records, trying three layouts in order: a
 * CustomReturnFile.Payments array, a ReturnFile.Payments.Payment array, or a single Payment object
 * at that same path. Each record copies the reference number, remote ID, date with its time
 * dropped, amount and a mapped payment method, with an empty message and error code 0. VcardStatus
 * is derived from the mapped method rather than stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Zalvario.Meep.Connector.Nvoicepay
{
	internal class NvoicepayPaymentStatus
	{
		public string RemotePaymentId { get; private set; }
		public string CheckNumber { get; private set; }
		public string Message { get; private set; }
		public int ErrorCode { get; private set; }
		public decimal PaymentAmount { get; private set; }
		public DateTime PaymentDate { get; private set; }
		/// <summary>
		/// 1 only when the mapped method is VirtualCard, which both the "MasterCard" and "NVPCard"
		/// codes produce; every other method gives 0.
		/// </summary>
		public int VcardStatus => PaymentMethod == PaymentMethod.VirtualCard ? 1 : 0;
		public PaymentMethod PaymentMethod { get; set; }

		/// <summary>
		/// Runs lazily as an iterator, so no token is read and the "Unexpected response received"
		/// exception is not thrown until the caller starts enumerating.
		/// </summary>
		public static IEnumerable<NvoicepayPaymentStatus> GetPayments(JObject jsonResponse)
		{
			var allPaymentsCustom = jsonResponse.SelectToken("$.PaymentsResponse.CustomReturnFile.Payments");
			if (allPaymentsCustom is JArray payments)
			{
				foreach (var pmt in payments)
				{
					// Taking .Date drops the time of day, so a payment stamped 14:30 is recorded
					// at midnight of that same day.
					yield return new NvoicepayPaymentStatus
					{
						CheckNumber = pmt["ReferenceNumber"].Value<string>(),
						RemotePaymentId = pmt["PaymentID"].Value<string>(),
						PaymentDate = pmt["PaymentDate"].Value<DateTime>().Date,
						PaymentAmount = pmt["PaymentAmount"].Value<decimal>(),
						PaymentMethod = ConvertPaymentMethod(pmt["PaymentMethod"].Value<string>()),
						Message = string.Empty,
						ErrorCode = 0
					};
				}
			}
			else
			{
				// Reached when the custom path is absent or holds something other than an array.
				var allPayments = jsonResponse.SelectToken("$.PaymentsResponse.ReturnFile.Payments.Payment");
				if (allPayments is JArray pmtList)
				{
					// Entries that aren't objects are skipped here, whereas the custom branch
					// above uses every array entry as it is.
					foreach (var pmt in pmtList.Where(p => p is JObject))
					{
						yield return new NvoicepayPaymentStatus
						{
							CheckNumber = pmt["ReferenceNumber"].Value<string>(),
							RemotePaymentId = pmt["PaymentID"].Value<string>(),
							PaymentDate = pmt["PaymentDate"].Value<DateTime>().Date,
							PaymentAmount = pmt["PaymentAmount"].Value<decimal>(),
							PaymentMethod = ConvertPaymentMethod(pmt["PaymentMethod"].Value<string>()),
							Message = string.Empty,
							ErrorCode = 0
						};
					}
				}
				else if (allPayments is JObject pmt)
				{
					// A lone payment given as an object rather than as a one-element array is
					// turned into a record the same way.
					yield return new NvoicepayPaymentStatus
					{
						CheckNumber = pmt["ReferenceNumber"].Value<string>(),
						RemotePaymentId = pmt["PaymentID"].Value<string>(),
						PaymentDate = pmt["PaymentDate"].Value<DateTime>().Date,
						PaymentAmount = pmt["PaymentAmount"].Value<decimal>(),
						PaymentMethod = ConvertPaymentMethod(pmt["PaymentMethod"].Value<string>()),
						Message = string.Empty,
						ErrorCode = 0
					};
				}
				else
					throw new Exception("Unexpected response received");
			}
		}

		/// <summary>
		/// Matching is exact and case-sensitive: "IWIRE" and "IWire" both give Iwire, but "iwire",
		/// null or any unknown code fall to Unspecified, and "International" gives IwirePos rather
		/// than Iwire.
		/// </summary>
		private static PaymentMethod ConvertPaymentMethod(string nvoicepayPmtMethod)
		{
			switch (nvoicepayPmtMethod)
			{
				case "PrintCheck":
					return PaymentMethod.Check;
				case "MasterCard":
				case "NVPCard":
					return PaymentMethod.VirtualCard;
				case "ACH":
					return PaymentMethod.Ach;
				case "International":
					return PaymentMethod.IwirePos;
				case "IWIRE":
				case "IWire":
					return PaymentMethod.Iwire;
				default:
					return PaymentMethod.Unspecified;
			}
		}
	}
}
