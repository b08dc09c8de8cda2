/*
 * Shows a customer statement built from rows the caller supplies. LoadData turns them into
 * StatementRow objects, gives them to a StatementViewModel that filters them and computes the
 * summary figures, and draws the paged preview at once. A background task then reads every sale
 * and return for the customer, with their items, plus the ledger balance and moves. It links them
 * to rows by invoice number and draws the preview again. Date filtering, reset, the details toggle
 * and zoom all go through RefreshView or SetZoom; printing and WhatsApp first wait for the
 * background task, then build entries from the rows that pass the current filter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Helpers.Printing;
using pos_app.Screens.Common.Statement;
using pos_app.Data;
using pos_app.Shared.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace pos_app.Screens.Customers.Dialogs
{
    public partial class CustomerStatementDialog : BaseResponsiveDialog
    {
        /// <summary>
        /// Row shape the caller passes to LoadData: Date is text read by TryParseDate, SortDate
        /// overrides ordering when set, and Type is the label from which the kind and sub-kind are
        /// derived.
        /// </summary>
        public class PrintRow { public int RowNumber { get; set; } public string Date { get; set; } = ""; public string Time { get; set; } = ""; public string Type { get; set; } = ""; public string InvoiceNumber { get; set; } = ""; public decimal Amount { get; set; } public decimal Remaining { get; set; } public string Notes { get; set; } = ""; public DateTime? SortDate { get; set; } public bool IsMulti { get; set; } }
        public class TotalItem { public string Label { get; set; } = ""; public decimal Value { get; set; } public string Color { get; set; } = "#334155"; public string Operator { get; set; } = ""; public bool IsBold { get; set; } }

        /// <summary>
        /// Holds the rows, the filters and the summary figures; its PropertyChanged event rewrites
        /// all five summary texts.
        /// </summary>
        private readonly StatementViewModel _vm = new StatementViewModel();
        private Customer _customer;
        private DateTime? _fromDate;
        private DateTime? _toDate;
        /// <summary>
        /// Current state of the details toggle, applied to every filtered row that has details.
        /// </summary>
        private bool _showDetails = false;
        private double _zoom = 1.0;
        /// <summary>
        /// Background load started by LoadData; null before that call, and awaited by
        /// EnsureDetailsAsync.
        /// </summary>
        private Task _detailsTask;
        /// <summary>
        /// Stays null until the ledger read succeeds; period balances are computed only when both
        /// this and _ledgerMoves are set.
        /// </summary>
        private decimal? _ledgerBalance;
        private List<LedgerMove> _ledgerMoves;
        /// <summary>
        /// Zoom is kept between 25% and 200% and moves 10% per step.
        /// </summary>
        private const double MinZoom = 0.25, MaxZoom = 2.0, ZoomStep = 0.1;
        /// <summary>
        /// Pages currently shown; null when the empty state is visible, so SetZoom then has nothing
        /// to rescale.
        /// </summary>
        private List<StatementPageItem> _pageItems;

        public CustomerStatementDialog()
        {
            // Must run first, because the named controls used below are assigned here.
            InitializeComponent();
            KeyDown += Window_KeyDown;
            DataContext = _vm;
            // Any property change on the view model rewrites all five summary texts, not only the
            // one that changed.
            _vm.PropertyChanged += (s, e) => UpdateKpiUI();
            LoadCompanyData();
            DateFilter.DateRangeChanged += OnDateFilterChanged;
        }

        /// <summary>
        /// Copies the filter dates into the view model for row filtering; the print range and the
        /// period balances read DateFilter directly.
        /// </summary>
        private void OnDateFilterChanged(object sender, EventArgs e)
        {
            _vm.FromDate = DateFilter.FromDate;
            _vm.ToDate = DateFilter.ToDate;
            UpdatePeriodTextFromFilter();
            RefreshView();
        }

        private void UpdatePeriodTextFromFilter()
        {
        }


        /// <summary>
        /// Escape closes the dialog, and the override of OnBackgroundClick below has an empty body,
        /// so a background click does nothing.
        /// </summary>
        protected override void OnEscapePressed() { Close(); }
        protected override void OnBackgroundClick() { }

        /// <summary>
        /// Entry point that fills the dialog; until it sets _customer, RenderPreview only shows the
        /// empty state.
        /// </summary>
        public void LoadData(Customer customer, string tabName, string tabColor, List<PrintRow> rows, bool showRemainingColumn, List<TotalItem> totals, DateTime? fromDate, DateTime? toDate)
        {
            _customer = customer;
            _fromDate = fromDate; _toDate = toDate;

            CustomerNameText.Text = customer.Name ?? "—";
            CustomerPhoneText.Text = customer.Phone ?? "—";

            // The filter starts cleared, so the statement opens unfiltered whatever fromDate and
            // toDate are passed.
            DateFilter.FromDate = null;
            DateFilter.ToDate = null;
            UpdatePeriodTextFromFilter();

            var statementRows = BuildRows(rows);
            // customer.Balance is given as the balance figure; LoadDetailsAsync later overwrites
            // KpiCurrentBalance with the ledger balance when that read succeeds.
            _vm.LoadData(statementRows, customer.Balance);
            RefreshView();
            // Not awaited, so the dialog can be used while details load; the task is kept so
            // printing and sending can wait for it.
            _detailsTask = LoadDetailsAsync(customer.Id, statementRows);

        }

        /// <summary>
        /// تحميل تفاصيل البنود والرصيد في الخلفية بعد عرض الكشف مباشرةً
        /// </summary>
        private async Task LoadDetailsAsync(int customerId, List<StatementRow> statementRows)
        {
            // Loads items, invoice splits and ledger data after the first render, then draws the
            // preview again.
            StatementDetails details;
            try
            {
                // The database work runs on a thread-pool thread; the code after the await resumes
                // on the calling UI thread, so the row updates and control access below happen
                // there.
                details = await Task.Run(() => ReadDetailsAsync(customerId));
            }
            catch { return; }

            // ApplyDetails changes the same StatementRow objects that were given to the view
            // model, so the next render shows the items without loading the rows again.
            ApplyDetails(details, statementRows);
            if (_showDetails)
            {
                foreach (var row in _vm.GetFilteredRows())
                {
                    if (row.HasDetails)
                        row.IsExpanded = true;
                }
            }

            // الرصيد = رصيد آخر قيد في دفتر الأستاذ
            _ledgerBalance = details.CurrentBalance;
            _ledgerMoves = details.Moves;
            // If the ledger read failed, the balance figure keeps the value passed in LoadData.
            if (details.CurrentBalance.HasValue)
            {
                _vm.KpiCurrentBalance = details.CurrentBalance.Value;
            }
            RefreshView();
        }

        /// <summary>تأكيد اكتمال جلب التفاصيل قبل استخدامها (الطباعة/واتساب المبكرين)</summary>
        private async Task EnsureDetailsAsync()
        {
            // Waits only while the task is still running; errors are ignored, so callers go on
            // with whatever details were loaded.
            var t = _detailsTask;
            if (t != null && !t.IsCompleted)
            {
                try { await t; } catch { }
            }
        }

        public void SetCustomerForWhatsApp(Customer customer)
        {
            // Every later preview, print and send reads _customer, so this changes all of them,
            // not only WhatsApp.
            _customer = customer;
        }

        /// <summary>بناء صفوف العرض من صفوف الطباعة</summary>
        private static List<StatementRow> BuildRows(List<PrintRow> rows)
        {
            // One StatementRow per PrintRow, in the same order. For example, a row with an
            // unparseable Date and no SortDate gets the current time for both Date and SortDate.
            var list = new List<StatementRow>(rows.Count);
            foreach (var r in rows)
            {
                var parsedDate = TryParseDate(r.Date);
                list.Add(new StatementRow
                {
                    Date = parsedDate,
                    SortDate = r.SortDate ?? parsedDate,
                    TimeText = r.Time ?? "",
                    DisplayType = r.Type ?? "",
                    RawType = r.Type ?? "",
                    Kind = ResolveKind(r.Type),
                    SubKind = ResolveSubKind(r.Type),
                    InvoiceNumber = r.InvoiceNumber ?? "",
                    Amount = r.Amount,
                    Remaining = r.Remaining,
                    ShowRemaining = true,
                    IsMulti = r.IsMulti,
                    Notes = r.Notes ?? ""
                });
            }
            return list;
        }

        /// <summary>
        /// Result of the background read. For each document type there is a map from id to snapshot
        /// and a map from number to id; the number maps are how rows, which only carry the invoice
        /// number text, find their document.
        /// </summary>
        private sealed class StatementDetails
        {
            /// <summary>
            /// Null when the ledger read failed.
            /// </summary>
            public decimal? CurrentBalance;
            public List<LedgerMove> Moves;
            public readonly Dictionary<int, InvoiceSnapshot> SaleById = new Dictionary<int, InvoiceSnapshot>();
            public readonly Dictionary<int, InvoiceSnapshot> ReturnById = new Dictionary<int, InvoiceSnapshot>();
            /// <summary>
            /// If two documents share a number, the one read later overwrites the earlier id.
            /// </summary>
            public readonly Dictionary<string, int> SaleIdByNumber = new Dictionary<string, int>();
            public readonly Dictionary<string, int> ReturnIdByNumber = new Dictionary<string, int>();
        }

        /// <summary>
        /// Items of one sale or return, plus its total, discount and its split across cash, credit
        /// and service.
        /// </summary>
        private sealed class InvoiceSnapshot
        {
            public List<StatementItem> Items = new List<StatementItem>();
            public decimal Total, Discount, Cash, Credit, Service;
        }

        /// <summary>
        /// Uses its own DI scope, so its DbContext is separate from any other. Sales and returns
        /// are read in one try block and the ledger in another, so a failure in the first still
        /// leaves the ledger read to run; both failures are swallowed and a partly filled object is
        /// returned.
        /// </summary>
        private static async Task<StatementDetails> ReadDetailsAsync(int customerId)
        {
            var d = new StatementDetails();
            using var scope = App.ServiceProvider.CreateScope();

            try
            {
                var ctx = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                // Read-only query; Include brings each sale's items in the same query.
                var sales = await ctx.Sales.AsNoTracking()
                    .Include(s => s.Items)
                    .Where(s => s.CustomerId == customerId)
                    .ToListAsync();
                foreach (var s in sales)
                {
                    // Each line item becomes a StatementItem, with its packaging label and note
                    // built from the packaging name and unit count.
                    d.SaleById[s.Id] = new InvoiceSnapshot
                    {
                        Items = s.Items.Select(it => new StatementItem
                        {
                            ProductName = it.ProductName ?? "",
                            Quantity = it.Quantity,
                            UnitPrice = it.Price,
                            Total = it.Total,
                            PackagingLabel = StatementItem.LabelFor(it.PackagingName, it.PackagingUnits),
                            PackagingNote = StatementItem.NoteFor(it.PackagingName, it.PackagingUnits)
                        }).ToList(),
                        Total = s.TotalAmount,
                        Discount = s.DiscountAmount,
                        Cash = s.CashAmount,
                        Credit = s.CreditAmount,
                        Service = s.ServiceAmount
                    };
                    // A sale with no invoice number cannot be matched to any row, so its items are
                    // never shown.
                    if (!string.IsNullOrEmpty(s.InvoiceNumber))
                        d.SaleIdByNumber[s.InvoiceNumber] = s.Id;
                }

                // Same mapping as for sales, with returns keyed by ReturnNumber.
                var returns = await ctx.Returns.AsNoTracking()
                    .Include(r => r.Items)
                    .Where(r => r.CustomerId == customerId)
                    .ToListAsync();
                foreach (var r in returns)
                {
                    d.ReturnById[r.Id] = new InvoiceSnapshot
                    {
                        Items = r.Items.Select(it => new StatementItem
                        {
                            ProductName = it.ProductName ?? "",
                            Quantity = it.Quantity,
                            UnitPrice = it.Price,
                            Total = it.Total,
                            PackagingLabel = StatementItem.LabelFor(it.PackagingName, it.PackagingUnits),
                            PackagingNote = StatementItem.NoteFor(it.PackagingName, it.PackagingUnits)
                        }).ToList(),
                        Total = r.TotalAmount,
                        Discount = r.DiscountAmount,
                        Cash = r.CashAmount,
                        Credit = r.CreditAmount,
                        Service = r.ServiceAmount
                    };
                    if (!string.IsNullOrEmpty(r.ReturnNumber))
                        d.ReturnIdByNumber[r.ReturnNumber] = r.Id;
                }
            }
            catch { }

            // الرصيد = رصيد آخر قيد في دفتر الأستاذ (الدين الحالي)
            try
            {
                // The ledger balance and moves come from ICustomerService.GetLedgerAsync.
                var (bal, moves) = await scope.ServiceProvider
                    .GetRequiredService<ICustomerService>().GetLedgerAsync(customerId);
                d.CurrentBalance = bal;
                d.Moves = moves;
            }
            catch { }

            return d;
        }

        /// <summary>ربط الصفوف بالفواتير عبر رقم الفاتورة ثم إضافة بنودها + تفاصيل التقسيم</summary>
        private static void ApplyDetails(StatementDetails d, List<StatementRow> statementRows)
        {
            var salesByInvoice = new Dictionary<int, List<StatementRow>>();
            var returnsByInvoice = new Dictionary<int, List<StatementRow>>();

            foreach (var r in statementRows)
            {
                // A null number becomes the empty string, which is never a key because empty
                // numbers were skipped when the maps were built.
                var invNum = r.InvoiceNumber ?? "";
                if (r.Kind == StatementKind.Sale && d.SaleIdByNumber.TryGetValue(invNum, out var saleId))
                {
                    r.Id = saleId;
                    if (!salesByInvoice.TryGetValue(saleId, out var lst)) salesByInvoice[saleId] = lst = new List<StatementRow>();
                    lst.Add(r);
                }
                else if (r.Kind == StatementKind.Return && d.ReturnIdByNumber.TryGetValue(invNum, out var returnId))
                {
                    r.Id = returnId;
                    if (!returnsByInvoice.TryGetValue(returnId, out var lst)) returnsByInvoice[returnId] = lst = new List<StatementRow>();
                    lst.Add(r);
                }
            }

            AssignItemsAndBreakdown(salesByInvoice, d.SaleById);
            AssignItemsAndBreakdown(returnsByInvoice, d.ReturnById);
        }

        /// <summary>
        /// Attaches a document's items to a single row of its group, so each item list appears only
        /// once. That row is the group's credit row if it has one, otherwise the row with the
        /// largest amount; all rows in a group share one Id, so among equal amounts the first row
        /// in statement order wins.
        /// </summary>
        private static void AssignItemsAndBreakdown(Dictionary<int, List<StatementRow>> groups, Dictionary<int, InvoiceSnapshot> snapshots)
        {
            foreach (var kv in groups)
            {
                // Without a snapshot the group is left as it is.
                if (!snapshots.TryGetValue(kv.Key, out var inv)) continue;
                var rows = kv.Value;
                var creditRow = rows.FirstOrDefault(r => r.SubKind == StatementSubKind.Credit) ?? rows.OrderByDescending(r => r.Amount).ThenBy(r => r.Id).First();

                // Every row in the group is cleared first, so rows that are not chosen carry no
                // items or breakdown.
                foreach (var r in rows) { r.Items = new List<StatementItem>(); r.ItemsCount = 0; r.HasInvoiceBreakdown = false; }
                creditRow.Items = inv.Items;
                creditRow.ItemsCount = inv.Items.Count;

                // A document counts as split when at least two of cash, credit and service are
                // positive. Cash 50, Credit 30, Service 0 gives 2, so it is split; Cash 80 alone
                // gives 1, so it is not.
                bool isMulti = ((inv.Cash > 0) ? 1 : 0) + ((inv.Credit > 0) ? 1 : 0) + ((inv.Service > 0) ? 1 : 0) >= 2;
                if (isMulti) { foreach (var r in rows) r.IsMulti = true; }

                // The breakdown is filled only for split or discounted documents, and only on the
                // chosen row.
                if (isMulti || inv.Discount > 0)
                {
                    creditRow.HasInvoiceBreakdown = true;
                    var gross = inv.Items.Sum(i => i.Total);
                    // Gross is the sum of item totals, or Total plus Discount when that sum is not
                    // positive. Items of 100 and 50 give 150; with no items, a total of 90 and a
                    // discount of 10 give 100.
                    creditRow.InvGross = gross > 0 ? gross : (inv.Total + inv.Discount);
                    creditRow.InvDiscount = inv.Discount;
                    creditRow.InvCash = inv.Cash;
                    creditRow.InvCredit = inv.Credit;
                    creditRow.InvService = inv.Service;
                }
            }
        }

        /// <summary>
        /// Queries on the calling thread with its own scope; returns null when nothing matches or
        /// when any error occurs.
        /// </summary>
        private Sale FindSaleByInvoiceNumber(string invoiceNumber, int customerId)
        {
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                return db.Sales.AsNoTracking().FirstOrDefault(s => s.InvoiceNumber == invoiceNumber && s.CustomerId == customerId);
            }
            catch { return null; }
        }

        /// <summary>
        /// Same lookup as FindSaleByInvoiceNumber, for returns, matched on ReturnNumber and
        /// customer.
        /// </summary>
        private Return FindReturnByNumber(string returnNumber, int customerId)
        {
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                return db.Returns.AsNoTracking().FirstOrDefault(r => r.ReturnNumber == returnNumber && r.CustomerId == customerId);
            }
            catch { return null; }
        }

        /// <summary>
        /// Keywords are tested in a fixed order and the first match wins, so a label that contains
        /// both a sale keyword and the return keyword resolves to Return; null, empty or unmatched
        /// text gives Other.
        /// </summary>
        private static StatementKind ResolveKind(string type)
        {
            if (string.IsNullOrEmpty(type)) return StatementKind.Other;
            type = type.Trim();
            if (type.Contains("مرتجع")) return StatementKind.Return;
            if (type.Contains("مبيعات") || type.Contains("بيع")) return StatementKind.Sale;
            if (type.Contains("سداد")) return StatementKind.Payment;
            if (type.Contains("دين قديم")) return StatementKind.OldDebt;
            return StatementKind.Other;
        }

        /// <summary>
        /// Service is tested before cash and cash before credit; a label that starts with the
        /// payment keyword and names none of them counts as Cash.
        /// </summary>
        private static StatementSubKind ResolveSubKind(string type)
        {
            if (string.IsNullOrEmpty(type)) return StatementSubKind.None;
            type = type.Trim();
            if (type.Contains("خدمات")) return StatementSubKind.Service;
            if (type.Contains("نقدي")) return StatementSubKind.Cash;
            if (type.Contains("آجل")) return StatementSubKind.Credit;
            if (type.StartsWith("سداد")) return StatementSubKind.Cash;
            return StatementSubKind.None;
        }

        /// <summary>
        /// Parsed with the current culture; null or unparseable text gives the current time instead
        /// of failing.
        /// </summary>
        private static DateTime TryParseDate(string s)
        { return DateTime.TryParse(s, out var d) ? d : DateTime.Now; }

        /// <summary>
        /// Wired to both reset buttons; it clears the date control and the view model's filters but
        /// leaves zoom and the details toggle as they are.
        /// </summary>
        private void ResetFilters_Click(object sender, RoutedEventArgs e)
        {
            DateFilter.FromDate = null;
            DateFilter.ToDate = null;
            _vm.ResetFilters();
            UpdatePeriodTextFromFilter();
            RefreshView();
        }

        /// <summary>
        /// Only rows that pass the current filter and have details are expanded or collapsed; rows
        /// hidden by the filter keep their earlier state.
        /// </summary>
        private void DetailsToggle_Click(object sender, RoutedEventArgs e)
        {
            _showDetails = !_showDetails;
            foreach (var row in _vm.GetFilteredRows())
            {
                if (row.HasDetails)
                    row.IsExpanded = _showDetails;
            }
            UpdateDetailsToggleVisual();
            RefreshView();
        }

        /// <summary>
        /// Shows the blue "hide" look when details are on and the grey "show" look when they are
        /// off.
        /// </summary>
        private void UpdateDetailsToggleVisual()
        {
            if (_showDetails)
            {
                DetailsToggleBtn.Content = "📋 إخفاء تَفاصيل البُنود";
                DetailsToggleBtn.Background = new SolidColorBrush(Color.FromRgb(37, 99, 235));
                DetailsToggleBtn.Foreground = new SolidColorBrush(Colors.White);
                DetailsToggleBtn.BorderBrush = new SolidColorBrush(Color.FromRgb(30, 64, 175));
            }
            else
            {
                DetailsToggleBtn.Content = "📋 إظهار تَفاصيل البُنود";
                DetailsToggleBtn.Background = new SolidColorBrush(Color.FromRgb(241, 245, 249));
                DetailsToggleBtn.Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105));
                DetailsToggleBtn.BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225));
            }
        }

        /// <summary>
        /// Summary figures first, then the pages.
        /// </summary>
        private void RefreshView()
        {
            UpdateKpiUI();
            RenderPreview();
        }

        private void RenderPreview()
        {
            // Returns early if the named list control has not been assigned.
            if (PagesList == null) return;

            int count = _vm.GetFilteredRows().Count;
            ResultsCountText.Text = $"{count} حَركة";

            // With no customer or no rows left after filtering, the pages are cleared and the
            // empty state with its reset button is shown.
            if (_customer == null || count == 0)
            {
                _pageItems = null;
                PagesList.ItemsSource = null;
                EmptyState.Visibility = Visibility.Visible;
                return;
            }

            var entries = BuildStatementEntriesForBuilder();
            var (fd, td) = ResolvePrintDateRange();
            var result = StatementBuilder.PrepareCustomerStatement(_customer, entries, fd, td);
            // Pages are built at the current zoom, so drawing again keeps the zoom level.
            _pageItems = result.CreatePageItems(_zoom);
            PagesList.ItemsSource = _pageItems;
            EmptyState.Visibility = Visibility.Collapsed;
        }

        private void UpdateKpiUI()
        {
            KpiBalanceText.Text = _vm.KpiCurrentBalanceText;
            KpiSalesText.Text = _vm.KpiSalesText;
            KpiPaymentsText.Text = _vm.KpiPaymentsText;
            KpiReturnsText.Text = _vm.KpiReturnsText;
            KpiCountText.Text = _vm.KpiCountText;
        }

        private void ZoomIn_Click(object sender, RoutedEventArgs e) => SetZoom(_zoom + ZoomStep);
        private void ZoomOut_Click(object sender, RoutedEventArgs e) => SetZoom(_zoom - ZoomStep);
        private void ZoomReset_Click(object sender, RoutedEventArgs e) => SetZoom(1.0);

        private void SetZoom(double z)
        {
            // Clamped to the limits, so zooming out from 0.25 gives 0.15, which becomes 0.25. The
            // percentage is rounded to the nearest int.
            _zoom = Math.Max(MinZoom, Math.Min(z, MaxZoom));
            if (_pageItems != null) foreach (var item in _pageItems) item.SetZoom(_zoom);
            ZoomPercentage.Text = $"{(int)Math.Round(_zoom * 100)}%";
        }

        private void PreviewScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Only Control alone counts, so Ctrl+Shift with the wheel scrolls normally; handling
            // the event keeps the list from also scrolling while zooming.
            if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
            {
                SetZoom(_zoom + (e.Delta > 0 ? ZoomStep : -ZoomStep)); e.Handled = true;
            }
        }

        // ==================== واتساب و PDF ====================
        private async void WhatsAppButton_Click(object sender, RoutedEventArgs e)
        {
            // Any exception here, including one from sending, is shown in an error dialog. When
            // ResolvePhone returns null, nothing is sent and the button is left untouched.
            try
            {
                if (_customer == null)
                    return;

                string phone = WhatsAppDocumentSender.ResolvePhone(_customer.Phone, this);
                if (phone == null)
                    return;

                // The button is disabled during the send and its content restored in the finally
                // block, even when the send fails.
                WhatsAppButton.IsEnabled = false;
                var origContent = WhatsAppButton.Content;
                WhatsAppButton.Content = "⏳ جارِ الإرسال…";

                try
                {
                    // Waits for details, so a send made right after opening still includes items
                    // and period balances if they load.
                    await EnsureDetailsAsync();
                    var entries = BuildStatementEntriesForBuilder();
                    var (fd, td) = ResolvePrintDateRange();
                    await WhatsAppDocumentSender.SendCustomerStatementAsync(_customer, entries, fd, td, phone, this);
                }
                finally
                {
                    WhatsAppButton.IsEnabled = true;
                    WhatsAppButton.Content = origContent;
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في الإرسال:\n" + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// Used by preview, print and send: with no start date the range begins at
        /// DateTime.MinValue, and with no end date it ends at the current time.
        /// </summary>
        private (DateTime fromDate, DateTime toDate) ResolvePrintDateRange()
        {
            // FromDate يُمرَّر كما هو (أو MinValue عند غيابه)
            var fromDate = DateFilter.FromDate ?? DateTime.MinValue;
            var toDate = DateFilter.ToDate ?? DateTime.Now;
            return (fromDate, toDate);
        }

        /// <summary>يُحوِّل صفوف StatementRow (مع البنود + تفاصيل الفاتورة) إلى StatementEntry لـ StatementBuilder.</summary>
        private StatementEntryList BuildStatementEntriesForBuilder()
        {
            // أرصدة الفترة المرئية (افتتاحي/إقفالي) من دفتر الأستاذ
            var list = new StatementEntryList
            {
                PeriodBalances = _ledgerBalance.HasValue && _ledgerMoves != null
                    ? LedgerRules.PeriodBalances(_ledgerBalance.Value, _ledgerMoves, DateFilter.FromDate, DateFilter.ToDate)
                    : null,
                IsFilteredSubset = _vm.HasContentFilter
            };
            // Rows that pass the filter, ordered by SortDate, or by Date when SortDate is unset,
            // then by the ids that ApplyDetails may have set. Period balances are included only
            // after the ledger has loaded, and are otherwise null.
            var orderedRows = _vm.GetFilteredRows()
                .OrderBy(r => r.SortDate != default ? r.SortDate : r.Date)
                .ThenBy(r => r.Id)
                .ToList();
            foreach (var row in orderedRows)
            {
                // Sales and old debts go to the debit column, payments and returns to the credit
                // column; informational sales and returns and Other rows go in neither, though
                // Amount still carries their value. A payment of 200 gives Debit 0 and Credit 200.
                var isSaleOrOldDebt = (row.Kind == StatementKind.Sale && !row.IsInformational) || row.Kind == StatementKind.OldDebt;
                var isReturnOrPayment = row.Kind == StatementKind.Payment || (row.Kind == StatementKind.Return && !row.IsInformational);

                List<StatementEntryItem> items = null;
                // Items go into the output only for expanded rows with details, so collapsed rows
                // print without items even when they were loaded.
                if (row.IsExpanded && row.HasDetails && row.Items != null && row.Items.Count > 0)
                {
                    items = row.Items.Select(it => new StatementEntryItem
                    {
                        ProductName = it.ProductName ?? "",
                        Quantity = it.Quantity,
                        UnitPrice = it.UnitPrice,
                        Total = it.Total,
                        PackagingLabel = it.PackagingLabel,
                        PackagingNote = it.PackagingNote
                    }).ToList();
                }

                // Balance is the caller's Remaining value as given, and the invoice breakdown is
                // marked only when items are included.
                list.Add(new StatementEntry
                {
                    Date = row.Date,
                    Time = row.TimeText,
                    DocumentNumber = row.InvoiceNumber,
                    TypeLabel = row.DisplayType,
                    Description = row.DisplayType,
                    Notes = row.Notes,
                    Amount = row.Amount,
                    Debit = isSaleOrOldDebt ? row.Amount : 0,
                    Credit = isReturnOrPayment ? row.Amount : 0,
                    Balance = row.Remaining,
                    IsInformational = row.IsInformational,
                    IsMulti = row.IsMulti,
                    Items = items,
                    ShowItems = items != null,
                    HasInvoiceBreakdown = row.HasInvoiceBreakdown && items != null,
                    InvGross = row.InvGross,
                    InvDiscount = row.InvDiscount,
                    InvCash = row.InvCash,
                    InvCredit = row.InvCredit,
                    InvService = row.InvService
                });
            }
            return list;
        }

        private static string SanitizeFileName(string name)
        {
            // Each invalid file-name character becomes '-', so "a/b" gives "a-b", and the result
            // is cut to 50 characters.
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '-');
            return name.Length > 50 ? name.Substring(0, 50) : name;
        }

        private async void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_customer == null)
                    return;

                // Waits for details, then fixes the entries, date range and customer at click
                // time; the print callback uses these values and not the live state.
                await EnsureDetailsAsync();
                var entries = BuildStatementEntriesForBuilder();
                var (fd, td) = ResolvePrintDateRange();
                // Local copy taken by the callback, so a later SetCustomerForWhatsApp cannot
                // change a job already started.
                var customer = _customer;
                var docName = "كشف حساب " + customer.Name;

                // The printer is chosen with PrinterRule.Ask, and the outcome of PrintAsync is
                // passed to Announce with the success message.
                PrintDoor.Announce(await PrintDoor.PrintAsync(new PrintJob
                {
                    DocumentName = docName,
                    Rule = PrinterRule.Ask,
                    Send = target => target.Pages(
                        StatementBuilder.CreateCustomerStatement(customer, entries, fd, td),
                        docName, false)
                }), PrintContext.Manual, "تَمَّت الطباعة", null);
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في الطباعة:\n" + ex.Message, "خطأ");
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void LoadCompanyData() { }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Left goes to the next item and Right to the previous one, matching the right-to-left
            // layout; Home and End go to the first and last.
            if (e.Key == System.Windows.Input.Key.Left) { _vm.GoNext(); return; }
            if (e.Key == System.Windows.Input.Key.Right) { _vm.GoPrev(); return; }
            if (e.Key == System.Windows.Input.Key.Home) { _vm.GoFirst(); return; }
            if (e.Key == System.Windows.Input.Key.End) { _vm.GoLast(); }
        }
    }
}
