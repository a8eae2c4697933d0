/*
 * Enrolls every active vendor that has no enrollment row yet, giving each status 2, today's date,
 * a zero card limit and not suspended. Repeated runs therefore add only newly eligible vendors.
 * GenerateMasterFile passes its arguments on to VendorEnrollment.ImportPendingEnrollments.
 */
using System;
using System.Data.SqlClient;

namespace Zalvario.Meep.Connector.Avid
{
	internal class VendorManagement : IVendorManagement
	{
		/// <summary>
		/// Import pending enrollments
		/// </summary>
		/// <param name="connectionString">The Great Plains database connection string.</param>
		/// <param name="company">The Zalvario company configuration record.</param>
		/// <param name="changesOnly">Not used by this connector.</param>
		/// <param name="message">Message to send back to the caller</param>
		/// <returns>TRUE is success, FALSE if failure.</returns>
		public bool ImportPendingEnrollments(string connectionString, CompanyConfiguration company, bool changesOnly, out string message)
		{
			try
			{
				// Converting getdate() through style 101 text drops the time, so a run at 3:45 pm
				// stores midnight of that day. A vendor already enrolled under any configuration
				// is skipped.
				string cmdText =
					"insert into dbo.MEEP_VendorEnrollment (MEEP_ConfigurationId, VENDORID, MEEP_EnrollmentStatus, MEEP_StatusDate, MEEP_VendorVcardLimit, MEEP_Suspended )" + Environment.NewLine +
					"select MEEP_ConfigurationId = @ConfigId" + Environment.NewLine +
					"     , VENDORID" + Environment.NewLine +
					"	 , MEEP_EnrollmentStatus = @NewStatus" + Environment.NewLine +
					"	 , MEEP_StatusDate = convert (datetime, convert (varchar, getdate(), 101), 101)" + Environment.NewLine +
					"	 , MEEP_VendorVcardLimit = 0" + Environment.NewLine +
					"	 , MEEP_Suspended = 0" + Environment.NewLine +
					"from dbo.PM00200 vnd" + Environment.NewLine +
					"where vnd.VENDORID not in (select VENDORID from dbo.MEEP_VendorEnrollment)" + Environment.NewLine +
					"  and vnd.VENDSTTS = 1" + Environment.NewLine;

				using (var conx = ConnectionFactory.GetConnection(connectionString))
				{
					using (var command = conx.CreateCommand())
					{
						conx.Open();
						// Switches to the company database before the insert, since vendors and
						// enrollments are read from there.
						conx.ChangeDatabase(company.DatabaseName);
						command.CommandText = cmdText;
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
				// Any failure is returned as the message with false instead of being thrown.
				message = ex.Message;
				return false;
			}
		}

		// not used by AvidXchange
		public bool GenerateMasterFile(string connectionString, string dbName, bool changesOnly, out string errorMessage)
		{
			// Delegates with dbName and changesOnly unchanged, and returns that method's result
			// and error message.
			return VendorEnrollment.ImportPendingEnrollments(connectionString, dbName, changesOnly, out errorMessage);
		}
	}
}
