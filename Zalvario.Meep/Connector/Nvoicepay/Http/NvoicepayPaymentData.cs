/*
 * Builds a trimmed payment record from a raw JObject, reading each field by key with Json.NET's
 * Value<T> conversion rather than by attribute-driven deserialization.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Zalvario.Meep.Connector.Nvoicepay.Http
{
  class NvoicepayPaymentData
  {
    public string PaymentId { get; set; }
    public string ReferenceNo { get; set; }
    public decimal PaymentAmount { get; set; }
    public string PaymentMethod { get; set; }
    public DateTime PaymentDate { get; set; }
    public bool IsOnHold { get; set; }
    public string PaymentStatus { get; set; }
    public string IsVoidable { get; set; }
    public DateTime? FundingDate { get; set; }

    public string SettlementCurrency { get; set; }

    public string IsInternationalPayment { get; set; }
    public string ExchangeRate { get; set; }
    public decimal SettlementAmountTotal { get; set; }

    public NvoicepayPaymentData(JObject responseData)
    {
      // The key here is ReferenceNumber, not the ReferenceNo key used in GetPaymentsResponse.
      ReferenceNo = responseData["ReferenceNumber"].Value<string>();
      PaymentId = responseData["PaymentID"].Value<string>();
      // .Date drops the time of day, so a payment stamped 14:30 is stored at 00:00 of that day;
      // FundingDate keeps its time.
      PaymentDate = responseData["PaymentDate"].Value<DateTime>().Date;
      PaymentAmount = responseData["PaymentAmount"].Value<decimal>();
      PaymentMethod = responseData["PaymentMethod"].Value<string>();
      PaymentStatus = responseData["PaymentStatus"].Value<string>();
      IsVoidable = responseData["IsVoidable"].Value<string>();
      // Read from the @IsOnHold key and converted to bool, while IsVoidable and
      // IsInternationalPayment stay strings.
      IsOnHold = responseData["@IsOnHold"].Value<bool>();
      // Read as DateTime?, so a JSON null yields null.
      FundingDate = responseData["FundingDate"].Value<DateTime?>();

      SettlementCurrency = responseData["SettlementCurrency"].Value<string>();

      IsInternationalPayment = responseData["IsInternationalPayment"].Value<string>();
      ExchangeRate = responseData["ExchangeRate"].Value<string>();
      SettlementAmountTotal = responseData["SettlementAmountTotal"].Value<decimal>();
    }
  }
}
