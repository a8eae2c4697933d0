using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;


namespace Zalvario.Meep.Connector.Avid {
  /// <summary>
  ///   Payment batch to translate to Avid Xchange XML
  /// </summary>
  class AvidOutBatch {
    public string DbName { get; set; }

    /// <summary>
    /// For the AvidXchange XML version 4.5, this always returns true. Future versions would have this
    /// as a property of the batch or company
    /// </summary>
    public bool ProcessAsBatch {
      get { return true; }
    }

    /// <summary>
    /// OPTIONAL element with time zone of resulting payment posting date. So far, this has not been configurable in 
    /// Avid, and it appears to default to GMT, so we return an empty string
    /// </summary>
    public string ClientTimezone {
      // An empty value leaves the optional ClientTimezone element out of the XML.
      get { return ""; }
    }

    public string ClientCurrencyCode { get; set; }

    /// <summary>
    /// batch ID
    /// </summary>
    public string BatchId {
      // Example: batch "PAY 01", database "TWO" and file record 42 give "PAY01-TWO-42" if
      // ToFileName removes the space.
      get { return string.Format("{0}-{1}-{2}", Utils.ToFileName(GpBatchNumber), Utils.ToFileName(DbName), PmtFileRcdId); }
    }

    /// <summary>
    /// GP batch number
    /// </summary>
    public string GpBatchNumber { get; set; }

    /// <summary>
    /// Payer ID
    /// </summary>
    public string PayerId { get; set; }

    public string PayerName { get; set; }

    /// <summary>
    /// Contact name of the checkbook's location address (SY00600)
    /// </summary>
    public string ContactName { get; set; }
    public string DoingBusinessAs { get; set; }
    public string AddressLine1 { get; set; }
    public string AddressLine2 { get; set; }
    public string AddressLine3 { get; set; }
    public string AddressLine4 { get; set; }
    public string City { get; set; }
    public string State { get; set; }
    public string PostalCode { get; set; }
    public string CountryCode { get; set; }
    public string CheckbookId { get; set; }
    public string BankName { get; set; }
    // requires bank name or routing/account numbers. 
    public string AccountNumber { get; set; }
    public string RoutingNumber { get; set; }


    /// <summary>
    ///   Payment detail lines (invoices, debit memos, prepayments, returns)
    /// </summary>
    public IEnumerable<AvidOutPayment> Payments { get; set; }

    /// <summary>
    /// Only set by Get, so a batch built any other way has 0 in its BatchId.
    /// </summary>
    private int PmtFileRcdId { get; set; }


    /// <summary>
    ///   Create XML to send
    /// </summary>
    /// <param name="message"></param>
    /// <returns></returns>
    public bool Serialize(out XDocument xDoc, out string message) {
      // Element order here must follow the schema sequence that ValidateXml checks.
      var xRoot = new XElement("PaymentBatch");
      xRoot.Add(new XElement("ProcessAsBatch", ProcessAsBatch));
      xRoot.Add(Utils.OptionalXElement("ClientTimezone", ClientTimezone));
      var xBatch = new XElement("Batch");
      xBatch.Add(new XElement("Id", BatchId));
      xBatch.Add(Utils.OptionalXElement("Description", GpBatchNumber));
      var xPayer = new XElement("Payer");
      xPayer.Add(new XElement("Id", new XElement("Value", PayerId)));
      xPayer.Add(new XElement("Name", PayerName));
      xPayer.Add(Utils.OptionalXElement("ContactName", ContactName));
      xPayer.Add(new XElement("DoingBusinessAs", DoingBusinessAs));
      var xAddress = new XElement("Address");
      xAddress.Add(new XElement("Line1", AddressLine1));
      xAddress.Add(Utils.OptionalXElement("Line2", AddressLine2));
      xAddress.Add(Utils.OptionalXElement("Line3", AddressLine3));
      xAddress.Add(Utils.OptionalXElement("Line4", AddressLine4));
      xAddress.Add(new XElement("City", City));
      xAddress.Add(new XElement("State", State));
      xAddress.Add(new XElement("PostalCode", PostalCode));
      xPayer.Add(xAddress);
      // The bank element carries the payments, so Payments must be set before Serialize or the
      // loop throws.
      xPayer.Add(SerializeBank());

      xRoot.Add(xBatch);
      xRoot.Add(xPayer);
      xDoc = new XDocument(xRoot);

      // The XML is still returned through xDoc even when validation fails.
      return ValidateXml(xDoc, out message);
    } // END method Serialize

