using System.Data.SqlClient;

namespace Zalvario.Meep
{
    public static class ConnectionFactory
    {
        /// <summary>
        /// The connection string of the latest connection handed out; DiagnosticLog writes its
        /// database entries through it.
        /// </summary>
        internal static string LastConnectionString { get; private set; }

        /// <summary>
        /// Returns a new, unopened connection.
        /// </summary>
        public static SqlConnection GetConnection(string connectionString)
        {
            LastConnectionString = connectionString;
            return new SqlConnection(connectionString);
        }
    }
}
