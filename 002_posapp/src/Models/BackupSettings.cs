/*
 * Backup options: automatic backups on, an empty path and DailyHour -1 by default.
 */
namespace pos_app.Models
{
    public class BackupSettings : SettingsSection
    {
        public bool AutoBackupEnabled { get; set; } = true;
        public string BackupPath { get; set; } = string.Empty;
        public int DailyHour { get; set; } = -1;
    }
}
