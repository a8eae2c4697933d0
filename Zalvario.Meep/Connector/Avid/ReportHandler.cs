using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace Zalvario.Meep.Connector.Avid
{
	/// <summary>
	/// Report entry points required by IReportHandler; this connector produces no reports and every
	/// method finishes at once with an empty message.
	/// </summary>
	internal class ReportHandler : IReportHandler
	{
		/// <summary>
		/// Always returns an empty list.
		/// </summary>
		private IList<string> GetConfiguredLocations(string connectionString, string dbName)
		{
			var locationsIncluded = new List<string>();

			return locationsIncluded;
		}

		/// <summary>
		/// This is the Avid version of the checkbook status refresh method.
		/// </summary>
		/// <param name="connectionString">The Great Plains database connection string.</param>
		/// <param name="dbName">The Zalvario database name.</param>
		/// <param name="fromDate">Ignore checks issued before this date.</param>
		/// <param name="toDate">Ignore checks issued after this date.</param>
		/// <param name="cancellationToken">A token to receive the cancellation request.</param>
		/// <returns>The status message of the request processing.  White-space if there are no errors.</returns>
		public Task<string> OutstandingChecksReportAsync(string connectionString, string dbName, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken, int pollingRate)
		{
			// Finishes at once with an empty string, which callers read as no error.
			return Task.FromResult("");
		}

		/// <summary>
		/// Create a report for unprocessed automated transactions
		/// </summary>
		/// <param name="connectionString">The Great Plains database connection string.</param>
		/// <param name="dbName">The Zalvario database name.</param>
		/// <param name="fromDate">Ignore checks issued before this date.</param>
		/// <param name="toDate">Ignore checks issued after this date.</param>
		/// <param name="cancellationToken">A token to receive the cancellation request.</param>
		/// <returns>The status message of the request processing.  White-space if there are no errors.</returns>
		public Task<string> UnprocessedNvpMastercardTransactionsReportAsync(string connectionString, string dbName, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken, int pollingRate)
		{
			// not used for avid
			return Task.FromResult("");
		}

		/// <summary>
		/// Create a report for automated transactions
		/// </summary>
		/// <param name="connectionString">The Great Plains database connection string.</param>
		/// <param name="dbName">The Zalvario database name.</param>
		/// <param name="fromDate">Ignore checks issued before this date.</param>
		/// <param name="toDate">Ignore checks issued after this date.</param>
		/// <param name="cancellationToken">A token to receive the cancellation request.</param>
		/// <returns>The status message of the request processing.  White-space if there are no errors.</returns>
		public Task<string> VendorPaymentMethodAsync(string connectionString, string dbName, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken, int pollingRate)
		{
			// not used for avid
			return Task.FromResult("");
		}

	}
}
