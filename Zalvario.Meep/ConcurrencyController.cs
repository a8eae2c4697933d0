using System.Collections.Generic;

namespace Zalvario.Meep
{
    /// <summary>
    /// One holder at a time for each connection string, within the host process.
    /// </summary>
    public static class ConcurrencyController
    {
        private static readonly HashSet<string> Held = new HashSet<string>();

        public static bool GetExclusiveAccess(string connectionString)
        {
            lock (Held)
            {
                return Held.Add(connectionString);
            }
        }

        public static void ReleaseExclusiveAccess(string connectionString)
        {
            lock (Held)
            {
                Held.Remove(connectionString);
            }
        }
    }
}
