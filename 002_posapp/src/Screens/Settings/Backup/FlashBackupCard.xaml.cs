/*
 * Code-behind that lends the view model this control's file-system dialogs. When a
 * BackupSettingsTabViewModel becomes the DataContext, its PickFolder and PickFile delegates are
 * pointed at the methods below. Each method returns the chosen path, or null if the user cancels.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace pos_app.Screens.Settings.Backup
{
    /// <summary>
    /// النسخة اليدوية على فلاشة — اختيار الفلاشة أو المجلد والنسخ والاستعادة.
    /// </summary>
    public partial class FlashBackupCard : UserControl
    {
        public FlashBackupCard()
        {
            InitializeComponent();
            // Hooking DataContextChanged means a view model assigned after construction, or a
            // replacement one, still receives the delegates.
            DataContextChanged += (_, e) =>
            {
                if (e.NewValue is BackupSettingsTabViewModel vm)
                {
                    vm.PickFolder = PickFolder;
                    vm.PickFile = PickFile;
                }
            };
        }

        private string? PickFolder()
        {
            var dlg = new OpenFolderDialog { Title = "اختر مكان النسخة" };
            // ShowDialog returns a nullable bool, so only an explicit true counts as a choice. The
            // dialog is owned by this control's window.
            return dlg.ShowDialog(Window.GetWindow(this)) == true ? dlg.FolderName : null;
        }

        /// <summary>نافذة اختيار الملف لاستعادة نسخة يدوية.</summary>
        private string? PickFile()
        {
            // The filter lists the backup extension first, with all files as a fallback.
            var dlg = new OpenFileDialog
            {
                Title = "اختر ملف النسخة",
                Filter = "نسخة المنارة|*.almbackup|كل الملفات|*.*"
            };
            return dlg.ShowDialog(Window.GetWindow(this)) == true ? dlg.FileName : null;
        }
    }
}
