/*
 * Code-behind for the label-copies row; it only loads the caption and copies box.
 */
using System.Windows.Controls;

namespace pos_app.Screens.Inventory.Dialogs.Components;

/// <summary>
/// صف نسخ الليبل داخل AuditDialog.
/// </summary>
public partial class LabelCopiesRow : UserControl {
    public LabelCopiesRow() {
        InitializeComponent();
    }
}
