/*
 * Collects one expense (amount, description, date and payment mode) and exposes the validated
 * values through read-only properties that the caller reads after the dialog returns true. The
 * constructor binds the window to itself. The edit constructor pre-fills the text fields, but
 * restoring the payment mode waits for `Loaded`: the service list has to be fetched first, and
 * that list decides whether the service and split modes exist at all. `PayMethod_Changed` and the
 * two `TextChanged` handlers keep the visible rows and the derived split service part in step.
 * `SaveButton_Click` validates in a fixed order and sets the outputs only when every check passes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Shared.Base;
using Microsoft.Extensions.DependencyInjection;

namespace pos_app.Screens.Expenses.Dialogs
{
    /// <summary>
    /// حوار إضافة/تعديل مصروف.
    /// طرق الدفع:
    ///   • نقدي   — يُخصم بالكامل من الخزينة.
    ///   • خدمات  — مصروف على الخدمة؛ لا يدخل الخزينة أصلاً.
    ///   • متعدد  — جزء نقدي يُخصم من الخزينة + جزء على الخدمة
    ///              (الباقي تلقائياً).
    /// </summary>
    public partial class ExpenseDialog : BaseResponsiveDialog, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by `OnPropertyChanged` so the XAML bindings to `TitleText` and `SelectedDate`
        /// refresh.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private string _titleText = "إضافة مصروف";
        private DateTime _selectedDate = DateTime.Now;
        /// <summary>
        /// Null in add mode. The edit constructor sets it after `this()` has run, and it is still
        /// set before `Loaded` fires, so `ApplyEditingPayment` sees it.
        /// </summary>
        private readonly pos_app.Models.Expense _editing;
        private List<Service> _services = new List<Service>();

        public string Description { get; private set; } = string.Empty;
        public string PaymentMethod { get; private set; } = "نقدي";

        public ExpenseDialog()
        {
            InitializeComponent();
            DataContext = this;
            TitleText = "إضافة مصروف جديد";
            SelectedDate = DateTime.Now;

            // Services load asynchronously once the window is shown. The payment-mode restore for
            // an edited expense runs at the end of that load, not in the constructor.
            Loaded += async (_, _) => await LoadServicesAsync();
        }

        public ExpenseDialog(pos_app.Models.Expense expense) : this()
        {
            _editing = expense;
            TitleText = "تعديل مصروف";
            // This assignment fires `AmountTextBox_TextChanged`, but no recalculation happens
            // because the split radio is not checked yet.
            AmountTextBox.Text = expense.Amount.ToString("F3");
            DescriptionTextBox.Text = expense.Description;
            // Fills the bound date, so the `DatePicker` shows the stored expense date through the
            // two-way binding.
            SelectedDate = expense.ExpenseDate;
        }

        public string TitleText
        {
            get => _titleText;
            set { _titleText = value; OnPropertyChanged(nameof(TitleText)); }
        }

        public DateTime SelectedDate
        {
            get => _selectedDate;
            set { _selectedDate = value; OnPropertyChanged(nameof(SelectedDate)); }
        }

        public decimal Amount { get; private set; }
        public DateTime ExpenseDate { get; private set; }
        public decimal CashAmount { get; private set; }
        public decimal ServiceAmount { get; private set; }
        public int? ServiceId { get; private set; }

        private async System.Threading.Tasks.Task LoadServicesAsync()
        {
            try
            {
                // A fresh DI scope per load. The resolved service lives only until the `try` block
                // ends.
                using var scope = App.ServiceProvider.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IServiceManagementService>();
                // A null result is replaced with an empty list, so `_services` is never null after
                // loading.
                _services = await svc.GetAllAsync() ?? new List<Service>();
            }
            catch
            {
                // Any failure is treated as "no services", which hides the service and split modes.
                // An edited service or split expense is not rewritten as cash: the dialog warns and closes.
                _services = new List<Service>();
                if (_editing != null && (_editing.PaymentMethod == "خدمات" || _editing.PaymentMethod == "متعدد"))
                {
                    DialogHelper.ShowWarning("تعذّر تحميل الخدمات، لا يمكن تعديل هذا المصروف الآن", "تحذير");
                    Close();
                    return;
                }
            }

            // With no services, only cash remains selectable. `ApplyEditingPayment` then falls
            // back to cash, even for an expense saved in another mode.
            if (_services.Count == 0)
            {
                // لا خدمات معرّفة → أنماط الخدمات غير متاحة.
                ServiceRadio.Visibility = Visibility.Collapsed;
                SplitRadio.Visibility = Visibility.Collapsed;
            }
            else
            {
                ServiceCombo.ItemsSource = _services;
                // Preselecting the first service means the service and split modes always start
                // with a selection while services exist.
                ServiceCombo.SelectedIndex = 0;
            }

            ApplyEditingPayment();
        }

        /// <summary>أعد بناء حالة الحوار لمصروف موجود من طريقة دفعه.</summary>
        private void ApplyEditingPayment()
        {
            // Add mode keeps the cash radio that the XAML checks by default.
            if (_editing == null) return;
            // The cash value and any unrecognised value fall through the switch to the cash radio
            // below.
            switch (_editing.PaymentMethod)
            {
                case "خدمات":
                    if (_services.Count > 0)
                    {
                        // Checking the radio raises `Checked`, so `PayMethod_Changed` runs and
                        // shows the service row.
                        ServiceRadio.IsChecked = true;
                        SelectServiceById(_editing.ServiceId);
                        return;
                    }
                    break;
                case "متعدد":
                    if (_services.Count > 0)
                    {
                        SplitRadio.IsChecked = true;
                        SelectServiceById(_editing.ServiceId);
                        // The stored cash part is restored, but the service part is recomputed
                        // from the current totals rather than read from `_editing.ServiceAmount`.
                        SplitCashBox.Text = _editing.CashAmount.ToString("F3");
                        RecalcSplitService();
                        return;
                    }
                    break;
            }
            // Reached for cash expenses, and for service or split expenses when no services
            // loaded. Saving in the latter case records the expense as cash.
            CashRadio.IsChecked = true;
        }

        private void SelectServiceById(int? serviceId)
        {
            if (serviceId == null) return;
            // If the stored id is missing from the list, the combo keeps the first service
            // selected at load.
            var match = _services.FirstOrDefault(s => s.Id == serviceId.Value);
            if (match != null) ServiceCombo.SelectedItem = match;
        }

        /// <summary>تبديل أنماط الدفع: لوحة نوع الخدمة + لوحة الجزء النقدي + إظهار أثر الخزينة.</summary>
        private void PayMethod_Changed(object sender, RoutedEventArgs e)
        {
            // `CashRadio` is declared `IsChecked="True"` ahead of these elements in the XAML, so
            // `Checked` fires during `InitializeComponent` while they are still null.
            if (ServiceTypeRow == null || SplitRow == null || TreasuryHint == null) return;

            bool isServicesPay = ServiceRadio.IsChecked == true;
            bool isSplitPay = SplitRadio.IsChecked == true;

            ServiceTypeRow.Visibility = (isServicesPay || isSplitPay) ? Visibility.Visible : Visibility.Collapsed;
            SplitRow.Visibility = isSplitPay ? Visibility.Visible : Visibility.Collapsed;

            // The hint explains the treasury effect: the service mode deducts nothing, the split
            // mode deducts only the cash part, and the cash mode deducts the full amount.
            TreasuryHint.Text = isServicesPay
                ? "مصروف الخدمات لا يُخصم من الخزينة (لم يدخل الدرج أصلاً)"
                : isSplitPay
                    ? "يُخصم الجزء النقدي فقط من الخزينة — جزء الخدمات لا يمس الدرج"
                    : "يُخصم المصروف النقدي من الخزينة الحالية";

            // Refreshes the derived service part as soon as the split mode is chosen.
            if (isSplitPay) RecalcSplitService();
        }

        private void AmountTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The null-conditional covers `TextChanged` firing before `SplitRadio` exists. Outside
            // the split mode the derived box is left as it is.
            if (SplitRadio?.IsChecked == true) RecalcSplitService();
        }

        private void SplitCashBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Recalculates in every mode; the result is only visible while the split row is shown.
            RecalcSplitService();
        }

        /// <summary>تحليل نصي للمبالغ.</summary>
        private static bool TryParseAmount(string text, out decimal value)
            => pos_app.Shared.Helpers.MoneyInput.TryParse(text, out value);

        /// <summary>الجزء على الخدمة = الإجمالي − النقدي (تلقائي).</summary>
        private void RecalcSplitService()
        {
            // `SplitServiceBox` is created after `SplitCashBox` in the XAML, so early
            // `TextChanged` calls arrive before it exists.
            if (SplitServiceBox == null) return;
            // The parse results are ignored, so this preview never blocks; `SaveButton_Click` does
            // the real validation.
            TryParseAmount(AmountTextBox.Text, out decimal amount);
            TryParseAmount(SplitCashBox.Text, out decimal cash);
            // Example: amount 10.000 and cash 3.5 show 6.500. Cash of 10 or more shows "0" instead
            // of a negative figure.
            decimal rest = amount - cash;
            SplitServiceBox.Text = rest > 0 ? rest.ToString("F3") : "0";
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // التحقق من المبلغ
            if (string.IsNullOrWhiteSpace(AmountTextBox.Text))
            {
                // Each failed check shows a warning, focuses the offending field where there is
                // one, and returns with `DialogResult` unset and the outputs untouched.
                DialogHelper.ShowWarning("الرجاء إدخال المبلغ", "تحذير");
                AmountTextBox.Focus();
                return;
            }

            if (!TryParseAmount(AmountTextBox.Text, out decimal amount) || amount <= 0)
            {
                DialogHelper.ShowWarning("الرجاء إدخال مبلغ صحيح أكبر من صفر", "تحذير");
                AmountTextBox.Focus();
                return;
            }

            // التحقق من الوصف
            if (string.IsNullOrWhiteSpace(DescriptionTextBox.Text))
            {
                DialogHelper.ShowWarning("الرجاء إدخال وصف المصروف", "تحذير");
                DescriptionTextBox.Focus();
                return;
            }

            // The limit applies to the trimmed text, which is also what gets stored as
            // `Description`.
            if (DescriptionTextBox.Text.Trim().Length > 500)
            {
                DialogHelper.ShowWarning("الوصف طويل جداً (الحد الأقصى 500 حرف)", "تحذير");
                DescriptionTextBox.Focus();
                return;
            }

            // قاعدة التاريخ: ما بعد اليوم ممنوع
            if (PurchaseDateRule.IsFuture(SelectedDate, DateTime.Now))
            {
                DialogHelper.ShowWarning("لا يُحفظ مصروفٌ بتاريخٍ لاحقٍ لليوم.\nاختر تاريخ اليوم أو يوماً سابقاً.", "تاريخ المستند");
                ExpenseDatePicker.Focus();
                return;
            }

            // Only one radio in the `PayMethod` group can be checked, so at most one of these
            // flags is true; neither being true means cash.
            bool isServicesPay = ServiceRadio.IsChecked == true;
            bool isSplitPay = SplitRadio.IsChecked == true;

            // التحقق من نوع الخدمة عند اختيار نمط يستخدمها
            if ((isServicesPay || isSplitPay) && !(ServiceCombo.SelectedItem is Service))
            {
                // Needed when a service-based mode is chosen but the combo holds no `Service`
                // item.
                DialogHelper.ShowWarning("الرجاء اختيار نوع الخدمة", "تحذير");
                return;
            }

            // التحقق من الجزء النقدي في النمط المتعدد
            decimal cashPart = 0;
            decimal servicePart = 0;
            if (isSplitPay)
            {
                // The cash part must be strictly between zero and the amount, so both parts are
                // positive. With amount 10, cash 10 is rejected and cash 4 gives a service part of
                // 6.
                if (!TryParseAmount(SplitCashBox.Text, out cashPart) || cashPart <= 0)
                {
                    DialogHelper.ShowWarning("الرجاء إدخال الجزء النقدي (أكبر من صفر)", "تحذير");
                    SplitCashBox.Focus();
                    return;
                }
                if (cashPart >= amount)
                {
                    DialogHelper.ShowWarning("الجزء النقدي يجب أن يكون أقل من مبلغ المصروف\n(وإلا اختر «نقدي» مباشرة)", "تحذير");
                    SplitCashBox.Focus();
                    return;
                }
                // Computed from the parsed values rather than read from `SplitServiceBox`, so the
                // display text never affects what is stored.
                servicePart = amount - cashPart;
            }

            // From here on the outputs hold `CashAmount + ServiceAmount == Amount` in every mode.
            Amount = amount;
            Description = DescriptionTextBox.Text.Trim();
            ExpenseDate = SelectedDate;

            if (isServicesPay)
            {
                PaymentMethod = "خدمات";
                CashAmount = 0m;
                ServiceAmount = amount;       // الخدمة هنا لا تدخل الخزينة
                ServiceId = (ServiceCombo.SelectedItem as Service)?.Id;
            }
            else if (isSplitPay)
            {
                PaymentMethod = "متعدد";
                CashAmount = cashPart;
                ServiceAmount = servicePart;
                ServiceId = (ServiceCombo.SelectedItem as Service)?.Id;
            }
            else
            {
                PaymentMethod = "نقدي";
                CashAmount = amount;
                ServiceAmount = 0m;
                // The cash mode clears `ServiceId` even if the hidden combo still has a selection.
                ServiceId = null;
            }

        DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // The output properties keep their defaults, so the caller must check `DialogResult`
            // before reading them.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Callers pass `nameof(...)` explicitly; `CallerMemberName` fills the name only when it is
        /// omitted.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
