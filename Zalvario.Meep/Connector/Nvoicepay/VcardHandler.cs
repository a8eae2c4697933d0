/*
 * Implements IVcardHandler without taking any action. Each method returns immediately and reports
 * success with an empty message, except CancelCard, which always returns a fixed refusal text.
 */
using System.Data.SqlClient;
using System.IO;
using Zalvario.Meep.Connector.Nvoicepay.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalvario.Meep.Connector.Nvoicepay
{
  class VcardHandler : IVcardHandler
  {
    /// <summary>
    /// The refusal comes back as a returned string, not an exception, whatever payment record ID is
    /// passed.
    /// </summary>
    public string CancelCard(string connectionString, string dbName, int pmtRcdId) {
      return "Unable to cancel this payment";
    }

    public bool ProcessPendingStatusChanges(string connectionString, CompanyConfiguration company, out string message)
    {
      message = "";
      return true;
    }

    public void ImportStatusChanges(string connectionString, CompanyConfiguration company, int fileId, int bankId, out string message)
    {
      message = "";
    }

    public bool ProcessPendingOperationFiles(string connectionString, CompanyConfiguration company, out string message)
    {
      message = "";
      return true;
    }

    /// <summary>
    /// Accepts the stream without reading or disposing it.
    /// </summary>
    public void ProcessOperationFile(string connectionString, CompanyConfiguration company, Stream stream, string fileName)
    {

    }

    public bool ProcessPendingInvoiceFiles(string connectionString, CompanyConfiguration company, out string message)
    {
      message = "";
      return true;
    }

    public bool ProcessRetryInvoiceFiles(string connectionString, CompanyConfiguration company, out string message)
    {
      message = "";
      return true;
    }
  }
}
