namespace pos_app.Shared.Services
{
    /// <summary>
    /// What applying an update achieved.
    /// </summary>
    public enum UpdateApplyResult
    {
        /// <summary>A helper process was started; this process must exit.</summary>
        Launched,

        /// <summary>Nothing to do (no package prepared, or it was taken): carry on as before.</summary>
        NotStarted,

        /// <summary>The pre-update database backup failed, so the update is refused.</summary>
        BackupFailed,
    }
}
