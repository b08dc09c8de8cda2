/*
 * Hosts the add-user form markup; the constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace pos_app.Screens.Settings.MobileUsers.Components;

/// <summary>
/// نموذج إضافة موظف الموبايل.
/// </summary>
public partial class MobileUserForm : UserControl
{
    public MobileUserForm()
    {
        InitializeComponent();
    }
}
