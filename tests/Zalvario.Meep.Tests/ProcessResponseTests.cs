using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using Xunit;
using AvidConfiguration = Zalvario.Meep.Connector.Avid.Configuration;
using AvidHttp = Zalvario.Meep.Connector.Avid.Http.HttpConnector;

namespace Zalvario.Meep.Tests
{
    /// <summary>
    /// The branches that sending and processing rest on: the two passes and the lock, each remote
    /// status, bulk funding, and the refusals.
    /// </summary>
    [Collection("StandIns")]
    public class ProcessResponseTests
    {
        private readonly StandIns s;

        public ProcessResponseTests(StandIns standIns)
        {
            s = standIns;
        }

        /// <summary>
        /// The key is the connection string rebuilt with the company as initial catalog and MARS
        /// on. The lock assertions below only hold if this equals the key the processor uses.
        /// </summary>
        private string LockKey => new SqlConnectionStringBuilder(s.ConnectionString) { InitialCatalog = StandIns.Company, MultipleActiveResultSets = true }.ToString();

        /// <summary>
        /// Posts with no body to a provider admin path and throws unless the reply has a success
        /// status.
        /// </summary>
        private void Post(string path)
        {
            using (var http = new HttpClient())
                http.PostAsync(s.ProviderUrl + path, null).Result.EnsureSuccessStatusCode();
        }

        [Fact]
        public void ProcessResponseRunsInTwoPassesUnderTheLock()
        {
            int fileId = s.NewFile("NVP-OPER", ("GLOBEX", 10m));
            var (processor, _) = s.Send("Nvoicepay", fileId);

            // While the test holds the lock, the first call returns false with an empty message.
            Assert.True(ConcurrencyController.GetExclusiveAccess(LockKey));
            Assert.False(processor.ProcessResponse(s.ConnectionString, StandIns.Company, fileId, out string message));
            Assert.Equal("", message);

            // A second call reports Running Async, and the lock is still taken while that work
            // runs.
            Assert.False(processor.ProcessResponse(s.ConnectionString, StandIns.Company, fileId, out message));
            Assert.Equal("Running Async", message);
            Assert.False(ConcurrencyController.GetExclusiveAccess(LockKey));
            // Polls until a call returns false with some other message. Afterwards the file
            // message says the batch is being processed, and the lock can be taken again.
            Assert.True(StandIns.WaitFor(() => !processor.ProcessResponse(s.ConnectionString, StandIns.Company, fileId, out message) && message != "Running Async"));
            Assert.Equal("Batch is being processed", s.PaymentFileRow(fileId)[1]);
            Assert.True(ConcurrencyController.GetExclusiveAccess(LockKey));
            // Released here so the normal Process call below can take it.
            ConcurrencyController.ReleaseExclusiveAccess(LockKey);

            Assert.True(s.Process(processor, fileId, out message), message);

            // A second file is canceled while its background pass runs. The pass is then expected
            // to end with an empty message and leave the lock free.
            fileId = s.NewFile("NVP-OPER", ("GLOBEX", 10m));
            processor = s.Send("Nvoicepay", fileId).Processor;
            Assert.False(processor.ProcessResponse(s.ConnectionString, StandIns.Company, fileId, out message));
            Assert.Equal("Running Async", message);
            s.Execute("update MEEP_PaymentFile set MEEP_FileStatus = @s where MEEP_PmtFileRcdId = @f", ("@s", (int)FileStatus.Canceled), ("@f", fileId));
            Assert.True(StandIns.WaitFor(() => !processor.ProcessResponse(s.ConnectionString, StandIns.Company, fileId, out message) && message == ""));
            Assert.True(ConcurrencyController.GetExclusiveAccess(LockKey));
            ConcurrencyController.ReleaseExclusiveAccess(LockKey);
        }

