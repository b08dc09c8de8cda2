/*
 * The audit log settings tab builds its own AuditLogTabViewModel as DataContext, so each new tab
 * instance starts with a fresh one.
 */
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Settings.AuditLog
{
    /// <summary>
    /// سجل العمليات — تبويب داخل الإعدادات.
    /// </summary>
    public partial class AuditLogTab : UserControl
    {
        public AuditLogTab()
        {
            InitializeComponent();
            DataContext = new AuditLogTabViewModel();
        }
    }
}
