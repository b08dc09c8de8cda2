/*
 * Runs the customer debt-payment dialog, where the user picks cash (index 0), services (index 1)
 * or split (index 2) and, for the last two, a service card. Choosing a method restyles the three
 * method buttons, shows or hides the service and split sections, and writes the method to the view
 * model. Services load asynchronously after the window is shown. Keyboard shortcuts are read in
 * PreviewKeyDown before child controls see them. ValidateAndSetServiceInfo is called by both the
 * Enter shortcut and the view model's Save, and it moves the service and split amounts into the
 * view model.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Customers.Dialogs
{
    public partial class PaymentDialog : BaseResponsiveDialog
    {
        /// <summary>
        /// Replaced as a whole once loading finishes. Until then it is empty, so no service cards
        /// exist.
        /// </summary>
        private List<Service> _availableServices = new List<Service>();
        /// <summary>
        /// The card chosen last. It is cleared whenever a method without services is selected, and
        /// CycleServices uses it as the starting point.
        /// </summary>
        private Service? _selectedService;
        /// <summary>
        /// Its order (cash, services, split) defines the indexes used by _selectedPaymentIndex and
        /// by ValidateAndSetServiceInfo.
        /// </summary>
        private Button[] _paymentButtons = null!;
        /// <summary>
        /// Mirrors the highlighted button, so the key navigation and the validation know the
        /// current mode without reading styles.
        /// </summary>
        private int _selectedPaymentIndex = 0;

        public PaymentDialog()
        {
            InitializeComponent();
            // Must be filled before SelectPaymentMethod, which indexes this array and restyles
            // every button in it.
            _paymentButtons = new[] { CashButton, ServicesButton, SplitButton };
            SelectPaymentMethod(0); // Default: Cash

            // تحميل الخدمات عند فتح الـ Dialog
            this.Loaded += PaymentDialog_Loaded;
        }

        /// <summary>
        /// عند تحميل الـ Dialog
        /// </summary>
        private async void PaymentDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Focus moves to the amount before the await, so typing can start while the services
            // are still loading.
            AmountTextBox.Focus();
            await LoadServicesAsync();
        }

        /// <summary>
        /// تحميل الخدمات من قاعدة البيانات
        /// </summary>
        private async Task LoadServicesAsync()
        {
            try
            {
                // A fresh DI scope is created for this one load and disposed when the method
                // leaves, so the service and anything it holds last only for this query.
                using var scope = App.ServiceProvider.CreateScope();
                var serviceManagementService = scope.ServiceProvider.GetService(typeof(IServiceManagementService)) as IServiceManagementService;

                // If the service is not registered, loading is skipped silently and the service
                // panel stays empty.
                if (serviceManagementService != null)
                {
                    _availableServices = await serviceManagementService.GetAllAsync();
                    DisplayServices();
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"فشل تحميل بيانات الخدمات:\n{ex.Message}", "خطأ");
            }
        }

        /// <summary>
        /// عرض الخدمات
        /// </summary>
        private void DisplayServices()
        {
            // Builds one button per service in ServicesPanel and wires each to
            // ServiceButton_Click. The 38 and "Tab" are passed through as they are.
            ServicePickerHelper.Render(
                ServicesPanel,
                _availableServices,
                (Style)FindResource("SecondaryButton"),
                ServiceButton_Click,
                38,
                "Tab");
        }

        /// <summary>
        /// عند النقر على زر الخدمة
        /// </summary>
        private void ServiceButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                SelectService(button);
            }
        }

        private void SelectService(Button button)
        {
            // Only buttons whose Tag holds a Service count. Any other button is ignored and the
            // current selection is kept.
            if (button.Tag is not Service service) return;

            // Swaps the primary style onto the clicked card and the secondary style onto the rest,
            // so one card looks selected at a time.
            ServicePickerHelper.ApplySelection(
                ServicesPanel,
                button,
                (Style)FindResource("SecondaryButton"),
                (Style)FindResource("PrimaryButton"));

            _selectedService = service;
            button.Focus();
        }

        /// <summary>
        /// Tab / Shift+Tab: تنقّل دوري بين الخدمات. يُرجع false إذا كان
        /// المجموعة مخفية (الوضع نقدي) فلا يستهلك الـ Tab.
        /// </summary>
        private bool CycleServices(bool backwards)
        {
            // Returning false in cash mode leaves the Tab key unhandled, so normal WPF focus
            // movement still works.
            if (ServicesGroupBox.Visibility != Visibility.Visible) return false;
            var next = ServicePickerHelper.Next(ServicesPanel, _selectedService, backwards);
            // No next card (for example, an empty list) also leaves Tab to WPF.
            if (next is null) return false;
            SelectService(next);
            return true;
        }

        /// <summary>
        /// عند النقر على زر طريقة الدفع
        /// </summary>
        private void PaymentMethodButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                // Maps the clicked button back to its position in _paymentButtons. A button
                // outside the array returns -1 and is ignored.
                int index = Array.IndexOf(_paymentButtons, button);
                if (index >= 0)
                {
                    SelectPaymentMethod(index);
                }
            }
        }

        /// <summary>
        /// تحديد طريقة الدفع (0=نقدي, 1=خدمات, 2=متعدد)
        /// </summary>
        private void SelectPaymentMethod(int index)
        {
            _selectedPaymentIndex = index;

            // تحديث ألوان الأزرار
            for (int i = 0; i < _paymentButtons.Length; i++)
            {
                UpdatePaymentButtonStyle(_paymentButtons[i], i == index);
            }

            // The mode is read from the button's Tag, not from the index. A missing Tag falls back
            // to the cash text.
            string method = _paymentButtons[index].Tag?.ToString() ?? "نقدي";
            bool showServices = method == "خدمات" || method == "متعدد";

            // خدمات / متعدد: أظهر قائمة الخدمات (في "متعدد" جزء الخدمة = الباقي
            // تلقائيًا من المبلغ ناقص الجزء النقدي).
            ServicesGroupBox.Visibility = showServices ? Visibility.Visible : Visibility.Collapsed;
            // Null-checked in case this runs before the split row exists.
            if (SplitRow != null)
                SplitRow.Visibility = method == "متعدد" ? Visibility.Visible : Visibility.Collapsed;
            // Dropping the selection in cash mode keeps a stale service from being sent if the
            // user later switches back.
            if (!showServices)
                _selectedService = null;

            // Entering split mode recalculates the service share at once from whatever amount is
            // already typed.
            if (method == "متعدد")
            {
                RecalcSplitService();
                SplitCashBox.Focus();
            }

            // إعلام ViewModel
            if (DataContext is PaymentDialogViewModel viewModel)
            {
                // This is skipped when the DataContext is not a PaymentDialogViewModel, and the
                // view model then keeps its own default method. The service id is reset here and
                // set again only by ValidateAndSetServiceInfo.
                viewModel.PaymentMethodValue = method;
                viewModel.ServiceIdValue = null; // سيتم تعيينه عند الحفظ
            }

            // إعادة التركيز
            if (method != "متعدد")
                _paymentButtons[index].Focus();
        }

        /// <summary>
        /// تحديث نمط زر طريقة الدفع
        /// </summary>
        private void UpdatePaymentButtonStyle(Button button, bool isSelected)
        {
            // Selection is shown with brushes built from fixed colours, not with styles, so these
            // values override the XAML look for all three buttons.
            if (isSelected)
            {
                // النمط المحدد
                button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
                button.Foreground = new SolidColorBrush(Colors.White);
                button.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#059669"));
                button.BorderThickness = new Thickness(3);
            }
            else
            {
                // النمط غير المحدد
                button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f1f5f9"));
                button.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748b"));
                button.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#cbd5e1"));
                button.BorderThickness = new Thickness(2);
            }
        }


        /// <summary>
        /// التعامل مع الاختصارات (في PreviewKeyDown لالتقاط الأسهم والـ Tab قبل الـ Controls)
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // سهم يسار - التنقل للاختيار التالي
            if (e.Key == Key.Left && !NotesTextBox.IsFocused)
            {
                // Left adds 1 and Right subtracts 1. NavigatePaymentMethod wraps at both ends.
                NavigatePaymentMethod(1);
                e.Handled = true;
                return;
            }

            // سهم يمين - التنقل للاختيار السابق
            if (e.Key == Key.Right && !NotesTextBox.IsFocused)
            {
                NavigatePaymentMethod(-1);
                e.Handled = true;
                return;
            }

            // سهم أسفل - الانتقال إلى قائمة الخدمات (إن كانت ظاهرة)
            if (e.Key == Key.Down)
            {
                if (ServicesGroupBox.Visibility == Visibility.Visible)
                {
                    // Down only moves focus to the first card and does not select it. The key
                    // stays unhandled when the panel is hidden or has no cards.
                    var firstServiceButton = ServicePickerHelper.Buttons(ServicesPanel);
                    if (firstServiceButton.Count > 0)
                    {
                        firstServiceButton[0].Focus();
                        e.Handled = true;
                    }
                }
                return;
            }

            // Tab — تنقّل دوري بين بطاقات الخدمة. في وضع التقسيم:
            // Tab من حقل الجزء النقدي يبقى سلوك WPF الطبيعي —
            // Shift+Tab دائمًا خدمات.
            if (e.Key == Key.Tab)
            {
                // Shift decides the direction, both for cycling the cards and for the split-mode
                // exception below.
                bool backwards = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

                // In split mode, a forward Tab from the cash box returns without handling, so the
                // default focus move runs. Shift+Tab there still cycles the services.
                if (SplitRow != null
                    && SplitRow.Visibility == Visibility.Visible
                    && !backwards
                    && SplitCashBox.IsFocused)
                    return;

                // Marked handled only when a card was actually selected. Otherwise WPF's normal
                // Tab behaviour applies.
                if (CycleServices(backwards)) e.Handled = true;
                return;
            }

            // Enter - تسجيل الدفع (ما لم يكن حقل الملاحظات في التركيز)
            if (e.Key == Key.Enter && !NotesTextBox.IsFocused)
            {
                // Enter with the notes box focused skips this block and is left unhandled for the
                // notes box.
                if (DataContext is PaymentDialogViewModel viewModel)
                {
                    // التحقق من اختيار خدمة إذا كانت الخدمات مفعلة
                    if (!ValidateAndSetServiceInfo())
                    {
                        e.Handled = true;
                        return;
                    }

                    // حفظ السداد
                    viewModel.SaveCommand.Execute(null);
                    // ValidateAndSetServiceInfo runs again inside Save. With the same state it
                    // passes again, so no second warning appears.
                    e.Handled = true;
                }
                return;
            }
        }

        /// <summary>
        /// التنقل بين طرق الدفع
        /// </summary>
        private void NavigatePaymentMethod(int direction)
        {
            // Wrap example: at index 2, Left gives 3, which becomes 0. At index 0, Right gives -1,
            // which becomes 2.
            int newIndex = _selectedPaymentIndex + direction;

            // التعامل مع التطويف (Wrapping)
            if (newIndex < 0)
            {
                newIndex = _paymentButtons.Length - 1; // الانتقال لآخر زر
            }
            else if (newIndex >= _paymentButtons.Length)
            {
                newIndex = 0; // الانتقال لأول زر
            }

            // تحديد الزر الجديد
            SelectPaymentMethod(newIndex);
        }

        private static bool TryParseAmount(string? text, out decimal value) =>
            MoneyInput.TryParse(text, out value);

        /// <summary>
        /// وضع "متعدد": الباقي خدمة تلقائيًا = المبلغ − نقدي.
        /// </summary>
        private void RecalcSplitService()
        {
            if (SplitServiceBox == null) return;
            // The parse results are not checked, so whatever value each failed parse leaves behind
            // is used in the subtraction.
            TryParseAmount(AmountTextBox.Text, out decimal amount);
            TryParseAmount(SplitCashBox.Text, out decimal cash);
            // Example: amount 10 and cash 4 give a rest of 6, shown as "6.000" (F3 means three
            // decimals). Cash 12 gives -2, shown as "0".
            decimal rest = amount - cash;
            SplitServiceBox.Text = rest > 0 ? rest.ToString("F3") : "0";
        }

        private void AmountTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The amount only affects the service share in split mode. Cash edits always
            // recalculate, and the split row is hidden in the other modes.
            if (_selectedPaymentIndex == 2) RecalcSplitService();
        }

        private void SplitCashBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RecalcSplitService();
        }

        // تركيز حقل المبلغ — يُنادى بعد إغلاق نافذة تأكيد تفوّق المبلغ على الدين
        public void FocusAmount()
        {
            // Selecting all the text lets the user overwrite a mistyped amount after declining the
            // overpayment prompt.
            AmountTextBox.Focus();
            AmountTextBox.SelectAll();
        }

        /// <summary>
        /// التحقق من صحة اختيار الخدمة وتعيين معلوماته
        /// </summary>
        public bool ValidateAndSetServiceInfo()
        {
            // Cash mode falls through to return true and leaves the view model unchanged.
            if (_selectedPaymentIndex == 1) // خدمات
            {
                if (_selectedService == null)
                {
                    DialogHelper.ShowWarning("يرجى اختيار خدمة", "تحذير");
                    return false;
                }

                if (DataContext is PaymentDialogViewModel viewModel)
                {
                    viewModel.PaymentMethodValue = "خدمات";
                    viewModel.ServiceIdValue = _selectedService.Id;
                }
            }
            else if (_selectedPaymentIndex == 2) // متعدد: جزء نقدي + الباقي خدمة تلقائيًا
            {
                if (_selectedService == null)
                {
                    DialogHelper.ShowWarning("يرجى اختيار خدمة لجزء الخدمات", "تحذير");
                    return false;
                }
                // The total is checked again here because split amounts are derived from it: a
                // missing or non-positive total cannot be divided.
                if (!TryParseAmount(AmountTextBox.Text, out decimal amount) || amount <= 0)
                {
                    DialogHelper.ShowWarning("يرجى إدخال المبلغ أولاً", "تحذير");
                    AmountTextBox.Focus();
                    return false;
                }
                if (!TryParseAmount(SplitCashBox.Text, out decimal cash) || cash <= 0)
                {
                    DialogHelper.ShowWarning("يرجى إدخال الجزء النقدي (أكبر من صفر)", "تحذير");
                    SplitCashBox.Focus();
                    return false;
                }
                // Cash must be strictly below the total, so the service share is always positive.
                // Example: total 10 with cash 10 is rejected, while cash 4 passes and leaves 6 for
                // the service.
                if (cash >= amount)
                {
                    DialogHelper.ShowWarning("الجزء النقدي يجب أن يكون أقل من المبلغ\n(وإلا اختر «نقدي» مباشرة)", "تحذير");
                    SplitCashBox.Focus();
                    return false;
                }

                if (DataContext is PaymentDialogViewModel viewModel)
                {
                    viewModel.PaymentMethodValue = "متعدد";
                    viewModel.ServiceIdValue = _selectedService.Id;
                    // These split values are set only after all checks pass. They follow the
                    // current amount and cash text, not the displayed SplitServiceBox.
                    viewModel.CashAmountValue = cash;
                    viewModel.ServiceAmountValue = amount - cash;
                }
            }

            return true;
        }
    }
}
