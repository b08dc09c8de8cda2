/*
 * Shows one supplier's account statement as a paged, zoomable print preview that can be printed or
 * sent by messaging. LoadData turns the caller's PrintRow lines into StatementRow objects, hands
 * them to the StatementViewModel and renders at once. It then starts a background read of the
 * supplier's purchases, returns and ledger; when that read ends, it attaches line items, flags
 * mixed-payment invoices and replaces the balance figure. Each redraw goes through RefreshView,
 * which rebuilds StatementEntry lists from the view model's filtered rows and passes them to
 * StatementBuilder. Print and send first await the pending read, so their output carries the
 * loaded items and period balances.
 */
using pos_app.Data;
using pos_app.Models;
using pos_app.Services;
using pos_app.Shared.Base;
using pos_app.Shared.Components;
using pos_app.Shared.Helpers;
using pos_app.Shared.Helpers.Printing;
using pos_app.Screens.Common.Statement;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace pos_app.Screens.Suppliers.Dialogs
{
     public partial class SupplierStatementDialog : BaseResponsiveDialog
    {
        /// <summary>
        /// The view model is also the DataContext. It holds the rows and the filter state, and it
        /// produces the KPI texts that UpdateKpiUI copies into the header.
        /// </summary>
        private readonly StatementViewModel _vm = new();
        private Models.Supplier? _supplier;
        private DateTime? _fromDate;
        private DateTime? _toDate;
        private bool _showDetails = false;
        private double _zoom = 1.0;

        /// <summary>
        /// The background read started by LoadData. It stays null until LoadData runs, and
        /// EnsureDetailsAsync awaits it before printing or sending.
        /// </summary>
        private Task? _detailsTask;
        /// <summary>
        /// Ledger balance and moves from the supplier service. Both stay null until the background
        /// read succeeds, and period balances are computed only once both are set.
        /// </summary>
        private decimal? _ledgerBalance;
        private List<pos_app.Shared.Services.LedgerMove>? _ledgerMoves;

        /// <summary>
        /// Results of the background read. The lookups are keyed by document number so rows can be
        /// matched through their InvoiceNumber; CurrentBalance and Moves stay null if the ledger
        /// call fails.
        /// </summary>
        private sealed class SupplierStatementDetails
        {
            public decimal? CurrentBalance;
            public List<pos_app.Shared.Services.LedgerMove>? Moves;
            public readonly Dictionary<string, Purchase> PurchaseByNumber = new();
            public readonly Dictionary<string, PurchaseReturn> ReturnByNumber = new();
        }

        /// <summary>
        /// Zoom is kept between 25% and 200% and moves in steps of 10 points.
        /// </summary>
        private const double MinZoom = 0.25;
        private const double MaxZoom = 2.0;
        private const double ZoomStep = 0.1;

        /// <summary>
        /// The page items shown in PagesList. They are kept so SetZoom can rescale them in place
        /// without rebuilding the document; they are null while the empty state is shown.
        /// </summary>
        private List<StatementPageItem>? _pageItems;

        public SupplierStatementDialog()
        {
            InitializeComponent();
            KeyDown += Window_KeyDown;

            DataContext = _vm;

            // A view model property change refreshes only the KPI texts. The preview is redrawn
            // only through RefreshView.
            _vm.PropertyChanged += (_, _) => UpdateKpiUI();

            LoadCompanyData();

            DateFilter.DateRangeChanged += OnDateFilterChanged;
        }

        private void OnDateFilterChanged(object? sender, EventArgs e)
        {
            // Copying the picked dates into the view model makes GetFilteredRows apply the range
            // before the preview is rebuilt.
            _vm.FromDate = DateFilter.FromDate;
            _vm.ToDate = DateFilter.ToDate;

            UpdatePeriodTextFromFilter();
            RefreshView();
        }

        private void UpdatePeriodTextFromFilter()
        {
        }

        private (DateTime from, DateTime to) ResolvePrintDateRange()
        {
            // An open end of the range is filled in. With no dates picked, the statement runs from
            // DateTime.MinValue to the current moment.
            var from = DateFilter.FromDate ?? DateTime.MinValue;
            var to = DateFilter.ToDate ?? DateTime.Now;
            return (from, to);
        }

        protected override void OnEscapePressed()
        {
            Close();
        }

        /// <summary>
        /// A background click takes no action in this dialog; only Escape or the close button
        /// closes it.
        /// </summary>
        protected override void OnBackgroundClick()
        {
        }

        // =====================================================================
        // LoadData
        // =====================================================================

        public void LoadData(
            Models.Supplier supplier,
            string tabName,
            string tabColor,
            List<PrintRow> rows,
            bool showRemainingColumn,
            List<TotalItem> totals,
            DateTime? fromDate,
            DateTime? toDate)
        {
            // The date filter is cleared, so the statement first opens on all rows whatever range
            // the caller passed.
            _supplier = supplier;
            _fromDate = fromDate;
            _toDate = toDate;
            SupplierNameText.Text = supplier.Name ?? "—";
            SupplierPhoneText.Text = supplier.Phone ?? "—";

            DateFilter.FromDate = null;
            DateFilter.ToDate   = null;
            UpdatePeriodTextFromFilter();

            var result = BuildRows(rows);
            // supplier.Balance is the first balance figure shown. LoadDetailsAsync may later
            // replace it with the ledger balance.
            _vm.LoadData(result, supplier.Balance);

            RefreshView();
            // The first render above shows rows without line items. The read runs without being
            // awaited, and the task is kept so print and send can wait for it.
            _detailsTask = LoadDetailsAsync(supplier.Id, result);
        }

        public void SetSupplierForWhatsApp(Models.Supplier supplier)
        {
            _supplier = supplier;
        }

        // =====================================================================
        // STEP 2 — LAZY DETAILS
        // =====================================================================

        private async Task LoadDetailsAsync(int supplierId, List<StatementRow> statementRows)
        {
            SupplierStatementDetails details;
            try
            {
                // The database work runs on a pool thread. The await returns to the calling
                // context, so when LoadData is called from the UI thread the steps below touch
                // rows and controls on that thread.
                details = await Task.Run(() => ReadDetailsAsync(supplierId));
            }
            catch
            {
                // If the read fails, the statement keeps its rows without items and keeps the
                // balance passed to LoadData.
                return;
            }

            ApplyDetails(details, statementRows);
            if (_showDetails)
                foreach (var r in _vm.GetFilteredRows())
                    if (r.HasDetails) r.IsExpanded = true;

            _ledgerBalance = details.CurrentBalance;
            _ledgerMoves = details.Moves;

            // A null ledger balance leaves the KPI at the supplier balance given to LoadData.
            if (details.CurrentBalance.HasValue)
            {
                _vm.KpiCurrentBalance = details.CurrentBalance.Value;
            }

            RefreshView();
        }

        private async Task EnsureDetailsAsync()
        {
            // The task is read into a local, then awaited only while still running. Any failure is
            // swallowed so printing or sending goes on with whatever data is present; with no task
            // it returns at once.
            var t = _detailsTask;
            if (t != null && !t.IsCompleted)
            {
                try { await t; }
                catch { }
            }
        }

        /// <summary>
        /// Converts the caller's rows one for one. Kind and SubKind come from the Type text, and
        /// ShowRemaining is always true.
        /// </summary>
        private static List<StatementRow> BuildRows(List<PrintRow> rows)
        {
            var result = new List<StatementRow>(rows.Count);
            foreach (var r in rows)
            {
                var parsedDate = TryParseDate(r.Date);
                // An explicit SortDate wins. Otherwise the parsed date is used, and an unparseable
                // date has already become the current time in TryParseDate.
                var sortDate = r.SortDate ?? parsedDate;
                result.Add(new StatementRow
                {
                    Date = parsedDate,
                    SortDate = sortDate,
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
                    Notes = r.Notes ?? "",
                });
            }
            return result;
        }

        /// <summary>
        /// Reads with its own DI scope, so the DbContext is not shared with the UI. The entities
        /// are loaded without tracking and with their Items, since only their values are copied
        /// into statement items.
        /// </summary>
        private static async Task<SupplierStatementDetails> ReadDetailsAsync(int supplierId)
        {
            var details = new SupplierStatementDetails();

            using var scope = App.ServiceProvider.CreateScope();

            {
                // The document query and the ledger query sit in separate try blocks. A failure in
                // one leaves its part empty or null and still lets the other fill in.
                try
                {
                    var ctx = scope.ServiceProvider.GetRequiredService<AppDbContext>();

                    var purchases = await ctx.Purchases
                                             .AsNoTracking()
                                             .Include(p => p.Items)
                                             .Where(p => p.SupplierId == supplierId)
                                             .ToListAsync();

                    foreach (var p in purchases)
                    {
                        // Rows with an empty number can't be matched and are skipped. If two
                        // purchases share a number, the later one overwrites the earlier.
                        if (!string.IsNullOrEmpty(p.PurchaseNumber))
                            details.PurchaseByNumber[p.PurchaseNumber] = p;
                    }

                    var pReturns = await ctx.PurchaseReturns
                                            .AsNoTracking()
                                            .Include(r => r.Items)
                                            .Where(r => r.SupplierId == supplierId)
                                            .ToListAsync();

                    foreach (var r in pReturns)
                    {
                        if (!string.IsNullOrEmpty(r.ReturnNumber))
                            details.ReturnByNumber[r.ReturnNumber] = r;
                    }
                }
                catch
                {
                }

                try
                {
                    // GetLedgerAsync returns the current balance with the moves, and
                    // LedgerRules.PeriodBalances later uses both to work out balances for the
                    // chosen range.
                    var suppSvc = scope.ServiceProvider.GetRequiredService<pos_app.Shared.Services.ISupplierService>();
                    var (balance, moves) = await suppSvc.GetLedgerAsync(supplierId);
                    details.CurrentBalance = balance;
                    details.Moves = moves;
                }
                catch
                {
                }
            }

            return details;
        }

        /// <summary>
        /// Attaches line items to Sale and Return rows by matching InvoiceNumber against the loaded
        /// documents, and copies the document Id onto the row. A second pass makes sure one
        /// document's items appear on only one row and adds the payment split for mixed-payment
        /// documents.
        /// </summary>
        private static void ApplyDetails(SupplierStatementDetails d, List<StatementRow> result)
        {
            foreach (var row in result)
            {
                // Items of a purchase are priced with PurchasePrice, and items of a return with
                // ReturnPrice. A row whose number matches no document keeps no items.
                if (row.Kind == StatementKind.Sale &&
                    d.PurchaseByNumber.TryGetValue(row.InvoiceNumber ?? "", out var pur))
                {
                    var items = pur.Items.Select(it => new StatementItem
                    {
                        ProductName = it.ProductName ?? "",
                        Quantity    = it.Quantity,
                        UnitPrice   = it.PurchasePrice,
                        Total       = it.Total,
                        PackagingLabel = StatementItem.LabelFor(it.PackagingName, it.PackagingUnits),
                        PackagingNote  = StatementItem.NoteFor(it.PackagingName, it.PackagingUnits),
                    }).ToList();
                    row.Items      = items;
                    row.ItemsCount = items.Count;
                    row.Id         = pur.Id;
                    continue;
                }

                if (row.Kind == StatementKind.Return &&
                    d.ReturnByNumber.TryGetValue(row.InvoiceNumber ?? "", out var ret))
                {
                    var items = ret.Items.Select(it => new StatementItem
                    {
                        ProductName = it.ProductName ?? "",
                        Quantity    = it.Quantity,
                        UnitPrice   = it.ReturnPrice,
                        Total       = it.Total,
                        PackagingLabel = StatementItem.LabelFor(it.PackagingName, it.PackagingUnits),
                        PackagingNote  = StatementItem.NoteFor(it.PackagingName, it.PackagingUnits),
                    }).ToList();
                    row.Items      = items;
                    row.ItemsCount = items.Count;
                    row.Id         = ret.Id;
                    continue;
                }
            }

            // Id-keyed lookups let the grouping pass below get back to the source document from a
            // row's Id.
            var salesPurchaseById = d.PurchaseByNumber.Values.ToDictionary(p => p.Id);
            var salesReturnById   = d.ReturnByNumber.Values.ToDictionary(r => r.Id);

            // One document can appear as several rows that share a number, such as separate cash
            // and credit lines. Grouping by Kind and Id collects those rows together.
            var groups = result
                .Where(r => r.ItemsCount > 0
                            && (r.Kind == StatementKind.Sale || r.Kind == StatementKind.Return))
                .GroupBy(r => (r.Kind, r.Id));

            foreach (var g in groups)
            {
                // The row that keeps the items is the first Credit row in the group, otherwise the
                // row with the largest Amount. For example, with a cash row of 300 and a credit
                // row of 700, the credit row keeps the items; with two cash rows of 300 and 700,
                // the 700 row does.
                var debitRow = g.FirstOrDefault(r => r.SubKind == StatementSubKind.Credit)
                               ?? g.OrderByDescending(r => r.Amount).ThenBy(r => r.Id).First();

                // The other rows lose their items so the document's lines are printed only once.
                foreach (var other in g)
                {
                    if (other == debitRow) continue;
                    other.Items = new List<StatementItem>();
                    other.ItemsCount = 0;
                }

                object? src = g.Key.Kind == StatementKind.Sale
                    ? salesPurchaseById.TryGetValue(g.Key.Id, out var p) ? (object?)p : null
                    : salesReturnById.TryGetValue(g.Key.Id, out var rt) ? (object?)rt : null;

                decimal cash = 0, credit = 0, service = 0;
                bool isMixed = false;
                // Only a document whose PaymentMethod equals the multi-payment label takes its
                // cash, credit and service amounts from the document.
                if (src is Purchase pMixed && pMixed.PaymentMethod == "متعدد")
                {
                    cash    = pMixed.CashAmount;
                    credit  = pMixed.CreditAmount;
                    service = pMixed.ServiceAmount;
                    isMixed = true;
                }
                else if (src is PurchaseReturn rMixed && rMixed.PaymentMethod == "متعدد")
                {
                    cash    = rMixed.CashAmount;
                    credit  = rMixed.CreditAmount;
                    service = rMixed.ServiceAmount;
                    isMixed = true;
                }
                if (isMixed)
                {
                    // All rows of a mixed document are flagged IsMulti, but only the row that kept
                    // the items gets the breakdown figures.
                    foreach (var row in g) row.IsMulti = true;
                    debitRow.HasInvoiceBreakdown = true;
                    decimal actualGross = debitRow.Items.Sum(i => i.Total);
                    // Gross is the sum of item totals, falling back to the payment parts when that
                    // sum is not positive. For example, items summing to 0 with cash 200, credit
                    // 300 and service 0 give 500. Discount is always 0 here.
                    debitRow.InvGross    = actualGross > 0 ? actualGross : (cash + credit + service);
                    debitRow.InvDiscount = 0;
                    debitRow.InvCash     = cash;
                    debitRow.InvCredit   = credit;
                    debitRow.InvService  = service;
                }
            }
        }

        // =====================================================================

        private static StatementKind ResolveKind(string? type)
        {
            // Keyword checks run in order and the first match wins, so a label holding keywords of
            // two kinds takes the earlier kind. Empty or unmatched labels become Other.
            if (string.IsNullOrEmpty(type)) return StatementKind.Other;
            type = type.Trim();
             if (type.Contains("مرتجع"))                             return StatementKind.Return;
            if (type.Contains("شراء") || type.Contains("مشتريات")) return StatementKind.Sale;
             if (type.Contains("دفع")  || type.Contains("سداد"))    return StatementKind.Payment;
            if (type.Contains("دين قديم"))                          return StatementKind.OldDebt;
            return StatementKind.Other;
        }

        /// <summary>
        /// Service is checked before cash and cash before credit. A label that starts with a
        /// payment word and has no other keyword counts as Cash.
        /// </summary>
        private static StatementSubKind ResolveSubKind(string? type)
        {
            if (string.IsNullOrEmpty(type)) return StatementSubKind.None;
            type = type.Trim();
            if (type.Contains("خدمات"))                            return StatementSubKind.Service;
            if (type.Contains("نقدي"))                             return StatementSubKind.Cash;
            if (type.Contains("آجل"))                              return StatementSubKind.Credit;
            if (type.StartsWith("سداد") || type.StartsWith("دفع")) return StatementSubKind.Cash;
            return StatementSubKind.None;
        }

        /// <summary>
        /// Parsing uses the current culture. Any text that fails to parse becomes the current time,
        /// never an exception.
        /// </summary>
        private static DateTime TryParseDate(string? s)
            => DateTime.TryParse(s, out var d) ? d : DateTime.Now;

        // =====================================================================
        // EVENTS
        // =====================================================================

        private void ResetFilters_Click(object sender, RoutedEventArgs e)
        {
            // Clears both ends of the date filter, then the view model's own filters, before
            // redrawing.
            DateFilter.FromDate = null;
            DateFilter.ToDate   = null;

            _vm.ResetFilters();
            UpdatePeriodTextFromFilter();
            RefreshView();
        }

        private void DetailsToggle_Click(object sender, RoutedEventArgs e)
        {
            // Only rows that pass the current filter and report details are changed. Rows hidden
            // by the filter keep their earlier expansion.
            _showDetails = !_showDetails;
            foreach (var r in _vm.GetFilteredRows())
                if (r.HasDetails) r.IsExpanded = _showDetails;

            UpdateDetailsToggleVisual();
            RefreshView();
        }

        private void UpdateDetailsToggleVisual()
        {
            if (_showDetails)
            {
                DetailsToggleBtn.Content    = "📋 إخفاء تَفاصيل البُنود";
                DetailsToggleBtn.Background = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB));
                DetailsToggleBtn.Foreground = new SolidColorBrush(Colors.White);
                DetailsToggleBtn.BorderBrush = new SolidColorBrush(Color.FromRgb(0x1E, 0x40, 0xAF));
            }
            else
            {
                DetailsToggleBtn.Content    = "📋 إظهار تَفاصيل البُنود";
                DetailsToggleBtn.Background = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9));
                DetailsToggleBtn.Foreground = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69));
                DetailsToggleBtn.BorderBrush = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1));
            }
        }

        /// <summary>
        /// The KPI texts are refreshed before the preview, which is rebuilt from the current
        /// filtered rows.
        /// </summary>
        private void RefreshView()
        {
            UpdateKpiUI();
            RenderPreview();
        }

        // ── شِّيت الطَّباعة البَصرية ──
        private void RenderPreview()
        {
            // Guards against a call before the named controls exist.
            if (PagesList == null) return;

            int count = _vm.GetFilteredRows().Count;
            ResultsCountText.Text = $"{count} حَركة";

            // With no supplier or no matching rows, the page list is cleared and the empty state
            // with its reset button is shown.
            if (_supplier == null || count == 0)
            {
                _pageItems = null;
                PagesList.ItemsSource = null;
                EmptyState.Visibility = Visibility.Visible;
                return;
            }

            var entries = BuildStatementEntriesForBuilder();
            var (from, to) = ResolvePrintDateRange();

            var doc = StatementBuilder.PrepareSupplierStatement(_supplier, entries, from, to);

            // Pages are created at the current zoom, so a rebuild keeps the zoom the user chose.
            _pageItems = doc.CreatePageItems(_zoom);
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
            // Clamped to the allowed range. For example, 1.95 + 0.1 = 2.05 becomes 2.0, and 0.3 −
            // 0.1 = 0.2 becomes 0.25.
            _zoom = Math.Max(MinZoom, Math.Min(z, MaxZoom));

            if (_pageItems != null)
            {
                foreach (var page in _pageItems)
                    page.SetZoom(_zoom);
            }

            // The percentage is rounded to the nearest int.
            ZoomPercentage.Text = $"{(int)Math.Round(_zoom * 100)}%";
        }

        private void PreviewScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Zooming happens only when Control alone is held. Marking the event handled stops the
            // list from scrolling at the same time.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                double newZoom = _zoom + (e.Delta > 0 ? ZoomStep : -ZoomStep);
                SetZoom(newZoom);
                e.Handled = true;
            }
        }

        private async void WhatsAppButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The early returns happen before the button is disabled, so they need no restore.
                if (_supplier == null) return;

                // A null phone from ResolvePhone ends the send without an error.
                var phone = WhatsAppDocumentSender.ResolvePhone(_supplier.Phone, this);
                if (phone == null) return;

                // The button is disabled with a progress label while sending, to block a second
                // send. The finally block restores it even when sending throws.
                WhatsAppButton.IsEnabled = false;
                var origContent = WhatsAppButton.Content;
                WhatsAppButton.Content = "⏳ جارِ الإرسال…";

                try
                {
                    // Waits for the background read, so the sent statement includes loaded items
                    // and ledger period balances.
                    await EnsureDetailsAsync();

                    var entries = BuildStatementEntriesForBuilder();
                    var (from, to) = ResolvePrintDateRange();
                    var supplierConst = _supplier;

                    await WhatsAppDocumentSender.SendSupplierStatementAsync(
                        supplierConst, entries, from, to, phone, this);
                }
                finally
                {
                    WhatsAppButton.IsEnabled = true;
                    WhatsAppButton.Content = origContent;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from the send, is shown as an error dialog with the
                // exception message.
                DialogHelper.ShowError(
                    "خطأ:\n" + ex.Message,
                    "خطأ");
            }
        }

        /// <summary>
        /// Turns the view model's filtered rows into the entry list that StatementBuilder renders,
        /// for the preview, for printing and for sending alike.
        /// </summary>
        private StatementEntryList BuildStatementEntriesForBuilder()
        {
            // Period balances are supplied only once the ledger has loaded; before that the list
            // carries null.
            var list = new StatementEntryList
            {
                PeriodBalances = _ledgerBalance.HasValue && _ledgerMoves != null
                    ? pos_app.Shared.Services.LedgerRules.PeriodBalances(_ledgerBalance.Value, _ledgerMoves, DateFilter.FromDate, DateFilter.ToDate)
                    : null,
                IsFilteredSubset = _vm.HasContentFilter
            };

            // Rows are ordered by SortDate, falling back to Date when SortDate is unset, then by
            // Id.
            var rows = _vm.GetFilteredRows()
                .OrderBy(r => r.SortDate == default ? r.Date : r.SortDate)
                .ThenBy(r => r.Id)
                .ToList();

            foreach (var r in rows)
            {
                // Sales that are not informational, and old debts, go to the debit column.
                // Payments, and returns that are not informational, go to credit. Other kinds fill
                // neither column but still show their Amount and Balance.
                bool isDebit = (r.Kind == StatementKind.Sale && !r.IsInformational)
                               || r.Kind == StatementKind.OldDebt;
                bool isCredit = r.Kind == StatementKind.Payment
                               || (r.Kind == StatementKind.Return && !r.IsInformational);

                List<StatementEntryItem>? items = null;
                // Items are passed on only for an expanded row that has them, so a collapsed row
                // prints no lines.
                if (r.IsExpanded && r.HasDetails && r.Items != null && r.Items.Count > 0)
                {
                    items = r.Items.Select(it => new StatementEntryItem
                    {
                        ProductName = it.ProductName ?? "",
                        Quantity    = it.Quantity,
                        UnitPrice   = it.UnitPrice,
                        Total       = it.Total,
                        PackagingLabel = it.PackagingLabel,
                        PackagingNote  = it.PackagingNote,
                    }).ToList();
                }

                list.Add(new StatementEntry
                {
                    Date           = r.Date,
                    Time           = r.TimeText,
                    DocumentNumber = r.InvoiceNumber,
                    TypeLabel      = r.DisplayType,
                    Description    = r.DisplayType,
                    Notes          = r.Notes,
                    Amount         = r.Amount,
                    Debit          = isDebit  ? r.Amount : 0m,
                    Credit         = isCredit ? r.Amount : 0m,
                    Balance        = r.Remaining,
                    IsInformational = r.IsInformational,
                    IsMulti        = r.IsMulti,
                    Items          = items,
                    ShowItems      = items != null,
                    HasInvoiceBreakdown = r.HasInvoiceBreakdown && items != null,
                    InvGross       = r.InvGross,
                    InvDiscount    = r.InvDiscount,
                    InvCash        = r.InvCash,
                    InvCredit      = r.InvCredit,
                    InvService     = r.InvService,
                });
            }
            return list;
        }

        private static string SanitizeFileName(string name)
        {
            // Every character that is not valid in a file name becomes a dash, and the result is
            // cut to 50 characters. For example, "A/B" becomes "A-B".
            char[] invalid = Path.GetInvalidFileNameChars();
            foreach (char c in invalid) name = name.Replace(c, '-');
            return name.Length > 50 ? name[..50] : name;
        }

        private async void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no supplier loaded there is nothing to print, so the click is ignored.
                if (_supplier == null)
                    return;

                // حَمولَة الأَكثَر اكتِمالاً لتوليد الـ bytes صَحيحاً
                await EnsureDetailsAsync();

                var dailyEntries = BuildStatementEntriesForBuilder();
                var (from, to) = ResolvePrintDateRange();
                // The supplier is copied into a local so the Send callback uses the supplier that
                // was current at click time.
                var supplier = _supplier;
                var docName = $"كشف مورد {supplier.Name}";

                // چِسر الطِّباعة على الكاشِير
                var result = await PrintDoor.PrintAsync(new PrintJob
                {
                    DocumentName = docName,
                    Rule = PrinterRule.Ask,
                    Send = t => t.Pages(StatementBuilder.CreateSupplierStatement(supplier, dailyEntries, from, to), docName, false),
                });

                // Reports the print result to the user as a manual print.
                PrintDoor.Announce(result, PrintContext.Manual, successText: "تَمَّت الطباعة");
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ:\n" + ex.Message, "خطأ");
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        // ── تِحميل بيانات الشَّركة ──
        private void LoadCompanyData()
        {
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // The layout runs right to left, so the Left arrow moves to the next page and the
            // Right arrow moves to the previous one.
            if      (e.Key == Key.Left)  _vm.GoNext();
            else if (e.Key == Key.Right) _vm.GoPrev();
            else if (e.Key == Key.Home)  _vm.GoFirst();
            else if (e.Key == Key.End)   _vm.GoLast();
        }

        // =====================================================================
        // Inner types
        // =====================================================================

        public class PrintRow
        {
            public int    RowNumber       { get; set; }
            /// <summary>
            /// Date is a text parsed by TryParseDate. SortDate, when set, overrides the parsed date
            /// for ordering.
            /// </summary>
            public string Date            { get; set; } = "";
            public string Time            { get; set; } = "";
            /// <summary>
            /// Type drives both Kind and SubKind through keyword checks, and it is also shown as
            /// the row's label.
            /// </summary>
            public string Type            { get; set; } = "";
            public string InvoiceNumber   { get; set; } = "";
            public string Notes           { get; set; } = "";
            public decimal Amount         { get; set; }
            public decimal Remaining      { get; set; }
            public DateTime? SortDate     { get; set; }

            public bool   IsMulti         { get; set; }
        }

        /// <summary>
        /// A labelled total with a display color, an operator text and a bold flag. Color defaults
        /// to a fixed hex color.
        /// </summary>
        public class TotalItem
        {
            public string  Label    { get; set; } = "";
            public decimal Value    { get; set; }
            public string  Color    { get; set; } = "#334155";

            public string  Operator { get; set; } = "";
            public bool    IsBold   { get; set; } = false;
        }
    }
}
