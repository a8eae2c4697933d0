using System;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;

namespace Zalvario.Meep.Connector.Avid {
  public class AvidDeployment: Deployment, IDeployment {
    /// <summary>
    ///   Full name of the Avid configuration table in the system database, for the current GP database.
    /// </summary>
    public static string AvidConfigurationTablePath {
      // Built on each read from Connector.SystemDatabase, so it follows any change to that value.
      get { return Connector.SystemDatabase + ".dbo." + AvidConfigurationTable; }
    }


    /// <summary>
    ///   Name of the configuration table
    /// </summary>
    public static readonly string AvidConfigurationTable = "MEEP_AvidConfiguration";


    /// <summary>
    ///   Name of the table used to store the OAuth2 access token
    /// </summary>
    public static readonly string AvidAccessTokenTable = "MEEP_AvidAccessToken";


    // Name of the configuration file
    public static readonly string ConfigFileName = "MeepConfig_Avid";


    /// <summary>
    ///   Create any SQL Server objects - tables, triggers, and stored procedures - that this connector requires.
    /// </summary>
    /// <param name="connectionString"></param>
    /// <param name="message"></param>
    /// <returns></returns>
    public bool CreateResources(string connectionString, out string message) {
      var builder = new SqlConnectionStringBuilder(connectionString);
      // The initial catalog of the incoming connection string is the database whose config file
      // LoadConfiguration looks for.
      var initialCatalog = builder.InitialCatalog;
      try {
        // Open the system database, through the generic connector. Generic Deployment already
        // create the MEEP_GenericConfiguration table in the system database. 
        using (var conx = ConnectionFactory.GetConnection(connectionString)) {
          conx.Open();
          // Remembered so the vendor objects below are created in this database after the switch
          // to the system database.
          var currentDatabase = conx.Database;
          conx.ChangeDatabase(Connector.SystemDatabase);

          // The configuration table and its company-delete trigger go in the system database, not
          // the company database.
          CreateTableAvidConfiguration(conx);
          CreateTriggerCompanyDeleteAvidConfig(conx);
          Deployment.CreateTableDynamicConfiguration(conx);     // table stores a "Json" configuration

          // Must run while still in the system database and before switching back, since it is
          // given the company database name.
          LoadGlobalConfiguration(conx, currentDatabase);
          // Everything from here on is created in the company database that was current on entry.
          conx.ChangeDatabase(currentDatabase); // back to the selected database

          // Vendor triggers
          CreateDefaultTriggerVendorInsert(conx);
          CreateDefaultTriggerVendorAddressInsert(conx);
          CreateDefaultTriggerVendorDelete(conx);
          CreateGenerateUnappliedRecords(conx);
          CreateTableAvidAccessToken(conx);

          // Drops any configuration table of the same name in the current database; this runs
          // after the switch back, so it is not the system database copy created above.
          CleanupOldConfiguration(conx);

          // Load the configuration, if possible
          LoadConfiguration(conx, initialCatalog);
        } // END connection lifespan

        // Any exception from any step is turned into the message and a false result; steps already
        // done are not undone.
        message = "";
        return true;
      }
      catch (Exception e) {
        message = e.Message;
        return false;
      }
    } // END method CreateResources


