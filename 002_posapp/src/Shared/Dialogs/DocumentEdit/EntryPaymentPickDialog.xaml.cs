/*
 * Lets the user pick a new payment method for one saved transaction, or a new debt type for an old
 * debt, and returns the choice as a PaymentPick. The constructor decides which method buttons are
 * visible and enabled, and picks the starting method. LoadAsync runs once on Loaded: it fetches
 * the services, builds their buttons and applies the starting method through SelectMethod.
 * SelectMethod, SelectService and RecalcSplit keep _method, _selectedService and the split display
 * in step, and Confirm validates them into a PaymentChange before closing. EntryPaymentPicker
 * wraps creating and showing the dialog, and returns null on cancel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Shared.Services.PurchaseEdit;

namespace pos_app.Shared.Dialogs.DocumentEdit
{
    /// <summary>
    /// تغيير طريقة الدفع لحركة (شراء / مورد قديم / فاتورة بيع / زبون قديم)،
    /// أو نوع الدين القديم. أربعة أزرار للطرق؛ خطّ الخدمة لا يُرى إلا في
    /// حالتَي الخدمات والمتعدد.
    /// </summary>
    public partial class EntryPaymentPickDialog : BaseResponsiveDialog
    {
        /// <summary>
        /// _request is null only when the parameterless constructor is used; LoadAsync, RecalcSplit
        /// and Confirm then do nothing.
        /// </summary>
        private readonly PaymentPickRequest? _request;
        private readonly bool _oldDebt;
        private readonly bool _customerSide;
        private List<Service> _services = [];
        private Service? _selectedService;
        private string _method = "نقدي";
        /// <summary>
        /// Ensures services load only once, even if Loaded fires again or a test calls LoadAsync
        /// directly.
        /// </summary>
        private bool _loaded;

        /// <summary>للاختبار فقط: مصدر الخدمات بدل الخدمة الحقيقية.</summary>
        internal static Func<List<Service>>? ServicesForTest { get; set; }

        public EntryPaymentPickDialog()
        {
            InitializeComponent();
        }

        public EntryPaymentPickDialog(PaymentPickRequest request)
            : this()
        {
            _request = request;
            // Old-debt mode depends only on the ledger type text. It replaces the services and
            // split buttons with the goods button.
            _oldDebt = request.LedgerType == "دين قديم";
            _customerSide = DocumentDeleteRules.IsCustomerSide(request.Kind);
            HeaderTitle.Text = _oldDebt ? "تغيير نوع الدين" : "تغيير طريقة الدفع";
            var docTitle = DocumentDeleteRules.Title(request.Kind, request.LedgerType);
            HeaderHint.Text =
                $"{docTitle} {request.Number} — المبلغ " +
                request.Total.ToString("N2", CultureInfo.InvariantCulture) +
                (string.IsNullOrWhiteSpace(request.PartyName)
                    ? ""
                    : " — " + request.PartyName);

            // الخدمات والمتعدد لكل حركة غير الدين القديم؛ البضاعة للدين القديم وحده.
            CashButton.Visibility = Visibility.Visible;
            ServicesButton.Visibility = _oldDebt
                ? Visibility.Collapsed : Visibility.Visible;
            SplitButton.Visibility = _oldDebt
                ? Visibility.Collapsed : Visibility.Visible;
            GoodsButton.Visibility = _oldDebt
                ? Visibility.Visible : Visibility.Collapsed;
            // الدين القديم بالسالب لا يكون نقدياً.
            if (_oldDebt && request.Total < 0)
                CashButton.IsEnabled = false;

            // النوع الحالي إن كان معروضاً، وإلا أول نوع معروض.
            _method = Methods.Any(b => (string)b.Tag == request.Start.Method
                                       && b.Visibility == Visibility.Visible
                                       && b.IsEnabled)
                ? request.Start.Method
                : (string)Methods.First(b => b.Visibility == Visibility.Visible
                                             && b.IsEnabled).Tag;
            // The split cash box is prefilled only when the dialog starts on split.
            if (_method == "متعدد")
                SplitCashBox.Text = request.Start.Cash.ToString(
                    "0.###", CultureInfo.InvariantCulture);
            // Loading waits for Loaded so that the async service fetch runs after the window is
            // shown instead of inside the constructor.
            Loaded += async (_, _) => await LoadAsync();
        }

        /// <summary>الاختيار، أو null عند الإلغاء.</summary>
        public PaymentPick? Result { get; private set; }

        internal string SelectedMethod => _method;
        internal Service? SelectedService => _selectedService;

        private IEnumerable<Button> Methods => [CashButton, ServicesButton, SplitButton, GoodsButton];

        /// <summary>أزرار الخدمات تُبنى وقت التحميل لا في XAML.</summary>
        internal async Task LoadAsync()
        {
            if (_loaded || _request == null)
                return;
            _loaded = true;
            if (!_oldDebt)
            {
                try
                {
                    if (ServicesForTest != null)
                        _services = ServicesForTest();
                    else
                    {
                        // A scope is created for this fetch alone, so the resolved service lives
                        // only for the call.
                        using var scope = App.ServiceProvider.CreateScope();
                        var serviceService =
                            scope.ServiceProvider.GetRequiredService<IServiceManagementService>();
                        // A null list from the service is treated as an empty list.
                        _services = await serviceService.GetAllAsync() ?? [];
                    }
                }
                catch (Exception ex)
                {
                    // After a failed fetch the list is empty, but the transaction's own service
                    // may still be added below.
                    DialogHelper.ShowError("فشل تحميل بيانات الخدمات:\n" + ex.Message, "خطأ");
                    _services = [];
                }

                // If the fetched list lacks the transaction's current service, that service is put
                // first so the existing choice stays selectable. For example, fetched ids 2 and 5
                // with a start service id of 9 give the order 9, 2, 5.
                if (_request.Start.ServiceId is { } own &&
                    _services.All(s => s.Id != own))
                    _services.Insert(0, new Service { Id = own,
                        Name = _request.Start.ServiceName ?? "خدمة الحركة" });

                if (_services.Count == 0)
                {
                    // With no service at all, services and split cannot be offered, so any other
                    // starting method falls back to cash. Cash is never disabled outside old-debt
                    // mode.
                    ServicesButton.Visibility = Visibility.Collapsed;
                    SplitButton.Visibility = Visibility.Collapsed;
                    if (_method != "نقدي")
                        // لا خدمة مصرفية ممكنة → افتح الحوار على طريقة متاحة.
                        _method = "نقدي";
                }
                else
                {
                    // Each rendered button's Tag holds its Service, which the preselect lookup,
                    // SelectService and SelectServiceById all depend on.
                    ServicePickerHelper.Render(ServicesPanel, _services,
                        (Style)FindResource("SecondaryButton"),
                        ServiceButton_Click, 38, "Tab");

                    // اختيار افتراضي: خدمة الحركة إن كانت موجودة.
                    var preselect = ServicePickerHelper.Buttons(ServicesPanel)
                        .FirstOrDefault(b => b.Tag is Service service
                                             && service.Id == _request.Start.ServiceId);
                    if (preselect != null)
                        SelectService(preselect, focus: false);
                }
            }

            // Runs in old-debt mode as well, so the starting button is painted and focused and its
            // hint is shown.
            SelectMethod(_method, focus: true);
        }

        private void MethodButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: string method })
                SelectMethod(method, focus: true);
        }

        /// <summary>يبدّل الطريقة، ويُبرز حقول التفاصيل حسب الحاجة.</summary>
        internal void SelectMethod(string method, bool focus = false)
        {
            // A method whose button is hidden or disabled is ignored, leaving the current method
            // and the painting unchanged.
            var chosen = Methods.FirstOrDefault(b => (string)b.Tag == method
                                                     && b.Visibility == Visibility.Visible
                                                     && b.IsEnabled);
            if (chosen == null)
                return;
            _method = method;
            foreach (var button in Methods)
                Paint(button, ReferenceEquals(button, chosen));

            // The service list is shown for split too, because split's remainder needs a service.
            bool services = method is "خدمات" or "متعدد";
            ServicesBox.Visibility = services ? Visibility.Visible : Visibility.Collapsed;
            SplitRow.Visibility = method == "متعدد" ? Visibility.Visible : Visibility.Collapsed;
            MethodHint.Text = HintFor(method);
            // Recalculating here makes the remainder match the cash box as soon as split is
            // opened.
            if (method == "متعدد")
                RecalcSplit();
            if (focus)
            {
                if (method == "متعدد") SplitCashBox.Focus();
                else chosen.Focus();
            }
        }

        /// <summary>
        /// Old-debt hints depend only on whether cash is chosen and on the sign of the total. Other
        /// hints depend on the method and, for cash, on which side the transaction is on.
        /// </summary>
        private string HintFor(string method)
        {
            if (_oldDebt)
                return method == "نقدي"
                    ? "نقدٌ خرج من الدرج للزبون — يُنقص المبلغ المتوقع في الخزينة"
                    : (_request != null && _request.Total < 0
                        ? "دين بضاعة بلا حركة نقدية — لا يؤثر على الخزينة. " +
                          "الدين القديم بالسالب (رصيدٌ سابق للزبون) لا يكون نقدياً — " +
                          "النقد الذي يدفعه الزبون يُسجَّل «سداد»."
                        : "دين بضاعة بلا حركة نقدية — لا يؤثر على الخزينة");
            return method switch
            {
                "خدمات" => "لا يمسّ الخزينة — يُحسب في الخدمات المصرفية باسم خدمته",
                "متعدد" => "الجزء النقدي وحده في الخزينة، وجزء الخدمات في الخدمات المصرفية",
                _ => _customerSide ? "المبلغ كلّه يدخل الخزينة" : "المبلغ كلّه يخرج من الخزينة",
            };
        }

        /// <summary>
        /// Builds new brushes on every call. The selected button gets a green fill, white text and
        /// a 3-pixel border; the others get grey with a 2-pixel border.
        /// </summary>
        private static void Paint(Button button, bool selected)
        {
            button.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(selected ? "#10B981" : "#F1F5F9"));
            button.Foreground = new System.Windows.Media.SolidColorBrush(
                selected ? System.Windows.Media.Colors.White
                         : (System.Windows.Media.Color)
                           System.Windows.Media.ColorConverter.ConvertFromString("#64748B"));
            button.BorderBrush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(selected ? "#059669" : "#CBD5E1"));
            button.BorderThickness = new Thickness(selected ? 3 : 2);
        }

        private void ServiceButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button chosen)
                SelectService(chosen, focus: true);
        }

        private void SelectService(Button button, bool focus)
        {
            // Buttons without a Service in their Tag are ignored, so _selectedService always holds
            // a real Service.
            if (button.Tag is not Service service)
                return;
            ServicePickerHelper.ApplySelection(ServicesPanel, button,
                (Style)FindResource("SecondaryButton"),
                (Style)FindResource("PrimaryButton"));
            _selectedService = service;
            if (focus)
                button.Focus();
        }

        /// <summary>للاختبار: اختيار خدمة بمعرّفها.</summary>
        internal bool SelectServiceById(int id)
        {
            // Returns false when no button has that id, for example before LoadAsync has built the
            // buttons.
            var button = ServicePickerHelper.Buttons(ServicesPanel)
                .FirstOrDefault(b => (b.Tag as Service)?.Id == id);
            if (button == null)
                return false;
            SelectService(button, focus: false);
            return true;
        }

        private void SplitCashBox_TextChanged(object sender, TextChangedEventArgs e) => RecalcSplit();

        private void RecalcSplit()
        {
            if (SplitServiceText == null || _request == null)
                return; // قبل بناء الواجهة
            MoneyInput.TryParse(SplitCashBox.Text, out var cash);
            // The remainder is clamped at zero. With a total of 100, cash of 30 shows 70, while
            // cash of 120 shows 0.
            var remainder = _request.Total - cash;
            SplitServiceText.Text = (remainder > 0 ? remainder : 0)
                .ToString("0.###", CultureInfo.InvariantCulture);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Left moves to the next visible, enabled method and Right to the previous one,
            // wrapping at both ends. For example, with Cash, Services and Split visible and Split
            // current (index 2), Left gives (2+1+3)%3 = 0, which is Cash. If the current method is
            // not in the list, at is -1 and Left lands on index 0.
            if (e.Key == Key.Right || e.Key == Key.Left)
            {
                // داخل خانة نقد المتعدد تظلّ الأسهم للحقل — تبديل الطريقة
                // يكون على أزرار الطرق فقط.
                if (SplitCashBox.IsFocused)
                    return;
                var methods = Methods.Where(b => b.Visibility == Visibility.Visible
                                                 && b.IsEnabled).ToList();
                int at = methods.FindIndex(b => (string)b.Tag == _method);
                if (methods.Count > 0)
                {
                    int count = methods.Count;
                    int next = (at + (e.Key == Key.Left ? 1 : -1) + count) % count;
                    SelectMethod((string)methods[next].Tag, focus: true);
                }
                e.Handled = true;
                return;
            }
            // While the service list is shown, Tab cycles through services and Shift+Tab goes
            // backwards. If Next returns null, the key is left unhandled, so normal focus movement
            // applies.
            if (e.Key == Key.Tab && ServicesBox.Visibility == Visibility.Visible)
            {
                bool backwards = (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                var next = ServicePickerHelper.Next(ServicesPanel, _selectedService, backwards);
                if (next != null)
                {
                    SelectService(next, focus: true);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Enter)
            {
                // Enter confirms from anywhere, including inside the split cash box, and the key
                // is marked handled even when validation fails.
                Confirm();
                e.Handled = true;
            }
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e) => Confirm();
        private void CancelButton_Click(object sender, RoutedEventArgs e) => SafeClose(false);

        /// <summary>
        /// تركيب الاختيار وإغلاق النافذة. للاختبار أيضاً.
        /// </summary>
        internal bool Confirm()
        {
            // Returns false and keeps the dialog open on any validation failure. Services and
            // split both require a selected service.
            if (_request == null)
                return false;
            decimal total = _request.Total;
            var pick = new PaymentChange { Method = _method };
            if (_method is "خدمات" or "متعدد")
            {
                if (_selectedService == null)
                {
                    DialogHelper.ShowWarning(_method == "متعدد"
                        ? "يرجى اختيار خدمة لجزء الخدمات" : "يرجى اختيار خدمة", "تحذير");
                    return false;
                }
                pick.ServiceId = _selectedService.Id;
                pick.ServiceName = _selectedService.Name;
            }
            if (_method == "متعدد")
            {
                // Split cash must be greater than zero and below the total. With a total of 100,
                // cash of 30 gives Cash 30 and Service 70, while cash of 100 is rejected.
                if (!MoneyInput.TryParse(SplitCashBox.Text, out decimal cash) || cash <= 0)
                {
                    DialogHelper.ShowWarning("يرجى إدخال الجزء النقدي (أكبر من صفر)", "تحذير");
                    SplitCashBox.Focus();
                    return false;
                }
                if (cash >= total)
                {
                    DialogHelper.ShowWarning(
                        "الجزء النقدي يجب أن يكون أقل من المبلغ\n(وإلا اختر «نقدي» مباشرة)",
                        "تحذير");
                    SplitCashBox.Focus();
                    return false;
                }
                pick.Cash = cash;
                pick.Service = total - cash;
            }
            else if (_method == "خدمات")
                pick.Service = total;
            else if (_method == "نقدي" && !_oldDebt)
                pick.Cash = total;

            // The other two PaymentPick arguments are always null from this dialog.
            Result = new PaymentPick(pick, null, null);
            SafeClose(true);
            return true;
        }
    }

    /// <summary>
    /// عارض تغيير الطريقة. null يعني «أُلغي».
    /// </summary>
    public static class EntryPaymentPicker
    {
        /// <summary>للاختبار فقط: ربط الحوار قبل إظهاره.</summary>
        internal static Action<EntryPaymentPickDialog>? BeforeShowForTest { get; set; }

        public static PaymentPick? Pick(PaymentPickRequest request, Window owner)
        {
            // The test hook runs after Owner is set and before the dialog is shown. The method
            // returns null unless ShowDialog reports true.
            var dialog = new EntryPaymentPickDialog(request) { Owner = owner };
            BeforeShowForTest?.Invoke(dialog);
            if (dialog.ShowDialog() != true)
                return null;
            return dialog.Result;
        }
    }
}
