/*
 * Manages vendor enrollment records. ImportPendingEnrollments adds an enrollment row for each
 * vendor not yet enrolled, and GenerateMasterFile forwards its arguments and result to
 * VendorEnrollment.ImportPendingEnrollments.
 */
using System;
using System.Data.SqlClient;

namespace Zalvario.Meep.Connector.Nvoicepay
{
  class VendorManagement : IVendorManagement
  {
    public bool ImportPendingEnrollments(string connectionString, CompanyConfiguration company, bool changesOnly, out string message)
    {
      try
      {
        // Vendors already present in MEEP_VendorEnrollment under any configuration ID are skipped,
        // so a second run inserts nothing new. The double convert with style 101 turns the current
        // date-time into mm/dd/yyyy text and back, which leaves midnight: 15:42 becomes 00:00.
        var commandText = "insert into dbo.MEEP_VendorEnrollment (MEEP_ConfigurationId, VENDORID, MEEP_EnrollmentStatus, MEEP_StatusDate, MEEP_VendorVcardLimit, MEEP_Suspended )" + Environment.NewLine +
                           "select MEEP_ConfigurationId = @ConfigId" + Environment.NewLine +
                           "     , VENDORID" + Environment.NewLine +
                           "	 , MEEP_EnrollmentStatus = @NewStatus" + Environment.NewLine +
                           "	 , MEEP_StatusDate = convert (datetime, convert (varchar, getdate(), 101), 101)" + Environment.NewLine +
                           "	 , MEEP_VendorVcardLimit = 0" + Environment.NewLine +
                           "	 , MEEP_Suspended = 0" + Environment.NewLine +
                           "from dbo.PM00200 vnd" + Environment.NewLine +
                           "where vnd.VENDORID not in (select VENDORID from dbo.MEEP_VendorEnrollment)" + Environment.NewLine;

        using (var connection = ConnectionFactory.GetConnection(connectionString))
        {
          using (var command = connection.CreateCommand())
          {
            // ChangeDatabase needs an open connection, and switching first makes the dbo tables
            // resolve in the company database.
            connection.Open();
            connection.ChangeDatabase(company.DatabaseName);
            command.CommandText = commandText;
            command.Parameters.AddWithValue("@ConfigId", company.ConfigId);
            command.Parameters.AddWithValue("@NewStatus", 2);

            command.ExecuteNonQuery();
          }
        }

        message = "";
        return true;
      }
      catch (Exception ex)
      {
        // Any failure, including a SQL error during the insert, is reported through the message
        // and a false result rather than thrown.
        message = ex.Message;
        return false;
      }
    }

    public bool GenerateMasterFile(string connectionString, string dbName, bool changesOnly, out string errorMessage)
    {
      return VendorEnrollment.ImportPendingEnrollments(connectionString, dbName, changesOnly, out errorMessage);
    }
  }
}
