/*
 * Reads a payment file's status, remote batch id and file name, and changes its status or status
 * message. Every update goes through Execute, which opens the connection when needed and binds the
 * same three parameters. The status is stored as the integer value of FileStatus. The
 * connection-string overload of UpdateStatus takes a connection from ConnectionFactory and
 * disposes it afterwards. Taking that connection also sets LastConnectionString for DiagnosticLog.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Zalvario.Meep
{
    /// <summary>
    /// One GP payment file (table MEEP_PaymentFile).
    /// </summary>
    public class PaymentFile
    {
        public FileStatus Status { get; set; }
        public string RemoteBatchIdString { get; set; }
        public string PaymentFileName { get; set; }

        public static PaymentFile GetById(SqlConnection conx, int id)
        {
            if (conx.State != ConnectionState.Open) conx.Open();
            using (SqlCommand cmd = conx.CreateCommand())
            {
                cmd.CommandText = "select MEEP_FileStatus, MEEP_RemoteBatchIdString, MEEP_PaymentFileName from dbo.MEEP_PaymentFile where MEEP_PmtFileRcdId = @id";
                cmd.Parameters.AddWithValue("@id", id);
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    // An unknown id throws. A NULL batch id or file name makes the string cast
                    // throw.
                    if (!reader.Read())
                        throw new Exception("Invalid payment file " + id);
                    return new PaymentFile
                    {
                        Status = (FileStatus)Convert.ToInt32(reader["MEEP_FileStatus"]),
                        RemoteBatchIdString = ((string)reader["MEEP_RemoteBatchIdString"]).Trim(),
                        PaymentFileName = ((string)reader["MEEP_PaymentFileName"]).Trim(),
                    };
                }
            }
        }

        public static void UpdateStatus(string connectionString, int id, FileStatus status, string message)
        {
            using (SqlConnection conx = ConnectionFactory.GetConnection(connectionString))
            {
                UpdateStatus(conx, id, status, message);
            }
        }

        public static void UpdateStatus(SqlConnection conx, int id, FileStatus status, string message)
        {
            Execute(conx, "update dbo.MEEP_PaymentFile set MEEP_FileStatus = @status, MEEP_StatusMessage = @message where MEEP_PmtFileRcdId = @id", id, status, message);
        }

        /// <summary>
        /// Changes the message only while the file is in the given status.
        /// </summary>
        public static void ConditionallyUpdateStatusMessage(SqlConnection conx, int id, FileStatus status, string message)
        {
            // If the file has moved to another status, the update matches no row and nothing
            // changes, without any error.
            Execute(conx, "update dbo.MEEP_PaymentFile set MEEP_StatusMessage = @message where MEEP_PmtFileRcdId = @id and MEEP_FileStatus = @status", id, status, message);
        }

        /// <summary>
        /// Both statements use all three parameters. A null message is stored as "".
        /// </summary>
        private static void Execute(SqlConnection conx, string sqlText, int id, FileStatus status, string message)
        {
            if (conx.State != ConnectionState.Open) conx.Open();
            using (SqlCommand cmd = conx.CreateCommand())
            {
                cmd.CommandText = sqlText;
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@status", (int)status);
                cmd.Parameters.AddWithValue("@message", message ?? "");
                cmd.ExecuteNonQuery();
            }
        }
    }
}
