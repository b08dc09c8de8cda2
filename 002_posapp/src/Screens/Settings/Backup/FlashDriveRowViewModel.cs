/*
 * Row view models for the manual backup card. There is one row per detected flash drive, whose
 * choose command copies the backup to that drive's root. There is also one row per copy already
 * saved there, whose restore command passes the copy's path and date to the settings tab view
 * model.
 */
using System.Windows.Input;
using pos_app.Shared.Base;
using pos_app.Shared.Services;

namespace pos_app.Screens.Settings.Backup
{
    /// <summary>بطاقة فلاشة يمكن النسخ إليها.</summary>
    public class FlashDriveRowViewModel
    {
        public string Name { get; }
        public ICommand ChooseCommand { get; }

        public FlashDriveRowViewModel(BackupSettingsTabViewModel parent, FlashBackupService.FlashDrive drive)
        {
            Name = drive.DisplayName;
            ChooseCommand = new RelayCommand(async _ => await parent.CopyToAsync(drive.Root));
        }
    }

    /// <summary>نسخة محفوظة في الفلاشة — يمكن استعادتها.</summary>
    public class FlashCopyRowViewModel
    {
        public string DateText { get; }
        public string SizeText { get; }
        public ICommand RestoreCommand { get; }

        public FlashCopyRowViewModel(BackupSettingsTabViewModel parent, FlashBackupService.FlashCopy copy)
        {
            // Date and time both come from the same copy date, as year-month-day followed by
            // 24-hour hours and minutes.
            DateText = $"{copy.Date:yyyy-MM-dd} الساعة {copy.Date:HH:mm}";
            // Size text is produced by the service's Megabytes helper.
            SizeText = FlashBackupService.Megabytes(copy.Size);
            RestoreCommand = new RelayCommand(async _ => await parent.RestoreFromFlashAsync(copy.Path, copy.Date));
        }
    }
}
