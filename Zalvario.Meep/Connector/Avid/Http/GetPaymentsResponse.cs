/*
 * Deserialization model for the service's list of payments and their results. Nested types mirror
 * the JSON objects for paging, statuses, exceptions, bank accounts, vendors and payment methods,
 * and Items holds one entry per payment. The enums carry the service's numeric IDs, and Analyze
 * condenses per-payment exceptions into a single message.
 */
using System;
using System.Collections.Generic;

namespace Zalvario.Meep.Connector.Avid.Http
{
	public class GetPaymentsResponse
	{
		/// <summary>
		/// Numbering starts at 1, with Unknown as 1, so the default enum value 0 has no name.
		/// </summary>
		public enum AvidPaymentMethod
		{
			//https://avidxchange.github.io/paymentapi-client-libraries/#_payment_methods
			Unknown = 1,
			Check = 2,
			VCC = 3,
			ePayment = 4,
			AvidPayCheck = 5,
			ePayment2 = 6,
		}

		/// <summary>
		/// An ID with no member, such as 6, still casts to this enum but has no name.
		/// </summary>
		public enum AvidPaymentStatus
		{
			//https://avidxchange.github.io/paymentapi-client-libraries/#_payment_statuses
			Processing = 1,
			Issued = 2,
			Error = 3,
			WireNeeded = 4,
			WireReceived = 5,
			/* AvidXchange API docs skips over this status */
			ePaymentInitiated = 7,
			SentToVendor = 8,
			VendorProcessed = 9,
			Cleared = 10,
			ePaymentCheckIssued = 11,
			ePaymentCheckCleared = 12,
			PendingApproval = 13,
			Held = 14,
			VoidAfterIssued = 15,
			FundsReceived = 16,
			ClearedWithExceptions = 17,
			RefundRequested = 18,
			RefundTreasuryReview = 19,
			VoidRefund = 20,
			Multiple = 21,
			RefundApproved = 22,
			RefundTrustReview = 23,
			RefundPending = 24,
			RefundIssued = 25,
			RefundCleared = 26,
			ReIssueTreasuryReview = 27,
			VoidReIssue = 28,
			StopPaymentTreasuryReview = 29,
			CustomerFundsReceived = 30,
			PayNowComplete = 31,
			PartiallyAuthorized = 32,
			PartiallyPosted = 33,
			Declined = 34,
		}

		public class Link
		{
			public string Rel { get; set; }
			public string Href { get; set; }
			public string Method { get; set; }
		}

		/// <summary>
		/// Paging metadata returned with the list; nothing in this class follows its links.
		/// </summary>
		public class PagingProperties
		{
			public IList<Link> Links { get; set; }
			public int PageSize { get; set; }
			public int PageNumber { get; set; }
			public int PageCount { get; set; }
			public int PageItems { get; set; }
			public int TotalItems { get; set; }
			public object QueryGuid { get; set; }
			public DateTime QueryTimeStamp { get; set; }
			public string DataSetType { get; set; }
		}

		public class Status
		{
			public int Id { get; set; }
			public string Description { get; set; }
		}

		public class ReasonCode
		{
			public int ReasonCodeId { get; set; }
			public string Description { get; set; }
		}

		/// <summary>
		/// Inside GetPaymentsResponse this nested type hides System.Exception, so the name
		/// Exception here refers to this class.
		/// </summary>
		public class Exception
		{
			public int ExceptionId { get; set; }
			public int KeyId { get; set; }
			public string EntityName { get; set; }
			public string Description { get; set; }
			public object Comment { get; set; }
			public ReasonCode ReasonCode { get; set; }
		}

		public class BankAccount
		{
			public string Name { get; set; }
			public string RoutingNumber { get; set; }
			public string AccountNumber { get; set; }
			public IList<object> ClientIds { get; set; }
		}

		public class Vendor
		{
			public string Id { get; set; }
			public string Name { get; set; }
		}

		public class PaymentMethod
		{
			public int Id { get; set; }
			public string Description { get; set; }
		}

		public class ExternalPaymentId
		{
			public string Value { get; set; }
			public object Scheme { get; set; }
		}

		public class FlowType
		{
			public int Id { get; set; }
			public string Description { get; set; }
		}

		public class ExtendedProperties
		{
			public string ConcatenatedStatuses { get; set; }
			public IList<object> Statuses { get; set; }
			public string ConcatenatedPaymentMethods { get; set; }
			public IList<object> PaymentMethods { get; set; }
			public string ConcatenatedFlowTypes { get; set; }
			public IList<object> FlowTypes { get; set; }
			public IList<object> PaymentIds { get; set; }
		}

		/// <summary>
		/// One payment with its status, exceptions and amount. Properties typed object receive
		/// whatever the JSON deserializer produces for them.
		/// </summary>
		public class Item
		{
			public int PaymentId { get; set; }
			public string Number { get; set; }
			public DateTime Date { get; set; }
			public Status Status { get; set; }
			public IList<Exception> Exceptions { get; set; }
			public BankAccount BankAccount { get; set; }
			public string CheckNumber { get; set; }
			public object AvidPayChecknumber { get; set; }
			public string EntityId { get; set; }
			public Vendor Vendor { get; set; }
			public PaymentMethod PaymentMethod { get; set; }
			public decimal Amount { get; set; }
			public string BatchId { get; set; }
			public object ClearedDate { get; set; }
			public IList<ExternalPaymentId> ExternalPaymentIds { get; set; }
			public DateTime LastModifiedDate { get; set; }
			public object Children { get; set; }
			public bool IsVoidable { get; set; }
			public bool IsFinalState { get; set; }
			public bool HasClearedCheckImages { get; set; }
			public FlowType FlowType { get; set; }
			public object ParentId { get; set; }
			public object Links { get; set; }
			public ExtendedProperties ExtendedProperties { get; set; }
		}

		public PagingProperties Paging { get; set; }
		public IList<Item> Items { get; set; }

		/// <summary>
		/// Gathers the reason description of every exception on every item. It returns true with an
		/// empty message when there are none; otherwise it returns false with one line per
		/// exception, so an item with two exceptions gives two lines.
		/// </summary>
		public bool Analyze(int fileId, out string errorMessage)
		{
			var errors = new List<string>();
			foreach (var item in Items)
			{
				// A null Exceptions list makes the comparison false, so that item is skipped.
				if (item.Exceptions?.Count > 0)
				{
					foreach (var exception in item.Exceptions)
					{
						errors.Add(exception.ReasonCode.Description);
					}
				}
			}

			if (errors.Count == 0)
			{
				errorMessage = "";
				return true;
			}
			else
			{
				errorMessage = string.Join("\n", errors);
				return false;
			}
		}
	}
}
