/*
 * Hosts the diagnostics view model and ties its active state to the tab's visibility: showing
 * activates it, while hiding or unloading deactivates it.
 */
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Settings.Diagnostics
{
    /// <summary>
    /// تبويب التشخيص في الإعدادات — «إرسال التشخيص» + «الدعم عن بعد».
    /// </summary>
    public partial class DiagnosticsTab : UserControl
    {
        private readonly DiagnosticsTabViewModel _vm;

        public DiagnosticsTab()
        {
            InitializeComponent();

            DataContext = _vm = new DiagnosticsTabViewModel();

            // تفعيل/إيقاف بحسب الظهور
            Loaded += (_, _) => { if (IsVisible) _vm.Activate(); };
            // Unloaded deactivates even without a visibility change, so a tab taken out of the
            // tree does not stay active.
            Unloaded += (_, _) => _vm.Deactivate();
            IsVisibleChanged += (_, e) =>
            {
                // Loaded and this handler can both call Activate when the tab appears.
                if ((bool)e.NewValue) _vm.Activate();
                else _vm.Deactivate();
            };
        }
    }
}
