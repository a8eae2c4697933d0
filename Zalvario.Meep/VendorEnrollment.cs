/*
 * Marks a company's vendor enrollments as enrolled. GetCompanyDetails runs first to read the
 * configuration id. It also leaves the connection on the company database, so the update runs
 * there. Errors come back as false with the exception message instead of being thrown.
 */
using System;
using System.Data.SqlClient;

namespace Zalvario.Meep
{
    /// <summary>
    /// Vendor enrollments of a company (table MEEP_VendorEnrollment). Status 2 is pending, 1 is
    /// enrolled.
    /// </summary>
    public static class VendorEnrollment
    {
        /// <summary>
        /// Enrolls the pending vendors, or with changesOnly false every vendor of the company's
        /// configuration, dating each change today.
        /// </summary>
        public static bool ImportPendingEnrollments(string connectionString, string dbName, bool changesOnly, out string message)
        {
            // Any exception, including missing company settings, is caught and turned into false.
            try
            {
                using (SqlConnection conx = ConnectionFactory.GetConnection(connectionString))
                {
                    var company = new CompanyConfiguration();
                    company.GetCompanyDetails(conx, dbName);
                    using (SqlCommand cmd = conx.CreateCommand())
                    {
                        // Converting to style-101 text and back drops the time of day, so the
                        // status date is today at midnight.
                        cmd.CommandText = "update dbo.MEEP_VendorEnrollment" + Environment.NewLine +
                                          "   set MEEP_EnrollmentStatus = 1, MEEP_StatusDate = convert(datetime, convert(varchar, getdate(), 101), 101)" + Environment.NewLine +
                                          " where MEEP_ConfigurationId = @ConfigId and (MEEP_EnrollmentStatus = 2 or @ChangesOnly = 0)";
                        cmd.Parameters.AddWithValue("@ConfigId", company.ConfigId);
                        cmd.Parameters.AddWithValue("@ChangesOnly", changesOnly ? 1 : 0);
                        int count = cmd.ExecuteNonQuery();
                        message = "";
                        // count is the number of affected rows that ExecuteNonQuery reports for
                        // the update.
                        EventLogger.Write("GenerateMasterFile", $"{count} vendor enrollments of {dbName} imported");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }
    }
}
