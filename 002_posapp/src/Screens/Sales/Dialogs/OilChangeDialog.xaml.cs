/*
 * Records an oil change for one customer as a database record with no sale link, sends a summary
 * to the customer by WhatsApp, and lists the customer's earlier records so any of them can be sent
 * again. The constructor loads the phone number and active vehicles at once, clears the supplied
 * form model, and leaves the history load until the dispatcher is idle. Each database step opens
 * its own DI scope and AppDbContext, so no tracked entity is kept between calls. One flag,
 * _operationInFlight, is shared by save-and-send, history resend, Cancel and OnClosing: only one
 * send runs at a time, and the window stays open while a send is awaited. The unit toggles write
 * flags into the form model, and ComputeNextOdometer converts the interval into the odometer's
 * unit before adding it.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Screens.Customers.Dialogs;
using pos_app.Screens.Invoices.Dialogs;
using System.Text.RegularExpressions;
using System.Text;

namespace pos_app.Screens.Sales.Dialogs
{
    public partial class OilChangeDialog : Window
    {
        /// <summary>
        /// Bound model shared with the XAML: the dialog reads the typed odometer, interval, vehicle
        /// name and filter flags from it, and writes the vehicle list and the selected vehicle into
        /// it.
        /// </summary>
        private readonly OilChangeFormViewModel _form;
        private readonly int _customerId;
        private readonly string _customerName;
        /// <summary>
        /// Not readonly because ReloadVehiclesAndHistory fills it. It stays null when the customer
        /// row is not found or the query throws, so every send path passes it through UsablePhone
        /// first.
        /// </summary>
        private string _customerPhone;
        /// <summary>
        /// Matches only a string made entirely of ASCII digits or Arabic-Indic digits (U+0660 to
        /// U+0669). NormalizeDigits converts the Arabic-Indic ones before any parse.
        /// </summary>
        private static readonly Regex DigitRegex = new(@"^[0-9٠-٩]+$", RegexOptions.Compiled);
        /// <summary>
        /// Win32 style index and the minimize and maximize box bits, which Window_Loaded clears
        /// from the native window style.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_MINIMIZEBOX = 0x00020000;
        private const int WS_MAXIMIZEBOX = 0x00010000;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        /// <summary>
        /// True from the start of a save or resend until its UI is restored. Cancel, the send
        /// buttons and OnClosing all check it.
        /// </summary>
        private bool _operationInFlight;

        /// <summary>
        /// Runs only InitializeComponent: _form stays null and no customer data is loaded.
        /// </summary>
        [Obsolete("XAML self-test only")]
        public OilChangeDialog() { InitializeComponent(); }

        public OilChangeDialog(int customerId, string customerName, OilChangeFormViewModel form)
        {
            InitializeComponent();
            _customerId = customerId;
            _customerName = customerName ?? string.Empty;
            _form = form;
            // The form object comes from the caller, so after the reload the next four lines clear
            // any odometer, interval and filter values it may still hold. The vehicle list and
            // selection are kept.
            ReloadVehiclesAndHistory();
            _form.CurrentOdometer = string.Empty;
            _form.OilChangeInterval = string.Empty;
            _form.ChangedOilFilter = false;
            _form.ChangedAirFilter = false;
            // Assigned after the vehicle list and selection are filled, so the bindings show them
            // from the first layout.
            DataContext = _form;
            CustomerLabel.Text = _customerName;
            // ContextIdle lets the window render before the history query runs. HistoryList and
            // the count labels already exist because InitializeComponent ran first.
            Dispatcher.BeginInvoke(new Action(() => LoadHistory()), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Loads the phone number and the active vehicles, newest UpdatedAt first, then chooses a
        /// vehicle. That is the vehicle on the newest oil-change record that has one, when that
        /// vehicle is still in the active list; otherwise the first vehicle, when nothing is
        /// selected yet. Every error is caught here and only written to the log line below.
        /// </summary>
        private void ReloadVehiclesAndHistory()
        {
            var vehiclesFound = 0;
            // -1 means the count was never reached, either because the oil-change table is missing
            // or because an earlier query threw. The log prints it as TABLE_MISSING.
            var oilRecordCount = -1;
            var diag = string.Empty;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var ctx = scope.ServiceProvider.GetRequiredService<AppDbContext>();

                _customerPhone = ctx.Customers
                    .Where(c => c.Id == _customerId)
                    .Select(c => c.Phone)
                    .AsNoTracking()
                    .FirstOrDefault();

                var vehicles = ctx.Vehicles
                    .Where(v => v.CustomerId == _customerId && v.IsActive)
                    .OrderByDescending(v => v.UpdatedAt)
                    .AsNoTracking()
                    .ToList();
                vehiclesFound = vehicles.Count;
                // Refilling the existing collection in place, instead of assigning a new one,
                // keeps the instance that the combo box's ItemsSource binding already holds.
                _form.CustomerVehicles.Clear();
                foreach (var v in vehicles) _form.CustomerVehicles.Add(v);

                int? lastVehicleId = null;
                // This inner try lets the vehicles still load when only the oil-change table is
                // missing. Any other error falls through to the outer catch.
                try
                {
                    oilRecordCount = ctx.OilChangeRecords.Count(r => r.CustomerId == _customerId);
                    // Projecting to int? makes FirstOrDefault return null, not 0, when no record
                    // for this customer has a vehicle.
                    lastVehicleId = ctx.OilChangeRecords
                        .AsNoTracking()
                        .Where(r => r.CustomerId == _customerId && r.VehicleId != null)
                        .OrderByDescending(r => r.CreatedAt)
                        .Select(r => (int?)r.VehicleId.Value)
                        .FirstOrDefault();
                }
                catch (Exception ex) when (IsMissingTable(ex)) { oilRecordCount = -1; }
                // When the newest record points to a vehicle that is no longer active, the
                // first-vehicle fallback in the else branch runs instead.
                var last = lastVehicleId.HasValue ? vehicles.FirstOrDefault(v => v.Id == lastVehicleId.Value) : null;
                if (last != null)
                {
                    _form.SelectedVehicle = last;
                }
                else if (vehicles.Count > 0 && _form.SelectedVehicle == null)
                {
                    _form.SelectedVehicle = vehicles[0];
                }
            }
            catch (Exception ex)
            {
                diag = ex.ToString();
            }
            // Logging has its own try with an empty catch, so a failed file write can never escape
            // the constructor.
            try
            {
                var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "oilchange_dialog.log");
                // Produces a line such as "[timestamp] OPEN cust=7 (name) vehicles=2
                // oilRecords=5", with " ERROR=" and the full exception appended when the load
                // threw.
                var msg = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] OPEN cust={_customerId} ({_customerName}) " +
                          $"vehicles={vehiclesFound} oilRecords={(oilRecordCount < 0 ? "TABLE_MISSING" : oilRecordCount.ToString())}";
                if (!string.IsNullOrEmpty(diag)) msg += " ERROR=" + diag;
                File.AppendAllText(logPath, msg + "\n");
            }
            catch { }
        }

        /// <summary>
        /// The native handle exists only once the window has loaded. Clearing the two style bits
        /// removes the minimize and maximize boxes, and focus then moves to the odometer box with
        /// its text selected.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
            {
                var style = GetWindowLong(hwnd, GWL_STYLE);
                // Clears both bits and keeps the rest of the style, e.g. style & ~0x20000 &
                // ~0x10000.
                SetWindowLong(hwnd, GWL_STYLE, style & ~WS_MINIMIZEBOX & ~WS_MAXIMIZEBOX);
            }
            CurrentOdometerBox.Focus();
            CurrentOdometerBox.SelectAll();
        }

        /// <summary>
        /// Reads every record of the customer, newest first, and turns each one into a HistoryItem
        /// holding display strings and raw values. A missing table gives an empty list silently;
        /// any other error shows a warning and also leaves the list empty.
        /// </summary>
        private void LoadHistory()
        {
            var items = new List<HistoryItem>();
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var ctx = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                var records = ctx.OilChangeRecords
                    .Include(r => r.Vehicle)
                    .AsNoTracking()
                    .Where(r => r.CustomerId == _customerId)
                    .OrderByDescending(r => r.CreatedAt)
                    .Select(r => new
                    {
                        r.Id,
                        r.SaleId,
                        r.CurrentOdometer,
                        r.NextChangeOdometer,
                        r.DistanceUnit,
                        r.CreatedAt,
                        VName = r.Vehicle != null ? r.Vehicle.Name : null,
                        r.ChangedOilFilter,
                        r.ChangedAirFilter
                    })
                    .ToList();

                foreach (var r in records)
                {
                    // Every stored unit other than "mi", including null, is shown as kilometres.
                    var unit = r.DistanceUnit == "mi" ? "ميل" : "كم";
                    var changedItems = new List<string>();
                    if (r.ChangedOilFilter) changedItems.Add("✓ فلتر زيت");
                    if (r.ChangedAirFilter) changedItems.Add("✓ فلتر هواء");
                    // The date uses the 12-hour "hh" format, so this marker tells morning from
                    // afternoon. For example, 14:30 is shown as 02:30 followed by the afternoon
                    // marker.
                    var ampm = r.CreatedAt.Hour < 12 ? "ص" : "م";
                    items.Add(new HistoryItem
                    {
                        SaleId = r.SaleId,
                        DateText = r.CreatedAt.ToString("yyyy-MM-dd  hh:mm") + " " + ampm,
                        VehicleName = r.VName ?? "—",
                        OdometerText = $"{r.CurrentOdometer} {unit}",
                        NextOdometerText = r.NextChangeOdometer != null ? $"{r.NextChangeOdometer.Value} {unit}" : "—",
                        ChangedItemsText = changedItems.Count > 0 ? string.Join("    ", changedItems) : string.Empty,
                        HasChangedItems = changedItems.Count > 0,
                        CurrentOdometer = r.CurrentOdometer,
                        NextChangeOdometer = r.NextChangeOdometer,
                        DistanceUnit = r.DistanceUnit,
                        ChangedOilFilter = r.ChangedOilFilter,
                        ChangedAirFilter = r.ChangedAirFilter,
                        CreatedAt = r.CreatedAt
                    });
                }
            }
            catch (Exception ex) when (IsMissingTable(ex))
            {
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow("تَعَذَّر تَحميل السِجِل: " + ex.Message, "تَنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Runs after both catch blocks, so the list, the count and the empty-state text are
            // always refreshed, even after a failure.
            HistoryList.ItemsSource = items;
            HistoryCountText.Text = items.Count.ToString();
            EmptyHistoryText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Walks the whole InnerException chain, because providers often wrap the database error. A
        /// message containing either missing-table phrase, in any case, counts as a missing table.
        /// </summary>
        private static bool IsMissingTable(Exception ex)
        {
            for (Exception? x = ex; x != null; x = x.InnerException)
            {
                var m = x.Message ?? string.Empty;
                if (m.Contains("Invalid object name", StringComparison.OrdinalIgnoreCase)
                    || m.Contains("no such table", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Setting Handled to true drops any typed text that is not all digits. This only filters
        /// keystrokes; ValidateForm still checks the text with int.TryParse when saving.
        /// </summary>
        private void OdometerBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
            => e.Handled = !DigitRegex.IsMatch(e.Text);

        /// <summary>
        /// The radio buttons are not bound to the form, so these two clicks are the only place the
        /// odometer unit flag changes. SaveStandaloneRecord, BuildOilMessage and
        /// ComputeNextOdometer read that flag.
        /// </summary>
        private void OdoUnitKm_Click(object sender, RoutedEventArgs e)
        {
            _form.IsKilometers = true;
            if (sender is System.Windows.Controls.Primitives.ToggleButton tb) tb.IsChecked = true;
        }

        private void OdoUnitMi_Click(object sender, RoutedEventArgs e)
        {
            _form.IsKilometers = false;
            if (sender is System.Windows.Controls.Primitives.ToggleButton tb) tb.IsChecked = true;
        }

        /// <summary>
        /// Same pattern for the interval unit. ComputeNextOdometer compares this flag with the
        /// odometer unit to decide whether to convert.
        /// </summary>
        private void IvlUnitKm_Click(object sender, RoutedEventArgs e)
        {
            _form.IsIntervalKilometers = true;
            if (sender is System.Windows.Controls.Primitives.ToggleButton tb) tb.IsChecked = true;
        }

        private void IvlUnitMi_Click(object sender, RoutedEventArgs e)
        {
            _form.IsIntervalKilometers = false;
            if (sender is System.Windows.Controls.Primitives.ToggleButton tb) tb.IsChecked = true;
        }

        /// <summary>
        /// Ignored while a send is running. IsCancel in the XAML also routes the Esc key here.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (_operationInFlight) return;
            CloseDialog(false);
        }

        /// <summary>
        /// The IsLoaded guard skips windows that are not shown. Setting DialogResult throws when
        /// the window was not opened with ShowDialog, and the empty catch lets Close still run in
        /// that case.
        /// </summary>
        private void CloseDialog(bool result)
        {
            if (!IsLoaded) return;
            try { DialogResult = result; }
            catch { }
            Close();
        }

        /// <summary>
        /// Cancels every close request while the flag is set, including the title-bar close button,
        /// so the awaited send always resumes on an open window.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (_operationInFlight)
            {
                e.Cancel = true;
                return;
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// Maps each Arabic-Indic digit to its ASCII digit and leaves every other character as it
        /// is, e.g. "١٢٠٠٠" becomes "12000". Null becomes an empty string, which int.TryParse
        /// rejects.
        /// </summary>
        private static string NormalizeDigits(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? string.Empty;
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
            {
                if (ch >= '\u0660' && ch <= '\u0669')
                    sb.Append((char)('0' + (ch - '\u0660')));
                else
                    sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns null when either value is not positive. When the two units differ, the interval
        /// is converted into the odometer's unit and rounded. For example, odometer 120000 km with
        /// interval 5000 mi gives 5000 × 1.609344 = 8046.72, rounded to 8047, so the next change is
        /// at 128047. With the units reversed, 5000 km × 0.621371 rounds to 3107.
        /// </summary>
        private int? ComputeNextOdometer(int curOdo, int interval)
        {
            if (curOdo <= 0 || interval <= 0) return null;
            int intervalNorm;
            if (_form.IsKilometers == _form.IsIntervalKilometers)
                intervalNorm = interval;
            else if (_form.IsKilometers)
                intervalNorm = (int)Math.Round(interval * 1.609344);
            else
                intervalNorm = (int)Math.Round(interval * 0.621371);
            return curOdo + intervalNorm;
        }

        /// <summary>
        /// Gathers every problem before showing one warning, so the user sees all missing fields at
        /// once. The vehicle check reads the typed name, not SelectedVehicle. The hint about the
        /// add-vehicle button appears only when the name is missing and the customer has no
        /// vehicles.
        /// </summary>
        private bool ValidateForm()
        {
            // البيانات الأساسية الإلزامية: اسم السَيارة والعدّاد الحالي ومسافة التغيير.
            var missingVehicleName = string.IsNullOrWhiteSpace(_form.VehicleName);
            var missing = new List<string>();
            if (missingVehicleName) missing.Add("• اسم السيارة");
            // Digits are normalized before parsing, so Arabic-Indic input is accepted. Zero and
            // negative values are rejected along with text that does not parse.
            if (!int.TryParse(NormalizeDigits(_form.CurrentOdometer), out var odo) || odo <= 0)
                missing.Add("• العدّاد الحالي (رقم أكبر من 0)");
            if (!int.TryParse(NormalizeDigits(_form.OilChangeInterval), out var intv) || intv <= 0)
                missing.Add("• مسافة الزيت المسموحة (رقم أكبر من 0)");
            if (missing.Count > 0)
            {
                var hint = missingVehicleName && _form.CustomerVehicles.Count == 0
                    ? "\n\nأضِف السيارة أولاً بزر «+ إضافة سيارة»."
                    : string.Empty;
                DialogHelper.ShowWarning(
                    "البيانات التالية ناقصة أو غير صحيحة:\n\n" + string.Join("\n", missing) + "\n\nيرجى إكمالها قبل الحفظ." + hint,
                    "بيانات ناقصة");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The message is built before saving because the input fields are cleared right after the
        /// save. A failed save stops before any send. A send is tried only when UsablePhone accepts
        /// the number, and the outcome is reported only after the buttons are restored.
        /// </summary>
        private async void SaveAndSend_Click(object sender, RoutedEventArgs e)
        {
            if (_operationInFlight) return;
            if (!ValidateForm()) return;

            // From here on, Cancel, closing the window and a second click are all blocked until
            // FinalizeOperation runs.
            _operationInFlight = true;
            SaveSendButton.IsEnabled = false;
            SaveSendButton.Content = "⏳ جارٍ الحفظ...";
            CancelButton.IsEnabled = false;

            try
            {
                // 1) بناء الرسالة — الواتساب أولاً وغير مرتبط بحفظ الفاتورة/الرقم التسلسلي.
                var message = BuildOilMessage();

                // 2) حفظ منفصل فوري عن الفاتورة: تاريخ تغيير الزيت لزبون معيّن + رقم السيارة،
                // بدون أي ربط مع الفاتورة (SaleId = null).
                if (!SaveStandaloneRecord()) { FinalizeOperation(); return; }

                // تحديث جدول السجل أسفل النافذة فوراً بعد الحفظ.
                LoadHistory();
                // The message already holds these values. The vehicle and both unit choices stay
                // as they are for the next entry.
                _form.CurrentOdometer = string.Empty;
                _form.OilChangeInterval = string.Empty;
                _form.ChangedOilFilter = false;
                _form.ChangedAirFilter = false;

                // 3) إرسال واتساب مستقل عن الفاتورة والرقم التسلسلي.
                string? phoneError = null;
                var sent = false;
                // A null result means the number cannot be used. The error code then separates a
                // blank phone from a malformed one.
                var direct = OilChangeSendOutcome.UsablePhone(_customerPhone);
                if (direct == null)
                {
                    phoneError = string.IsNullOrWhiteSpace(_customerPhone) ? "NO_PHONE" : "INVALID_PHONE";
                }
                else
                {
                    SaveSendButton.Content = "⏳ جارٍ إرسال الواتساب...";
                    // ConfigureAwait(true) resumes on the UI thread, so the button and dialog
                    // calls after the await are valid.
                    var (ok, err) = await WhatsAppService.Instance.SendDirectAsync(direct, message)
                        .ConfigureAwait(true);
                    sent = ok;
                    phoneError = err;
                    RecordPhoneStatus(sent, phoneError);
                }

                // The flag and buttons are restored before the modal result message, so the dialog
                // can be closed once that message is dismissed.
                FinalizeOperation();

                // AfterSave chooses the caption, text and kind. A kind of "warn" shows a warning;
                // any other kind shows a success message.
                var (iconKey, text, kind) = OilChangeSendOutcome.AfterSave(
                    sent, phoneError, WhatsAppService.Instance.DescribeError(phoneError, _customerPhone));
                if (kind == "warn") DialogHelper.ShowWarning(text, iconKey);
                else DialogHelper.ShowSuccess(text, iconKey);
                // The catch is empty, so a failed focus call cannot reach the outer handler.
                try { CurrentOdometerBox.Focus(); } catch { }
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow("خطأ: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                FinalizeOperation();
            }
        }

        /// <summary>
        /// Records the phone status on the thread pool without awaiting it. Only a successful send,
        /// or a not-on-WhatsApp error, is recorded; any other failure leaves the stored status
        /// unchanged.
        /// </summary>
        private void RecordPhoneStatus(bool sent, string? error)
        {
            if (sent)
            {
                _ = Task.Run(() => WhatsAppPhoneVerifier.Instance.RecordFromSendResultAsync(_customerId, true));
                return;
            }
            if (IsNotOnWhatsApp(error))
            {
                _ = Task.Run(() => WhatsAppPhoneVerifier.Instance.RecordFromSendResultAsync(_customerId, false));
            }
        }

        /// <summary>
        /// Accepts both spellings of the not-on-WhatsApp error code, ignoring case.
        /// </summary>
        private static bool IsNotOnWhatsApp(string? err)
            => !string.IsNullOrEmpty(err) &&
               (err.Equals("NOT_ON_WHATSAPP", StringComparison.OrdinalIgnoreCase) ||
                err.Equals("phone_not_on_whatsapp", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// ValidateForm has already run, so both parses succeed. The unit label follows the
        /// odometer unit, because ComputeNextOdometer returns a value in that unit.
        /// </summary>
        private string BuildOilMessage()
        {
            int.TryParse(NormalizeDigits(_form.CurrentOdometer), out var curOdo);
            int.TryParse(NormalizeDigits(_form.OilChangeInterval), out var interval);
            var nextOdo = ComputeNextOdometer(curOdo, interval);
            var unit = _form.IsKilometers ? "كم" : "ميل";
            return BuildOilMessageCore(_form.VehicleName, curOdo, nextOdo, unit,
                _form.ChangedOilFilter, _form.ChangedAirFilter, DateTime.Now);
        }

        /// <summary>
        /// Shared by new sends and history resends. The customer and vehicle lines are left out
        /// when blank, and the vehicle line also when it is the "—" placeholder that LoadHistory
        /// uses for records with no vehicle. The next-change line appears only when a value exists.
        /// TrimEnd removes the newline left by the last AppendLine.
        /// </summary>
        private string BuildOilMessageCore(string vehicleName, int curOdo, int? nextOdo, string unit,
                                           bool oilFilter, bool airFilter, DateTime date)
        {
            var sb = new StringBuilder();
            // Asterisks mark bold text in WhatsApp, and U+FE0F asks for the emoji form of the
            // preceding symbol. Only the date is shown, not the time.
            sb.AppendLine($"🛢\uFE0F *تغيير زيت*  {date:yyyy-MM-dd}");
            if (!string.IsNullOrWhiteSpace(_customerName))
                sb.AppendLine($"👤 {_customerName}");
            if (!string.IsNullOrWhiteSpace(vehicleName) && vehicleName != "—")
                sb.AppendLine($"🚗 {vehicleName}");
            // N0 groups digits by the current culture, e.g. 120000 becomes "120,000" under en-US.
            sb.AppendLine($"🔢 العدّاد الحالي: {curOdo:N0} {unit}");
            if (nextOdo != null)
                sb.AppendLine($"🔢 التغيير القادم: {nextOdo.Value:N0} {unit}");
            var changed = new List<string>();
            if (oilFilter) changed.Add("فلتر زيت");
            if (airFilter) changed.Add("فلتر هواء");
            if (changed.Count > 0)
                sb.AppendLine($"🔧 تم تغيير: {string.Join(" + ", changed)}");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// The template gives each row's button its HistoryItem as DataContext. The message uses
        /// that record's stored values and its original CreatedAt date, not the current time. The
        /// finally block restores every button whether the send succeeds, fails or throws.
        /// </summary>
        private async void SendHistoryWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button btn || btn.DataContext is not HistoryItem item) return;
            if (_operationInFlight) return;
            var direct = OilChangeSendOutcome.UsablePhone(_customerPhone);
            if (direct == null)
            {
                DialogHelper.ShowWarning(
                    WhatsAppService.Instance.DescribeError(
                        string.IsNullOrWhiteSpace(_customerPhone) ? "NO_PHONE" : "INVALID_PHONE", _customerPhone),
                    "تعذّر الإرسال");
                return;
            }

            var unit = item.DistanceUnit == "mi" ? "ميل" : "كم";
            var message = BuildOilMessageCore(item.VehicleName, item.CurrentOdometer, item.NextChangeOdometer, unit,
                item.ChangedOilFilter, item.ChangedAirFilter, item.CreatedAt);

            _operationInFlight = true;
            // Kept so the finally block can restore the row button's label.
            var oldContent = btn.Content;
            btn.IsEnabled = false;
            btn.Content = "⏳ ...";
            SaveSendButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            try
            {
                var (sent, err) = await WhatsAppService.Instance.SendDirectAsync(direct, message)
                    .ConfigureAwait(true);
                RecordPhoneStatus(sent, err);
                if (sent)
                    DialogHelper.ShowSuccess("✅ تم إرسال تفاصيل تغيير الزيت عبر واتساب.", "تم");
                else
                    DialogHelper.ShowWarning(
                        WhatsAppService.Instance.DescribeError(err, _customerPhone),
                        "تعذّر الإرسال");
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow("خطأ: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _operationInFlight = false;
                btn.IsEnabled = true;
                btn.Content = oldContent;
                SaveSendButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// حفظ سجل تغيير الزيت بشكل منفصل فوري عن الفاتورة: يربطه بالزبون ورقم السيارة
        /// ويحسب التغيير القادم بحسب الوحدة المختارة، من دون تعديل أي فاتورة/رقم تسلسلي.
        /// </summary>
        private bool SaveStandaloneRecord()
        {
            string? vehName = null;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var ctx = scope.ServiceProvider.GetRequiredService<AppDbContext>();

                // ربط بمركبة حقيقية مسجلة عند الحاجة من دون إنشاء مركبة وهمية عند إلغاء/فشل الحفظ.
                var vId = _form.SelectedVehicle?.Id;
                vehName = (_form.VehicleName ?? string.Empty).Trim();
                // Used only when no vehicle is selected but a name was typed. An active vehicle of
                // this customer with exactly that name is reused; otherwise a new one is inserted
                // and saved at once, so its generated Id is known before the record is added.
                if (vId == null && !string.IsNullOrWhiteSpace(vehName))
                {
                    var existing = ctx.Vehicles.FirstOrDefault(v =>
                        v.CustomerId == _customerId && v.IsActive && v.Name == vehName);
                    if (existing != null)
                    {
                        vId = existing.Id;
                    }
                    else
                    {
                        var newVeh = new Vehicle
                        {
                            CustomerId = _customerId,
                            Name = vehName,
                            IsActive = true,
                            CreatedAt = DateTime.Now,
                            UpdatedAt = DateTime.Now
                        };
                        ctx.Vehicles.Add(newVeh);
                        ctx.SaveChanges();
                        vId = newVeh.Id;
                    }
                }

                // The result of TryParse is ignored because ValidateForm has already proved the
                // value is a positive number.
                int.TryParse(NormalizeDigits(_form.CurrentOdometer), out var curOdo);

                // Stays null when the text is missing or not positive. Both OilChangeInterval and
                // NextChangeOdometer are then stored as null.
                int? interval = null;
                if (int.TryParse(NormalizeDigits(_form.OilChangeInterval), out var intv) && intv > 0)
                    interval = intv;

                int? nextOdo = interval.HasValue ? ComputeNextOdometer(curOdo, interval.Value) : null;

                // Stores the odometer unit as "km" or "mi", the codes LoadHistory maps back to
                // labels. The interval is stored as typed, and its unit is not saved.
                ctx.OilChangeRecords.Add(new OilChangeRecord
                {
                    SaleId = null,                       // منفصل عن الفاتورة
                    CustomerId = _customerId,
                    VehicleId = vId,
                    DistanceUnit = _form.IsKilometers ? "km" : "mi",
                    CurrentOdometer = curOdo,
                    OilChangeInterval = interval,
                    NextChangeOdometer = nextOdo,
                    ChangedOilFilter = _form.ChangedOilFilter,
                    ChangedAirFilter = _form.ChangedAirFilter,
                    CreatedAt = DateTime.Now
                });
                ctx.SaveChanges();
                return true;
            }
            catch (Exception ex)
            {
                // Shows the error, appends the full exception to the same log file, and returns
                // false so SaveAndSend_Click stops before sending.
                DialogHelper.SafeShow("تعذّر حفظ تغيير الزيت: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                try
                {
                    File.AppendAllText(
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "oilchange_dialog.log"),
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] STANDALONE SAVE FAILED cust={_customerId}: {ex}" + "\n");
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// A cancelled prompt or a blank name does nothing. An active vehicle with the same name is
        /// reused; otherwise a new one is saved. The vehicle then goes to the top of the list and
        /// becomes the selection.
        /// </summary>
        private void AddVehicle_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new TextInputDialog("إضافة سَيارة", "أَدخِل اسم/وَصف السَيارة:", string.Empty)
            {
                Owner = this
            };
            if (dlg.ShowDialog() != true) return;
            var name = (dlg.Value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name)) return;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var ctx = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                var existing = ctx.Vehicles.FirstOrDefault(v =>
                    v.CustomerId == _customerId && v.IsActive && v.Name == name);
                Vehicle vehicle;
                if (existing != null) { vehicle = existing; }
                else
                {
                    vehicle = new Vehicle { CustomerId = _customerId, Name = name, IsActive = true, CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now };
                    ctx.Vehicles.Add(vehicle);
                    ctx.SaveChanges();
                }
                var inList = _form.CustomerVehicles.FirstOrDefault(v => v.Id == vehicle.Id);
                if (inList != null) _form.CustomerVehicles.Remove(inList);
                _form.CustomerVehicles.Insert(0, vehicle);
                _form.SelectedVehicle = vehicle;
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow("تَعَذَّرت إضافة السَيارة: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Tag is bound to SaleId. A record with no sale gives a null Tag, which fails the int
        /// pattern, so the handler returns; the button is also hidden through HasInvoice. The sale
        /// loads in a fresh scope and opens in a modal preview owned by this dialog.
        /// </summary>
        private async void OpenInvoice_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button btn || btn.Tag is not int saleId) return;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<ISalesService>();
                var sale = await svc.GetSaleByIdAsync(saleId);
                if (sale == null)
                {
                    DialogHelper.ShowWarning("لم يتم العثور على الفاتورة", "تنبيه");
                    return;
                }
                var preview = new InvoicePrintPreviewDialog { Owner = this };
                preview.LoadSaleInvoice(sale);
                preview.ShowDialog();
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow("خطأ في فتح الفاتورة: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// View model for one history row: formatted strings for the template, plus the raw values
        /// needed to rebuild the WhatsApp message.
        /// </summary>
        public class HistoryItem
        {
            public string DateText { get; set; } = string.Empty;
            public string VehicleName { get; set; } = string.Empty;
            public string OdometerText { get; set; } = string.Empty;
            public string NextOdometerText { get; set; } = string.Empty;
            public string ChangedItemsText { get; set; } = string.Empty;
            public int? SaleId { get; set; }
            /// <summary>
            /// True only for a positive SaleId, and drives the invoice button's visibility. Records
            /// saved by this dialog always have a null SaleId.
            /// </summary>
            public bool HasInvoice => SaleId.HasValue && SaleId.Value > 0;
            public bool HasChangedItems { get; set; }
            public int CurrentOdometer { get; set; }
            public int? NextChangeOdometer { get; set; }
            /// <summary>
            /// Defaults to "km". LoadHistory always overwrites it with the stored value.
            /// </summary>
            public string DistanceUnit { get; set; } = "km";
            public bool ChangedOilFilter { get; set; }
            public bool ChangedAirFilter { get; set; }
            public DateTime CreatedAt { get; set; }
        }

        /// <summary>
        /// Undoes the setup done at the start of SaveAndSend_Click, including the saving and
        /// sending captions. It is called on every exit path after the flag is set: a failed save,
        /// the end of a send, or an exception.
        /// </summary>
        private void FinalizeOperation()
        {
            _operationInFlight = false;
            SaveSendButton.IsEnabled = true;
            SaveSendButton.Content = "💾 حفظ وإرسال واتساب";
            CancelButton.IsEnabled = true;
        }
    }
}
