/*
 * Hosts the sidebar settings tab, with its own SidebarSettingsTabViewModel as DataContext.
 */
using System.Windows.Controls;

namespace pos_app.Screens.Settings.Sidebar
{
    public partial class SidebarSettingsTab : UserControl
    {
        public SidebarSettingsTab()
        {
            InitializeComponent();
            DataContext = new SidebarSettingsTabViewModel();
        }
    }
}
