/*
 * Where the app keeps its runtime state files: the SQLite database pos.db, the licence file and the
 * cloud-backup credentials and state. They sit in the program's own folder, beside the executable,
 * as the updater's pre-update backup and the phone server's .env expect.
 */
namespace pos_app.Shared.Services;

public static class LicenseFileStore
{
    public static string RuntimeDirectory => AppDomain.CurrentDomain.BaseDirectory;
}
