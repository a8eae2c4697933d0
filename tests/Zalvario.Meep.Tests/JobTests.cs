/*
 * Runs each connector job end to end. Connector classes are created by name through
 * StandIns.Create, then pointed at the fixture's company database, data folder and provider URL,
 * and their effects are read back with SQL through the fixture. All classes in the StandIns
 * collection share one fixture and one database, so tests that change shared rows or folders put
 * them back for later tests. Sending with s.Send and then s.Process is the usual order: processing
 * uses the processor returned by the send and the remote batch id the send stores in the payment
 * file row.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Xunit;
using Zalvario.Meep.Connector.Nvoicepay;

namespace Zalvario.Meep.Tests
{
    /// <summary>
    /// One test for each job, through the connector classes created as the host creates them.
    /// </summary>
    [Collection("StandIns")]
    public class JobTests
    {
        /// <summary>
        /// Shared fixture: changes made to its database or data folder here are still there in the
        /// next test that uses it.
        /// </summary>
        private readonly StandIns s;

        /// <summary>
        /// xUnit passes the collection fixture in here.
        /// </summary>
        public JobTests(StandIns standIns)
        {
            s = standIns;
        }

        [Fact]
        public void N1_DeployCreatesTheObjectsAndLoadsTheConfigurationFiles()
        {
            // Writes a configuration file for remote id WEST. Deployment is expected to load it
            // into the configuration table, then delete the file. The secret is expected to be
            // stored encrypted, so the raw column differs from it and only the database-specific
            // cryptographer gives it back.
            s.WriteNvoicepayConfig("WEST", "corpay-secret", "FABRIKAM");
            Assert.True(StandIns.Create<IDeployment>("Nvoicepay").CreateResources(s.CompanyConnectionString, out string message), message);
            Assert.False(File.Exists(Path.Combine(s.DataFolder, "MeepConfig_Nvoicepay_TWO(WEST).txt")));
            var row = s.Rows("select ClientId, ClientSecret, BaseUrl from DYNAMICS.dbo.MEEP_NvoicepayConfiguration where DatabaseName = 'TWO' and RemoteId = 'WEST'").Single();
            Assert.NotEqual("corpay-secret", row[1]);
            Assert.Equal("corpay-secret", new Cryptographer(Cryptographer.Code.DatabaseSpecific).Decrypt((string)row[1]));
            Assert.Equal(s.ProviderUrl + "/corpay", row[2]);
            // Six procedure names are listed and six objects are expected, so each of them must
            // exist after a single deployment.
            Assert.Equal(6, Convert.ToInt32(s.Scalar("select count(*) from sys.objects where name in ('MEEP_GenerateUnappliedRecords', 'MEEP_CreateBulkPayment', 'MEEP_VendorInsert', 'MEEP_VendorAddressInsert', 'MEEP_VendorDelete', 'MEEP_NvoicepayAccessToken')")));

            // Deploying again with the data folder gone must still succeed. The finally block
            // recreates the folder so later tests that write configuration files still find it.
            Directory.Delete(s.DataFolder, true);
            try
            {
                Assert.True(StandIns.Create<IDeployment>("Nvoicepay").CreateResources(s.CompanyConnectionString, out message), message);
            }
            finally
            {
                Directory.CreateDirectory(s.DataFolder);
            }
        }

        [Fact]
        public void A1_DeployLoadsTheAvidConfiguration()
        {
            // This file name has no remote id part and holds only the password. The password is
            // expected to be encrypted with the msp code rather than the database-specific one,
            // and the user name checked below does not come from this file.
            File.WriteAllText(Path.Combine(s.DataFolder, "MeepConfig_Avid_TWO.txt"), "Password=avid-password\n");
            Assert.True(StandIns.Create<IDeployment>("Avid").CreateResources(s.CompanyConnectionString, out string message), message);
            Assert.False(File.Exists(Path.Combine(s.DataFolder, "MeepConfig_Avid_TWO.txt")));
            var row = s.Rows("select UserName, PassCode from DYNAMICS.dbo.MEEP_AvidConfiguration where DatabaseName = 'TWO'").Single();
            Assert.Equal("avid-user", row[0]);
            Assert.Equal("avid-password", new Cryptographer(Cryptographer.Code.msp).Decrypt((string)row[1]));
            Assert.Equal(1, Convert.ToInt32(s.Scalar("select count(*) from DYNAMICS.sys.objects where name = 'MEEP_CompanyDeleteAvidConfig'")));
        }

        [Fact]
        public void N2_SendFileWritesAndUploadsTheBatch()
        {
            int fileId = s.NewFile("NVP-OPER", ("GLOBEX", 80m));
            // Removing the payment details leaves a payment with no invoices, which the batch is
            // expected to describe as an unapplied payment. The de-DE culture checks that the
            // amount is still written with a decimal point, as 80.00.
            s.Execute("delete MEEP_PaymentDetail where MEEP_PmtRcdId in (select MEEP_PmtRcdId from MEEP_Payment where MEEP_PmtFileRcdId = @f)", ("@f", fileId));
            Assert.Null(s.Send("Nvoicepay", fileId, "de-DE").Result);
            var row = s.Rows("select MEEP_PaymentFilePath, MEEP_PaymentFileName, MEEP_RemoteBatchIdString from MEEP_PaymentFile where MEEP_PmtFileRcdId = @f", ("@f", fileId)).Single();
            // A non-empty remote batch id shows that the upload was accepted.
            Assert.NotEqual("", row[2]);
            var xml = File.ReadAllText(Path.Combine((string)row[0], (string)row[1]));
            Assert.Contains($"<ReferenceNumber>T{fileId}-GLOBEX</ReferenceNumber>", xml);
            Assert.Contains("<InvoiceAmountToPay>80.00</InvoiceAmountToPay>", xml);
            Assert.Contains("<InvoiceComments>Unapplied payment</InvoiceComments>", xml);
        }

        [Fact]
        public void N3_ProcessResponseUpdatesThePaymentsFromTheReturnFile()
        {
            int fileId = s.NewFile("NVP-OPER", ("ACME", 125.5m), ("INITECH", 40m));
            // Send returns the processor it used together with an error that is null on success.
            // That same processor is passed to Process.
            var (processor, error) = s.Send("Nvoicepay", fileId);
            Assert.Null(error);
            Assert.True(s.Process(processor, fileId, out string message), message);
            var payments = s.Payments(fileId);
            // Row 0 is expected to be the first vendor given to NewFile. Method and funding type
            // are compared as shorts because smallint columns come back as short.
            Assert.Equal(new object[] { "ACME", (short)PaymentMethod.VirtualCard, (short)FundingType.Individual }, payments[0].Take(3));
            Assert.StartsWith("P", (string)payments[0][4]);
            Assert.Equal(new DateTime(2026, 12, 20), payments[0][5]);
            Assert.Equal(125.5m, payments[0][6]);
            Assert.Equal((short)PaymentMethod.Check, payments[1][1]);
            Assert.NotEqual(payments[0][4], payments[1][4]);
            Assert.NotEqual("", s.PaymentFileRow(fileId)[3]);
        }

        [Fact]
        public void A2_A3_SendFileAndProcessResponse()
        {
            int fileId = s.NewFile("AVID-OPER", ("ACME", 60m), ("GLOBEX", 15.25m));
            var (processor, error) = s.Send("Avid", fileId, "de-DE");
            Assert.Null(error);
            // The remote batch id joins TEST, the company and the file id, so file 42 would give
            // TEST-TWO-42.
            Assert.Equal($"TEST-TWO-{fileId}", s.PaymentFileRow(fileId)[2]);
            // The sent file is found under the company's outbound path joined with the stored file
            // name. Under de-DE the amount must still read 15.25.
            string sent = Path.Combine((string)s.Scalar("select MEEP_OutPathPaymentFile from MEEP_Company_SETP"), (string)s.Scalar("select MEEP_PaymentFileName from MEEP_PaymentFile where MEEP_PmtFileRcdId = @f", ("@f", fileId)));
            Assert.Contains("<NetAmount>15.25</NetAmount>", File.ReadAllText(sent));
            Assert.True(s.Process(processor, fileId, out string message), message);
            Assert.True((int)s.PaymentFileRow(fileId)[4] > 1000);
            var payments = s.Payments(fileId);
            Assert.Equal(new object[] { "ACME", (short)PaymentMethod.VCC, (short)FundingType.Accounting }, payments[0].Take(3));
            Assert.True((int)payments[0][3] > 0);
            Assert.Equal((short)PaymentMethod.ePayment, payments[1][1]);
            Assert.Equal(15.25m, payments[1][6]);
        }

        [Fact]
        public void N5_RemoteIdsListTheConfiguredOnes()
        {
            var ids = StandIns.Create<IRemoteIdManager>("Nvoicepay").GetRemoteIdList(s.ConnectionString, StandIns.Company);
            // The empty remote id is expected in the list together with configured ones such as
            // EAST.
            Assert.Contains("", ids);
            Assert.Contains("EAST", ids);
        }

        [Fact]
        public void N6_A5_ReportsComeFromTheProvider()
        {
            // Three vendors are sent so each report can be checked against a different one. The
            // outstanding checks report lists one vendor, and the card report lists another while
            // leaving out a third. The vendor payment method report returns JSON that names a
            // vendor's method.
            int fileId = s.NewFile("NVP-OPER", ("ACME", 11m), ("GLOBEX", 12m), ("INITECH", 13m));
            Assert.Null(s.Send("Nvoicepay", fileId).Result);
            DateTime from = new DateTime(2026, 12, 1), to = new DateTime(2026, 12, 31);
            var reports = StandIns.Create<IReportHandler>("Nvoicepay");
            Assert.Contains($"T{fileId}-INITECH", reports.OutstandingChecksReportAsync(s.ConnectionString, StandIns.Company, from, to, CancellationToken.None, 10).Result);
            var mastercard = reports.UnprocessedNvpMastercardTransactionsReportAsync(s.ConnectionString, StandIns.Company, from, to, CancellationToken.None, 10).Result;
            Assert.Contains($"T{fileId}-ACME", mastercard);
            Assert.DoesNotContain($"T{fileId}-GLOBEX", mastercard);
            Assert.Contains("\"CustomerVendorID\":\"GLOBEX\",\"CustomerVendorName\":\"Globex Corporation\",\"PaymentMethod\":\"ACH\"", reports.VendorPaymentMethodAsync(s.ConnectionString, StandIns.Company, from, to, CancellationToken.None, 10).Result);
            // Passing from and to in reverse order is expected to make the report end as Failed.
            // The task must finish within 30 seconds and return text ending with that status
            // rather than throw.
            var failed = reports.OutstandingChecksReportAsync(s.ConnectionString, StandIns.Company, to, from, CancellationToken.None, 10);
            Assert.True(failed.Wait(TimeSpan.FromSeconds(30)), "The failed report is still polled.");
            Assert.EndsWith("ended with status Failed", failed.Result);

            var avid = StandIns.Create<IReportHandler>("Avid");
            // The other connector's handler is expected to return an empty string for this report.
            Assert.Equal("", avid.OutstandingChecksReportAsync(s.ConnectionString, StandIns.Company, from, to, CancellationToken.None, 10).Result);
        }

        [Theory]
        [InlineData("Nvoicepay", 5)]
        [InlineData("Avid", 4)]
        public void N7_A7_VendorEnrollment(string connector, int enrolled)
        {
            // Enrollments are cleared so the counts below see only what this import creates. The
            // expected count depends on the connector, and the OLDCO row is expected for one
            // connector and not the other.
            s.Execute("delete MEEP_VendorEnrollment");
            var vendors = StandIns.Create<IVendorManagement>(connector);
            var company = new CompanyConfiguration();
            // GetCompanyDetails fills the configuration from an open connection, which is disposed
            // right after the call.
            using (var conx = s.Open()) company.GetCompanyDetails(conx, StandIns.Company);
            Assert.True(vendors.ImportPendingEnrollments(s.ConnectionString, company, false, out string message), message);
            Assert.Equal(enrolled, Convert.ToInt32(s.Scalar("select count(*) from MEEP_VendorEnrollment where MEEP_EnrollmentStatus = 2 and MEEP_ConfigurationId = 1")));
            Assert.Equal(connector == "Avid" ? 0 : 1, Convert.ToInt32(s.Scalar("select count(*) from MEEP_VendorEnrollment where VENDORID = 'OLDCO'")));
            // Generating the master file is expected to move every enrolled row from status 2 to
            // status 1, so the same count is checked again under the new status.
            Assert.True(vendors.GenerateMasterFile(s.ConnectionString, StandIns.Company, true, out message), message);
            Assert.Equal(enrolled, Convert.ToInt32(s.Scalar("select count(*) from MEEP_VendorEnrollment where MEEP_EnrollmentStatus = 1")));
        }

        [Theory]
        [InlineData("Nvoicepay", "-1,-2", -2)]
        [InlineData("Avid", "-1", 0)]
        public void N8_A8_RemoteBankAccounts(string connector, string accounts, int bulkCheckbook)
        {
            // The STALE checkbook is recreated pointing at account 99, which no rebuilt remote
            // account has. UpdateCheckbooks is therefore expected to reset it to 0.
            s.Execute("delete MEEP_ConfigCheckbook_SETP where CHEKBKID = 'STALE' insert into MEEP_ConfigCheckbook_SETP (CHEKBKID, MEEP_Bank_Account_Id) values ('STALE', 99)");
            // NVP-BULK is set to -2 before the rebuild. It keeps -2 where the rebuilt table holds
            // -2 ("-1,-2"), and falls to 0 where the table holds only -1.
            s.Execute("update MEEP_ConfigCheckbook_SETP set MEEP_Bank_Account_Id = -2 where CHEKBKID = 'NVP-BULK'");
            var bank = StandIns.Create<IRemoteBankAccount>(connector);
            using (var conx = s.Open())
            using (var cmd = conx.CreateCommand())
            {
                // Both calls share one command on one open connection. The remote account table is
                // rebuilt before the checkbooks are updated.
                bank.RebuildRemoteBankAccountsTable(new CompanyConfiguration { DatabaseName = StandIns.Company }, cmd);
                bank.UpdateCheckbooks(cmd);
            }
            Assert.Equal(accounts, string.Join(",", s.Rows("select MEEP_Bank_Account_Id from MEEP_RemoteBankAcc_MSTR order by MEEP_Bank_Account_Id desc").Select(r => r[0])));
            Assert.Equal(0, s.Scalar("select MEEP_Bank_Account_Id from MEEP_ConfigCheckbook_SETP where CHEKBKID = 'STALE'"));
            Assert.Equal(bulkCheckbook, s.Scalar("select MEEP_Bank_Account_Id from MEEP_ConfigCheckbook_SETP where CHEKBKID = 'NVP-BULK'"));
            // Restores -2 so later tests that use the bulk checkbook find the value they expect.
            s.Execute("update MEEP_ConfigCheckbook_SETP set MEEP_Bank_Account_Id = -2 where CHEKBKID = 'NVP-BULK'");
        }

        [Theory]
        [InlineData("Nvoicepay")]
        [InlineData("Avid")]
        public void N9_A6_VirtualCardsRefuseCancelAndHaveNothingElseToDo(string connector)
        {
            var vcard = StandIns.Create<IVcardHandler>(connector);
            var company = new CompanyConfiguration { DatabaseName = StandIns.Company };
            // Both connectors refuse to cancel a card with the same message. Each pending-work
            // method is expected to return true with nothing to do, and the last one to leave an
            // empty message.
            Assert.Equal("Unable to cancel this payment", vcard.CancelCard(s.ConnectionString, StandIns.Company, 1));
            Assert.True(vcard.ProcessPendingStatusChanges(s.ConnectionString, company, out _));
            Assert.True(vcard.ProcessPendingOperationFiles(s.ConnectionString, company, out _));
            Assert.True(vcard.ProcessPendingInvoiceFiles(s.ConnectionString, company, out _));
            Assert.True(vcard.ProcessRetryInvoiceFiles(s.ConnectionString, company, out string message));
            Assert.Equal("", message);
        }

        [Fact]
        public void N10_ReadyBatchIsActualizedInTheBackgroundAndRefusalsAreLogged()
        {
            // Actualizing happens in the background, so after processing the provider's admin
            // endpoint is polled until it lists the batch id.
            int fileId = s.NewFile("NVP-OPER", ("INITECH", 9m));
            var (processor, _) = s.Send("Nvoicepay", fileId);
            Assert.True(s.Process(processor, fileId, out string message), message);
            var batchId = (string)s.PaymentFileRow(fileId)[2];
            using (var http = new HttpClient())
                Assert.True(StandIns.WaitFor(() => http.GetStringAsync(s.ProviderUrl + "/rps/admin/actualized").Result.Contains(batchId)));
            // An unknown batch id makes ActualizePayments return false and write exactly one
            // diagnostic log row that names the batch.
            Assert.False(RPSSharedServiceManager.ActualizePayments(s.CompanyConnectionString, "no-such-batch"));
            Assert.Equal(1, Convert.ToInt32(s.Scalar("select count(*) from MEEP_DiagnosticLog where MEEP_IncidentText = 'Batch no-such-batch is not known.'")));
        }
    }
}
