/*
 * Holds editable copies of a supplier's name and phone and validates them when Save runs. The
 * checks run in a fixed order and stop at the first failure with a warning, leaving the dialog
 * open. The name must be present and at most 200 characters after trimming. Only when a phone was
 * entered must it be digits only, exactly ten long and start with "09". On success the dialog
 * closes with a true DialogResult, and the caller then reads EditName and EditPhone.
 */
using System.Linq;
using System.Windows.Input;
using pos_app.Shared.Base;

namespace pos_app.Screens.Suppliers.Dialogs
{
	public class EditSupplierDialogViewModel : BaseViewModel
	{
		private readonly System.Windows.Window _dialog;

		public System.Windows.Input.ICommand SaveCommand { get; }
	public System.Windows.Input.ICommand CancelCommand { get; }
	public bool DialogResult { get; private set; }
public string EditName { get => _editName; set => SetProperty(ref _editName, value); }
        public string EditPhone { get => _editPhone; set => SetProperty(ref _editPhone, value); }

        private string _editName = string.Empty;
        private string _editPhone = string.Empty;

        public EditSupplierDialogViewModel(System.Windows.Window dialog, string currentName, string currentPhone)
        {
            _dialog = dialog;
            EditName = currentName;
            // A null phone becomes empty, so Save's blank-phone branch accepts it.
            EditPhone = currentPhone ?? string.Empty;
            
            // There is no can-execute check, so Save is always clickable and all validation
            // happens inside it.
            SaveCommand = new RelayCommand(_ => Save());
            CancelCommand = new RelayCommand(_ => Cancel());
        }

        private void Save()
        {
            if (string.IsNullOrWhiteSpace(EditName))
            {
                pos_app.Shared.Helpers.DialogHelper.ShowWarning("يجب إدخال اسم المورد", "تحذير");
            }
            else if (EditName.Trim().Length > 200)
            {
                pos_app.Shared.Helpers.DialogHelper.ShowWarning("اسم المورد طويل جداً (الحد الأقصى 200 حرف)", "تحذير");
            }
            else if (!string.IsNullOrWhiteSpace(EditPhone))
            {
                // Validates the trimmed phone: "0912345678" passes, "091234567" fails the length
                // check and "1234567890" fails the prefix check.
                string phone = EditPhone.Trim();
                if (!phone.All(char.IsDigit))
                {
                    pos_app.Shared.Helpers.DialogHelper.ShowWarning("رقم الهاتف يجب أن يحتوي على أرقام فقط", "تحذير");
                }
                else if (phone.Length != 10)
                {
                    pos_app.Shared.Helpers.DialogHelper.ShowWarning("رقم الهاتف يجب أن يكون 10 أرقام بالضبط", "تحذير");
                }
                else if (!phone.StartsWith("09"))
                {
                    pos_app.Shared.Helpers.DialogHelper.ShowWarning("رقم الهاتف يجب أن يبدأ بـ 09", "تحذير");
                }
                else
                {
                    DialogResult = true;
                    _dialog.DialogResult = true;
                    _dialog.Close();
                }
            }
            else
            {
                // An empty or whitespace phone skips phone validation entirely.
                DialogResult = true;
                _dialog.DialogResult = true;
                _dialog.Close();
            }
        }

        private void Cancel()
        {
            // Cancel closes with a false result and applies none of the checks, whatever the
            // fields hold.
            DialogResult = false;
            _dialog.DialogResult = false;
            _dialog.Close();
        }
    }
}
