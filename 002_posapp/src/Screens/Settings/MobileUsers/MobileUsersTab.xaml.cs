/*
 * Hosts the staff-account list, and on Loaded creates a MobileUsersTabViewModel only when the
 * DataContext is not already one, so an existing model survives reloads.
 */
using System.Windows;
using System.Windows.Controls;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Models;

namespace pos_app.Screens.Settings.MobileUsers;

// ─── التَّبويب ───────────────────────────────────────────────────────
public partial class MobileUsersTab : UserControl
{
    public MobileUsersTab()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            if (DataContext is not MobileUsersTabViewModel)
                DataContext = new MobileUsersTabViewModel();
        };
    }
}
