/*
 * Reads from the shared configuration table in the system database every remote id stored for one
 * company database on the current server; each configured remote id gives one row, and the default
 * configuration, saved with an empty remote id, appears as an empty string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Zalvario.Meep.Connector.Nvoicepay
{
    public class RemoteIdManager : IRemoteIdManager
    {
        /// <summary>
        /// Lists every remote id configured for this database on the current server; on any error
        /// it logs and returns an empty list, so callers cannot tell failure from no configuration.
        /// </summary>
        public List<string> GetRemoteIdList(string connectionString, string dbName)
        {
            // No remote id filter here, unlike Configuration.Load, so every configured remote id
            // is returned.
            string query = @"
Select RemoteId from " + NvoicepayDeployment.NvoicepayConfigurationTablePath + @"
where DatabaseName = @dbName and ServerName = @@SERVERNAME
";
            try
            {
                using (SqlConnection conx = ConnectionFactory.GetConnection(connectionString))
                {
                    var result = new List<string>();
                    using (SqlCommand cmd = conx.CreateCommand())
                    {
                        if (conx.State != ConnectionState.Open) conx.Open();
                        cmd.CommandText = query;
                        cmd.Parameters.AddWithValue("@dbName", dbName);
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Trimmed the same way as Configuration.GetRemoteId trims a
                                // checkbook's remote id, so the two values can be compared
                                // directly.
                                string remoteId = ((string)reader["RemoteId"]).Trim();
                                result.Add(remoteId);
                            }
                        }
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors while connecting, opening the connection, querying or reading rows all
                // end here.
                EventLogger.Write("GetRemoteIdList", Utils.GetInnerMessage(ex));
                return new List<string>();
            }
        }
    }
}
