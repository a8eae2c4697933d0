/*
 * Sends a batch of payments to the remote payment service as an XML file, then polls the service
 * for the batch's outcome and records both steps in dbo.MEEP_PaymentFile. SendFile works
 * synchronously: it loads and validates the batch, writes the XML to the configured out folder,
 * posts it, and stores either the file name and remote batch ID or an Error status.
 * ProcessResponse must be called repeatedly. Across calls it steps through two cached tasks, first
 * the configuration load and then the batch fetch, returning false with "Running Async" while one
 * is pending. Once the fetch completes, ProcessBatchStatusResponse saves the JSON reply and
 * updates the file and payment statuses.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Zalvario.Meep.Connector.Avid.Http;
using Newtonsoft.Json;

namespace Zalvario.Meep.Connector.Avid
{
	internal class AvidPaymentProcessor : IPaymentProcessor
	{
		/// <summary>
		/// Instance state carried between ProcessResponse calls. Null means the step has not
		/// started. Both fields are cleared after a completed or failed fetch, and exclusive access
		/// stays held while the fetch field is non-null.
		/// </summary>
		private Task<BatchStatusResponse> _batchStatusResponseTask;
		private Task<Configuration> _getConfigurationTask;

		private const string ProcessPaymentResponseFile = "Process AvidXchange Payment Response File";
		private const string RunningAsync = "Running Async";

		#region IPaymentProcessor

		/// <summary>
		/// Send the payment file to the service.
		/// </summary>
		/// <param name="connectionString">The Great Plains database connection string.</param>
		/// <param name="dbName">The Zalvario company database name.</param>
		/// <param name="fileId">The Payment File ID to be processed.</param>
		/// <param name="result">The result of the process.</param>
		/// <param name="filePath">The location of the payment file created.</param>
		/// <returns>True if the payment file was successfully sent.</returns>
		public bool SendFile(string connectionString, string dbName, int fileId, out string result, out string filePath)
		{
			var paymentFileSent = false;

			// Points the connection at the company database with MARS enabled. The catch below
			// also uses this rebuilt string when it marks the file as Error.
			var builder = new SqlConnectionStringBuilder(connectionString) { InitialCatalog = dbName, MultipleActiveResultSets = true };
			connectionString = builder.ToString();

			try
			{
				// Blocks until the configuration load finishes. A failure there lands in the catch
				// and marks the file as Error.
				var config = Configuration.GetAndValidateConfiguration(connectionString, dbName).Result;

				using (var conx = ConnectionFactory.GetConnection(connectionString))
				{
					conx.Open();

					var avidOutBatch = AvidOutBatch.Get(conx, fileId, dbName);

					// An empty batch throws, so the catch stores this text as the file's error
					// message.
					if (!avidOutBatch.Payments.Any())
					{
						throw new Exception("There are no payments to process");
					}

					var validationErrors = new List<string>();
					// Validate fills the list, and all its messages are joined with newlines into
					// a single exception message.
					if (!avidOutBatch.Validate(validationErrors))
					{
						throw new Exception(string.Join("\n", validationErrors));
					}

					// The timestamp is to the second, followed by the file ID, giving for example
					// Payment_<yyyyMMddHHmmss>-42.xml for file 42.
					var paymentFileName = string.Format("Payment_{0:yyyyMMddHHmmss}-{1}.xml", DateTime.Now, fileId);
					var paymentFilePath = config.Company.OutPathPaymentFile;
					Directory.CreateDirectory(paymentFilePath);
					filePath = Path.Combine(paymentFilePath, paymentFileName);

					using (var memory = new MemoryStream())
					{
						// A failed serialization throws with Serialize's own message. The same
						// result variable is later overwritten by the HTTP call.
						if (!avidOutBatch.Serialize(out var xmlDocument, out result)) throw new Exception(result);

						xmlDocument.Save(memory);
						memory.Position = 0;

						// FileMode.Create overwrites an existing file of the same name.
						using (var file = new FileStream(filePath, FileMode.Create, FileAccess.Write))
						{
							memory.WriteTo(file);
						}

						// Rewinds after the file write so the reader sees the XML from its first
						// byte; otherwise ReadToEnd would return an empty string.
						memory.Position = 0;

						var reader = new StreamReader(memory);
						// The out result carries the service's reply text, which becomes the
						// stored error message when the send fails.
						paymentFileSent = HttpConnector.SendPaymentBatch(config, reader.ReadToEnd(), out result);

						if (!paymentFileSent)
						{
							PaymentFile.UpdateStatus(conx, fileId, FileStatus.Error, result);
						}
						else
						{
							// Saves the file name, the path and the batch's remote ID string,
							// which ProcessResponse later needs to fetch the batch.
							RecordFileSent(conx, fileId, filePath, paymentFileName, avidOutBatch.BatchId);
						}

						return paymentFileSent;
					}
				}
			}
			catch (Exception ex)
			{
				// If the send succeeded and a later step threw, for example in RecordFileSent, the
				// file is not marked Error, although false is still returned.
				if (!paymentFileSent)
				{
					// This overload takes the connection string because the local connection may
					// never have been opened.
					PaymentFile.UpdateStatus(connectionString, fileId, FileStatus.Error, ex.Message);
				}

				result = ex.Message;
				filePath = "";
				return false;
			}
		}

		/// <summary>
		/// Processes the payment file response from service, if available.
		/// This method is invoked by the service's Timer thread after a send payment file action was triggered
		/// </summary>
		/// <param name="connectionString">The Great Plains database connection string.</param>
		/// <param name="dbName">The Zalvario database name.</param>
		/// <param name="fileId">The Payment File ID to be processed.</param>
		/// <param name="errorMessage">The result of the process.</param>
		/// <returns>True if the payment file response was successfully processed.</returns>
		public bool ProcessResponse(string connectionString, string dbName, int fileId, out string errorMessage)
		{
			try
			{
				errorMessage = "";
				// New work starts only when no fetch is outstanding or the outstanding one has
				// finished. Otherwise control falls through to the "Running Async" return below.
				if (_batchStatusResponseTask == null || _batchStatusResponseTask.IsCompleted)
				{
					var builder = new SqlConnectionStringBuilder(connectionString) { InitialCatalog = dbName, MultipleActiveResultSets = true };
					connectionString = builder.ToString();

					if (_getConfigurationTask == null)
					{
						// The first call only starts the configuration load and returns. The next
						// call inspects the task.
						_getConfigurationTask = Configuration.GetAndValidateConfiguration(connectionString, dbName);

						errorMessage = RunningAsync;
						return false;
					}

					if (!_getConfigurationTask.IsCompleted)
					{
						errorMessage = RunningAsync;
						return false;
					}

					if (_getConfigurationTask.Exception != null)
					{
						var ex = _getConfigurationTask.Exception;
						// Clearing the task lets the next call restart the load. The rethrown
						// AggregateException is turned into a message by Utils.GetInnerMessage in
						// the catch.
						_getConfigurationTask = null;
						throw ex;
					}

					var config = _getConfigurationTask.Result;

					using (var conx = ConnectionFactory.GetConnection(connectionString))
					{
						conx.Open();
						// Switches to the company database named by the loaded configuration
						// before reading the payment file.
						conx.ChangeDatabase(config.Company.DatabaseName);
						var paymentFile = PaymentFile.GetById(conx, fileId);

						if (_batchStatusResponseTask == null)
						{
							// Exclusive access must be obtained before a fetch starts. If it is
							// refused, false is returned with an empty message.
							if (!ConcurrencyController.GetExclusiveAccess(connectionString))
							{
								return false;
							}

							// A file with no remote batch ID string has nothing to fetch on the
							// service, so false is returned with an empty message.
							if (string.IsNullOrWhiteSpace(paymentFile.RemoteBatchIdString))
							{
								return false;
							}

							// Storing the task keeps exclusive access held, because the finally
							// block releases it only when this field is null.
							_batchStatusResponseTask = HttpConnector.FetchBatch(config, paymentFile.RemoteBatchIdString);

							errorMessage = RunningAsync;
							return false;
						}

						// A failed fetch clears both tasks, so the next call starts over from the
						// configuration load. The inner exception's message is preferred when
						// there is one.
						var exception = _batchStatusResponseTask.Exception;
						if (exception != null)
						{
							_getConfigurationTask = null;
							_batchStatusResponseTask = null;
							throw new Exception(exception.InnerException?.Message ?? exception.Message);
						}

						var batchStatusResponse = _batchStatusResponseTask.Result;
						// Both tasks are cleared before processing, so the finally block releases
						// access and the next call begins a fresh cycle.
						_getConfigurationTask = null;
						_batchStatusResponseTask = null;

						return ProcessBatchStatusResponse(fileId, ref errorMessage, batchStatusResponse, conx, paymentFile, config);
					}
				}

				errorMessage = RunningAsync;
				return false;
			}
			catch (Exception ex)
			{
				errorMessage = Utils.GetInnerMessage(ex);
				return false;
			}
			finally
			{
				// Releases access only when no fetch is left outstanding. The lock therefore stays
				// held across the calls that wait for a fetch.
				if (_batchStatusResponseTask == null)
					ConcurrencyController.ReleaseExclusiveAccess(connectionString);
			}
		}

		/// <summary>
		/// Returns true once a changed status with a non-null body has been applied. It still
		/// returns true if recording the response row fails, in which case that failure is only
		/// logged.
		/// </summary>
		private bool ProcessBatchStatusResponse(int fileId, ref string errorMessage, BatchStatusResponse batchStatusResponse, SqlConnection conx, PaymentFile paymentFile, Configuration config)
		{
			var status = batchStatusResponse.Status;
			var response = batchStatusResponse.StringResponse;

			if (status == RemoteBatchStatus.NotFound)
			{
				// NotFound and Pending leave the file in Processing, set only a status message,
				// and return false so the response does not count as processed.
				PaymentFile.ConditionallyUpdateStatusMessage(conx, fileId, FileStatus.Processing, "Batch is not accessible");
				return false;				
			}

			if (status == RemoteBatchStatus.Pending)
			{
				PaymentFile.ConditionallyUpdateStatusMessage(conx, fileId, FileStatus.Processing, "Batch is being processed");
				return false;
			}

			// StatusChanged blocks reapplying the same outcome. For example, a Ready batch whose
			// file is already Completed returns false.
			if (!StatusChanged(paymentFile.Status, status) || response == null)
			{
				// If the GetBatchResponse call returned Not Found or Pending, we don't want to trigger a run of HandleResponse to perpetually keep checking.
				// Similarly, if there is no response.
				return false;
			}

			// The raw JSON is written to disk before it is deserialized, so the body is kept even
			// if parsing fails.
			SaveResponseToFile(fileId, config, response, out var responseFileName, out var responseFilePath);

			var combinedResponse = JsonConvert.DeserializeObject<BatchPaymentsCombinedResponses>(response);

			if (status == RemoteBatchStatus.Invalid)
			{
				PaymentFile.UpdateStatus(conx, fileId, FileStatus.Invalid, "Batch failed validation. Check the portal for more info.");				
			}
			else if (status == RemoteBatchStatus.Voided)
			{
				PaymentFile.UpdateStatus(conx, fileId, FileStatus.Voided, "Batch voided on the portal");				
			}
			else
			{
				// Only Ready reaches this branch, because StatusChanged throws for any status it
				// does not list. The per-payment summary is written into errorMessage.
				ProcessIndividualPayments(conx, fileId, combinedResponse.PaymentsResponse, out errorMessage);
			}

			// Stores the response file name, the path and the numeric batch ID from the reply. On
			// failure errorMessage holds the reason that is logged below.
			if (!RecordResponseProcessed(conx, fileId, responseFileName, responseFilePath, combinedResponse.BatchResponse.Id, ref errorMessage))
			{
				var diagnosticLog = new DiagnosticLog
				{
					CreatedUser = CompanyConfiguration.GpUser,
					IncidentOrigin = ProcessPaymentResponseFile,
					IncidentCode = 0,
					IncidentText = "Unable to record process file name and path: " + errorMessage,
					XmlData = Utils.ToXElement<GetPaymentsResponse>(response)
				};
				diagnosticLog.Log();

			}

			return true;
		}

		/// <summary>
		/// withPrompt is true only for Processing. Deleted and Cleared allow no action, Completed
		/// allows only UpdateGpCheckNumbers, and any unlisted status throws.
		/// </summary>
		public bool CanDoActionInStatus(BatchAction action, FileStatus fileStatus, out bool withPrompt)
		{
			switch (fileStatus)
			{
				case FileStatus.Pending:
					// Pending batches can be deleted; i.e. a batch is not yet created on the portal.
					withPrompt = false;
					return action == BatchAction.DeleteFile || action == BatchAction.CreateNew;

				case FileStatus.Processing:
					withPrompt = true;
					return action == BatchAction.DeleteFile || action == BatchAction.Resend || action == BatchAction.CreateNew;

				case FileStatus.Error:
					withPrompt = false;
					return action == BatchAction.DeleteFile || action == BatchAction.Resend || action == BatchAction.CreateNew;

				case FileStatus.Completed:
					withPrompt = false;
					return action == BatchAction.UpdateGpCheckNumbers;

				case FileStatus.Invalid:
					withPrompt = false;
					return action == BatchAction.DeleteFile || action == BatchAction.CreateNew;

				case FileStatus.Deleted:
				case FileStatus.Cleared:
					withPrompt = false;
					return false;

				case FileStatus.Voided:
					withPrompt = false;
					return action == BatchAction.Resend || action == BatchAction.CreateNew;

				default:
					throw new ArgumentOutOfRangeException(nameof(fileStatus), fileStatus, null);
			}
		}

		/// <summary>
		/// Ready counts as a change unless the file is Completed, Invalid unless the file is
		/// already Invalid, and Voided unless it is already Voided. Pending and NotFound never
		/// count.
		/// </summary>
		private bool StatusChanged(FileStatus paymentFileStatus, RemoteBatchStatus remoteStatus)
		{
			switch (remoteStatus)
			{
				case RemoteBatchStatus.Pending:
					return false;

				case RemoteBatchStatus.Ready:
					return paymentFileStatus != FileStatus.Completed;

				case RemoteBatchStatus.Invalid:
					return paymentFileStatus != FileStatus.Invalid;

				case RemoteBatchStatus.Voided:
					return paymentFileStatus != FileStatus.Voided;

				case RemoteBatchStatus.NotFound:
					return false;

				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		private static void SaveResponseToFile(int fileId, Configuration config, string response, out string responseFileName, out string responseFilePath)
		{
			// The name is Processed_<yyyyMMddHHmmss>-<fileId>.json. A second response for the same
			// file within the same second overwrites the first.
			responseFileName = string.Format("Processed_{0:yyyyMMddHHmmss}-{1}.json", DateTime.Now, fileId);
			responseFilePath = config.Company.InPathProcessedFiles;

			Directory.CreateDirectory(responseFilePath);
			File.WriteAllText(Path.Combine(responseFilePath, responseFileName), response);
		}

		/// <summary>
		/// Collects distinct nonzero result codes from Payment.HandleResponse, keeping the first
		/// message for each code. Codes 0, 5, 5 yield code 5's message; codes 5 and 7 yield
		/// "Multiple errors"; all zeros yield an empty string.
		/// </summary>
		private static void ProcessIndividualPayments(SqlConnection conx, int fileId, GetPaymentsResponse response, out string message)
		{
			var nonZeroResultIds = new Dictionary<int, string>();

			foreach (var paymentStatus in response.Items)
			{
				var result = Payment.HandleResponse(conx, new AvidPaymentStatus(paymentStatus), out var returnMessage);

				if (result != 0 && !nonZeroResultIds.ContainsKey(result))
				{
					nonZeroResultIds.Add(result, returnMessage);
				}
			}

			if (nonZeroResultIds.Count == 1)
			{
				message = nonZeroResultIds.Values.First();
			}
			else if (nonZeroResultIds.Count > 1)
			{
				message = "Multiple errors";
			}
			else
			{
				message = "";
			}
		}

		private static bool RecordResponseProcessed(SqlConnection conx, int fileId, string responseFileName, string responseFilePath, int remoteBatchId, ref string errorMessage)
		{
			// The trailing SELECT @@ROWCOUNT returns the updated row count to ExecuteScalar, and
			// exactly one row is expected.
			string sqlText =
				"update dbo.MEEP_PaymentFile" + Environment.NewLine +
				"    set MEEP_ResponseFileName = @ResponseFileName" + Environment.NewLine +
				"      , MEEP_ResponseFilePath = @ResponseFilePath" + Environment.NewLine +
				"      , MEEP_RemoteBatchId = @RemoteBatchId" + Environment.NewLine +
				" WHERE MEEP_PmtFileRcdId = @fileId" + Environment.NewLine +
				" SELECT @@ROWCOUNT" + Environment.NewLine;

			try
			{
				using (var command = conx.CreateCommand())
				{
					if (conx.State != System.Data.ConnectionState.Open) conx.Open();
					command.CommandText = sqlText;
					command.Parameters.AddWithValue("@ResponseFileName", responseFileName);
					command.Parameters.AddWithValue("@ResponseFilePath", responseFilePath);
					command.Parameters.AddWithValue("@RemoteBatchId", remoteBatchId);
					command.Parameters.AddWithValue("@fileId", fileId);
					var rowCnt = (int)command.ExecuteScalar();
					if (rowCnt != 1)
					{
						errorMessage = $"Unexpected response when updating payment file:{rowCnt} rows affected.";
						return false;
					}

					errorMessage = "";
					return true;
				}
			}
			catch (Exception ex)
			{
				// Database errors are returned through errorMessage instead of thrown, so the
				// caller can log them and continue.
				errorMessage = ex.Message;
				return false;
			}
		}

		private void RecordFileSent(SqlConnection conx, int fileId, string filePath, string fileName, string remoteBatchId)
		{
			// The numeric remote batch ID is reset to 0 here and filled in later by
			// RecordResponseProcessed from the service reply.
			string sqlText =
				"update dbo.MEEP_PaymentFile" + Environment.NewLine +
				"    set MEEP_PaymentFileName = @PaymentFileName" + Environment.NewLine +
				"      , MEEP_PaymentFilePath = @PaymentFilePath" + Environment.NewLine +
				"      , MEEP_RemoteBatchIdString = @RemoteBatchIdString" + Environment.NewLine +
				"      , MEEP_RemoteBatchId = 0" + Environment.NewLine +
				" WHERE MEEP_PmtFileRcdId = @fileId" + Environment.NewLine +
				" SELECT @@ROWCOUNT" + Environment.NewLine;

			using (var command = conx.CreateCommand())
			{
				if (conx.State != System.Data.ConnectionState.Open) conx.Open();
				command.CommandText = sqlText;
				command.Parameters.AddWithValue("@PaymentFileName", fileName);
				command.Parameters.AddWithValue("@PaymentFilePath", filePath);
				command.Parameters.AddWithValue("@RemoteBatchIdString", remoteBatchId);
				command.Parameters.AddWithValue("@fileId", fileId);
				// A row count other than one is only logged. Exceptions are not caught here and
				// propagate to SendFile's catch.
				var rowCnt = (int)command.ExecuteScalar();
				if (rowCnt != 1)
				{
					new DiagnosticLog
					{
						CreatedUser = CompanyConfiguration.GpUser,
						IncidentOrigin = MethodBase.GetCurrentMethod().Name,
						IncidentCode = 0,
						IncidentText = $"Unexpected response when updating payment file:{rowCnt} rows affected.",
					}.Log();
				}
			}
		}


		#endregion
	}
}
