/*
 * Gives the tab its own WhatsAppSettingsTabViewModel as DataContext. It activates the view model
 * on Loaded and whenever the tab becomes visible, and deactivates it on Unloaded or when the tab
 * is hidden.
 */
using pos_app.Screens.Settings.WhatsApp.Components;
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Settings.WhatsApp
{
    public partial class WhatsAppSettingsTab : UserControl
    {
        private WhatsAppSettingsTabViewModel? _vm;

        public WhatsAppSettingsTab()
        {
            InitializeComponent();

            _vm = new WhatsAppSettingsTabViewModel();
            DataContext = _vm;

            Loaded += (_, _) => _vm?.Activate();
            Unloaded += (_, _) => _vm?.Deactivate();

            // The view model is active only while the tab is visible.
            IsVisibleChanged += (_, e) =>
            {
                if (_vm == null) return;

                // Loaded and a visibility change can both fire when the tab is shown, so Activate
                // may be called twice in a row.
                if ((bool)e.NewValue)
                    _vm.Activate();
                else
                    _vm.Deactivate();
            };
        }
    }
}
