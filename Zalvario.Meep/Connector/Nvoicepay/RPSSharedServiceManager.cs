/*
 * Actualizes a payment batch through the RPS middleware client, and also serves as the shape of a
 * configuration object stored in the database. ActualizePayments loads the RPSClientConfig entry
 * into an instance of this class. It then initializes the middleware client from that instance's
 * Production flag and enrolment GUID, and asks the middleware to actualize the batch. The result
 * is false, with a diagnostic log entry, on an ERROR status or on any exception; otherwise it is
 * true.
 */
using System;
using System.Data.SqlClient;
using Zalvario.Meep.Connector.Nvoicepay.Http;
using RPSMiddlewareClient;
using RpsMiddlewareClient.DataContracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalvario.Meep.Connector.Nvoicepay
{
    public class RPSSharedServiceManager
    {
        /// <summary>
        /// This one flag picks the subscription key, the URL and the ERP call type together, so the
        /// three always match; it is true on construction.
        /// </summary>
        public bool Production { get; set; } = true;
        public Guid RPSEnrolmentGuid { get; set; }
        static readonly string RPSProductionURL = "https://rps-gateway.example/rps-orchestrator-prod/V1";
        static readonly string RPSDevelopmentURL = "https://rps-gateway.example/rps-orchestrator-sandbox";
        static readonly string ErpCallTypeProduction = "PRODUCTION";
        static readonly string ErpCallTypeDevelopment = "PARTNER";
        static readonly string OcpApimSubscriptionKeyProduction = "<ocp-apim-subscription-key-production>";
        static readonly string OcpApimSubscriptionKeyDevelopment = "<ocp-apim-subscription-key-development>";

        public static bool ActualizePayments(string connectionString, string batchId)
        {
            new DiagnosticLog("Start ActualizePayments")
                .Log(System.Diagnostics.EventLogEntryType.Information, DiagnosticLog.Destinations.Database, EventLogger.Verbosity.Debug);
            try
            {
                var configKey = "RPSClientConfig";
                using (var connection = ConnectionFactory.GetConnection(connectionString))
                {
                    var rpsConfig = DynamicConfiguration.GetObject<RPSSharedServiceManager>(connection, configKey);

                    // The client is initialized on every call, before ActualizePaymentBatch, so
                    // the batch request uses the configuration just loaded.
                    RPSMiddlewareClient.RpsMiddlewareClient.InitializeClient(new Config()
                    {
                        MIDEnrollmentGUID = rpsConfig.RPSEnrolmentGuid,
                        OcpApimSubscriptionKey = rpsConfig.Production ? OcpApimSubscriptionKeyProduction : OcpApimSubscriptionKeyDevelopment,
                        RpsMiddlewareURL = rpsConfig.Production ? RPSProductionURL : RPSDevelopmentURL
                    });
                    Tuple<string, string> status = RPSMiddlewareClient.RpsMiddlewareClient.ActualizePaymentBatch(batchId, rpsConfig.Production ? ErpCallTypeProduction : ErpCallTypeDevelopment);

                    // Item1 is the status and Item2 its detail text. ToUpper makes the match
                    // case-insensitive, and a null Item1 throws into the catch, which also returns
                    // false.
                    if (status.Item1.ToUpper() == "ERROR")
                    {
                        new DiagnosticLog()
                        {
                            CreatedUser = CompanyConfiguration.GpUser,
                            IncidentCode = 0,
                            IncidentText = status.Item2
                        }.Log();
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions are logged at error level to every destination, while the ERROR
                // status above uses the default Log() call.
                new DiagnosticLog(ex)
                    .Log(System.Diagnostics.EventLogEntryType.Error, DiagnosticLog.Destinations.All, EventLogger.Verbosity.Debug);
                return false;
            }
        }
    }
}
