/*
 * Sends a payment batch to the payment provider and later polls the provider for the batch's
 * outcome, writing results back to the company database. SendFile loads configuration and the
 * batch, serializes it to XML, keeps a local copy, uploads it and hands the upload response to the
 * batch. ProcessResponse is called repeatedly: one call starts an asynchronous status request and
 * keeps it in a field, later calls report it as still running until it completes, and the call
 * that finds it finished passes the result to ProcessBatchStatusResponse. That method saves the
 * JSON response, records where it was saved and updates file and payment statuses. An
 * exclusive-access lock is taken before the status request starts and is released once no request
 * is outstanding.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Zalvario.Meep.Connector.Nvoicepay.Http;
using Newtonsoft.Json.Linq;

namespace Zalvario.Meep.Connector.Nvoicepay
{
    internal class NvoicepayPaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Outstanding status request shared across ProcessResponse calls. Null means no request is
        /// in flight, so the next call may start one. Non-null means the request has been started
        /// and the exclusive-access lock is still held.
        /// </summary>
        private Task<BatchStatusResponse> _batchStatusResponseTask;
        
        /// <summary>
        /// Used as the IncidentOrigin of diagnostic log entries written when a step of response
        /// processing fails.
        /// </summary>
        const string ProcessPaymentResponseFile = "Process Nvoicepay Payment Response File";
        /// <summary>
        /// Returned through errorMessage to tell the caller that a status request is still
        /// outstanding, so it should call again later.
        /// </summary>
        const string RunningAsync = "Running Async";

        /// <summary>
        /// Makes the POST call to create the batch. 
        /// Possible results are returned via the out param result.
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="dbName"></param>
        /// <param name="fileId"></param>
        /// <param name="result"></param>
        /// <returns>true if successful, false otherwise</returns>
        public bool SendFile(string connectionString, string dbName, int fileId, out string result, out string filePath)
        {
            // Becomes true only after the provider accepts the upload. From then on, a failure in
            // ProcessUploadResponse does not overwrite the file status set during upload handling.
            var fileStatusHasBeenSet = false;
            // Make sure the connection string has MultipleActiveResultSets = true
            var builder = new SqlConnectionStringBuilder(connectionString);
            // The original catalog is kept as the GP database before the builder is switched to
            // dbName. Batch.Get receives both names.
            var gpDb = builder.InitialCatalog;
            builder.InitialCatalog = dbName;
            builder.MultipleActiveResultSets = true;
            connectionString = builder.ToString();

            try
            {
                using (var conx = ConnectionFactory.GetConnection(connectionString))
                {
                    conx.Open();

                    var remoteId = Configuration.GetRemoteId(conx, fileId);

                    var config = new Configuration(remoteId);
                    if (!config.GetAndValidateConfiguration(connectionString, dbName, out var message))
                        throw new Exception(message);

                    var batch = Batch.Get(conx, fileId, dbName, gpDb, config.Company.FunctionalCurrencyCode);
                    if (!batch.Payments.Any())
                        throw new Exception("There are no payments to process");

                    var validationMessages = new List<string>();
                    if (!batch.Validate(validationMessages))
                        throw new Exception(string.Join("\n", validationMessages));

                    // The name joins the sanitized batch id, the sanitized database name, a local
                    // yyyyMMddHHmmss stamp and the file id. It ends in .xml. The same name is
                    // written to disk and sent with the upload.
                    var fileName = $"{Utils.ToFileName(batch.GpBatchId)}-{Utils.ToFileName(dbName)}-{DateTime.Now:yyyyMMddHHmmss}-{fileId}.xml";
                    var outPath = config.Company.OutPathPaymentFile;
                    Directory.CreateDirectory(outPath);
                    filePath = Path.Combine(outPath, fileName);

                    using (var memoryStream = new MemoryStream())
                    {
                        if (!batch.Serialize(out var doc, out message))
                            throw new Exception(message);
                        // The XML is saved once into memory so that the same bytes go both to the
                        // local file and to the provider.
                        doc.Save(memoryStream);
                        memoryStream.Position = 0;

                        // Write the file locally for support purposes
                        using (var outputStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                        {
                            memoryStream.WriteTo(outputStream);
                        }

                        // Writing the local copy leaves the stream positioned at its end, so it is
                        // rewound here. Without this the upload would read no bytes.
                        memoryStream.Position = 0;

                        var uploadBatchResponse = HttpConnector.SendPaymentBatch(config, fileName, memoryStream, out message);

                        // A null response or an unsuccessful one both end in the catch block. The
                        // message there is the one filled in by SendPaymentBatch or by
                        // IsSuccessful.
                        if (uploadBatchResponse == null || !uploadBatchResponse.IsSuccessful(out message))
                            throw new Exception(message);

                        fileStatusHasBeenSet = true;

                        // we don't have any more requests
                        batch.ProcessUploadResponse(conx, uploadBatchResponse, fileName, outPath);

                        result = "";
                        return true;
                    }
                }
            }
            catch (Exception exc)
            {
                // Any failure before the upload is accepted marks the file ResponseProcessed with
                // the exception text. It also clears filePath and returns false, so the caller
                // sees no output file.
                result = Utils.GetInnerMessage(exc);
                if (!fileStatusHasBeenSet)
                    PaymentFile.UpdateStatus(connectionString, fileId, FileStatus.ResponseProcessed, exc.Message);
                filePath = "";
                return false;
            }
        }

        /// <summary>
        /// Called on a timer to process the batch response.
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="dbName"></param>
        /// <param name="fileId"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        public bool ProcessResponse(string connectionString, string dbName, int fileId, out string errorMessage)
        {
            try
            {
                errorMessage = "";
                // Setup and database work happen only when no request is outstanding or the
                // outstanding one has finished. While the task is still running, control skips to
                // the RunningAsync return without opening a connection.
                if (_batchStatusResponseTask == null || _batchStatusResponseTask.IsCompleted)
                {
                    // Make sure the connection string has MultipleActiveResultSets = true
                    var builder = new SqlConnectionStringBuilder(connectionString) { InitialCatalog = dbName, MultipleActiveResultSets = true };
                    connectionString = builder.ToString();

                    using (var conx = ConnectionFactory.GetConnection(connectionString))
                    {
                        conx.Open();

                        conx.ChangeDatabase(dbName);

                        var remoteId = Configuration.GetRemoteId(conx, fileId);
                        var config = new Configuration(remoteId);
                        if (!config.GetAndValidateConfiguration(connectionString, dbName, out var cfgMessage))
                            throw new Exception(cfgMessage);

                        var paymentFile = PaymentFile.GetById(conx, fileId);
                        // A canceled file, or one with no remote batch id, drops any pending task
                        // and reports nothing. The finally block then releases the lock because
                        // the field is null.
                        if (paymentFile.Status == FileStatus.Canceled || string.IsNullOrWhiteSpace(paymentFile.RemoteBatchIdString))
                        {
                            _batchStatusResponseTask = null;
                            return false;
                        }

                        if (_batchStatusResponseTask == null)
                        {
                            // If another process holds exclusive access, this call returns without
                            // starting a request. The field stays null.
                            if (!ConcurrencyController.GetExclusiveAccess(connectionString))
                                return false;

                            // The task is stored without being awaited. The lock stays held
                            // because the finally block releases it only when the field is null.
                            _batchStatusResponseTask = HttpConnector.GetBatchResult(config, paymentFile.RemoteBatchIdString);

                            errorMessage = RunningAsync;
                            return false;
                        }
                        else
                        {
                            // A faulted task is cleared before the throw so that the next call
                            // starts a fresh request and the finally block releases the lock. Its
                            // inner exception message, if there is one, is what the catch block
                            // logs.
                            var exception = _batchStatusResponseTask.Exception;
                            if (exception != null)
                            {
                                _batchStatusResponseTask = null;

                                throw new Exception(exception.InnerException?.Message ?? exception.Message);
                            }

                            // The task is already complete here, so Result does not block.
                            // Clearing the field before processing lets the finally block release
                            // the lock whatever the processing returns.
                            var batchStatusResponse = _batchStatusResponseTask.Result;
                            _batchStatusResponseTask = null;
                            return ProcessBatchStatusResponse(fileId, ref errorMessage, batchStatusResponse, conx, paymentFile, config, connectionString);
                        }
                    }
                }

                errorMessage = RunningAsync;
                return false;
            }
            catch (Exception exc)
            {
                // Every failure is logged with the inner exception text, but the caller always
                // receives this fixed message and false.
                var message = "The payments are in process with the provider. A connection cannot be made with the provider now to determine the status. Click Redisplay to refresh the status later.";
                EventLogger.Write(message, Utils.GetInnerMessage(exc));
                errorMessage = message;
                return false;
            }
            finally
            {
                // The lock is released on every exit except the one that has just started a status
                // request.
                if (_batchStatusResponseTask == null) 
                    ConcurrencyController.ReleaseExclusiveAccess(connectionString);
            }
        }

        /// <summary>
        /// The method returns true only when the remote status represents a change and a response
        /// body is present. In that case the response is saved, its location recorded and the file
        /// or payments updated. Pending and NotFound only refresh the in-process status message and
        /// return false.
        /// </summary>
        private bool ProcessBatchStatusResponse(int fileId, ref string errorMessage, BatchStatusResponse batchStatusResponse,
            SqlConnection conx, PaymentFile paymentFile, Configuration config, string connectionString)
        {
            var status = batchStatusResponse.Status;
            var response = batchStatusResponse.Result;

            if (status == RemoteBatchStatus.NotFound)
            {
                PaymentFile.ConditionallyUpdateStatusMessage(conx, fileId, FileStatus.InProcess, "Batch is not accessible");
                return false;
            }

            if (status == RemoteBatchStatus.Ready)
            {
                new DiagnosticLog($"Running ProcessBatchStatusResponse for {status}")
                    .Log(EventLogEntryType.Information, DiagnosticLog.Destinations.EventLog, EventLogger.Verbosity.Detail);

                // For a Ready batch, actualizing payments runs on a background task that is not
                // awaited. Control then continues to the status-change check below rather than
                // returning.
                Task.Factory.StartNew(() =>
                {
                    RPSSharedServiceManager.ActualizePayments(connectionString, paymentFile.RemoteBatchIdString);
                });
            }

            if (status == RemoteBatchStatus.Pending)
            {
                PaymentFile.ConditionallyUpdateStatusMessage(conx, fileId, FileStatus.InProcess, "Batch is being processed");
                return false;
            }

            // StatusChanged filters out results the file already reflects. For example, Ready on a
            // file that is already Released returns false here, and so does Invalid on a file
            // already Rejected.
            if (!StatusChanged(paymentFile.Status, status) || response == null)
                return false; // payment status has not changed, or we don't have a response


            // The response is written to disk and its name and path are stored on the payment file
            // before any status update. A failure to record the reference is only logged.
            SaveResponseToFile(fileId, config, response, out var responseFileName, out string responseFilePath);
            RecordResponseFileReference(conx, fileId, responseFileName, responseFilePath, paymentFile.PaymentFileName);

            if (status == RemoteBatchStatus.Invalid)
            {
                PaymentFile.UpdateStatus(conx, fileId, FileStatus.Rejected, "Batch failed validation. Check the portal for more info.");
            }
            else if (status == RemoteBatchStatus.Voided)
            {
                PaymentFile.UpdateStatus(conx, fileId, FileStatus.VoidByProvider, "Batch voided on the portal");
            }
            else
            {
                // Every remaining status, in practice Ready, processes each payment in the
                // response. For bulk funding it then creates a single bulk payment.
                // CreateBulkPayment reuses errorMessage, so for bulk funding its message replaces
                // the one from individual payments.
                var fundingType = GetFundingType(conx, fileId);
                ProcessIndividualPayments(conx, fileId, fundingType, response, out errorMessage);

                if (fundingType == FundingType.Bulk)
                    CreateBulkPayment(conx, fileId, paymentFile.PaymentFileName, out errorMessage);
            }
            
            // True is returned even when payment handling reported errors. Those errors reach the
            // caller only through errorMessage.
            return true;
        }

        /// <remarks>
        /// Must match the CSS exactly.
        /// </remarks>
        public bool CanDoActionInStatus(BatchAction action, FileStatus fileStatus, out bool withPrompt)
        {
            // Each status allows a fixed set of actions. withPrompt is true only for InProcess,
            // and for View while Released. Canceled and Voided allow nothing, and an unlisted
            // status throws.
            switch (fileStatus)
            {
                case FileStatus.Received:
                    withPrompt = false;
                    return action == BatchAction.Release || action == BatchAction.View;
                case FileStatus.InProcess:
                    withPrompt = true;
                    return action == BatchAction.Release || action == BatchAction.ViewLog || action == BatchAction.View;
                case FileStatus.ResponseProcessed:
                    withPrompt = false;
                    return action == BatchAction.Release || action == BatchAction.ViewLog || action == BatchAction.View;
                case FileStatus.Released:
                    if (action == BatchAction.View)
                    {
                        withPrompt = true;
                        return true;
                    }
                    withPrompt = false;
                    return action == BatchAction.Cancel;
                case FileStatus.Rejected:
                    withPrompt = false;
                    return action == BatchAction.Release || action == BatchAction.View;
                case FileStatus.Canceled:
                case FileStatus.Voided:
                    withPrompt = false;
                    return false;
                case FileStatus.VoidByProvider:
                    withPrompt = false;
                    return action == BatchAction.ViewLog || action == BatchAction.View;
                default:
                    throw new ArgumentOutOfRangeException(nameof(fileStatus), fileStatus, null);
            }
        }

        /// <remarks>
        /// Must match the CSS exactly.
        /// </remarks>
        private bool StatusChanged(FileStatus paymentFileStatus, RemoteBatchStatus remoteStatus)
        {
            // Pending and NotFound never count as a change. The other statuses count as a change
            // unless the file already holds the matching local status. An unlisted remote status
            // throws, and ProcessResponse's catch block reports that as a connection problem.
            switch (remoteStatus)
            {
                case RemoteBatchStatus.Pending:
                    return false;
                case RemoteBatchStatus.Ready:
                    return paymentFileStatus != FileStatus.Released
                        && paymentFileStatus != FileStatus.Canceled;
                case RemoteBatchStatus.Invalid:
                    return paymentFileStatus != FileStatus.Rejected;
                case RemoteBatchStatus.Voided:
                    return paymentFileStatus != FileStatus.VoidByProvider;
                case RemoteBatchStatus.NotFound:
                    return false;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <remarks>
        /// JsonResponse must contain "PaymentsResponse" object, and it must contain at least 1 payment
        /// </remarks>
        private static bool BatchIsVoided(JObject jsonResponse)
        {
            return jsonResponse.SelectToken("$.PaymentsResponse.CustomReturnFile.Payments") == null
                && jsonResponse.SelectToken("$.PaymentsResponse.ReturnFile.Payments.Payment") == null;
        }

        /// <summary>
        /// Saves file reference info in the payment file record
        /// </summary>
        private static bool RecordResponseFileReference(SqlConnection conx, int fileId, string responseFileName, string responseFilePath, string paymentFileName)
        {
            // The trailing SELECT @@ROWCOUNT makes the UPDATE report how many rows it touched.
            // ExecuteScalar can then read that count as the first result.
            var sql = "update dbo.MEEP_PaymentFile" + Environment.NewLine +
                "    set MEEP_ResponseFileName = @ResponseFileName"        + Environment.NewLine +
                "      , MEEP_ResponseFilePath = @ResponseFilePath"        + Environment.NewLine +
                " WHERE MEEP_PmtFileRcdId = @fileId"                       + Environment.NewLine +
                " SELECT @@ROWCOUNT"                                       + Environment.NewLine;

            string message = "";

            try
            {
                using (var cmd = conx.CreateCommand())
                {
                    if (conx.State != ConnectionState.Open)
                        conx.Open();

                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@ResponseFileName", responseFileName);
                    cmd.Parameters.AddWithValue("@ResponseFilePath", responseFilePath);
                    cmd.Parameters.AddWithValue("@fileId", fileId);

                    var result = (int)cmd.ExecuteScalar();
                    // Exactly one row must match the file id. Zero or several rows are treated as
                    // a failure and logged, but not thrown.
                    if (result == 1)
                        return true;

                    message = $"Unexpected response when updating payment file:{result} rows affected.";
                    return false;
                }
            }
            catch (Exception exc)
            {
                message = exc.Message;
                return false;
            }
            finally
            {
                // The failure is logged in finally so that both the row-count path and the
                // exception path produce one diagnostic entry. A successful update leaves message
                // empty and logs nothing.
                if (!string.IsNullOrWhiteSpace(message))
                    new DiagnosticLog()
                    {
                        CreatedUser = CompanyConfiguration.GpUser,
                        IncidentOrigin = ProcessPaymentResponseFile,
                        IncidentCode = 0,
                        IncidentText = $"Unable to record process file name and path for batch {paymentFileName}: {message}",
                    }.Log();
            }
        }

        private static void SaveResponseToFile(int fileId, Configuration config, JObject response, out string responseFileName, out string responseFilePath)
        {
            // The name is Response_, a local yyyyMMddHHmmss stamp, a dash and the file id,
            // followed by .json. The directory is created first so the write does not fail on a
            // new install.
            responseFileName = $"Response_{DateTime.Now:yyyyMMddHHmmss}-{fileId}.json";
            responseFilePath = config.Company.InPathProcessedFiles;
            Directory.CreateDirectory(responseFilePath);
            File.WriteAllText(Path.Combine(responseFilePath, responseFileName), response.ToString());
        }

        /// <summary>
        /// Processes payments in the JSON response.
        /// </summary>
        private static void ProcessIndividualPayments(SqlConnection conx, int fileId, FundingType fundingType, JObject jsonResponse, out string message)
        {
            // Problems are keyed by response code, so only the first message of each distinct
            // non-zero code is kept. For example, codes 0, 5, 5 give one entry and that payment's
            // message. Codes 5 and 7 give "Multiple errors".
            var problems = new Dictionary<int, string>();

            foreach (NvoicepayPaymentStatus paymentStatus in NvoicepayPaymentStatus.GetPayments(jsonResponse))
            {
                var responseCode = Payment.HandleResponse(conx, fileId, fundingType, paymentStatus, out string paymentMessage);
                if (responseCode != 0 && !problems.ContainsKey(responseCode))
                    problems.Add(responseCode, paymentMessage);
            }

            if (problems.Count == 1)
                message = problems.Values.First();
            else if (problems.Count > 1)
                message = "Multiple errors";
            else
                message = "";
        }

        /// <summary>
        /// Creates a bulk payment from the batch voucher list.
        /// </summary>
        private static bool CreateBulkPayment(SqlConnection conx, int fileId, string paymentFileName, out string errorMessage)
        {
            // Starting from null lets a DBNull output from the procedure leave no error. In that
            // case the method returns true.
            errorMessage = null;

            try
            {
                using (var cmd = conx.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = Deployment.CreateBulkPayment;
                    cmd.Parameters.AddWithValue("@fileId", fileId);
                    // The procedure reports problems through this 255-character output parameter
                    // instead of by raising an error.
                    cmd.Parameters.Add(new SqlParameter()
                    {
                        ParameterName = "@errorMessage",
                        DbType = DbType.String,
                        Size = 255,
                        Direction = ParameterDirection.Output
                    });

                    cmd.ExecuteNonQuery();

                    if ((cmd.Parameters["@errorMessage"].Value != DBNull.Value))
                        errorMessage = (string)cmd.Parameters["@errorMessage"].Value;

                    return string.IsNullOrWhiteSpace(errorMessage);
                }
            }
            catch (Exception exc)
            {
                errorMessage = exc.Message;
                return false;
            }
            finally
            {
                // Both a procedure-reported message and an exception message are logged once from
                // finally, tagged with the payment file name.
                if (!string.IsNullOrWhiteSpace(errorMessage))
                    new DiagnosticLog()
                    {
                        CreatedUser = CompanyConfiguration.GpUser,
                        IncidentOrigin = ProcessPaymentResponseFile,
                        IncidentCode = 0,
                        IncidentText = $"Unable to create bulk payment for batch {paymentFileName}: {errorMessage}",
                    }.Log();
            }
        }

        private static FundingType GetFundingType(SqlConnection conx, int fileId)
        {
            // The query finds the bank account id configured on the checkbook of this payment
            // file. RemoteBankAccount stores the funding types as bank account ids -1 and -2.
            var sql = @"select  cb.MEEP_Bank_Account_Id" + Environment.NewLine +
                        "  from dbo.MEEP_ConfigCheckbook_SETP cb" + Environment.NewLine +
                        "join dbo.MEEP_PaymentFile pf on pf.CHEKBKID = cb.CHEKBKID" + Environment.NewLine +
                        " where pf.MEEP_PmtFileRcdId = @fileId" + Environment.NewLine;

            using (var cmd = conx.CreateCommand())
            {
                if (conx.State != ConnectionState.Open)
                    conx.Open();

                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@fileId", fileId);
                int id = (int)cmd.ExecuteScalar();
                // Only the Bulk id (-2) selects bulk funding. Any other account id, including -1,
                // is treated as individual funding.
                return (id == (int)RemoteBankAccount.AccountFundingType.Bulk) 
                    ? FundingType.Bulk 
                    : FundingType.Individual;
            }
        }
    }
}
