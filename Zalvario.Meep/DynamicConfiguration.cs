/*
 * Reads a JSON configuration value by key from MEEP_DynamicConfiguration and deserializes it with
 * Newtonsoft.Json into the requested type. The query names the system database explicitly, so the
 * connection may sit on any database of the same server, such as a company database.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;

namespace Zalvario.Meep
{
    /// <summary>
    /// JSON objects stored by key in MEEP_DynamicConfiguration, in the system database.
    /// </summary>
    public static class DynamicConfiguration
    {
        internal static readonly string Table = "MEEP_DynamicConfiguration";

        public static T GetObject<T>(SqlConnection conx, string key)
        {
            if (conx.State != ConnectionState.Open) conx.Open();
            using (SqlCommand cmd = conx.CreateCommand())
            {
                cmd.CommandText = "select ConfigValue from " + Connector.Connector.SystemDatabase + ".dbo." + Table + " where ConfigKey = @key";
                cmd.Parameters.AddWithValue("@key", key);
                // A missing key and a NULL value both become null here, and both throw.
                var json = cmd.ExecuteScalar() as string;
                if (json == null)
                    throw new Exception("Dynamic configuration " + key + " is missing");
                return JsonConvert.DeserializeObject<T>(json);
            }
        }
    }
}
