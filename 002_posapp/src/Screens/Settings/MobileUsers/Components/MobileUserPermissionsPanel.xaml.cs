/*
 * Hosts the editor markup for the selected mobile user; the constructor only loads its XAML and
 * adds no logic.
 */
using System.Windows.Controls;

namespace pos_app.Screens.Settings.MobileUsers.Components;

/// <summary>
/// محرر موظف الموبايل: الاسم، الدور (مدير/موظف)، كلمة عبور جديدة اختيارية،
/// ومفاتيح الصلاحيات.
/// </summary>
public partial class MobileUserPermissionsPanel : UserControl
{
    public MobileUserPermissionsPanel()
    {
        InitializeComponent();
    }
}
