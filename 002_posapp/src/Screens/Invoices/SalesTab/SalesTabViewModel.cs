/*
 * Keeps an in-memory list of sales and returns for the chosen date range and user, and derives
 * everything on screen from it: the grid, the deleted-document rows, the per-chip totals and the
 * summary rows. Each load fetches sales, returns, deleted documents and change marks at the same
 * time and replaces the master lists. It then rebuilds the payment and service chips and runs the
 * filter pass. Loads and filters queue on the base class's _dbLock, and a new request cancels the
 * one before it. Filtering reads a snapshot of the filter state in ComputeFilters and writes the
 * results to the bound objects in ApplyComputed.
 */
using pos_app.Screens.Invoices.Models;
using pos_app.Screens.Invoices.Dialogs;
using pos_app.Shared.Base;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using pos_app.Models;

namespace pos_app.Screens.Invoices.SalesTab
{
    /// <summary>
    /// ViewModel kartice prodaje — prodaje i povraćaji sa filterima
    /// tipa operacije, načina plaćanja, usluge i pretrage.
    /// </summary>
    public class SalesTabViewModel : BaseInvoicesViewModel
    {
        #region Fields

        /// <summary>
        /// Sales and returns are fetched through separate services, but PrintInvoice also uses them
        /// to load the full document by id.
        /// </summary>
        private readonly ISalesService _salesService;
        private readonly IReturnService _returnService;

        /// <summary>
        /// Master list of every sale and return from the last load. Filters never modify it; they
        /// read it through a snapshot. A load assigns a new list instead of changing this one.
        /// </summary>
        private List<InvoiceDisplayModel> _allInvoices = new();
        /// <summary>
        /// Deleted sales and return documents for the range. They pass through the same search and
        /// filters as the live rows but are shown separately.
        /// </summary>
        private List<InvoiceDisplayModel> _allDeleted = new();

        /// <summary>
        /// Set together with the base _isDirty flag. EnsureDataLoadedAsync reloads when this is
        /// false or the data is dirty; InvalidateDataCache clears it to force the next load.
        /// </summary>
        private bool _isDataLoaded = false;
        /// <summary>
        /// Employee chosen in the selector. GetFilterUserId ignores it for non-Admin users, and
        /// null means no employee restriction.
        /// </summary>
        private int? _employeeFilterId = null;

        #endregion

        #region Override properties

        /// <summary>
        /// Title used by the base class for the exported report.
        /// </summary>
        protected override string ReportTitle => "تَقرير المبيعات والمرتجعات";
        /// <summary>
        /// Change-log entry kinds that this tab shows: sales and sale returns.
        /// </summary>
        protected override System.Collections.Generic.IReadOnlyCollection<string> ChangeKinds { get; }
            = new[] { "Sale", "SaleReturn" };

        #endregion

        #region Constructor

