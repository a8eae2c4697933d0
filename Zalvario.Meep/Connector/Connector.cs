namespace Zalvario.Meep.Connector
{
    /// <summary>
    /// Settings the Meep host shares with every connector.
    /// </summary>
    public static class Connector
    {
        /// <summary>
        /// GP's system database, which holds the connectors' configuration tables.
        /// </summary>
        public static string SystemDatabase { get; set; } = "DYNAMICS";
    }
}
