using System;

namespace Zalvario.Meep
{
    /// <summary>
    /// There is no Windows event log on this platform, so entries go to standard error.
    /// </summary>
    public static class EventLogger
    {
        public enum Verbosity { Detail, Debug }

        public static void Write(string title, string text)
        {
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {title}: {text}");
        }
    }
}
