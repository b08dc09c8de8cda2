/*
 * Fixed codes for the startup stages, grouped by tens. 11–13 are the environment, date and
 * second-copy checks, 21–26 are setup, server and database steps, and 31, 41 and 51 are services,
 * license and login.
 */
namespace pos_app.Shared.Services
{
    /// <summary>
    /// The code of each startup stage, against which a failure is reported.
    /// </summary>
    public enum StartupStage
    {
        Environment = 11,
        SystemDate  = 12,
        SecondCopy  = 13,
        Setup       = 21,
        Server      = 22,
        DatabaseUpgrade = 23,
        DatabaseCreate  = 24,
        DatabaseOpen    = 25,
        DatabaseRecovery = 26,
        Services    = 31,
        License     = 41,
        Login       = 51,
    }
}
