/*
 * Code-behind for the backup settings tab. The constructor binds the controls to a new
 * BackupSettingsTabViewModel. The Reactivate click opens a modal activation dialog that offers a
 * data reset, then asks that view model to refresh, and shows any failure as a warning.
 */
using System.Windows;
using System.Windows.Controls;
using pos_app.Licensing;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Settings.Backup
{
    /// <summary>
    /// تبويب "النسخ الاحتياطي" في شاشة الإعدادات.
    ///
    /// يحتوي:
    ///   • بطاقة حالة النسخ اليومي عبر الإنترنت (سحابة) — مع ساعة النسخ اليومي.
    ///   • بطاقة النسخة على الفلاشة.
    ///   • قائمة النسخ السابقة.
    /// </summary>
    public partial class BackupSettingsTab : UserControl
    {
        public BackupSettingsTab()
        {
            InitializeComponent();
            // ReactivateButton_Click later finds this view model again through DataContext.
            DataContext = new BackupSettingsTabViewModel();
        }

        /// <summary>زر Reactivate — يفتح فورم التفعيل في وضع التجديد.</summary>
        private void ReactivateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var vm = new ActivationDialogViewModel(renew: true);
                var dlg = new ActivationDialog(vm)
                {
                    Owner = Window.GetWindow(this),
                };
                // ShowDialog blocks until the dialog closes, and its result is ignored, so the
                // refresh below runs whether the user finishes or cancels.
                dlg.ShowDialog();

                // بعد بدء تفعيل جديد، نُعيد تحميل الحالة الفعالة.
                if (DataContext is BackupSettingsTabViewModel bvm)
                    bvm.AfterReactivation();
            }
            catch (System.Exception ex)
            {
                // Errors from showing the dialog or from AfterReactivation end up here.
                DialogHelper.ShowWarning(
                    "تعذّر فتح نافذة التفعيل:\n\n" + ex.Message,
                    "النسخ الاحتياطي");
            }
        }

        /// <summary>زر «خيارات النسخ» — يفتح نافذة وقت النسخ اليومي، ثم يعيد قراءة الاختيار المحفوظ.</summary>
        private void OptionsButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new BackupOptionsDialog { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true && DataContext is BackupSettingsTabViewModel vm)
                vm.ReloadPrefs();
        }
    }
}
