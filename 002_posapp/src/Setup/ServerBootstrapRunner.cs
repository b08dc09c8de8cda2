/*
 * Test hook of the setup window: when EnsureDatabaseForTest is set, the window creates the server
 * database through it instead of SqlBootstrapService.EnsureDatabase.
 */
namespace pos_app.Setup
{
    public static class ServerBootstrapRunner
    {
        /// <summary>Takes the connection string; returns (ready, error text).</summary>
        public static Func<string, (bool, string)>? EnsureDatabaseForTest { get; set; }
    }
}
