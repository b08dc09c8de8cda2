/*
 * Code-behind that only loads the old-debt dialog's XAML; the view model supplies the behaviour.
 */
using pos_app.Shared.Base;
using System.Windows.Controls;

namespace pos_app.Screens.Suppliers.Dialogs
{
    public partial class AddOldDebtDialog : BaseResponsiveDialog
    {
        public AddOldDebtDialog()
        {
            InitializeComponent();
        }
    }
}
