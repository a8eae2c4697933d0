/*
 * Describes the payments-list response for Json.NET deserialization. The top level is a
 * paymentSummaries array, and each item in it wraps one PaymentSummary object. Invoice shapes are
 * also defined, and some of their fields are objects holding an @isValid flag and a #text value.
 * Properties are matched by their JsonProperty names. When reading, Json.NET falls back to a
 * case-insensitive match and skips JSON keys that have no matching property. Most flags and many
 * amounts are typed as string, so their text is kept as received, while DateTime and decimal
 * properties are parsed on read.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zalvario.Meep.Connector.Nvoicepay.Http
{
  class GetPaymentsResponse
  {
    /// <summary>
    /// Stays null when the key is missing from the JSON; an empty array gives an empty list.
    /// </summary>
    [JsonProperty("paymentSummaries")]
    public IList<PaymentSummaryItem> PaymentSummaries { get; set; }

    /// <summary>
    /// Wrapper level: each array element is an object with a single PaymentSummary key, so callers
    /// reach the data through PaymentSummaries[i].PaymentSummary.
    /// </summary>
    public class PaymentSummaryItem
    {
      [JsonProperty("PaymentSummary")]
      public PaymentSummaryClass PaymentSummary { get; set; }
    }

    /// <summary>
    /// Flat record of one payment. Most keys are PascalCase, but the address keys are snake_case
    /// (address_city) and vendorCustomerAccount is camelCase, which is why every property names its
    /// key explicitly.
    /// </summary>
    public class PaymentSummaryClass
    {
      [JsonProperty("PaymentID")]
      public string PaymentId { get; set; }

      [JsonProperty("CompanyID")]
      public string CompanyId { get; set; }

      [JsonProperty("BatchID")]
      public string BatchId { get; set; }

      [JsonProperty("PaymentBatchID")]
      public string PaymentBatchId { get; set; }

      /// <summary>
      /// Non-nullable, so a missing key leaves DateTime.MinValue and a JSON null makes
      /// deserialization throw, unlike FundingDate below.
      /// </summary>
      [JsonProperty("SubmittedDate")]
      public DateTime SubmittedDate { get; set; }

      [JsonProperty("SubmittedBy")]
      public string SubmittedBy { get; set; }

      [JsonProperty("ReferenceNo")]
      public string ReferenceNo { get; set; }

      [JsonProperty("ReceivingVendorID")]
      public string ReceivingVendorId { get; set; }

      /// <summary>
      /// Parsed as decimal so cents stay exact, e.g. 1234.50 reads as 1234.50m; PaymentAmountTotal
      /// further down stays a string.
      /// </summary>
      [JsonProperty("PaymentAmount")]
      public decimal PaymentAmount { get; set; }

      [JsonProperty("PaymentAccount")]
      public string PaymentAccount { get; set; }

      [JsonProperty("PaymentMethod")]
      public string PaymentMethod { get; set; }

      [JsonProperty("PaymentDate")]
      public DateTime PaymentDate { get; set; }

      /// <summary>
      /// Kept as a string, so a count such as 3 is not checked as a number here and callers must
      /// parse it.
      /// </summary>
      [JsonProperty("NumberOfInvoices")]
      public string NumberOfInvoices { get; set; }

      [JsonProperty("CustomerVendorName")]
      public string CustomerVendorName { get; set; }

      [JsonProperty("PaymentDescription")]
      public string PaymentDescription { get; set; }

      [JsonProperty("CustomerVendorID")]
      public string CustomerVendorId { get; set; }

      [JsonProperty("MasterVendorID")]
      public string MasterVendorId { get; set; }

      /// <summary>
      /// Flag-like fields here (IsOnHold, IsScheduled, IsVoidable and others) are strings, so the
      /// value is stored as text and callers interpret it.
      /// </summary>
      [JsonProperty("IsOnHold")]
      public string IsOnHold { get; set; }

      [JsonProperty("IsScheduled")]
      public string IsScheduled { get; set; }

      /// <summary>
      /// Same non-nullable rule as SubmittedDate: MinValue when missing, failure on a JSON null.
      /// </summary>
      [JsonProperty("ScheduledPaymentDate")]
      public DateTime ScheduledPaymentDate { get; set; }

      [JsonProperty("ProcessingStatus")]
      public string ProcessingStatus { get; set; }

      [JsonProperty("CashDisbursementCompanyID")]
      public string CashDisbursementCompanyId { get; set; }

      [JsonProperty("CashDisbursementJournalID")]
      public string CashDisbursementJournalId { get; set; }

      [JsonProperty("CashInBankAccount")]
      public string CashInBankAccount { get; set; }

      [JsonProperty("CashInBankCompanyID")]
      public string CashInBankCompanyId { get; set; }

      [JsonProperty("PurchaseCompanyID")]
      public string PurchaseCompanyId { get; set; }

      [JsonProperty("PurchaseJournalID")]
      public string PurchaseJournalId { get; set; }

      /// <summary>
      /// Typed object: a JSON primitive arrives as its CLR value and a nested object or array as a
      /// JObject or JArray, so readers must check the runtime type.
      /// </summary>
      [JsonProperty("SignerOneName")]
      public object SignerOneName { get; set; }

      [JsonProperty("SignerOneDate")]
      public object SignerOneDate { get; set; }

      [JsonProperty("SignerTwoName")]
      public object SignerTwoName { get; set; }

      [JsonProperty("SignerTwoDate")]
      public object SignerTwoDate { get; set; }

      [JsonProperty("UserSubmittedByName")]
      public string UserSubmittedByName { get; set; }

      [JsonProperty("ArchiveStatus")]
      public string ArchiveStatus { get; set; }

      [JsonProperty("TransactionStatus")]
      public string TransactionStatus { get; set; }

      /// <summary>
      /// Same object typing as the signer fields; NvoicepayPaymentData reads PaymentStatus as a
      /// string from a JObject instead.
      /// </summary>
      [JsonProperty("PaymentStatus")]
      public object PaymentStatus { get; set; }

      [JsonProperty("PaymentStatusMessage")]
      public object PaymentStatusMessage { get; set; }

      [JsonProperty("IsVoidable")]
      public string IsVoidable { get; set; }

      /// <summary>
      /// Nullable, so both a JSON null and a missing key give null instead of failing as the other
      /// dates would on null.
      /// </summary>
      [JsonProperty("FundingDate")]
      public DateTime? FundingDate { get; set; }

      [JsonProperty("LocationID")]
      public string LocationId { get; set; }

      [JsonProperty("IsExternallySettled")]
      public string IsExternallySettled { get; set; }

      [JsonProperty("PaymentCurrency")]
      public string PaymentCurrency { get; set; }

      [JsonProperty("SettlementCurrency")]
      public string SettlementCurrency { get; set; }

      [JsonProperty("InvoiceCurrency")]
      public string InvoiceCurrency { get; set; }

      [JsonProperty("LockSide")]
      public string LockSide { get; set; }

      [JsonProperty("PaymentCountryCode")]
      public string PaymentCountryCode { get; set; }

      [JsonProperty("IsInternationalPayment")]
      public string IsInternationalPayment { get; set; }

      [JsonProperty("ValidationError")]
      public string ValidationError { get; set; }

      [JsonProperty("address_street1")]
      public string AddressStreet1 { get; set; }

      [JsonProperty("address_street2")]
      public string AddressStreet2 { get; set; }

      [JsonProperty("address_street3")]
      public string AddressStreet3 { get; set; }

      [JsonProperty("address_city")]
      public string AddressCity { get; set; }

      [JsonProperty("address_stateOrProvince")]
      public string AddressStateOrProvince { get; set; }

      [JsonProperty("address_zipOrPostalCode")]
      public string AddressZipOrPostalCode { get; set; }

      [JsonProperty("address_country")]
      public string AddressCountry { get; set; }

      [JsonProperty("CustomerVendorName2")]
      public string CustomerVendorName2 { get; set; }

      [JsonProperty("PaymentComment")]
      public string PaymentComment { get; set; }

      [JsonProperty("vendorCustomerAccount")]
      public string VendorCustomerAccount { get; set; }

      [JsonProperty("OrderNumber")]
      public string OrderNumber { get; set; }

      /// <summary>
      /// ExchangeRate and the three totals are strings, unlike PaymentAmount, so no numeric parsing
      /// or rounding happens on read.
      /// </summary>
      [JsonProperty("ExchangeRate")]
      public string ExchangeRate { get; set; }

      [JsonProperty("InvoiceAmountTotal")]
      public string InvoiceAmountTotal { get; set; }

      [JsonProperty("PaymentAmountTotal")]
      public string PaymentAmountTotal { get; set; }

      [JsonProperty("SettlementAmountTotal")]
      public string SettlementAmountTotal { get; set; }
    }

    /// <summary>
    /// The Invoice key must hold a JSON array to deserialize into this list.
    /// </summary>
    public class ListOfInvoices
    {
      [JsonProperty("Invoice")]
      public IList<InvoiceClass> Invoice { get; set; }
    }

    /// <summary>
    /// One invoice line. Only InvoiceDate and PaymentDate are parsed as DateTime; DueDate, all
    /// amounts and the discount stay strings.
    /// </summary>
    public class InvoiceClass
    {
      [JsonProperty("InvoiceID")]
      public string InvoiceId { get; set; }

      [JsonProperty("InvoiceDate")]
      public DateTime InvoiceDate { get; set; }

      [JsonProperty("InvoiceAmount")]
      public string InvoiceAmount { get; set; }

      [JsonProperty("MasterVendorID")]
      public string MasterVendorId { get; set; }

      [JsonProperty("VendorNumber")]
      public string VendorNumber { get; set; }

      [JsonProperty("PaymentMethodID")]
      public string PaymentMethodId { get; set; }

      [JsonProperty("PaymentAccount")]
      public string PaymentAccount { get; set; }

      [JsonProperty("PaymentAmount")]
      public string PaymentAmount { get; set; }

      [JsonProperty("invoiceAmountToPay")]
      public string InvoiceAmountToPay { get; set; }

      [JsonProperty("DiscountAmount")]
      public string DiscountAmount { get; set; }

      [JsonProperty("PaymentDate")]
      public DateTime PaymentDate { get; set; }

      /// <summary>
      /// Unlike InvoiceDate, this is free text, so no date format is enforced when reading.
      /// </summary>
      [JsonProperty("DueDate")]
      public string DueDate { get; set; }

      [JsonProperty("SequenceNo")]
      public string SequenceNo { get; set; }

      [JsonProperty("VendorCustomerAccount")]
      public string VendorCustomerAccount { get; set; }

      [JsonProperty("ChartOfAccounts")]
      public string ChartOfAccounts { get; set; }

      [JsonProperty("InvoiceComments")]
      public string InvoiceComments { get; set; }

      [JsonProperty("PONumber")]
      public string PoNumber { get; set; }

      [JsonProperty("InvoiceGUID")]
      public string InvoiceGuid { get; set; }

      [JsonProperty("ApplyDiscount")]
      public string ApplyDiscount { get; set; }

      [JsonProperty("invoiceRef")]
      public string InvoiceRef { get; set; }

      [JsonProperty("imageReference")]
      public string ImageReference { get; set; }

      [JsonProperty("grossInvoiceAmount")]
      public string GrossInvoiceAmount { get; set; }

      [JsonProperty("customerVendorName2")]
      public string CustomerVendorName2 { get; set; }

      [JsonProperty("address_street1")]
      public string AddressStreet1 { get; set; }

      [JsonProperty("address_street2")]
      public string AddressStreet2 { get; set; }

      [JsonProperty("address_street3")]
      public string AddressStreet3 { get; set; }

      [JsonProperty("address_city")]
      public string AddressCity { get; set; }

      [JsonProperty("address_stateOrProvince")]
      public string AddressStateOrProvince { get; set; }

      [JsonProperty("address_zipOrPostalCode")]
      public string AddressZipOrPostalCode { get; set; }

      [JsonProperty("address_country")]
      public string AddressCountry { get; set; }

      [JsonProperty("glAccount")]
      public string GlAccount { get; set; }

      [JsonProperty("userDefined1")]
      public string UserDefined1 { get; set; }

      [JsonProperty("userDefined2")]
      public string UserDefined2 { get; set; }

      [JsonProperty("userDefined3")]
      public string UserDefined3 { get; set; }

      [JsonProperty("userDefined4")]
      public string UserDefined4 { get; set; }

      [JsonProperty("userDefined5")]
      public string UserDefined5 { get; set; }

      [JsonProperty("customerAccountIdentifier")]
      public string CustomerAccountIdentifier { get; set; }

      [JsonProperty("invoiceAccount")]
      public string InvoiceAccount { get; set; }

      /// <summary>
      /// Nested object whose members each pair a value with its validity flag.
      /// </summary>
      [JsonProperty("CustomerDefined")]
      public CustomerDefinedClass CustomerDefined { get; set; }
    }

    public class CustomerDefinedClass
    {
      [JsonProperty("locationID")]
      public LocationIdClass LocationId { get; set; }

      [JsonProperty("vendorCustomerAccount")]
      public VendorCustomerAccountClass VendorCustomerAccount { get; set; }

      [JsonProperty("dueDate")]
      public DueDateClass DueDate { get; set; }

      [JsonProperty("locationDescription")]
      public LocationDescriptionClass LocationDescription { get; set; }

      [JsonProperty("cambridgeAffiliateID")]
      public CambridgeAffiliateIdClass CambridgeAffiliateId { get; set; }

      [JsonProperty("cambridgeBeneficiaryID")]
      public CambridgeBeneficiaryIdClass CambridgeBeneficiaryId { get; set; }
    }

    public class LocationIdClass
    {
      [JsonProperty("@isValid")]
      public string IsValid { get; set; }

      [JsonProperty("#text")]
      public string Text { get; set; }
    }

    public class VendorCustomerAccountClass
    {
      [JsonProperty("@isValid")]
      public string IsValid { get; set; }

      [JsonProperty("#text")]
      public string Text { get; set; }
    }

    public class DueDateClass
    {
      [JsonProperty("@isValid")]
      public string IsValid { get; set; }

      [JsonProperty("#text")]
      public string Text { get; set; }
    }

    public class LocationDescriptionClass
    {
      [JsonProperty("@isValid")]
      public string IsValid { get; set; }

      [JsonProperty("#text")]
      public string Text { get; set; }
    }

    /// <summary>
    /// Only the flag is mapped; any #text sent with it is skipped as an unmatched key.
    /// </summary>
    public class CambridgeAffiliateIdClass
    {
      [JsonProperty("@isValid")]
      public string IsValid { get; set; }
    }
    /// <summary>
    /// Same flag-only shape as CambridgeAffiliateIdClass.
    /// </summary>
    public class CambridgeBeneficiaryIdClass
    {
      [JsonProperty("@isValid")]
      public string IsValid { get; set; }
    }
  }
}
