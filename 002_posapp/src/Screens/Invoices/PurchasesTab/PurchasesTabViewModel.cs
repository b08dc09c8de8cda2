/*
 * Lists purchase invoices and purchase returns for the chosen date range, then recomputes the
 * rows, per-option totals and footer summary in memory. A load queries both invoice kinds, deleted
 * documents and change marks in parallel under _dbLock. It stores the results in _allInvoices and
 * _allDeleted, rebuilds the payment-method and service options, then runs the filter pipeline.
 * That pipeline snapshots filter state on the UI thread, computes a FilterComputation from the
 * snapshot, and applies it back. Purchase events reload at once only while this tab is visible and
 * active; otherwise the tab is marked dirty and EnsureDataLoadedAsync reloads it later.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using pos_app.Screens.Invoices.Models;
using pos_app.Shared.Events;
using pos_app.Shared.Base;
using pos_app.Shared.Services;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Screens.Invoices.PurchasesTab
{
    // ViewModel لتاب فواتير المشتريات
    public class PurchasesTabViewModel : BaseInvoicesViewModel
    {
        protected override string ReportTitle => "تَقرير المشتريات والمرتجعات";
        protected override string PartyColumnHeader => "المورد";

        // أنواع التغييرات الخاصة بهذا التاب
        protected override IReadOnlyCollection<string> ChangeKinds { get; }
            = new[] { "Purchase", "PurchaseReturn" };

        private readonly IPurchaseService _purchaseService;
        private readonly IPurchaseReturnService _purchaseReturnService;
        /// <summary>
        /// Unfiltered rows from the last load, purchases first and then returns. Every in-memory
        /// filter pass reads this list through a snapshot, so changing a filter never queries the
        /// database.
        /// </summary>
        private List<InvoiceDisplayModel> _allInvoices = new();
        /// <summary>
        /// Deleted purchase documents from the last load, already limited to the same user as the
        /// live rows.
        /// </summary>
        private List<InvoiceDisplayModel> _allDeleted = new();
        /// <summary>
        /// Works with the base _isDirty flag to decide whether EnsureDataLoadedAsync must query. It
        /// is set before the load is awaited, so a second call made during a load does not start
        /// another one.
        /// </summary>
        private bool _isDataLoaded = false;
        /// <summary>
        /// Null means no employee is chosen. GetFilterUserId reads it only for admins; other users
        /// are always limited to their own id.
        /// </summary>
        private int? _employeeFilterId = null;

        // Constructor
        public PurchasesTabViewModel(
            IPurchaseService purchaseService,
            IPurchaseReturnService purchaseReturnService,
            IServiceManagementService serviceManagementService,
            IUserService userService) : base(serviceManagementService, userService)
        {
            _purchaseService = purchaseService;
            _purchaseReturnService = purchaseReturnService;

            // These subscriptions are never removed in this class, so the handlers keep firing
            // while the instance lives.
            SupplierEvents.PurchaseCompleted += OnPurchaseCompleted;
            SupplierEvents.PurchaseReturnCompleted += OnPurchaseReturnCompleted;
            // A deleted document reuses the purchase handler, which ignores its event arguments.
            // Any deletion therefore reloads or dirties the tab exactly as a completed purchase
            // does.
            DocumentEvents.DocumentDeleted += (s, _) => OnPurchaseCompleted(s, null!);

            // إعداد خيارات الفلترة
            SetupOperationTypeFilters("مشتريات", "مرتجع مشتريات");
        }

        // يُحمّل البيانات عند فتح التاب إن لم تُحمَّل بعد أو تغيّرت
        public async System.Threading.Tasks.Task EnsureDataLoadedAsync()
        {
            // Queries only when nothing has been loaded yet or an event marked the tab dirty while
            // it was hidden. Both flags are cleared before awaiting, so overlapping calls issue a
            // single load.
            if (!_isDataLoaded || _isDirty)
            {
                _isDataLoaded = true;
                _isDirty = false;
                await LoadInvoicesAsync();
            }
        }

        // للتنقل بين الصفحات: عرض زمني محفوظ + بيانات لم تتغيّر = لا إعادة استعلام
        public override void SuppressAutoLoad()
        {
            // Marking the tab loaded and clean turns the next EnsureDataLoadedAsync into a no-op,
            // so the rows already shown stay as they are.
            _isDataLoaded = true;
            _isDirty = false;
        }

        // يُستدعى بعد استيراد نسخة احتياطية: يجبر إعادة التحميل من قاعدة البيانات
        public void InvalidateDataCache()
        {
            // Only the loaded flag is reset, so the next EnsureDataLoadedAsync queries again. The
            // visible rows and deleted rows are emptied right away, so no stale data shows in the
            // meantime.
            _isDataLoaded = false;
            _allInvoices = new List<InvoiceDisplayModel>();
            _allDeleted = new List<InvoiceDisplayModel>();
            SetDeletedShown(System.Array.Empty<InvoiceDisplayModel>());
            Invoices = new ObservableCollection<InvoiceDisplayModel>();
        }

        // تعيين فلتر الموظف — يُعيد الفلترة فوراً
        public override void SetEmployeeFilter(int? employeeId)
        {
            // The employee id is passed into the database queries rather than applied in memory,
            // so FilterInvoicesAsync performs a full reload.
            _employeeFilterId = employeeId;
            FilterInvoicesAsync();
        }

        public override void SetEmployeeFilterSilent(int? employeeId)
        {
            // Stores the id without reloading; it takes effect on the next load or filter run.
            _employeeFilterId = employeeId;
        }

        // تحديد المستخدم الذي تُفلتر عليه الفواتير
        private int? GetFilterUserId()
        {
            // للموظفين: دائماً إرجاع UserId الخاص بهم لعزل بياناتهم
            if (App.CurrentUser != null && App.CurrentUser.Role != "Admin")
                return App.CurrentUser.Id;

            // للمدير: إرجاع الموظف المحدد في الفلتر
            return _employeeFilterId;
        }

        // معالج حدث اكتمال المشتريات — LIVE فقط أثناء ظهور صفحة الفواتير،
        // غير ذلك تعليم للتاب بأنه غير محدث ليُجدَّد عند العودة
        private async void OnPurchaseCompleted(object sender, PurchaseCompletedEventArgs e)
        {
            // When the invoices screen is hidden or another tab is active, the change is only
            // recorded through MarkDirty, and EnsureDataLoadedAsync reloads on return.
            if (!IsInvoicesScreenVisible || !IsActiveTab)
            {
                MarkDirty();
                return;
            }
            // The overlay starts before waiting on _dbLock, so progress shows even while another
            // load holds the lock. No cancellation token is passed, so this reload runs to the
            // end.
            BeginLoadingOverlay();
            await _dbLock.WaitAsync();
            try { await LoadInvoicesInternalAsync(); }
            finally { _dbLock.Release(); EndLoadingOverlayAfterRenderAsync(); }
        }

        // معالج حدث اكتمال مرتجع المشتريات
        private async void OnPurchaseReturnCompleted(object? sender, PurchaseReturnCompletedEventArgs e)
        {
            // Same visibility rule as the purchase handler: reload now if the tab is visible and
            // active, otherwise only mark the tab dirty.
            if (!IsInvoicesScreenVisible || !IsActiveTab)
            {
                MarkDirty();
                return;
            }
            BeginLoadingOverlay();
            await _dbLock.WaitAsync();
            try { await LoadInvoicesInternalAsync(); }
            finally { _dbLock.Release(); EndLoadingOverlayAfterRenderAsync(); }
        }

        // تحميل فواتير المشتريات ومرتجع المشتريات
        // Override من BaseInvoicesViewModel مع إضافة loading overlay
        public override async Task LoadInvoicesAsync()
        {
            // The overlay starts first. Its epoch is captured so the cancelled paths below can
            // hand it to EndLoadingOverlayIfCurrent.
            BeginLoadingOverlay();
            var epoch = LoadingEpoch;
            // Clearing the flag before the query means an event arriving during this load dirties
            // the tab again rather than being lost.
            _isDirty = false; // تفريغ العلامة: أي تغيير بعد هذا يعلّم التاب مجدداً
            // FilterInvoicesAsync also gets its token from ResetFilterCancellation, and every
            // wait, check and reload below honours this token.
            var token = ResetFilterCancellation();

            try
            {
                // If the token is cancelled during the wait, the lock was never taken, so this
                // path returns without releasing it.
                await _dbLock.WaitAsync(token);
            }
            catch (OperationCanceledException)
            {
                EndLoadingOverlayIfCurrent(epoch);
                return;
            }

            try
            {
                // Returning here still runs the finally block, which releases the lock acquired
                // above.
                if (token.IsCancellationRequested) return;

                await LoadInvoicesInternalAsync(token);
            }
            finally
            {
                _dbLock.Release();

                // A completed run ends the overlay after rendering; a cancelled run ends it only
                // through the epoch check.
                if (!token.IsCancellationRequested)
                    EndLoadingOverlayAfterRenderAsync();
                else
                    EndLoadingOverlayIfCurrent(epoch);
            }
        }

        // Method داخلي لتحميل الفواتير (داخل lock)
        private async Task LoadInvoicesInternalAsync(CancellationToken token = default)
        {
            try
            {
                // The user id and both dates are read once, before the parallel queries, so all
                // four queries use the same values even if the user edits them mid-load.
                var filterUserId = GetFilterUserId();
                var from = FromDate;
                var to = ToDate;

                // الاستعلامان مستقلّان — تشغيلهما بالتوازي يقلّل زمن التحميل
                var purchasesTask = OffUiAsync(_purchaseService,
                    p => p.GetPurchasesDisplayModelsAsync(from, to, filterUserId));
                var prTask = OffUiAsync(_purchaseReturnService,
                    r => r.GetPurchaseReturnsDisplayModelsAsync(from, to, filterUserId));
                // Deleted documents and change marks are fetched alongside the two invoice queries
                // rather than after them.
                var deletedTask = DocumentDeleteGateway.DeletedInRangeAsync(from, to);
                var marksTask = LoadChangeMarksAsync(from, to);
                // All four tasks finish before any state changes, so the .Result reads below never
                // block.
                await Task.WhenAll(purchasesTask, prTask, deletedTask, marksTask);

                // A cancelled run discards its results here and leaves _allInvoices and
                // _allDeleted from the previous load in place.
                if (token.IsCancellationRequested) return;

                var purchases = purchasesTask.Result;

                // تحديد نوع العملية
                foreach (var invoice in purchases)
                    invoice.OperationType = "مشتريات";

                var purchaseReturns = prTask.Result;

                // دمج الفواتير
                _allInvoices = new List<InvoiceDisplayModel>(purchases.Count + purchaseReturns.Count);
                _allInvoices.AddRange(purchases);
                _allInvoices.AddRange(purchaseReturns);

                // Deleted rows get the same user restriction as the queries.
                _allDeleted = DeletedInvoiceRows.Purchases(deletedTask.Result, filterUserId);
                // Change marks receive the set of ChangeNumber values of the live rows. The
                // employee column is shown only when filterUserId is null, which GetFilterUserId
                // returns only for an admin with no employee chosen.
                Changes.SetSources(marksTask.Result, deletedTask.Result,
                    _allInvoices.Select(i => i.ChangeNumber).ToHashSet(),
                    filterUserId == null);

                if (token.IsCancellationRequested) return;

                // فلاتر طرق الدفع (تشمل طرق «متعدد») — تُبنى مرة واحدة بدل فحص
                // RawPaymentMethod بشكل متكرر
                await UpdatePaymentMethodFiltersAsync(GetAvailablePaymentMethods());

                if (token.IsCancellationRequested) return;

                // فلاتر الخدمات — تُبنى في الذاكرة، وما يُختار يُصفّى في الذاكرة
                UpdateServiceTypeFilters();

                // تطبيق الفلترة في الذاكرة
                await ApplyFiltersWithinLoadAsync();
            }
            catch (OperationCanceledException)
            {
                // تم إلغاء التحميل
            }
            catch (Exception ex)
            {
                // Errors are shown only for runs that were not cancelled, so a superseded load
                // fails silently.
                if (!token.IsCancellationRequested)
                    DialogHelper.SafeShow($"خطأ في تحميل فواتير المشتريات ومرتجع المشتريات: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // بناء فلاتر طرق الدفع من الفواتير المحمّلة — «متعدد» يُضيف
        // أجزاءه (نقدي / آجل / خدمات) كلٌّ على حدة
        private HashSet<string> GetAvailablePaymentMethods()
        {
            // A set, so each method is listed once no matter how many invoices use it.
            var methods = new HashSet<string>();

            foreach (var invoice in _allInvoices)
            {
                // A pure service invoice adds the generic services option and its own service
                // name. If ServiceName is null, it falls through to the else branch and adds its
                // raw method.
                if (invoice.RawPaymentMethod == "خدمات" && invoice.ServiceName != null)
                {
                    methods.Add("خدمات");
                    methods.Add(invoice.ServiceName);
                }
                else if (invoice.RawPaymentMethod == "متعدد")
                {
                    // A multi invoice adds the multi option plus each part it actually uses. For
                    // example, cash 50, credit 0 and service 30 from a named service adds multi,
                    // cash, services and that name, but not credit.
                    methods.Add("متعدد");
                    if (invoice.CashAmount != 0) methods.Add("نقدي");
                    if (invoice.CreditAmount != 0) methods.Add("آجل");
                    if (invoice.ServiceAmount != 0)
                    {
                        methods.Add("خدمات");
                        if (invoice.ServiceName != null) methods.Add(invoice.ServiceName);
                    }
                }
                else
                {
                    // Every other invoice adds its raw method as it stands.
                    methods.Add(invoice.RawPaymentMethod);
                }
            }

            return methods;
        }

        // فلتر الخدمات: يظهر عند وجود خدمات في الفواتير المحمّلة
        private void UpdateServiceTypeFilters()
        {
            // Qualifying rows are named pure service invoices and named multi invoices with a
            // non-zero service part. ComputeFilters uses the same rule for its service totals.
            var serviceInvoices = _allInvoices
                .Where(i => i.ServiceName != null &&
                            (i.RawPaymentMethod == "خدمات" ||
                             (i.RawPaymentMethod == "متعدد" && i.ServiceAmount != 0)))
                .ToList();

            var names = serviceInvoices.Select(i => i.ServiceName!).Distinct().OrderBy(n => n).ToList();
            // With no services, the option list empties and the selection returns to all, so
            // ComputeFilters applies no service filter.
            if (names.Count == 0)
            {
                ServiceTypeFilters = new ObservableCollection<PaymentMethodFilter>();
                _selectedServiceTypeFilter = "الكل";
                OnPropertyChanged(nameof(ShowServiceTypeFilter));
                return;
            }

            // The earlier selection is kept when its name still exists in the rebuilt list.
            var previous = _selectedServiceTypeFilter;
            var filters = new ObservableCollection<PaymentMethodFilter>();
            // An all option is added only when there are two or more services; with a single
            // service the list holds just that name.
            if (names.Count > 1)
                filters.Add(new PaymentMethodFilter
                {
                    Name = "الكل",
                    Value = "الكل",
                    IsSelected = previous == "الكل",
                    Total = serviceInvoices.Sum(i => ServiceContribution(i))
                });
            foreach (var name in names)
                filters.Add(new PaymentMethodFilter
                {
                    Name = name,
                    Value = name,
                    IsSelected = previous == name,
                    Total = serviceInvoices.Where(i => i.ServiceName == name).Sum(i => ServiceContribution(i))
                });

            // If the earlier selection is missing from the new list, the first option becomes
            // selected: all when it exists, otherwise the only service.
            if (!filters.Select(f => f.Value).ToHashSet().Contains(previous))
            {
                _selectedServiceTypeFilter = filters.First().Value;
                filters.First().IsSelected = true;
            }
            ServiceTypeFilters = filters;
            OnPropertyChanged(nameof(ShowServiceTypeFilter));
        }

        // Method داخلي لتطبيق الفلاتر في الذاكرة
        protected override void ApplyInMemoryFilters()
        {
            // The snapshot is taken here on the UI thread. RunMemFilterWithOverlay receives the
            // computation and ApplyComputed to apply its result.
            var snap = SnapshotFilterState();
            RunMemFilterWithOverlay(() => ComputeFilters(snap), ApplyComputed);
        }

        // تشغيل الفلترة داخل التحميل
        private Task ApplyFiltersWithinLoadAsync()
        {
            // Called from inside a load, which already holds _dbLock and shows the overlay, so
            // this uses RunMemFilterAsync and returns its task for the load to await.
            var snap = SnapshotFilterState();
            return RunMemFilterAsync(() => ComputeFilters(snap), ApplyComputed);
        }

        // التقاط كل الحالة الممكن أن تقرأها الفلترة (UI thread)
        private FilterSnapshot SnapshotFilterState()
        {
            // Source and Deleted refer to the current list objects, while the option values of
            // each filter list are copied into arrays, so the computation never enumerates the
            // bound collections.
            return new FilterSnapshot
            {
                Source = _allInvoices,
                Deleted = _allDeleted,
                SearchText = SearchText ?? string.Empty,
                OpFilter = _selectedOperationTypeFilter,
                PayFilter = _selectedPaymentMethodFilter,
                SvcFilter = _selectedServiceTypeFilter,
                OpValues = OperationTypeFilters.Select(f => f.Value).ToArray(),
                PayValues = PaymentMethodFilters.Select(f => f.Value).ToArray(),
                SvcValues = ServiceTypeFilters.Select(f => f.Value).ToArray()
            };
        }

        // الحساب نفسه — خالص (الصفوف + المحذوفات + إجماليات الفلاتر + الملخص)
        private FilterComputation ComputeFilters(FilterSnapshot s)
        {
            // Filter state is read only from the snapshot s, and every output goes into c; no
            // view-model property is written here.
            var c = new FilterComputation();

            // البحث الذكي CONTAINS على الرقم والهاتف والأصناف والاسم
            IEnumerable<InvoiceDisplayModel> Search(IEnumerable<InvoiceDisplayModel> src)
            {
                // A blank or whitespace search returns the input unchanged. Otherwise the parsed
                // query is matched against two field groups: number, phone and item text, then
                // customer name and item text.
                if (string.IsNullOrWhiteSpace(s.SearchText)) return src;
                var q = SmartSearch.Parse(s.SearchText);
                return src.Where(i => SmartSearch.Matches(q,
                    new[] { i.InvoiceNumber, i.CustomerPhone, i.ProductSearchText },
                    new[] { i.CustomerName, i.ProductSearchText }));
            }

            // البحث + العملية + الطريقة (« متعدد » + الخدمة)
            var query = Search(s.Source);

            // The operation filter compares the OperationType label exactly.
            if (s.OpFilter != "الكل")
                query = query.Where(i => i.OperationType == s.OpFilter);

            if (s.PayFilter != "الكل")
                query = query.Where(i => MatchesPaymentMethodWithMulti(i, s.PayFilter));

            // The service filter applies only while the payment filter is services; a leftover
            // service selection under another method is ignored.
            if (s.SvcFilter != "الكل" && s.PayFilter == "خدمات")
                query = query.Where(i => i.ServiceName == s.SvcFilter);

            // ترتيب تنازلي حسب التاريخ
            c.Rows = query.OrderByDescending(i => i.DateTime).ToList();

            // السجلات المحذوفة تمر بنفس الفلترة
            var deleted = Search(s.Deleted);
            // Deleted rows pass through the same search and the same three filters, so both lists
            // follow identical criteria.
            if (s.OpFilter != "الكل")
                deleted = deleted.Where(i => i.OperationType == s.OpFilter);
            if (s.PayFilter != "الكل")
                deleted = deleted.Where(i => MatchesPaymentMethodWithMulti(i, s.PayFilter));
            if (s.SvcFilter != "الكل" && s.PayFilter == "خدمات")
                deleted = deleted.Where(i => i.ServiceName == s.SvcFilter);
            c.Deleted = deleted.ToList();
            // Amounts and breakdown texts go into arrays parallel to c.Deleted and are written
            // onto the rows only in ApplyComputed.
            c.DeletedAmounts = c.Deleted.Select(i => PortionOf(i, s.PayFilter)).ToArray();
            c.DeletedBreakdowns = c.Deleted.Select(i =>
                i.RawPaymentMethod == "متعدد"
                    ? s.PayFilter == "الكل" ? BuildMultiBreakdown(i) : $"حصة {s.PayFilter}"
                    : null).ToArray();

            // قيمة العمود المالي و« الطريقة » تلاحق طريقة الدفع المختارة
            c.Amounts = new decimal[c.Rows.Count];
            c.Breakdowns = new string[c.Rows.Count];
            // Each row shows the chosen method's share. A multi invoice with cash 60 and credit 40
            // shows 60 under cash and 100 under all, while a non-multi row always shows
            // TotalAmount. Breakdown text lists every part under all, names the share under a
            // specific method, and is null for non-multi rows.
            for (int i = 0; i < c.Rows.Count; i++)
            {
                var inv = c.Rows[i];
                c.Amounts[i] = PortionOf(inv, s.PayFilter);
                c.Breakdowns[i] = inv.RawPaymentMethod == "متعدد"
                    ? s.PayFilter == "الكل" ? BuildMultiBreakdown(inv) : $"حصة {s.PayFilter}"
                    : null;
            }

            // الإجماليات — قاعدة واحدة وداخلة في الذاكرة
            var searched = Search(s.Source).ToList();
            var all = searched.AsEnumerable();
            if (s.PayFilter != "الكل")
                all = all.Where(i => MatchesPaymentMethodWithMulti(i, s.PayFilter));
            if (s.SvcFilter != "الكل" && s.PayFilter == "خدمات")
                all = all.Where(i => i.ServiceName == s.SvcFilter);
            var grandRows = all.ToList();

            foreach (var value in s.OpValues)
            {
                // The all option sums every row that passes those filters; every other option sums
                // only rows with its operation label.
                var src = value == "الكل" ? grandRows : grandRows.Where(i => i.OperationType == value);
                c.OpTotals[value] = src.Sum(i => PortionOf(i, s.PayFilter));
            }

            // Payment-option totals keep the search and operation filters but drop the payment and
            // service filters.
            var opRows = s.OpFilter == "الكل"
                ? searched
                : searched.Where(i => i.OperationType == s.OpFilter).ToList();
            foreach (var value in s.PayValues)
            {
                // The all option sums the full TotalAmount, while each method sums only the shares
                // of matching rows. One multi invoice with cash 60 and credit 40 adds 60 to cash,
                // 40 to credit, 100 to multi and 100 to all.
                c.PayTotals[value] = value == "الكل"
                    ? opRows.Sum(i => i.TotalAmount)
                    : opRows.Where(i => MatchesPaymentMethodWithMulti(i, value))
                            .Sum(i => PortionOf(i, value));
            }

            // Service totals are computed only when service options exist. They cover the
            // operation-filtered rows that carry a service, counting each row by its
            // ServiceContribution.
            if (s.SvcValues.Length > 0)
            {
                var svcRows = opRows
                    .Where(i => i.ServiceName != null
                             && (i.RawPaymentMethod == "خدمات"
                                 || (i.RawPaymentMethod == "متعدد" && i.ServiceAmount != 0)))
                    .ToList();
                foreach (var value in s.SvcValues)
                {
                    c.SvcTotals[value] = value == "الكل"
                        ? svcRows.Sum(i => ServiceContribution(i))
                        : svcRows.Where(i => i.ServiceName == value)
                                 .Sum(i => ServiceContribution(i));
                }
            }

            // الإجمالي حسب طريقة الدفع المختارة
            c.Total = c.Rows.Sum(i => PortionOf(i, s.PayFilter));

            // ملخص التذييل:
            //  - بلا فلاتر: مشتريات + مرتجع مشتريات + الصافي
            //  - عملية محدّدة بلا طريقة دفع: المبالغ حسب طريقة الدفع ثم الإجمالي
            //  - طريقة دفع محدّدة: الإجمالي فقط
            if (s.OpFilter == "الكل" && s.PayFilter == "الكل")
            {
                // With no filters, every row counts at full TotalAmount. The purchase and return
                // lines sum by label, and the closing net line is c.Total over the same rows.
                var salesSum = c.Rows.Where(i => i.OperationType == "مشتريات").Sum(i => i.TotalAmount);
                var returnsSum = c.Rows.Where(i => i.OperationType == "مرتجع مشتريات").Sum(i => i.TotalAmount);

                c.Summary.Add(new SummaryItem { Label = "مشتريات", Amount = salesSum });
                c.Summary.Add(new SummaryItem { Label = "مرتجع مشتريات", Amount = returnsSum });
                c.Summary.Add(new SummaryItem { Label = "الصافي", Amount = c.Total, IsTotal = true });
            }
            else if (s.PayFilter == "الكل")
            {
                // نقدي / آجل / خدمات بالتجميع المتعدد، ثم الإجمالي.
                var byMethod = new List<(string Method, decimal Amount)>
                {
                    ("نقدي",  c.Rows.Sum(i => MethodContribution(i, "نقدي"))),
                    ("آجل",   c.Rows.Sum(i => MethodContribution(i, "آجل"))),
                    ("خدمات", c.Rows.Sum(i => MethodContribution(i, "خدمات"))),
                }.Where(x => x.Amount != 0);
                // MethodContribution splits a multi invoice into its parts, so cash 60 and credit
                // 40 add 60 to cash and 40 to credit. Methods that total zero are dropped, and the
                // rest are ordered by GetPaymentMethodOrder.
                foreach (var g in byMethod.OrderBy(x => GetPaymentMethodOrder(x.Method)))
                    c.Summary.Add(new SummaryItem { Label = g.Method, Amount = g.Amount });
                c.Summary.Add(new SummaryItem { Label = "الإجمالي", Amount = c.Total, IsTotal = true });
            }
            else
            {
                // طريقة دفع محدّدة: الإجمالي فقط.
                c.Summary.Add(new SummaryItem { Label = "الإجمالي", Amount = c.Total, IsTotal = true });
            }

            // The final summary line is flagged with IsLast.
            if (c.Summary.Count > 0)
                c.Summary[^1].IsLast = true;

            return c;
        }

        // تطبيق النتيجة المحسوبة على الواجهة (UI thread)
        private void ApplyComputed(FilterComputation c)
        {
            // Runs on the UI thread. Display values are written onto the row objects before
            // Invoices is replaced with the new collection.
            for (int i = 0; i < c.Rows.Count; i++)
            {
                c.Rows[i].DisplayAmount = c.Amounts[i];
                c.Rows[i].BreakdownText = c.Breakdowns[i];
            }
            for (int d = 0; d < c.Deleted.Count; d++)
            {
                c.Deleted[d].DisplayAmount = c.DeletedAmounts[d];
                c.Deleted[d].BreakdownText = c.DeletedBreakdowns[d];
            }
            SetDeletedShown(c.Deleted);

            Invoices = new ObservableCollection<InvoiceDisplayModel>(c.Rows);

            // Totals are matched by option value; an option missing from its dictionary keeps its
            // previous total.
            foreach (var f in OperationTypeFilters)
                if (c.OpTotals.TryGetValue(f.Value, out var op)) f.Total = op;
            foreach (var f in PaymentMethodFilters)
                if (c.PayTotals.TryGetValue(f.Value, out var pay)) f.Total = pay;
            foreach (var f in ServiceTypeFilters)
                if (c.SvcTotals.TryGetValue(f.Value, out var svc)) f.Total = svc;

            // TotalAmount is the chosen method's share over the visible rows, not the sum of full
            // invoice amounts.
            TotalAmount = c.Total;
            SummaryItems = new ObservableCollection<SummaryItem>(c.Summary);
            OnPropertyChanged(nameof(ShowTotalInSummary));
        }

        // حصة المبلغ حسب طريقة الدفع المختارة
        private static decimal PortionOf(InvoiceDisplayModel i, string method) => i.RawPaymentMethod == "متعدد"
            ? method switch
            {
                "نقدي" => i.CashAmount,
                "آجل" => i.CreditAmount,
                "خدمات" => i.ServiceAmount,
                _ => i.TotalAmount
            }
            : i.TotalAmount;

        // إسهام الصف في طريقة وحيدة (للتلخيص في الذاكرة)
        private static decimal MethodContribution(InvoiceDisplayModel i, string method) =>
            i.RawPaymentMethod == "متعدد"
                ? method switch
                {
                    "نقدي" => i.CashAmount,
                    "آجل" => i.CreditAmount,
                    "خدمات" => i.ServiceAmount,
                    _ => 0m
                }
                : (i.RawPaymentMethod == method ? i.TotalAmount : 0m);

        // إسهام الصف داخل فلتر الخدمات (حصته لو كان مختلطاً بطريقة أخرى)
        private static decimal ServiceContribution(InvoiceDisplayModel i) =>
            i.RawPaymentMethod == "متعدد" ? i.ServiceAmount : i.TotalAmount;

        // صفوف التقرير من الجدول المرئي (مع حصة الطريقة المفلترة)
        protected override IList<string[]> BuildReportRows()
            => BuildDisplayedShareReportRows();

        // هل الفاتورة تطابق طريقة الدفع محاسبياً؟
        //   - «نقدي»: فاتورة نقدي خالصة، أو «متعدد» بها جزء نقدي (CashAmount)
        //   - «آجل»: فاتورة آجل خالصة، أو «متعدد» بها جزء آجل (CreditAmount)
        //   - «خدمات»: فاتورة بطريقة خدمة خالصة، أو «متعدد» بها جزء خدمة (ServiceAmount)
        //   - «متعدد»: فواتير الدفع المختلط (للعرض والفلترة المباشرة)
        //   - غير ذلك: مطابقة الاسم الخام
        private static bool MatchesPaymentMethodWithMulti(InvoiceDisplayModel i, string method)
        {
            // Cash, credit and services accept a pure invoice of that method, or a multi invoice
            // with a non-zero part in it. A zero part does not match, so a multi invoice paid only
            // in cash is not listed under credit.
            var raw = i.RawPaymentMethod;
            if (method == "نقدي")
                return raw == "نقدي" || (raw == "متعدد" && i.CashAmount != 0m);
            if (method == "آجل")
                return raw == "آجل" || (raw == "متعدد" && i.CreditAmount != 0m);
            if (method == "خدمات")
                return raw == "خدمات" || (raw == "متعدد" && i.ServiceAmount != 0m);
            // The multi option matches mixed-payment invoices only, whatever their parts.
            if (method == "متعدد")
                return raw == "متعدد";
            // Any other value must equal RawPaymentMethod exactly.
            return raw == method;
        }

        // نص تفصيل تقسيم فاتورة الدفع المختلط
        private static string BuildMultiBreakdown(InvoiceDisplayModel i)
        {
            // Parts are listed in the order cash, service, credit. Zero parts are skipped, and
            // absolute values are shown with two decimals, so cash -60 appears as 60.00. A null
            // service name falls back to the generic services label.
            var parts = new List<string>();
            if (i.CashAmount != 0m) parts.Add($"نقدي {Math.Abs(i.CashAmount):N2}");
            if (i.ServiceAmount != 0m) parts.Add($"{i.ServiceName ?? "خدمات"} {Math.Abs(i.ServiceAmount):N2}");
            if (i.CreditAmount != 0m) parts.Add($"آجل {Math.Abs(i.CreditAmount):N2}");
            return string.Join("   ·   ", parts);
        }

        // Override لفلترة فواتير المشتريات
        protected override async void FilterInvoicesAsync()
        {
            // إظهار مؤشر التحميل فور الضغط
            BeginLoadingOverlay();
            // Same overlay, epoch and token pattern as LoadInvoicesAsync, so a newer filter or
            // load supersedes this run.
            var epoch = LoadingEpoch;
            var token = ResetFilterCancellation();

            try
            {
                // A cancelled wait never took the lock, so this path returns before the try block
                // whose finally releases it.
                await _dbLock.WaitAsync(token);
            }
            catch (OperationCanceledException)
            {
                EndLoadingOverlayIfCurrent(epoch);
                return;
            }

            try
            {
                // Returning here still reaches the finally block, which releases the lock.
                if (token.IsCancellationRequested) return;

                await FilterInvoicesInternalAsync(token);
            }
            catch (OperationCanceledException)
            {
                // تم إلغاء الفلتر
            }
            catch (Exception ex)
            {
                // Only a run that was not cancelled reports an error.
                if (!token.IsCancellationRequested)
                    DialogHelper.SafeShow($"خطأ في فلترة فواتير المشتريات: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Reached only after a successful wait, so each release matches exactly one
                // acquisition.
                _dbLock.Release();

                // A completed run ends the overlay after rendering; a cancelled run goes through
                // the epoch check.
                if (!token.IsCancellationRequested)
                    EndLoadingOverlayAfterRenderAsync();
                else
                    EndLoadingOverlayIfCurrent(epoch);
            }
        }

        // Method داخلي للفلترة (داخل lock)
        private async Task FilterInvoicesInternalAsync(CancellationToken token = default)
        {
            // Filtering reloads from the database, so it counts as a fresh load and clears the
            // dirty flag too.
            _isDataLoaded = true;
            _isDirty = false; // الفلترة تجدّد العرض من قاعدة البيانات

            // الفلترة الحديثة تستعلم من قاعدة البيانات مرة أخرى
            // هذا يضمن أننا نعرض أحدث البيانات
            await LoadInvoicesInternalAsync(token);
        }

        // Override لعرض تفاصيل الفاتورة
        protected override void ViewInvoice(InvoiceDisplayModel invoice)
        {
            // A null row does nothing; otherwise a message shows the operation, the number and
            // TotalAmount with three decimals.
            if (invoice == null) return;

            // عرض تفاصيل الفاتورة
            DialogHelper.ShowInfo($"عرض تفاصيل فاتورة {invoice.OperationType}\n\nرقم الفاتورة: {invoice.InvoiceNumber}\nالمبلغ: {invoice.TotalAmount:N3} د.ل", "تفاصيل الفاتورة");
        }

        // Override لطباعة الفاتورة
        protected override async void PrintInvoice(InvoiceDisplayModel invoice)
        {
            if (invoice == null) return;

            try
            {
                // The operation label decides which service loads the full document; rows with any
                // other label open nothing.
                if (invoice.OperationType == "مشتريات")
                {
                    // جلب تفاصيل فاتورة الشراء
                    var purchase = await _purchaseService.GetPurchaseByIdAsync(invoice.Id);
                    // The row can outlive its document, so a missing purchase is reported instead
                    // of opening an empty preview.
                    if (purchase == null)
                    {
                        DialogHelper.SafeShow("لم يتم العثور على فاتورة الشراء", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    
                    // فتح نافذة معاينة الفاتورة
                    var previewDialog = new pos_app.Screens.Invoices.Dialogs.InvoicePrintPreviewDialog { Owner = System.Windows.Application.Current.MainWindow, HighlightQuery = SearchText };
                    previewDialog.LoadPurchaseInvoice(purchase);
                    previewDialog.ShowDialog();
                }
                else if (invoice.OperationType == "مرتجع مشتريات")
                {
                    // جلب تفاصيل فاتورة مرتجع الشراء
                    var purchaseReturn = await _purchaseReturnService.GetPurchaseReturnByIdAsync(invoice.Id);
                    // A missing return is reported the same way as a missing purchase.
                    if (purchaseReturn == null)
                    {
                        DialogHelper.SafeShow("لم يتم العثور على فاتورة مرتجع الشراء", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    
                    // فتح نافذة معاينة الفاتورة
                    var previewDialog = new pos_app.Screens.Invoices.Dialogs.InvoicePrintPreviewDialog { Owner = System.Windows.Application.Current.MainWindow, HighlightQuery = SearchText };
                    previewDialog.LoadPurchaseReturnInvoice(purchaseReturn);
                    previewDialog.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                // Any failure while fetching or showing is reported in a dialog instead of
                // escaping the async void method.
                DialogHelper.SafeShow($"خطأ في فتح معاينة الفاتورة: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override string ChangesLogTitle => "سجل التغييرات — مشتريات-مرتجعات";
        protected override DeleteTarget? DeleteTargetOf(object row)
        {
            // Rows that are not invoice rows or are already deleted return null, so they offer no
            // delete target.
            if (row is not InvoiceDisplayModel inv || inv.IsDeleted) return null;
            // Any operation other than purchase return maps to a purchase deletion.
            return new DeleteTarget(inv.OperationType == "مرتجع مشتريات"
                    ? DeleteTargetKind.PurchaseReturn
                    : DeleteTargetKind.Purchase,
                inv.Id);
        }

        // لقطة خالصة لحالة الفلاتر — UI-thread
        private sealed class FilterSnapshot
        {
            /// <summary>
            /// The defaults match the all option with empty value lists, so a default snapshot
            /// filters nothing.
            /// </summary>
            public List<InvoiceDisplayModel> Source = new();
            public List<InvoiceDisplayModel> Deleted = new();
            public string SearchText = string.Empty;
            public string OpFilter = "الكل";
            public string PayFilter = "الكل";
            public string SvcFilter = "الكل";
            public string[] OpValues = System.Array.Empty<string>();
            public string[] PayValues = System.Array.Empty<string>();
            public string[] SvcValues = System.Array.Empty<string>();
        }

        // نتيجة حساب الفلتر — تُستهلك على UI thread
        private sealed class FilterComputation
        {
            /// <summary>
            /// Amounts and Breakdowns line up index by index with Rows, and DeletedAmounts and
            /// DeletedBreakdowns with Deleted; ApplyComputed depends on this alignment.
            /// </summary>
            public List<InvoiceDisplayModel> Rows = new();
            public List<InvoiceDisplayModel> Deleted = new();
            public decimal[] DeletedAmounts = System.Array.Empty<decimal>();
            public string[] DeletedBreakdowns = System.Array.Empty<string>();
            public decimal[] Amounts = System.Array.Empty<decimal>();
            public string[] Breakdowns = System.Array.Empty<string>();
            /// <summary>
            /// The chosen payment method's share summed over Rows; the summary's closing line
            /// repeats it.
            /// </summary>
            public decimal Total;
            public List<SummaryItem> Summary = new();
            /// <summary>
            /// These three maps are keyed by option value and read by ApplyComputed to set each
            /// filter option's Total.
            /// </summary>
            public Dictionary<string, decimal> OpTotals = new();
            public Dictionary<string, decimal> PayTotals = new();
            public Dictionary<string, decimal> SvcTotals = new();
        }
    }
}
