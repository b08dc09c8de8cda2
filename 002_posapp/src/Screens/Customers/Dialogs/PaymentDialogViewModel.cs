/*
 * Holds the payment dialog's state and its save/cancel logic for a single customer and debt. The
 * amount typed as text drives a live remaining-debt preview. Save validates in stages, asks the
 * window to check the service or split choice, asks for confirmation when the amount exceeds the
 * debt, and only then publishes the results and closes the window. The window code writes
 * PaymentMethodValue, ServiceIdValue and the split amounts directly.
 */
using System;
using System.Windows.Input;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Customers.Dialogs
{
    public class PaymentDialogViewModel : BaseViewModel
    {
        /// <summary>
        /// Used to close the window with a result and, when it is a PaymentDialog, to run its
        /// service validation and refocus the amount.
        /// </summary>
        private readonly System.Windows.Window _window;
        private string _amount = string.Empty;
        private string _notes = string.Empty;

        public string CustomerName { get; }
        public decimal CurrentDebt { get; }
        public string PaymentMethodValue { get; set; } = "نقدي";
        
        public string Amount
        {
            get => _amount;
            set
            {
                // The remaining-debt preview depends on Amount, so both computed properties are
                // raised only when the text actually changes.
                if (SetProperty(ref _amount, value))
                {
                    // إشعار بتغيير القيم المحسوبة
                    OnPropertyChanged(nameof(RemainingAfterPayment));
                    OnPropertyChanged(nameof(IsRemainingNegative));
                }
            }
        }

        public string Notes
        {
            get => _notes;
            set => SetProperty(ref _notes, value);
        }

        /// <summary>
        /// Example: debt 100 with amount "30" gives 70, and amount "150" gives -50, which makes
        /// IsRemainingNegative true. Unparsable text shows the full debt.
        /// </summary>
        public decimal RemainingAfterPayment
        {
            get
            {
                if (MoneyInput.TryParse(Amount, out decimal amount))
                {
                    return CurrentDebt - amount;
                }
                return CurrentDebt;
            }
        }

        public bool IsRemainingNegative => RemainingAfterPayment < 0;

        /// <summary>
        /// Kept apart from Window.DialogResult so the caller can read the outcome from the view
        /// model. AmountValue and NotesValue are set only on a successful save.
        /// </summary>
        public bool DialogResult { get; private set; }
        public decimal AmountValue { get; private set; }
        public string? NotesValue { get; private set; }
        
        // الخدمة المختارة (اختياري)
        public int? ServiceIdValue { get; set; }

        // جزء النقد والخدمة عند طريقة "متعدد"
        public decimal CashAmountValue { get; set; }
        public decimal ServiceAmountValue { get; set; }

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        public PaymentDialogViewModel(System.Windows.Window window, string customerName, decimal currentDebt)
        {
            _window = window ?? throw new ArgumentNullException(nameof(window));
            CustomerName = customerName ?? throw new ArgumentNullException(nameof(customerName));
            CurrentDebt = currentDebt;

            SaveCommand = new RelayCommand(_ => Save());
            CancelCommand = new RelayCommand(_ => Cancel());
        }

        /// <summary>
        /// The checks run in a fixed order: empty text, parse, positive amount, then the window's
        /// service or split check, then the overpayment confirmation. Any failure returns with the
        /// window left open.
        /// </summary>
        private void Save()
        {
            if (string.IsNullOrWhiteSpace(Amount))
            {
                DialogHelper.ShowWarning("يرجى إدخال المبلغ", "تحذير");
                return;
            }

            if (!MoneyInput.TryParse(Amount, out decimal amount))
            {
                DialogHelper.ShowWarning("يرجى إدخال مبلغ صحيح", "تحذير");
                return;
            }

            if (amount <= 0)
            {
                DialogHelper.ShowWarning("المبلغ يجب أن يكون أكبر من صفر", "تحذير");
                return;
            }

            // التحقق من اختيار الخدمة إذا كانت الخدمات مفعلة
            var paymentDialog = _window as PaymentDialog;
            // Service validation runs only when the owning window is a PaymentDialog. Any other
            // window skips it.
            if (paymentDialog != null)
            {
                if (!paymentDialog.ValidateAndSetServiceInfo())
                {
                    return; // فشل التحقق
                }
            }

            // تأكيد صريح عند تفوّق المبلغ على الدين (كشف الخطأ المطبعي)
            if (OverpaymentConfirmation.Needed(CurrentDebt, amount) &&
                !DialogHelper.ConfirmDestructive(
                    OverpaymentConfirmation.CustomerMessage(CustomerName, CurrentDebt, amount),
                    "المبلغ أكبر من الدين",
                    "حفظ السداد"))
            {
                // إلغاء الحفظ: أعد التركيز للمبلغ
                (_window as PaymentDialog)?.FocusAmount();
                // Declining the confirmation keeps the dialog open and leaves every result
                // property unchanged.
                return;
            }

            AmountValue = amount;
            // Whitespace-only notes become null. Other notes are stored trimmed.
            NotesValue = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();
            DialogResult = true;
            // The caller reads AmountValue, NotesValue, PaymentMethodValue, ServiceIdValue and the
            // split amounts once this window has closed with true.
            _window.DialogResult = true;
            _window.Close();
        }

        private void Cancel()
        {
            DialogResult = false;
            _window.DialogResult = false;
            _window.Close();
        }
    }
}
