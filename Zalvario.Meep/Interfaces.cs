/*
 * Contracts that connectors implement. They cover deployment, sending payment files and processing
 * responses, remote ids, reports, virtual card work, vendor enrollment and remote bank accounts.
 * Most methods take a connection string and a database name or a CompanyConfiguration rather than
 * an open connection. Many report failure through a bool result with an out message.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Zalvario.Meep
{
    public interface IDeployment
    {
        bool CreateResources(string connectionString, out string message);
    }

    public interface IPaymentProcessor
    {
        bool SendFile(string connectionString, string dbName, int fileId, out string result, out string filePath);

        bool ProcessResponse(string connectionString, string dbName, int fileId, out string errorMessage);

        /// <summary>
        /// The decision is made from the action and status alone, with no connection. withPrompt is
        /// returned alongside the answer.
        /// </summary>
        bool CanDoActionInStatus(BatchAction action, FileStatus fileStatus, out bool withPrompt);
    }

    public interface IRemoteIdManager
    {
        List<string> GetRemoteIdList(string connectionString, string dbName);
    }

    public interface IReportHandler
    {
        /// <summary>
        /// Each report method takes a date range, a cancellation token and a polling rate, and
        /// returns its result as a string asynchronously.
        /// </summary>
        Task<string> OutstandingChecksReportAsync(string connectionString, string dbName, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken, int pollingRate);

        Task<string> UnprocessedNvpMastercardTransactionsReportAsync(string connectionString, string dbName, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken, int pollingRate);

        Task<string> VendorPaymentMethodAsync(string connectionString, string dbName, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken, int pollingRate);
    }

    public interface IVcardHandler
    {
        string CancelCard(string connectionString, string dbName, int pmtRcdId);

        bool ProcessPendingStatusChanges(string connectionString, CompanyConfiguration company, out string message);

        /// <summary>
        /// This method returns void, so its outcome comes back only through message.
        /// </summary>
        void ImportStatusChanges(string connectionString, CompanyConfiguration company, int fileId, int bankId, out string message);

        bool ProcessPendingOperationFiles(string connectionString, CompanyConfiguration company, out string message);

        void ProcessOperationFile(string connectionString, CompanyConfiguration company, Stream stream, string fileName);

        bool ProcessPendingInvoiceFiles(string connectionString, CompanyConfiguration company, out string message);

        bool ProcessRetryInvoiceFiles(string connectionString, CompanyConfiguration company, out string message);
    }

    public interface IVendorManagement
    {
        bool ImportPendingEnrollments(string connectionString, CompanyConfiguration company, bool changesOnly, out string message);

        bool GenerateMasterFile(string connectionString, string dbName, bool changesOnly, out string errorMessage);
    }

    public interface IRemoteBankAccount
    {
        /// <summary>
        /// Both methods work through a command the caller supplies, so they run on the caller's
        /// connection and on any transaction set on that command.
        /// </summary>
        void UpdateCheckbooks(SqlCommand command);

        void RebuildRemoteBankAccountsTable(CompanyConfiguration company, SqlCommand command);
    }
}