        [Theory]
        [InlineData("Nvoicepay", "NVP-OPER", FileStatus.InProcess)]
        [InlineData("Avid", "AVID-OPER", FileStatus.Processing)]
        public void AnUnknownBatchIsNotAccessible(string connector, string checkbook, FileStatus status)
        {
            int fileId = s.NewFile(checkbook, ("GLOBEX", 10m));
            // A made-up remote batch id in a sent status is expected to keep that status and store
            // the message that the batch is not accessible. Polling is needed because the message
            // is written by the background pass.
            s.Execute("update MEEP_PaymentFile set MEEP_RemoteBatchIdString = 'no-such-batch', MEEP_FileStatus = @s where MEEP_PmtFileRcdId = @f", ("@s", (int)status), ("@f", fileId));
            var processor = StandIns.Create<IPaymentProcessor>(connector);
            Assert.True(StandIns.WaitFor(() => !processor.ProcessResponse(s.ConnectionString, StandIns.Company, fileId, out _) && (string)s.PaymentFileRow(fileId)[1] == "Batch is not accessible"));
            Assert.Equal(new object[] { (short)status, "Batch is not accessible" }, s.PaymentFileRow(fileId).Take(2));
        }

        [Fact]
        public void NvoicepayBatchThatFailsTheProvidersValidationIsRejected()
        {
            // A zero amount passes the upload, but processing is expected to reject the batch with
            // the validation message while keeping the remote batch id.
            int fileId = s.NewFile("NVP-OPER", ("GLOBEX", 0m));
            var (processor, error) = s.Send("Nvoicepay", fileId);
            Assert.Null(error);
            Assert.True(s.Process(processor, fileId, out string message), message);
            var file = s.PaymentFileRow(fileId);
            Assert.Equal(new object[] { (short)FileStatus.Rejected, "Batch failed validation. Check the portal for more info." }, file.Take(2));
            Assert.NotEqual("", file[3]);
        }

        [Fact]
        public void AvidBatchWhosePaymentsAreAllRefusedIsInvalid()
        {
            var config = AvidConfiguration.GetAndValidateConfiguration(s.ConnectionString, StandIns.Company).Result;
            // A hand-written batch is uploaded straight through the HTTP connector, and a new file
            // row in Processing is then pointed at its id. Processing therefore reads that batch's
            // results and is expected to leave the file Invalid.
            string xml = "<PaymentBatch><Batch><Id>REFUSED-1</Id></Batch><Payer><Bank><Payee><Id>ACME</Id><RemitAddress><Line1>1 Main</Line1></RemitAddress>" +
                         "<Payment><ExternalId>TWO-1</ExternalId><Number>1</Number><Date>2026-12-20</Date><Amount>5</Amount></Payment></Payee></Bank></Payer></PaymentBatch>";
            Assert.True(AvidHttp.SendPaymentBatch(config, xml, out string result), result);
            int fileId = s.NewFile("AVID-OPER", ("ACME", 5m));
            s.Execute("update MEEP_PaymentFile set MEEP_RemoteBatchIdString = 'REFUSED-1', MEEP_FileStatus = @s where MEEP_PmtFileRcdId = @f", ("@s", (int)FileStatus.Processing), ("@f", fileId));
            Assert.True(s.Process(StandIns.Create<IPaymentProcessor>("Avid"), fileId, out string message), message);
            Assert.Equal((short)FileStatus.Invalid, s.PaymentFileRow(fileId)[0]);
        }

        [Theory]
        [InlineData("Nvoicepay", "NVP-OPER", "/corpay/admin/voidBatch?id=", FileStatus.VoidByProvider)]
        [InlineData("Avid", "AVID-OPER", "/avid/admin/voidBatch?externalId=", FileStatus.Voided)]
        public void BatchVoidedOnThePortalIsVoided(string connector, string checkbook, string voidPath, FileStatus voided)
        {
            int fileId = s.NewFile(checkbook, ("INITECH", 20m));
            var (processor, error) = s.Send(connector, fileId);
            Assert.Null(error);
            Post(voidPath + s.PaymentFileRow(fileId)[2]);
            Assert.True(s.Process(processor, fileId, out string message), message);
            Assert.Equal(new object[] { (short)voided, "Batch voided on the portal" }, s.PaymentFileRow(fileId).Take(2));
        }