    /// <summary>
    /// Create the bank element with the payments.
    /// </summary>
    /// <returns></returns>
    private XElement SerializeBank() {
      var bank = new XElement("Bank"
        , Utils.OptionalXElement("AccountNumber", AccountNumber)
        , Utils.OptionalXElement("RoutingNumber", RoutingNumber)
        );
      foreach (var payment in Payments) {
        bank.Add(payment.Serialize());
      }

      return bank;
    } // END method SerializeBank


    /// <summary>
    ///   Return true if the XML node matches the AvidXchange schema.
    /// </summary>
    /// <param name="xml"></param>
    /// <param name="result"></param>
    /// <returns></returns>
    internal static bool ValidateXml(XDocument xml, out string result) {
      var assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      var schemaFile = Path.Combine(assemblyLocation, "AvidXchange.xsd");
      string message = "";

      // Without AvidXchange.xsd beside the assembly, validation is skipped and always passes.
      if (File.Exists(schemaFile)) {
        XmlSchemaSet schema = new XmlSchemaSet();
        using (var xsdStream = new FileStream(schemaFile, FileMode.Open, FileAccess.Read))
        using (var xsdReader = XmlReader.Create(xsdStream))
          schema.Add(null, xsdReader);

        xml.Validate(schema, (o, e) => {
          // Each error overwrites the last, so only the final validation error is reported.
          message = "XML validation error: " + e.Message;
        }
        );
      }
      result = message;
      return (string.IsNullOrWhiteSpace(message));
    } // END method ValidateXml


    /// <summary>
    ///   Check for missing fields that are required for serialization.
    /// </summary>
    /// <param name="errorMessages"></param>
    internal bool Validate(IList<string> errorMessages) {
      if (errorMessages == null)
        throw new ArgumentNullException("errorMessages");
      // Errors are appended to the caller's list; success means this call added none.
      int errorMessageCount = errorMessages.Count;
      if (string.IsNullOrWhiteSpace(PayerName))
        errorMessages.Add("Payer Name is missing (Name in the Company Address Setup window)");
      if (string.IsNullOrWhiteSpace(AddressLine1))
        errorMessages.Add("Company address Line 1 is missing (from the Company Address Setup window)");
      if (string.IsNullOrWhiteSpace(City))
        errorMessages.Add("Company address City is missing (from the Company Address Setup window)");
      if (string.IsNullOrWhiteSpace(State))
        errorMessages.Add("Company address State is missing (from the Company Address Setup window)");
      if (string.IsNullOrWhiteSpace(PostalCode))
        errorMessages.Add("Company address Zip Code is missing (from the Company Address Setup window)");

      // A bank name alone is enough; otherwise both routing and account numbers are required.
      if (string.IsNullOrWhiteSpace(BankName)
        && (string.IsNullOrWhiteSpace(RoutingNumber) || string.IsNullOrWhiteSpace(AccountNumber)))
        errorMessages.Add("Bank ID or Routing and Account Number from the Checkbook EFT window are required");

      foreach (var invoice in Payments)
        invoice.Validate(errorMessages);

      return (errorMessages.Count == errorMessageCount);
    }


