/*
 * Loads the payments of one payment file from the database, validates them, serializes them with
 * their details, and writes each remote status back. GetPayments builds one query over the
 * MEEP_Payment rows for the batch's file ID, joined to vendor, address and currency tables, plus
 * optional columns from a custom table-valued function when GetCustomConfig finds one. Each row
 * becomes a Payment tied to the shared Batch, with its details loaded by payment record ID.
 * Validate appends messages to a caller's list, Serialize appends each detail's XML, and
 * HandleResponse updates the row whose file ID and document number match a returned status.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;

namespace Zalvario.Meep.Connector.Nvoicepay
{
	internal class Payment
	{
		/// <summary>
		/// Name of the optional table-valued function that supplies the user-defined columns;
		/// FunctionExists looks it up in sys.objects and GetCustomConfig calls it with the file ID.
		/// </summary>
		private const string CustomTvf = "MEEP_NvoicePay_PaymentFields";

		public string VendorId { get; set; }
		/// <summary>
		/// Same value as DbName, which is read from the batch.
		/// </summary>
		public string VendorIdPrefix => DbName;

		public string VendorName { get; set; }
		public string CheckName { get; set; }
		public string Email { get; set; }
		public string VendorAccount { get; set; }
		public bool Is1099 { get; set; }
		public string PayeePhone { get; set; }

		public string CorpAddressLine1 { get; set; }
		public string CorpAddressLine2 { get; set; }
		public string CorpAddressLine3 { get; set; }
		public string CorpAddressLine4 { get; set; }
		public string CorpAddressCity { get; set; }
		public string CorpAddressState { get; set; }
		public string CorpAddressPostalCode { get; set; }
		public string CorpCountryCode { get; set; }

		public string RemitAddressId { get; set; }
		public string RemitAddressLine1 { get; set; }
		public string RemitAddressLine2 { get; set; }
		public string RemitAddressLine3 { get; set; }
		public string RemitAddressLine4 { get; set; }
		public string RemitAddressCity { get; set; }
		public string RemitAddressState { get; set; }
		public string RemitAddressPostalCode { get; set; }
		public string RemitCountryCode { get; set; }

		public string ExternalId { get; set; }
		public string Number { get; set; }
		public string Date { get; set; }
		public decimal Amount { get; set; }
		public string Memo { get; set; }
		public string ExpenseDate { get; set; }

		public string UserDefined1 { get; set; }
		public string UserDefined2 { get; set; }
		public string UserDefined3 { get; set; }
		public string UserDefined4 { get; set; }
		public string UserDefined5 { get; set; }
		public string CustomComment { get; set; }
		public string CustomVendorAccount { get; set; }

		public IEnumerable<PaymentDetail> PaymentDetails { get; set; }
		public Batch Batch { get; set; }

		/// <summary>
		/// These read through to Batch, so Batch must be set before any of them is read;
		/// GetPayments sets it on every payment it creates.
		/// </summary>
		public string CheckbookId => Batch.CheckbookId;
		public string LocationName => Batch.LocationName;
		public string LocationId => Batch.LocationId;
		public string Currency => Batch.CurrencyIsoCode;
		/// <summary>
		/// Filled from the remit address's currency, which the query defaults to USD, while
		/// Currency comes from the batch.
		/// </summary>
		public string PaymentCurrency { get; set; }
		public string DbName => Batch.DbName;

		/// <summary>
		/// Key of the MEEP_Payment row; GetPayments uses it to load this payment's details.
		/// </summary>
		public int PmtRcdId { get; set; }

		/// <summary>
		/// Appends one element per detail to the given element and returns that same element,
		/// passing this payment to each detail's Serialize. With no details the element comes back
		/// unchanged; PaymentDetails must not be null.
		/// </summary>
		public XElement Serialize(XElement xml)
		{
			foreach (var o in PaymentDetails)
				xml.Add(o.Serialize(this));
			return xml;
		}

		/// <summary>
		/// The result compares the list's count before and after, so messages already in the list
		/// don't make it fail: a list holding 2 messages plus a missing remit city ends at 3, not
		/// 2, and returns false. Every rule is checked rather than stopping at the first failure.
		/// </summary>
		internal bool Validate(IList<string> errorMessages)
		{
			if (errorMessages == null)
				throw new ArgumentNullException(nameof(errorMessages));
			var currentCount = errorMessages.Count;
			if (string.IsNullOrWhiteSpace(VendorName))
				errorMessages.Add("Vendor " + VendorId + ": Check name is missing");

			if (string.IsNullOrWhiteSpace(CorpAddressLine1))
				errorMessages.Add("Vendor " + VendorId + ": primary address Line 1 is missing");

			if (string.IsNullOrWhiteSpace(CorpAddressCity))
				errorMessages.Add("Vendor " + VendorId + ": primary address City is missing");

			if (string.IsNullOrWhiteSpace(CorpAddressState))
				errorMessages.Add("Vendor " + VendorId + ": primary address State is missing");

			if (string.IsNullOrWhiteSpace(CorpAddressPostalCode))
				errorMessages.Add("Vendor " + VendorId + ": primary address Zip Code is missing");

			if (string.IsNullOrWhiteSpace(CorpCountryCode))
				errorMessages.Add("Vendor " + VendorId + ": primary address Country Code is missing");

			if (string.IsNullOrWhiteSpace(RemitAddressLine1))
				errorMessages.Add("Vendor " + VendorId + ": remit-to address Line 1 is missing");

			if (string.IsNullOrWhiteSpace(RemitAddressCity))
				errorMessages.Add("Vendor " + VendorId + ": remit-to address City is missing");

			if (string.IsNullOrWhiteSpace(RemitAddressState))
				errorMessages.Add("Vendor " + VendorId + ": remit-to address State is missing");

			if (string.IsNullOrWhiteSpace(RemitAddressPostalCode))
				errorMessages.Add("Vendor " + VendorId + ": remit-to address Zip Code is missing");

			if (string.IsNullOrWhiteSpace(RemitCountryCode))
				errorMessages.Add("Vendor " + VendorId + ": remit-to address Country Code is missing");

			// Zero amounts pass; only amounts below zero are flagged.
			if(this.Amount < decimal.Zero)
				errorMessages.Add("Vendor " + VendorId + ": Negative payments cannot be processed");

			// PaymentDetails must be non-null here; an empty sequence adds this one message and
			// the loop below adds none.
			if (!PaymentDetails.Any())
				errorMessages.Add("Vendor " + VendorId + ": there must be at least one applied document");

			// Each detail appends its own messages to the same list, so they also count toward the
			// result.
			foreach (var p in PaymentDetails)
				p.Validate(errorMessages);


			return currentCount == errorMessages.Count;
		}

		/// <summary>
		/// As an iterator, the query runs only when enumeration starts, and the command and reader
		/// stay open until it finishes or the enumerator is disposed. Details are loaded on the
		/// same connection for each payment while this reader is still open.
		/// </summary>
		public static IEnumerable<Payment> GetPayments(SqlConnection sqlConnection, Batch batch)
		{
			var fileId = batch.PmtFileRcdId;
			//
			// Handle user-defined fields, if a proper table valued function has been installed.
			// For this to work, the functions must be visible to the Meeplink SQL login. The function
			// name is given by CustomTvf (see top of this file)
			string customSelect, customJoin;
			// Must run before the SQL text is built, since its two fragments are spliced into the
			// middle of it.
			GetCustomConfig(sqlConnection, out customSelect, out customJoin);

			// ISNULL turns missing values into '' so the string casts and Trim calls below don't
			// meet DBNull; a missing corp or remit address row from the left joins therefore gives
			// empty strings that Validate then reports. The inner join to PM00200 drops any
			// payment whose vendor row is missing. The custom join sits between the FROM and the
			// vendor join and uses the same @FileId parameter as the WHERE clause.
			var sqlText = "select PmtRcdId = ISNULL(pmt.MEEP_PmtRcdId, '')" + Environment.NewLine +
						  ", VendorId = ISNULL(vnd.VENDORID, '')" + Environment.NewLine +
						  ", CheckName = ISNULL(vnd.VNDCHKNM, '')" + Environment.NewLine +
						  ", VendorName = ISNULL(vnd.VENDNAME, '')" + Environment.NewLine +
						  ", VendorAccount = ISNULL(vnd.ACNMVNDR, '')" + Environment.NewLine +
						  ", Is1099 = case when vnd.VADCD1099 = '' then 0 else 1 end" + Environment.NewLine +
						  ", PayeePhone = ISNULL(cad.PHNUMBR1, '')" + Environment.NewLine +
						  ", CorpAddressLine1 = ISNULL(cad.ADDRESS1, '')" + Environment.NewLine +
						  ", CorpAddressLine2 = ISNULL(cad.ADDRESS2, '')" + Environment.NewLine +
						  ", CorpAddressLine3 = ISNULL(cad.ADDRESS3, '')" + Environment.NewLine +
						  ", CorpAddressLine4 = ''" + Environment.NewLine +
						  ", CorpAddressCity = ISNULL(cad.CITY, '')" + Environment.NewLine +
						  ", CorpAddressState = ISNULL(cad.STATE, '')" + Environment.NewLine +
						  ", CorpAddressPostalCode = ISNULL(cad.ZIPCODE, '')" + Environment.NewLine +
						  ", CorpCountryCode = ISNULL(cad.CCode, '')" + Environment.NewLine +
						  ", RemitAddressId = ISNULL(rad.ADRSCODE, '')" + Environment.NewLine +
						  ", RemitAddressLine1 = ISNULL(rad.ADDRESS1, '')" + Environment.NewLine +
						  ", RemitAddressLine2 = ISNULL(rad.ADDRESS2, '')" + Environment.NewLine +
						  ", RemitAddressLine3 = ISNULL(rad.ADDRESS3, '')" + Environment.NewLine +
						  ", RemitAddressLine4 = ''" + Environment.NewLine +
						  ", RemitAddressCity = ISNULL(rad.CITY, '')" + Environment.NewLine +
						  ", RemitCountryCode = ISNULL(rad.CCode, '')" + Environment.NewLine +
						  ", RemitAddressState = ISNULL(rad.STATE, '')" + Environment.NewLine +
						  ", RemitAddressPostalCode = ISNULL(rad.ZIPCODE, '')" + Environment.NewLine +
						  ", RemitCountryCode = ISNULL(rad.CCode, '')" + Environment.NewLine +
						  ", RemitLocalCurrency = ISNULL(VAC.CURNCYID, 'USD')" + Environment.NewLine +
						  ", ExternalId = ISNULL(pmt.VCHRNMBR, '')" + Environment.NewLine +
						  ", Number = ISNULL(pmt.DOCNUMBR, '')" + Environment.NewLine +
						  ", Date = ISNULL(pmt.MEEP_PaymentDate, '')" + Environment.NewLine +
						  ", Amount = ISNULL(pmt.MEEP_PaymentAmount, '')" + Environment.NewLine +
						  ", ExpenseDate = ISNULL(pmt.MEEP_PaymentDate, '')" + Environment.NewLine +
						  customSelect +
						  "from dbo.MEEP_Payment pmt" + Environment.NewLine +
						  customJoin +
						  $"join dbo.PM00200 vnd on vnd.VENDORID = pmt.VENDORID" + Environment.NewLine +
						  $"left join dbo.PM00300 cad on cad.VENDORID = vnd.VENDORID and cad.ADRSCODE = vnd.VADDCDPR" + Environment.NewLine +
						  $"left join dbo.PM00300 rad on rad.VENDORID = pmt.VENDORID and rad.ADRSCODE = pmt.ADRSCODE" + Environment.NewLine +
						  "LEFT JOIN dbo.MEEP_VendorAddrCurr VAC ON VAC.VENDORID = rad.VENDORID AND VAC.ADRSCODE = rad.ADRSCODE" + Environment.NewLine +
						  "where pmt.MEEP_PmtFileRcdId = @FileId" + Environment.NewLine;

			using (var command = sqlConnection.CreateCommand())
			{
				command.CommandText = sqlText;
				// This one parameter serves both the WHERE clause and the custom function call
				// when that join is present.
				command.Parameters.AddWithValue("@FileId", fileId);
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						// Every payment from this call shares the one batch instance.
						var outPayment = new Payment { Batch = batch };
						outPayment.PmtRcdId = (int)reader["PmtRcdId"];
						outPayment.VendorId = ((string)reader["VendorId"]).Trim();
						outPayment.CheckName = ((string)reader["CheckName"]).Trim();
						outPayment.VendorName = ((string)reader["VendorName"]).Trim();
						outPayment.Is1099 = (int)reader["Is1099"] != 0;
						outPayment.VendorAccount = ((string)reader["VendorAccount"]).Trim();
						outPayment.PayeePhone = ((string)reader["PayeePhone"]).Trim();

						outPayment.CorpAddressLine1 = ((string)reader["CorpAddressLine1"]).Trim();
						outPayment.CorpAddressLine2 = ((string)reader["CorpAddressLine2"]).Trim();
						outPayment.CorpAddressLine3 = ((string)reader["CorpAddressLine3"]).Trim();
						outPayment.CorpAddressLine4 = ((string)reader["CorpAddressLine4"]).Trim();
						outPayment.CorpAddressCity = ((string)reader["CorpAddressCity"]).Trim();
						outPayment.CorpAddressState = ((string)reader["CorpAddressState"]).Trim();
						outPayment.CorpAddressPostalCode = ((string)reader["CorpAddressPostalCode"]).Trim();
						outPayment.CorpCountryCode = ((string)reader["CorpCountryCode"]).Trim();
						outPayment.RemitAddressId = ((string)reader["RemitAddressId"]).Trim();
						outPayment.RemitAddressLine1 = ((string)reader["RemitAddressLine1"]).Trim();
						outPayment.RemitAddressLine2 = ((string)reader["RemitAddressLine2"]).Trim();
						outPayment.RemitAddressLine3 = ((string)reader["RemitAddressLine3"]).Trim();
						outPayment.RemitAddressLine4 = ((string)reader["RemitAddressLine4"]).Trim();
						outPayment.RemitAddressCity = ((string)reader["RemitAddressCity"]).Trim();
						outPayment.RemitAddressState = ((string)reader["RemitAddressState"]).Trim();
						outPayment.RemitCountryCode = ((string)reader["RemitCountryCode"]).Trim();
						outPayment.RemitAddressPostalCode = ((string)reader["RemitAddressPostalCode"]).Trim();
						outPayment.PaymentCurrency = ((string)reader["RemitLocalCurrency"]).Trim();

						outPayment.ExternalId = ((string)reader["ExternalId"]).Trim();
						// Date and ExpenseDate both come from the MEEP_PaymentDate column and are
						// formatted the same way.
						outPayment.Date = Utils.DexDateToString((DateTime)reader["Date"], "yyyy-MM-dd");
						outPayment.Number = ((string)reader["Number"]).Trim();
						outPayment.Amount = (decimal)reader["Amount"];
						// These columns can be NULL, either from the function's left join or as
						// the literal nulls from GetCustomConfig, so the as cast and ?. leave the
						// properties null instead of throwing.
						outPayment.CustomVendorAccount = (reader["VendorCustomerAccount"] as string)?.Trim();
						outPayment.CustomComment = (reader["InvoiceComments"] as string)?.Trim();
						outPayment.UserDefined1 = (reader["UserDefined1"] as string)?.Trim();
						outPayment.UserDefined2 = (reader["UserDefined2"] as string)?.Trim();
						outPayment.UserDefined3 = (reader["UserDefined3"] as string)?.Trim();
						outPayment.UserDefined4 = (reader["UserDefined4"] as string)?.Trim();
						outPayment.UserDefined5 = (reader["UserDefined5"] as string)?.Trim();

						outPayment.ExpenseDate = Utils.DexDateToString((DateTime)reader["ExpenseDate"], "yyyy-MM-dd");

						// ToList loads the details now, while this row is current, rather than
						// when they are first read.
						outPayment.PaymentDetails = PaymentDetail.GetAllForPayment(sqlConnection, outPayment.PmtRcdId).ToList();

						yield return outPayment;
					}

					reader.Close();
				}
			}
		}

		/// <summary>
		/// Returns -1 when the update touches anything other than exactly one row, such as no match
		/// or a document number repeated in the file, and -2 with the exception text on any
		/// failure, including opening the connection. Otherwise it returns the status's ErrorCode
		/// and Message, which NvoicepayPaymentStatus.GetPayments sets to 0 and empty. Opens conx
		/// first if it isn't already open.
		/// </summary>
		public static int HandleResponse(SqlConnection conx, int fileId, FundingType fundingType, NvoicepayPaymentStatus pmtStatus, out string errorMessage)
		{
			// The response's CheckNumber is matched against DOCNUMBR; the UPDATE returns no result
			// set, so the trailing SELECT @@ROWCOUNT is what ExecuteScalar returns.
			var sqlCommandTxt = "update dbo.MEEP_Payment" + Environment.NewLine +
						   $"    set MEEP_PaymentMethod = @PaymentMethod" + Environment.NewLine +
						   $"      , MEEP_FundingType = @FundingType" + Environment.NewLine +
						   $"      , MEEP_TransactionIdString = @TransactionId" + Environment.NewLine +
						   $"      , MEEP_PaymentDate = @PaymentDate" + Environment.NewLine +
						   $"      , MEEP_VcardAmountPaid = @PaymentAmount" + Environment.NewLine +
						   $"      , MEEP_VcardStatus = @VcardStatus" + Environment.NewLine +
						   $"      , MEEP_Message = @Message" + Environment.NewLine +
						   " WHERE MEEP_PmtFileRcdId = @FileId" + Environment.NewLine +
						   "   AND DOCNUMBR = @CheckNumber" + Environment.NewLine +
						   " SELECT @@ROWCOUNT" + Environment.NewLine;
			try
			{
				using (var command = conx.CreateCommand())
				{
					if (conx.State != System.Data.ConnectionState.Open)
					{
						conx.Open();
					}
					command.CommandText = sqlCommandTxt;
					command.Parameters.AddWithValue("@TransactionId", pmtStatus.RemotePaymentId);
					// The enum values are stored as their int values.
					command.Parameters.AddWithValue("@PaymentMethod", (int)pmtStatus.PaymentMethod);
					command.Parameters.AddWithValue("@FundingType", (int)fundingType);
					command.Parameters.AddWithValue("@PaymentDate", pmtStatus.PaymentDate);
					command.Parameters.AddWithValue("@PaymentAmount", pmtStatus.PaymentAmount);
					command.Parameters.AddWithValue("@VcardStatus", pmtStatus.VcardStatus);
					command.Parameters.AddWithValue("@Message", pmtStatus.Message);
					command.Parameters.AddWithValue("@FileId", fileId);
					command.Parameters.AddWithValue("@CheckNumber", pmtStatus.CheckNumber);

					int updatedRows = (int)command.ExecuteScalar();
					if (updatedRows != 1)
					{
						errorMessage = $"Unexpected response when updating payment file:{updatedRows} rows affected.";
						return -1;
					}

					errorMessage = pmtStatus.Message;
					return pmtStatus.ErrorCode;
				}
			}
			catch (Exception e)
			{
				errorMessage = e.Message;
				return -2;
			}
		}

		/// <summary>
		/// Types IF, TF and FT are inline, multi-statement and CLR table-valued functions, so a
		/// table, view or scalar function with this name doesn't count.
		/// </summary>
		private static bool FunctionExists(SqlConnection sqlConnection)
		{
			using (var command = sqlConnection.CreateCommand())
			{
				command.CommandText = "SELECT COUNT(*) FROM sys.objects WHERE name = '" + CustomTvf + "'" + " AND type in (N'IF', N'TF', N'FT')";
				return (int)command.ExecuteScalar() != 0;
			}
		}

		/// <summary>
		/// Both branches yield the same column names because GetPayments reads those columns by
		/// name and a missing column would throw; without the function they are literal nulls and
		/// no join is added.
		/// </summary>
		private static void GetCustomConfig(SqlConnection sqlConnection, out string select, out string join)
		{
			if (FunctionExists(sqlConnection))
			{
				select = $", VendorCustomerAccount = ctvf.VendorCustomerAccount" +
										 $", InvoiceComments = ctvf.InvoiceComments" +
										 $", UserDefined1 = ctvf.UserDefined1" +
										 $", UserDefined2 = ctvf.UserDefined2" +
										 $", UserDefined3=ctvf.UserDefined3" +
										 $", UserDefined4 = ctvf.UserDefined4" +
										 $", UserDefined5 = ctvf.UserDefined5" +
										 Environment.NewLine;
				// The left join keeps payments for which the function returns no row; their custom
				// columns come back null.
				join = $" left join {CustomTvf} (@FileId) ctvf on ctvf.MEEP_PmtRcdId = pmt.MEEP_PmtRcdId" + Environment.NewLine;
			}
			else
			{
				select = $", VendorCustomerAccount = null" +
							$", InvoiceComments = null" +
							$", UserDefined1 = null" +
							$", UserDefined2 = null" +
							$", UserDefined3 = null" +
							$", UserDefined4 = null" +
							$", UserDefined5 = null" +
							Environment.NewLine;
				join = "";
			}
		}
	}
}
