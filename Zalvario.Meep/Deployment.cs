/*
 * Creates the SQL Server objects that connectors share and loads global configuration into the
 * database. CreateTable checks sys.tables and runs its script only when the table is absent.
 * Triggers and procedures go through CreateObject instead, which drops any object of that name and
 * type and recreates it, so each deployment run replaces their code. Every method works on
 * whatever database the connection is on, opening it when needed, so the caller must pick the
 * company or system database first. LoadGlobalConfiguration moves JSON files from a Data folder
 * into the table that CreateTableDynamicConfiguration creates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;

namespace Zalvario.Meep
{
    /// <summary>
    /// The SQL Server objects that every connector shares.
    /// </summary>
    public class Deployment
    {
        /// <summary>
        /// The create methods below and the drop check in CreateObject both use these names, so
        /// they must stay the same.
        /// </summary>
        public static readonly string GenerateUnappliedRecords = "MEEP_GenerateUnappliedRecords";
        public static readonly string CreateBulkPayment = "MEEP_CreateBulkPayment";
        /// <summary>
        /// Files are matched as MeepGlobalConfig_*.json. The text after the underscore becomes the
        /// configuration key.
        /// </summary>
        private static readonly string GlobalConfigFileName = "MeepGlobalConfig";

        /// <summary>
        /// Runs sqlText only when the current database has no table of that name.
        /// </summary>
        public static void CreateTable(SqlConnection conx, string tableName, string sqlText)
        {
            using (SqlCommand cmd = conx.CreateCommand())
            {
                // An already open connection is left open, and this method never closes it.
                if (conx.State != ConnectionState.Open) conx.Open();
                cmd.CommandText = "select count(*) from sys.tables where name = @name";
                cmd.Parameters.AddWithValue("@name", tableName);
                // count(*) yields an int, so the cast holds. sys.tables matches by name in any
                // schema, so any existing table of that name skips the script, whatever its
                // columns.
                if ((int)cmd.ExecuteScalar() != 0)
                    return;
                // Clearing lets the same command run the caller's script without the lookup's
                // parameter.
                cmd.Parameters.Clear();
                cmd.CommandText = sqlText;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Drops the trigger when it exists, then creates it from sqlText.
        /// </summary>
        public static void CreateTrigger(SqlConnection conx, string triggerName, string sqlText)
        {
            CreateObject(conx, triggerName, "TR", "trigger", sqlText);
        }

        public static void CreateTableDynamicConfiguration(SqlConnection conx)
        {
            // ConfigKey is the clustered primary key, so each key has at most one row.
            // nvarchar(max) holds whole JSON documents.
            string sqlText = "Create Table " + DynamicConfiguration.Table + Environment.NewLine +
                             "( ConfigKey varchar(100) Primary Key Clustered" + Environment.NewLine +
                             ", ConfigValue nvarchar(max)" + Environment.NewLine +
                             ")" + Environment.NewLine;
            CreateTable(conx, DynamicConfiguration.Table, sqlText);
        }

        /// <summary>
        /// Stores each file Data/MeepGlobalConfig_&lt;key&gt;.json beside the assembly under its key in
        /// the dynamic configuration of the current (system) database, then deletes the file.
        /// </summary>
        public static void LoadGlobalConfiguration(SqlConnection conx, string database)
        {
            // The folder is found next to the executing assembly, not the working directory.
            string dataFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data");
            if (!Directory.Exists(dataFolder))
                return;
            foreach (var file in Directory.GetFiles(dataFolder, GlobalConfigFileName + "_*.json"))
            {
                // For MeepGlobalConfig_Bank.json the name without extension is
                // MeepGlobalConfig_Bank. Skipping the prefix length plus one for the underscore
                // leaves the key Bank.
                string key = Path.GetFileNameWithoutExtension(file).Substring(GlobalConfigFileName.Length + 1);
                using (SqlCommand cmd = conx.CreateCommand())
                {
                    if (conx.State != ConnectionState.Open) conx.Open();
                    // Delete then insert in one batch replaces any earlier value for the key,
                    // instead of failing on the primary key.
                    cmd.CommandText = "delete dbo." + DynamicConfiguration.Table + " where ConfigKey = @key" + Environment.NewLine +
                                      "insert into dbo." + DynamicConfiguration.Table + " (ConfigKey, ConfigValue) values (@key, @value)";
                    cmd.Parameters.AddWithValue("@key", key);
                    cmd.Parameters.AddWithValue("@value", File.ReadAllText(file));
                    cmd.ExecuteNonQuery();
                }
                EventLogger.Write("LoadGlobalConfiguration", $"{key} loaded for {database}");
                // The file is deleted only after its row is written and logged. If the insert
                // throws, the exception leaves the loop and that file stays in place for a later
                // run.
                File.Delete(file);
            }
        }

        /// <summary>
        /// Each new vendor gets a currency row for its primary address.
        /// </summary>
        public static void CreateDefaultTriggerVendorInsert(SqlConnection conx)
        {
            // The trigger reads the inserted pseudo-table, so a multi-row insert into PM00200 adds
            // one row per vendor. Vendors with an empty primary address code are skipped. The not
            // exists check keeps an existing vendor and address pair from being added twice.
            string sqlText = "Create Trigger MEEP_VendorInsert" + Environment.NewLine +
                             "on dbo.PM00200 after Insert" + Environment.NewLine +
                             "as" + Environment.NewLine +
                             " insert into dbo.MEEP_VendorAddrCurr (VENDORID, ADRSCODE, CURNCYID)" + Environment.NewLine +
                             " select i.VENDORID, i.VADDCDPR, i.CURNCYID from inserted i" + Environment.NewLine +
                             "  where i.VADDCDPR <> ''" + Environment.NewLine +
                             "    and not exists (select * from dbo.MEEP_VendorAddrCurr vac where vac.VENDORID = i.VENDORID and vac.ADRSCODE = i.VADDCDPR)" + Environment.NewLine;
            CreateTrigger(conx, "MEEP_VendorInsert", sqlText);
        }

        /// <summary>
        /// Each new vendor address gets a currency row, in its vendor's currency.
        /// </summary>
        public static void CreateDefaultTriggerVendorAddressInsert(SqlConnection conx)
        {
            // The currency comes from the vendor's row in PM00200. Because of the inner join, an
            // address whose vendor has no PM00200 row gets no currency row.
            string sqlText = "Create Trigger MEEP_VendorAddressInsert" + Environment.NewLine +
                             "on dbo.PM00300 after Insert" + Environment.NewLine +
                             "as" + Environment.NewLine +
                             " insert into dbo.MEEP_VendorAddrCurr (VENDORID, ADRSCODE, CURNCYID)" + Environment.NewLine +
                             " select i.VENDORID, i.ADRSCODE, vnd.CURNCYID from inserted i" + Environment.NewLine +
                             " join dbo.PM00200 vnd on vnd.VENDORID = i.VENDORID" + Environment.NewLine +
                             "  where not exists (select * from dbo.MEEP_VendorAddrCurr vac where vac.VENDORID = i.VENDORID and vac.ADRSCODE = i.ADRSCODE)" + Environment.NewLine;
            CreateTrigger(conx, "MEEP_VendorAddressInsert", sqlText);
        }

        /// <summary>
        /// A deleted vendor takes its address currencies and enrollments with it.
        /// </summary>
        public static void CreateDefaultTriggerVendorDelete(SqlConnection conx)
        {
            // Both deletes read the deleted pseudo-table, so deleting several vendors in one
            // statement cleans up all of them.
            string sqlText = "Create Trigger MEEP_VendorDelete" + Environment.NewLine +
                             "on dbo.PM00200 after Delete" + Environment.NewLine +
                             "as" + Environment.NewLine +
                             " delete from dbo.MEEP_VendorAddrCurr where VENDORID in (select VENDORID from deleted)" + Environment.NewLine +
                             " delete from dbo.MEEP_VendorEnrollment where VENDORID in (select VENDORID from deleted)" + Environment.NewLine;
            CreateTrigger(conx, "MEEP_VendorDelete", sqlText);
        }

        /// <summary>
        /// A payment of the file with no selected applied document gets one detail row for its
        /// amount, so that the file can be sent.
        /// </summary>
        public static void CreateGenerateUnappliedRecords(SqlConnection conx)
        {
            // For each payment of @fileId with no detail row where Selected_To_Print is nonzero,
            // one selected detail row is added that applies the payment to its own voucher. Both
            // from- and to-voucher are VCHRNMBR, both dates are the payment date, and the
            // outstanding, net and check amounts are the full payment amount with a discount of 0.
            // For example, a 150.00 payment with only unselected details gets one selected row of
            // 150.00.
            string sqlText = "Create Procedure " + GenerateUnappliedRecords + Environment.NewLine +
                             "  @fileId int, @message varchar(1000)" + Environment.NewLine +
                             "as" + Environment.NewLine +
                             " insert into dbo.MEEP_PaymentDetail (MEEP_PmtRcdId, APFVCHNM, APTVCHNM, APTODCTY, DOCNUMBR, DOCDATE, DocDueDate, Outstanding_Amount, DiscTknTot, NegTot, NetCkAmt, TRXDSCRN, Selected_To_Print)" + Environment.NewLine +
                             " select pmt.MEEP_PmtRcdId, pmt.VCHRNMBR, pmt.VCHRNMBR, pmt.DOCTYPE, pmt.DOCNUMBR, pmt.MEEP_PaymentDate, pmt.MEEP_PaymentDate" + Environment.NewLine +
                             "      , pmt.MEEP_PaymentAmount, 0, pmt.MEEP_PaymentAmount, pmt.MEEP_PaymentAmount, 'Unapplied payment', 1" + Environment.NewLine +
                             "   from dbo.MEEP_Payment pmt" + Environment.NewLine +
                             "  where pmt.MEEP_PmtFileRcdId = @fileId" + Environment.NewLine +
                             "    and not exists (select * from dbo.MEEP_PaymentDetail dtl where dtl.MEEP_PmtRcdId = pmt.MEEP_PmtRcdId and dtl.Selected_To_Print <> 0)" + Environment.NewLine;
            CreateObject(conx, GenerateUnappliedRecords, "P", "procedure", sqlText);
        }

        /// <summary>
        /// One bulk payment for the paid total of a file; @errorMessage stays NULL when it worked.
        /// </summary>
        public static void CreateProcedureCreateBulkPayment(SqlConnection conx)
        {
            // A second bulk payment for the same file is refused with a message. Otherwise the
            // procedure sums MEEP_VcardAmountPaid over payments with a nonempty transaction id,
            // taking their latest date and their count. Grouping by the single file yields one row
            // or none. When none is inserted, @@ROWCOUNT is 0 and the message says the file has no
            // paid payments. For example, paid payments of 100 and 50 give one row of 150 with a
            // count of 2.
            string sqlText = "Create Procedure " + CreateBulkPayment + Environment.NewLine +
                             "  @fileId int, @errorMessage nvarchar(255) output" + Environment.NewLine +
                             "as" + Environment.NewLine +
                             " set @errorMessage = null" + Environment.NewLine +
                             " if exists (select * from dbo.MEEP_BulkPayment where MEEP_PmtFileRcdId = @fileId)" + Environment.NewLine +
                             " begin" + Environment.NewLine +
                             "   set @errorMessage = 'A bulk payment already exists for this file'" + Environment.NewLine +
                             " end" + Environment.NewLine +
                             " else" + Environment.NewLine +
                             " begin" + Environment.NewLine +
                             "   insert into dbo.MEEP_BulkPayment (MEEP_PmtFileRcdId, CHEKBKID, MEEP_PaymentDate, MEEP_PaymentAmount, MEEP_PaymentCount)" + Environment.NewLine +
                             "   select fil.MEEP_PmtFileRcdId, fil.CHEKBKID, max(pmt.MEEP_PaymentDate), sum(pmt.MEEP_VcardAmountPaid), count(*)" + Environment.NewLine +
                             "     from dbo.MEEP_PaymentFile fil" + Environment.NewLine +
                             "     join dbo.MEEP_Payment pmt on pmt.MEEP_PmtFileRcdId = fil.MEEP_PmtFileRcdId" + Environment.NewLine +
                             "    where fil.MEEP_PmtFileRcdId = @fileId and pmt.MEEP_TransactionIdString <> ''" + Environment.NewLine +
                             "    group by fil.MEEP_PmtFileRcdId, fil.CHEKBKID" + Environment.NewLine +
                             "   if @@ROWCOUNT = 0" + Environment.NewLine +
                             "     set @errorMessage = 'The file has no paid payments'" + Environment.NewLine +
                             " end" + Environment.NewLine;
            CreateObject(conx, CreateBulkPayment, "P", "procedure", sqlText);
        }

        /// <summary>
        /// Reads Key=Value lines; other lines are skipped.
        /// </summary>
        public static Dictionary<string, string> ReadConfigFile(string path)
        {
            // Keys are case-sensitive, and a later line overwrites an earlier one with the same
            // key. Lines with no '=' or with '=' first are skipped. Only the first '=' splits the
            // line, so "A=b=c" gives key A and value "b=c".
            var result = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(path))
            {
                int pos = line.IndexOf('=');
                if (pos > 0)
                    result[line.Substring(0, pos).Trim()] = line.Substring(pos + 1).Trim();
            }
            return result;
        }

        /// <summary>
        /// type is the sys.objects code ('TR' or 'P') used in the existence check, and kind is the
        /// keyword used in the drop statement. All three name arguments come from this class.
        /// </summary>
        private static void CreateObject(SqlConnection conx, string name, string type, string kind, string sqlText)
        {
            using (SqlCommand cmd = conx.CreateCommand())
            {
                if (conx.State != ConnectionState.Open) conx.Open();
                // The drop statement targets the dbo schema.
                cmd.CommandText = "if exists (select * from sys.objects where name = @name and type = @type) drop " + kind + " dbo." + name;
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@type", type);
                // Drop and create run as separate batches because SQL Server requires CREATE
                // TRIGGER and CREATE PROCEDURE to be the first statement of a batch.
                cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                cmd.CommandText = sqlText;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
