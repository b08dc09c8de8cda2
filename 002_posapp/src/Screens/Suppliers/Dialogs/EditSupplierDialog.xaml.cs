/*
 * Code-behind that only loads the supplier-edit dialog's XAML.
 */
using pos_app.Shared.Base;

namespace pos_app.Screens.Suppliers.Dialogs
{
	public partial class EditSupplierDialog : BaseResponsiveDialog
	{
		public EditSupplierDialog()
		{
			this.InitializeComponent();
		}
	}
}
