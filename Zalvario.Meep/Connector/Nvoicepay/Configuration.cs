/*
 * Holds the service connection settings for one company database and remote id, keeps them
 * encrypted in a table in the system database, and obtains access tokens.
 * GetAndValidateConfiguration loads company details and settings, then reuses or renews a token
 * held in static fields. Every instance in the process therefore shares one token, along with the
 * database and remote id it was issued for. Reconfigure loads a row, overlays new values and saves
 * it back. GetRemoteId finds the remote id used by a payment file's checkbook.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Zalvario.Meep.Connector.Nvoicepay.Http;

namespace Zalvario.Meep.Connector.Nvoicepay
{
    internal class Configuration
    {
        /// <summary>
        /// These three static fields and AccessToken form a one-entry cache. A request for another
        /// database or remote id replaces the entry instead of adding a second one.
        /// </summary>
        private static DateTime _accessTokenExpiration;
        private static string _accessTokenDatabase;
        private static string _accessTokenRemoteId;

        /// <summary>
        /// Save uses this default cypher when Load has not read a row. Load replaces it with the
        /// cypher stored in the row, so the values are decrypted and re-encrypted with the code
        /// they were written with.
        /// </summary>
        private Cryptographer _cryptographer = new Cryptographer(Cryptographer.Code.DatabaseSpecific);
        public string AuthenticationUrl { get; set; } = "";
        public string BaseUrl { get; set; } = "";
        public CompanyConfiguration Company { get; set; }
        public string ClientId { get; set; } = "";
        public string ClientSecret { get; set; } = "";
        public string CompanyId { get; set; } = "";
        public string OrganizationId { get; set; } = "";

        public string RemoteId { get; private set; }
        public static string AccessToken { get; private set; }

        /// <summary>
        /// A null remoteId is kept as it is and writes an event log entry. The report and
        /// deployment code pass an empty string for the default configuration instead.
        /// </summary>
        public Configuration(string remoteId = null)
        {
            if(remoteId == null)
            {
                EventLogger.Write("Configuration", "");
            }

            RemoteId = remoteId;
        }

        /// <summary>
        /// Returns false with a message when the settings row is missing, when no usable token
        /// results, or on any exception, including connection and decryption errors. Example: an
        /// unexpired cached token for database TWO and remote id "" is reused for that same pair,
        /// while a call for remote id "East" fetches a new token and replaces the cached one.
        /// </summary>
        public bool GetAndValidateConfiguration(string connectionString, string dbName, out string message)
        {
            Company = new CompanyConfiguration() { DatabaseName = dbName };
            try
            {
                using (SqlConnection conx = ConnectionFactory.GetConnection(connectionString))
                {
                    Company.GetCompanyDetails(conx, dbName);

                    if (!Load(conx))
                    {
                        message = "Configuration for this checkbook is missing.";
                        return false;
                    }

                    // The token is either not available yet or is expired.
                    // Either way, ask for a new one and save it.
                    if (AccessToken == null || _accessTokenExpiration <= DateTime.Now || _accessTokenDatabase != dbName || _accessTokenRemoteId != RemoteId)
                    {
                        // GetNewAccessToken receives this instance, so the settings that Load just
                        // read must already be in place.
                        AccessToken = HttpConnector.GetNewAccessToken(this, out _accessTokenExpiration);
                        _accessTokenDatabase = dbName;
                        _accessTokenRemoteId = RemoteId;
                    }
                }

                // This check covers both a newly fetched token and a cached one. An empty token,
                // or one whose expiration has passed, fails here even though no exception was
                // thrown.
                if (string.IsNullOrWhiteSpace(AccessToken) || _accessTokenExpiration <= DateTime.Now)
                {
                    message = "Unable to get a valid access token. Ensure that the Corpay portal is available and that Corpay Configuration is correct.";
                    return false;
                }
            }
            catch(Exception ex)
            {
                message = "Unable to get a valid access token. Ensure that the Corpay portal is available and that Corpay Configuration is correct. " + Utils.GetInnerMessage(ex);
                return false;
            }
            message = "";
            return true;
        }

        /// <summary>
        /// Keys missing from newConfig keep their stored values. If no row exists yet, the false
        /// result of Load is ignored, and the missing keys are saved as empty strings. The key
        /// ApiBaseUrl maps to BaseUrl and AuthenticationBaseUrl maps to AuthenticationUrl.
        /// </summary>
        public static void Reconfigure(SqlConnection conx, string remoteId, Dictionary<string, string> newConfig)
        {
            var config = new Configuration(remoteId);

            config.Load(conx);

            if (newConfig.TryGetValue("OrganizationId", out string organizationId)) config.OrganizationId = organizationId;
            if (newConfig.TryGetValue("ClientId", out string clientId)) config.ClientId = clientId;
            if (newConfig.TryGetValue("ClientSecret", out string secret)) config.ClientSecret = secret;
            if (newConfig.TryGetValue("CompanyId", out string compId)) config.CompanyId = compId;
            if (newConfig.TryGetValue("ApiBaseUrl", out string baseUrl)) config.BaseUrl = baseUrl;
            if (newConfig.TryGetValue("AuthenticationBaseUrl", out string authUrl)) config.AuthenticationUrl = authUrl;

            config.Save(conx);
        }

        /// <summary>
        /// The row is chosen by the connection's current database, the server the query runs on,
        /// and RemoteId. When no row matches, the method returns false and leaves the properties
        /// unchanged. The two URLs are stored as plain text; the other four values are decrypted.
        /// </summary>
        public bool Load(SqlConnection conx)
        {
            string dbName = conx.Database;
            string sqlText = "Select Cypher, OrganizationId, ClientId, ClientSecret, CompanyId, BaseUrl, AuthenticationUrl" +
                             Environment.NewLine +
                             "  from " + NvoicepayDeployment.NvoicepayConfigurationTablePath +
                             "   where DatabaseName = @dbName and ServerName = @@SERVERNAME and RemoteId = @remoteId";
            using (SqlCommand cmd = conx.CreateCommand())
            {
                if (conx.State != System.Data.ConnectionState.Open) conx.Open();
                cmd.CommandText = sqlText;
                cmd.Parameters.AddWithValue("@dbName", dbName);
                cmd.Parameters.AddWithValue("@remoteId", RemoteId);
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read()) return false;

                    _cryptographer = new Cryptographer((Cryptographer.Code)(int)reader["Cypher"]);
                    OrganizationId = _cryptographer.Decrypt((string)reader["OrganizationId"]);
                    ClientId = _cryptographer.Decrypt((string)reader["ClientId"]);
                    ClientSecret = _cryptographer.Decrypt((string)reader["ClientSecret"]);
                    CompanyId = _cryptographer.Decrypt((string)reader["CompanyId"]);
                    BaseUrl = (string)reader["BaseUrl"];
                    AuthenticationUrl = (string)reader["AuthenticationUrl"];
                    reader.Close();
                    return true;
                }
            }
        }

        /// <summary>
        /// Replaces this key's row by deleting and then inserting, and returns true only when the
        /// insert wrote one row. The saved Cypher is the one belonging to _cryptographer, so a
        /// later Load decrypts with the same code.
        /// </summary>
        public bool Save(SqlConnection conx)
        {
            string sqlText = "delete " + NvoicepayDeployment.NvoicepayConfigurationTablePath + Environment.NewLine +
                             "   where DatabaseName = @dbName and ServerName = @@SERVERNAME and RemoteId = @remoteId " + 
                             Environment.NewLine +
                             "insert into " + NvoicepayDeployment.NvoicepayConfigurationTablePath + Environment.NewLine +
                             " (DatabaseName, ServerName, RemoteId, Cypher, OrganizationId, ClientId, ClientSecret, CompanyId, BaseUrl, AuthenticationUrl)" + 
                             Environment.NewLine +
                             "  values (@dbName, @@SERVERNAME, @remoteId, @Cypher, @OrganizationId, @ClientId, @ClientSecret, @CompanyId, @BaseUrl, @AuthenticationUrl)" + Environment.NewLine +
                             " SELECT @@ROWCOUNT" + Environment.NewLine;
            using (SqlCommand cmd = conx.CreateCommand())
            {
                if (conx.State != System.Data.ConnectionState.Open) conx.Open();
                cmd.CommandText = sqlText;
                cmd.Parameters.AddWithValue("@dbName", conx.Database);
                cmd.Parameters.AddWithValue("@Cypher", (int)_cryptographer.Cypher);
                cmd.Parameters.AddWithValue("@remoteId", RemoteId);
                cmd.Parameters.AddWithValue("@OrganizationId", _cryptographer.Encrypt(OrganizationId));
                cmd.Parameters.AddWithValue("@ClientId", _cryptographer.Encrypt(ClientId));
                cmd.Parameters.AddWithValue("@ClientSecret", _cryptographer.Encrypt(ClientSecret));
                cmd.Parameters.AddWithValue("@CompanyId", _cryptographer.Encrypt(CompanyId));
                cmd.Parameters.AddWithValue("@BaseUrl", BaseUrl);
                cmd.Parameters.AddWithValue("@AuthenticationUrl", AuthenticationUrl);

                int rowCount = (int)cmd.ExecuteScalar();
                if (rowCount != 1)
                {
                    return false;
                }
            }
            return true;
        }



        /// <summary>
        /// Follows the payment file's checkbook to its checkbook setup row and returns that row's
        /// remote id, trimmed.
        /// </summary>
        public static string GetRemoteId(SqlConnection conx, int fileId)
        {
            string sqlText = $@"
Select MEEP_RemoteId 
From MEEP_PaymentFile pf
join MEEP_ConfigCheckbook_SETP cb on cb.CHEKBKID = pf.CHEKBKID
where pf.MEEP_PmtFileRcdId = {fileId}
";
            using (SqlCommand cmd = conx.CreateCommand())
            {
                if (conx.State != System.Data.ConnectionState.Open) conx.Open();
                cmd.CommandText = sqlText;
                var remoteId = (string)cmd.ExecuteScalar();
                return remoteId.Trim();
            }
        }

    }
}
