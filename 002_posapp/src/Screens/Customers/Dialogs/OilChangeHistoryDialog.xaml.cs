/*
 * Shows one customer's active vehicles and oil-change records in two grids, and lets staff add,
 * rename or soft-delete vehicles and open a record's invoice. Every change writes through a
 * short-lived AppDbContext from a new DI scope and then calls Reload, which clears and refills the
 * two ObservableCollections the grids are bound to. Vehicle buttons carry the vehicle Id in Tag
 * and find it in the loaded list. The invoice button carries SaleId and fetches the sale through
 * ISalesService before showing the print preview. A small TextInputDialog built in code supplies
 * the name for add and rename.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Services;
using pos_app.Shared.Helpers;
using pos_app.Screens.Invoices.Dialogs;

namespace pos_app.Screens.Customers.Dialogs
{
    /// <summary>سجل الزبون: السيارات (CRUD) + سجل تغيير الزيت في صفحة منظَّمة.
    /// البيانات تُحمَّل يدوياً عند الفتح (Reload).</summary>
    public partial class OilChangeHistoryDialog : Window
    {
        /// <summary>
        /// Filters every query in Reload and becomes the owner of new vehicles. It stays 0 when the
        /// parameterless designer constructor is used.
        /// </summary>
        private readonly int _customerId;
        private readonly string _customerName;
        /// <summary>
        /// The grids keep these instances as ItemsSource, so Reload empties and refills them
        /// instead of replacing them, and the bindings stay valid.
        /// </summary>
        public ObservableCollection<Vehicle> Vehicles { get; } = new();
        public ObservableCollection<HistoryRow> History { get; } = new();

        /// <summary>سطر عرض في جدول السجل — يُبنى في C# بسبب الفورماتينج.</summary>
        public class HistoryRow
        {
            public int Id { get; set; }
            /// <summary>
            /// Feeds both the invoice button's Tag and HasInvoice. A null SaleId boxes to null, so
            /// the button's `Tag is not int` check also rejects it.
            /// </summary>
            public int? SaleId { get; set; }
            public string DateText { get; set; } = string.Empty;
            public string VehicleName { get; set; } = string.Empty;
            public string OdometerText { get; set; } = string.Empty;
            public string NextOdometerText { get; set; } = string.Empty;
            public string ChangedItemsText { get; set; } = string.Empty;
            /// <summary>للـ TRIGGER في XAML — تُفعّل لو السطر مرتبط بفاتورة.</summary>
            public bool HasInvoice => SaleId.HasValue && SaleId.Value > 0;
        }

        /// <summary>للمُصمّم — لا يُستدعى في الإنتاج.</summary>
        [Obsolete("XAML self-test only")]
        public OilChangeHistoryDialog() { InitializeComponent(); _customerName = string.Empty; }

        /// <summary>
        /// InitializeComponent has to run first because the named elements set here don't exist
        /// before it. ItemsSource is assigned before Reload so the first load shows up right away.
        /// </summary>
        public OilChangeHistoryDialog(int customerId, string customerName)
        {
            InitializeComponent();
            _customerId = customerId;
            // A null name is stored as empty, so the header reads just the prefix instead of
            // throwing.
            _customerName = customerName ?? string.Empty;
            CustomerNameText.Text = "الزبون: " + _customerName;
            VehiclesGrid.ItemsSource = Vehicles;
            HistoryGrid.ItemsSource = History;
            Reload();
        }

        /// <summary>إعادة تحميل السيارات وسجل التغيير من الـ DB — يُستدعى عند الفتح وبعد CRUD.</summary>
        public void Reload()
        {
            // Both lists are cleared up front, so a failed section below leaves its grid empty
            // rather than showing stale rows.
            Vehicles.Clear();
            History.Clear();

            // One scope and context serve both queries and are disposed when Reload returns. The
            // loaded entities are untracked and detached from any later edit.
            using var scope = App.ServiceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            // ── السيارات المسجَّلة (IsActive=true فقط) ──
            try
            {
                // Only IsActive vehicles are listed, newest UpdatedAt first. A soft-deleted
                // vehicle therefore drops out here but still appears by name in the history below,
                // because that query does not filter on IsActive.
                var vs = db.Vehicles.AsNoTracking()
                    .Where(v => v.CustomerId == _customerId && v.IsActive)
                    .OrderByDescending(v => v.UpdatedAt).ToList();
                foreach (var v in vs) Vehicles.Add(v);
                // The hint shows only when the query succeeds with zero vehicles, or when the
                // table is missing.
                NoVehiclesHint.Visibility = vs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex) when (IsMissingTable(ex))
            {
                // الجدول لم يُنشأ بعد
                NoVehiclesHint.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow("تَعَذَّر تَحميل السَيارات: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // ── سجل تغيير الزيت للزبون — مرتَّب من الأحدث ──
            try
            {
                // Each section has its own try, so a failure loading vehicles does not stop the
                // history from loading. Rows are ordered by CreatedAt, newest first.
                var rows = db.OilChangeRecords.AsNoTracking()
                    .Include(r => r.Vehicle).Include(r => r.Sale)
                    .Where(r => r.CustomerId == _customerId)
                    .OrderByDescending(r => r.CreatedAt)
                    .Select(r => new  // projection — لا ننقل صفوف كاملة + Vehicle navigation
                    {
                        r.Id, r.SaleId, r.CurrentOdometer, r.NextChangeOdometer, r.DistanceUnit, r.CreatedAt,
                        VName = r.Vehicle != null ? r.Vehicle.Name : null,
                        r.ChangedOilFilter, r.ChangedAirFilter
                    })
                    .ToList();
                foreach (var r in rows)
                {
                    // Only the exact value "mi" gets the miles label. Any other value, including
                    // null, is shown as kilometres.
                    var unit = r.DistanceUnit == "mi" ? "ميل" : "كم";
                    var items = new List<string>();
                    if (r.ChangedOilFilter) items.Add("فلتر زيت");
                    if (r.ChangedAirFilter) items.Add("فلتر هواء");
                    History.Add(new HistoryRow
                    {
                        Id = r.Id, SaleId = r.SaleId,
                        DateText = r.CreatedAt.ToString("yyyy-MM-dd HH:mm"),
                        VehicleName = r.VName ?? "—",
                        OdometerText = $"{r.CurrentOdometer:N0} {unit}",
                        NextOdometerText = r.NextChangeOdometer.HasValue ? $"{r.NextChangeOdometer.Value:N0} {unit}" : "—",
                        ChangedItemsText = items.Count > 0 ? string.Join(" + ", items) : "—"
                    });
                }
            }
            catch (Exception ex) when (IsMissingTable(ex))
            {
                // الجدول لم يُنشأ بعد — صفحة فارغة، لن يظهر سوى hint السيارات
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow("تَعَذَّر تَحميل سِجِل تَغيير الزَيت: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Walks the exception and every InnerException, because EF wraps provider errors. It
        /// returns true if any message contains a missing-table phrase; the two phrases match SQL
        /// Server's and SQLite's wording, compared ignoring case.
        /// </summary>
        private static bool IsMissingTable(Exception ex)
        {
            for (Exception? e = ex; e != null; e = e.InnerException)
            {
                var msg = e.Message ?? string.Empty;
                if (msg.Contains("Invalid object name", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("no such table", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private void AddVehicle_Click(object sender, RoutedEventArgs e)
        {
            string? name = PromptForVehicleName(string.Empty);
            // A cancelled prompt (null) or a blank entry adds nothing. The name is trimmed before
            // saving.
            if (string.IsNullOrWhiteSpace(name)) return;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                // CreatedAt and UpdatedAt take the local clock, and UpdatedAt drives the list
                // order, so a new vehicle appears at the top after Reload.
                db.Vehicles.Add(new Vehicle
                {
                    CustomerId = _customerId, Name = name.Trim(), IsActive = true,
                    CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now
                });
                db.SaveChanges();
                Reload();
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow("تعذّرت الإضافة: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void EditVehicle_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b || b.Tag is not int vehId) return;
            // Reads the current name from the loaded list so the prompt can be pre-filled. The Id
            // comes from the row button's Tag.
            var v = Vehicles.FirstOrDefault(x => x.Id == vehId);
            if (v == null) return;
            string? name = PromptForVehicleName(v.Name);
            // Returns without a database write if the prompt is cancelled, left blank, or
            // unchanged once trimmed.
            if (string.IsNullOrWhiteSpace(name) || name.Trim() == v.Name) return;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                // The listed Vehicle was loaded AsNoTracking, so a tracked copy is fetched in a
                // new context for SaveChanges to update. If the row has gone, it returns without
                // reloading.
                var rec = db.Vehicles.FirstOrDefault(x => x.Id == vehId);
                if (rec == null) return;
                rec.Name = name.Trim(); rec.UpdatedAt = DateTime.Now;
                db.SaveChanges();
                Reload();
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow("تعذّر التعديل: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>soft-delete — السجلات المرتبطة (OilChangeRecord) تبقى محفوظة، لا تُحذف.</summary>
        private void DeleteVehicle_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b || b.Tag is not int vehId) return;
            var v = Vehicles.FirstOrDefault(x => x.Id == vehId);
            if (v == null) return;
            // Proceeds only if the user confirms the destructive action. Returning false cancels
            // with no database access.
            if (!DialogHelper.ConfirmDestructive(
                    "حذف السيارة \"" + v.Name + "\"؟\n\nالسجلات السابقة لتغيير الزيت تبقى محفوظة (لا تُحذف).",
                    "تأكيد الحذف",
                    "حذف")) return;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                var rec = db.Vehicles.FirstOrDefault(x => x.Id == vehId);
                if (rec == null) return;
                // Soft delete: IsActive is cleared instead of removing the row, so oil-change
                // records that reference the vehicle keep their link.
                rec.IsActive = false; rec.UpdatedAt = DateTime.Now;
                db.SaveChanges();
                Reload();
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow("تعذّر الحذف: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static string? PromptForVehicleName(string current)
        {
            // The owner is the application's main window, not this dialog. A true dialog result
            // returns the raw text, and anything else returns null; callers do the trimming.
            var d = new TextInputDialog("اسم السيارة", "أدخل اسم/وصف السيارة:", current) { Owner = Application.Current.MainWindow };
            return d.ShowDialog() == true ? d.Value : null;
        }

        private async void OpenInvoice_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b || b.Tag is not int saleId) return;
            try
            {
                // The scope stays alive until the modal preview closes, because the using
                // declaration ends only when the method returns.
                using var scope = App.ServiceProvider.CreateScope();
                var sales = scope.ServiceProvider.GetRequiredService<ISalesService>();
                var sale = await sales.GetSaleByIdAsync(saleId);
                // A sale id that no longer resolves shows a warning instead of opening an empty
                // preview.
                if (sale == null)
                {
                    DialogHelper.ShowWarning("لم يتم العثور على الفاتورة", "تنبيه");
                    return;
                }
                var dlg = new InvoicePrintPreviewDialog { Owner = this };
                dlg.LoadSaleInvoice(sale);
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow("خطأ في فتح الفاتورة: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }

    /// <summary>حوار نصّ بسيط محلّي.</summary>
    internal class TextInputDialog : Window
    {
        private readonly TextBox _txt;
        public string Value { get; private set; } = string.Empty;
        public TextInputDialog(string title, string prompt, string initial)
        {
            Title = title;
            Width = 380; Height = 180;
            FlowDirection = FlowDirection.RightToLeft;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            Background = System.Windows.Media.Brushes.White;
            var panel = new Grid { Margin = new Thickness(16) };
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.Children.Add(new TextBlock { Text = prompt, FontSize = 13, Margin = new Thickness(0, 0, 0, 8) });
            _txt = new TextBox { Text = initial, FontSize = 14, Padding = new Thickness(8, 6, 8, 6) };
            Grid.SetRow(_txt, 1); panel.Children.Add(_txt);
            var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
            // IsDefault lets Enter trigger Save. Cancel's IsCancel lets Esc close the window with
            // a false result, leaving Value empty.
            var ok = new Button { Content = "حفظ", Width = 90, Height = 32, Margin = new Thickness(0, 0, 8, 0), Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 90, 95)), Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0), FontWeight = FontWeights.Bold, Cursor = System.Windows.Input.Cursors.Hand, IsDefault = true };
            // Value is captured only here, so callers see the typed text only after Save. Setting
            // DialogResult also closes the modal window.
            ok.Click += (_, _) => { Value = _txt.Text ?? string.Empty; DialogResult = true; };
            var cancel = new Button { Content = "إلغاء", Width = 90, Height = 32, IsCancel = true, Background = System.Windows.Media.Brushes.LightGray, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
            btns.Children.Add(ok); btns.Children.Add(cancel);
            Grid.SetRow(btns, 2); panel.Children.Add(btns);
            Content = panel;
            // Selecting all text on load means typing replaces the pre-filled name when renaming.
            Loaded += (_, _) => { _txt.SelectAll(); _txt.Focus(); };
        }
    }
}
