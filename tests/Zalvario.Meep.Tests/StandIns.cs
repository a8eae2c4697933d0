using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Zalvario.Meep.Tests
{
    /// <summary>
    /// Starts the SQL Server and provider stand-ins on free ports with a new data folder, seeds
    /// the example's sample data and deploys both connectors, as the host does before any job.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        /// <summary>
        /// The GP company database name, used both as the catalog and as the company id passed to
        /// the connectors.
        /// </summary>
        public const string Company = "TWO";
        public readonly string ConnectionString;
        public readonly string ProviderUrl;
        public readonly string Root;
        public readonly string DataFolder;
        /// <summary>
        /// Every process that was started, even one that never began listening, so Dispose can kill
        /// it.
        /// </summary>
        readonly List<System.Diagnostics.Process> _processes = new List<System.Diagnostics.Process>();
        readonly string _sqlData;

        public StandIns()
        {
            try
            {
                // Walks up from the test output folder until the folder holding Backend.slnx is
                // found, so repository paths resolve from any build location.
                Root = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(Root, "Backend.slnx"))) Root = Path.GetDirectoryName(Root);
                string configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
                int sqlPort = FreePort(), providerPort = FreePort();
                _sqlData = Path.Combine(Path.GetTempPath(), "meep-tests-" + Guid.NewGuid().ToString("N"));
                Start(Path.Combine(Root, "stubs/SqlServer/bin", configuration, "net10.0/SqlServer.dll"), $"{sqlPort} {_sqlData}", sqlPort);
                Start(Path.Combine(Root, "stubs/Providers/bin", configuration, "net10.0/Providers.dll"), providerPort.ToString(), providerPort);
                ConnectionString = $"Data Source=127.0.0.1,{sqlPort};Initial Catalog=DYNAMICS;User Id=sa;Password=meep;Encrypt=false";
                ProviderUrl = $"http://127.0.0.1:{providerPort}";
                Environment.SetEnvironmentVariable("RPS_MIDDLEWARE_URL", ProviderUrl + "/rps");

                // The Data folder beside the connector assembly, where the connector config files
                // named below are written.
                DataFolder = Path.Combine(Path.GetDirectoryName(typeof(Deployment).Assembly.Location), "Data");
                Directory.CreateDirectory(DataFolder);
                WriteNvoicepayConfig("", "corpay-secret", "FABRIKAM");
                // A second config for remote id "EAST" with a different client secret from the
                // default file.
                WriteNvoicepayConfig("EAST", "not-the-secret", "FABRIKAM");
                File.WriteAllText(Path.Combine(DataFolder, "MeepConfig_Avid_TWO.txt"), $"UserName=avid-user\nPassword=avid-password\nDeveloperToken=avid-developer-token\nBaseUrl={ProviderUrl}/avid\n");
                File.WriteAllText(Path.Combine(DataFolder, "MeepGlobalConfig_RPSClientConfig.json"), File.ReadAllText(Path.Combine(Root, "example/Data/MeepGlobalConfig_RPSClientConfig.json")));

                // The databases must be created from master before the connection can switch into
                // them.
                using (var conx = Open("master"))
                {
                    Execute(conx, "create database DYNAMICS");
                    Execute(conx, "create database TWO");
                    conx.ChangeDatabase("DYNAMICS");
                    Execute(conx, File.ReadAllText(Path.Combine(Root, "stubs/gp-system.sql")));
                    conx.ChangeDatabase(Company);
                    // Scripts run in this order in the company database, all on one connection.
                    foreach (var script in new[] { "stubs/gp-company.sql", "Zalvario.Meep/MeepSchema.sql", "example/sample-data.sql" })
                        Execute(conx, File.ReadAllText(Path.Combine(Root, script)));
                    // Redirects the company's payment-file output and processed-response input
                    // into the temporary folder so Dispose removes them.
                    Execute(conx, "update MEEP_Company_SETP set MEEP_OutPathPaymentFile = @out, MEEP_InPathProcessedFiles = @in",
                        ("@out", Path.Combine(_sqlData, "payments")), ("@in", Path.Combine(_sqlData, "responses")));
                }
                // Deployment must succeed for each connector; the assertion carries the
                // connector's message on failure.
                foreach (var connector in new[] { "Nvoicepay", "Avid" })
                    Assert.True(Create<IDeployment>(connector).CreateResources(CompanyConnectionString, out string message), message);
            }
            catch
            {
                // Kills any process already started and removes the folder before rethrowing,
                // because a constructor that throws leaves no object to dispose; _sqlData may
                // still be null here, and Directory.Exists then returns false.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// The same server and credentials with the catalog switched to the company database.
        /// </summary>
        public string CompanyConnectionString => new SqlConnectionStringBuilder(ConnectionString) { InitialCatalog = Company }.ToString();

        public void WriteNvoicepayConfig(string remoteId, string secret, string companyId)
        {
            // An empty remote id writes the default file; "EAST" writes
            // "MeepConfig_Nvoicepay_TWO(EAST).txt". An existing file is overwritten, so tests can
            // change the config.
            string name = remoteId == "" ? "MeepConfig_Nvoicepay_TWO.txt" : $"MeepConfig_Nvoicepay_TWO({remoteId}).txt";
            File.WriteAllText(Path.Combine(DataFolder, name),
                $"ClientId=corpay-client\nClientSecret={secret}\nCompanyId={companyId}\nApiBaseUrl={ProviderUrl}/corpay\nAuthenticationBaseUrl={ProviderUrl}/corpay/connect/token\n");
        }

        static int FreePort()
        {
            // Port 0 lets the operating system pick an unused port, which is read back and
            // released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        void Start(string dll, string arguments, int port)
        {
            // The dll path is quoted so paths with spaces pass as one argument.
            var process = System.Diagnostics.Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}") { RedirectStandardOutput = true, UseShellExecute = false });
            _processes.Add(process);
            // Ready means a TCP connection to the port succeeds; a refused connection raises
            // SocketException and polling continues.
            bool listening = WaitFor(() =>
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
            if (!listening) throw new Exception("The stand-in did not start: " + dll);
        }

        /// <summary>Polls until the condition holds, for at most 30 s.</summary>
        public static bool WaitFor(Func<bool> condition)
        {
            // The condition is checked before the deadline, so a condition that holds at once
            // returns true without sleeping; otherwise it is retried every 100 ms.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            foreach (var process in _processes)
            {
                // Kill(true) ends the whole process tree, then the wait makes sure the process has
                // exited before the folder is deleted.
                process.Kill(true);
                process.WaitForExit();
            }
            if (Directory.Exists(_sqlData)) Directory.Delete(_sqlData, true);
        }

        /// <summary>The connector's class that implements T, found as the host finds it.</summary>
        public static T Create<T>(string connector)
        {
            // Single throws unless exactly one non-abstract type in the connector's namespace
            // implements T; nonPublic lets it use a non-public constructor.
            var type = typeof(IDeployment).Assembly.GetTypes()
                .Single(t => t.Namespace == "Zalvario.Meep.Connector." + connector && !t.IsAbstract && typeof(T).IsAssignableFrom(t));
            return (T)Activator.CreateInstance(type, nonPublic: true);
        }

        public SqlConnection Open(string database = Company)
        {
            // MultipleActiveResultSets is turned on; the caller owns and must dispose the returned
            // connection.
            var conx = new SqlConnection(new SqlConnectionStringBuilder(ConnectionString) { InitialCatalog = database, MultipleActiveResultSets = true }.ToString());
            conx.Open();
            return conx;
        }

        public static int Execute(SqlConnection conx, string sqlText, params (string, object)[] parameters)
        {
            using (var cmd = conx.CreateCommand())
            {
                cmd.CommandText = sqlText;
                foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
                // Returns the count of rows affected.
                return cmd.ExecuteNonQuery();
            }
        }

        public int Execute(string sqlText, params (string, object)[] parameters)
        {
            // Opens a new connection to the company database for this one command.
            using (var conx = Open()) return Execute(conx, sqlText, parameters);
        }

        public List<object[]> Rows(string sqlText, params (string, object)[] parameters)
        {
            using (var conx = Open())
            using (var cmd = conx.CreateCommand())
            {
                cmd.CommandText = sqlText;
                foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
                var rows = new List<object[]>();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        // String values are trimmed so tests compare without padding; NULLs stay
                        // as DBNull.Value.
                        rows.Add(row.Select(v => v is string s ? s.Trim() : v).ToArray());
                    }
                }
                return rows;
            }
        }

        /// <summary>
        /// The first column of the first row, or null when the query returns no rows.
        /// </summary>
        public object Scalar(string sqlText, params (string, object)[] parameters) => Rows(sqlText, parameters).FirstOrDefault()?[0];

        /// <summary>
        /// A new payment file on the checkbook, one payment with one applied document for each
        /// (vendor, amount), in status Received (Corpay) or Pending (AvidXchange).
        /// </summary>
        public int NewFile(string checkbook, params (string Vendor, decimal Amount)[] payments)
        {
            using (var conx = Open())
            {
                // Checkbooks starting with "AVID" get status Pending, any other gets Received.
                Execute(conx, "insert into MEEP_PaymentFile (BACHNUMB, CHEKBKID, MEEP_FileStatus) values ('TEST', @cb, @status)",
                    ("@cb", checkbook), ("@status", checkbook.StartsWith("AVID") ? (int)FileStatus.Pending : (int)FileStatus.Received));
                // Reads the new file id as the largest id in the table.
                int fileId = Convert.ToInt32(new SqlCommand("select max(MEEP_PmtFileRcdId) from MEEP_PaymentFile", conx).ExecuteScalar());
                foreach (var (vendor, amount) in payments)
                {
                    // The document number combines file id and vendor, e.g. file 7 and vendor
                    // "ACME" give "T7-ACME".
                    Execute(conx, "insert into MEEP_Payment (MEEP_PmtFileRcdId, VCHRNMBR, VENDORID, ADRSCODE, DOCNUMBR, MEEP_PaymentDate, MEEP_PaymentAmount) values (@f, 'PMT', @v, 'REMIT', @n, '2026-12-20', @a)",
                        ("@f", fileId), ("@v", vendor), ("@n", $"T{fileId}-{vendor}"), ("@a", amount));
                    // The detail attaches to the payment just inserted on this connection by
                    // taking the largest payment id; all three amount columns get the payment
                    // amount.
                    Execute(conx, "insert into MEEP_PaymentDetail (MEEP_PmtRcdId, APFVCHNM, DOCNUMBR, DOCDATE, DocDueDate, Outstanding_Amount, NegTot, NetCkAmt) select max(MEEP_PmtRcdId), 'PMT', 'INV', '2026-12-01', '2026-12-20', @a, @a, @a from MEEP_Payment",
                        ("@a", amount));
                }
                return fileId;
            }
        }

        /// <summary>Sends the file, under the culture when one is named, and, as the host does, marks it in process.</summary>
        public (IPaymentProcessor Processor, string Result) Send(string connector, int fileId, string culture = null)
        {
            var processor = Create<IPaymentProcessor>(connector);
            var hostCulture = CultureInfo.CurrentCulture;
            // Switching the current culture lets tests check culture-dependent formatting; the
            // finally block restores it even if SendFile throws.
            if (culture != null) CultureInfo.CurrentCulture = new CultureInfo(culture);
            bool sent;
            string result;
            try
            {
                sent = processor.SendFile(ConnectionString, Company, fileId, out result, out _);
            }
            finally
            {
                CultureInfo.CurrentCulture = hostCulture;
            }
            // Only a successful send moves the file on: "Avid" to Processing, other connectors to
            // InProcess.
            if (sent)
                Execute("update MEEP_PaymentFile set MEEP_FileStatus = @s where MEEP_PmtFileRcdId = @f", ("@s", connector == "Avid" ? (int)FileStatus.Processing : (int)FileStatus.InProcess), ("@f", fileId));
            // Returns the processor so Process can reuse it, and the message only on failure.
            return (processor, sent ? null : result);
        }

        /// <summary>Calls ProcessResponse on a timer until it reports the response processed.</summary>
        public bool Process(IPaymentProcessor processor, int fileId, out string message)
        {
            // A lambda cannot assign an out parameter, so each call's message is kept in a local
            // and the last one is returned.
            string last = "";
            bool processed = WaitFor(() => processor.ProcessResponse(ConnectionString, Company, fileId, out last));
            message = last;
            return processed;
        }

        /// <summary>
        /// Indexing [0] throws when no file has that id.
        /// </summary>
        public object[] PaymentFileRow(int fileId) => Rows("select MEEP_FileStatus, MEEP_StatusMessage, MEEP_RemoteBatchIdString, MEEP_ResponseFileName, MEEP_RemoteBatchId from MEEP_PaymentFile where MEEP_PmtFileRcdId = @f", ("@f", fileId))[0];

        /// <summary>
        /// Ordered by payment record id, which follows insertion order in NewFile.
        /// </summary>
        public List<object[]> Payments(int fileId) => Rows("select VENDORID, MEEP_PaymentMethod, MEEP_FundingType, MEEP_TransactionId, MEEP_TransactionIdString, MEEP_PaymentDate, MEEP_VcardAmountPaid, MEEP_Message from MEEP_Payment where MEEP_PmtFileRcdId = @f order by MEEP_PmtRcdId", ("@f", fileId));
    }

    /// <summary>
    /// An xUnit collection fixture: test classes in the "StandIns" collection share one StandIns
    /// instance, created once and disposed after they all run.
    /// </summary>
    [CollectionDefinition("StandIns")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
