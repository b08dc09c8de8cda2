/*
 * Numbered causes of a startup failure. The values 10 to 20 and Other at 90 are explicit, so each
 * number stays fixed even if members are reordered.
 */
namespace pos_app.Shared.Services
{
    /// <summary>
    /// The startup failures — each with exactly one cause.
    /// </summary>
    public enum StartupFailure
    {
        DiskFull             = 10,
        AccessDenied         = 11,
        FileLocked           = 12,
        DamagedDatabase      = 13,
        WrongKey             = 14, // 14 is wrong-key whatever the file holds
        ServerUnreachable    = 15,
        ServerLogin          = 16,
        MissingFile          = 17,
        OutOfMemory          = 18,
        WrongDate            = 19,
        WrongFiles           = 20,
        Other                = 90,
    }
}
