using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Xml.Linq;

namespace Zalvario.Meep.Connector.Avid {

  /// <summary>
  ///   Single invoice to send in a batch.
  /// </summary>
  class AvidOutInvoice {

    /// <summary>
    ///   Actual VoucherInvoiceNumber in GP
    /// </summary>
    public string Number { get; set; }

    /// <summary>
    /// Invoice Date to transform into ISO/8601 xsd:date (yyyy-MM-dd)
    /// </summary>
    public string Date { get; set; }

    /// <summary>
    /// Invoice Due date to transform into ISO/8601 xsd:date (yyyy-MM-dd)
    /// </summary>
    public string DueDate { get; set; }

    /// <summary>
    ///   Original amount of the invoice
    /// </summary>
    public decimal GrossAmount { get; set; }

    /// <summary>
    /// Amount after discounts are applied
    /// </summary>
    public decimal NetAmount { get; set; }

    /// <summary>
    ///   Any discount amount available to be taken for paying on time
    /// </summary>
    public decimal DiscountAmount { get; set; }

    /// <summary>
    ///   OPTIONAL web address to view the invoice or attachments
    /// </summary>
    public string URL { get; set; }

    /// <summary>
    ///   OPTIONAL description can be up to 100 characters
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    ///   OPTIONAL client defined billing account number for the supplier, 20 char
    /// </summary>
    public string BillingAccountNumber { get; set; }


    /// <summary>
    ///   Serialize this document to XML
    /// </summary>
    /// <returns></returns>
    public XElement Serialize() {
      // Amounts are written with two decimals, e.g. 1234.5 becomes "1234.50" under any culture.
      var xInvoice = new XElement("Invoice",
          new XElement("Number", Number),
          new XElement("Date", Date),
          new XElement("GrossAmount", string.Format(CultureInfo.InvariantCulture, "{0:F2}", GrossAmount)),
          new XElement("NetAmount", string.Format(CultureInfo.InvariantCulture, "{0:F2}", NetAmount)),
          new XElement("DiscountAmount", string.Format(CultureInfo.InvariantCulture, "{0:F2}", DiscountAmount)),
          new XElement("Description", Description));


      return xInvoice;
    }


    /// <summary>
    ///   Append error messages for any invalid fields, return true if there are no errors
    /// </summary>
    /// <returns></returns>
    internal bool Validate(IList<string> errorMessages) {
      if (errorMessages == null)
        throw new ArgumentNullException("errorMessages");
      // No field checks yet, so this always returns true.
      int errorMessageCount = errorMessages.Count;

      return (errorMessages.Count == errorMessageCount);
    }


    /// <summary>
    ///   Get payment details to build Invoices
    /// </summary>
    /// <param name="sqlConnection"></param>
    /// <param name="pmtHdrRcdId"></param>
    /// <returns></returns>
    public static IEnumerable<AvidOutInvoice> GetAllForPayment(SqlConnection sqlConnection, int pmtHdrRcdId) {
      bool includePaymentDetailsUserDefined;
      using (var command = sqlConnection.CreateCommand()) {
        // Make sure this exists before ever running it. Setup might drop the function.
        command.CommandText = "SELECT COUNT(*) FROM sys.objects WHERE name = 'MEEP_AvidPay_PaymentDetailUserDefinedFields' AND type in (N'IF', N'TF', N'FT')";
        includePaymentDetailsUserDefined = ((int)command.ExecuteScalar() != 0);
      }

      string descriptionSelect = includePaymentDetailsUserDefined
        ? ", Description = isnull(LEFT(UDF1, 100), '')"
        : ", Description = ''";
      string udfJoin = includePaymentDetailsUserDefined
        ? "" +
          " left join MEEP_AvidPay_PaymentDetailUserDefinedFields (@PmtRcdId) ud on ud.MEEP_PmtDtlRcdId = dtl.MEEP_PmtDtlRcdId" + Environment.NewLine
        : "";

      string sqlText = ""
          + "select RecordId = dtl.MEEP_PmtDtlRcdId, VoucherNumber = dtl.APFVCHNM, InvoiceNumber = dtl.DOCNUMBR, PurchaseOrder = ''" + Environment.NewLine
          + ", InvoiceDate = dtl.DOCDATE, InvoiceDueDate = dtl.DocDueDate" + Environment.NewLine
          + ", GrossAmount = dtl.Outstanding_Amount, DiscountAmount = dtl.DiscTknTot, NetAmount=dtl.NetCkAmt" + Environment.NewLine
          + descriptionSelect + Environment.NewLine
          + "FROM dbo.MEEP_PaymentDetail dtl" + Environment.NewLine
          + udfJoin + Environment.NewLine
          + "WHERE dtl.MEEP_PmtRcdId = @PmtRcdId" + Environment.NewLine
          + "  AND dtl.Selected_To_Print <> 0" + Environment.NewLine;

      using (var command = sqlConnection.CreateCommand()) {
        command.CommandText = sqlText;
        command.Parameters.AddWithValue("@PmtRcdId", pmtHdrRcdId);

        using (var reader = command.ExecuteReader()) {
          while (reader.Read()) {
            var paymentDetail = new AvidOutInvoice {
              Number = ((string)reader["InvoiceNumber"]).Trim(),
              Date = Utils.DexDateToString((DateTime)reader["InvoiceDate"], "yyyy-MM-dd"),
              GrossAmount = (decimal)reader["GrossAmount"],
              DiscountAmount = (decimal)reader["DiscountAmount"],
              NetAmount = (decimal)reader["NetAmount"],
              Description = ((string)reader["Description"]).Trim()
            };
            // When DexDateToString gives an empty result, today's date is used as the invoice
            // date.
            if (string.IsNullOrWhiteSpace(paymentDetail.Date))
              paymentDetail.Date = DateTime.Today.ToString("yyyy-MM-dd");
            // Lazy iterator: the query runs on the first enumeration and the reader holds the
            // connection until enumeration ends.
            yield return paymentDetail;
          } // END read loop
          reader.Close();
        } // END using reader
      } // END using command
    } // END method GetAllForPayment

  } // END class
} // END namespace
