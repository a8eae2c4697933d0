using System.IO;

namespace Zalvario.Meep.Connector.Avid
{
	/// <summary>
	/// Virtual card entry points required by IVcardHandler. This connector does no card work: each
	/// method reports success with an empty message, except CancelCard.
	/// </summary>
	internal class VcardHandler : IVcardHandler
	{
		/// <summary>
		/// Try to cancel the first card associated to the payment
		/// </summary>
		/// <param name="connectionString">The Great Plains database connection string.</param>
		/// <param name="dbName">The Zalvario database name.</param>
		/// <returns>An empty string if the cancel was successful, or a message describing why not.</returns>
		public string CancelCard(string connectionString, string dbName, int pmtRcdId)
		{
			// entry point not used for Avid
			return "Unable to cancel this payment";
		}

		/// <summary>
		/// Process pending cancels from previous runs.
		/// </summary>
		/// <param name="connectionString">The Great Plains database connection string.</param>
		/// <param name="company">The Zalvario company configuration record.</param>
		/// <param name="message">Description of any errors.</param>
		/// <returns>Success or failure</returns>
		public bool ProcessPendingStatusChanges(string connectionString, CompanyConfiguration company, out string message)
		{
			message = "";
			return true;
		}

		/// <summary>
		/// Import card status changes
		/// </summary>
		/// <param name="connectionString">The Great Plains database connection string.</param>
		/// <param name="company">The Zalvario company configuration record.</param>
		/// <param name="fileId">The Zalvario status change file RcdId to process.</param>
		/// <param name="bankId">The Zalvario company bank account number (Great Plains Cm_Account_Mstr.Cm_Act_RcdId) to process.</param>
		/// <param name="message">A null string if success, or a message describing the errors.</param>
		public void ImportStatusChanges(string connectionString, CompanyConfiguration company, int fileId, int bankId, out string message)
		{
			message = "";
		}

		/// <summary>
		/// Generate and send operation files which were saved previously.
		/// </summary>
		/// <param name="connectionString">The Great Plains database connection string.</param>
		/// <param name="company">The Zalvario company configuration.</param>
		/// <param name="message">Description of any errors.</param>
		/// <returns>Success or failure</returns>
		public bool ProcessPendingOperationFiles(string connectionString, CompanyConfiguration company, out string message)
		{
			message = "";
			return true;
		}

		/// <summary>
		/// Add a vcard operation file to the company archive.
		/// </summary>
		/// <param name="connectionString">The Great Plains database connection string.</param>
		/// <param name="company">The Zalvario Company configuration record.</param>
		/// <param name="stream">The file content.</param>
		/// <param name="fileName">The file name.</param>
		public void ProcessOperationFile(string connectionString, CompanyConfiguration company, Stream stream, string fileName)
		{
		}

		/// <summary>
		/// Process pending AvidXchange vcard invoice files left over from from previous runs.
		/// </summary>
		/// <param name="connectionString">The Great Plains database connection string.</param>
		/// <param name="company">The Zalvario configuration record for the company.</param>
		/// <param name="message">Human readable string of any an errors.</param>
		/// <returns>Success or failure</returns>
		public bool ProcessPendingInvoiceFiles(string connectionString, CompanyConfiguration company, out string message)
		{
			message = "";
			return true;
		}

		/// <summary>
		/// Process pending invoices for issued payments.
		/// </summary>
		/// <param name="connectionString">The Zalvario database connection string.</param>
		/// <param name="company">The Zalvario Company configuration.</param>
		/// <param name="message">Description of any error.</param>
		/// <returns>Success or failure</returns>
		public bool ProcessRetryInvoiceFiles(string connectionString, CompanyConfiguration company, out string message)
		{
			message = "";
			return true;
		}
	}
}
