/*
 * Records an incident and writes it out. The constructors fill the text, from a plain message or
 * from an exception's innermost message and throwing method. Log then sends the entry to the
 * chosen destinations. The database entry uses a new connection on
 * ConnectionFactory.LastConnectionString, so it lands in whatever database the latest handed-out
 * connection string names. The database entry is skipped when no connection has been handed out
 * yet. A failed database write is reported through EventLogger rather than thrown.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Xml.Linq;

namespace Zalvario.Meep
{
    /// <summary>
    /// An incident written to the event log, to the MEEP_DiagnosticLog table of the database
    /// last connected to, or to both.
    /// </summary>
    public class DiagnosticLog
    {
        public enum Destinations { EventLog, Database, All }

        /// <summary>
        /// The default is taken from GpUser when the instance is built, so later changes to GpUser
        /// do not affect existing instances.
        /// </summary>
        public string CreatedUser { get; set; } = CompanyConfiguration.GpUser;
        public string IncidentOrigin { get; set; } = "";
        public int IncidentCode { get; set; }
        public string IncidentText { get; set; } = "";
        public XElement XmlData { get; set; }

        public DiagnosticLog()
        {
        }

        public DiagnosticLog(string incidentText)
        {
            IncidentText = incidentText;
        }

        public DiagnosticLog(Exception exception)
        {
            // TargetSite is null for an exception that was never thrown, so the origin falls back
            // to "".
            IncidentOrigin = exception.TargetSite?.Name ?? "";
            IncidentText = Utils.GetInnerMessage(exception);
        }

        public void Log()
        {
            Log(EventLogEntryType.Error, Destinations.All, EventLogger.Verbosity.Detail);
        }

        public void Log(EventLogEntryType entryType, Destinations destinations, EventLogger.Verbosity verbosity)
        {
            // EventLog and All both write here. The title is the entry type plus the origin,
            // trimmed so an empty origin leaves just "Error".
            if (destinations != Destinations.Database)
                EventLogger.Write($"{entryType} {IncidentOrigin}".Trim(), IncidentText);
            // Only Database and All reach the insert.
            if (destinations == Destinations.EventLog || ConnectionFactory.LastConnectionString == null)
                return;

            var sqlText = "insert into dbo.MEEP_DiagnosticLog (MEEP_CreatedDate, MEEP_CreatedUser, MEEP_EntryType, MEEP_Verbosity, MEEP_IncidentOrigin, MEEP_IncidentCode, MEEP_IncidentText, MEEP_XmlData)" + Environment.NewLine +
                          "values (getdate(), @CreatedUser, @EntryType, @Verbosity, @IncidentOrigin, @IncidentCode, @IncidentText, @XmlData)";
            try
            {
                // Each entry opens and disposes its own connection, separate from any the caller
                // holds.
                using (var conx = new SqlConnection(ConnectionFactory.LastConnectionString))
                using (var cmd = conx.CreateCommand())
                {
                    conx.Open();
                    cmd.CommandText = sqlText;
                    cmd.Parameters.AddWithValue("@CreatedUser", CreatedUser ?? "");
                    cmd.Parameters.AddWithValue("@EntryType", entryType.ToString());
                    cmd.Parameters.AddWithValue("@Verbosity", verbosity.ToString());
                    cmd.Parameters.AddWithValue("@IncidentOrigin", IncidentOrigin ?? "");
                    cmd.Parameters.AddWithValue("@IncidentCode", IncidentCode);
                    cmd.Parameters.AddWithValue("@IncidentText", IncidentText ?? "");
                    cmd.Parameters.AddWithValue("@XmlData", XmlData?.ToString() ?? "");
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                EventLogger.Write("DiagnosticLog", IncidentText + " (not written to the database: " + ex.Message + ")");
            }
        }
    }
}
