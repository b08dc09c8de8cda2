/*
 * Only loads its XAML layout; no behavior is added in code.
 */
using System.Windows.Controls;

namespace pos_app.Screens.PurchaseReturns.Components;

public partial class ReturnInventoryInfoBar : UserControl
{
    public ReturnInventoryInfoBar()
    {
        InitializeComponent();
    }
}