    /// <summary>
    ///   Create or alter the MEEP_AvidConfiguration table
    /// </summary>
    /// <param name="conx"></param>
    private static void CreateTableAvidConfiguration(SqlConnection conx) {
      // An existing varchar DeveloperToken column is widened to nvarchar(max) before the create,
      // so older tables are upgraded in place.
      var commandText
        = "if exists(select DATA_TYPE from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = '" + AvidConfigurationTable + "' and COLUMN_NAME= 'DeveloperToken' and DATA_TYPE='varchar')" + Environment.NewLine
        + "begin" + Environment.NewLine
        + "    alter table " + AvidConfigurationTable + " alter column DeveloperToken nvarchar(max)" + Environment.NewLine
        + "end" + Environment.NewLine;
      var grant
        = "Grant SELECT, UPDATE, INSERT, DELETE on " + AvidConfigurationTable + " to DYNGRP";
      using (var command = conx.CreateCommand()) {
        // Sometimes this Deployment runs with conx already open
        if (conx.State != System.Data.ConnectionState.Open)
          conx.Open();
        command.CommandText = commandText;
        command.ExecuteNonQuery();
      }

      commandText
        = "Create Table " + AvidConfigurationTable + Environment.NewLine
        + "( ServerName varchar (100) " + Environment.NewLine
        + ", DatabaseName char (5) " + Environment.NewLine
        + ", UserName varchar (100)" + Environment.NewLine
        + ", Cypher int" + Environment.NewLine
        + ", PassCode varchar(100)" + Environment.NewLine
        + ", DeveloperToken nvarchar(max)" + Environment.NewLine
        + ", BaseUrl varchar(200)" + Environment.NewLine
        + ", Primary Key Clustered (ServerName, DatabaseName)" + Environment.NewLine
        + ")" + Environment.NewLine;
      CreateTable(conx, AvidConfigurationTable, commandText);
      // The grant runs after CreateTable, so the table exists on a first deploy too.
      using (var command = conx.CreateCommand()) {
        command.CommandText = grant;
        command.ExecuteNonQuery();
      }
    } // END method CreateTableAvidConfiguration


    /// <summary>
    ///   Create or replace a delete trigger to remove an Avid configuration for a deleted database
    /// </summary>
    /// <param name="conx"></param>
    private static void CreateTriggerCompanyDeleteAvidConfig(SqlConnection conx) {
      // Fires when company rows are deleted from SY01500 and removes their configuration rows on
      // this server.
      string commandText =
        "Create Trigger MEEP_CompanyDeleteAvidConfig" + Environment.NewLine +
        "on dbo.SY01500 after Delete" + Environment.NewLine +
        "as" + Environment.NewLine +
        " delete from dbo." + AvidConfigurationTable + Environment.NewLine +
        " where ServerName = @@SERVERNAME" + Environment.NewLine +
        "  and DatabaseName in (select INTERID from deleted)" + Environment.NewLine;
      CreateTrigger(conx, "MEEP_CompanyDeleteAvidConfig", commandText);
    }


    /// <summary>
    ///   Create or alter the MEEP_AvidAccessToken table 
    /// </summary>
    /// <param name="conx"></param>
    private static void CreateTableAvidAccessToken(SqlConnection conx) {
      var commandText
        = "Create Table " + AvidAccessTokenTable + Environment.NewLine
        + "( Expiration DateTime Primary Key Clustered" + Environment.NewLine
        + ", Token varchar(100)" + Environment.NewLine
        + ")" + Environment.NewLine
        + " GRANT SELECT, UPDATE, INSERT, DELETE ON " + AvidAccessTokenTable + " TO DYNGRP" + Environment.NewLine;
      CreateTable(conx, AvidAccessTokenTable, commandText);
    } // END method CreateTableAvidAccessToken


    private static void LoadConfiguration(SqlConnection conx, string database) {
      var assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      // Example: database TWO looks for Data\MeepConfig_Avid_TWO.txt beside the assembly.
      var configFile = Path.Combine(assemblyLocation, "Data", ConfigFileName + "_" + database + ".txt");
      if (File.Exists(configFile)) {
        var data = Deployment.ReadConfigFile(configFile);
        Configuration.Reconfigure(conx, data);

        // If successful, delete the input file
        File.Delete(configFile);
      }
    }


    private void CleanupOldConfiguration(SqlConnection conx) {
      var deleteAvidConfigTable = ""
        + "if Exists (select * from sys.tables where name = '" + AvidConfigurationTable + "') " + Environment.NewLine
        + "   drop table dbo." + AvidConfigurationTable + " " + Environment.NewLine;
      using (var command = conx.CreateCommand()) {
        // Sometimes this Deployment runs with conx already open
        if (conx.State != System.Data.ConnectionState.Open)
          conx.Open();
        command.CommandText = deleteAvidConfigTable;
        command.ExecuteNonQuery();
      }
    }



  } // END class AvidDeployment
} // END namespace