        /// <summary>
        /// Konstruktor — prima sve servise koje mu trebaju.
        /// 'serviceManagementService' i 'userService' se prosleđuju BaseInvoicesViewModel-u.
        /// </summary>
        public SalesTabViewModel(
            ISalesService salesService,
            IReturnService returnService,
            IServiceManagementService serviceManagementService,
            IUserService userService)
            : base(serviceManagementService, userService)
        {
            // Both services are queried together in LoadInvoicesInternalAsync and used one at a
            // time in PrintInvoice, depending on the row's operation type.
            _salesService = salesService;
            _returnService = returnService;

            // Slusaj za promene prodaje i vracanja
            SalesEvents.SaleCompleted += OnSaleCompleted;
            // Both handlers reload only when this tab is visible and active; otherwise they just
            // mark the data dirty. The document-deleted subscription below reuses OnSaleCompleted
            // with a null argument, which that handler never reads.
            ReturnEvents.ReturnCompleted += OnReturnCompleted;
            // Brisanje dokumenta → osveži listu
            DocumentEvents.DocumentDeleted += (s, _) => OnSaleCompleted(s, null!);

            // Postavi filtere operacija
            SetupOperationTypeFilters("مبيعات", "مرتجعات");
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Učitava podatke samo ako već nisu učitani ili su "prljavi".
        /// Poziva se kad se ekran prikaže.
        /// </summary>
        public async Task EnsureDataLoadedAsync()
        {
            // Both flags are cleared before the await. A second call that arrives while the load
            // is running therefore sees clean data and does not start another load.
            if (!_isDataLoaded || _isDirty)
            {
                _isDataLoaded = true;
                _isDirty = false;
                await LoadInvoicesAsync();
            }
        }

        /// <summary>
        /// Marks the data as loaded and clean without fetching, so the next EnsureDataLoadedAsync
        /// skips its load.
        /// </summary>
        public override void SuppressAutoLoad()
        {
            _isDataLoaded = true;
            _isDirty = false;
        }

        /// <summary>
        /// Poništava keš podataka — sledeći ulazak na ekran učitava sveže iz baze.
        /// </summary>
        public void InvalidateDataCache()
        {
            // Clearing _isDataLoaded makes the next EnsureDataLoadedAsync fetch again. The grid
            // and the deleted rows are emptied now so no old data shows until then.
            _isDataLoaded = false;
            _allInvoices = new List<InvoiceDisplayModel>();
            _allDeleted = new List<InvoiceDisplayModel>();
            SetDeletedShown(Array.Empty<InvoiceDisplayModel>());
            Invoices = new System.Collections.ObjectModel.ObservableCollection<InvoiceDisplayModel>();
        }

        /// <summary>
        /// Setuje filter zaposlenog — prikazuje samo fakture odabranog zaposlenog.
        /// </summary>
        public override void SetEmployeeFilter(int? employeeId)
        {
            // The employee restriction is applied in the service queries, not in memory, so
            // changing it goes through FilterInvoicesAsync, which does a full reload.
            _employeeFilterId = employeeId;
            FilterInvoicesAsync();
        }

        /// <summary>
        /// Setuje filter zaposlenog BEZ refresh-a — poziva se pre LoadInvoicesAsync().
        /// </summary>
        public override void SetEmployeeFilterSilent(int? employeeId)
        {
            // Only stores the id; the caller is expected to start the load afterwards.
            _employeeFilterId = employeeId;
        }

        /// <summary>
        /// Vraća userId za filter: ako je ulogovani korisnik Admin → koristi
        /// se selektovani zaposlen; inače → uvek trenutno ulogovan korisnik.
        /// </summary>
        private int? GetFilterUserId()
        {
            // Non-Admin users only ever see their own documents. For example, a cashier with Id 7
            // gets 7 even if _employeeFilterId is 3. An Admin, or no logged-in user, gets the
            // selected employee, and null loads everyone.
            if (App.CurrentUser != null && App.CurrentUser.Role != "Admin")
                return App.CurrentUser.Id;
            return _employeeFilterId;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// async void event handler. The wait on _dbLock has no token, so this reload cannot be
        /// cancelled and runs after any load that already holds the lock. The overlay is ended in
        /// finally even if the reload throws.
        /// </summary>
        private async void OnSaleCompleted(object sender, SaleCompletedEventArgs e)
        {
            if (!IsInvoicesScreenVisible || !IsActiveTab)
            {
                MarkDirty();
                return;
            }

            BeginLoadingOverlay();
            await _dbLock.WaitAsync();
            try
            {
                await LoadInvoicesInternalAsync();
            }
            finally
            {
                _dbLock.Release();
                EndLoadingOverlayAfterRenderAsync();
            }
        }

        /// <summary>
        /// Same flow as OnSaleCompleted: mark dirty while hidden, otherwise reload under _dbLock
        /// with an overlay.
        /// </summary>
        private async void OnReturnCompleted(object sender, ReturnCompletedEventArgs e)
        {
            if (!IsInvoicesScreenVisible || !IsActiveTab)
            {
                MarkDirty();
                return;
            }

            BeginLoadingOverlay();
            await _dbLock.WaitAsync();
            try
            {
                await LoadInvoicesInternalAsync();
            }
            finally
            {
                _dbLock.Release();
                EndLoadingOverlayAfterRenderAsync();
            }
        }

        #endregion

        #region Data Loading

        /// <summary>
        /// OVERRIDE — učitava pod _dbLock-om; novo učitavanje otkazuje prethodno.
        /// </summary>
        public override async Task LoadInvoicesAsync()
        {
            // The epoch is captured right after the overlay starts. A cancelled load then ends the
            // overlay only if no newer load has started one since.
            BeginLoadingOverlay();
            int epoch = LoadingEpoch;
            _isDirty = false;
            // Otkaži prethodno čekanje/učitavanje i uzmi token.
            var token = ResetFilterCancellation();
            try
            {
                // If a newer request cancels this one while it waits, the lock was never taken.
                // The catch therefore returns without calling Release.
                await _dbLock.WaitAsync(token);
            }
            catch (OperationCanceledException)
            {
                EndLoadingOverlayIfCurrent(epoch);
                return;
            }
            try
            {
                // Cancellation can arrive between getting the lock and starting the load; in that
                // case the lock is still released by the finally below.
                if (token.IsCancellationRequested) return;
                await LoadInvoicesInternalAsync(token);
            }
            finally
            {
                _dbLock.Release();
                // A completed load ends the overlay after rendering. A cancelled one ends it only
                // for its own epoch, so it cannot hide the overlay of the load that replaced it.
                if (!token.IsCancellationRequested)
                    EndLoadingOverlayAfterRenderAsync();
                else
                    EndLoadingOverlayIfCurrent(epoch);
            }
        }

        /// <summary>
        /// Interna metoda za učitavanje faktura sa prodajnog filtera.
        /// Poziva se kada je poziv već sa _dbLock.
        /// </summary>
        private async Task LoadInvoicesInternalAsync(CancellationToken token = default)
        {
            try
            {
                // The user id and dates are read into locals once, so all four queries use the
                // same range even if the properties change during the awaits.
                int? filterUserId = GetFilterUserId();
                DateTime? from = FromDate;
                DateTime? to = ToDate;
                // The sales and returns queries run through OffUiAsync; all four tasks run at the
                // same time and are awaited together.
                var salesTask = OffUiAsync(_salesService, s => s.GetSalesDisplayModelsAsync(filterUserId, from, to));
                var returnsTask = OffUiAsync(_returnService, r => r.GetReturnsDisplayModelsAsync(filterUserId, from, to));
                var deletedTask = pos_app.Shared.Services.DocumentDelete.DocumentDeleteGateway.DeletedInRangeAsync(from, to);
                var marksTask = LoadChangeMarksAsync(from, to);
                await Task.WhenAll(salesTask, returnsTask, deletedTask, marksTask);
                // A cancelled load drops its results here and leaves the master lists as they
                // were.
                if (token.IsCancellationRequested) return;

                var sales = salesTask.Result;
                foreach (var sale in sales)
                {
                    // The operation type is set here in the view model, not by the service.
                    // Filters, summaries, ViewInvoice, PrintInvoice and DeleteTargetOf all choose
                    // their behaviour from this value.
                    sale.OperationType = "مبيعات";
                }

                var returns = returnsTask.Result;
                foreach (var ret in returns)
                {
                    // Because returns are negative, summing any mix of rows gives a net figure.
                    // For example, a stored return of 50 or -50 both become -50.
                    ret.OperationType = "مرتجعات";
                    // Povraćaji se uvek iskazuju u minusu, bez obzira na znak upisa.
                    ret.TotalAmount = -Math.Abs(ret.TotalAmount);
                    ret.CashAmount = -Math.Abs(ret.CashAmount);
                    ret.CreditAmount = -Math.Abs(ret.CreditAmount);
                    ret.ServiceAmount = -Math.Abs(ret.ServiceAmount);
                }
                // Checked again before the master lists are replaced, so a cancelled load never
                // leaves a partial result.
                if (token.IsCancellationRequested) return;

                // Sized for both lists, sales first, then returns; the grid order is set later by
                // date.
                _allInvoices = new List<InvoiceDisplayModel>(sales.Count + returns.Count);
                _allInvoices.AddRange(sales);
                _allInvoices.AddRange(returns);

                // Deleted rows are limited to sales-side documents and to the same user id used
                // for the live rows.
                _allDeleted = DeletedInvoiceRows.Sales(deletedTask.Result, filterUserId);
                // Passes the change marks, the deleted documents and the set of change numbers
                // among the loaded rows. The last argument is true only when no user restriction
                // applies.
                Changes.SetSources(marksTask.Result, deletedTask.Result,
                    _allInvoices.Select(i => i.ChangeNumber).ToHashSet(),
                    filterUserId == null);

                // Prvo izracunaj metode koje postoje u učitanim podacima, pa prikaži samo njih.
                await UpdatePaymentMethodFiltersAsync(GetAvailablePaymentMethods());
                // The payment chips must exist before the filter pass, because SnapshotFilterState
                // reads their values to decide which chip totals to compute.
                if (token.IsCancellationRequested) return;
                // Service chips are rebuilt from the new data next, for the same reason.
                UpdateServiceTypeFilters();

                // Uses the variant without its own overlay, because the caller already shows and
                // ends one.
                await ApplyFiltersWithinLoadAsync();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors from a load that was already cancelled are not shown, since that load's
                // results are discarded anyway.
                if (!token.IsCancellationRequested)
                    DialogHelper.SafeShow($"خطأ في تحميل الفواتير: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Skuplja sve vrednosti metoda plaćanja koje postoje barem u jednoj učitanoj fakturi.
        /// Razbija "Split" fakture na pojedinačne stavke po metodi.
        /// </summary>
        private HashSet<string> GetAvailablePaymentMethods()
        {
            // Builds the set of payment chip values that actually occur. A split invoice adds the
            // split value plus each part that is non-zero. For example, cash 60, credit 40 and
            // service 0 adds split, cash and credit but not services.
            var available = new HashSet<string>();
            foreach (var i in _allInvoices)
            {
                // A service payment with a service name adds both the general services value and
                // the service name itself.
                if (i.RawPaymentMethod == "خدمات" && i.ServiceName != null)
                {
                    available.Add("خدمات");
                    available.Add(i.ServiceName);
                }
                else if (i.RawPaymentMethod == "متعدد")
                {
                    available.Add("متعدد");
                    if (i.CashAmount != 0) available.Add("نقدي");
                    if (i.CreditAmount != 0) available.Add("آجل");
                    if (i.ServiceAmount != 0)
                    {
                        available.Add("خدمات");
                        if (i.ServiceName != null) available.Add(i.ServiceName);
                    }
                }
                else
                {
                    // Any other method, including a service payment with no service name, is added
                    // as its raw value.
                    available.Add(i.RawPaymentMethod);
                }
            }
            return available;
        }

        /// <summary>
        /// Analizira učitane faktura da nađe jedinstvene usluge i ažurira filter panel.
        /// </summary>
        private void UpdateServiceTypeFilters()
        {
            // Service invoices are direct service payments plus splits with a non-zero service
            // part, and both kinds must carry a service name.
            var serviceInvoices = _allInvoices
                .Where(i => i.ServiceName != null &&
                            (i.RawPaymentMethod == "خدمات" ||
                             (i.RawPaymentMethod == "متعدد" && i.ServiceAmount != 0)))
                .ToList();

            // Distinct names in alphabetical order give one chip per service.
            var uniqueServices = serviceInvoices
                .Select(i => i.ServiceName!)
                .Distinct()
                .OrderBy(n => n)
                .ToList();

            // With no services the panel is emptied. The selection goes back to the all value, so
            // ComputeFilters applies no service filter.
            if (uniqueServices.Count == 0)
            {
                ServiceTypeFilters = new ObservableCollection<PaymentMethodFilter>();
                _selectedServiceTypeFilter = "الكل";
                OnPropertyChanged(nameof(ShowServiceTypeFilter));
                return;
            }

            // The previous selection is kept if its chip still exists after the rebuild.
            var currentService = _selectedServiceTypeFilter;

            var newFilters = new ObservableCollection<PaymentMethodFilter>();
            // The all chip is only added when there are at least two services. With a single
            // service that service's chip is the only one and becomes selected below.
            if (uniqueServices.Count > 1)
            {
                newFilters.Add(new PaymentMethodFilter
                {
                    Name = "الكل",
                    Value = "الكل",
                    IsSelected = currentService == "الكل",
                    Total = serviceInvoices.Sum(i => ServiceContribution(i))
                });
            }

            foreach (var name in uniqueServices)
            {
                newFilters.Add(new PaymentMethodFilter
                {
                    Name = name,
                    Value = name,
                    IsSelected = currentService == name,
                    Total = serviceInvoices.Where(i => i.ServiceName == name)
                                           .Sum(i => ServiceContribution(i))
                });
            }

            // If the previous selection no longer exists, for example a service with no sales in
            // the new range, the first chip is selected.
            var validValues = newFilters.Select(f => f.Value).ToHashSet();
            if (!validValues.Contains(currentService))
            {
                _selectedServiceTypeFilter = newFilters.First().Value;
                newFilters.First().IsSelected = true;
            }

            // The collection is replaced rather than changed, and ShowServiceTypeFilter is
            // re-raised because it depends on these chips.
            ServiceTypeFilters = newFilters;
            OnPropertyChanged(nameof(ShowServiceTypeFilter));
        }

        #endregion

        #region Filtering

        /// <summary>
        /// Primenjuje filtre u memoriji za Sales tab (sa dodatnim filterom tipa operacije).
        /// </summary>
        protected override void ApplyInMemoryFilters()
        {
            // The filter state is captured on the calling thread before the computation runs. The
            // results are then applied through ApplyComputed, with a loading overlay around the
            // whole pass.
            var snap = SnapshotFilterState();
            RunMemFilterWithOverlay(() => ComputeFilters(snap), ApplyComputed);
        }

        /// <summary>
        /// Interni filter koji se poziva iz LoadInvoicesInternalAsync — bez sopstvenog overlay ciklusa.
        /// </summary>
        private Task ApplyFiltersWithinLoadAsync()
        {
            // Same snapshot, compute and apply sequence as ApplyInMemoryFilters, but without the
            // overlay. It returns a task so the load can await it while holding _dbLock.
            var snap = SnapshotFilterState();
            return RunMemFilterAsync(() => ComputeFilters(snap), ApplyComputed);
        }

        /// <summary>
        /// Source and Deleted are references to the current master lists, which loads replace
        /// rather than change. The chip value arrays are copied so ComputeFilters never reads
        /// observable collections.
        /// </summary>
        private FilterSnapshot SnapshotFilterState() => new FilterSnapshot
        {
            Source = _allInvoices,
            Deleted = _allDeleted,
            SearchText = SearchText,
            OpFilter = _selectedOperationTypeFilter,
            PayFilter = _selectedPaymentMethodFilter,
            SvcFilter = _selectedServiceTypeFilter,
            // Vrednosti filtera se snimaju ovde, pre izračuna.
            OpValues = OperationTypeFilters.Select(f => f.Value).ToArray(),
            PayValues = PaymentMethodFilters.Select(f => f.Value).ToArray(),
            SvcValues = ServiceTypeFilters.Select(f => f.Value).ToArray()
        };

        /// <summary>Izračun nad snimkom filtera — ne dira objekte prikaza.</summary>
        private FilterComputation ComputeFilters(FilterSnapshot s)
        {
            // Uses only the snapshot and fills FilterComputation, leaving the display objects
            // untouched.
            var c = new FilterComputation();

            // Empty or whitespace search returns the input unchanged. Otherwise SmartSearch checks
            // the invoice number, customer phone and product text as the first field set, and
            // customer name and product text as the second.
            IEnumerable<InvoiceDisplayModel> Search(IEnumerable<InvoiceDisplayModel> src)
            {
                if (string.IsNullOrWhiteSpace(s.SearchText)) return src;
                var q = SmartSearch.Parse(s.SearchText);
                return src.Where(i => SmartSearch.Matches(
                    q, [i.InvoiceNumber, i.CustomerPhone, i.ProductSearchText],
                    [i.CustomerName, i.ProductSearchText]));
            }

            var filtered = Search(s.Source);
            // The all value on any filter means that filter is skipped.
            if (s.OpFilter != "الكل") filtered = filtered.Where(i => i.OperationType == s.OpFilter);
            if (s.PayFilter != "الكل") filtered = filtered.Where(i => MatchesPaymentMethodWithMulti(i, s.PayFilter));
            // The service-name filter is only applied while the payment filter is on services;
            // with any other payment filter a leftover service selection has no effect.
            if (s.SvcFilter != "الكل" && s.PayFilter == "خدمات")
                filtered = filtered.Where(i => i.ServiceName == s.SvcFilter);

            // Newest documents come first.
            c.Rows = filtered.OrderByDescending(i => i.DateTime).ToList();

            // Obrisani dokumenti prolaze iste filtere.
            var delEnum = Search(s.Deleted);
            if (s.OpFilter != "الكل") delEnum = delEnum.Where(i => i.OperationType == s.OpFilter);
            if (s.PayFilter != "الكل") delEnum = delEnum.Where(i => MatchesPaymentMethodWithMulti(i, s.PayFilter));
            if (s.SvcFilter != "الكل" && s.PayFilter == "خدمات")
                delEnum = delEnum.Where(i => i.ServiceName == s.SvcFilter);
            c.Deleted = delEnum.ToList();
            c.DeletedAmounts = c.Deleted.Select(i => PortionOf(i, s.PayFilter)).ToArray();
            // Split documents get a breakdown text. With no payment filter it lists every part;
            // with a filter it is a label naming the chosen method's share. Other documents get
            // null.
            c.DeletedBreakdowns = c.Deleted.Select(i =>
                i.RawPaymentMethod == "متعدد"
                    ? (s.PayFilter == "الكل" ? BuildMultiBreakdown(i) : $"حصة {s.PayFilter}")
                    : null!).ToArray();

            // Ovi nizovi se grade ovde — vrednosti se u Model objekte upisuju
            // kasnije, na UI niti (ApplyComputed).
            c.Amounts = new decimal[c.Rows.Count];
            // Amounts and Breakdowns are indexed in step with Rows and are applied by index in
            // ApplyComputed.
            c.Breakdowns = new string[c.Rows.Count];
            for (int k = 0; k < c.Rows.Count; k++)
            {
                var inv = c.Rows[k];
                // The amount shown depends on the payment filter. For example, a split of 100 with
                // cash 60 and credit 40 shows 60 under the cash filter and 100 with no filter.
                c.Amounts[k] = PortionOf(inv, s.PayFilter);
                c.Breakdowns[k] = inv.RawPaymentMethod == "متعدد"
                    ? (s.PayFilter == "الكل" ? BuildMultiBreakdown(inv) : $"حصة {s.PayFilter}")
                    : null!;
            }

            // Zbirovi filter chip-ova — sve se računa nad rezultatom pretrage.
            var baseSearched = Search(s.Source).ToList();

            // Chip-ovi tipa operacije: baza je filtrirana po metodi plaćanja i usluzi.
            var opPoolEnum = baseSearched.AsEnumerable();
            if (s.PayFilter != "الكل") opPoolEnum = opPoolEnum.Where(i => MatchesPaymentMethodWithMulti(i, s.PayFilter));
            if (s.SvcFilter != "الكل" && s.PayFilter == "خدمات")
                opPoolEnum = opPoolEnum.Where(i => i.ServiceName == s.SvcFilter);
            // The operation chips use the payment and service filters but not the operation
            // filter.
            var opPool = opPoolEnum.ToList();

            foreach (string value in s.OpValues)
            {
                // Each operation chip adds up the same per-method portions the grid would show, so
                // the selected chip's total matches Total.
                c.OpTotals[value] = (value == "الكل"
                        ? opPool.AsEnumerable()
                        : opPool.Where(i => i.OperationType == value))
                    .Sum(i => PortionOf(i, s.PayFilter));
            }

            // The payment chips use the operation filter only; the service filter is left out.
            var baseByOp = s.OpFilter == "الكل"
                ? baseSearched
                : baseSearched.Where(i => i.OperationType == s.OpFilter).ToList();

            // Chip svake metode (Split se bira na obe svoje stavke) i chip usluge (samo "خدمات" stavke).
            foreach (string value in s.PayValues)
            {
                // A split counts toward every method chip whose part is non-zero, with that part
                // only. For example, cash 60 and credit 40 add 60 to the cash chip and 40 to the
                // credit chip, while the all chip adds the full 100.
                c.PayTotals[value] = value == "الكل"
                    ? baseByOp.Sum(i => PortionOf(i, "الكل"))
                    : baseByOp.Where(i => MatchesPaymentMethodWithMulti(i, value))
                              .Sum(i => PortionOf(i, value));
            }
            // Service chips are totalled only when they exist. Their pool uses search and the
            // operation filter but not the payment filter, and a split adds only its service part.
            if (s.SvcValues.Length > 0)
            {
                var svcPool = Search(s.Source);
                if (s.OpFilter != "الكل") svcPool = svcPool.Where(i => i.OperationType == s.OpFilter);
                var svcInvoices = svcPool.Where(i => i.ServiceName != null &&
                                                     (i.RawPaymentMethod == "خدمات" ||
                                                      (i.RawPaymentMethod == "متعدد" && i.ServiceAmount != 0)))
                                         .ToList();
                foreach (string value in s.SvcValues)
                {
                    c.SvcTotals[value] = value == "الكل"
                        ? svcInvoices.Sum(i => ServiceContribution(i))
                        : svcInvoices.Where(i => i.ServiceName == value).Sum(i => ServiceContribution(i));
                }
            }

            // Total follows the payment filter through Amounts, so under a method filter it is the
            // sum of that method's shares, not of the document totals.
            c.Total = c.Amounts.Sum();

            // Zbirni redovi u dnu grida.
            if (s.OpFilter == "الكل" && s.PayFilter == "الكل")
            {
                // With no operation or payment filter the summary shows sales, returns (already
                // negative) and the net. For example, sales 500 and returns -120 give a net of
                // 380, which equals Total.
                decimal posU = c.Rows.Where(i => i.OperationType == "مبيعات").Sum(i => i.TotalAmount);
                decimal posR = c.Rows.Where(i => i.OperationType == "مرتجعات").Sum(i => i.TotalAmount); // već minus
                c.Summary.Add(new SummaryItem { Label = "مبيعات", Amount = posU });
                c.Summary.Add(new SummaryItem { Label = "مرتجعات", Amount = posR });
                c.Summary.Add(new SummaryItem { Label = "الصافي", Amount = c.Total, IsTotal = true });
            }
            else if (s.PayFilter == "الكل")
            {
                // With an operation filter but no payment filter, the rows are broken down by
                // cash, credit and services, with splits divided into their parts. Lines that come
                // to zero are left out.
                decimal cash = c.Rows.Sum(i => MethodContribution(i, "نقدي"));
                decimal credit = c.Rows.Sum(i => MethodContribution(i, "آجل"));
                decimal svc = c.Rows.Sum(i => MethodContribution(i, "خدمات"));
                if (cash != 0) c.Summary.Add(new SummaryItem { Label = "نقدي", Amount = cash });
                if (credit != 0) c.Summary.Add(new SummaryItem { Label = "آجل", Amount = credit });
                if (svc != 0) c.Summary.Add(new SummaryItem { Label = "خدمات", Amount = svc });
                c.Summary.Add(new SummaryItem { Label = "الإجمالي", Amount = c.Total, IsTotal = true });
            }
            else if (s.PayFilter == "خدمات" && s.SvcFilter == "الكل")
            {
                // Razbivanje prihoda po nazivu usluge + ZBIR.
                var amounts = c.Amounts;
                // With the services payment filter and no single service chosen, the rows' shown
                // amounts are grouped by service name. Groups that total zero and rows without a
                // name are left out, and the names are sorted.
                foreach (var seg in c.Rows.Select((inv, k) => (inv, amount: amounts[k]))
                                          .Where(x => x.inv.ServiceName != null)
                                          .GroupBy(x => x.inv.ServiceName!)
                                          .Select(g => new SummaryItem { Label = g.Key, Amount = g.Sum(x => x.amount) })
                                          .Where(x => x.Amount != 0).OrderBy(x => x.Label).ToList())
                    c.Summary.Add(seg);
                c.Summary.Add(new SummaryItem { Label = "الإجمالي", Amount = c.Total, IsTotal = true });
            }
            else
            {
                // Jedan red sa ukupnim iznosom filtera.
                c.Summary.Add(new SummaryItem { Label = "الإجمالي", Amount = c.Total, IsTotal = true });
            }

            // IsLast marks the final summary row, which in every branch is the total row.
            if (c.Summary.Count > 0) c.Summary[^1].IsLast = true;
            return c;
        }

        /// <summary>UI NIT: dodela Model objekata i observable kolekcija + javljanje broja/total follow-upa.</summary>
        private void ApplyComputed(FilterComputation c)
        {
            // Runs on the UI thread and writes the computed amounts and breakdowns into the
            // display models by index, for both the live and the deleted rows.
            for (int k = 0; k < c.Rows.Count; k++)
            {
                c.Rows[k].DisplayAmount = c.Amounts[k];
                c.Rows[k].BreakdownText = c.Breakdowns[k];
            }
            for (int k = 0; k < c.Deleted.Count; k++)
            {
                c.Deleted[k].DisplayAmount = c.DeletedAmounts[k];
                c.Deleted[k].BreakdownText = c.DeletedBreakdowns[k];
            }
            // The deleted rows are set before the grid is replaced, so both come from the same
            // pass.
            SetDeletedShown(c.Deleted);

            // Novi observable dodeljuje se tek ovde, na UI niti.
            Invoices = new System.Collections.ObjectModel.ObservableCollection<InvoiceDisplayModel>(c.Rows);
            // Chips are matched to totals by value. A chip with no computed entry keeps its
            // earlier total.
            foreach (var fvalue in OperationTypeFilters)
                if (c.OpTotals.TryGetValue(fvalue.Value, out var v)) fvalue.Total = v;
            foreach (var fvalue in PaymentMethodFilters)
                if (c.PayTotals.TryGetValue(fvalue.Value, out var v)) fvalue.Total = v;
            foreach (var fvalue in ServiceTypeFilters)
                if (c.SvcTotals.TryGetValue(fvalue.Value, out var v)) fvalue.Total = v;

            // ShowTotalInSummary is raised after SummaryItems is replaced, since it depends on the
            // summary.
            TotalAmount = c.Total;
            SummaryItems = new System.Collections.ObjectModel.ObservableCollection<SummaryItem>(c.Summary);
            OnPropertyChanged(nameof(ShowTotalInSummary));
        }

        /// <summary>Provera da li faktura pripada određenoj metodi (Split može da pripadne više njih).</summary>
        private static bool MatchesPaymentMethodWithMulti(InvoiceDisplayModel i, string method)
        {
            // A split matches cash, credit or services only when that part is non-zero. The split
            // value matches only splits, and any other value is compared directly with the raw
            // method.
            return method switch
            {
                "نقدي" => i.RawPaymentMethod == "نقدي" || (i.RawPaymentMethod == "متعدد" && i.CashAmount != 0),
                "آجل" => i.RawPaymentMethod == "آجل" || (i.RawPaymentMethod == "متعدد" && i.CreditAmount != 0),
                "خدمات" => i.RawPaymentMethod == "خدمات" || (i.RawPaymentMethod == "متعدد" && i.ServiceAmount != 0),
                "متعدد" => i.RawPaymentMethod == "متعدد",
                _ => i.RawPaymentMethod == method
            };
        }

        /// <summary>Portion of the document that belongs to the selected method.</summary>
        private decimal PortionOf(InvoiceDisplayModel i, string method)
        {
            // A non-split document always counts its full amount, whatever the method. A split
            // returns the matching part, or its full total for the all value, the split value or
            // any other value.
            if (i.RawPaymentMethod != "متعدد") return i.TotalAmount;
            return method switch
            {
                "نقدي" => i.CashAmount,
                "آجل" => i.CreditAmount,
                "خدمات" => i.ServiceAmount,
                _ => i.TotalAmount
            };
        }

        /// <summary>
        /// Lists the non-zero parts in the order cash, service, credit, each as an absolute value
        /// with two decimals. The service part uses the service name and falls back to the general
        /// services label; a split with no non-zero part gives an empty string.
        /// </summary>
        internal static string BuildMultiBreakdown(InvoiceDisplayModel i)
        {
            var parts = new List<string>();
            if (i.CashAmount != 0) parts.Add($"نقدي {Math.Abs(i.CashAmount):N2}");
            if (i.ServiceAmount != 0) parts.Add($"{(i.ServiceName ?? "خدمات")} {Math.Abs(i.ServiceAmount):N2}");
            if (i.CreditAmount != 0) parts.Add($"آجل {Math.Abs(i.CreditAmount):N2}");
            return string.Join("   ·   ", parts);
        }

        /// <summary>
        /// Portion of the document amount that belongs to the given method.
        /// Non-split documents: full amount if the method matches; Split: only that method's portion.
        /// </summary>
        private static decimal MethodContribution(InvoiceDisplayModel i, string method)
        {
            // Unlike PortionOf, this returns 0 when a non-split document's method differs, which
            // the per-method summary lines rely on. A split returns only the requested part.
            if (i.RawPaymentMethod == "متعدد")
                return method switch
                {
                    "نقدي" => i.CashAmount,
                    "آجل" => i.CreditAmount,
                    "خدمات" => i.ServiceAmount,
                    _ => 0,
                };
            return i.RawPaymentMethod == method ? i.TotalAmount : 0;
        }

        /// <summary>Portion brojana u servisni chip (Split se razbija na svoju servisnu stavku).</summary>
        private static decimal ServiceContribution(InvoiceDisplayModel i)
        {
            // Callers pass only service invoices, so a non-split document here is a direct service
            // payment and counts in full.
            if (i.RawPaymentMethod != "متعدد") return i.TotalAmount;
            return i.ServiceAmount;
        }

        #endregion

        #region BaseInvoicesViewModel Implementation

        /// <summary>
        /// OVERRIDE — eksportuje trenutno prikazane redove.
        /// </summary>
        protected override IList<string[]> BuildReportRows() => BuildDisplayedShareReportRows();

        /// <summary>
        /// Filtrira fakture prema trenutnim filterima.
        /// </summary>
        protected override async void FilterInvoicesAsync()
        {
            // Follows the same cancel, lock and overlay-epoch sequence as LoadInvoicesAsync, but
            // it is async void, so errors are shown here and not passed back. It always reloads
            // from the services.
            BeginLoadingOverlay();
            int epoch = LoadingEpoch;
            var token = ResetFilterCancellation();
            try { await _dbLock.WaitAsync(token); }
            catch (OperationCanceledException) { EndLoadingOverlayIfCurrent(epoch); return; }
            try
            {
                if (token.IsCancellationRequested) return;
                await FilterInvoicesInternalAsync(token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                    DialogHelper.SafeShow($"خطأ في فلترة الفواتير: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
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

        /// <summary>
        /// Interna verzija FilterInvoicesAsync — poziva se SAMO kad je caller već
        /// uzeo _dbLock. Unutra se IDE LoadInvoicesInternalAsync.
        /// </summary>
        private async Task FilterInvoicesInternalAsync(CancellationToken token = default)
        {
            // The flags are cleared as if EnsureDataLoadedAsync had run, so showing the screen
            // afterwards does not load the same data twice.
            _isDataLoaded = true;
            _isDirty = false;
            await LoadInvoicesInternalAsync(token);
        }

        /// <summary>
        /// Prikazuje detalje fakture.
        /// </summary>
        protected override void ViewInvoice(InvoiceDisplayModel? invoice)
        {
            // Shows TotalAmount, which is negative for returns, not the share shown for the
            // current filter.
            if (invoice == null) return;

            var type = invoice.OperationType == "مرتجعات" ? "مرتجعات" : "مبيعات";
            DialogHelper.ShowInfo(
                $"عرض تفاصيل فاتورة {type}\n\nرقم الفاتورة: {invoice.InvoiceNumber}\nالمبلغ: {invoice.TotalAmount:N2} د.ل",
                "تفاصيل الفاتورة");
        }

        /// <summary>
        /// Otvara print preview za selektovanu fakturu.
        /// </summary>
        protected override async void PrintInvoice(InvoiceDisplayModel? invoice)
        {
            if (invoice == null) return;
            try
            {
                // The dialog is given the current search text so it can highlight matches.
                var printDialog = new InvoicePrintPreviewDialog
                {
                    Owner = System.Windows.Application.Current.MainWindow,
                    HighlightQuery = SearchText
                };

                // The operation type decides which service loads the full document by Id. If no
                // document is found, an error message is shown and no dialog opens.
                if (invoice.OperationType == "مرتجعات")
                {
                    var ret = await _returnService.GetReturnByIdAsync(invoice.Id);
                    if (ret == null)
                    {
                        DialogHelper.SafeShow("لم يتم العثور على فاتورة المرتجع", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    printDialog.LoadReturnInvoice(ret);
                }
                else
                {
                    var sale = await _salesService.GetSaleByIdAsync(invoice.Id);
                    if (sale == null)
                    {
                        DialogHelper.SafeShow("لم يتم العثور على فاتورة البيع", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    printDialog.LoadSaleInvoice(sale);
                }

                // Modal; the async method resumes only after the dialog is closed.
                printDialog.ShowDialog();
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow($"خطأ في فتح معاينة الفاتورة: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Changes + Delete

        /// <summary>
        /// Title of the change-log view. DeleteTargetOf below turns a live row into a return or
        /// sale delete target by operation type, and gives null for deleted rows and other objects.
        /// </summary>
        protected override string ChangesLogTitle => "سجل التغييرات — مبيعات-مرتجعات";

        /// <summary>Cilj brisanja: povraćaj ili prodaja; obrisani redovi se ne brišu ponovo.</summary>
        protected override pos_app.Shared.Services.DocumentDelete.DeleteTarget? DeleteTargetOf(object? row) =>
            row is InvoiceDisplayModel m && !m.IsDeleted
                ? new pos_app.Shared.Services.DocumentDelete.DeleteTarget(
                    m.OperationType == "مرتجعات"
                        ? pos_app.Shared.Services.DocumentDelete.DeleteTargetKind.SaleReturn
                        : pos_app.Shared.Services.DocumentDelete.DeleteTargetKind.Sale, m.Id)
                : null;

        #endregion

        #region Filter state

        /// <summary>
        /// Plain copy of everything ComputeFilters reads, so the computation does not touch the
        /// view model's properties or the chip collections. Unset fields mean no filter.
        /// </summary>
        private sealed class FilterSnapshot
        {
            public List<InvoiceDisplayModel> Source = new();
            public List<InvoiceDisplayModel> Deleted = new();
            public string SearchText = string.Empty;
            public string OpFilter = "الكل";
            public string PayFilter = "الكل";
            public string SvcFilter = "الكل";
            public string[] OpValues = Array.Empty<string>();
            public string[] PayValues = Array.Empty<string>();
            public string[] SvcValues = Array.Empty<string>();
        }

        /// <summary>
        /// Results of one filter pass. The arrays run in step with Rows and Deleted, and the three
        /// dictionaries hold chip totals keyed by chip value.
        /// </summary>
        private sealed class FilterComputation
        {
            public decimal Total;
            public List<InvoiceDisplayModel> Rows = new();
            public List<InvoiceDisplayModel> Deleted = new();
            public decimal[] DeletedAmounts = Array.Empty<decimal>();
            public string[] DeletedBreakdowns = Array.Empty<string>();
            public decimal[] Amounts = Array.Empty<decimal>();
            public string[] Breakdowns = Array.Empty<string>();
            public List<SummaryItem> Summary = new();
            public Dictionary<string, decimal> OpTotals = new();
            public Dictionary<string, decimal> PayTotals = new();
            public Dictionary<string, decimal> SvcTotals = new();
        }

        #endregion

    }
}
