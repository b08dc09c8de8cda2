/*
 * Backs the old-debt dialog: the amount, notes and type buttons are bound from the XAML. Save
 * parses and checks the amount, copies the results into AmountValue, DebtTypeValue and NotesValue,
 * and closes the owning window with a true result; Cancel closes it with false. A positive amount
 * is a debt and needs a type chosen. A negative amount is an earlier credit: it shows a message
 * with its absolute value and is saved with the goods type.
 */
using System.Windows;
using System.Windows.Input;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Customers.Dialogs
{
    public class AddOldDebtDialogViewModel : BaseViewModel
    {
        private string _customerName = string.Empty;
        private string _amount = string.Empty;
        private string _notes = string.Empty;
        /// <summary>
        /// Save and Cancel set this window's DialogResult, which WPF only allows on a window opened
        /// with ShowDialog.
        /// </summary>
        private readonly Window _window;

        public string CustomerName
        {
            get => _customerName;
            set => SetProperty(ref _customerName, value);
        }

        public string Amount
        {
            get => _amount;
            set
            {
                // The credit flag and message are computed from the text, so they are raised by
                // hand after each real change.
                if (SetProperty(ref _amount, value))
                {
                    OnPropertyChanged(nameof(IsNegativeAmount));
                    OnPropertyChanged(nameof(NegativeAmountText));
                }
            }
        }

        /// <summary>Negative amount = pre-recorded customer credit (reduces debt, no cash involved).</summary>
        public bool IsNegativeAmount =>
            pos_app.Shared.Helpers.MoneyInput.TryParse(Amount, out var a) && a < 0m;

        /// <summary>
        /// Shows the negated amount in N2 with invariant culture, e.g. -150.5 shows 150.50; it is
        /// empty for unparseable, zero or positive input.
        /// </summary>
        public string NegativeAmountText =>
            pos_app.Shared.Helpers.MoneyInput.TryParse(Amount, out var a) && a < 0m
                ? $"رصيدٌ للزبون عندك {(-a).ToString("N2", System.Globalization.CultureInfo.InvariantCulture)} د.ل — يُنقص دينه ولا يمسّ الخزينة"
                : string.Empty;

        public string Notes
        {
            get => _notes;
            set => SetProperty(ref _notes, value);
        }

        private bool _isCash;
        public bool IsCash
        {
            get => _isCash;
            // Choosing one type clears the other. The chain stops because setting false triggers
            // nothing further, and both types start false.
            set { if (SetProperty(ref _isCash, value) && value) IsGoods = false; }
        }

        private bool _isGoods;
        public bool IsGoods
        {
            get => _isGoods;
            set { if (SetProperty(ref _isGoods, value) && value) IsCash = false; }
        }

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand SelectCashCommand { get; }
        public ICommand SelectGoodsCommand { get; }
        public bool DialogResult { get; private set; }
        public decimal AmountValue { get; private set; }
        /// <summary>
        /// Holds the cash type until Save overwrites it.
        /// </summary>
        public string DebtTypeValue { get; private set; } = "نقدي";
        public string? NotesValue { get; private set; }

        public AddOldDebtDialogViewModel(Window window, string customerName)
        {
            _window = window;
            _customerName = customerName;

            // Save is enabled for any non-blank text; Save itself checks the number.
            SaveCommand = new RelayCommand(_ => Save(), _ => CanSave());
            CancelCommand = new RelayCommand(_ => Cancel());
            SelectCashCommand = new RelayCommand(_ => IsCash = true);
            SelectGoodsCommand = new RelayCommand(_ => IsGoods = true);
        }

        private void Save()
        {
            // Unparseable text shows a warning and keeps the dialog open.
            if (!pos_app.Shared.Helpers.MoneyInput.TryParse(Amount, out decimal amount))
            {
                pos_app.Shared.Helpers.DialogHelper.ShowWarning("يرجى إدخال مبلغ صحيح", "تحذير");
                return;
            }

            // Zero is meaningless; negative = pre-recorded credit (no debt-type needed).
            if (amount == 0m)
            {
                pos_app.Shared.Helpers.DialogHelper.ShowWarning("المبلغ لا يكون صفراً — اكتبه موجباً للدين، أو سالباً للرصيد السابق.", "تحذير");
                return;
            }
            // A credit skips the debt-type check below.
            bool isCredit = amount < 0m;

            if (!isCredit && !IsCash && !IsGoods)
            {
                pos_app.Shared.Helpers.DialogHelper.ShowWarning("يرجى اختيار نوع الدين: نقدي أو بضاعة", "تحذير");
                return;
            }

            AmountValue = amount;
            // Blank notes are stored as null; other notes are trimmed.
            NotesValue = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();
            // The cash type is used only for a positive amount with IsCash set, so -200 with cash
            // selected still saves as goods.
            DebtTypeValue = !isCredit && IsCash ? "نقدي" : "بضاعة";

            // Results are set before the window closes so they are ready when ShowDialog returns.
            DialogResult = true;
            _window.DialogResult = true;
            _window.Close();
        }

        private bool CanSave()
        {
            return !string.IsNullOrWhiteSpace(Amount);
        }

        private void Cancel()
        {
            DialogResult = false;
            _window.DialogResult = false;
            _window.Close();
        }
    }
}
