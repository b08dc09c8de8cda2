/*
 * Hosts the mobile sync tab and creates its own MobileSyncTabViewModel as DataContext.
 */
using System.Windows.Controls;

namespace pos_app.Screens.Settings.MobileSync;

public partial class MobileSyncTab : UserControl
{
    public MobileSyncTab()
    {
        InitializeComponent();
        DataContext = new MobileSyncTabViewModel();
    }
}
