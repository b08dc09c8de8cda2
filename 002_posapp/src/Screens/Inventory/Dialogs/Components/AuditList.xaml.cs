/*
 * Code-behind that only loads the read-only, single-selection audit grid markup.
 */
using System.Windows.Controls;

namespace pos_app.Screens.Inventory.Dialogs.Components;

public partial class AuditList : UserControl
{
    public AuditList()
    {
        InitializeComponent();
    }
}
