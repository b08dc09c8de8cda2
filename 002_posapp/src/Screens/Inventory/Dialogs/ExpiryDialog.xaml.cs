/*
 * Opens the expiry list window and gives it a view model holding this window, so that its close
 * command can shut it.
 */
using pos_app.Shared.Base;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs
{
    public partial class ExpiryDialog : BaseResponsiveDialog
    {
        public ExpiryDialog()
        {
            InitializeComponent();
            DataContext = new ExpiryDialogViewModel(this);
        }
    }
}
