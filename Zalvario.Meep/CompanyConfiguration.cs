/*
 * Loads one company's Meep settings. GetCompanyDetails opens the connection if needed, moves it to
 * the company database and records that name. It then copies the first row of MEEP_Company_SETP
 * into the instance properties. The connection is left open on that database, so later commands on
 * the same connection run against the company. The static GpUser is shared by every instance and
 * is also the default CreatedUser of DiagnosticLog.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Zalvario.Meep
{
    /// <summary>
    /// The Meep settings of one GP company (table MEEP_Company_SETP in the company database).
    /// </summary>
    public class CompanyConfiguration
    {
        public static string GpUser { get; set; } = "sa";

        public string DatabaseName { get; set; }
        public int ConfigId { get; set; }
        public string OutPathPaymentFile { get; set; } = "";
        public string InPathProcessedFiles { get; set; } = "";
        public string FunctionalCurrencyCode { get; set; } = "";

        /// <summary>
        /// Leaves the connection open on dbName, so the caller can read its configuration there.
        /// </summary>
        public void GetCompanyDetails(SqlConnection conx, string dbName)
        {
            // ChangeDatabase needs an open connection, so the open has to come first.
            if (conx.State != ConnectionState.Open) conx.Open();
            // The comparison ignores case, so a connection already on "COMP1" is not switched
            // again when dbName is "comp1".
            if (!string.Equals(conx.Database, dbName, StringComparison.OrdinalIgnoreCase)) conx.ChangeDatabase(dbName);
            DatabaseName = dbName;

            string sqlText = "select top 1 MEEP_ConfigurationId, MEEP_OutPathPaymentFile, MEEP_InPathProcessedFiles, MEEP_FunctionalCurrency" + Environment.NewLine +
                             "  from dbo.MEEP_Company_SETP";
            using (SqlCommand cmd = conx.CreateCommand())
            {
                cmd.CommandText = sqlText;
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    // With no row the company has no settings and the method throws. With several
                    // rows, top 1 takes whichever row the server returns first, since the query
                    // has no order by.
                    if (!reader.Read())
                        throw new Exception("The Meep settings of company " + dbName + " are missing");
                    ConfigId = (int)reader["MEEP_ConfigurationId"];
                    // Trim strips leading and trailing spaces. A NULL in any of these columns
                    // makes the string cast throw.
                    OutPathPaymentFile = ((string)reader["MEEP_OutPathPaymentFile"]).Trim();
                    InPathProcessedFiles = ((string)reader["MEEP_InPathProcessedFiles"]).Trim();
                    FunctionalCurrencyCode = ((string)reader["MEEP_FunctionalCurrency"]).Trim();
                }
            }
        }
    }
}
