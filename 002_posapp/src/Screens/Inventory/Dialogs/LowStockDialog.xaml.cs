/*
 * Loads the dialog's XAML layout, then binds a view model that is given the dialog itself.
 */
using pos_app.Shared.Base;

namespace pos_app.Screens.Inventory.Dialogs {
    public partial class LowStockDialog : BaseResponsiveDialog {
        public LowStockDialog() {
            InitializeComponent();
            DataContext = new LowStockDialogViewModel(this);
        }
    }
}
