/*
 * Loads the old-debt dialog layout, whose fields and buttons bind to its data context.
 */
using System.Windows;
using System.Windows.Controls;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Customers.Dialogs
{
    public partial class AddOldDebtDialog : BaseResponsiveDialog
    {
        public AddOldDebtDialog()
        {
            InitializeComponent();
        }
    }
}
