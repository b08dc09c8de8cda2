/*
 * Code-behind for the customer edit window; it only builds the XAML-defined controls.
 */
using System.Windows.Controls;
using pos_app.Shared.Base;

namespace pos_app.Screens.Customers.Dialogs;

/// <summary>
/// نافذة حوارية لتعديل بيانات الزبون
/// </summary>
public partial class EditCustomerDialog : BaseResponsiveDialog
{
    public EditCustomerDialog()
    {
        InitializeComponent();
    }
}
