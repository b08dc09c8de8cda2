/*
 * Wraps one cloud backup item as a display row. It derives date, time and size text from the item
 * and flags whether this is the restore that can currently be undone. Its restore and undo buttons
 * call back into the owning settings tab view model.
 */
using System;
using System.Windows.Input;
using pos_app.Shared.Base;
using pos_app.Shared.Services;

namespace pos_app.Screens.Settings.Backup
{
    /// <summary>واحدة في سجل النسخ السحابية.</summary>
    public class BackupRowViewModel : BaseViewModel
    {
        private readonly BackupSettingsTabViewModel _parent;
        internal CloudBackupService.BackupItem Item { get; }

        /// <summary>
        /// When the upload time is unset (default DateTime), the row shows the item key in place of
        /// a date, and TimeText stays empty.
        /// </summary>
        public string DateText => Item.Uploaded != default
            ? Item.Uploaded.ToString("yyyy-MM-dd")
            : Item.Key;

        public string TimeText => Item.Uploaded != default
            ? "الساعة " + Item.Uploaded.ToString("HH:mm")
            : "";

        /// <summary>
        /// Sizes below 1048576 bytes show whole kilobytes with a floor of 1, so 300 bytes reads as
        /// 1. Larger sizes show megabytes to one decimal, so 2621440 bytes reads as 2.5.
        /// </summary>
        public string SizeText => Item.Size < 1048576
            ? $"{Math.Max(1, Item.Size / 1024)} ك.ب"
            : $"{Item.Size / 1024.0 / 1024.0:F1} م.ب";

        /// <summary>هذه النسخة هي المستعادة الآن (للتراجع).</summary>
        public bool IsRestored { get; }

        public ICommand RestoreCommand { get; }
        public ICommand UndoCommand { get; }

        public BackupRowViewModel(BackupSettingsTabViewModel parent, CloudBackupService.BackupItem item)
        {
            _parent = parent;
            Item = item;
            // This is computed once in the constructor, so the row must be rebuilt to reflect a
            // later restore or undo. The key comparison ignores case.
            IsRestored = CloudBackupService.UndoAvailable
                && string.Equals(CloudBackupService.AppliedRestoreKey, item.Key, StringComparison.OrdinalIgnoreCase);
            RestoreCommand = new RelayCommand(async _ => await _parent.RestoreAsync(Item));
            UndoCommand = new RelayCommand(_ => _parent.UndoRestore());
        }
    }
}
