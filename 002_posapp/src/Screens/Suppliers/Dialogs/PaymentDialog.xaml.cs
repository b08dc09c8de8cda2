/*
 * Code-behind for the supplier payment dialog, plus its view model. The window owns the
 * payment-method choice: three buttons whose order fixes the index as 0 cash, 1 services and 2
 * split; a service picker filled after the window loads; and a split row where the service part is
 * recomputed as amount minus cash. Arrows, Tab, Down and Enter drive the same selection and save
 * paths as the mouse. The view model holds the amount, notes and debt and derives the remaining
 * balance. On save it runs its own amount checks, then calls back into the window's
 * ValidateAndSetServiceInfo to copy the method, service and split parts into itself before
 * confirming any overpayment and closing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Services;

namespace pos_app.Screens.Suppliers.Dialogs;

public partial class PaymentDialog : BaseResponsiveDialog
    {
        /// <summary>
        /// Set only by SelectService from a button whose Tag is a Service. It is cleared when cash
        /// is chosen, and validation requires it for the services and split methods.
        /// </summary>
        private Service? _selectedService;
        private List<Service> _availableServices = new();
        /// <summary>
        /// Order is fixed as cash, services, split; every numeric check against
        /// _selectedPaymentIndex (1 for services, 2 for split) depends on it.
        /// </summary>
        private Button[] _paymentButtons;
        private int _selectedPaymentIndex = 0;

        public PaymentDialog()
        {
            InitializeComponent();
            _paymentButtons = new Button[] { CashButton, ServicesButton, SplitButton };
            // When no DataContext is assigned yet, this first call only sets button styles and
            // panel visibility, and the view model keeps its own cash default.
            SelectPaymentMethod(0);
            Loaded += PaymentDialog_Loaded;
        }

        private async void PaymentDialog_Loaded(object sender, RoutedEventArgs e)
        {
            AmountTextBox.Focus();
            // Awaited after focusing, so the amount box is ready for typing while the service list
            // loads. Failures are caught inside LoadServicesAsync, so this async void handler does
            // not throw from the load.
            await LoadServicesAsync();
        }

        private async Task LoadServicesAsync()
        {
            try
            {
                // The scope lives until the await finishes, so the service resolved from it stays
                // valid for the whole query. If the service isn't registered, GetService returns
                // null and the panel stays empty.
                using var scope = App.ServiceProvider.CreateScope();
                var serviceManagementService = scope.ServiceProvider.GetService(typeof(IServiceManagementService)) as IServiceManagementService;
                if (serviceManagementService != null)
                {
                    _availableServices = await serviceManagementService.GetAllAsync();
                    DisplayServices();
                }
            }
            catch (Exception ex)
            {
                Shared.Helpers.DialogHelper.ShowError($"فشل تحميل بيانات الخدمات:\n{ex.Message}", "خطأ");
            }
        }

        private void DisplayServices()
        {
            // Builds the service buttons into ServicesPanel with ServiceButton_Click as their
            // handler; SelectService later reads each button's Tag as its Service.
            Shared.Helpers.ServicePickerHelper.Render(
                ServicesPanel,
                _availableServices,
                (Style)FindResource("SecondaryButton"),
                ServiceButton_Click,
                38,
                "Tab");
        }

        private void ServiceButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button) SelectService(button);
        }

        // التمرير بين الخدمات داخل فئة الخدمات (← / Tab). يرجع false إن لم توجد خدمات.
        private bool CycleServices(bool backwards)
        {
            // فقط عندما تكون فئة الخدمات معروضة (خدمات أو متعدد)
            if (ServicesGroupBox.Visibility != Visibility.Visible) return false;
            // A null result means there is nothing to move to, so the caller leaves the key
            // unhandled and normal focus movement applies.
            var next = Shared.Helpers.ServicePickerHelper.Next(ServicesPanel, _selectedService, backwards);
            if (next == null) return false;
            SelectService(next);
            return true;
        }

        private void SelectService(Button button)
        {
            // Buttons without a Service tag are ignored, and the previous selection stays in
            // place.
            if (!(button.Tag is Service service))
                return;

            pos_app.Shared.Helpers.ServicePickerHelper.ApplySelection(
                ServicesPanel,
                button,
                (Style)FindResource("SecondaryButton"),
                (Style)FindResource("PrimaryButton"));

            _selectedService = service;
            button.Focus();
        }

        private void PaymentMethodButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                int index = Array.IndexOf(_paymentButtons, button);
                if (index >= 0)
                {
                    SelectPaymentMethod(index);
                }
            }
        }

        private void SelectPaymentMethod(int index)
        {
            // The index is stored first because the Tab, Enter and text-change handlers all branch
            // on it.
            _selectedPaymentIndex = index;
            for (int i = 0; i < _paymentButtons.Length; i++)
            {
                UpdatePaymentButtonStyle(_paymentButtons[i], i == index);
            }

            // The method name comes from the button Tag, so the tags in the markup must match the
            // strings compared below.
            string paymentMethod = _paymentButtons[index].Tag?.ToString() ?? "نقدي";

            // الخدمات والمتعدد يحتاجان اختيار خدمة
            bool needService = paymentMethod == "خدمات" || paymentMethod == "متعدد";
            ServicesGroupBox.Visibility = needService ? Visibility.Visible : Visibility.Collapsed;

            // صف الجزء النقدي مرئي فقط في الدفع المتعدد
            if (SplitRow != null)
            {
                SplitRow.Visibility = paymentMethod == "متعدد" ? Visibility.Visible : Visibility.Collapsed;
            }

            if (!needService)
            {
                // Switching to cash drops any picked service, so switching back later requires a
                // new pick.
                _selectedService = null;
            }

            if (paymentMethod == "متعدد")
            {
                // Refreshes the service part because amount edits made while another method was
                // active did not update it.
                RecalcSplitService();
                SplitCashBox.Focus();
            }

            // تحديث قيم الـ ViewModel مباشرة
            if (DataContext is PaymentDialogViewModel vm)
            {
                vm.PaymentMethodValue = paymentMethod;
                // The service id is reset on every switch; ValidateAndSetServiceInfo sets it again
                // at save time from _selectedService.
                vm.ServiceIdValue = null;
            }

            // Focus ends on the chosen button, so in split mode this overrides the SplitCashBox
            // focus set above.
            _paymentButtons[index].Focus();
        }

        private void UpdatePaymentButtonStyle(Button button, bool isSelected)
        {
            if (isSelected)
            {
                button.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#10B981")); // اللون المختار - لون الزر الرئيسي في النظام
                button.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                button.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#059669")); // حدود غامقة قليلاً من لون الزر الرئيسي
                button.BorderThickness = new Thickness(3);
            }
            else
            {
                button.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#f1f5f9")); // اللون غير المختار
                button.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#64748b"));
                button.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#cbd5e1"));
                button.BorderThickness = new Thickness(2);
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // التنقل بين الدفع (نقدي | خدمات | متعدد) بالأسهم
            if (e.Key == Key.Left && !NotesTextBox.IsFocused)
            {
                // With FlowDirection RightToLeft the first button (cash) sits at the right, so
                // Left moves forward through the list and Right moves back.
                NavigatePaymentMethod(1);
                e.Handled = true;
            }
            else if (e.Key == Key.Right && !NotesTextBox.IsFocused)
            {
                NavigatePaymentMethod(-1);
                e.Handled = true;
            }
            // ArrowDown: من البيانات إلى أول زر خدمة (عندما تكون فئة الخدمات والخدمات معروضة)
            else if (e.Key == Key.Down && ServicesGroupBox.Visibility == Visibility.Visible)
            {
                // Down focuses the first service button only when one exists; otherwise the key is
                // left unhandled.
                var firstButton = Shared.Helpers.ServicePickerHelper.Buttons(ServicesPanel);
                if (firstButton.Count > 0)
                {
                    firstButton[0].Focus();
                    e.Handled = true;
                }
            }
            // Tab / Shift+Tab: دورة داخل الخدمات (للأمام/الخلف)
            else if (e.Key == Key.Tab)
            {
                bool backwards = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                // في الدفع المتعدد لا يلفّ Tab من الجزء النقدي
                if (SplitRow != null && SplitRow.Visibility == Visibility.Visible && !backwards && SplitCashBox.IsFocused)
                {
                    // يترك الـ Tab ينتقل بشكل طبيعي إلى الخدمة
                }
                else if (CycleServices(backwards))
                {
                    e.Handled = true;
                }
            }
            // Enter: حفظ الدفعة (ما لم نكن داخل حقل الملاحظات حتى يعمل Enter كسطر جديد)
            else if (e.Key == Key.Enter && !NotesTextBox.IsFocused)
            {
                // Enter validates the service choice before running SaveCommand, and Save calls
                // ValidateAndSetServiceInfo again, so both paths leave the same values in the view
                // model.
                if (DataContext is PaymentDialogViewModel vm)
                {
                    if (!ValidateAndSetServiceInfo())
                    {
                        e.Handled = true;
                        return;
                    }
                    vm.SaveCommand.Execute(null);
                    e.Handled = true;
                }
            }
        }

        private void NavigatePaymentMethod(int direction)
        {
            // Wraps at both ends. From split (2), a step of +1 gives 3, which becomes 0 (cash).
            // From cash, a step of -1 gives -1, which becomes 2.
            int newIndex = _selectedPaymentIndex + direction;

            if (newIndex < 0)
            {
                newIndex = _paymentButtons.Length - 1;
            }
            else if (newIndex >= _paymentButtons.Length)
            {
                newIndex = 0;
            }

            SelectPaymentMethod(newIndex);
        }

        private static bool TryParseAmount(string? text, out decimal value)
            => pos_app.Shared.Helpers.MoneyInput.TryParse(text, out value);

        // خدمات = المبلغ الكلي − الجزء النقدي
        private void RecalcSplitService()
        {
            if (SplitServiceBox == null) return;

            TryParseAmount(AmountTextBox.Text, out decimal total);
            TryParseAmount(SplitCashBox.Text, out decimal cash);

            // Example: amount 100 and cash 30 give 70.000. Cash 120 gives -20, which is shown as 0
            // rather than as a negative part.
            decimal service = total - cash;
            SplitServiceBox.Text = service > 0 ? service.ToString("F3") : "0";
        }

        private void AmountTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Amount edits only matter to the split row while split is selected; selecting split
            // later recalculates anyway.
            if (_selectedPaymentIndex == 2) RecalcSplitService();
        }

        private void SplitCashBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RecalcSplitService();
        }

        // Focus المبلغ بعد فتح الديالوج
        public void FocusAmount()
        {
            AmountTextBox.Focus();
            AmountTextBox.SelectAll();
        }

        // دالة للتحقق من الخدمات وتعبئة البيانات
        public bool ValidateAndSetServiceInfo()
        {
            // Cash (index 0) needs no checks and returns true, leaving the method value that
            // SelectPaymentMethod set.
            if (_selectedPaymentIndex == 1)
            {
                if (_selectedService == null)
                {
                    Shared.Helpers.DialogHelper.ShowWarning("يرجى اختيار خدمة", "تحذير");
                    return false;
                }
                if (DataContext is PaymentDialogViewModel vm)
                {
                    vm.PaymentMethodValue = "خدمات";
                    // The service id is copied only here, after the check, because
                    // SelectPaymentMethod clears it on every switch.
                    vm.ServiceIdValue = _selectedService.Id;
                }
            }
            else if (_selectedPaymentIndex == 2)
            {
                // متعدد: الخدمة + المبلغ + الجزء النقدي، والجزء النقدي يجب أن يكون أقل من المبلغ
                if (_selectedService == null)
                {
                    Shared.Helpers.DialogHelper.ShowWarning("يرجى اختيار خدمة لجزء الخدمات", "تحذير");
                    return false;
                }
                // Checks run in the order service, amount, cash part, then cash below amount. Each
                // failure focuses the field to correct and returns false at once.
                if (!TryParseAmount(AmountTextBox.Text, out decimal paidAmount) || paidAmount <= 0)
                {
                    Shared.Helpers.DialogHelper.ShowWarning("يرجى إدخال المبلغ أولاً", "تحذير");
                    AmountTextBox.Focus();
                    return false;
                }
                if (!TryParseAmount(SplitCashBox.Text, out decimal cashPart) || cashPart <= 0)
                {
                    Shared.Helpers.DialogHelper.ShowWarning("يرجى إدخال الجزء النقدي (أكبر من صفر)", "تحذير");
                    SplitCashBox.Focus();
                    return false;
                }
                // Example: amount 100 with cash 30 passes and stores 30 cash and 70 services. Cash
                // 100 fails because nothing would be left for the service part.
                if (cashPart >= paidAmount)
                {
                    Shared.Helpers.DialogHelper.ShowWarning("الجزء النقدي يجب أن يكون أقل من المبلغ\n(وإلا اختر «نقدي» مباشرة)", "تحذير");
                    SplitCashBox.Focus();
                    return false;
                }
                if (DataContext is PaymentDialogViewModel vm)
                {
                    vm.PaymentMethodValue = "متعدد";
                    vm.ServiceIdValue = _selectedService.Id;
                    vm.CashAmountValue = cashPart;
                    vm.ServiceAmountValue = paidAmount - cashPart;
                }
            }

            return true;
        }
    }

/// <summary>
/// The *Value properties hold the results, and a successful save is the only place they are
/// completed.
/// </summary>
public class PaymentDialogViewModel : BaseViewModel
    {
        private readonly Window _window;
        public string SupplierName { get; }
        public decimal CurrentDebt { get; }
        /// <summary>
        /// Set by the window's code-behind rather than through binding, and it raises no change
        /// notification; it starts as the cash tag.
        /// </summary>
        public string PaymentMethodValue { get; set; } = "نقدي";

        private string _amount = string.Empty;
        public string Amount
        {
            get => _amount;
            set
            {
                // The remaining balance depends on Amount, so both derived properties are
                // re-announced whenever the text actually changes.
                if (SetProperty(ref _amount, value))
                {
                    OnPropertyChanged(nameof(RemainingAfterPayment));
                    OnPropertyChanged(nameof(IsRemainingNegative));
                }
            }
        }

        private string _notes = string.Empty;
        public string Notes
        {
            get => _notes;
            set => SetProperty(ref _notes, value);
        }

        /// <summary>
        /// Example: debt 500 and amount 650 give -150, which turns the remaining-amount text red
        /// through IsRemainingNegative. If the amount text doesn't parse, the full debt is shown.
        /// </summary>
        public decimal RemainingAfterPayment
        {
            get
            {
                if (pos_app.Shared.Helpers.MoneyInput.TryParse(Amount, out decimal amount))
                {
                    return CurrentDebt - amount; // موجب = باقٍ عليه، سالب = يملك للمورد
                }
                return CurrentDebt;
            }
        }
        public bool IsRemainingNegative => RemainingAfterPayment < 0;

        public bool DialogResult { get; private set; }
        public decimal AmountValue { get; private set; }
        public string? NotesValue { get; private set; }
        /// <summary>
        /// These have public setters because the window fills them during validation;
        /// CashAmountValue and ServiceAmountValue are written only for split payments.
        /// </summary>
        public int? ServiceIdValue { get; set; } = null;
        public decimal CashAmountValue { get; set; } = 0;
        public decimal ServiceAmountValue { get; set; } = 0;

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        public PaymentDialogViewModel(Window window, string supplierName, decimal currentDebt)
        {
            // The window reference is needed to run the window's service validation, refocus the
            // amount and set DialogResult.
            _window = window ?? throw new ArgumentNullException(nameof(window));
            SupplierName = supplierName ?? throw new ArgumentNullException(nameof(supplierName));
            CurrentDebt = currentDebt;

            SaveCommand = new RelayCommand(_ => Save());
            CancelCommand = new RelayCommand(_ => Cancel());
        }

        private void Save()
        {
            // Amount checks come before the window's service validation, so an empty or
            // non-positive amount is reported without a service warning.
            if (string.IsNullOrWhiteSpace(Amount))
            {
                Shared.Helpers.DialogHelper.ShowWarning("يرجى إدخال المبلغ", "تحذير");
                return;
            }

            if (!pos_app.Shared.Helpers.MoneyInput.TryParse(Amount, out decimal amount))
            {
                Shared.Helpers.DialogHelper.ShowWarning("يرجى إدخال مبلغ صحيح", "تحذير");
                return;
            }

            if (amount <= 0)
            {
                Shared.Helpers.DialogHelper.ShowWarning("المبلغ يجب أن يكون أكبر من صفر", "تحذير");
                return;
            }

            // When the window isn't a PaymentDialog, service validation is skipped and the method
            // values stay as last set.
            var paymentDialog = _window as PaymentDialog;
            if (paymentDialog != null && !paymentDialog.ValidateAndSetServiceInfo())
            {
                return;
            }

            // الدفع الزائد (يرفع رصيد المورد ويسجَّل إيرادًا مستقلاً): تأكيد تحذيري
            if (Shared.Helpers.OverpaymentConfirmation.Needed(CurrentDebt, amount)
                && !Shared.Helpers.DialogHelper.ConfirmDestructive(
                    Shared.Helpers.OverpaymentConfirmation.SupplierMessage(SupplierName, CurrentDebt, amount),
                    "المبلغ أكبر من الدين", "حفظ السداد"))
            {
                (_window as PaymentDialog)?.FocusAmount();
                // Declining the overpayment warning keeps the dialog open, with the amount focused
                // and selected for editing.
                return;
            }

            // Results are copied only after every check passes; blank notes become null and other
            // notes are trimmed.
            AmountValue = amount;
            NotesValue = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();
            DialogResult = true;
            // Setting Window.DialogResult requires a window opened with ShowDialog, and it ends
            // that modal loop.
            _window.DialogResult = true;
            _window.Close();
        }

        private void Cancel()
        {
            // Cancel reports false and leaves the amount and service values untouched.
            DialogResult = false;
            _window.DialogResult = false;
            _window.Close();
        }
    }
