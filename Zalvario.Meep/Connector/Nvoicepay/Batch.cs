/*
 * Gathers the data for one outgoing payment batch from the company database, checks it, and turns
 * it into an XML document that is checked against a schema file. Get runs a stored procedure for
 * the payment file, reads payer, checkbook and bank details from one joined row, and then loads
 * the payments through Payment.GetPayments. Validate and Serialize work over that Payments list.
 * After an upload, ProcessUploadResponse writes the file name, path and remote batch id back to
 * the payment file row. The PmtFileRcdId that Get reads is the key that ties these steps to that
 * row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.Schema;

using Zalvario.Meep.Connector.Nvoicepay.Http;

namespace Zalvario.Meep.Connector.Nvoicepay
{
    // Data to create a batch in Nvoicepay
    internal class Batch
    {
        public string DbName { set; get; }
        public string CurrencyIsoCode { set; get; }
        public string GpBatchId { set; get; }
        public string LocationId { set; get; }
        public string LocationName { set; get; }
        public string ContactName { set; get; }
        public string DoingBusinessAs { set; get; }
        public string AddressLine1 { set; get; }
        public string AddressLine2 { set; get; }
        public string AddressLine3 { set; get; }
        public string AddressLine4 { set; get; }
        public string City { set; get; }
        public string State { set; get; }
        public string PostalCode { set; get; }
        public string CountryCode { set; get; }
        public string CheckbookId { set; get; }
        public string BankId { set; get; }
        public string BankName { set; get; }

        /// <summary>
        /// Get fills this with a materialized list. Serialize and Validate both enumerate it, so it
        /// must be set before either of them is called.
        /// </summary>
        public IEnumerable<Payment> Payments { set; get; }
        /// <summary>
        /// Record id of the payment file row. Get sets it, and ProcessUploadResponse uses it in its
        /// WHERE clause.
        /// </summary>
        internal int PmtFileRcdId { set; get; }

        /// <summary>
        /// Each payment appends its own elements under the single PaymentBatch root. The return
        /// value and the message come from ValidateXml, so xDoc is produced even when validation
        /// fails.
        /// </summary>
        public bool Serialize(out XDocument xDoc, out string message)
        {
            // Must adhere to the Nvoicepay.xsd schema
            XElement paymentBatchElement = new XElement("PaymentBatch");

            foreach (var payment in Payments)
            {
                payment.Serialize(paymentBatchElement);
            }
            xDoc = new XDocument(paymentBatchElement);
            return ValidateXml(xDoc, out message);
        }

        /// <summary>
        /// Adds messages to the caller's list instead of replacing it. Returns true only when
        /// neither the header checks nor any payment's Validate added a message during this call;
        /// entries already in the list do not count. Example: the list holds 2 entries and City is
        /// blank, so one message is added, the count is 3, it differs from the checkpoint of 2, and
        /// the result is false.
        /// </summary>
        internal bool Validate(IList<string> errorMessages)
        {
            if (errorMessages == null) throw new ArgumentNullException(nameof(errorMessages));

            int checkpoint = errorMessages.Count;

            if (string.IsNullOrWhiteSpace(LocationName)) errorMessages.Add("Payer Name is missing (Name in the Company Address Setup window)");
            if (string.IsNullOrWhiteSpace(AddressLine1)) errorMessages.Add("Company address Line 1 is missing (from the Company Address Setup window)");
            if (string.IsNullOrWhiteSpace(City)) errorMessages.Add("Company address City is missing (from the Company Address Setup window)");
            if (string.IsNullOrWhiteSpace(State)) errorMessages.Add("Company address State is missing (from the Company Address Setup window)");
            if (string.IsNullOrWhiteSpace(PostalCode)) errorMessages.Add("Company address Zip Code is missing (from the Company Address Setup window)");

            foreach (Payment p in Payments) p.Validate(errorMessages);

            return errorMessages.Count == checkpoint;
        }

        /// <summary>
        /// The caller must open sqlConnection first, because this method never calls Open. It
        /// builds the batch for payment file fileId.
        /// </summary>
        public static Batch Get(SqlConnection sqlConnection, int fileId, string dbName, string systemDb, string fcCode)
        {
            // The procedure named by Deployment.GenerateUnappliedRecords runs in the same batch as
            // the select, for the same file id, and its @Message is not read. The checkbook join
            // is an inner join, so a file whose checkbook has no CM00100 row returns nothing.
            // Location, bank and currency are left joins: a missing match gives empty strings, and
            // the currency falls back to @fcCode. systemDb is inserted into the text as a database
            // name.
            string sqlText = 
                "Declare @Message varchar(1000)" + Environment.NewLine +
                "exec dbo." + Deployment.GenerateUnappliedRecords + " @fileId, @Message" + Environment.NewLine +
                "select PmtFileRcdId = fil.MEEP_PmtFileRcdId" + Environment.NewLine +
                "     , GpBatchId = fil.BACHNUMB " + Environment.NewLine +
                "     , LocationId = cbk.LOCATNID" + Environment.NewLine +
                "     , LocationName = isnull(loc.LOCATNNM, '')" + Environment.NewLine +
                "     , ContactName = isnull(loc.ADRCNTCT, '')" + Environment.NewLine +
                "     , DoingBusinessAs = ''" + Environment.NewLine +
                "     , AddressLine1 = isnull(loc.ADDRESS1, '')" + Environment.NewLine +
                "     , AddressLine2 = isnull(loc.ADDRESS2, '')" + Environment.NewLine +
                "     , AddressLine3 = isnull(loc.ADDRESS3, '')" + Environment.NewLine +
                "     , AddressLine4 = ''" + Environment.NewLine +
                "     , City = isnull(loc.CITY, '')" + Environment.NewLine +
                "     , State = isnull(loc.STATE, '') " + Environment.NewLine +
                "     , PostalCode = isnull(loc.ZIPCODE, '')" + Environment.NewLine +
                "     , BankId = cbk.BANKID" + Environment.NewLine +
                "     , BankName = isnull(bnk.BANKNAME, '')" + Environment.NewLine +
                "     , CheckbookId = cbk.CHEKBKID" + Environment.NewLine + 
                "     , CurrencyIsoCode = isnull(cy.ISOCURRC, @fcCode)" + Environment.NewLine +
                "from dbo.MEEP_PaymentFile fil" + Environment.NewLine +
                "join dbo.CM00100 cbk on cbk.CHEKBKID = fil.CHEKBKID" + Environment.NewLine +
                "left join dbo.SY00600 loc on loc.CMPANYID = cbk.CMPANYID and loc.LOCATNID = cbk.LOCATNID" + Environment.NewLine +
                "left join dbo.SY04100 bnk on bnk.BANKID = cbk.BANKID" + Environment.NewLine +
                "left join " + systemDb + ".dbo.MC40200 cy on cy.CURNCYID = cbk.CURNCYID" + Environment.NewLine +
                "where fil.MEEP_PmtFileRcdId = @fileId" + Environment.NewLine;

            using (SqlCommand cmd = sqlConnection.CreateCommand())
            {
                cmd.CommandText = sqlText;
                cmd.Parameters.AddWithValue("@fileId", fileId);
                // A null fcCode becomes an empty string, so the CurrencyIsoCode column is never
                // null and its cast and Trim below succeed.
                cmd.Parameters.AddWithValue("@fcCode", fcCode ?? "");

                using(SqlDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    { 
                        Batch record = new Batch
                        {
                            DbName = dbName,
                            PmtFileRcdId = (int)reader["PmtFileRcdId"],
                            GpBatchId = ((string)reader["GpBatchId"]).Trim(),
                            LocationId = ((string)reader["LocationId"]).Trim(),
                            LocationName = ((string)reader["LocationName"]).Trim(),
                            ContactName = ((string)reader["ContactName"]).Trim(),
                            DoingBusinessAs = ((string)reader["DoingBusinessAs"]).Trim(),
                            AddressLine1 = ((string)reader["AddressLine1"]).Trim(),
                            AddressLine2 = ((string)reader["AddressLine2"]).Trim(),
                            AddressLine3 = ((string)reader["AddressLine3"]).Trim(),
                            AddressLine4 = ((string)reader["AddressLine4"]).Trim(),
                            City = ((string)reader["City"]).Trim(),
                            State = ((string)reader["State"]).Trim(),
                            PostalCode = ((string)reader["PostalCode"]).Trim(),
                            BankId = ((string)reader["BankId"]).Trim(),
                            BankName = ((string)reader["BankName"]).Trim(),
                            CheckbookId = ((string)reader["CheckbookId"]).Trim(),
                            CurrencyIsoCode = ((string)reader["CurrencyIsoCode"]).Trim(),
                        };
                        // The reader is closed before GetPayments runs another command on the same
                        // connection. A SqlConnection allows only one open data reader at a time
                        // unless multiple active result sets are enabled.
                        reader.Close();

                        record.Payments = Payment.GetPayments(sqlConnection, record).ToList();

                        return record;
                    }
                    else
                    {
                        reader.Close();
                        // This is reached when no payment file row joins to a checkbook, for
                        // example an unknown fileId.
                        throw new Exception("Invalid file or checkbook ID");
                    }
                }
            }
        }

        /// <summary>
        /// Loads Nvoicepay.xsd from the folder of the executing assembly. If that file is missing,
        /// no validation runs and the method returns true with an empty message. Each validation
        /// error overwrites the message, so only the last reported error is returned.
        /// </summary>
        internal static bool ValidateXml(XDocument xml, out string result)
        {
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string xsdLocation = Path.Combine(assemblyFolder, "Nvoicepay.xsd");

            string message = "";
            if (File.Exists(xsdLocation))
            {
                XmlSchemaSet schema = new XmlSchemaSet();
                using (var xsdStream = new FileStream(xsdLocation, FileMode.Open, FileAccess.Read))
                using (var xsdReader = System.Xml.XmlReader.Create(xsdStream))
                    schema.Add(null, xsdReader);

                // Because a handler is passed, Validate does not throw on schema errors. Instead,
                // any call to the handler sets a non-empty message, and the method then returns
                // false.
                xml.Validate(schema, (object o, ValidationEventArgs e) => { message = "XML validation error: " + e.Message; });
            }

            result = message;
            return string.IsNullOrWhiteSpace(message);
        }

        /// <summary>
        /// Stores the name and path of the uploaded file and the batch id the service returned. The
        /// id goes to the string column, and the numeric remote id column is set to 0.
        /// </summary>
        internal void ProcessUploadResponse(SqlConnection conx, UploadBatchResponse response, string fileName, string filePath)
        {
            string sqlText = "update dbo.MEEP_PaymentFile"+ Environment.NewLine +
                             "    set MEEP_PaymentFileName = @PaymentFileName" + Environment.NewLine +
                             "      , MEEP_PaymentFilePath = @PaymentFilePath" + Environment.NewLine +
                             "      , MEEP_RemoteBatchIdString = @RemoteBatchIdString" + Environment.NewLine +
                             "      , MEEP_RemoteBatchId = 0" + Environment.NewLine +
                             " WHERE MEEP_PmtFileRcdId = @fileId" + Environment.NewLine +
                             " SELECT @@ROWCOUNT" + Environment.NewLine;

            using (SqlCommand cmd = conx.CreateCommand())
            {
                if (conx.State != ConnectionState.Open) conx.Open();

                cmd.CommandText = sqlText;
                cmd.Parameters.AddWithValue("@PaymentFileName", fileName);
                cmd.Parameters.AddWithValue("@PaymentFilePath", filePath);
                cmd.Parameters.AddWithValue("@RemoteBatchIdString", response.PaymentBatchId);
                cmd.Parameters.AddWithValue("@fileId", this.PmtFileRcdId);

                int rowCount = (int)cmd.ExecuteScalar();
                // A row count other than 1, such as 0 when the file row is gone, is only written
                // to the diagnostic log. The method neither throws nor reports it to the caller.
                if (rowCount != 1)
                {
                    DiagnosticLog log = new DiagnosticLog
                    {
                        CreatedUser = CompanyConfiguration.GpUser,
                        IncidentOrigin = MethodBase.GetCurrentMethod().Name,
                        IncidentCode = 0,
                        IncidentText = string.Format("Unexpected response when updating payment file:{0} rows affected.", rowCount)
                    };
                    log.Log();
                }
            }
        }
    }
}
