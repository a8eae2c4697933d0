/*
 * Passes report requests to the payment service through HttpConnector. Each public method first
 * loads and validates the default configuration (remote id "") for the company database, which
 * also secures an access token. It then awaits the HttpConnector call with the date range,
 * cancellation token and polling rate. Failures, including validation messages that are thrown as
 * exceptions, come back as the result string rather than being thrown. As a result, callers
 * receive error text and report content as the same type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Data.SqlClient;

using Zalvario.Meep.Connector.Nvoicepay.Http;

namespace Zalvario.Meep.Connector.Nvoicepay
{
    internal class ReportHandler : IReportHandler
    {
        private IList<string> GetConfiguredLocations(string connectionString, string dbName)
        {
            List<string> locations = new List<string>();
            return locations;
        }

        // Forwards the request from the connector's user interface to the bank portal
        public async Task<string> OutstandingChecksReportAsync(string connectionString, string dbName, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken, int pollingRate)
        {
            try
            {
                var config = new Configuration("");
                if (!config.GetAndValidateConfiguration(connectionString, dbName, out string msg)) throw new Exception(msg);
                var locations = GetConfiguredLocations(connectionString, dbName);
                var result = await HttpConnector.GetOutstandingChecksReportAsync(config, locations, fromDate, toDate, cancellationToken, pollingRate).ConfigureAwait(false);

                return result;
            }
            catch (Exception ex)
            {
                return Utils.GetInnerMessage(ex);
            }
        }

        // Forwards the request from the connector's user interface to the bank portal
        public async Task<string> UnprocessedNvpMastercardTransactionsReportAsync(string connectionString, string dbName, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken, int pollingRate)
        {
            try
            {
                var config = new Configuration("");
                if (!config.GetAndValidateConfiguration(connectionString, dbName, out string msg)) throw new Exception(msg);
                var locations = GetConfiguredLocations(connectionString, dbName);
                var result = await HttpConnector.GetUnprocessedNvpMastercardTransactionsReportAsync(config, locations, fromDate, toDate, cancellationToken, pollingRate).ConfigureAwait(false);

                return result;
            }
            catch (Exception ex)
            {
                return Utils.GetInnerMessage(ex);
            }
        }


        // Forwards the request from the connector's user interface to the bank portal
        public async Task<string> VendorPaymentMethodAsync(string connectionString, string dbName, DateTime fromDate, DateTime toDate, CancellationToken cancellationToken, int pollingRate)
        {
            try
            {
                var config = new Configuration("");
                if (!config.GetAndValidateConfiguration(connectionString, dbName, out string msg)) throw new Exception(msg);
                var locations = GetConfiguredLocations(connectionString, dbName);
                var result = await HttpConnector.GetVendorPaymentMethodAsync(config, locations, fromDate, toDate, cancellationToken, pollingRate).ConfigureAwait(false);

                return result;
            }
            catch (Exception ex)
            {
                return Utils.GetInnerMessage(ex);
            }
        }
    }
}
