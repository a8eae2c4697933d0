/*
 * Reads the payments in one payment file from SQL, joined to vendor and vendor-address rows, and
 * builds one object per payment with its invoices attached. Callers enumerate GetPayments, pass
 * each result to Validate, and then call Serialize to get a Payee XML element that holds a Payment
 * element and one child per invoice. GetPayments is a lazy iterator on a connection the caller
 * supplies. For each payment row it runs a second invoice query on that same connection while the
 * payment reader is still open.
 */
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;
using Zalvario.Meep.Connector.Avid.Http;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Zalvario.Meep.Connector.Avid
{
    class AvidOutPayment
    {
        public string PayeeId { get; set; }
        public string PayeeName { get; set; }
        public string PayeeName2 { get; set; }
        public string PayeeType { get; set; }
        public string DoingBusinessAs { get; set; }
        public string CheckName { get; set; }
        public string TaxId { get; set; }
        public bool Is1099 { get; set; }
        public string PayeePhone { get; set; }
        public string Email { get; set; }
        public string CorpAddressLine1 { get; set; }
        public string CorpAddressLine2 { get; set; }
        public string CorpAddressLine3 { get; set; }
        public string CorpAddressLine4 { get; set; }
        public string CorpAddressCity { get; set; }
        public string CorpAddressState { get; set; }
        public string CorpAddressPostalCode { get; set; }
        public string CorpCountryCode { get; set; }
        public string RemitAddressLine1 { get; set; }
        public string RemitAddressLine2 { get; set; }
        public string RemitAddressLine3 { get; set; }
        public string RemitAddressLine4 { get; set; }
        public string RemitAddressCity { get; set; }
        public string RemitAddressState { get; set; }
        public string RemitAddressPostalCode { get; set; }
        public string RemitCountryCode { get; set; }
        public string PaymentNumber { get; set; }
        public string Number { get; set; }
        public string Date { get; set; }
        public decimal Amount { get; set; }
        public string Memo { get; set; }
        public string ExpenseDate { get; set; }
        public IEnumerable<AvidOutInvoice> Invoices { get; set; }

        /// <summary>
        /// Set only by GetPayments from the MEEP_PmtRcdId column. It becomes the number after the
        /// dash in the Payment ExternalId, which AvidPaymentStatus.PaymentRcdId parses back out of
        /// returned payments.
        /// </summary>
        private int PmtRcdId { get; set; }
        public int PaymentFileId { get; set; }
        public string DbName { get; set; }


        public XElement Serialize()
        {
            XElement e = new XElement("Payee",
                Utils.OptionalXElement("Id", PayeeId),
                new XElement("Name1", PayeeName),
                new XElement("Is1099", Is1099 ? "true" : "false"),
                new XElement("Phone", PayeePhone),
                new XElement("CorporateAddress",
                    new XElement("Line1", CorpAddressLine1),
                    Utils.OptionalXElement("Line2", CorpAddressLine2),
                    Utils.OptionalXElement("Line3", CorpAddressLine3),
                    Utils.OptionalXElement("Line4", CorpAddressLine4),
                    new XElement("City", CorpAddressCity),
                    new XElement("State", CorpAddressState),
                    new XElement("PostalCode", CorpAddressPostalCode)),
                new XElement("RemitAddress",
                    new XElement("Line1", RemitAddressLine1),
                    Utils.OptionalXElement("Line2", RemitAddressLine2),
                    Utils.OptionalXElement("Line3", RemitAddressLine3),
                    Utils.OptionalXElement("Line4", RemitAddressLine4),
                    new XElement("City", RemitAddressCity),
                    new XElement("State", RemitAddressState),
                    new XElement("PostalCode", RemitAddressPostalCode)),
                SerializePayment()
                );

            return e;
        }
        /// <summary>
        /// Invoices must be non-null, because the foreach would throw on null. Invoice elements are
        /// appended after Memo and ExpenseDate, in the order Invoices enumerates them.
        /// </summary>
        private XElement SerializePayment()
        {

            XElement e =
                new XElement("Payment",
                    new XElement("ExternalId", $"{Utils.ToFileName(DbName)}-{PmtRcdId}"),
                    new XElement("Number", Number),
                    new XElement("Date", Date),
                    new XElement("Amount", Amount),
                    new XElement("Memo", Memo),
                    Utils.OptionalXElement("ExpenseDate", ExpenseDate)
                    );

            foreach (AvidOutInvoice inv in Invoices)
            {
                e.Add(inv.Serialize());
            }

            return e;
        }

        /// <summary>
        /// Appends messages to the caller's list, which may already hold entries. It returns true
        /// only when neither this payment nor any of its invoices added a message, because the
        /// result compares the list count before and after. A null list throws
        /// ArgumentNullException.
        /// </summary>
        internal bool Validate(IList<string> errorMessages)
        {
            if (errorMessages == null) throw new ArgumentNullException("errorMessages");

            var initialErrorCount = errorMessages.Count;

            if (string.IsNullOrWhiteSpace(PayeeName)) errorMessages.Add($"Vendor {PayeeId}: Check name is missing");
            if (string.IsNullOrWhiteSpace(CorpAddressLine1)) errorMessages.Add($"Vendor {PayeeId}: primary address Line 1 is missing");
            if (string.IsNullOrWhiteSpace(CorpAddressCity)) errorMessages.Add($"Vendor {PayeeId}: primary address City is missing");
            if (string.IsNullOrWhiteSpace(CorpAddressState)) errorMessages.Add($"Vendor {PayeeId}: primary address State is missing");
            if (string.IsNullOrWhiteSpace(CorpAddressPostalCode)) errorMessages.Add($"Vendor {PayeeId}: primary address Zip Code is missing");
            if (string.IsNullOrWhiteSpace(RemitAddressLine1)) errorMessages.Add($"Vendor {PayeeId}: remit-to address Line 1 is missing");
            if (string.IsNullOrWhiteSpace(RemitAddressCity)) errorMessages.Add($"Vendor {PayeeId}: remit-to address City is missing");
            if (string.IsNullOrWhiteSpace(RemitAddressState)) errorMessages.Add($"Vendor {PayeeId}: remit-to address State is missing");
            if (string.IsNullOrWhiteSpace(RemitAddressPostalCode)) errorMessages.Add($"Vendor {PayeeId}: remit-to address Zip Code is missing");
            // Negative amounts are rejected too, though the message speaks only of $0.
            if (Amount <= 0.0M) errorMessages.Add($"Vendor {PayeeId}: $0 payments cannot be processed");
            // An empty Invoices list adds one message, and the loop below then runs zero times.
            if (!Invoices.Any()) errorMessages.Add($"Vendor {PayeeId}: there must be at least one applied document");

            // The invoices' own return values are ignored. Their failures count only through the
            // messages they add to the shared list.
            foreach (AvidOutInvoice inv in Invoices)
                inv.Validate(errorMessages);

            return initialErrorCount == errorMessages.Count;
        }

        /// <summary>
        /// Nothing runs until the result is enumerated, and the connection is never opened here, so
        /// it must already be open and stay open through enumeration. The command and reader stay
        /// alive until enumeration ends or the enumerator is disposed.
        /// </summary>
        public static IEnumerable<AvidOutPayment> GetPayments(SqlConnection sqlConnection, int fileId, string dbname)
        {
            bool includePaymentDetailsUserDefined;
            using (var command = sqlConnection.CreateCommand())
            {
                // Looks for a table-valued function by that name: IF, TF and FT are the
                // sys.objects codes for inline, multi-statement and CLR table-valued functions.
                // Its presence switches on both the Memo column and the join below.
                command.CommandText = @"SELECT COUNT(*) FROM sys.objects WHERE name = 'MEEP_AvidPay_PaymentUserDefinedFields' AND type in (N'IF', N'TF', N'FT')";
                includePaymentDetailsUserDefined = ((int)command.ExecuteScalar() != 0);
            }

            // With the function, Memo is the first 255 characters of UDF1, or a single space when
            // that is null. Without it, every row gets a single space.
            string memoSelect = includePaymentDetailsUserDefined ? @", Memo = isnull(LEFT(UDF1, 255), ' ')" : @", Memo = ' '";
            // The function takes the same @FileId parameter as the where clause, so it is matched
            // to payments by MEEP_PmtRcdId within the same file.
            string udfJoin = includePaymentDetailsUserDefined ?
                $@" left join MEEP_AvidPay_PaymentUserDefinedFields (@FileId) ud on ud.MEEP_PmtRcdId = pmt.MEEP_PmtRcdId{Environment.NewLine}" :
                "";

            // Corporate address fields come from the vendor's primary address code (cad), and
            // remit fields from the address code on the payment (rad). Each falls back to the
            // other alias, then to ''. For example, if the payment's ADRSCODE has no PM00300 row,
            // rad is null and the remit lines repeat the primary address. Is1099 is 1 whenever
            // VADCD1099 is non-empty.
            var sqlText =
        @"select PmtRcdId = pmt.MEEP_PmtRcdId
, PayeeId = vnd.VENDORID
, PayeeName = vnd.VNDCHKNM
, Is1099 = case when vnd.VADCD1099 = '' then 0 else 1 end
, PayeePhone = coalesce(cad.PHNUMBR1, rad.PHNUMBR1, '')
, CorpAddressLine1 = coalesce(cad.ADDRESS1, rad.ADDRESS1, '')
, CorpAddressLine2 = coalesce(cad.ADDRESS2, rad.ADDRESS2, '')
, CorpAddressLine3 = coalesce(cad.ADDRESS3, rad.ADDRESS3, '')
, CorpAddressLine4 = ''
, CorpAddressCity = coalesce(cad.CITY, rad.CITY, '')
, CorpAddressState = coalesce(cad.STATE, rad.STATE, '')
, CorpAddressPostalCode = coalesce(cad.ZIPCODE, rad.ZIPCODE, '')
, RemitAddressLine1 = coalesce(rad.ADDRESS1, cad.ADDRESS1, '')
, RemitAddressLine2 = coalesce(rad.ADDRESS2, cad.ADDRESS2, '')
, RemitAddressLine3 = coalesce(rad.ADDRESS3, cad.ADDRESS3, '')
, RemitAddressLine4 = ''
, RemitAddressCity = coalesce(rad.CITY, cad.CITY, '')
, RemitAddressState = coalesce(rad.STATE, cad.STATE, '')
, RemitAddressPostalCode = coalesce(rad.ZIPCODE, cad.ZIPCODE, '')
, PaymentNumber = pmt.VCHRNMBR
, Number = pmt.DOCNUMBR
, Date = pmt.MEEP_PaymentDate
, Amount = pmt.MEEP_PaymentAmount
, ExpenseDate = pmt.MEEP_PaymentDate
" + memoSelect + Environment.NewLine +
@"from dbo.MEEP_Payment pmt" + Environment.NewLine +
udfJoin + Environment.NewLine +
@"join dbo.PM00200 vnd on vnd.VENDORID = pmt.VENDORID" + Environment.NewLine +
@"left join dbo.PM00300 cad on cad.VENDORID = vnd.VENDORID and cad.ADRSCODE = vnd.VADDCDPR" + Environment.NewLine +
@"left join dbo.PM00300 rad on rad.VENDORID = pmt.VENDORID and rad.ADRSCODE = pmt.ADRSCODE" + Environment.NewLine +
@"where pmt.MEEP_PmtFileRcdId = @FileId" + Environment.NewLine;
            

            using (var command = sqlConnection.CreateCommand())
            {
                command.CommandText = sqlText;
                command.Parameters.AddWithValue("@FileId", fileId);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var outPayment = new AvidOutPayment { DbName = dbname }; 

                        outPayment.PaymentFileId = fileId;
                        // The direct casts require non-null columns of these exact SQL types. A
                        // DBNull value throws InvalidCastException and stops the enumeration.
                        outPayment.PmtRcdId = (int)reader["PmtRcdId"];
                        outPayment.PayeeId = ((string)reader["PayeeId"]).Trim();
                        outPayment.PayeeName = ((string)reader["PayeeName"]).Trim();
                        // Is1099 arrives as an int from the CASE expression, not as a bit.
                        outPayment.Is1099 = (int)reader["Is1099"] != 0;
                        outPayment.PayeePhone = ((string)reader["PayeePhone"]).Trim();

                        outPayment.CorpAddressLine1 = ((string)reader["CorpAddressLine1"]).Trim();
                        outPayment.CorpAddressLine2 = ((string)reader["CorpAddressLine2"]).Trim();
                        outPayment.CorpAddressLine3 = ((string)reader["CorpAddressLine3"]).Trim();
                        outPayment.CorpAddressLine4 = ((string)reader["CorpAddressLine4"]).Trim();
                        outPayment.CorpAddressCity = ((string)reader["CorpAddressCity"]).Trim();
                        outPayment.CorpAddressState = ((string)reader["CorpAddressState"]).Trim();
                        outPayment.CorpAddressPostalCode = ((string)reader["CorpAddressPostalCode"]).Trim();
                        outPayment.RemitAddressLine1 = ((string)reader["RemitAddressLine1"]).Trim();
                        outPayment.RemitAddressLine2 = ((string)reader["RemitAddressLine2"]).Trim();
                        outPayment.RemitAddressLine3 = ((string)reader["RemitAddressLine3"]).Trim();
                        outPayment.RemitAddressLine4 = ((string)reader["RemitAddressLine4"]).Trim();
                        outPayment.RemitAddressCity = ((string)reader["RemitAddressCity"]).Trim();
                        outPayment.RemitAddressState = ((string)reader["RemitAddressState"]).Trim();
                        outPayment.RemitAddressPostalCode = ((string)reader["RemitAddressPostalCode"]).Trim();
                        outPayment.PaymentNumber = ((string)reader["PaymentNumber"]).Trim();
                        // If Utils.DexDateToString yields a blank string, today's date is used
                        // instead.
                        outPayment.Date = Utils.DexDateToString((DateTime)reader["Date"], "yyyy-MM-dd");
                        if (string.IsNullOrWhiteSpace(outPayment.Date)) outPayment.Date = String.Format("{0:yyyy-MM-dd}", DateTime.Today);
                        outPayment.Number = ((string)reader["Number"]).Trim();
                        outPayment.Amount = (decimal)reader["Amount"];
                        outPayment.ExpenseDate = Utils.DexDateToString((DateTime)reader["ExpenseDate"], "yyyy-MM-dd");
                        if (string.IsNullOrWhiteSpace(outPayment.ExpenseDate)) outPayment.ExpenseDate = DateTime.Today.ToString("yyyy-MM-dd");
                        // ToList reads all invoice rows at once, so the invoice query has finished
                        // before the next payment row is read.
                        outPayment.Invoices = AvidOutInvoice.GetAllForPayment(sqlConnection, outPayment.PmtRcdId).ToList();
                        // A blank or whitespace memo becomes a single space, matching the SQL
                        // default, so the Memo element is never empty.
                        outPayment.Memo = string.IsNullOrWhiteSpace(((string)reader["Memo"]).Trim()) ? " " : ((string)reader["Memo"]).Trim();
                        yield return outPayment;
                    }
                    // Reached only when enumeration runs to the end. Otherwise the using block
                    // closes the reader.
                    reader.Close();
                }
            }
        }
    }
}