        [Fact]
        public void BulkFundedCheckbookGetsOneBulkPayment()
        {
            // Account -2 on the checkbook makes its payments bulk funded. One bulk row is expected
            // to sum them: 300 + 200.5 = 500.5 over 2 payments.
            s.Execute("update MEEP_ConfigCheckbook_SETP set MEEP_Bank_Account_Id = -2 where CHEKBKID = 'NVP-BULK'");
            int fileId = s.NewFile("NVP-BULK", ("INITECH", 300m), ("GLOBEX", 200.5m));
            var (processor, error) = s.Send("Nvoicepay", fileId);
            Assert.Null(error);
            Assert.True(s.Process(processor, fileId, out string message), message);
            Assert.All(s.Payments(fileId), p => Assert.Equal((short)FundingType.Bulk, p[2]));
            Assert.Equal(new object[] { "NVP-BULK", 500.5m, 2 }, s.Rows("select CHEKBKID, MEEP_PaymentAmount, MEEP_PaymentCount from MEEP_BulkPayment where MEEP_PmtFileRcdId = @f", ("@f", fileId)).Single());
        }

        [Fact]
        public void NvoicepayRefusalsMarkTheFileForARetry()
        {
            // Adds remote id NORTH with a company the provider does not know, plus a checkbook and
            // bank record that use it, to cover a second kind of refusal.
            s.WriteNvoicepayConfig("NORTH", "corpay-secret", "NOBODY");
            Assert.True(StandIns.Create<IDeployment>("Nvoicepay").CreateResources(s.CompanyConnectionString, out string deployMessage), deployMessage);
            s.Execute("delete MEEP_ConfigCheckbook_SETP where CHEKBKID = 'NVP-NORTH' delete CM00100 where CHEKBKID = 'NVP-NORTH'" +
                      " insert into CM00100 (CHEKBKID, CMPANYID, LOCATNID, BANKID, CURNCYID) values ('NVP-NORTH', 1, 'HQ', 'FIRSTBANK', 'Z-US$')" +
                      " insert into MEEP_ConfigCheckbook_SETP (CHEKBKID, MEEP_RemoteId, MEEP_Bank_Account_Id) values ('NVP-NORTH', 'NORTH', -1)");
            var cases = new[]
            {
                (s.NewFile("NVP-EAST", ("ACME", 5m)), "Unable to get a valid access token. Ensure that the Corpay portal is available and that Corpay Configuration is correct."),
                (s.NewFile("NVP-NORTH", ("ACME", 5m)), "Company NOBODY is not known."),
                (s.NewFile("NVP-OPER", ("HOOLI", 5m)), "Vendor HOOLI: primary address Line 1 is missing"),
            };
            foreach (var (fileId, expected) in cases)
            {
                Assert.StartsWith(expected, s.Send("Nvoicepay", fileId).Result);
                var file = s.PaymentFileRow(fileId);
                Assert.Equal((short)FileStatus.ResponseProcessed, file[0]);
                Assert.StartsWith(expected, (string)file[1]);
                Assert.Equal("", file[2]);
            }
        }

        [Fact]
        public void AvidRefusalsMarkTheFileInError()
        {
            // A zero-amount payment is refused before upload. Sending an accepted file a second
            // time is refused as a duplicate. Both refusals leave the file in Error with the
            // message stored.
            int zero = s.NewFile("AVID-OPER", ("ACME", 0m));
            Assert.Equal("Vendor ACME: $0 payments cannot be processed", s.Send("Avid", zero).Result);
            Assert.Equal((short)FileStatus.Error, s.PaymentFileRow(zero)[0]);

            int fileId = s.NewFile("AVID-OPER", ("GLOBEX", 7m));
            Assert.Null(s.Send("Avid", fileId).Result);
            Assert.Equal($"Batch TEST-TWO-{fileId} was already received.", s.Send("Avid", fileId).Result);
            Assert.Equal(new object[] { (short)FileStatus.Error, $"Batch TEST-TWO-{fileId} was already received." }, s.PaymentFileRow(fileId).Take(2));
        }
    }
}
