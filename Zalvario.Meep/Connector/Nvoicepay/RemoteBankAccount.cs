/*
 * Maintains the remote bank account master table and copies its settings onto configured
 * checkbooks. RebuildRemoteBankAccountsTable deletes every row and inserts two fixed accounts, one
 * for individual funding and one for bulk, with ids taken from AccountFundingType.
 * UpdateCheckbooks then copies account type and credit limit from that table onto each checkbook
 * by bank account id.
 */
using System.Data.SqlClient;
using System.Text;

namespace Zalvario.Meep.Connector.Nvoicepay
{
    /// <summary>
    /// Manages the 'remote' bank account records.
    /// These records correspond to virtual bank accounts that will be used to fund a payment.
    /// </summary>
    public class RemoteBankAccount : IRemoteBankAccount
    {
        /// <summary>
        /// These negative values are stored as MEEP_Bank_Account_Id. The payment processor compares
        /// a checkbook's id with Bulk to choose bulk funding.
        /// </summary>
        public enum AccountFundingType { Individual = -1, Bulk = -2 }

        public void UpdateCheckbooks(SqlCommand command)
        {
            // The left join means a checkbook whose account id no longer exists in the master
            // table is reset to id 0, with card type 0 and credit limit 0.
            var sql = "update cb" + System.Environment.NewLine +
                      "   set MEEP_Bank_Account_Id = isnull (rb.MEEP_Bank_Account_Id, 0)" + System.Environment.NewLine +
                      "     , MEEP_VcardAccountType = ISNULL (rb.MEEP_VcardAccountType, 0)" + System.Environment.NewLine +
                      "	 , MEEP_VcardCreditLimit = ISNULL (rb.MEEP_VcardCreditLimit, 0)" + System.Environment.NewLine +
                      "from dbo.MEEP_ConfigCheckbook_SETP cb" + System.Environment.NewLine +
                      "left join dbo.MEEP_RemoteBankAcc_MSTR rb on rb.MEEP_Bank_Account_Id = cb.MEEP_Bank_Account_Id " + System.Environment.NewLine;

            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        public void RebuildRemoteBankAccountsTable(CompanyConfiguration company, SqlCommand command)
        {
            // Passing true puts a delete of every existing row ahead of the insert. Both run as
            // one command text.
            var sqlQuery = InitializeSqlQuery(true, out string sep, out int rowCount);

            sqlQuery.AppendLine($"{sep} (@AcctId1, @AcctName1, @BankName1, @AccountType1, @CreditLimit1)");
            command.Parameters.AddWithValue("@AcctId1", (int)AccountFundingType.Individual);
            command.Parameters.AddWithValue("@AcctName1", "Corpay");
            command.Parameters.AddWithValue("@BankName1", "Corpay");
            command.Parameters.AddWithValue("@AccountType1", 2);
            command.Parameters.AddWithValue("@CreditLimit1", 0);

            sep = ", ";
            sqlQuery.AppendLine($"{sep} (@AcctId2, @AcctName2, @BankName2, @AccountType2, @CreditLimit2)");
            command.Parameters.AddWithValue("@AcctId2", (int)AccountFundingType.Bulk);
            command.Parameters.AddWithValue("@AcctName2", "Corpay (Bulk)");
            command.Parameters.AddWithValue("@BankName2", "Corpay (Bulk)");
            command.Parameters.AddWithValue("@AccountType2", 2);
            command.Parameters.AddWithValue("@CreditLimit2", 0);

            // The parameters are cleared after execution so the same command can be reused without
            // duplicate parameter names.
            FlushQuery(command, sqlQuery);
        }

        private static StringBuilder InitializeSqlQuery(bool initial, out string sep, out int rowCount)
        {
            var sqlQuery = new StringBuilder();
            if (initial)
                sqlQuery.AppendLine("delete from dbo.MEEP_RemoteBankAcc_MSTR");

            sqlQuery.AppendLine("insert into dbo.MEEP_RemoteBankAcc_MSTR (MEEP_Bank_Account_Id, MEEP_Bank_Account_Name, MEEP_Bank_Name, MEEP_VcardAccountType, MEEP_VcardCreditLimit)");
            // sep starts as "values " so the first row completes the INSERT clause. Later rows use
            // a comma instead.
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
