/*
 * Collects a signed opening amount and an optional note for a supplier, and returns them through
 * AmountValue and NotesValue. The amount stays as text while it is typed, and IsNegativeAmount and
 * NegativeAmountText reparse it on every change to show the credit-balance hint. Save validates
 * the input, stores the results, and then closes the window with a true DialogResult. Callers
 * should read the values only after a true result.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Suppliers.Dialogs
{
    public class AddOldDebtDialogViewModel : BaseViewModel
    {
        private readonly Window _window;
        private string _supplierName = string.Empty;
        public string SupplierName
        {
            get => _supplierName;
            set => SetProperty(ref _supplierName, value);
        }

        private string _amount = string.Empty;
        public string Amount
        {
            get => _amount;
            // Raises the two derived properties only when the text actually changes, so the hint
            // appears and disappears as the user types.
            set { if (SetProperty(ref _amount, value)) { OnPropertyChanged(nameof(IsNegativeAmount)); OnPropertyChanged(nameof(NegativeAmountText)); } }
        }

        /// <summary>سالبٌ = الحساب لك عند المورد (يُنقص ما تدين به).</summary>
        public bool IsNegativeAmount => MoneyInput.TryParse(Amount, out var v) && v < 0;

        /// <summary>
        /// For example, "-150" gives the hint with 150.00, while "150" or unparseable text gives an
        /// empty string. Invariant formatting keeps the separators fixed.
        /// </summary>
        public string NegativeAmountText => MoneyInput.TryParse(Amount, out var v) && v < 0
            ? "رصيدٌ لك عند المورد " + (-v).ToString("N2", CultureInfo.InvariantCulture) + " د.ل — يُنقص ما تدين به ولا يمسّ الخزينة"
            : string.Empty;

        private string _notes = string.Empty;
        public string Notes
        {
            get => _notes;
            set => SetProperty(ref _notes, value);
        }

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public bool DialogResult { get; private set; }

        /// <summary>
        /// Set only on a successful save; it stays 0 after Cancel.
        /// </summary>
        public decimal AmountValue { get; private set; }
        /// <summary>
        /// Null when the note is blank, otherwise the trimmed text.
        /// </summary>
        public string NotesValue { get; private set; }

        public AddOldDebtDialogViewModel(Window window, string supplierName)
        {
            _window = window;
            _supplierName = supplierName;
            // Save stays disabled while the amount box is blank; every other check happens inside
            // Save.
            SaveCommand = new RelayCommand(_ => Save(), _ => CanSave());
            CancelCommand = new RelayCommand(_ => Cancel());
        }

        private void Save()
        {
            if (!pos_app.Shared.Helpers.MoneyInput.TryParse(Amount, out var val))
            {
                pos_app.Shared.Helpers.DialogHelper.ShowWarning("يرجى إدخال مبلغ صحيح", "تحذير");
                return;
            }

            // المبلغ الموجب دينٌ يُضاف، والسالب رصيدٌ يُنقص — الصفر وحده ممنوع.
            if (val == 0)
            {
                pos_app.Shared.Helpers.DialogHelper.ShowWarning("المبلغ لا يكون صفراً — اكتبه موجباً للدين، أو سالباً للرصيد السابق.", "تحذير");
                return;
            }

            // The values are stored before the window closes, so they are ready when ShowDialog
            // returns.
            AmountValue = val;
            NotesValue = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();
            DialogResult = true;
            // The window's own DialogResult becomes ShowDialog's return value. The view model's
            // flag mirrors it for callers that hold only the view model.
            _window.DialogResult = true;
            _window.Close();
        }

        private bool CanSave() => !string.IsNullOrWhiteSpace(Amount);

        private void Cancel()
        {
            // Leaves the results untouched, so AmountValue and NotesValue keep their defaults.
            DialogResult = false;
            _window.DialogResult = false;
            _window.Close();
        }
    }
}
