/*
 * Backs the customer edit window by holding editable copies of the name and phone that are bound
 * to its text boxes. The Save and Cancel commands close the window passed in. Save checks the name
 * first and then checks the phone only when one was entered. The first failing check shows a
 * warning and leaves the window open. DialogResult lets the caller read the outcome after the
 * window closes.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Customers.Dialogs;

public class EditCustomerDialogViewModel : BaseViewModel
{
    private readonly Window _dialog;
    
    public bool DialogResult { get; private set; }

    private string _editName = string.Empty;
    public string EditName
    {
        get => _editName;
        set => SetProperty(ref _editName, value);
    }

    private string _editPhone = string.Empty;
    public string EditPhone
    {
        get => _editPhone;
        set => SetProperty(ref _editPhone, value);
    }

    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>
    /// The dialog must be shown with ShowDialog, because WPF throws when DialogResult is set on a
    /// window that was not.
    /// </summary>
    public EditCustomerDialogViewModel(Window dialog, string currentName, string? currentPhone)
    {
        _dialog = dialog;
        EditName = currentName;
        EditPhone = currentPhone ?? string.Empty;
        SaveCommand = new RelayCommand(_ => Save());
        CancelCommand = new RelayCommand(_ => Cancel());
    }

    private void Save()
    {
        if (string.IsNullOrWhiteSpace(EditName))
        {
            DialogHelper.ShowWarning("يجب إدخال اسم الزبون", "تحذير");
            return;
        }

        // Length is counted after trimming, so surrounding spaces do not count toward the
        // 200-character limit.
        if (EditName.Trim().Length > 200)
        {
            DialogHelper.ShowWarning("اسم الزبون طويل جداً (الحد الأقصى 200 حرف)", "تحذير");
            return;
        }

        // A blank phone skips every check. Otherwise the trimmed text must be exactly ten digits
        // starting with 09, as in 0912345678.
        if (!string.IsNullOrWhiteSpace(EditPhone))
        {
            var digits = EditPhone.Trim();
            if (!digits.All(char.IsDigit))
            {
                DialogHelper.ShowWarning("رقم الهاتف يجب أن يحتوي على أرقام فقط", "تحذير");
                return;
            }

            if (digits.Length != 10)
            {
                DialogHelper.ShowWarning("رقم الهاتف يجب أن يكون 10 أرقام بالضبط", "تحذير");
                return;
            }

            if (!digits.StartsWith("09"))
            {
                DialogHelper.ShowWarning("رقم الهاتف يجب أن يبدأ بـ 09", "تحذير");
                return;
            }
        }

        // Both flags are set to true, so the view model and the window report the same result
        // after Close.
        DialogResult = true;
        _dialog.DialogResult = true;
        _dialog.Close();
    }

    private void Cancel()
    {
        DialogResult = false;
        _dialog.DialogResult = false;
        _dialog.Close();
    }
}
