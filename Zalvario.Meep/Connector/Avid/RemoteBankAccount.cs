/*
 * Maintains the remote bank account master table and copies each account's type and credit limit
 * onto the configured checkbooks. The rebuild deletes every row and inserts one fixed account with
 * ID -1 in a single batch. Both public methods run on a command supplied by the caller.
 */
using System.Data.SqlClient;
using System.Text;

namespace Zalvario.Meep.Connector.Avid
{
	public class RemoteBankAccount : IRemoteBankAccount
	{
		public void UpdateCheckbooks(SqlCommand command)
		{
			// The left join gives checkbooks with no matching remote account 0 for the ID, the
			// card account type and the credit limit.
			string cmdText =
				"update cb" + System.Environment.NewLine +
				"   set MEEP_Bank_Account_Id = isnull (rb.MEEP_Bank_Account_Id, 0)" + System.Environment.NewLine +
				"     , MEEP_VcardAccountType = ISNULL (rb.MEEP_VcardAccountType, 0)" + System.Environment.NewLine +
				"	 , MEEP_VcardCreditLimit = ISNULL (rb.MEEP_VcardCreditLimit, 0)" + System.Environment.NewLine +
				"from dbo.MEEP_ConfigCheckbook_SETP cb" + System.Environment.NewLine +
				"left join dbo.MEEP_RemoteBankAcc_MSTR rb on rb.MEEP_Bank_Account_Id = cb.MEEP_Bank_Account_Id " + System.Environment.NewLine;

			command.CommandText = cmdText;
			command.ExecuteNonQuery();
		}

		public void RebuildRemoteBankAccountsTable(CompanyConfiguration company, SqlCommand command)
		{
			// The true argument prepends the delete, so clearing and reinserting happen in one
			// command.
			var sqlQuery = InitializeSqlQuery(true, out var sep, out _);
			sqlQuery.AppendLine(sep + " (@AcctId, @AcctName, @BankName, @AccountType, @CreditLimit)");
			command.Parameters.AddWithValue("@AcctId", -1);
			command.Parameters.AddWithValue("@AcctName", "AvidXchange");
			command.Parameters.AddWithValue("@BankName", "AvidXchange");
			command.Parameters.AddWithValue("@AccountType", 2);
			command.Parameters.AddWithValue("@CreditLimit", 0);

			// Parameters are cleared after execution, so the caller's command can be reused for
			// UpdateCheckbooks.
			FlushQuery(command, sqlQuery);
		}

		/// <summary>
		/// sep always starts as "values " and rowCount as 0. Passing false produces the insert
		/// header alone.
		/// </summary>
		private static StringBuilder InitializeSqlQuery(bool initial, out string sep, out int rowCount)
		{
			var sqlQuery = new StringBuilder();

			if (initial) sqlQuery.AppendLine("delete from dbo.MEEP_RemoteBankAcc_MSTR");
			sqlQuery.AppendLine("insert into dbo.MEEP_RemoteBankAcc_MSTR (MEEP_Bank_Account_Id, MEEP_Bank_Account_Name, MEEP_Bank_Name, MEEP_VcardAccountType, MEEP_VcardCreditLimit)");

			sep = "values ";
			rowCount = 0;
			return sqlQuery;
		}

		private static void FlushQuery(SqlCommand command, StringBuilder sqlQuery)
		{
			command.CommandText = sqlQuery.ToString();
			command.ExecuteNonQuery();
			command.Parameters.Clear();
		}
	}
}
