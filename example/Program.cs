/*
 * Runs a payment connector library from the command line. Main reads a command and a connector
 * name, and Create uses reflection to find that connector's concrete class for the interface the
 * command needs. Most commands pass that class the system-database connection string and the
 * company name, then read the company database back through Print to show what changed. Seed
 * creates both databases and loads them from SQL files beside the program, and the other commands
 * open those databases. For one payment file, send sets the status that process later moves on.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using Zalvario.Meep;

namespace Zalvario.Meep.Example
{
    /// <summary>
    /// Does the Meep host's part: creates a connector's classes by their interfaces and calls them.
    /// Usage: dotnet run --project example -- &lt;command&gt; [Nvoicepay|Avid] [arguments]
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Name of the company database; Open uses it as the default catalog, and most connector
        /// calls receive it as their company argument.
        /// </summary>
        const string Company = "TWO";

        /// <summary>
        /// The host connects to GP's system database and names the company on each call.
        /// </summary>
        static readonly string ConnectionString = Environment.GetEnvironmentVariable("MEEP_CONNECTION")
            ?? "Data Source=127.0.0.1,14330;Initial Catalog=DYNAMICS;User Id=sa;Password=meep;Encrypt=false";

        /// <summary>
        /// Base address of the provider service; Main derives RPS_MIDDLEWARE_URL from it, and
        /// Process queries its /rps/admin/actualized endpoint.
        /// </summary>
        static readonly string ProviderUrl = Environment.GetEnvironmentVariable("MEEP_PROVIDER_URL") ?? "http://127.0.0.1:5080";

        static int Main(string[] args)
        {
            if (Environment.GetEnvironmentVariable("RPS_MIDDLEWARE_URL") == null)
                Environment.SetEnvironmentVariable("RPS_MIDDLEWARE_URL", ProviderUrl + "/rps");
            if (args.Length == 0)
            {
                Console.WriteLine("commands: seed | deploy C | send C FILE | process C FILE | rules C STATUS | remoteids | reports C | vendors C | bank C | vcard C   (C: Nvoicepay or Avid)");
                // Exit codes: 2 for a missing or unknown command, 1 when a command reports
                // failure, 0 on success.
                return 2;
            }
            // The connector name becomes the namespace suffix in Create, so a name other than
            // Nvoicepay or Avid makes Create throw instead of returning a result.
            string connector = args.Length > 1 ? args[1] : "Nvoicepay";
            // The third argument is taken as the file id only when it parses as an integer: "send
            // Avid 7" gives 7, while "send Avid x" or no third argument gives 1. The rules command
            // reads args[2] as a status name and ignores this value.
            int fileId = args.Length > 2 && int.TryParse(args[2], out int id) ? id : 1;
            switch (args[0])
            {
                case "seed": return Seed();
                case "deploy":
                    // Unlike the other commands, deploy receives a connection string whose catalog
                    // is already the company database rather than the system database plus a
                    // company name.
                    string companyConnection = new SqlConnectionStringBuilder(ConnectionString) { InitialCatalog = Company }.ToString();
                    bool deployed = Create<IDeployment>(connector).CreateResources(companyConnection, out string message);
                    Console.WriteLine($"deploy {connector}: {deployed} {message}");
                    return deployed ? 0 : 1;
                case "send": return Send(connector, fileId);
                case "process": return Process(connector, fileId);
                case "rules": return Rules(connector, args.Length > 2 ? args[2] : "Received");
                case "remoteids":
                    // Each id is wrapped in quotes so that empty or blank ids still show up in the
                    // output.
                    Console.WriteLine("remote ids: " + string.Join(", ", Create<IRemoteIdManager>(connector).GetRemoteIdList(ConnectionString, Company).Select(r => "'" + r + "'")));
                    return 0;
                case "reports": return Reports(connector);
                case "vendors": return Vendors(connector);
                case "bank": return Bank(connector);
                case "vcard": return Vcard(connector);
            }
            Console.WriteLine("unknown command " + args[0]);
            return 2;
        }

        /// <summary>
        /// The connector's class that implements T, as the host finds it in the library.
        /// </summary>
        static T Create<T>(string connector)
        {
            // Searches the assembly that declares IDeployment for a concrete type in namespace
            // Zalvario.Meep.Connector.<connector> that implements T. Single throws when no type
            // matches, or when more than one does.
            var type = typeof(IDeployment).Assembly.GetTypes()
                .Single(t => t.Namespace == "Zalvario.Meep.Connector." + connector && !t.IsAbstract && typeof(T).IsAssignableFrom(t));
            // nonPublic: true lets a non-public parameterless constructor be used; a matching type
            // with no parameterless constructor makes this throw.
            return (T)Activator.CreateInstance(type, nonPublic: true);
        }

        /// <summary>
        /// Returns an open connection that the caller must dispose. Only the catalog changes from
        /// ConnectionString, and MultipleActiveResultSets lets more than one command keep results
        /// open on the same connection.
        /// </summary>
        static SqlConnection Open(string database = Company)
        {
            var conx = new SqlConnection(new SqlConnectionStringBuilder(ConnectionString) { InitialCatalog = database, MultipleActiveResultSets = true }.ToString());
            conx.Open();
            return conx;
        }

        /// <summary>
        /// Sends the whole text as a single command, so each seed script runs as one batch.
        /// </summary>
        static void Execute(SqlConnection conx, string sqlText)
        {
            using (var cmd = conx.CreateCommand())
            {
                cmd.CommandText = sqlText;
                cmd.ExecuteNonQuery();
            }
        }

        static void Print(string title, string sqlText, int fileId = 0)
        {
            Console.WriteLine(title + ":");
            using (var conx = Open())
            using (var cmd = conx.CreateCommand())
            {
                cmd.CommandText = sqlText;
                cmd.Parameters.AddWithValue("@fileId", fileId);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        Console.WriteLine("  " + string.Join(" | ", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i) + "=" + Convert.ToString(reader[i]).Trim())));
                }
            }
        }

        /// <summary>
        /// Connects to master because neither database exists yet. Because CREATE DATABASE fails
        /// when the database exists, a second Seed against the same server throws.
        /// </summary>
        static int Seed()
        {
            string folder = AppContext.BaseDirectory;
            using (var conx = Open("master"))
            {
                Execute(conx, "create database DYNAMICS");
                Execute(conx, "create database " + Company);
                // Runs the system script in DYNAMICS, then the company, schema and sample-data
                // scripts in that order against the company database.
                conx.ChangeDatabase("DYNAMICS");
                Execute(conx, File.ReadAllText(Path.Combine(folder, "gp-system.sql")));
                conx.ChangeDatabase(Company);
                Execute(conx, File.ReadAllText(Path.Combine(folder, "gp-company.sql")));
                Execute(conx, File.ReadAllText(Path.Combine(folder, "MeepSchema.sql")));
                Execute(conx, File.ReadAllText(Path.Combine(folder, "sample-data.sql")));
            }
            Console.WriteLine("seeded DYNAMICS and " + Company);
            return 0;
        }

        static void PrintFile(int fileId)
        {
            Print("payment file", "select MEEP_PmtFileRcdId, BACHNUMB, MEEP_FileStatus, MEEP_StatusMessage, MEEP_PaymentFileName, MEEP_ResponseFileName, MEEP_RemoteBatchIdString, MEEP_RemoteBatchId from MEEP_PaymentFile where MEEP_PmtFileRcdId = @fileId", fileId);
        }

        /// <summary>
        /// A file that the provider accepted is in process until its response is processed.
        /// </summary>
        static int Send(string connector, int fileId)
        {
            // On success, SendFile reports the path of the payment file it wrote through filePath.
            bool sent = Create<IPaymentProcessor>(connector).SendFile(ConnectionString, Company, fileId, out string result, out string filePath);
            Console.WriteLine($"send {connector} file {fileId}: {sent} {result}");
            if (sent)
            {
                Console.WriteLine("payment file written: " + filePath);
                using (var conx = Open())
                    PaymentFile.UpdateStatus(conx, fileId, connector == "Avid" ? FileStatus.Processing : FileStatus.InProcess, "Sent to the provider");
            }
            PrintFile(fileId);
            return sent ? 0 : 1;
        }

        /// <summary>
        /// Calls ProcessResponse on a timer, as the host does, until it reports the response
        /// processed; a file still in process is then released (Corpay) or completed (AvidXchange).
        /// </summary>
        static int Process(string connector, int fileId)
        {
            var processor = Create<IPaymentProcessor>(connector);
            bool done = false;
            // Polls at most 20 times with 500 ms pauses, so it waits at most 9.5 seconds. For
            // example, if the third call returns true, the loop stops after tick 3 having slept
            // twice.
            for (int tick = 1; tick <= 20 && !done; tick++)
            {
                done = processor.ProcessResponse(ConnectionString, Company, fileId, out string message);
                Console.WriteLine($"tick {tick}: {done} {message}");
                if (!done) Thread.Sleep(500);
            }
            if (done)
            {
                using (var conx = Open())
                {
                    // Rereads the status after processing, because ProcessResponse may have
                    // changed it. Only the two in-process statuses are advanced; any other status
                    // is left as ProcessResponse set it.
                    var status = PaymentFile.GetById(conx, fileId).Status;
                    if (status == FileStatus.InProcess) PaymentFile.UpdateStatus(conx, fileId, FileStatus.Released, "Payments released");
                    if (status == FileStatus.Processing) PaymentFile.UpdateStatus(conx, fileId, FileStatus.Completed, "Payments completed");
                }
            }
            PrintFile(fileId);
            Print("payments", "select MEEP_PmtRcdId, VENDORID, DOCNUMBR, MEEP_PaymentMethod, MEEP_FundingType, MEEP_TransactionId, MEEP_TransactionIdString, MEEP_PaymentDate, MEEP_VcardAmountPaid, MEEP_VcardStatus, MEEP_Message from MEEP_Payment where MEEP_PmtFileRcdId = @fileId", fileId);
            Print("bulk payments", "select * from MEEP_BulkPayment where MEEP_PmtFileRcdId = @fileId", fileId);
            // Only for Nvoicepay, and only after a successful response, it waits 2 seconds and
            // then prints the diagnostic log and the provider's list of actualized batches;
            // .Result blocks until that HTTP call finishes.
            if (done && connector == "Nvoicepay")
            {
                Thread.Sleep(2000);
                Print("diagnostic log", "select MEEP_CreatedDate, MEEP_EntryType, MEEP_IncidentText from MEEP_DiagnosticLog");
                using (var http = new HttpClient())
                    Console.WriteLine("RPS actualized: " + http.GetStringAsync(ProviderUrl + "/rps/admin/actualized").Result);
            }
            return done ? 0 : 1;
        }

        static int Rules(string connector, string statusName)
        {
            // Enum.Parse is case-sensitive and throws for a name that is not a FileStatus value;
            // without an argument the status is Received.
            var status = Enum.Parse<FileStatus>(statusName);
            var processor = Create<IPaymentProcessor>(connector);
            // Prints one line for every BatchAction value; ", with prompt" appears only for
            // allowed actions.
            foreach (BatchAction action in Enum.GetValues(typeof(BatchAction)))
            {
                bool allowed = processor.CanDoActionInStatus(action, status, out bool withPrompt);
                Console.WriteLine($"{status} {action}: {(allowed ? "allowed" : "not allowed")}{(allowed && withPrompt ? ", with prompt" : "")}");
            }
            return 0;
        }

        static int Reports(string connector)
        {
            var reports = Create<IReportHandler>(connector);
            // The report window runs from 60 days before today to 60 days after it. Each .Result
            // blocks until its report task completes and rethrows its failure wrapped in an
            // AggregateException.
            DateTime from = DateTime.Today.AddDays(-60), to = DateTime.Today.AddDays(60);
            Console.WriteLine("outstanding checks: " + reports.OutstandingChecksReportAsync(ConnectionString, Company, from, to, CancellationToken.None, 200).Result);
            Console.WriteLine("unprocessed Mastercard transactions: " + reports.UnprocessedNvpMastercardTransactionsReportAsync(ConnectionString, Company, from, to, CancellationToken.None, 200).Result);
            Console.WriteLine("vendor payment methods: " + reports.VendorPaymentMethodAsync(ConnectionString, Company, from, to, CancellationToken.None, 200).Result);
            return 0;
        }

        /// <summary>
        /// Loads the company details over a short-lived connection that is closed before returning;
        /// the filled object is what the vendor, bank and vcard calls receive.
        /// </summary>
        static CompanyConfiguration CompanyOf()
        {
            var company = new CompanyConfiguration();
            using (var conx = Open())
                company.GetCompanyDetails(conx, Company);
            return company;
        }

        static int Vendors(string connector)
        {
            var vendors = Create<IVendorManagement>(connector);
            bool imported = vendors.ImportPendingEnrollments(ConnectionString, CompanyOf(), false, out string message);
            Console.WriteLine($"import pending enrollments: {imported} {message}");
            // Enrollments are printed both before and after GenerateMasterFile, so any change that
            // call makes is visible by comparison.
            Print("enrollments", "select VENDORID, MEEP_EnrollmentStatus, MEEP_StatusDate from MEEP_VendorEnrollment");
            bool generated = vendors.GenerateMasterFile(ConnectionString, Company, true, out message);
            Console.WriteLine($"generate master file: {generated} {message}");
            Print("enrollments", "select VENDORID, MEEP_EnrollmentStatus, MEEP_StatusDate from MEEP_VendorEnrollment");
            // Succeeds only when both the import and the master-file generation report true.
            return imported && generated ? 0 : 1;
        }

        static int Bank(string connector)
        {
            var bank = Create<IRemoteBankAccount>(connector);
            using (var conx = Open())
            using (var cmd = conx.CreateCommand())
            {
                // Both calls share one command object on one open connection, and the table
                // rebuild runs before the checkbook update.
                bank.RebuildRemoteBankAccountsTable(CompanyOf(), cmd);
                bank.UpdateCheckbooks(cmd);
            }
            Print("remote bank accounts", "select * from MEEP_RemoteBankAcc_MSTR");
            Print("checkbooks", "select CHEKBKID, MEEP_RemoteId, MEEP_Bank_Account_Id, MEEP_VcardAccountType from MEEP_ConfigCheckbook_SETP");
            return 0;
        }

        static int Vcard(string connector)
        {
            var vcard = Create<IVcardHandler>(connector);
            var company = CompanyOf();
            // Uses fixed arguments throughout: card 1, ids 1 and 1 for ImportStatusChanges, and an
            // empty stream named operations.txt for ProcessOperationFile.
            Console.WriteLine("cancel card: " + vcard.CancelCard(ConnectionString, Company, 1));
            Console.WriteLine("pending status changes: " + vcard.ProcessPendingStatusChanges(ConnectionString, company, out string message) + " " + message);
            vcard.ImportStatusChanges(ConnectionString, company, 1, 1, out message);
            Console.WriteLine("import status changes: " + message);
            Console.WriteLine("pending operation files: " + vcard.ProcessPendingOperationFiles(ConnectionString, company, out message) + " " + message);
            vcard.ProcessOperationFile(ConnectionString, company, new MemoryStream(), "operations.txt");
            Console.WriteLine("operation file: done");
            Console.WriteLine("pending invoice files: " + vcard.ProcessPendingInvoiceFiles(ConnectionString, company, out message) + " " + message);
            Console.WriteLine("retry invoice files: " + vcard.ProcessRetryInvoiceFiles(ConnectionString, company, out message) + " " + message);
            // Always returns 0; the boolean results of the vcard calls are only printed.
            return 0;
        }
    }
}
