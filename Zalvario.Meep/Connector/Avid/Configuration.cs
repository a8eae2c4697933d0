/*
 * Holds the login, developer token and base URL for one company database, stored in one table row
 * keyed by database name and server name. The password and token are encrypted by a Cryptographer
 * whose cipher code is stored in the same row. GetAndValidateConfiguration loads that row and
 * obtains an access token, caching it in static fields shared by every instance. Reconfigure
 * merges new values into the stored row and writes it back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Zalvario.Meep.Connector.Avid.Http;
using Newtonsoft.Json;

namespace Zalvario.Meep.Connector.Avid
{
    class Configuration
    {
        public CompanyConfiguration Company { get; set; }
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";
        public string DeveloperToken { get; set; } = "";
        public string BaseUrl { get; set; } = "";
        public static string AccessToken { get; private set; }
        /// <summary>
        /// The default cipher, used when Load finds no row. Save writes this cipher's code with the
        /// encrypted values.
        /// </summary>
        private Cryptographer Cryptographer { get; set; } = new Cryptographer(Cryptographer.Code.msp);
        /// <summary>
        /// Together with AccessToken and _accessTokenDatabase, this forms a single process-wide
        /// cache, so only one database's token is held at a time.
        /// </summary>
        private static DateTime _accessTokenExpiration;
        private static string _accessTokenDatabase;

        public static async Task<Configuration> GetAndValidateConfiguration(string connectionString, string dbName)
        {
            Configuration config = new Configuration();
            config.Company = new CompanyConfiguration { DatabaseName = dbName };
            try
            {

                using (var sqlConnection = ConnectionFactory.GetConnection(connectionString))
                {
                    config.Company.GetCompanyDetails(sqlConnection, dbName);
                    config.Load(sqlConnection);
                    // A new token is fetched when none is cached, when the cached one has expired,
                    // or when the database differs from the last one. Alternating between two
                    // databases therefore fetches on every call.
                    if (AccessToken == null || _accessTokenExpiration <= DateTime.Now || _accessTokenDatabase != dbName)
                    {
                        var accessToken = await HttpConnector.GetNewAccessToken(config).ConfigureAwait(false);

                        _accessTokenExpiration = accessToken.Expiration;
                        AccessToken = accessToken.Token;
                        _accessTokenDatabase = dbName;
                    }
                }

                // Checked again after a possible refresh, because the service may return a blank
                // or already-expired token.
                if (string.IsNullOrWhiteSpace(AccessToken) || _accessTokenExpiration <= DateTime.Now)
                    throw new Exception("Unable to get a valid access token. Ensure that the AvidXchange portal is available and that AvidXchange Configuration is correct.");

                return config;
            }
            catch (Exception)
            {
                // Every failure, including a SQL error or the check above, is reported to the
                // caller with this single message.
                throw new Exception("Unable to get a valid access token. Ensure that the AvidXchange portal is available and that AvidXchange Configuration is correct.");
            }

        }

        /// <summary>
        /// Only keys present in newConfig are changed, and the other values keep what Load read. If
        /// no row exists, the omitted values stay at their empty defaults.
        /// </summary>
        public static void Reconfigure(SqlConnection conx, Dictionary<string, string> newConfig)
        {
            var config = new Configuration();
            config.Load(conx);
            if (newConfig.TryGetValue("UserName", out string username)) config.UserName = username;
            if (newConfig.TryGetValue("Password", out string password)) config.Password = password;
            if (newConfig.TryGetValue("DeveloperToken", out string developerToken)) config.DeveloperToken = developerToken;
            if (newConfig.TryGetValue("BaseUrl", out string baseUrl)) config.BaseUrl = baseUrl;
            config.Save(conx);
        }

        public void Load(SqlConnection conx)
        {
            var dbName = conx.Database;
            var sqlText =
@"Select UserName, Cypher, PassCode, DeveloperToken, BaseUrl" + Environment.NewLine +
@"  from " + AvidDeployment.AvidConfigurationTablePath + @"   where DatabaseName = @dbName and ServerName = @@SERVERNAME ";

            using (var command = conx.CreateCommand())
            {
                if (conx.State != ConnectionState.Open) conx.Open();
                command.CommandText = sqlText;
                command.Parameters.AddWithValue("@dbName", dbName);

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // The stored cipher code must be read first, because the next two
                        // decryptions depend on it.
                        Cryptographer = new Cryptographer((Cryptographer.Code)(int)reader["Cypher"]);
                        UserName = ((string)reader["UserName"]).Trim();
                        Password = Cryptographer.Decrypt((string)reader["PassCode"]);
                        DeveloperToken = Cryptographer.Decrypt((string)reader["DeveloperToken"]);
                        BaseUrl = (string)reader["BaseUrl"];
                    }
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Deletes any existing row for this database and server, then inserts the current values,
        /// all in one batch. It returns true only when the insert reports exactly one row.
        /// </summary>
        public bool Save(SqlConnection conx)
        {
            var sqlText = $@"delete {AvidDeployment.AvidConfigurationTablePath}
   where DatabaseName = @dbName and ServerName = @@SERVERNAME 
insert into {AvidDeployment.AvidConfigurationTablePath}
 (DatabaseName, ServerName, UserName, Cypher, PassCode, DeveloperToken, BaseUrl)
  values (@dbName, @@SERVERNAME, @UserName, @Cypher, @PassCode, @DeveloperToken, @BaseUrl)
 SELECT @@ROWCOUNT
";

            using (var command = conx.CreateCommand())
            {
                if (conx.State != ConnectionState.Open) conx.Open();
                command.CommandText = sqlText;
                command.Parameters.AddWithValue("@dbName", conx.Database);
                command.Parameters.AddWithValue("@UserName", UserName);
                command.Parameters.AddWithValue("@Cypher", (int)Cryptographer.Cypher);
                command.Parameters.AddWithValue("@PassCode", Cryptographer.Encrypt(Password));
                command.Parameters.AddWithValue("@DeveloperToken", Cryptographer.Encrypt(DeveloperToken));
                command.Parameters.AddWithValue("@BaseUrl", BaseUrl);


                // The delete and insert return no result sets, so the scalar is the SELECT
                // @@ROWCOUNT value, which counts the rows of the insert.
                var nRows = (int)command.ExecuteScalar();
                if (nRows != 1)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
