/*
 * Reads and updates rows of dbo.MEEP_Payment. Get adds a where clause to the shared select list,
 * using a column name checked against an identifier pattern and a parameterized value. The reader
 * constructor then maps the aliased columns onto the properties. Both GetById overloads pick the
 * MEEP_PmtRcdId column, and one of them opens its own connection. HandleResponse writes a remote
 * payment status back onto one row and reports the outcome as an int code and a message.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace Zalvario.Meep.Connector.Avid
{
    /// <summary>
    /// One MEEP_Payment row with its virtual card tracking fields.
    /// </summary>
    class Payment
    {
        public int PmtRcdId { get; set; }
        public int PmtFileRcdId { get; set; }
        public int PmDocType { get; set; }
        public string VoucherNumber { get; set; }
        public PaymentMethod PaymentMethod { get; set; }
        public string DocumentNumber { get; set; }
        public int TransactionId { get; set; }
        public DateTime PaymentDate { get; set; }
        public decimal PaymentAmount { get; set; }
        public string VendorId { get; set; }
        public string AddressCode { get; set; }
        public int VcardModel { get; set; }
        public VcardStatus VcardStatus { get; set; }
        public decimal VcardAmountUsed { get; set; }
        public decimal VcardAmountPaid { get; set; }
        public decimal VcardWriteOff { get; set; }
        public DateTime VcardExpirationDate { get; set; }
        public RemoteVcardStatus VcardRemoteStatus { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Each column is aliased to the name the constructor reads, so adding a field needs both
        /// an alias here and a line there. The trailing newline lets Get append its where clause.
        /// </summary>
        private static readonly string SqlSelection =
@"select PmtRcdId = MEEP_PmtRcdId, PmtFileRcdId = MEEP_PmtFileRcdId, PmDocType = DOCTYPE,
VoucherNumber = VCHRNMBR, PaymentMethod = MEEP_PaymentMethod, DocumentNumber = DOCNUMBR,
TransactionId = MEEP_TransactionId, PaymentDate = MEEP_PaymentDate, PaymentAmount = MEEP_PaymentAmount,
VendorId = VENDORID, AddressCode = ADRSCODE, VcardModel = MEEP_VcardModel, VcardStatus = MEEP_VcardStatus, 
VcardAmountUsed = MEEP_VcardAmountUsed, VcardAmountPaid = MEEP_VcardAmountPaid, VcardWriteOff = MEEP_VcardWriteOff, 
VcardExpirationDate = MEEP_VcardExpDate, VcardRemoteStatus = MEEP_VcardRemoteStatus, [Message] = MEEP_Message
from dbo.MEEP_Payment
";

        /// <summary>
        /// Writes a returned status onto its payment row. It returns the service error code (0 when
        /// there is none), -1 when the row count is not 1, and -2 on an exception, with
        /// errorMessage set in every case.
        /// </summary>
        public static int HandleResponse(SqlConnection conx, AvidPaymentStatus pmtStatus, out string errorMessage )
        {
            // SELECT @@ROWCOUNT in the same batch makes ExecuteScalar return the number of rows
            // the update touched.
            var sqlText =
@"update dbo.MEEP_Payment
    set MEEP_PaymentMethod = @PaymentMethod
      , MEEP_FundingType = @FundingType
      , MEEP_TransactionId = @TransactionId
      , MEEP_PaymentDate = @PaymentDate
      , MEEP_VcardAmountPaid = @PaymentAmount
      , MEEP_VcardStatus = @VcardStatus
      , MEEP_Message = @Message
 WHERE MEEP_PmtRcdId = @PmtRcdId
 SELECT @@ROWCOUNT
";

            try
            {
                using (var command = conx.CreateCommand())
                {
                    // Opens the connection only when needed and leaves it open for the caller.
                    if (conx.State != ConnectionState.Open) conx.Open();
                    command.CommandText = sqlText;
                    command.Parameters.AddWithValue("@PaymentMethod", (int)pmtStatus.PaymentMethod);
                    // The funding type is always Accounting, whatever the status says.
                    command.Parameters.AddWithValue("@FundingType", (int)FundingType.Accounting);
                    // The remote payment id is stored in the MEEP_TransactionId column.
                    command.Parameters.AddWithValue("@TransactionId", pmtStatus.AvidPaymentId);
                    command.Parameters.AddWithValue("@PaymentDate", pmtStatus.PaymentDate);
                    command.Parameters.AddWithValue("@PaymentAmount", pmtStatus.PaymentAmount);
                    command.Parameters.AddWithValue("@VcardStatus", pmtStatus.VcardStatus);
                    command.Parameters.AddWithValue("@Message", pmtStatus.Message);
                    // A PaymentRcdId of 0 updates nothing, so the result comes back as -1.
                    command.Parameters.AddWithValue("@PmtRcdId", pmtStatus.PaymentRcdId);


                    // @@ROWCOUNT is an int, so the cast holds. Both 0 rows and more than 1 row
                    // give -1.
                    var nRows = (int)command.ExecuteScalar();
                    if (nRows != 1)
                    {
                        errorMessage = $"Unexpected response when updating payment file:{nRows} rows affected.";
                        return -1;
                    }
                    // On a one-row update the service's own code and message pass through
                    // unchanged.
                    errorMessage = pmtStatus.Message;
                    return pmtStatus.ErrorCode;
                }
            }
            catch (Exception e)
            {
                // Any failure, including failing to open the connection, is reported as -2 with
                // the exception text.
                errorMessage = e.Message;
                return -2;
            }
        }
        /// <summary>
        /// The connection is opened here and disposed on return. The Payment has already copied
        /// every value, so it stays usable. ConnectionFactory also records this string as the last
        /// connection string.
        /// </summary>
        public static Payment GetById(string connectionString, int pmtRcdId)
        {
            using (var sqlConx = ConnectionFactory.GetConnection(connectionString))
            {
                sqlConx.Open();
                return Get(sqlConx, "MEEP_PmtRcdId", pmtRcdId);
            }
        }
        
        /// <summary>
        /// The caller must pass an open connection, because nothing opens it here.
        /// </summary>
        public static Payment GetById(SqlConnection sqlConx, int pmtRcdId)
        {
            return Get(sqlConx, "MEEP_PmtRcdId", pmtRcdId);
        }

        /// <summary>
        /// Get a single Payment record from MEEP_Payment by column/value
        /// </summary>
        /// <param name="sqlConnection">An OPEN sql connection</param>
        public static Payment Get(SqlConnection sqlConnection, string column, object value)
        {
            // Column names can't be passed as parameters, so the name is limited to a plain
            // identifier before it is joined into the SQL text.
            if (column == null || !Regex.IsMatch(column, @"^[A-Za-z_][A-Za-z0-9_]*$"))
                throw new ArgumentException("Invalid column name", nameof(column));

            // For column MEEP_PmtRcdId this gives the select list followed by "where MEEP_PmtRcdId
            // = @value".
            var sqlText = SqlSelection + "where " + column + " = @value" + Environment.NewLine;

            using (var command = sqlConnection.CreateCommand())
            {
                command.CommandText = sqlText;
                // AddWithValue infers the SQL type from the runtime type of value.
                command.Parameters.AddWithValue("@value", value);

                using (var reader = command.ExecuteReader())
                {
                    // Only the first row is read. If several rows match, which one comes back is
                    // not fixed, since there is no order by.
                    if (reader.Read())
                    {
                        var payment = new Payment(reader);
                        reader.Close();
                        return payment;
                    }
                    reader.Close();
                    // No matching row throws instead of returning null.
                    throw new Exception(String.Format("Invalid payment selected by column {0} = {1}", column, value));
                }
            }
        }

        /// <summary>
        /// The column types are fixed by these casts. The smallint columns must be read as short
        /// first and then converted, and a NULL in any column throws.
        /// </summary>
        public Payment(SqlDataReader reader)
        {
            this.PmtRcdId = (int)reader["PmtRcdId"];
            this.PmtFileRcdId = (int)reader["PmtFileRcdId"];
            this.PmDocType = (short)reader["PmDocType"];
            // Strings are trimmed, so padded column values compare by their content.
            this.VoucherNumber = ((string)reader["VoucherNumber"]).Trim();
            // A short that matches no enum member is still stored, without an error.
            this.PaymentMethod = (PaymentMethod)(short)reader["PaymentMethod"];
            this.DocumentNumber = ((string)reader["DocumentNumber"]).Trim();
            this.TransactionId = (int)reader["TransactionId"];
            this.PaymentDate = (DateTime)reader["PaymentDate"];
            this.PaymentAmount = (decimal)reader["PaymentAmount"];
            this.VendorId = ((string)reader["VendorId"]).Trim();
            this.AddressCode = ((string)reader["AddressCode"]).Trim();
            this.VcardModel = (short)reader["VcardModel"];
            this.VcardStatus = (VcardStatus)(short)reader["VcardStatus"];
            this.VcardAmountUsed = (decimal)reader["VcardAmountUsed"];
            this.VcardAmountPaid = (decimal)reader["VcardAmountPaid"];
            this.VcardWriteOff = (decimal)reader["VcardWriteOff"];
            this.VcardExpirationDate = (DateTime)reader["VcardExpirationDate"];
            this.VcardRemoteStatus = (RemoteVcardStatus)(short)reader["VcardRemoteStatus"];
            this.Message = ((string)reader["Message"]).Trim();
        }
    }
}