    /// <summary>
    ///   Generate the outbound payment batch given a posted GP Payment File
    /// </summary>
    /// <param name="sqlConnection"></param>
    /// <param name="fileId">Surrogate key for posted GP payment file</param>
    /// <param name="dbName">OPTIONAL GP company database</param>
    /// <returns></returns>
    public static AvidOutBatch Get(SqlConnection sqlConnection, int fileId, string dbName) {
      // The stored procedure runs first to create the unapplied records, then one header row is
      // read for the file.
      var commandText = ""
        + "Declare @Message varchar(1000)" + Environment.NewLine
        + "exec dbo." + Deployment.GenerateUnappliedRecords + " @fileId, @Message" + Environment.NewLine
        + "select PmtFileRcdId = fil.MEEP_PmtFileRcdId     , GpBatchNumber = fil.BACHNUMB " + Environment.NewLine
        + "     , PayerId = fil.CHEKBKID" + Environment.NewLine
        + "     , PayerName = isnull(loc.LOCATNNM, '')" + Environment.NewLine
        + "     , ContactName = isnull(loc.ADRCNTCT, '')" + Environment.NewLine
        + "     , DoingBusinessAs = ''" + Environment.NewLine
        + "     , AddressLine1 = isnull(loc.ADDRESS1, '')" + Environment.NewLine
        + "     , AddressLine2 = isnull(loc.ADDRESS2, '')" + Environment.NewLine
        + "     , AddressLine3 = isnull(loc.ADDRESS3, '')" + Environment.NewLine
        + "     , AddressLine4 = ''" + Environment.NewLine
        + "     , City = isnull(loc.CITY, '')" + Environment.NewLine
        + "     , State = isnull(loc.STATE, '') " + Environment.NewLine
        + "     , PostalCode = isnull(loc.ZIPCODE, '')" + Environment.NewLine
        + "     , CheckbookId = cbk.CHEKBKID" + Environment.NewLine
        + "     , BankName = isnull(bnk.BANKNAME, '')" + Environment.NewLine
        + "     , AccountNumber = isnull(eft.EFTBankAcct, '')" + Environment.NewLine
        + "     , RoutingNumber = isnull(eft.EFTTransitRoutingNo, '')" + Environment.NewLine
        + "from dbo.MEEP_PaymentFile fil" + Environment.NewLine
        + "join dbo.CM00100 cbk on cbk.CHEKBKID = fil.CHEKBKID" + Environment.NewLine
        + "left join dbo.SY00600 loc on loc.CMPANYID = cbk.CMPANYID and loc.LOCATNID = cbk.LOCATNID" + Environment.NewLine
        + "left join dbo.CM00101 eft on eft.CHEKBKID = cbk.CHEKBKID" + Environment.NewLine
        + "left join dbo.SY04100 bnk on bnk.BANKID = cbk.BANKID" + Environment.NewLine
        + "where fil.MEEP_PmtFileRcdId = @fileId" + Environment.NewLine;
      using (var command = sqlConnection.CreateCommand()) {
        command.CommandText = commandText;
        command.Parameters.AddWithValue("@fileId", fileId);
        using (var reader = command.ExecuteReader()) {
          if (reader.Read()) {
            // Every text column except PayerId and CheckbookId is wrapped in isnull, so only those
            // two or the batch number can make a cast fail.
            var batch = new AvidOutBatch {
              DbName = dbName
              , PmtFileRcdId = (int)reader["PmtFileRcdId"]
              , GpBatchNumber = ((string)reader["GpBatchNumber"]).Trim()
              , PayerId = ((string)reader["PayerId"]).Trim()
              , PayerName = ((string)reader["PayerName"]).Trim()
              , ContactName = ((string)reader["ContactName"]).Trim()
              , DoingBusinessAs = ((string)reader["DoingBusinessAs"]).Trim()
              , AddressLine1 = ((string)reader["AddressLine1"]).Trim()
              , AddressLine2 = ((string)reader["AddressLine2"]).Trim()
              , AddressLine3 = ((string)reader["AddressLine3"]).Trim()
              , AddressLine4 = ((string)reader["AddressLine4"]).Trim()
              , City = ((string)reader["City"]).Trim()
              , State = ((string)reader["State"]).Trim()
              , PostalCode = ((string)reader["PostalCode"]).Trim()
              , CheckbookId = ((string)reader["CheckbookId"]).Trim()
              , BankName = ((string)reader["BankName"]).Trim()
              , AccountNumber = ((string)reader["AccountNumber"]).Trim()
              , RoutingNumber = ((string)reader["RoutingNumber"]).Trim()
            };
            // The reader is closed before GetPayments because the same connection runs the next
            // query.
            reader.Close();

            // ToList materializes payments now, so Validate and Serialize iterate the same list.
            batch.Payments = AvidOutPayment.GetPayments(sqlConnection, batch.PmtFileRcdId, dbName).ToList();
            return batch;
          } // END if there is a line
          else {
            reader.Close();
            // No row means the file ID is unknown or its checkbook is missing from CM00100,
            // because of the inner join.
            throw new Exception("Invalid file or checkbook ID");
          }
        } // END using reader
      } // END using command
    } // END method Get


  } // END class
} // END namespace
