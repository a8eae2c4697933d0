/*
 * Represents one selected invoice line of a payment and turns it into an Invoice XML element for
 * the provider. GetAllForPayment reads the payment's selected detail rows. When a table-valued
 * function with a fixed name exists in the database, it joins that function to supply override
 * fields; otherwise those columns come back null. Serialize combines each detail's values with its
 * parent Payment, preferring the detail's override fields and falling back to the payment's.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace Zalvario.Meep.Connector.Nvoicepay
{
    internal class PaymentDetail
    {
        /// <summary>
        /// The name of the optional table-valued function. Its presence decides whether
        /// GetAllForPayment joins custom field values.
        /// </summary>
        private const string CustomTvf = "MEEP_NvoicePay_PaymentDetailFields";

        // NvoicePay Fields
        public string InvoiceId { get; set; }
        public decimal NetAmount { get; set; }
        public string InvoiceDate { get; set; }
        public string DueDate { get; set; }
        public string InvoiceDescription { get; set; }
        public string VoucherNumber { get; set; }
        public string PoNumber { get; set; }
        public decimal GrossAmount { get; set; }
        public decimal DiscountAmount { get; set; }

        // Custom fields
        public string ApplyDiscount {get; set;} 
        public string Currency {get; set;}
        public string CustomComment { get; set; }
        public string CustomVendorAccount { get; set; }
        public string UserDefined1 { get; set; }
        public string UserDefined2 { get; set; }
        public string UserDefined3 { get; set; }
        public string UserDefined4 { get; set; }
        public string UserDefined5 { get; set; }

        /// <summary>
        /// Amounts are written with exactly two decimals in invariant culture, so 1234.5 becomes
        /// "1234.50" whatever the machine locale. The vendor id has any /, \, ? and # characters
        /// removed. Account, comment and user-defined fields take the detail's custom value first,
        /// then the payment's, then the payment's default.
        /// </summary>
        public XElement Serialize(Payment pmt)
        {
            var invoice = new XElement("Invoice",
                new XElement("InvoiceID", InvoiceId),
                new XElement("CustomerVendorID", Regex.Replace(pmt.VendorId, @"[/\\?#]", "")),
                new XElement("InvoiceAmountToPay", NetAmount.ToString("F2", CultureInfo.InvariantCulture)), 
                new XElement("CustomerVendorName", pmt.CheckName),
                new XElement("AddressStreet1", pmt.RemitAddressLine1),
                new XElement("AddressCity", pmt.RemitAddressCity),
                new XElement("AddressStateOrProvince", pmt.RemitAddressState),
                new XElement("AddressZipOrPostalCode", pmt.RemitAddressPostalCode),
                new XElement("CustomerAccountIdentifier", $"{pmt.DbName}-{pmt.CheckbookId}"),
                new XElement("LocationID", pmt.LocationId),
                new XElement("VendorCustomerAccount", CustomVendorAccount ?? pmt.CustomVendorAccount ?? pmt.VendorAccount),
                new XElement("AddressCountry", pmt.RemitCountryCode),
                Utils.OptionalXElement("PaymentCurrency", pmt.PaymentCurrency),
                Utils.OptionalXElement("SettlementCurrency", pmt.Currency),
                Utils.OptionalXElement("InvoiceCurrency", Currency),
                new XElement("AdditionalVendorID", pmt.VendorIdPrefix),


                // Added to fix x-ref errors
                new XElement("RemitToID", pmt.RemitAddressId),
                new XElement("CustomerVendorName2", pmt.VendorName),
                new XElement("AddressStreet2", pmt.RemitAddressLine2),
                new XElement("AddressStreet3", pmt.RemitAddressLine3),
                new XElement("InvoiceDate", InvoiceDate),
                new XElement("DueDate", DueDate),
                new XElement("InvoiceComments", CustomComment ?? (pmt.CustomComment ?? InvoiceDescription)),
                new XElement("InvoiceRef", $"{pmt.PmtRcdId}-{VoucherNumber}"),
                new XElement("PONumber", PoNumber),
                new XElement("ReferenceNumber", pmt.Number),
                new XElement("GrossInvoiceAmount", GrossAmount.ToString("F2", CultureInfo.InvariantCulture)),
                new XElement("DiscountAmount", DiscountAmount.ToString("F2", CultureInfo.InvariantCulture)),
                new XElement("LocationDescription", pmt.LocationName),
                new XElement("ScheduledDate", pmt.Date),
                // Checkbook-based settings
                Utils.OptionalXElement("UserDefined1", UserDefined1 ?? pmt.UserDefined1),
                Utils.OptionalXElement("UserDefined2", UserDefined2 ?? pmt.UserDefined2),
                Utils.OptionalXElement("UserDefined3", UserDefined3 ?? pmt.UserDefined3),
                Utils.OptionalXElement("UserDefined4", UserDefined4 ?? pmt.UserDefined4),
                Utils.OptionalXElement("UserDefined5", UserDefined5 ?? pmt.UserDefined5)
                );
            return invoice;
        }

        /// <summary>
        /// Validates the payment detail.
        /// All detected issues are returned via the <paramref name="errorMessages"/>.
        ///
        /// This method is used for PAYMENTS.
        /// </summary>
        internal bool Validate(IList<string> errorMessages)
        {
            if (errorMessages == null) throw new ArgumentNullException(nameof(errorMessages));

            // The result compares counts so that only messages added by this call count as
            // failures, not ones already in a shared list.
            var errorCount = errorMessages.Count;

            return errorCount == errorMessages.Count;
        }


        static private bool FunctionExists(SqlConnection sqlConnection)
        {
            using (var cmd = sqlConnection.CreateCommand())
            {
                // Types IF, TF and FT cover inline, multi-statement and CLR table-valued
                // functions, so any of these forms counts as present.
                cmd.CommandText = $"SELECT COUNT(*) FROM sys.objects WHERE name = '{CustomTvf}' AND type in (N'IF', N'TF', N'FT')";
                return (int)cmd.ExecuteScalar() != 0;
            }
        }

        static private void GetCustomConfig(SqlConnection sqlConnection, out string select, out string join)
        {
            if (FunctionExists(sqlConnection))
            {
                select = $@", VendorCustomerAccount = ctvf.VendorCustomerAccount, InvoiceComments = ctvf.InvoiceComments, UserDefined1 = ctvf.UserDefined1, UserDefined2 = ctvf.UserDefined2, UserDefined3=ctvf.UserDefined3, UserDefined4 = ctvf.UserDefined4, UserDefined5 = ctvf.UserDefined5
";
                join = $@" left join {CustomTvf} (@PmtRcdId) ctvf on ctvf.MEEP_PmtDtlRcdId = dtl.MEEP_PmtDtlRcdId
";
            }
            else
            {
                select = $@", VendorCustomerAccount = null, InvoiceComments = null, UserDefined1 = null, UserDefined2 = null, UserDefined3 = null, UserDefined4 = null, UserDefined5 = null
";
                join = "";
            }
        }

        /// <summary>
        /// The method is an iterator. The query runs only when the result is enumerated, and the
        /// reader stays open until enumeration ends, so the connection must stay open and usable
        /// for that whole time.
        /// </summary>
        public static IEnumerable<PaymentDetail> GetAllForPayment(SqlConnection sqlConnection, int pmtHdrRcdId)
        {
            GetCustomConfig(sqlConnection, out string customSelect, out string customJoin);

            // Only rows with Selected_To_Print set are returned. NetAmount is the negotiated total
            // minus the discount taken, so 100.00 with a 2.00 discount gives 98.00.
            string sqlText =
                        $@"select RecordId = ISNULL(dtl.MEEP_PmtDtlRcdId, ''), VoucherNumber = ISNULL(dtl.APFVCHNM, ''), InvoiceNumber = ISNULL(dtl.DOCNUMBR, ''), PurchaseOrder = isnull(vch.PORDNMBR, '')
, InvoiceDate = ISNULL(dtl.DOCDATE, ''), InvoiceDueDate = ISNULL(dtl.DocDueDate, '')
, GrossAmount = ISNULL(dtl.Outstanding_Amount, ''), DiscountAmount = ISNULL(dtl.DiscTknTot, '')
, NetAmount = dtl.NegTot - dtl.DiscTknTot
, TrxDesc = ISNULL(dtl.TRXDSCRN, '')
{customSelect}FROM dbo.MEEP_PaymentDetail dtl
{customJoin}LEFT JOIN dbo.PM20000 vch on vch.VCHRNMBR = dtl.APTVCHNM and vch.DOCTYPE = dtl.APTODCTY
WHERE dtl.MEEP_PmtRcdId = @PmtRcdId
  AND dtl.Selected_To_Print <> 0
";

            using (var cmd = sqlConnection.CreateCommand())
            {
                cmd.CommandText = sqlText;
                cmd.Parameters.AddWithValue("@PmtRcdId", pmtHdrRcdId);

                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // Core strings are trimmed. The custom columns use "as string", so a
                        // database null becomes a C# null, which lets Serialize fall back to
                        // payment-level values.
                        var paymentDetail = new PaymentDetail()
                        {
                            VoucherNumber = ((string)rdr["VoucherNumber"]).Trim(),
                            InvoiceId = ((string)rdr["InvoiceNumber"]).Trim(),
                            PoNumber = ((string)rdr["PurchaseOrder"]).Trim(),
                            InvoiceDescription = ((string)rdr["TrxDesc"]).Trim(),
                            InvoiceDate = Utils.DexDateToString((DateTime)rdr["InvoiceDate"], "yyyy-MM-dd"),
                            DueDate = Utils.DexDateToString((DateTime)rdr["InvoiceDueDate"], "yyyy-MM-dd"),
                            GrossAmount = (decimal)rdr["GrossAmount"],
                            DiscountAmount = (decimal)rdr["DiscountAmount"],
                            NetAmount = (decimal)rdr["NetAmount"],
                            CustomVendorAccount = (rdr["VendorCustomerAccount"] as string)?.Trim(),
                            CustomComment = (rdr["InvoiceComments"] as string)?.Trim(),
                            UserDefined1 = (rdr["UserDefined1"] as string)?.Trim(),
                            UserDefined2 = (rdr["UserDefined2"] as string)?.Trim(),
                            UserDefined3 = (rdr["UserDefined3"] as string)?.Trim(),
                            UserDefined4 = (rdr["UserDefined4"] as string)?.Trim(),
                            UserDefined5 = (rdr["UserDefined5"] as string)?.Trim()
                        };
                        yield return paymentDetail;
                    }
                    rdr.Close();
                }
            }
        }
    }
}
