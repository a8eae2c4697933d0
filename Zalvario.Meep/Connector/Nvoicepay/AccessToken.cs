/*
 * Stores the current access token for the payment service in a per-database table and reads it
 * back. Save replaces whatever is stored with one new row, and Get returns the row with the latest
 * expiration, so after a successful Save, Get returns the token just saved. Both methods open the
 * passed connection if it is not open, and leave it open for the caller.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Data;

namespace Zalvario.Meep.Connector.Nvoicepay
{
    // table MEEP_NvoicepayAccessToken
    // Created at installation time, one table per database
    internal class AccessToken
    {
        /// <summary>
        /// When the table has no row, this returns an empty string and sets expiration to
        /// DateTime.MinValue, so a caller that compares the expiration with the current time treats
        /// the missing token as expired. The stored token is trimmed before it is returned.
        /// </summary>
        public static string Get(SqlConnection conx, out DateTime expiration)
        {
            string sqlText = "Select top 1 Token, Expiration" +
                             "  from " + NvoicepayDeployment.NvoicepayAccessTokenTable +
                             "  Order by Expiration Desc";

            string result = "";
            expiration = DateTime.MinValue;
            using (SqlCommand cmd = conx.CreateCommand())
            {
                if (conx.State != ConnectionState.Open) conx.Open();
                cmd.CommandText = sqlText;
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    if(reader.Read())
                    {
                        expiration = (DateTime)reader["Expiration"];
                        result = ((string)reader["Token"]).Trim();
                    }
                    reader.Close();
                }
            }
            return result;
        }

        public static bool Save(SqlConnection conx, string token, DateTime expiration)
        {
            // The delete and the insert run as one batch. @@ROWCOUNT is read after the insert, so
            // it counts only inserted rows. The delete removes every row, whatever its expiration.
            string sqlText = "delete " + NvoicepayDeployment.NvoicepayAccessTokenTable + Environment.NewLine +
                             "insert into " + NvoicepayDeployment.NvoicepayAccessTokenTable +
                             " (Expiration, Token)" + Environment.NewLine +
                             "  values (@expiration, @token)" + Environment.NewLine +
                             " SELECT @@ROWCOUNT" + Environment.NewLine;
            using (SqlCommand cmd = conx.CreateCommand())
            {
                if (conx.State != ConnectionState.Open) conx.Open();
                cmd.CommandText = sqlText;
                cmd.Parameters.AddWithValue("@expiration", expiration);
                cmd.Parameters.AddWithValue("@token", token);
                int rowCount = (int)cmd.ExecuteScalar();
                // A count other than 1 means the insert did not write exactly one row, and the
                // method returns false.
                if (rowCount != 1)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
