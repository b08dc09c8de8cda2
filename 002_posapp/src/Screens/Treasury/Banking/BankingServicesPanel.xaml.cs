/*
 * Code-behind for the banking services panel, which only loads its XAML layout.
 */
using System.Windows.Controls;

namespace pos_app.Screens.Treasury.Banking;

/// <summary>لوحة مراقبة الخدمات المصرفية</summary>
public partial class BankingServicesPanel : UserControl
{
    public BankingServicesPanel() => InitializeComponent();
}
