/*
 * Three outcomes of the pre-update backup, so NotNeeded stays distinct from Done and Failed.
 */
using System.IO.Compression;

namespace pos_app.Shared.Services
{
    /// <summary>The outcome of the backup taken before an update is applied.</summary>
    public enum PreUpdateBackupStatus
    {
        NotNeeded,
        Done,
        Failed,
    }
}
