/*
 * Runs the checkout dialog for sales, returns, purchases and purchase returns, and hands its
 * outcome back to the caller through public properties once it closes with DialogResult true. The
 * constructor shows or hides payment methods and split payment from saved settings.
 * OnDialogInitialized then loads customers, suppliers and services asynchronously. The cashier
 * either picks one payment method, with the buttons or arrow keys, or types split amounts;
 * ConfirmButton_Click turns that into CashAmount, ServiceAmount and CreditAmount, checks them and
 * requires a customer for credit. Clicking a live wallet service runs a preflight gate and a
 * gateway wizard, records the charge and sets PaymentReference, which turns on IsDPayLocked:
 * cancelling, closing and changing the method are then refused until confirm runs. A
 * keystroke-timing detector catches barcode scans typed into the dialog, undoes what they typed
 * and shows a notice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared;
using pos_app.Shared.Base;
using pos_app.Shared.Enums;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Shared.Services.DPay;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Shared.Dialogs
{
    public partial class TransactionDialog : BaseResponsiveDialog
    {
        /// <summary>
        /// Passed unchanged to DPaySaleCoordinator.RecordCharge when a wallet charge succeeds; the
        /// dialog reads it nowhere else.
        /// </summary>
        public DPaySaleCoordinator.ChargeContext DPayContext { get; set; }
        /// <summary>
        /// Optional check awaited before any wallet charge. A non-null string it returns, or an
        /// exception it throws, becomes the failure message, and the gateway wizard is never
        /// opened.
        /// </summary>
        public Func<Task<string>> CartPreflight { get; set; }
        /// <summary>
        /// Set only in OnDPayCharged, from the isEdfali flag of the service that was charged.
        /// </summary>
        public string DPayGateway { get; private set; }

        /// <summary>
        /// The amount the wizard reported back. DPayChargedAmount holds the amount the dialog asked
        /// it to charge.
        /// </summary>
        public decimal? DPayGatewayAmount { get; private set; }

        /// <summary>
        /// Local clock time at the moment OnDPayCharged accepted the wizard's result.
        /// </summary>
        public DateTime? DPayPaidAtLocal { get; private set; }

        /// <summary>
        /// Set only by ConfirmButton_Click, just before it closes the dialog. Setting it is the
        /// only thing that turns IsDPayLocked off again.
        /// </summary>
        private bool _dpayConfirmed;

        /// <summary>
        /// True from the moment a charge reference exists until confirm has run. Cancel, Escape,
        /// background click, window closing, the split toggle, method changes and service changes
        /// all check it.
        /// </summary>
        public bool IsDPayLocked =>
            !string.IsNullOrEmpty(PaymentReference) && !_dpayConfirmed;
        
        /// <summary>
        /// Common result of both gateway wizards and of the test override. A blank TxId means
        /// nothing was charged.
        /// </summary>
        public sealed class DPayWizardResult
        {
            public string TxId { get; init; } = "";
            public long? SessionId { get; init; }
            public string Identifier { get; init; }
            public decimal? GatewayAmount { get; init; }
        }
        /// <summary>
        /// When set, replaces RunWizard. It receives the dialog, the isEdfali flag and the amount,
        /// so a charge can be simulated without opening a gateway dialog.
        /// </summary>
        internal static Func<TransactionDialog, bool, decimal, DPayWizardResult> WizardOverrideForTest;

        /// <summary>
        /// Set when the coordinator could not record the charge. The charge itself stands and the
        /// dialog stays locked.
        /// </summary>
        public bool DPayVaultWriteFailed { get; private set; }

        /// <summary>
        /// A blank err leaves the sentence ending in a plain full stop; otherwise err is added in
        /// parentheses before the stop, e.g. err "disk full" gives " (disk full).". The rest of the
        /// message is fixed.
        /// </summary>
        internal static string VaultFailedMessage(string err) =>
            "تمّ خصم المبلغ من الزبون، لكن تعذّر حفظ سجلّ الدفع الاحتياطي على هذا الجهاز"
            + (string.IsNullOrWhiteSpace(err) ? "." : $" ({err}).")
            + "\n\nأكمل الفاتورة الآن بالضغط على «تأكيد» — ولا تطلب الدفع من الزبون مرّةً أخرى."
            + "\nإن ظهرت بعدها رسالة خطأ فصوّرها وأبلغ المدير برقم العملية.";

        /// <summary>
        /// Shown by WarnDPayLocked from every path that a completed wallet charge blocks.
        /// </summary>
        internal const string LockedMessage =
            "تمّ خصم المبلغ من الزبون إلكترونياً — لا يمكن الإلغاء ولا تغيير طريقة الدفع أو مبلغ الخدمات الآن.\n" +
            "أكمل الفاتورة بالضغط على «تأكيد» (وفي التقسيم: أكمل النقدي/الآجل حتى يساوي المجموع الإجمالي).";

        private void WarnDPayLocked() =>
            DialogHelper.ShowWarning(LockedMessage, "الدفع الإلكتروني تمّ");

        /// <summary>
        /// True while a wallet charge flow is running, so a second one cannot start.
        /// </summary>
        private bool _dpayBusy;

        /// <summary>
        /// Charge flow: refuse a second charge, check the amount against the total, run the cart
        /// preflight and the gate with the button disabled, open the wizard, and hand a result with
        /// a TxId to OnDPayCharged. Each refusal returns before any state changes.
        /// </summary>
        private async Task HandleGatewayServiceAsync(Button button, Service service, bool isEdfali, DPaySettings settings)
        {
            // Only one wallet charge per dialog: an existing reference means the customer was
            // already charged.
            if (!string.IsNullOrEmpty(PaymentReference)) { WarnDPayLocked(); return; }
            if (_dpayBusy) return;

            // In single mode this is the whole total; in split mode it is the service box, which
            // may be 0 when that box is empty or invalid.
            decimal amountToCharge = GetCurrentServiceAmount();
            // Allows one hundredth over the total: with a total of 100.00, a service part of
            // 100.01 passes and 100.02 is refused.
            if (amountToCharge > _totalAmount + 0.01m)
            {
                DialogHelper.ShowWarning(
                    $"مبلغ الخدمات ({amountToCharge:N2}) أكبر من إجمالي الفاتورة ({_totalAmount:N2}) — صحّحه قبل الدفع الإلكتروني.",
                    "تحذير");
                return;
            }

            // Disabled across the awaits so the same button can't start a second charge while the
            // checks run; the finally re-enables it whether the checks pass, fail or throw.
            button.IsEnabled = false;
            _dpayBusy = true;
            DPayPreflightGate.Result gate;
            DPayWizardResult charge;
            try
            {
                // A thrown preflight is turned into a message, so it takes the same refusal path
                // as a returned error.
                string preflightError = null;
                if (CartPreflight != null)
                    try { preflightError = await CartPreflight(); }
                    catch (Exception preflightEx) { preflightError = "تعذّر التحقق من أصناف الفاتورة قبل الدفع الإلكتروني:\n" + preflightEx.Message; }

                // When the preflight failed the gate is not consulted and the message adds that
                // nothing was deducted; otherwise the gate gets the amount and the negated
                // isEdfali flag.
                gate = preflightError != null
                    ? DPayPreflightGate.Result.Fail(preflightError + "\n\nلم يُخصم شيء من الزبون.")
                    : await DPayPreflightGate.CheckAsync(amountToCharge, !isEdfali);
            }
            finally
            {
                button.IsEnabled = true;
                _dpayBusy = false;
            }

            // The dialog may have been closed while the checks were awaited.
            if (_isClosed) return;

            // A failed gate shows its own message, or a generic one when it gave none, and leaves
            // the dialog unchanged.
            if (!gate.Pass)
            {
                DialogHelper.ShowWarning(gate.FailMessage ?? "تَعَذَّر بَدء عَملية الدَّفع الإلكتروني.", "تحذير");
                return;
            }

            // Runs after the button is re-enabled. The wizard is modal and owned by this dialog,
            // so this window takes no input while it is open.
            charge = WizardOverrideForTest != null
                ? WizardOverrideForTest(this, isEdfali, amountToCharge)
                : RunWizard(isEdfali, amountToCharge, settings);
            // A wizard closed without a transaction id leaves the dialog unlocked and unchanged.
            if (charge == null || string.IsNullOrWhiteSpace(charge.TxId)) return;
            OnDPayCharged(button, service, isEdfali, amountToCharge, charge);
        }
        /// <summary>
        /// Opens the matching gateway dialog modally with the amount and settings. The identifier
        /// comes from the customer phone for one gateway and from the card number for the other.
        /// </summary>
        private DPayWizardResult RunWizard(bool isEdfali, decimal amount, DPaySettings settings)
        {
            if (isEdfali)
            {
                var d = new Dialogs.DPay.DPayEdfaliDialog(amount, settings) { Owner = this };
                d.ShowDialog();
                if (string.IsNullOrEmpty(d.TxId)) return null;
                return new DPayWizardResult { TxId = d.TxId, SessionId = d.SessionId, Identifier = d.CustomerPhone, GatewayAmount = d.GatewayAmount };
            }
            var m = new Dialogs.DPay.DPayMobiCashDialog(amount, settings) { Owner = this };
            m.ShowDialog();
            if (string.IsNullOrEmpty(m.TxId)) return null;
            return new DPayWizardResult { TxId = m.TxId, SessionId = m.SessionId, Identifier = m.CardNumber, GatewayAmount = m.GatewayAmount };
        }

        /// <summary>
        /// Order matters here: the reference is stored first, so the dialog counts as locked before
        /// anything else runs, and the controls are locked before any vault error is shown.
        /// </summary>
        private void OnDPayCharged(Button button, Service service, bool isEdfali, decimal amount, DPayWizardResult charge)
        {
            // From this assignment on IsDPayLocked is true, so cancel and close are refused.
            PaymentReference = charge.TxId;
            DPayChargedAmount = amount;
            DPayCustomerPhone = charge.Identifier;
            DPaySessionId = charge.SessionId;
            DPayGateway = isEdfali ? "edfali" : "mobicash";
            DPayGatewayAmount = charge.GatewayAmount;
            DPayPaidAtLocal = DateTime.Now;

            // In single mode the method is forced to services, so CalculateFinalAmounts books the
            // whole total as the service part. SelectPaymentMethod is called directly because it
            // does not check the lock.
            if (!_isSplitMode && SelectedPaymentMethod != "خدمات")
            {
                int serviceIdx = Array.IndexOf(_paymentButtons, ServicesButton);
                if (serviceIdx >= 0) SelectPaymentMethod(serviceIdx);
            }

            // SelectService would now return early because of the lock, so the highlight and the
            // selected service are applied here directly.
            ApplyServiceSelectionVisual(button);
            _selectedService = service;

            // Records the charge with the split cash and credit amounts as they stand (0 in single
            // mode) and the service id, so the record matches what the invoice is expected to
            // carry.
            bool vaultOk = DPaySaleCoordinator.RecordCharge(DPayContext, new DPaySaleCoordinator.Charge
            {
                TxId = charge.TxId,
                SessionId = charge.SessionId,
                Identifier = charge.Identifier,
                Gateway = DPayGateway,
                Amount = amount,
                GatewayAmount = charge.GatewayAmount,
                ServiceId = service.Id,
                CashAmount = _isSplitMode ? ParseSplitAmount(SplitCashTextBox.Text) : 0m,
                CreditAmount = _isSplitMode ? ParseSplitAmount(SplitCreditTextBox.Text) : 0m
            }, out string vaultEx);

            // Runs before the possible error message, so the controls are already disabled while
            // it is on screen.
            LockAfterCharge();

            // A failed write does not undo the charge: the flag is raised for the caller and the
            // cashier is told to confirm without charging the customer again.
            if (!vaultOk)
            {
                DPayVaultWriteFailed = true;
                DialogHelper.ShowError(VaultFailedMessage(vaultEx), "تنبيه: سجلّ الدفع لم يُحفظ");
            }

            // In single mode the sale is complete, so confirm runs immediately; in split mode the
            // cashier still has to fill the other parts.
            if (!_isSplitMode)
            {
                ConfirmButton_Click(ConfirmButton, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Disables cancel, the split toggle, the service amount box and every method button, and
        /// every service button except the one charged, matched by Tag reference. Nothing here
        /// re-enables them; the dialog can only go on to confirm.
        /// </summary>
        private void LockAfterCharge()
        {
            CancelButton.IsEnabled = false;
            CancelButton.ToolTip = "تمّ الدفع الإلكتروني — أكمل الفاتورة بـ«تأكيد»";
            SplitPaymentCheckBox.IsEnabled = false;
            SplitServiceTextBox.IsReadOnly = true;
            foreach (Button pb in _paymentButtons)
                pb.IsEnabled = false;
            foreach (Button sb in ServiceButtons())
                if (!ReferenceEquals(sb.Tag, _selectedService)) sb.IsEnabled = false;
        }

        /// <summary>
        /// In split mode after a charge, the service part must equal the charged amount.
        /// Differences of up to 0.01 are moved onto cash or credit so the total stays the same.
        /// Example: charged 50.00, service 50.01, cash 30.00, credit 20.00 gives excess 0.01, cash
        /// becomes 30.01 and service 50.00.
        /// </summary>
        private bool PinServicePartToCharge()
        {
            // No wallet charge: nothing to pin.
            if (string.IsNullOrEmpty(PaymentReference)) return true;
            decimal excess = ServiceAmount - DPayChargedAmount;
            if (excess == 0m) return true;
            if (Math.Abs(excess) > 0.01m)
            {
                DialogHelper.ShowWarning(
                    $"جزء «الخدمات» ({ServiceAmount:N2}) يجب أن يساوي المبلغ المخصوم إلكترونياً ({DPayChargedAmount:N2}).",
                    "تحذير");
                return false;
            }
            // Cash absorbs the excess when it is positive and at least as large as credit,
            // otherwise credit does when positive; when both are zero nothing is moved.
            if (CashAmount > 0m && CashAmount >= CreditAmount) { CashAmount += excess; ServiceAmount = DPayChargedAmount; }
            else if (CreditAmount > 0m) { CreditAmount += excess; ServiceAmount = DPayChargedAmount; }
            return true;
        }

        /// <summary>
        /// Catches closing by other routes, such as the title bar, while locked. The confirm path
        /// sets _dpayConfirmed before calling Close, so its own close gets through.
        /// </summary>
        private void TransactionDialog_Closing(object sender, CancelEventArgs e)
        {
            if (!IsDPayLocked) return;
            e.Cancel = true;
            WarnDPayLocked();
        }

        /// <summary>
        /// Shows the record-only note and hides both notes inputs. ServicesToShow reads the flag
        /// when services load, so it has to be set before OnDialogInitialized runs for live gateway
        /// services to be filtered out.
        /// </summary>
        public bool RecordOnly
        {
            get => _recordOnly;
            set
            {
                _recordOnly = value;
                RecordOnlyNote.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                var notesVis = value ? Visibility.Collapsed : Visibility.Visible;
                CustomerNotesRow.Visibility = notesVis;
                SupplierNotesLabel.Visibility = notesVis;
                SupplierNotesTextBox.Visibility = notesVis;
            }
        }
        private bool _recordOnly;

        /// <summary>
        /// Narrows the customer list to this one customer and preselects it when customers load;
        /// its Id takes precedence over PreselectCustomerId.
        /// </summary>
        public Customer FixedCustomer { get; set; }

        /// <summary>
        /// In record-only mode, services that IsLiveGatewayService accepts are dropped, so no
        /// wallet charge can be started.
        /// </summary>
        private List<Service> ServicesToShow(List<Service> loaded) =>
            RecordOnly
                ? loaded.Where(s => !IsLiveGatewayService(s)).ToList()
                : loaded;

        /// <summary>
        /// Uses the loaded instance with the same Id when there is one, and FixedCustomer itself
        /// otherwise, so the list always holds exactly that one customer even if the load did not
        /// return it.
        /// </summary>
        private List<Customer> CustomersToShow(List<Customer> loaded) =>
            FixedCustomer != null
                ? new List<Customer> { loaded.FirstOrDefault(c => c.Id == FixedCustomer.Id) ?? FixedCustomer }
                : loaded;

        /// <summary>
        /// Shown when the dialog can still be closed; ScanNoticeLockedMessage replaces it while a
        /// wallet charge locks the dialog.
        /// </summary>
        internal const string ScanNoticeMessage =
            "مُسح باركود ولم يُضف — أغلق هذه النافذة أوّلاً (Esc) ثم امسحه";

        internal const string ScanNoticeLockedMessage =
            "مُسح باركود ولم يُضف — أكمل هذه الفاتورة بـ«تأكيد» ثم امسحه في فاتورةٍ جديدة";

        /// <summary>
        /// Tracks keystroke timing so a scanner's fast burst of characters ending in Enter can be
        /// told apart from typing.
        /// </summary>
        private readonly ScanBurstDetector _scan = new ScanBurstDetector();
        /// <summary>
        /// Focused box state taken during a burst; RestorePreScan consumes it once.
        /// </summary>
        private PreScanState _preScan;
        /// <summary>
        /// The split box that FillRemainderOnEnter filled automatically, with the text it put
        /// there. If the cashier moves on without changing it, the fill is undone.
        /// </summary>
        private TextBox _tentativeSplitBox;
        private string _tentativeSplitText = string.Empty;

        /// <summary>
        /// Returns true, and marks the key handled, only for an Enter that ends a scanner burst.
        /// Every other key is left for the normal handlers.
        /// </summary>
        private bool SwallowScannerEnter(KeyEventArgs e)
        {
            // Alt combinations arrive as Key.System and IME input as ImeProcessed; unwrapping them
            // lets the detector see the real key in both cases.
            var key = e.Key == Key.System ? e.SystemKey :
                      e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
            // Modifier keys are ignored without resetting the burst, so a shifted character inside
            // a scan does not break it.
            if (ScanBurstDetector.IsModifierKey(key))
                return false;
            // A zero timestamp falls back to Environment.TickCount, so timing still works.
            var t = e.Timestamp != 0 ? e.Timestamp : Environment.TickCount;
            if (ScanBurstDetector.IsCharKey(key))
            {
                // Whenever OnChar returns true a fresh snapshot replaces the previous one, and
                // RestorePreScan later rolls the box back to it.
                if (_scan.OnChar(t, e.IsRepeat)) _preScan = CapturePreScan();
                return false;
            }
            // Any key that isn't a character ends the burst: Enter is tested against it first, and
            // the detector is reset either way.
            bool scanEnter = key == Key.Enter && _scan.IsScanEnter(t);
            if (scanEnter)
            {
                // When the detector reports a hiccup summary it is written to the log.
                var hiccup = _scan.HiccupSummary;
                if (hiccup != null) pos_app.Shared.Services.Diagnostics.AppLog.Info("Scanner", "نافذة الدفع: " + hiccup);
            }
            _scan.Reset();
            // An ordinary Enter is not swallowed and reaches the confirm and navigation handlers.
            if (!scanEnter) return false;
            e.Handled = true;
            RestorePreScan();
            ShowScanNotice();
            return true;
        }

        /// <summary>
        /// Focused text box, its text and selection, plus the committed and highlighted customer,
        /// as they were before the scan typed anything.
        /// </summary>
        private sealed record PreScanState(TextBox Box, string Text, int SelectionStart, int SelectionLength,
                                           Customer Committed, object Picked);

        /// <summary>
        /// Box is null when focus is not on a TextBox, and restoring then does nothing.
        /// </summary>
        private PreScanState CapturePreScan()
        {
            var box = FocusManager.GetFocusedElement(this) as TextBox;
            return new PreScanState(box, box?.Text ?? string.Empty, box?.SelectionStart ?? 0,
                                    box?.SelectionLength ?? 0, _committedCustomer, CustomerListBox.SelectedItem);
        }

        /// <summary>
        /// The snapshot is cleared before use, so it is restored at most once. Read-only boxes,
        /// such as the service amount after a charge, are left as they are.
        /// </summary>
        private void RestorePreScan()
        {
            var s = _preScan;
            _preScan = null;
            var box = s?.Box;
            if (box is null || box.IsReadOnly) return;
            if (box.Text != s.Text) box.Text = s.Text;
            // The selection is kept inside the restored text, so Select always receives a valid
            // start and length.
            int start = Math.Min(s.SelectionStart, box.Text.Length);
            box.Select(start, Math.Min(s.SelectionLength, box.Text.Length - start));
            // Setting the search text fires TextChanged, which clears the committed customer and
            // refilters the list, so the highlighted item and the committed customer are put back
            // afterwards.
            if (box == CustomerSearchBox)
            {
                if (s.Picked != null && CustomerListBox.Items.Contains(s.Picked))
                {
                    CustomerListBox.SelectedItem = s.Picked;
                    CustomerListBox.ScrollIntoView(s.Picked);
                }
                _committedCustomer = s.Committed;
            }
        }

        /// <summary>
        /// The sound follows the sales or returns setting; purchase types always play it.
        /// </summary>
        private void ShowScanNotice()
        {
            ScanNoticeText.Text = IsDPayLocked ? ScanNoticeLockedMessage : ScanNoticeMessage;
            ScanNoticeBorder.Visibility = Visibility.Visible;
            var scanSettings = SettingsService.Load();
            bool enableSounds = _transactionType switch
            {
                TransactionType.Sale => scanSettings.Sales.EnableSounds,
                TransactionType.Return => scanSettings.Returns.EnableSounds,
                _ => true
            };
            if (enableSounds) SoundManager.PlayError();
        }

        /// <summary>
        /// Runs when a split box gets focus. Example: total 100, cash 60, focus the empty credit
        /// box and it gets "40"; move on to the service box with credit still "40", and credit is
        /// cleared and service gets "40".
        /// </summary>
        private void FillRemainderOnEnter(TextBox box)
        {
            if (!_isSplitMode || IsDPayLocked)
                return;
            // An earlier automatic fill is undone only if its text is still exactly what was
            // filled, so a value the cashier edited is kept.
            if (_tentativeSplitBox != null && !ReferenceEquals(_tentativeSplitBox, box)
                && _tentativeSplitBox.Text == _tentativeSplitText)
                SetSplitText(_tentativeSplitBox, string.Empty);
            _tentativeSplitBox = null;
            // A box that already holds a positive amount is left alone.
            if (ParseSplitAmount(box.Text) > 0)
                return;
            decimal remaining = _totalAmount
                - (ParseSplitAmount(SplitCashTextBox.Text)
                   + ParseSplitAmount(SplitServiceTextBox.Text)
                   + ParseSplitAmount(SplitCreditTextBox.Text));
            // Nothing is filled when the parts already reach or exceed the total.
            if (remaining <= 0)
                return;
            // Formatted with the invariant culture to at most three decimals, e.g. 40.5 gives
            // "40.5" and 33.3333 gives "33.333".
            string text = remaining.ToString("0.###", CultureInfo.InvariantCulture);
            SetSplitText(box, text);
            _tentativeSplitBox = box;
            _tentativeSplitText = text;
        }

        /// <summary>
        /// Writes the text with TextChanged recomputation suppressed, then recomputes the remainder
        /// once.
        /// </summary>
        private void SetSplitText(TextBox box, string text)
        {
            _isUpdatingSplitAmounts = true;
            box.Text = text;
            _isUpdatingSplitAmounts = false;
            UpdateRemainingAmount();
        }

        public Customer SelectedCustomer { get; private set; }
        public int? PreselectCustomerId { get; set; }
        public Supplier SelectedSupplier { get; private set; }
        /// <summary>
        /// Holds the tag of the selected button in single mode. In split mode CalculateFinalAmounts
        /// overwrites it, with "متعدد" when more than one part is positive.
        /// </summary>
        public string SelectedPaymentMethod { get; private set; } = "نقدي";
        public Service SelectedService => _selectedService;
        public string CustomerNotes { get; private set; }
        public string SupplierNotes { get; private set; }
        public bool IsSplitPayment => _isSplitMode;
        /// <summary>
        /// CashAmount, CreditAmount and ServiceAmount are set by CalculateFinalAmounts and may be
        /// adjusted by rounding and pinning during confirm; callers read them after the dialog
        /// closes.
        /// </summary>
        public decimal CashAmount { get; private set; }
        public decimal CreditAmount { get; private set; }
        public decimal ServiceAmount { get; private set; }
        /// <summary>
        /// Wallet transaction id; non-empty exactly when a charge has gone through.
        /// </summary>
        public string PaymentReference { get; private set; }
        public decimal DPayChargedAmount { get; private set; }
        public string DPayCustomerPhone { get; private set; }
        public long? DPaySessionId { get; private set; }
        private readonly IServiceManagementService _serviceManagementService;
        private readonly IServiceProvider _services;
        private readonly TransactionType _transactionType;
        private Service _selectedService;
        private List<Service> _availableServices = new();
        /// <summary>
        /// Holds only the method buttons that were visible at construction, in the order cash,
        /// services, credit. _selectedPaymentIndex indexes into this array, not the XAML grid.
        /// </summary>
        private Button[] _paymentButtons;
        private int _selectedPaymentIndex;
        private bool _isSplitMode;
        private decimal _totalAmount;
        /// <summary>
        /// Suppresses TextChanged recalculation while several split boxes are written in a batch.
        /// </summary>
        private bool _isUpdatingSplitAmounts;

        /// <summary>
        /// Set once the window has closed, so a load that fails afterwards shows no error and a
        /// charge flow whose checks end afterwards goes no further.
        /// </summary>
        private bool _isClosed;
        private List<Customer> _allCustomers = new();
        /// <summary>
        /// Normalized name forms and the raw phone text of each customer, built once per load so
        /// search does not renormalize on every keystroke.
        /// </summary>
        private List<(Customer Cust, string Normalized, string NormalizedKeepAl, string Digits)> _customerIndex = new();

        internal const int VisibleCustomerRows = 5;

        /// <summary>
        /// The customer used at confirm. It differs from the list highlight: any typing in the
        /// search clears it, and it is set by a unique Enter match, a click, a preselect or a scan
        /// restore.
        /// </summary>
        private Customer _committedCustomer;

        /// <summary>
        /// Only builds the XAML: no settings, payment buttons, services or handlers are set up.
        /// </summary>
        [Obsolete("XAML self-test only")]
        public TransactionDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// ConfigureDialog must run before SetupEventHandlers, because the latter builds the button
        /// array from the visibilities the former sets. A missing IServiceManagementService throws
        /// here.
        /// </summary>
        public TransactionDialog(TransactionType transactionType)
        {
            InitializeComponent();
            _transactionType = transactionType;
            ConfigureDialog();
            SetupEventHandlers();
            _services = WindowServiceScope.For(this);
            _serviceManagementService = _services.GetService<IServiceManagementService>()
                ?? throw new Exception("ServiceManagementService is not registered");
            Closing += TransactionDialog_Closing;
            Closed += (_, _) => _isClosed = true;
        }

        /// <summary>
        /// The main constructor runs first, then any type other than Purchase or PurchaseReturn is
        /// rejected.
        /// </summary>
        public TransactionDialog(TransactionType transactionType, Supplier supplier) : this(transactionType)
        {
            if (transactionType != TransactionType.Purchase && transactionType != TransactionType.PurchaseReturn)
                throw new ArgumentException("This constructor is only for Purchase and PurchaseReturn transactions", nameof(transactionType));
            SelectedSupplier = supplier;
        }

        private void ConfigureDialog()
        {
            if (_transactionType == TransactionType.Sale)
            {
                Title = "إتمام الدفع";
                ConfirmButton.Content = "تأكيد";
                ConfirmButton.Style = (Style)FindResource("SuccessButton");
            }
            else if (_transactionType == TransactionType.Return)
            {
                Title = "إتمام الترجيع";
                ConfirmButton.Content = "ترجيع";
                ConfirmButton.Style = TintedSuccessStyle("#EF4444");
            }
            else if (_transactionType == TransactionType.Purchase)
            {
                Title = "إتمام الدفع";
                ConfirmButton.Content = "حفظ";
                ConfirmButton.Style = TintedSuccessStyle("#3498db");
            }
            else
            {
                Title = "إتمام مرتجع الشراء";
                ConfirmButton.Content = "حفظ المرتجع";
                ConfirmButton.Style = TintedSuccessStyle("#dc2626");
            }

            // Both return types turn the selected-customer highlight red.
            if (_transactionType == TransactionType.Return || _transactionType == TransactionType.PurchaseReturn)
                ApplyRedCustomerComboBoxStyle();

            ApplyPaymentButtonsVisibility();
            ApplySplitPaymentVisibility();

            // Five rows of ControlHeightSmall, the height the item style gives each row, plus the
            // list's top and bottom borders, so exactly five customers show.
            CustomerListBox.Height = VisibleCustomerRows * (double)FindResource("ControlHeightSmall")
                + CustomerListBox.BorderThickness.Top + CustomerListBox.BorderThickness.Bottom;
        }

        /// <summary>
        /// Derives from SuccessButton and overrides only the background, so everything else about
        /// the style is kept.
        /// </summary>
        private Style TintedSuccessStyle(string background)
        {
            var style = new Style(typeof(Button), (Style)FindResource("SuccessButton"));
            style.Setters.Add(new Setter(Control.BackgroundProperty,
                new SolidColorBrush((Color)ColorConverter.ConvertFromString(background))));
            return style;
        }

        /// <summary>
        /// The list's selected-item trigger uses this key as a DynamicResource, so replacing it in
        /// the window's resources recolors selection.
        /// </summary>
        private void ApplyRedCustomerComboBoxStyle()
        {
            Resources["CustomerSelectedBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
        }

        /// <summary>
        /// Sales and returns have their own settings; purchase types use the supplier settings. The
        /// grid's columns match the visible buttons, e.g. credit shown and services hidden gives 2.
        /// </summary>
        private void ApplyPaymentButtonsVisibility()
        {
            var settings = SettingsService.Load();
            var (showCredit, showServices) = _transactionType switch
            {
                TransactionType.Sale => (settings.Sales.ShowCreditButton, settings.Sales.ShowServicesButton),
                TransactionType.Return => (settings.Returns.ShowCreditButton, settings.Returns.ShowServicesButton),
                _ => (settings.Suppliers.ShowCreditButton, settings.Suppliers.ShowServicesButton)
            };
            CreditButton.Visibility = showCredit ? Visibility.Visible : Visibility.Collapsed;
            ServicesButton.Visibility = showServices ? Visibility.Visible : Visibility.Collapsed;
            PaymentMethodsPanel.Columns = 1 + (showServices ? 1 : 0) + (showCredit ? 1 : 0);
        }

        /// <summary>
        /// Hidden methods are left out of the array, so arrow keys and the click handler never
        /// reach them. Cash is always included and is selected first.
        /// </summary>
        private void SetupEventHandlers()
        {
            var buttons = new List<Button> { CashButton };
            if (ServicesButton.Visibility == Visibility.Visible)
                buttons.Add(ServicesButton);
            if (CreditButton.Visibility == Visibility.Visible)
                buttons.Add(CreditButton);
            _paymentButtons = buttons.ToArray();

            PreviewKeyDown += TransactionDialog_PreviewKeyDown;
            SelectPaymentMethod(0);
        }

        private Customer GetPickedCustomer() => CustomerListBox.SelectedItem as Customer;

        /// <summary>
        /// With confirmNow the confirm path runs at once, without the cashier pressing it;
        /// otherwise focus moves to the confirm button.
        /// </summary>
        private void CommitCustomer(Customer customer, bool confirmNow = false)
        {
            _committedCustomer = customer;
            CustomerListBox.SelectedItem = customer;
            CustomerListBox.ScrollIntoView(customer);
            if (confirmNow)
            {
                ConfirmButton_Click(ConfirmButton, new RoutedEventArgs());
                return;
            }
            ConfirmButton.Focus();
        }

        /// <summary>
        /// Splits on spaces, commas (Latin and Arabic), hyphens and underscores, dropping empty
        /// pieces.
        /// </summary>
        private static string[] SplitWords(string s) =>
            (s ?? string.Empty).Split(new[] { ' ', ',', '،', '-', '_' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        /// <summary>
        /// Keeps digits only, e.g. "091-234 5678" gives "0912345678".
        /// </summary>
        private static string DigitsOf(string s) => new((s ?? string.Empty).Where(char.IsDigit).ToArray());

        /// <summary>
        /// Deferred at Input priority so it runs after the current key or click handling ends; the
        /// section is then scrolled into view.
        /// </summary>
        private void FocusCustomerSearch()
            => Dispatcher.BeginInvoke(new Action(() => { CustomerSearchBox.Focus(); CustomerSearchBox.SelectAll(); ShowWholeCustomerSection(); }), DispatcherPriority.Input);

        /// <summary>
        /// Runs at Background priority, after pending layout; UpdateLayout gives a just-shown group
        /// its size before BringIntoView.
        /// </summary>
        private void ShowWholeCustomerSection()
            => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (CustomerGroupBox.Visibility != Visibility.Visible) return;
                CustomerGroupBox.UpdateLayout();
                CustomerGroupBox.BringIntoView();
            }), DispatcherPriority.Background);

        /// <summary>
        /// Keeps what was typed and puts the caret at the end, so the cashier can go on typing.
        /// </summary>
        private void FocusCustomerSearchToContinue()
            => Dispatcher.BeginInvoke(new Action(() =>
            {
                CustomerSearchBox.Focus();
                CustomerSearchBox.CaretIndex = CustomerSearchBox.Text.Length;
            }), DispatcherPriority.Input);

        /// <summary>
        /// Any edit drops the committed customer. An empty query shows the full list again and
        /// keeps the current highlight; other queries rebuild the list and highlight the first
        /// result without committing it.
        /// </summary>
        private void CustomerSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _committedCustomer = null;
            var query = CustomerSearchBox.Text.Trim();
            List<Customer> results;
            if (string.IsNullOrEmpty(query))
            {
                Customer current = GetPickedCustomer();
                CustomerListBox.ItemsSource = _allCustomers;
                CustomerListBox.SelectedItem = current;
                if (current != null) CustomerListBox.ScrollIntoView(current);
                return;
            }

            // An all-digit query matches the phone text or the normalized name.
            if (query.All(char.IsDigit))
            {
                results = _customerIndex
                    .Where(x => x.Digits.Contains(query) || x.Normalized.Contains(query))
                    .Select(x => x.Cust).ToList();
            }
            else
            {
                // Both normalizations are tried: a customer matches when every query word appears
                // in the Normalize form, or every word appears in the NormalizeKeepAl form.
                var words = SplitWords(ArabicTextHelper.Normalize(query));
                var keepAlWords = SplitWords(ArabicTextHelper.NormalizeKeepAl(query));
                results = _customerIndex
                    .Where(x => (words.Length > 0 && words.All(w => x.Normalized.Contains(w)))
                             || (keepAlWords.Length > 0 && keepAlWords.All(w => x.NormalizedKeepAl.Contains(w))))
                    .Select(x => x.Cust).ToList();
            }
            CustomerListBox.ItemsSource = results;
            CustomerListBox.SelectedIndex = results.Count > 0 ? 0 : -1;
            if (results.Count > 0) CustomerListBox.ScrollIntoView(results[0]);
        }

        /// <summary>
        /// Down moves the highlight and stops at the last row. Up moves it, or from the top row
        /// leaves the search for the credit box in split mode or for the selected method button
        /// otherwise.
        /// </summary>
        private void CustomerSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            int count = CustomerListBox.Items.Count;

            if (e.Key == Key.Down && count > 0)
            {
                CustomerListBox.SelectedIndex = Math.Min(count - 1, CustomerListBox.SelectedIndex + 1);
                CustomerListBox.ScrollIntoView(CustomerListBox.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                if (CustomerListBox.SelectedIndex > 0)
                {
                    CustomerListBox.SelectedIndex--;
                    CustomerListBox.ScrollIntoView(CustomerListBox.SelectedItem);
                }
                else if (_isSplitMode)
                {
                    SplitCreditTextBox.Focus();
                }
                else if (_paymentButtons.Length > 0)
                {
                    _paymentButtons[_selectedPaymentIndex].Focus();
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // A single result is committed and confirmed at once.
                if (count == 1 && CustomerListBox.Items[0] is Customer only)
                {
                    CommitCustomer(only, confirmNow: true);
                    return;
                }
                string digits = DigitsOf(CustomerSearchBox.Text);
                // Only a query that is exactly ten digits after trimming is matched against phone
                // numbers, comparing digits only, so a stored "091 234 5678" matches a typed
                // "0912345678". Exactly one match is committed and confirmed.
                if (digits.Length == 10 && digits.Length == CustomerSearchBox.Text.Trim().Length)
                {
                    var exact = _customerIndex.Where(x => DigitsOf(x.Digits) == digits).Select(x => x.Cust).ToList();
                    if (exact.Count == 1)
                    {
                        CommitCustomer(exact[0], confirmNow: true);
                        return;
                    }
                }
                // Anything else leaves the customer uncommitted, warns, and returns focus to the
                // search text.
                DialogHelper.ShowWarning(
                    "يجب إدخال باقي اسم الزبون حتى تظهر نتيجة واحدة\n" +
                    "أو أدخل رقم هاتفه كاملاً (10 أرقام)",
                    "تحذير");
                FocusCustomerSearchToContinue();
            }
        }

        /// <summary>
        /// A click commits the highlighted customer but does not confirm.
        /// </summary>
        private void CustomerListBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Customer picked = GetPickedCustomer();
            if (picked != null)
                CommitCustomer(picked, confirmNow: false);
        }

        /// <summary>
        /// Enter moves forward through the visible split rows. From credit it goes to the customer
        /// search when credit is positive and the customer section is shown, otherwise to the
        /// confirm button.
        /// </summary>
        private void SplitAmountTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            e.Handled = true;
            if (ReferenceEquals(sender, SplitCashTextBox))
            {
                if (SplitServiceRow.Visibility == Visibility.Visible) SplitServiceTextBox.Focus();
                else if (SplitCreditRow.Visibility == Visibility.Visible) SplitCreditTextBox.Focus();
                else ConfirmButton.Focus();
                return;
            }
            if (ReferenceEquals(sender, SplitServiceTextBox))
            {
                if (SplitCreditRow.Visibility == Visibility.Visible) SplitCreditTextBox.Focus();
                else ConfirmButton.Focus();
                return;
            }
            if (ParseSplitAmount(SplitCreditTextBox.Text) > 0 && CustomerGroupBox.Visibility == Visibility.Visible)
                FocusCustomerSearch();
            else
                ConfirmButton.Focus();
        }

        /// <summary>
        /// The checks run in a fixed order: scanner Enter first, then the Alt toggle, then keys the
        /// lock blocks. After that the search box keeps its own keys, and arrows, Tab, Enter and
        /// Escape are handled.
        /// </summary>
        private void TransactionDialog_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (SwallowScannerEnter(e))
                return;

            // Alt toggles split mode only while the split option is shown; when locked it only
            // warns.
            if ((e.Key == Key.LeftAlt || e.Key == Key.RightAlt || e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt)
                && SplitPaymentPanel.Visibility == Visibility.Visible)
            {
                e.Handled = true;
                if (IsDPayLocked) { WarnDPayLocked(); return; }
                SplitPaymentCheckBox.IsChecked = !SplitPaymentCheckBox.IsChecked;
                return;
            }

            // While locked, arrows can't change the method and Escape can't cancel.
            if (IsDPayLocked &&
                (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Escape))
            {
                e.Handled = true;
                if (e.Key == Key.Escape) WarnDPayLocked();
                return;
            }

            // Keys typed in the customer search are left to its own PreviewKeyDown handler.
            if (CustomerSearchBox.IsFocused)
                return;

            // The dialog flows right to left, so Left moves forward through the buttons and Right
            // moves back.
            if (!_isSplitMode && e.Key == Key.Left)
            {
                NavigatePaymentMethod(1);
                e.Handled = true;
                return;
            }

            if (!_isSplitMode && e.Key == Key.Right)
            {
                NavigatePaymentMethod(-1);
                e.Handled = true;
                return;
            }

            // Down goes to the customer search when it is shown, otherwise to the first service
            // button.
            if (e.Key == Key.Down)
            {
                if (CustomerGroupBox.Visibility == Visibility.Visible)
                {
                    FocusCustomerSearch();
                    e.Handled = true;
                    return;
                }

                if (ServicesGroupBox.Visibility == Visibility.Visible)
                {
                    var buttons = ServiceButtons();
                    if (buttons.Count > 0) { buttons[0].Focus(); e.Handled = true; return; }
                }
            }
            else if (e.Key == Key.Up)
            {
                // Up from either notes box returns focus to the selected method button in single
                // mode.
                if (!_isSplitMode && _paymentButtons.Length > 0 &&
                    (CustomerNotesTextBox.IsFocused || SupplierNotesTextBox.IsFocused))
                {
                    _paymentButtons[_selectedPaymentIndex].Focus();
                    e.Handled = true;
                    return;
                }
            }
            else if (e.Key == Key.Tab)
            {
                // In split mode, forward Tab moves normally between split boxes until the last
                // visible one; from there, or from outside them, Tab cycles services when they are
                // shown. Shift+Tab goes straight to cycling.
                bool back = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                if (_isSplitMode && !back)
                {
                    TextBox last = LastVisibleSplitField();
                    bool inField = SplitCashTextBox.IsFocused || SplitServiceTextBox.IsFocused || SplitCreditTextBox.IsFocused;
                    if (inField && last is not null && !last.IsFocused)
                        return;
                }
                if (CycleServices(back)) { e.Handled = true; return; }
            }
            else if (e.Key == Key.Enter)
            {
                // Enter confirms from anywhere except the supplier notes and the split boxes,
                // which have their own Enter handling.
                bool inNotes = SupplierNotesTextBox.IsFocused;
                bool inSplit = SplitCashTextBox.IsFocused || SplitServiceTextBox.IsFocused || SplitCreditTextBox.IsFocused;
                if (!inNotes && !inSplit)
                {
                    ConfirmButton_Click(ConfirmButton, new RoutedEventArgs());
                    e.Handled = true;
                    return;
                }
            }
            else if (e.Key == Key.Escape)
            {
                // Goes through the cancel path, which refuses while locked.
                CancelButton_Click(CancelButton, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        /// <summary>
        /// A first Escape in a non-empty customer search only clears the search; the dialog closes
        /// on the next one unless locked.
        /// </summary>
        protected override void OnEscapePressed()
        {
            if (CustomerSearchBox.IsFocused && CustomerSearchBox.Text.Length > 0)
            {
                CustomerSearchBox.Clear();
                return;
            }
            if (IsDPayLocked) { WarnDPayLocked(); return; }
            base.OnEscapePressed();
        }

        /// <summary>
        /// A click on the background closes the dialog only while it is not locked.
        /// </summary>
        protected override void OnBackgroundClick()
        {
            if (IsDPayLocked) { WarnDPayLocked(); return; }
            base.OnBackgroundClick();
        }

        /// <summary>
        /// Wraps at both ends: with 3 buttons, 2 + 1 gives 0 and 0 − 1 gives 2.
        /// </summary>
        private void NavigatePaymentMethod(int direction)
        {
            if (IsDPayLocked) return;
            int newIndex = _selectedPaymentIndex + direction;
            if (newIndex < 0)
                newIndex = _paymentButtons.Length - 1;
            else if (newIndex >= _paymentButtons.Length)
                newIndex = 0;

            SelectPaymentMethod(newIndex);
        }

        /// <summary>
        /// Restyles every button, takes the method from the chosen button's Tag (cash when it has
        /// none) and updates the visible sections. It does not check the lock; its callers do.
        /// </summary>
        private void SelectPaymentMethod(int index)
        {
            _selectedPaymentIndex = index;

            for (int i = 0; i < _paymentButtons.Length; i++)
            {
                UpdatePaymentButtonStyle(_paymentButtons[i], i == index);
            }
            string method = _paymentButtons[index].Tag?.ToString() ?? "نقدي";
            SelectedPaymentMethod = method;

            UpdateVisibleSections(method);

            // Credit moves focus straight to the customer search when that section is shown;
            // otherwise the chosen button gets focus.
            if (method == "آجل" && CustomerGroupBox.Visibility == Visibility.Visible)
                FocusCustomerSearch();
            else
                _paymentButtons[index].Focus();
        }

        /// <summary>
        /// Selected buttons are red for both return types and green otherwise, with a thicker
        /// darker border; unselected ones are grey.
        /// </summary>
        private void UpdatePaymentButtonStyle(Button button, bool isSelected)
        {
            if (isSelected)
            {
                bool isReturn = _transactionType == TransactionType.Return ||
                               _transactionType == TransactionType.PurchaseReturn;
                string bg = isReturn ? "#EF4444" : "#10B981";
                string hover = isReturn ? "#DC2626" : "#059669";

                button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bg));
                button.Foreground = new SolidColorBrush(Colors.White);
                button.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hover));
                button.BorderThickness = new Thickness(3);
            }
            else
            {
                button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f1f5f9"));
                button.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748b"));
                button.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#cbd5e1"));
                button.BorderThickness = new Thickness(2);
            }
        }

        /// <summary>
        /// Does nothing in split mode, where UpdateRemainingAmount shows sections from the entered
        /// amounts. Credit on purchase types shows neither group, and the supplier group is never
        /// shown here.
        /// </summary>
        private void UpdateVisibleSections(string paymentMethod)
        {
            if (_isSplitMode)
                return;

            switch (paymentMethod)
            {
                case "نقدي":
                    CustomerGroupBox.Visibility = Visibility.Collapsed;
                    SupplierGroupBox.Visibility = Visibility.Collapsed;
                    ServicesGroupBox.Visibility = Visibility.Collapsed;
                    break;

                case "خدمات":
                    CustomerGroupBox.Visibility = Visibility.Collapsed;
                    SupplierGroupBox.Visibility = Visibility.Collapsed;
                    ServicesGroupBox.Visibility = Visibility.Visible;
                    break;

                case "آجل":
                    ServicesGroupBox.Visibility = Visibility.Collapsed;
                    if (_transactionType == TransactionType.Purchase || _transactionType == TransactionType.PurchaseReturn)
                    {
                        SupplierGroupBox.Visibility = Visibility.Collapsed;
                        CustomerGroupBox.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        CustomerGroupBox.Visibility = Visibility.Visible;
                        SupplierGroupBox.Visibility = Visibility.Collapsed;
                    }
                    break;
            }
        }

        /// <summary>
        /// A button that is not in the array, because it was hidden, is ignored.
        /// </summary>
        private void PaymentMethodButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsDPayLocked) { WarnDPayLocked(); return; }
            if (sender is Button button)
            {
                int index = Array.IndexOf(_paymentButtons, button);
                if (index >= 0)
                    SelectPaymentMethod(index);
            }
        }

        /// <summary>
        /// Sales and returns follow their settings; purchase types always offer split payment.
        /// </summary>
        private void ApplySplitPaymentVisibility()
        {
            var settings = SettingsService.Load();
            bool enableSplit = _transactionType switch
            {
                TransactionType.Sale => settings.Sales.EnableSplitPayment,
                TransactionType.Return => settings.Returns.EnableSplitPayment,
                _ => true
            };
            SplitPaymentPanel.Visibility = enableSplit ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Must be called before the cashier works with amounts; the remainder label is only
        /// refreshed on the next split change.
        /// </summary>
        public void SetTotalAmount(decimal totalAmount)
        {
            _totalAmount = totalAmount;
        }

        private int? _preselectServiceId;

        /// <summary>
        /// For "متعدد", checking the box runs EnterSplitMode, which clears the boxes, so the
        /// amounts are written after it, silently, then the remainder is computed once. Any other
        /// method selects the button with that tag; an unknown or hidden method changes nothing.
        /// The service id waits until the service buttons exist.
        /// </summary>
        public void PreselectPayment(string method, decimal cash, decimal credit, decimal service, int? serviceId)
        {
            _preselectServiceId = serviceId;
            if (method == "متعدد")
            {
                SplitPaymentCheckBox.IsChecked = true;
                _isUpdatingSplitAmounts = true;
                SplitCashTextBox.Text = cash > 0 ? cash.ToString("0.###", CultureInfo.InvariantCulture) : "";
                SplitServiceTextBox.Text = service > 0 ? service.ToString("0.###", CultureInfo.InvariantCulture) : "";
                SplitCreditTextBox.Text = credit > 0 ? credit.ToString("0.###", CultureInfo.InvariantCulture) : "";
                _isUpdatingSplitAmounts = false;
                UpdateRemainingAmount();
            }
            else
            {
                for (int i = 0; i < _paymentButtons.Length; i++)
                {
                    if (_paymentButtons[i].Tag?.ToString() == method)
                    {
                        SelectPaymentMethod(i);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Applied once, after the service buttons are rendered; an id with no matching button is
        /// dropped.
        /// </summary>
        private void ApplyPreselectedService()
        {
            if (_preselectServiceId is not int sid) return;
            var btn = ServiceButtons().FirstOrDefault(b => b.Tag is Service s && s.Id == sid);
            if (btn != null) SelectService(btn);
            _preselectServiceId = null;
        }

        /// <summary>
        /// While locked the checkbox is put back to the current mode. That assignment fires this
        /// handler again, which finds no difference and returns without a second warning.
        /// </summary>
        private void SplitPaymentCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (IsDPayLocked)
            {
                if ((SplitPaymentCheckBox.IsChecked ?? false) != _isSplitMode)
                {
                    SplitPaymentCheckBox.IsChecked = _isSplitMode;
                    WarnDPayLocked();
                }
                return;
            }
            _isSplitMode = SplitPaymentCheckBox.IsChecked ?? false;

            if (_isSplitMode)
            {
                EnterSplitMode();
            }
            else
            {
                ExitSplitMode();
            }
        }

        /// <summary>
        /// The split rows follow the visibility of the matching method buttons. The boxes are
        /// cleared silently and any earlier automatic fill is forgotten before the remainder is
        /// shown.
        /// </summary>
        private void EnterSplitMode()
        {
            PaymentMethodsBorder.Visibility = Visibility.Collapsed;
            SplitAmountsSection.Visibility = Visibility.Visible;

            SplitCashRow.Visibility = Visibility.Visible;
            SplitServiceRow.Visibility = ServicesButton.Visibility;
            SplitCreditRow.Visibility = CreditButton.Visibility;

            _isUpdatingSplitAmounts = true;
            SplitCashTextBox.Text = "";
            SplitServiceTextBox.Text = "";
            SplitCreditTextBox.Text = "";
            _isUpdatingSplitAmounts = false;
            _tentativeSplitBox = null;

            UpdateRemainingAmount();

            SplitCashTextBox.Focus();
        }

        /// <summary>
        /// Hides the sections that split amounts may have shown, then reapplies the single method,
        /// which shows the sections again now that _isSplitMode is false. The split box texts stay
        /// but are ignored in single mode.
        /// </summary>
        private void ExitSplitMode()
        {
            PaymentMethodsBorder.Visibility = Visibility.Visible;
            SplitAmountsSection.Visibility = Visibility.Collapsed;
            CustomerGroupBox.Visibility = Visibility.Collapsed;
            ServicesGroupBox.Visibility = Visibility.Collapsed;

            SelectPaymentMethod(_selectedPaymentIndex);
        }

        /// <summary>
        /// Checks the text as it would look after the keystroke: digits with at most one dot, so
        /// "12." is accepted and "1.2.3" is refused.
        /// </summary>
        private void SplitAmountTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var textBox = (TextBox)sender;
            string newText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength)
                                          .Insert(textBox.SelectionStart, e.Text);

            e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(newText, @"^\d*\.?\d*$");
        }

        private void SplitAmountTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingSplitAmounts)
                return;

            UpdateRemainingAmount();
        }

        /// <summary>
        /// Select-all is deferred so the click or key that moved focus does not undo the selection.
        /// </summary>
        private void SplitAmountTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox box)
                return;
            FillRemainderOnEnter(box);
            box.Dispatcher.BeginInvoke(new System.Action(() => box.SelectAll()), DispatcherPriority.Input);
        }

        /// <summary>
        /// Remainder is the total minus the three parts, each invalid or non-positive box counting
        /// as 0. Example: total 100, cash 30, credit 50 gives 20.00 in amber and shows the customer
        /// section. Green means exactly zero and red means over-allocated.
        /// </summary>
        private void UpdateRemainingAmount()
        {
            decimal cash = ParseSplitAmount(SplitCashTextBox.Text);
            decimal service = ParseSplitAmount(SplitServiceTextBox.Text);
            decimal credit = ParseSplitAmount(SplitCreditTextBox.Text);

            decimal remaining = _totalAmount - (cash + service + credit);
            RemainingAmountText.Text = remaining.ToString("N2");

            if (remaining == 0)
            {
                RemainingAmountText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
            }
            else if (remaining < 0)
            {
                RemainingAmountText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
            }
            else
            {
                RemainingAmountText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B"));
            }

            if (_isSplitMode)
            {
                bool showCustomer = credit > 0;
                bool showServices = service > 0;

                // The customer section depends on credit only for sales and returns.
                if (_transactionType == TransactionType.Sale || _transactionType == TransactionType.Return)
                {
                    CustomerGroupBox.Visibility = showCustomer ? Visibility.Visible : Visibility.Collapsed;
                }

                ServicesGroupBox.Visibility = showServices ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Parses with the invariant culture; empty, invalid, zero or negative text gives 0.
        /// </summary>
        private static decimal ParseSplitAmount(string text)
        {
            if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount) && amount > 0)
                return amount;
            return 0;
        }

        /// <summary>
        /// In split mode the parts come from the boxes and a single positive part is labeled by its
        /// own method, checked in the order cash, credit, services; when all are zero the method is
        /// left as it was. In single mode the whole total goes to the selected method.
        /// </summary>
        private void CalculateFinalAmounts()
        {
            if (_isSplitMode)
            {
                CashAmount = ParseSplitAmount(SplitCashTextBox.Text);
                ServiceAmount = ParseSplitAmount(SplitServiceTextBox.Text);
                CreditAmount = ParseSplitAmount(SplitCreditTextBox.Text);

                int nonZeroCount = (CashAmount > 0 ? 1 : 0) + (ServiceAmount > 0 ? 1 : 0) + (CreditAmount > 0 ? 1 : 0);

                if (nonZeroCount > 1)
                {
                    SelectedPaymentMethod = "متعدد";
                }
                else if (CashAmount > 0)
                {
                    SelectedPaymentMethod = "نقدي";
                }
                else if (CreditAmount > 0)
                {
                    SelectedPaymentMethod = "آجل";
                }
                else if (ServiceAmount > 0)
                {
                    SelectedPaymentMethod = "خدمات";
                }
            }
            else
            {
                CashAmount = 0;
                CreditAmount = 0;
                ServiceAmount = 0;

                switch (SelectedPaymentMethod)
                {
                    case "نقدي":
                        CashAmount = _totalAmount;
                        break;
                    case "آجل":
                        CreditAmount = _totalAmount;
                        break;
                    case "خدمات":
                        ServiceAmount = _totalAmount;
                        break;
                }
            }
        }

        /// <summary>
        /// The loads are started without being awaited and finish later on the UI thread; each
        /// catches its own errors.
        /// </summary>
        protected override void OnDialogInitialized()
        {
            base.OnDialogInitialized();

            LoadCustomersAsync();

            if (NeedsSupplierList(_transactionType))
            {
                LoadSuppliersAsync();
            }

            LoadServicesAsync();
        }

        internal static bool NeedsSupplierList(TransactionType type) =>
            type == TransactionType.Purchase || type == TransactionType.PurchaseReturn;

        /// <summary>
        /// Caps the dialog's height to the viewport times ScreenBreathe, divided by the scale
        /// factor; before the first layout the primary screen height is used.
        /// </summary>
        protected override void OnScaleApplied(double scaleFactor)
        {
            base.OnScaleApplied(scaleFactor);
            var viewportHeight = ActualHeight > 0 ? ActualHeight : SystemParameters.PrimaryScreenHeight;
            DialogBorder.MaxHeight = viewportHeight * ScreenBreathe / scaleFactor;
        }

        /// <summary>
        /// With no ISalesService registered the list stays empty and no error is shown. The
        /// preselected customer is committed as well as highlighted, so confirm can use it without
        /// further input; ids of 0 or less are ignored.
        /// </summary>
        private async void LoadCustomersAsync()
        {
            try
            {
                var salesService = _services.GetService<ISalesService>();
                if (salesService != null)
                {
                    var customers = await salesService.GetActiveCustomersAsync();
                    _allCustomers = CustomersToShow(customers.ToList());
                    _customerIndex = _allCustomers.Select(c => (
                        Cust: c,
                        Normalized: ArabicTextHelper.Normalize(c.Name ?? string.Empty),
                        NormalizedKeepAl: ArabicTextHelper.NormalizeKeepAl(c.Name ?? string.Empty),
                        Digits: c.Phone ?? string.Empty)).ToList();
                    CustomerListBox.ItemsSource = _allCustomers;

                    int? preselectId = FixedCustomer?.Id ?? PreselectCustomerId;
                    if (preselectId.HasValue && preselectId.Value > 0)
                    {
                        var customer = _allCustomers.FirstOrDefault(c => c.Id == preselectId.Value);
                        if (customer != null)
                        {
                            CustomerListBox.SelectedItem = customer;
                            CustomerListBox.ScrollIntoView(customer);
                            _committedCustomer = customer;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (_isClosed) return;
                DialogHelper.ShowError($"فشل تحميل بيانات الزبائن:\n{ex.Message}", "خطأ");
            }
        }

        /// <summary>
        /// The first supplier is selected by default when the list is not empty.
        /// </summary>
        private async void LoadSuppliersAsync()
        {
            try
            {
                var supplierService = _services.GetService<ISupplierService>();
                if (supplierService != null)
                {
                    var suppliers = await supplierService.GetAllSuppliersAsync();
                    SupplierComboBox.ItemsSource = suppliers;
                    SupplierComboBox.DisplayMemberPath = "Name";
                    SupplierComboBox.SelectedValuePath = "Id";

                    if (suppliers.Any())
                    {
                        SupplierComboBox.SelectedIndex = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                if (_isClosed) return;
                DialogHelper.ShowError($"فشل تحميل بيانات الموردين:\n{ex.Message}", "خطأ");
            }
        }

        /// <summary>
        /// Checks run in a fixed order: amounts, a pending live charge, the split sum with rounding
        /// and pinning, the service choice, and the credit customer. Each failure warns and returns
        /// with the dialog still open.
        /// </summary>
        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            CalculateFinalAmounts();

            // A live gateway service chosen without a charge blocks confirm, so a sale can't
            // record a wallet payment that never ran.
            if (IsLiveGatewayService(_selectedService) && string.IsNullOrEmpty(PaymentReference))
            {
                DialogHelper.ShowWarning(
                    "خِدمة «" + _selectedService.Name + "» تَحتاج تَنفيذ الدَّفع أوَّلاً." + Environment.NewLine +
                    "اضغط عَلى زِرِّها لِفَتح شاشة الدَّفع.", "تحذير");
                return;
            }

            if (_isSplitMode)
            {
                decimal totalEntered = CashAmount + CreditAmount + ServiceAmount;
                decimal difference = Math.Abs(totalEntered - _totalAmount);

                // Parts more than 0.01 away from the total are refused. Within 0.01, FixUp adjusts
                // them, e.g. total 100.00 with three parts of 33.33 summing to 99.99.
                if (difference > SplitPaymentRounding.Tolerance)
                {
                    DialogHelper.ShowWarning(
                        "مجموع المبالغ لا يساوي الإجمالي. يرجى مراجعة التوزيع",
                        "تحذير");
                    return;
                }

                if (difference > 0 && difference <= SplitPaymentRounding.Tolerance)
                {
                    var (fixedCash, fixedCredit, fixedService) = SplitPaymentRounding.FixUp(
                        _totalAmount, CashAmount, CreditAmount, ServiceAmount);
                    CashAmount = fixedCash;
                    CreditAmount = fixedCredit;
                    ServiceAmount = fixedService;
                }

                // Runs after the rounding fix, so the service part can't drift from the charged
                // amount.
                if (!PinServicePartToCharge()) return;
            }

            if (ServiceAmount > 0 && _selectedService == null)
            {
                DialogHelper.ShowWarning("يرجى اختيار خدمة", "تحذير");
                return;
            }

            // Credit on a sale or return needs a committed, saved customer: search text without a
            // commitment asks to finish the name, and an empty search asks for a customer.
            // Purchase credit needs nothing here.
            if (CreditAmount > 0)
            {
                if (_transactionType != TransactionType.Purchase && _transactionType != TransactionType.PurchaseReturn)
                {
                    string kind = _transactionType == TransactionType.Sale ? "البيع" : "الترجيع";

                    Customer chosen = _committedCustomer;
                    if (chosen == null || chosen.Id == 0)
                    {
                        if (!string.IsNullOrWhiteSpace(CustomerSearchBox.Text))
                        {
                            DialogHelper.ShowWarning(
                                "يجب إدخال باقي اسم الزبون حتى تظهر نتيجة واحدة\n" +
                                "أو أدخل رقم هاتفه كاملاً (10 أرقام)",
                                "تحذير");
                            FocusCustomerSearchToContinue();
                            return;
                        }

                        DialogHelper.ShowWarning($"يرجى اختيار زبون لـ{kind} الآجل", "تحذير");
                        FocusCustomerSearch();
                        return;
                    }

                    SelectedCustomer = chosen;
                    CustomerNotes = string.IsNullOrWhiteSpace(CustomerNotesTextBox.Text) ? null : CustomerNotesTextBox.Text.Trim();
                }
            }
            else
            {
                // No deferred part: a customer is optional here; attach the committed one only when it is a saved
                // record (Id > 0). Purchase / supplier dialogs never carry a customer.
                Customer chosen = _committedCustomer;
                if (chosen != null && chosen.Id > 0
                    && _transactionType != TransactionType.Purchase
                    && _transactionType != TransactionType.PurchaseReturn)
                {
                    SelectedCustomer = chosen;
                }
            }

            // Set before Close so the Closing handler lets the dialog go even though a charge
            // reference exists.
            _dpayConfirmed = true;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Assigning DialogResult throws InvalidOperationException when the window was not opened
        /// as a dialog; it is ignored so Close still runs.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(this)) return;
            if (IsDPayLocked) { WarnDPayLocked(); return; }
            try { DialogResult = false; } catch (System.InvalidOperationException) { }
            Close();
        }

        /// <summary>
        /// Services are filtered for record-only mode, then rendered.
        /// </summary>
        private async void LoadServicesAsync()
        {
            try
            {
                _availableServices = ServicesToShow(await _serviceManagementService.GetAllAsync());
                DisplayServices();
            }
            catch (Exception ex)
            {
                if (_isClosed) return;
                DialogHelper.ShowError($"فشل تحميل بيانات الخدمات:\n{ex.Message}", "خطأ");
            }
        }

        /// <summary>
        /// Renders the buttons with SecondaryButton as the unselected style; the preselected
        /// service is applied only once the buttons exist.
        /// </summary>
        private void DisplayServices()
        {
            ServicePickerHelper.Render(ServicesPanel, _availableServices,
                (Style)FindResource("SecondaryButton"), ServiceButton_Click, 50, "Tab");

            ApplyPreselectedService();
        }

        private List<Button> ServiceButtons() => ServicePickerHelper.Buttons(ServicesPanel);

        /// <summary>
        /// Returns false when services are hidden or there is no next button, so Tab moves focus
        /// normally. While locked it returns true, so Tab is swallowed and the charged service
        /// stays selected.
        /// </summary>
        private bool CycleServices(bool backwards)
        {
            if (ServicesGroupBox.Visibility != Visibility.Visible)
                return false;
            if (IsDPayLocked) return true;
            var next = ServicePickerHelper.Next(ServicesPanel, _selectedService, backwards);
            if (next == null)
                return false;
            SelectService(next);
            return true;
        }

        /// <summary>
        /// Ignores buttons without a Service tag, and does nothing while locked.
        /// </summary>
        private void SelectService(Button button)
        {
            if (!(button.Tag is Service service))
                return;
            if (IsDPayLocked)
                return;

            ApplyServiceSelectionVisual(button);
            _selectedService = service;
            button.Focus();
        }

        /// <summary>
        /// Only sales can hold a live gateway service, and DPayGateways.IsLive decides from the
        /// name and the current settings.
        /// </summary>
        private bool IsLiveGatewayService(Service s) =>
            s != null && _transactionType == TransactionType.Sale &&
            DPayGateways.IsLive(s.Name, DPaySettingsStore.Get());

        /// <summary>
        /// The last visible row in the order cash, service, credit; null when none is visible.
        /// </summary>
        private TextBox LastVisibleSplitField()
        {
            TextBox last = null;
            if (SplitCashRow.Visibility == Visibility.Visible) last = SplitCashTextBox;
            if (SplitServiceRow.Visibility == Visibility.Visible) last = SplitServiceTextBox;
            if (SplitCreditRow.Visibility == Visibility.Visible) last = SplitCreditTextBox;
            return last;
        }

        /// <summary>
        /// On sales, a service whose trimmed name matches one of the two gateway names, with that
        /// gateway enabled and a non-blank token, starts the charge flow; every other service is
        /// simply selected.
        /// </summary>
        private async void ServiceButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) || !(button.Tag is Service service))
                return;

            if (IsDPayLocked) { WarnDPayLocked(); return; }

            if (_transactionType == TransactionType.Sale)
            {
                string svcName = service.Name?.Trim();
                var dpaySettings = DPaySettingsStore.Get();
                bool isEdfali = string.Equals(svcName, "ادفع لي", StringComparison.Ordinal)
                              && dpaySettings.EdfaliEnabled;
                bool isMobiCash = string.Equals(svcName, "موبي كاش", StringComparison.Ordinal)
                                  && dpaySettings.MobiCashEnabled;
                if ((isEdfali || isMobiCash) && !string.IsNullOrWhiteSpace(dpaySettings.ActiveToken))
                {
                    await HandleGatewayServiceAsync(button, service, isEdfali, dpaySettings);
                    return;
                }
            }

            SelectService(button);
        }

        /// <summary>
        /// Split mode uses the service box's positive amount, or 0; single mode charges the whole
        /// total.
        /// </summary>
        private decimal GetCurrentServiceAmount()
        {
            if (_isSplitMode)
            {
                if (decimal.TryParse(SplitServiceTextBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount) && amount > 0)
                    return amount;
                return 0m;
            }

            return _totalAmount;
        }

        /// <summary>
        /// Return types highlight the chosen service with DangerButton, others with PrimaryButton;
        /// the rest get SecondaryButton.
        /// </summary>
        private void ApplyServiceSelectionVisual(Button selected)
        {
            var isReturnTx = _transactionType == TransactionType.Return || _transactionType == TransactionType.PurchaseReturn;
            var activeStyle = isReturnTx
                ? TryFindResource("DangerButton") as Style ?? (Style)FindResource("PrimaryButton")
                : (Style)FindResource("PrimaryButton");

            ServicePickerHelper.ApplySelection(ServicesPanel, selected,
                (Style)FindResource("SecondaryButton"), activeStyle);
        }

    }
}
