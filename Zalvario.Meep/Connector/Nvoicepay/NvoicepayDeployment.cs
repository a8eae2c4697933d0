/*
 * Installs the database objects and starting settings the connector needs, through
 * CreateResources. It uses one connection in two databases. In the system database it creates the
 * shared configuration table, a trigger and the dynamic configuration table, and loads the global
 * configuration. Back in the company database from the connection string, it creates vendor
 * triggers, procedures and the access token table, drops a leftover configuration table, and
 * applies configuration text files found in the Data folder beside the assembly. Each file is
 * deleted once it is applied.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Zalvario.Meep.Connector.Nvoicepay.Http;

namespace Zalvario.Meep.Connector.Nvoicepay
{
    public class NvoicepayDeployment : Deployment, IDeployment
    {
        public static readonly string NvoicepayConfigurationTable = "MEEP_NvoicepayConfiguration";
        public static readonly string NvoicepayAccessTokenTable = "MEEP_NvoicepayAccessToken";
        public static readonly string ConfigFileName = "MeepConfig_Nvoicepay";
        public static readonly string GetFundingType = "MEEP_GetFundingType";

        /// <summary>
        /// This three-part name lets Configuration reach the table in the system database from a
        /// connection to a company database.
        /// </summary>
        public static string NvoicepayConfigurationTablePath { get => Connector.SystemDatabase + ".dbo." + NvoicepayConfigurationTable; }

        /// <summary>
        /// The first exception stops the remaining steps and is returned as the message, with
        /// false. Steps already completed are not undone. The system-level table must exist before
        /// the two configuration loaders write to it through Configuration.
        /// </summary>
        public bool CreateResources(string connectionString, out string message)
        {
            var csb = new SqlConnectionStringBuilder(connectionString);
            string initialCatalog = csb.InitialCatalog;
            try
            {
                using (SqlConnection conx = ConnectionFactory.GetConnection(connectionString))
                {
                    conx.Open();
                    // Saved before switching databases so the connection can return to the company
                    // database, and so the name can be passed to LoadGlobalConfiguration.
                    string currentDb = conx.Database;

                    // These should not fail if trying to create again.  Thus, the "if not exists" clause
                    conx.ChangeDatabase(Connector.SystemDatabase);

                    CreateTableNvoicepayConfiguration(conx);
                    CreateTriggerCompanyDeleteNvoicepayConfig(conx);
                    CreateTableDynamicConfiguration(conx);
                    LoadGlobalConfiguration(conx, currentDb);

                    conx.ChangeDatabase(currentDb);
                    CreateDefaultTriggerVendorInsert(conx);
                    CreateDefaultTriggerVendorAddressInsert(conx);
                    CreateDefaultTriggerVendorDelete(conx);
                    CreateGenerateUnappliedRecords(conx);
                    CreateTableNvoicepayAccessToken(conx);
                    CreateProcedureCreateBulkPayment(conx);
                    // This runs in the company database, so it drops only a table of that name
                    // there. The copy created in the system database is not affected.
                    CleanupOldConfiguration(conx);

                    LoadDefaultConfiguration(conx, initialCatalog);
                    LoadSpecificConfigurations(conx, initialCatalog);
                }
                message = "";
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Creates the table with RemoteId in the primary key, then upgrades an existing table that
        /// lacks RemoteId. DatabaseName is stored as char(5).
        /// </summary>
        private static void CreateTableNvoicepayConfiguration(SqlConnection conx)
        {
            string sqlText
                = "Create Table " + NvoicepayConfigurationTable + Environment.NewLine +
                  "( ServerName varchar (100) " + Environment.NewLine +
                  ", DatabaseName char (5) " + Environment.NewLine +
                  ", RemoteId varchar (100)" + Environment.NewLine +
                  ", Cypher int" + Environment.NewLine +
                  ", OrganizationId varchar(100)" + Environment.NewLine +
                  ", ClientId varchar(100)" + Environment.NewLine +
                  ", ClientSecret varchar(100)" + Environment.NewLine +
                  ", CompanyId varchar(100)" + Environment.NewLine +
                  ", BaseUrl varchar(200)" + Environment.NewLine +
                  ", AuthenticationUrl varchar(200)" + Environment.NewLine +
                  ", Primary Key Clustered (ServerName, DatabaseName, RemoteId)" + Environment.NewLine +
                  ")" + Environment.NewLine;

            CreateTable(conx, NvoicepayConfigurationTable, sqlText);

            // This runs on every install but acts only when the RemoteId column is missing. It
            // adds the column with default '', so existing rows get the empty remote id. It then
            // drops the current primary key, using the name found in sys.key_constraints, and
            // recreates the key over (ServerName, DatabaseName, RemoteId).
            string addColumn =
@"
if not exists(select * from INFORMATION_SCHEMA.COLUMNS
              where TABLE_NAME = '" + NvoicepayConfigurationTable + @"' 
                and COLUMN_NAME= 'RemoteId')
Begin
	Alter table " + NvoicepayConfigurationTable + @" Add RemoteId varchar (100) default '' NOT NUll

	declare @SqlTxt nvarchar(max)

	SELECT @SqlTxt = 'ALTER TABLE " + NvoicepayConfigurationTable + @" DROP CONSTRAINT ' + name + ';'
		FROM sys.key_constraints
		WHERE [type] = 'PK'
		AND [parent_object_id] = OBJECT_ID('" + NvoicepayConfigurationTable + @"');

	Exec (@SqlTxt)

	alter table " + NvoicepayConfigurationTable + @" add constraint PK_" + NvoicepayConfigurationTable + @" PRIMARY KEY CLUSTERED (ServerName, DatabaseName, RemoteId)
		  WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]

End";

            using (SqlCommand cmd = conx.CreateCommand())
            {
                if (conx.State != ConnectionState.Open) conx.Open();
                cmd.CommandText = addColumn;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// When companies are deleted from SY01500, their configuration rows for this server are
        /// removed by matching each deleted INTERID against DatabaseName.
        /// </summary>
        private static void CreateTriggerCompanyDeleteNvoicepayConfig(SqlConnection conx)
        {
            string sqlText
                = "Create Trigger MEEP_CompanyDeleteNvoicepayConfig" + Environment.NewLine +
                  "on dbo.SY01500 after Delete" + Environment.NewLine +
                  "as" + Environment.NewLine +
                  " delete from dbo." + NvoicepayConfigurationTable + Environment.NewLine +
                  " where ServerName = @@SERVERNAME" + Environment.NewLine +
                  "  and DatabaseName in (select INTERID from deleted)" + Environment.NewLine;
           CreateTrigger(conx, "MEEP_CompanyDeleteNvoicepayConfig", sqlText);
        }

        /// <summary>
        /// This table is created in the company database, so each company has its own token table.
        /// With Expiration as the primary key, two rows cannot share an expiration;
        /// AccessToken.Save deletes every row before it inserts.
        /// </summary>
        private static void CreateTableNvoicepayAccessToken(SqlConnection conx)
        {
            string sqlText
                = "Create Table " + NvoicepayAccessTokenTable + Environment.NewLine +
                  "( Expiration DateTime Primary Key Clustered" + Environment.NewLine +
                  ", Token varchar(2048)" + Environment.NewLine +
                  ")" + Environment.NewLine +
                  " GRANT SELECT, UPDATE, INSERT, DELETE ON " + NvoicepayAccessTokenTable + " TO DYNGRP" + Environment.NewLine;

            CreateTable(conx, NvoicepayAccessTokenTable, sqlText);
        }

        /// <summary>
        /// Reads Data/MeepConfig_Nvoicepay_&lt;database&gt;.txt, for example
        /// MeepConfig_Nvoicepay_TWO.txt for database TWO. It applies the file as the configuration
        /// with remote id "", then deletes it so a later install does not apply it again.
        /// </summary>
        private static void LoadDefaultConfiguration(SqlConnection conx, string database)
        {
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string defaultConfigurationFile = Path.Combine(assemblyFolder, "Data", ConfigFileName + "_" + database + ".txt");
            if (File.Exists(defaultConfigurationFile))
            {
                Dictionary<string, string> newConfig = ReadConfigFile(defaultConfigurationFile);
                Configuration.Reconfigure(conx, "", newConfig);
                File.Delete(defaultConfigurationFile);
            }
        }

        /// <summary>
        /// Handles files that carry a remote id in parentheses: MeepConfig_Nvoicepay_TWO(East).txt
        /// is applied for remote id "East". Files the regex does not match are left in place. The
        /// method returns quietly if the Data folder does not exist.
        /// </summary>
        private static void LoadSpecificConfigurations(SqlConnection conx, string database)
        {
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string dataFolder = Path.Combine(assemblyFolder, "Data");
            string filesPattern = ConfigFileName + "_" + database + "(*).txt";
            if (!Directory.Exists(dataFolder))
                return;
            string[] configurationFiles = Directory.GetFiles(dataFolder, filesPattern);
            foreach(var configurationFile in configurationFiles)
            {
                string file = Path.GetFileName(configurationFile);
                Match m = Regex.Match(file, @"\((.*)\).txt$");
                if (m.Success)
                {
                    Dictionary<string, string> newConfig = ReadConfigFile(configurationFile);
                    Configuration.Reconfigure(conx, m.Groups[1].Value, newConfig);
                    File.Delete(configurationFile);
                }
            }
        }

        private void CleanupOldConfiguration(SqlConnection conx)
        {
            string sqlText
                = "if Exists (select * from sys.tables where name = '" + NvoicepayConfigurationTable + "') " + Environment.NewLine +
                  "   drop table dbo." + NvoicepayConfigurationTable + " " + Environment.NewLine;

            using (SqlCommand cmd = conx.CreateCommand())
            {
                if (conx.State != ConnectionState.Open) conx.Open();
                cmd.CommandText = sqlText;
                cmd.ExecuteNonQuery();
            }
        }
        
    }
}
