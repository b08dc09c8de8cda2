/*
 * Keeps the invoices screen's list of sold and returned product lines for the selected date range
 * and employee. Sale lines, return lines, deleted documents and change marks are fetched together,
 * merged into one master list, and filtered in memory from a snapshot into the visible rows,
 * totals and summary. Loads take _dbLock so only one reload runs at a time, and each reload checks
 * its cancellation token after every await so a superseded load never publishes its results. Sale,
 * return, delete and pack-mode events reload at once while the tab is showing and otherwise only
 * mark the data dirty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using pos_app.Screens.Invoices.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Screens.Invoices.SoldProductsTab
{
    public class SoldProductsTabViewModel : BaseInvoicesViewModel
    {
        private readonly ISalesService _salesService;
        private readonly IReturnService _returnService;
        /// <summary>
        /// Set by any full load, so EnsureDataLoadedAsync skips fetching until InvalidateDataCache
        /// clears it or the data is marked dirty.
        /// </summary>
        private bool _isDataLoaded;
        private int? _employeeFilterId;
        private int _totalProductCount;
        private double _totalQuantity;
        /// <summary>
        /// Unfiltered sale and return lines from the last completed load; every in-memory filter
        /// pass starts from this list.
        /// </summary>
        private List<SoldProductDisplayModel> _allProducts = new();
        private ObservableCollection<SoldProductDisplayModel> _soldProducts = new();
        /// <summary>
        /// Rows built from documents deleted in the range; they appear in SoldProductRows but never
        /// in SoldProducts, so totals and the printed report leave them out.
        /// </summary>
        private List<SoldProductDisplayModel> _allDeleted = new();

        /// <summary>
        /// The change kinds whose marks are fetched by LoadChangeMarksAsync for this tab.
        /// </summary>
        protected override IReadOnlyCollection<string> ChangeKinds { get; } = new[] { "Sale", "SaleReturn" };

        public SoldProductsTabViewModel(
            ISalesService salesService,
            IReturnService returnService,
            IServiceManagementService serviceManagementService,
            IUserService userService)
            : base(serviceManagementService, userService)
        {
            _salesService = salesService;
            _returnService = returnService;

            // The handlers ignore their event arguments, so the delete and pack-mode listeners
            // reuse OnSaleCompleted with null arguments.
            SalesEvents.SaleCompleted     += OnSaleCompleted;
            ReturnEvents.ReturnCompleted  += OnReturnCompleted;
            DocumentEvents.DocumentDeleted += (s, _) => OnSaleCompleted(s, null!);
            PackQuantityMode.Instance.PropertyChanged += (s, _) =>
            {
                // Any property change on the pack mode reloads while pack mode is on, because pack
                // quantities are filled in only during a load.
                if (PackQuantityMode.On) OnSaleCompleted(s, null!);
            };

            // The operation filter values set here are the ones DeleteTargetOf compares against,
            // where "مرتجعات" selects a return.
            SetupOperationTypeFilters("مبيعات", "مرتجعات");
        }

        public ObservableCollection<SoldProductDisplayModel> SoldProducts
        {
            get => _soldProducts;
            set => SetProperty(ref _soldProducts, value);
        }

        public int TotalProductCount
        {
            get => _totalProductCount;
            set => SetProperty(ref _totalProductCount, value);
        }

        public double TotalQuantity
        {
            get => _totalQuantity;
            set => SetProperty(ref _totalQuantity, value);
        }

        public async Task EnsureDataLoadedAsync()
        {
            // The flags are set before the await, so a second call made while this load is still
            // running does not start another one.
            if (!_isDataLoaded || _isDirty)
            {
                _isDataLoaded = true;
                _isDirty      = false;
                await LoadInvoicesAsync();
            }
        }

        public override void SuppressAutoLoad()
        {
            _isDataLoaded = true;
            _isDirty      = false;
        }

        /// <summary>
        /// Empties every cached list and the bound collections so the tab shows nothing until
        /// EnsureDataLoadedAsync fetches again.
        /// </summary>
        public void InvalidateDataCache()
        {
            _isDataLoaded    = false;
            _allProducts     = new List<SoldProductDisplayModel>();
            // A new list rather than Clear, since the list last assigned may still be referenced
            // by a filter snapshot.
            _allDeleted      = new List<SoldProductDisplayModel>();
            SoldProducts     = new ObservableCollection<SoldProductDisplayModel>();
            // Points the grid at the empty collection too, so rows marked as deleted from the old
            // data are not left on screen.
            SoldProductRows  = SoldProducts;
            Invoices         = new ObservableCollection<InvoiceDisplayModel>();
        }

        public override void SetEmployeeFilter(int? employeeId)
        {
            _employeeFilterId = employeeId;
            FilterInvoicesAsync();
        }

        /// <summary>
        /// Stores the employee without reloading; the next load or filter pass reads it through
        /// GetFilterUserId.
        /// </summary>
        public override void SetEmployeeFilterSilent(int? employeeId) => _employeeFilterId = employeeId;

        // ====================== Events ======================

        private int? GetFilterUserId() =>
            App.CurrentUser != null && App.CurrentUser.Role != "Admin" ? App.CurrentUser.Id : _employeeFilterId;

        private async void OnSaleCompleted(object? sender, SaleCompletedEventArgs e)
        {
            // Off-screen changes only mark the data dirty, and EnsureDataLoadedAsync reloads it
            // when the tab is next opened.
            if (!IsInvoicesScreenVisible || !IsActiveTab) { MarkDirty(); return; }

            BeginLoadingOverlay();
            await _dbLock.WaitAsync();
            try
            {
                await LoadSoldProductsInternalAsync();
            }
            finally
            {
                _dbLock.Release();
                EndLoadingOverlayAfterRenderAsync();
            }
        }

        private async void OnReturnCompleted(object? sender, ReturnCompletedEventArgs e)
        {
            if (!IsInvoicesScreenVisible || !IsActiveTab) { MarkDirty(); return; }

            BeginLoadingOverlay();
            await _dbLock.WaitAsync();
            try
            {
                await LoadSoldProductsInternalAsync();
            }
            finally
            {
                _dbLock.Release();
                EndLoadingOverlayAfterRenderAsync();
            }
        }

        // ====================== Load & Filter ======================

        public override async Task LoadInvoicesAsync()
        {
            BeginLoadingOverlay();
            // The epoch is captured before waiting so a cancelled load closes the overlay only if
            // no newer load has opened it since.
            int epoch = LoadingEpoch;
            _isDirty = false;
            var token = ResetFilterCancellation();

            try
            {
                await _dbLock.WaitAsync(token);
            }
            catch (OperationCanceledException)
            {
                EndLoadingOverlayIfCurrent(epoch);
                return;
            }

            try
            {
                // The lock may be granted after a newer request has cancelled this token;
                // returning here still releases the lock in finally.
                if (token.IsCancellationRequested) return;

                await LoadSoldProductsInternalAsync(token);
            }
            finally
            {
                _dbLock.Release();
                // A completed load hides the overlay after rendering; a cancelled one leaves it to
                // the newer load unless its epoch is still current.
                if (!token.IsCancellationRequested)
                    EndLoadingOverlayAfterRenderAsync();
                else
                    EndLoadingOverlayIfCurrent(epoch);
            }
        }

        private async Task LoadSoldProductsInternalAsync(CancellationToken token = default)
        {
            try
            {
                // Any user whose role is not "Admin" only ever sees their own lines; an admin, or
                // no signed-in user, gets the chosen employee filter, where null means every
                // employee.
                var filterUserId = GetFilterUserId();
                var from = FromDate;
                var to = ToDate;

                // The four queries start before any await so they run side by side; reading their
                // Result below does not block because WhenAll has already finished.
                var saleItemsTask = OffUiAsync(_salesService,
                    s => s.GetSaleItemsDisplayModelsAsync(filterUserId, from, to));
                var returnItemsTask = OffUiAsync(_returnService,
                    r => r.GetReturnItemsDisplayModelsAsync(filterUserId, from, to));
                var deletedTask = DocumentDeleteGateway.DeletedInRangeAsync(from, to);
                var marksTask = LoadChangeMarksAsync(from, to);

                await Task.WhenAll(saleItemsTask, returnItemsTask, deletedTask, marksTask);
                // A cancelled load drops its results here and again after the background work
                // below, so older data never replaces a newer load.
                if (token.IsCancellationRequested) return;

                var saleItems = saleItemsTask.Result;
                var returnItems = returnItemsTask.Result;

                var allProducts = new List<SoldProductDisplayModel>(saleItems.Count + returnItems.Count);
                allProducts.AddRange(saleItems);
                allProducts.AddRange(returnItems);

                // Payment methods and service totals are worked out on a worker thread from the
                // unfiltered list, so filter chips and their totals cover the whole range whatever
                // filter is chosen.
                var (methods, services) = await Task.Run(() => (
                    SoldProductsFilterEngine.AvailableMethods(allProducts),
                    SoldProductsFilterEngine.ServiceTotals(allProducts)));

                var deleted = DeletedInvoiceRows.SoldProducts(
                    deletedTask.Result, filterUserId);
                // Pack quantities are filled for deleted rows as well, so both kinds of row show
                // quantities the same way in pack mode.
                if (PackQuantityMode.On)
                    await Task.Run(() => SoldProductsPackFill.ApplyAsync(allProducts.Concat(deleted)));

                if (token.IsCancellationRequested) return;

                _allProducts = allProducts;
                _allDeleted = deleted;
                // The fourth argument is true only when no employee filter is in effect.
                Changes.SetSources(
                    marksTask.Result, deletedTask.Result,
                    allProducts.Select(p => p.InvoiceNumber).ToHashSet(),
                    filterUserId == null, null);
                UpdatePaymentMethodFilters(methods);
                ApplyServiceTypeFilters(services.Item1, services.Item2);
                // Filter options are rebuilt before the pass so the snapshot reads the selections
                // those updates may have reset.
                await this.RunMemFilterAsync(ComputeFromSnapshot(), ApplyComputed);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                    DialogHelper.SafeShow($"خطأ في تحميل المنتجات المباعة: {ex.Message}", "خطأ",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        protected override void ApplyInMemoryFilters() =>
            this.RunMemFilterWithOverlay(ComputeFromSnapshot(), ApplyComputed);

        /// <summary>
        /// Reads the search text and selections on the calling thread and copies the filter values
        /// to arrays; the returned delegate computes from that fixed snapshot even if it runs later
        /// on another thread.
        /// </summary>
        private Func<SoldProductsFilterEngine.Result> ComputeFromSnapshot()
        {
            var snap = new SoldProductsFilterEngine.Snapshot
            {
                Source = _allProducts,
                Deleted = _allDeleted,
                SearchText = SearchText,
                OpFilter = _selectedOperationTypeFilter,
                PayFilter = _selectedPaymentMethodFilter,
                SvcFilter = _selectedServiceTypeFilter,
                OpValues = OperationTypeFilters.Select(f => f.Value).ToArray(),
                PayValues = PaymentMethodFilters.Select(f => f.Value).ToArray(),
            };
            return () => SoldProductsFilterEngine.Compute(snap, GetPaymentMethodOrder);
        }

        private void ApplyComputed(SoldProductsFilterEngine.Result r)
        {
            // SoldProducts holds only live lines and feeds the totals and the report; the grid
            // gets SoldProductRows, which also holds the deleted rows.
            SoldProducts = new ObservableCollection<SoldProductDisplayModel>(r.Rows);
            // Deleted rows are merged into the live rows, with DateTime as the merge key, only
            // when there are any; otherwise the grid shares the SoldProducts collection.
            IReadOnlyList<SoldProductDisplayModel> withDeleted = r.DeletedRows.Count > 0
                ? DeletedRows.Merge(r.Rows, r.DeletedRows, (SoldProductDisplayModel p) => p.DateTime)
                : SoldProducts;
            IReadOnlyList<SoldProductDisplayModel> obsSource = withDeleted;
            Changes.Apply(obsSource);
            SoldProductRows = obsSource;

            // Only filters with an entry in the result get a new total; any other filter keeps the
            // total it had before.
            foreach (var filter in OperationTypeFilters)
                if (r.OpTotals.TryGetValue(filter.Value, out decimal rtot)) filter.Total = rtot;
            foreach (var filter in PaymentMethodFilters)
                if (r.PayTotals.TryGetValue(filter.Value, out decimal rtot)) filter.Total = rtot;

            TotalAmount = r.NetTotal;
            TotalProductCount = r.Count;
            TotalQuantity = r.Quantity;

            var items = new ObservableCollection<SummaryItem>(
                r.Summary.Select(x => new SummaryItem { Label = x.Label, Amount = x.Amount, IsTotal = x.IsNet }));
            // Flags the final summary entry so it can be shown differently from the rest.
            if (items.Count > 0) items[^1].IsLast = true;
            SummaryItems = items;
            OnPropertyChanged(nameof(ShowTotalInSummary));
        }

        /// <summary>
        /// Always refetches instead of only refiltering, because the employee, and through it the
        /// user id passed to the queries, may have changed.
        /// </summary>
        protected override async void FilterInvoicesAsync()
        {
            BeginLoadingOverlay();
            int epoch = LoadingEpoch;
            var token = ResetFilterCancellation();

            try
            {
                await _dbLock.WaitAsync(token);
            }
            catch (OperationCanceledException)
            {
                EndLoadingOverlayIfCurrent(epoch);
                return;
            }

            try
            {
                if (token.IsCancellationRequested) return;

                // Marks the data as fresh so a later EnsureDataLoadedAsync does not fetch again.
                _isDataLoaded = true;
                _isDirty = false;

                await LoadSoldProductsInternalAsync(token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                    DialogHelper.SafeShow($"خطأ في فلترة المنتجات المباعة: {ex.Message}", "خطأ",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                _dbLock.Release();
                if (!token.IsCancellationRequested)
                    EndLoadingOverlayAfterRenderAsync();
                else
                    EndLoadingOverlayIfCurrent(epoch);
            }
        }

        private void ApplyServiceTypeFilters(List<(string, decimal)> services, decimal allTotal)
        {
            // With no services the strip is emptied and the selection goes back to "الكل", so no
            // stale service filter stays applied.
            if (services.Count == 0)
            {
                ServiceTypeFilters = new ObservableCollection<PaymentMethodFilter>();
                _selectedServiceTypeFilter = "الكل";
                OnPropertyChanged(nameof(ShowServiceTypeFilter));
                return;
            }

            var previouslySelected = _selectedServiceTypeFilter;
            var filters = new ObservableCollection<PaymentMethodFilter>();
            // A "الكل" entry is offered only when there are two or more services; with one service
            // that service is the only choice.
            if (services.Count > 1)
                filters.Add(new PaymentMethodFilter
                { Name = "الكل", Value = "الكل", IsSelected = previouslySelected == "الكل", Total = allTotal });

            foreach (var (svc, total) in services)
                filters.Add(new PaymentMethodFilter
                { Name = svc, Value = svc, IsSelected = previouslySelected == svc, Total = total });

            // If the last selection is no longer offered, the first entry is chosen instead. For
            // example, with services A and B and a previous choice of C, "الكل" is selected; with
            // only A and a previous "الكل", A is selected.
            if (!filters.Select(f => f.Value).ToHashSet().Contains(previouslySelected))
            {
                _selectedServiceTypeFilter = filters.First().Value;
                filters.First().IsSelected = true;
            }

            ServiceTypeFilters = filters;
            OnPropertyChanged(nameof(ShowServiceTypeFilter));
        }

        // ====================== Actions ======================

        protected override void ViewInvoice(InvoiceDisplayModel invoice) { }
        protected override void PrintInvoice(InvoiceDisplayModel invoice) { }

        /// <summary>
        /// Starts empty rather than null, so bindings and row lookups work before the first load.
        /// </summary>
        private IReadOnlyList<SoldProductDisplayModel> _soldProductRows = Array.Empty<SoldProductDisplayModel>();
        public IReadOnlyList<SoldProductDisplayModel> SoldProductRows
        {
            get => _soldProductRows;
            private set => SetProperty(ref _soldProductRows, value);
        }

        protected override string ChangesLogTitle => "سجل التغييرات — المنتجات المباعة";

        /// <summary>
        /// Deleted rows give no target. Any other row becomes a Return target when its operation is
        /// "مرتجعات" and a Sale target otherwise, using SaleId in both cases.
        /// </summary>
        protected override DeleteTarget? DeleteTargetOf(object row) =>
            row is SoldProductDisplayModel p && !p.IsDeleted
                ? new DeleteTarget(
                    p.OperationType == "مرتجعات"
                        ? DeleteTargetKind.SaleReturn
                        : DeleteTargetKind.Sale,
                    p.SaleId)
                : null;

        /// <summary>
        /// For product rows the delete removes only that line, named by p.Id, from its document;
        /// other rows return null.
        /// </summary>
        protected override Task<DeleteFlowOutcome>?
            DeleteRowOverrideAsync(object row, DeleteTarget target) =>
            row is SoldProductDisplayModel p
                ? DocumentEditFlow.RemoveLineAsync(target, p.Id)
                : null;

        protected override string ReportTitle => "تَقرير المنتجات المباعة";

        /// <summary>
        /// Both column sets add up to a width of 1.0. Pack mode widens quantity from 0.09 to 0.17
        /// and takes the space from product, customer, date and operation.
        /// </summary>
        protected override (string Header, double Width)[] ReportColumns =>
            PackQuantityMode.On
                ? new[]
                {
                    ("#", 0.05), ("المنتج", 0.21), ("الزبون", 0.12), ("التاريخ", 0.15),
                    ("العملية", 0.09), ("الكمية", 0.17), ("السعر", 0.10), ("الصافي", 0.11)
                }
                : new[]
                {
                    ("#", 0.05), ("المنتج", 0.24), ("الزبون", 0.15), ("التاريخ", 0.16),
                    ("العملية", 0.10), ("الكمية", 0.09), ("السعر", 0.10), ("الصافي", 0.11)
                };

        /// <summary>
        /// Rows are built from SoldProducts in the order shown, so they follow the active filters
        /// and leave out deleted rows. Numbering starts at 1.
        /// </summary>
        protected override IList<string[]> BuildReportRows()
        {
            var rows = new List<string[]>();
            int idx = 1;
            foreach (var p in SoldProducts)
                rows.Add(new[]
                {
                    (idx++).ToString(),
                    p.ProductName + (p.PackagingUnits > 1 ? " — " + p.PackagingText : ""),
                    p.CustomerName ?? "",
                    p.DateTime.ToString("yyyy-MM-dd HH:mm"),
                    p.OperationType ?? "",
                    ReportQuantityText(p),
                    ReportPriceText(p),
                    p.NetTotal.ToString("N2")
                });
            return rows;
        }

        internal static string ReportQuantityText(SoldProductDisplayModel p) =>
            SoldQuantityText.Line(p.Quantity, p.PackagingUnits, p.PackUnits, p.PackName, PackQuantityMode.On,
                pos_app.Shared.Helpers.Printing.Theme.InvoiceTheme.QtySmart(p.Quantity));

        /// <summary>
        /// A pack unit price is printed only in pack mode and only for lines whose PackUnits is
        /// above 1; every other line prints its plain Price with two decimals.
        /// </summary>
        internal static string ReportPriceText(SoldProductDisplayModel p) =>
            (PackQuantityMode.On && p.PackUnits > 1
                ? SoldQuantityText.LineUnitPrice(p.Price, p.PackagingUnits, p.PackUnits, p.PiecePrice, true)
                : p.Price).ToString("N2");

        /// <summary>
        /// The span runs from the earliest to the latest row shown, not from the chosen filter
        /// dates, and is null at both ends when no rows are shown.
        /// </summary>
        protected override (DateTime? From, DateTime? To) ReportDataSpan() =>
            SoldProducts.Count > 0
                ? (SoldProducts.Min(p => p.DateTime), SoldProducts.Max(p => p.DateTime))
                : (null, null);
    }
}
