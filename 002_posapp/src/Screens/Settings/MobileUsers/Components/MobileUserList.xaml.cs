/*
 * Hosts the mobile user list markup and only loads its XAML.
 */
using System.Windows.Controls;

namespace pos_app.Screens.Settings.MobileUsers.Components;

/// <summary>
/// قائمة موظفي الموبايل.
/// </summary>
public partial class MobileUserList : UserControl
{
    public MobileUserList()
    {
        InitializeComponent();
    }
}
