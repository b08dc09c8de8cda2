/*
 * Hosts the treasury toggles and gives each instance its own TreasurySettingsTabViewModel, which
 * follows employee selection by itself.
 */
using System.Windows.Controls;

namespace pos_app.Screens.Settings.Treasury
{
    /// <summary>
    /// Reusable treasury settings tab: per-employee or system-default
    /// treasury display toggles.
    /// </summary>
    public partial class TreasurySettingsTab : UserControl
    {
        public TreasurySettingsTab()
        {
            InitializeComponent();
            DataContext = new TreasurySettingsTabViewModel();
        }
    }
}
