/*
 * Runs a stocktake screen. It shows a list of audits; for the selected audit it shows a table of
 * counted products, totals, progress and a product search that opens a count card, plus actions to
 * apply, delete, zero, close and print. Selecting an audit starts a full load through
 * LoadAuditProductsAsync. Two dispatcher timers and phone events call the same load in silent
 * mode, which compares a signature and hashes to skip unchanged data and updates existing rows in
 * place. Calls to the shared audit service go through GatedAsync so only one runs at a time.
 * Results that arrive after the selection changed are dropped by comparing audit ids.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Screens.Inventory.Dialogs.ViewModels;
using pos_app.Screens.Inventory.ViewModels;
using pos_app.Shared.Base;
using pos_app.Shared.Behaviors;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Helpers.Printing;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs
{
    /// <summary>
    /// Holds all screen state for one stocktake session. The constructor subscribes to audit,
    /// phone, merge and product events and starts the 10-second timer, so an instance keeps
    /// reacting for as long as those subscriptions live.
    /// </summary>
    public class InventoryAuditDialogViewModel : BaseViewModel
    {
        private string _auditName = string.Empty;
        private DateTime _auditDate = DateTime.Today;
        private ICommand? _openRemainingCommand;
        private bool _isBusy;
        private ColumnFiltersViewModel? _columnFilters;
        private StocktakeCountCardViewModel? _countCard;
        private IServiceScope? _writeScope;
        private bool _hasSearchResults;
        private CountSearchItem? _selectedSearchResult;
        public const string SearchFooterText =
            "زرّ الإدخال يفتح بطاقة العدّ للمختار · الأسهم تنقل · ومسح الباركود بالقارئ يفتحها فوراً";
        private CancellationTokenSource? _catalogTypingCts;
        /// <summary>
        /// Incremented by every catalog search and every close. A search publishes results only if
        /// the counter still equals the value it took at its start, so late answers from older
        /// queries are discarded.
        /// </summary>
        private int _catalogGeneration;
        private DispatcherTimer? _highlightTimer;
        private AuditProductRow? _highlighted;
        private readonly Action _closeAction;
        private readonly IInventoryAuditService _auditService;
        private readonly IProductCacheService _productCacheService;
        private InventoryAudit? _selectedAudit;
        internal const string NoAuditSelectedMessage =
            "اختر جرداً من القائمة أو أضف جرداً جديداً";
        internal const string EmptyAuditMessage =
            "لا منتجات في هذا الجرد بعد — امسح باركوداً أو اكتب اسم منتجٍ في الحقل أعلاه، أو افتح «المنتجات الباقية»";
        private bool _isAuditEmpty;
        private string? _loadedItemsSignature;
        private int? _loadedPricesHash;
        private int? _loadedMergeHash;
        private int? _loadedAuditId;
        private int _lastAuditedCount;
        private int _emptyStreak;
        private bool _isRefreshing;
        private int _phonesCount;
        private bool _isEditMode;
        private InventoryAudit? _editingAudit;
        private bool _hasCategories;
        private bool _showCategoriesButton;
        private bool _showCounterFilter;
        private int _totalAuditedProducts;
        private int _totalRemainingProducts;
        private double _totalAuditedQuantity;
        private double _totalQuantityDifference;
        private decimal _totalPurchasePrice = 0.00m;
        private decimal _totalPurchasePriceDifference = 0.00m;
        private decimal _totalSalePriceDifference = 0.00m;
        private int _pendingCount;
        private volatile bool _catalogDirty;
        private AuditListRow? _selectedAuditRow;
        private bool _isAuditFormVisible;
        public const string NoAuditsHint = "لا جرودات بعد — ابدأ بـ«جرد جديد»";
        public const string ListHint = "اختر جرداً لتفتحه في شاشته الخاصّة، أو ابدأ جرداً جديداً";
        private ICommand? _newAuditCommand;
        private ICommand? _openAuditCommand;
        private ICommand? _backToListCommand;
        private ICommand? _renameAuditCommand;
        private int _countedCount;
        private int _remainingCount;
        private ICommand? _editProductDataCommand;
        private ICommand? _editBarcodesCommand;
        private bool _editingFromHere;
        /// <summary>
        /// Both settings objects are read once when the view model is built, so the Show...
        /// properties keep these values for the lifetime of the instance.
        /// </summary>
        private readonly InventorySettings _inventorySettings =
            Shared.Services.SettingsService.Load().Inventory;
        /// <summary>
        /// Merges raised while an editor opened from this screen was showing: the host product id,
        /// the absorbed product's name and the quantity moved into the host.
        /// </summary>
        private readonly List<(int HostId, string AbsorbedName, double Moved)> _pendingMerges = new();

        public InventoryAuditDialogViewModel(
            Action closeAction,
            IInventoryAuditService auditService,
            IProductCacheService productCacheService)
        {
            _closeAction = closeAction;
            _auditService = auditService;
            _productCacheService = productCacheService;
            // Commands that take a row receive it through an as-cast, so a parameter of another
            // type arrives as null and the handler returns early.
            AddAuditCommand = new RelayCommand(async _ => await AddAuditAsync());
            ClearFormCommand = new RelayCommand(_ => ClearForm());
            CloseCommand = new RelayCommand(_ => Close());
            EditAuditItemCommand = new RelayCommand(async param => await EditAuditItemAsync(param as AuditProductRow));
            ApplyQuantityCommand = new RelayCommand(async param => await ApplyQuantityAsync(param as AuditProductRow));
            DeleteAuditItemCommand = new RelayCommand(async param => await DeleteAuditItemAsync(param as AuditProductRow));
            EditAuditCommand = new RelayCommand(param => EditAudit(param as InventoryAudit));
            ClearSearchCommand = new RelayCommand(_ => ClearSearch());
            // The status, phones and print commands share the predicate IsAuditSelected, so none
            // of them can execute while the list view is shown.
            ToggleAuditStatusCommand = new RelayCommand(
                async _ => await ToggleAuditStatusAsync(),
                _ => IsAuditSelected);
            OpenPhonesCommand = new RelayCommand(
                _ => OpenPhones(),
                _ => IsAuditSelected);
            PrintResultCommand = new RelayCommand(
                async _ => await PrintResultAsync(),
                _ => IsAuditSelected);
            // Phone counts on the shown audit start the one-second timer rather than loading at
            // once, so a burst of phone events within that second ends in a single reload.
            InventoryAuditEvents.ItemsChanged += OnPhoneItemsChanged;
            InventoryAuditEvents.PhonesChanged += OnPhonesChanged;

            // One-shot handler: it stops its own timer first, so the next phone event has to start
            // it again.
            _phoneRefreshTimer.Tick += async (_, _) =>
            {
                _phoneRefreshTimer.Stop();
                var audit = SelectedAudit;
                // Skipped when no audit is selected, when another silent load is running (flag
                // shared with the 10-second timer) or when the audit overlay is not on screen.
                if (audit == null || _isRefreshing || !InventoryScreen.IsAuditOverlayShowing)
                    return;
                try
                {
                    _isRefreshing = true;
                    // Silent load, so column filters stay and unchanged data returns early;
                    // exceptions are swallowed because this runs inside a timer callback.
                    await LoadAuditProductsAsync(audit.Id, silent: true);
                }
                catch { }
                finally
                {
                    _isRefreshing = false;
                }
            };

            // Audit list changes reload the list, merges go through OnProductMerged, and local
            // catalog edits invalidate the product cache.
            InventoryAuditEvents.AuditsChanged += OnAuditsChanged;
            InventoryAuditEvents.ProductMerged += OnProductMerged;
            InventoryEvents.ProductsChanged += OnLocalProductsChanged;
            // The 10-second timer starts immediately and is never stopped here; each tick checks
            // the overlay and the selection itself.
            _refreshTimer.Tick += OnRefreshTick;
            _refreshTimer.Start();
            LoadCategoryVisibilitySetting();
            // Fire-and-forget: the list fills once LoadAuditsAsync completes on the dispatcher.
            LoadAudits();
        }

        public string AuditName
        {
            get => _auditName;
            set => SetProperty(ref _auditName, value);
        }

        public DateTime AuditDate
        {
            get => _auditDate;
            set => SetProperty(ref _auditDate, value);
        }

        public ObservableCollection<InventoryAudit> Audits { get; } = new();

        /// <summary>
        /// Created on first access and cached in the backing field; the button stays visible but
        /// cannot run until an audit is selected.
        /// </summary>
        public ICommand OpenRemainingCommand =>
            _openRemainingCommand ??= new RelayCommand(
                async _ => await OpenRemainingAsync(),
                // الزر يبقى ظاهراً لكنه لا يفتح بلا جرد
                _ => IsAuditSelected);

        /// <summary>مؤشّر شغل لا يمنع شيئاً.</summary>
        public bool IsBusy
        {
            get => _isBusy;
            private set => SetProperty(ref _isBusy, value);
        }

        private string _busyText = string.Empty;

        public string BusyText
        {
            get => _busyText;
            private set => SetProperty(ref _busyText, value);
        }

        private async Task OpenRemainingAsync()
        {
            var audit = SelectedAudit;
            if (audit == null) return;
            try
            {
                // The dialog gets a service from a fresh scope, which is disposed as soon as the
                // modal dialog closes.
                using (var scope = App.ServiceProvider.CreateScope())
                {
                    var service = scope.ServiceProvider.GetRequiredService<IInventoryAuditService>();
                    var dialog = new RemainingProductsDialog(
                        audit.Id,
                        audit.AuditName,
                        service,
                        ShowPurchaseValueColumn,
                        ShowZeroQuantitiesButton)
                    { Owner = System.Windows.Application.Current.MainWindow };
                    dialog.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("تعذّر فتح نافذة المنتجات الباقية: " + ex.Message, "خطأ");
            }

            // Runs even when the dialog failed to open. Clearing the signature makes the following
            // silent load rebuild the rows so counts made in the dialog appear; then progress
            // refreshes and focus returns to the search box.
            _loadedItemsSignature = null;
            await LoadAuditProductsAsync(audit.Id, silent: true);
            await RefreshProgressAsync(audit.Id);
            RequestFocusSearchBox?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Setting read once at construction; it is also forwarded to the remaining-products
        /// dialog.
        /// </summary>
        public bool ShowZeroQuantitiesButton => _auditSettings.ShowZeroQuantitiesButton;

        /// <summary>يعرض العدّات المدموجة وحدها في الجدول.</summary>
        internal void ShowMergedOnly()
        {
            // The search is cleared first so only the counted-by column filter set to merged
            // decides which rows appear.
            SearchText = string.Empty;
            ColumnFilters.SelectOnly("CountedByDisplay", "cnt.merged");
            RequestFocusSearchBox?.Invoke(this, EventArgs.Empty);
        }

        private async Task CloseAuditFlowAsync(InventoryAudit audit)
        {
            // The summary loads through the gate; a null summary means the load failed, and the
            // second element carries the message to show.
            var (summary, loadMessage) = await GatedAsync(() => _auditService.GetCloseSummaryAsync(audit.Id));
            if (summary is null)
            {
                DialogHelper.ShowError(loadMessage, "خطأ");
                return;
            }

            var dialog = new CloseAuditDialog(summary)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            // Cancelling leaves the audit open; the only follow-up is the optional switch to the
            // merged-counts filter the user asked for in the dialog.
            if (dialog.ShowDialog() != true)
            {
                // العودة لتصفية العدّات المدموجة إن طلبها المستخدم من المربّع ذاته.
                if (dialog.ViewModel?.WantsRecount == true)
                    ShowMergedOnly();
                return;
            }

            // «تصفير الباقي» يُنفَّذ قبل إغلاق الجرد.
            if (dialog.ZeroRemaining && summary.Remaining > 0)
            {
                // Zeroing must succeed before the status change. If it reports a lost connection
                // or throws, closing stops here and the audit stays open.
                if (!await ZeroAllRemainingAsync(audit.Id, summary.Remaining))
                    return;
            }

            // Passing false closes the audit; the local object changes only after the service
            // confirms.
            var result = await GatedAsync(() => _auditService.SetAuditStatusAsync(audit.Id, false));
            if (result.success == false)
            {
                DialogHelper.ShowError(result.message, "خطأ");
                return;
            }

            // The status string, toggle text and header are updated locally so the screen shows
            // the closed state without reloading the audit list.
            audit.Status = "مغلق";
            OnPropertyChanged(nameof(ToggleStatusText));
            NotifyHeader();
            // The signature is cleared because zeroing can add items, forcing the silent load to
            // rebuild. The result report is then printed without asking.
            _loadedItemsSignature = null;
            await LoadAuditProductsAsync(audit.Id, silent: true);
            await RefreshProgressAsync(audit.Id);
            DialogHelper.ShowSuccess(result.message, "نجح");
            await PrintResultAsync();
        }

        /// <summary>
        /// يُصفّر المنتجات الباقية في الجرد، والشريط يعرض التقدّم.
        /// </summary>
        private async Task<bool> ZeroAllRemainingAsync(int auditId, int expected)
        {
            // The busy text uses the expected count from the summary. The remaining products are
            // fetched again here, so the progress total can differ from it.
            IsBusy = true;
            BusyText = $"جارٍ اعتبار {StocktakeProgressRules.N(expected)} منتجاً صفراً…";
            try
            {
                var service = WriteService;
                var remaining = await service.GetRemainingProductsAsync(auditId);
                var ids = remaining.Select(p => p.ProductId).ToList();
                // Progress<int> is created on the UI thread, so its callback updates BusyText
                // there even though the zeroing runs inside Task.Run.
                var progress = new Progress<int>(n =>
                    BusyText = "جارٍ اعتبار الباقي صفراً… " + StocktakeProgressRules.N(n)
                               + " من " + StocktakeProgressRules.N(ids.Count));
                // Uses WriteService, the screen's long-lived scope, and does not pass through the
                // gate.
                var outcome = await Task.Run(() => service.ZeroProductsAsync(auditId, ids, progress));

                // الانقطاع مختلف عن الفشل: لم يُغلق الجرد ويبقى مفتوحاً للإعادة بعد استعادة الاتصال.
                if (outcome.ConnectionLost)
                {
                    // A lost connection returns false so the caller does not close the audit, and
                    // the message says how many products were zeroed, skipped or failed before it
                    // dropped.
                    DialogHelper.ShowError(
                        StocktakeProgressRules.ZeroDoneText(outcome.Zeroed, outcome.Skipped, outcome.Failed.Count)
                        + "\n\nانقطع الاتصال بقاعدة البيانات في المنتصف — لم يُغلق الجرد؛ أعد «إغلاق الجرد» بعد عودة الاتصال.",
                        "خطأ");
                    return false;
                }
                // Individual failures only warn and still return true, so closing continues with
                // those products reported.
                if (outcome.Failed.Count > 0)
                {
                    DialogHelper.ShowWarning(
                        StocktakeProgressRules.ZeroDoneText(outcome.Zeroed, outcome.Skipped, outcome.Failed.Count),
                        "تحذير");
                }
                return true;
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("تعذّر تصفير الباقي: " + ex.Message, "خطأ");
                return false;
            }
            finally
            {
                // Busy state is reset on every exit path, including the early false returns.
                IsBusy = false;
                BusyText = string.Empty;
            }
        }

        /// <summary>صفّ فلاتر الأعمدة.</summary>
        public ColumnFiltersViewModel ColumnFilters
        {
            get
            {
                // Built lazily. The spec lookup reads _auditSpecs at call time, so a rebuilt
                // dictionary is seen without recreating the filters, and every filter change
                // re-runs FilterAuditedProducts.
                if (_columnFilters is null)
                {
                    _columnFilters = new ColumnFiltersViewModel(key =>
                        _auditSpecs.TryGetValue(key, out var spec) ? spec : null);
                    _columnFilters.Changed += (_, _) => FilterAuditedProducts();
                }
                return _columnFilters;
            }
        }

        private void RebuildColumnFilterSpecs()
        {
            // Specs come from every audited row, not only the visible ones. Category names are
            // passed only when the category filter is shown, and the last argument says whether
            // any row is still unapplied.
            _auditSpecs = AuditColumnFilters.Build(
                _allAuditedProducts,
                ShouldShowCategoryFilter ? _categoryNames : null,
                _allAuditedProducts.Any(p => !p.IsApplied));
            // Pruning drops selections whose values no longer exist in the new specs before
            // listeners hear that the specs changed.
            ColumnFilters.PruneToSpecs();
            ColumnFilters.NotifySpecsChanged();
        }

        /// <summary>الصفوف المرشّحة لفلتر عمود — بكلّ الفلاتر الأخرى والبحث.</summary>
        public IReadOnlyList<object> CandidatesFor(string key) =>
            _allAuditedProducts.Where(p => MatchesSearch(p) && ColumnFilters.MatchesExcept(p, key)).Cast<object>().ToList();

        internal ColumnFilterSpec? AuditSpecOf(string key) =>
            _auditSpecs.TryGetValue(key, out var spec) ? spec : null;

        /// <summary>
        /// Column key to filter spec, compared ordinally; replaced as a whole on each rebuild
        /// rather than edited.
        /// </summary>
        private Dictionary<string, ColumnFilterSpec> _auditSpecs = new(StringComparer.Ordinal);

        /// <summary>خدمة الكتابة في نطاقٍ واحد يبقى مفتوحاً مع الشاشة.</summary>
        private IInventoryAuditService WriteService =>
            (_writeScope ??= App.ServiceProvider.CreateScope())
            .ServiceProvider.GetRequiredService<IInventoryAuditService>();

        /// <summary>بطاقة عدّ الجرد اللاصقة نفسها التي تفتح من المنتجات الباقية.</summary>
        public StocktakeCountCardViewModel CountCard
        {
            get
            {
                // Created on first use with WriteService, so the card shares the screen's
                // long-lived scope, and subscribed once to the card's save and close events.
                if (_countCard is null)
                {
                    _countCard = new StocktakeCountCardViewModel(WriteService);
                    _countCard.Saved += OnCountCardSaved;
                    _countCard.Closed += (_, _) => RequestFocusSearchBox?.Invoke(this, EventArgs.Empty);
                    // A scan while the card is open is fed back through the search as scanner
                    // input, which skips the suggestion list and does an exact lookup.
                    _countCard.ScanWhileOpen = async code =>
                    {
                        SearchText = code;
                        await SubmitSearchAsync(fromScanner: true);
                    };
                }
                return _countCard;
            }
        }

        /// <summary>نتائج كتالوج المنتجات المتطابقة مع ما كُتب في خانة المنتج.</summary>
        public ObservableCollection<CountSearchItem> SearchResults { get; } = new();

        /// <summary>يُطلَب بعد الحفظ ليعود المؤشر إلى حقل المنتج.</summary>
        public event EventHandler? RequestFocusSearchBox;

        public bool HasSearchResults
        {
            get => _hasSearchResults;
            private set => SetProperty(ref _hasSearchResults, value);
        }

        public CountSearchItem? SelectedSearchResult
        {
            get => _selectedSearchResult;
            set => SetProperty(ref _selectedSearchResult, value);
        }

        /// <summary>
        /// async void because the SearchText setter calls it on every change; cancelling the
        /// previous delay first means only the latest keystroke can reach a search.
        /// </summary>
        private async void ScheduleCatalogSearch(string text)
        {
            _catalogTypingCts?.Cancel();

            var query = (text ?? string.Empty).Trim();
            // No suggestions for fewer than two characters, digits only (treated as a barcode),
            // input just typed by the scanner, or no audit; these cases also close an open list.
            // Example: "ab" waits 140 ms and then searches, while "12345" never does.
            if (!IsAuditSelected || query.Length < 2
                || query.All(char.IsDigit) || SmartBarcodeInputBehavior.WasLastInputFromScanner)
            {
                CloseSearchResults();
                return;
            }

            var cts = new CancellationTokenSource();
            _catalogTypingCts = cts;
            try
            {
                // Debounce: typing again within 140 ms cancels this token, the delay throws, and
                // this call ends.
                await Task.Delay(140, cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // Also covers a cancel that arrives just after the delay completed.
            if (cts.IsCancellationRequested)
                return;

            await SearchCatalogAsync(query);
        }

        private async Task SearchCatalogAsync(string query)
        {
            // Takes a new generation number. Each await below is followed by a check, so a newer
            // search or a close always wins.
            var generation = ++_catalogGeneration;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var productService = scope.ServiceProvider.GetRequiredService<IProductService>();
                var products = await productService.SearchProductsAsync(query);
                if (generation != _catalogGeneration)
                    return;

                // ما عُدّ في هذا الجرد يظهر بعدده لا بلافتة «لم يُعدّ بعد».
                var counted = _allAuditedProducts.ToDictionary(r => r.ProductId);

                // العدد في النتيجة يُعرض بالكرتون والحبّات لا برقمٍ خام.
                var packs = await PacksForAsync(products.Select(p => p.Id).ToList());
                if (generation != _catalogGeneration)
                    return;

                // Each result carries its pack data and a badge: either not counted yet, or the
                // counted quantity (in packs where possible) plus who counted it.
                var items = products.Select(p =>
                {
                    counted.TryGetValue(p.Id, out var row);
                    packs.TryGetValue(p.Id, out var pack);
                    return new CountSearchItem
                    {
                        Id = p.Id,
                        Barcode = p.Barcode ?? string.Empty,
                        Name = p.Name ?? string.Empty,
                        Quantity = p.Quantity,
                        PackUnits = pack.Units,
                        PackName = pack.Name,
                        IsCounted = row != null,
                        Badge = row == null
                            ? "لم يُعدّ بعد"
                            : $"عُدّ {CountedText(row.AuditQuantity, pack)} · {row.CountedByDisplay}"
                    };
                }).ToList();

                // Results are published on the dispatcher after one more generation check, since a
                // close could have run meanwhile; the first result is preselected so Enter opens
                // it.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (generation != _catalogGeneration)
                        return;

                    SearchResults.Clear();
                    foreach (var item in items)
                        SearchResults.Add(item);
                    SelectedSearchResult = SearchResults.FirstOrDefault();
                    HasSearchResults = SearchResults.Count > 0;
                });
            }
            catch (Exception)
            {
                // البحث أثناء الكتابة لا يمنع الإدخال اليدويّ أو الماسح.
            }
        }

        public void CloseSearchResults()
        {
            // Cancelling the debounce and bumping the generation stops both a waiting search and
            // one already in flight from reopening the list.
            _catalogTypingCts?.Cancel();
            _catalogGeneration++;
            SearchResults.Clear();
            SelectedSearchResult = null;
            HasSearchResults = false;
        }

        public bool ReopenSearchResults()
        {
            // Returns false when there is nothing to reopen: no audit, a list already shown, fewer
            // than two characters or all digits. Otherwise it starts a search without waiting and
            // returns true; unlike typing, it ignores the scanner flag.
            var query = (SearchText ?? string.Empty).Trim();
            if (!IsAuditSelected || HasSearchResults || query.Length < 2
                || query.All(char.IsDigit))
            {
                return false;
            }

            _ = SearchCatalogAsync(query);
            return true;
        }

        public void MoveSearchSelection(int direction)
        {
            if (SearchResults.Count == 0)
                return;
            // With nothing selected the index starts at -1, so direction 1 picks the first item,
            // and -1 is clamped to the first item as well.
            var index = SelectedSearchResult == null
                ? -1
                : SearchResults.IndexOf(SelectedSearchResult);
            index = Math.Clamp(index + direction, 0, SearchResults.Count - 1);
            SelectedSearchResult = SearchResults[index];
        }

        public async Task SubmitSearchAsync(bool fromScanner)
        {
            var audit = SelectedAudit;
            if (audit == null) return;

            // زرّ الإدخال يفتح المعروض، والمسح بالماسح الخارجي يعامل كرمز كامل
            // حتى لا يُغلق رمزاً قصيراً على أول اقتراح بعد كل ضربة.
            if (!fromScanner && HasSearchResults && SelectedSearchResult is { } selected)
            {
                // Enter with a suggestion selected opens that product directly. Scanner input
                // skips this so a short code is never completed to the first suggestion after each
                // keystroke.
                CloseSearchResults();
                SearchText = string.Empty;
                await CountProductAsync(selected.Id, selected.Name, selected.Barcode, false);
                return;
            }

            var query = (SearchText ?? string.Empty).Trim();
            if (query.Length == 0) return;
            CloseSearchResults();

            // Exact lookup for this audit. When found, the outcome already carries live stock,
            // packaging, grouped variants and any earlier count, so CountProductAsync does not
            // query them again.
            var outcome = await GatedAsync(() => _auditService.LookupForDesktopAsync(audit.Id, query));
            if (outcome.Found)
            {
                SearchText = string.Empty;
                // رصيد المخزون الحيّ ومعه عدّة الصنف السابقة في الجرد نفسه.
                await CountProductAsync(outcome.ProductId, outcome.Name, outcome.Barcode, fromScanner,
                    outcome.PackagingUnits, outcome.GroupedVariants, outcome.StockQuantity,
                    outcome.AlreadyCounted
                        ? new CountedInfo(outcome.CountedQuantity, outcome.CountedByName,
                            SourceOf(outcome.ProductId), outcome.CountedAt, outcome.CountedByMe)
                        : null, outcome.MergedAfterCount);
                return;
            }
            // A lost connection is reported as a warning with the service message, separately from
            // not found, and the field keeps its text.
            if (outcome.ConnectionLost)
            {
                // انقطاع الاتصال نبأٌ مختلفٌ عن «لا منتج».
                DialogHelper.ShowWarning(outcome.Message, "تحذير");
                return;
            }
            // رمز غير موجود → بحث بالاسم قبل الرفض.
            if (!query.All(char.IsDigit))
            {
                // Only non-numeric text gets a fallback name search, and the first product it
                // returns is opened.
                using var scope = App.ServiceProvider.CreateScope();
                var byName = (await scope.ServiceProvider.GetRequiredService<IProductService>()
                        .SearchProductsAsync(query))
                    .FirstOrDefault();
                if (byName != null)
                {
                    SearchText = string.Empty;
                    await CountProductAsync(byName.Id, byName.Name ?? string.Empty, byName.Barcode ?? string.Empty, false);
                    return;
                }
            }
            // Nothing matched: show the notice, clear the field, play a warning sound (sound
            // errors are ignored) and return focus to the field.
            SearchNotice = NotFoundNotice(query);
            SearchText = string.Empty;
            try { SoundManager.PlayWarning(); } catch { }
            RequestFocusSearchBox?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>إشعار قصير فوق حقل العدّ حين لا يوجد منتج.</summary>
        public string SearchNotice
        {
            get => _searchNotice;
            // HasSearchNotice depends on the text length, so it is notified whenever the text
            // actually changes.
            private set { if (SetProperty(ref _searchNotice, value)) OnPropertyChanged(nameof(HasSearchNotice)); }
        }

        public bool HasSearchNotice => _searchNotice.Length > 0;

        /// <summary>الكتابة الجديدة تمسح الإشعار السابق.</summary>
        public void ClearSearchNotice() => SearchNotice = string.Empty;

        private string _searchNotice = string.Empty;

        /// <summary>نصّ الإشعار: اسم غير موجود، أو باركود غير مسجّل في المخزون.</summary>
        internal static string NotFoundNotice(string query)
        {
            // Digits-only queries are reported as an unregistered barcode; anything else as an
            // unknown name or barcode.
            if (!query.All(char.IsDigit))
                return $"لا منتج بهذا الاسم أو الباركود: «{query}»";
            return $"الباركود {query} غير مسجّل في المخزون";
        }

        /// <summary>
        /// العدد بالكرتون والحبّات إن أمكن التقسيم، وإلا الرقم كما هو.
        /// </summary>
        private static string CountedText(double counted, LargestPack pack) =>
            pack.Units >= 2 && PackQuantity.CanSplit(counted, pack.Units)
                ? PackQuantity.Text(counted, pack.Units, pack.Name)
                : StocktakeProgressRules.Qty(counted);

        /// <summary>
        /// Source of the product's last count from the loaded row, or null when the product has no
        /// row.
        /// </summary>
        private string? SourceOf(int productId) => _allAuditedProducts
            .FirstOrDefault(r => r.ProductId == productId)?.CountedBySource;

        /// <summary>العدّة السابقة للمنتج من الصفوف المحمّلة.</summary>
        private CountedInfo? ExistingFromRows(int productId)
        {
            var row = _allAuditedProducts.FirstOrDefault(r => r.ProductId == productId);
            if (row == null)
                return null;
            // A count is marked as the current user's own only when its source is the desktop
            // (compared ignoring case) and its counter name exactly matches the current counter
            // name.
            bool mineMark = string.Equals(row.CountedBySource, "Desktop", StringComparison.OrdinalIgnoreCase)
                && string.Equals(row.CountedByName, InventoryAuditService.CurrentCounterName(), StringComparison.Ordinal);
            // A dash counter name is passed on as no name.
            return new CountedInfo(row.AuditQuantity,
                row.CountedByName == "—" ? null : row.CountedByName,
                row.CountedBySource, row.CountedAt, mineMark);
        }

        public async Task CountProductAsync(int productId, string name, string barcode, bool fromScanner,
            int packagingUnits = 1, int groupedVariants = 0, double? liveStock = null,
            CountedInfo? existing = null, string? mergedNote = null)
        {
            var audit = SelectedAudit;
            if (audit == null) return;

            // Callers that do not pass an earlier count get it from the loaded rows.
            existing ??= ExistingFromRows(productId);

            // الرصيد الحيّ وقت فتح البطاقة.
            var liveQuantity = liveStock
                ?? (await GatedAsync(() => _auditService.GetLiveStockAsync(productId)));
            // Live stock comes from the caller when known, otherwise from the service. Null means
            // the product is no longer in inventory, so a warning is shown and no card opens.
            if (liveQuantity == null)
            {
                // اختفى من المخزون بين المسح والعدّ — لا بطاقة يتيمة.
                DialogHelper.ShowWarning(StocktakeRules.GoneFromInventoryText(name), "تحذير");
                return;
            }

            // منتج دُمج فيه غيره بعد عدّه — ملاحظة في البطاقة.
            if (mergedNote == null)
            {
                // The merge note is read from the row only when the caller gave none.
                var row = _allAuditedProducts.FirstOrDefault(r => r.ProductId == productId);
                if (row != null && row.MergedAfterCount)
                    mergedNote = StocktakeProductLine.MergedAfterCountHint(row.MergedAbsorbedNames);
            }
            // المنتج يُعدّ بكرتونه الأكبر إن وُجد.
            var pack = await PackForAsync(productId);
            // Pack units default to 0 and the name to null when there is no pack of at least two
            // units.
            CountCard.Open(new StocktakeCountTarget(audit.Id, productId, name, barcode, liveQuantity,
                packagingUnits, groupedVariants, existing, mergedNote, pack?.Units ?? 0, pack?.Name));
        }

        /// <summary>
        /// async void event handler, so the whole body sits in try. An exception escaping it would
        /// be raised on the dispatcher, while the count itself is already saved.
        /// </summary>
        private async void OnCountCardSaved(object? sender, CountCardSavedEventArgs e)
        {
            try
            {
                await AfterCountSavedAsync(e.ProductId);
            }
            catch (Exception)
            {
                // الحفظ تمّ — تعذّر التحديث البصري لا يُسمّى فشل عدّ.
            }
        }

        private async Task AfterCountSavedAsync(int productId)
        {
            var audit = SelectedAudit;
            if (audit == null) return;
            SearchText = string.Empty;
            // The signature is cleared so the silent load always rebuilds and shows the new count;
            // the saved row is highlighted afterwards.
            _loadedItemsSignature = null;
            await LoadAuditProductsAsync(audit.Id, silent: true);
            HighlightRow(productId);
            // يعود المؤشر إلى الحقل إن أُغلقت البطاقة.
            if (!CountCard.IsVisible)
                RequestFocusSearchBox?.Invoke(this, EventArgs.Empty);
        }

        private void HighlightRow(int productId)
        {
            // Only one row is highlighted at a time, so the previous one is cleared first.
            if (_highlighted != null)
                _highlighted.IsJustSaved = false;
            _highlighted = _allAuditedProducts.FirstOrDefault(r => r.ProductId == productId);
            // Nothing is highlighted when the product has no audited row.
            if (_highlighted == null)
                return;
            _highlighted.IsJustSaved = true;
            // The timer is created once and reused; stopping and starting it gives each save a
            // full 1.8 seconds.
            if (_highlightTimer == null)
                _highlightTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            _highlightTimer.Stop();
            // Removing before adding keeps exactly one Tick subscription however many times this
            // runs.
            _highlightTimer.Tick -= OnHighlightTick;
            _highlightTimer.Tick += OnHighlightTick;
            _highlightTimer.Start();
        }

        private void OnHighlightTick(object? sender, EventArgs e)
        {
            // One-shot: stop the timer and clear the highlight.
            _highlightTimer?.Stop();
            if (_highlighted != null)
                _highlighted.IsJustSaved = false;
            _highlighted = null;
        }

        public InventoryAudit? SelectedAudit
        {
            get => _selectedAudit;
            set
            {
                // Only a real change runs this chain: reset the empty flag, notify dependents,
                // start a full load, refresh the phone count, then update header, progress and
                // legacy state. LoadAuditsAsync writes the field directly to keep the selection
                // without this reload.
                if (SetProperty(ref _selectedAudit, value))
                {
                    IsAuditEmpty = false;
                    OnPropertyChanged(nameof(IsAuditSelected));
                    OnPropertyChanged(nameof(ToggleStatusText));
                    // The load started here is non-silent, so it clears column filters and reloads
                    // the product cache.
                    if (value != null)
                        _ = LoadAuditProductsAsync(value.Id);
                    _ = RefreshPhonesCountAsync();
                    OnSelectionChanged(value);
                }
            }
        }

        public bool IsAuditSelected => SelectedAudit != null;

        public string NoAuditSelectedText => NoAuditSelectedMessage;

        public string EmptyAuditText => EmptyAuditMessage;

        public bool IsAuditEmpty
        {
            get => _isAuditEmpty;
            private set => SetProperty(ref _isAuditEmpty, value);
        }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            private set => SetProperty(ref _isRefreshing, value);
        }

        public string ToggleStatusText => SelectedAudit?.IsOpen == true ? "إغلاق الجرد" : "فتح الجرد";

        public int PhonesCount
        {
            get => _phonesCount;
            private set
            {
                if (SetProperty(ref _phonesCount, value))
                    OnPropertyChanged(nameof(PhonesButtonText));
            }
        }

        /// <summary>
        /// The count is shown on the button only when at least one phone is linked.
        /// </summary>
        public string PhonesButtonText => PhonesCount > 0
            ? $"📱 الهواتف ({PhonesCount})"
            : "📱 الهواتف";

        private void OpenPhones()
        {
            var audit = SelectedAudit;
            if (audit == null)
                return;
            try
            {
                var dialog = new StocktakePhonesDialog(audit)
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };
                dialog.ShowDialog();
                // After the modal dialog closes, the phone count and the table refresh without
                // waiting, since linked phones may have changed.
                _ = RefreshPhonesCountAsync();
                _ = LoadAuditProductsAsync(audit.Id, silent: true);
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"تعذّر فتح نافذة الهواتف: {ex.Message}", "خطأ");
            }
        }

        /// <summary>عدّ الهاتف في الجرد المعروض يُحدِّث الجدول بعد مهلة قصيرة.</summary>
        private void OnPhoneItemsChanged(object? sender, int auditId)
        {
            // Events for other audits are ignored.
            if (SelectedAudit?.Id != auditId)
                return;
            // Starting only when idle means repeated events within the second do not push the
            // reload further back.
            if (!_phoneRefreshTimer.IsEnabled)
                _phoneRefreshTimer.Start();
        }

        private void OnPhonesChanged(object? sender, int auditId)
        {
            if (SelectedAudit?.Id == auditId)
                _ = RefreshPhonesCountAsync();
        }

        /// <summary>عدد الهواتف المرتبطة بالجرد على زرّ الهواتف.</summary>
        private async Task RefreshPhonesCountAsync()
        {
            var audit = SelectedAudit;
            if (audit == null)
            {
                PhonesCount = 0;
                return;
            }
            try
            {
                // Only phones that are not revoked are counted; the result is written only if the
                // same audit is still selected, and failures keep the previous count.
                var phones = await GatedAsync(() => _auditService.GetPhonesAsync(audit.Id));
                // الجرد تغيّر أثناء الطلب — لا يُكتب عدد الجرد السابق.
                if (SelectedAudit?.Id == audit.Id)
                    PhonesCount = phones.Count(p => !p.IsRevoked);
            }
            catch { }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // Each change clears a stale notice when text is typed, filters the table
                // immediately and schedules catalog suggestions.
                if (SetProperty(ref _searchText, value))
                {
                    if (!string.IsNullOrEmpty(value))
                        ClearSearchNotice();
                    FilterAuditedProducts();
                    ScheduleCatalogSearch(value);
                }
            }
        }

        /// <summary>
        /// AuditedProducts is the filtered, sorted set bound to the table; PendingProducts receives
        /// the rows not marked audited.
        /// </summary>
        public ObservableCollection<AuditProductRow> AuditedProducts { get; } = new();
        public ObservableCollection<AuditProductRow> PendingProducts { get; } = new();

        /// <summary>
        /// Every row of the loaded audit. _allAuditedProducts is its audited subset, rebuilt by
        /// RefreshProductLists from the same row objects.
        /// </summary>
        private List<AuditProductRow> _allProducts = new();
        private List<AuditProductRow> _allAuditedProducts = new();
        private string _searchText = string.Empty;

        public bool HasCategories
        {
            get => _hasCategories;
            set
            {
                // Only notifies; the filter specs are rebuilt by whoever sets it.
                if (SetProperty(ref _hasCategories, value)) OnPropertyChanged(nameof(ShouldShowCategoryFilter));
            }
        }

        public bool ShowCategoriesButton
        {
            get => _showCategoriesButton;
            set
            {
                // Changing this setting rebuilds the filter specs because the category column
                // filter depends on it.
                if (SetProperty(ref _showCategoriesButton, value))
                {
                    OnPropertyChanged(nameof(ShouldShowCategoryFilter));
                    RebuildColumnFilterSpecs();
                }
            }
        }

        public bool ShouldShowCategoryFilter => HasCategories && ShowCategoriesButton;

        public bool ShowCounterFilter
        {
            get => _showCounterFilter;
            set => SetProperty(ref _showCounterFilter, value);
        }

        /// <summary>
        /// Category id to name for the categories used by the audited rows; replaced as a whole on
        /// the dispatcher.
        /// </summary>
        private Dictionary<int, string> _categoryNames = new();

        public int TotalAuditedProducts
        {
            get => _totalAuditedProducts;
            set => SetProperty(ref _totalAuditedProducts, value);
        }

        public int TotalRemainingProducts
        {
            get => _totalRemainingProducts;
            set => SetProperty(ref _totalRemainingProducts, value);
        }

        public double TotalAuditedQuantity
        {
            get => _totalAuditedQuantity;
            set => SetProperty(ref _totalAuditedQuantity, value);
        }

        public double TotalQuantityDifference
        {
            get => _totalQuantityDifference;
            set
            {
                // The flags follow the sign: positive sets the deficit flag, negative the surplus
                // flag, zero neither.
                if (SetProperty(ref _totalQuantityDifference, value))
                {
                    OnPropertyChanged(nameof(HasTotalQuantityDeficit));
                    OnPropertyChanged(nameof(HasTotalQuantitySurplus));
                }
            }
        }

        public decimal TotalPurchasePrice
        {
            get => _totalPurchasePrice;
            set => SetProperty(ref _totalPurchasePrice, value);
        }

        public decimal TotalPurchasePriceDifference
        {
            get => _totalPurchasePriceDifference;
            set
            {
                if (SetProperty(ref _totalPurchasePriceDifference, value))
                {
                    OnPropertyChanged(nameof(HasTotalPriceDeficit));
                    OnPropertyChanged(nameof(HasTotalPriceSurplus));
                }
            }
        }

        public decimal TotalSalePriceDifference
        {
            get => _totalSalePriceDifference;
            set => SetProperty(ref _totalSalePriceDifference, value);
        }

        public bool HasTotalQuantityDeficit => TotalQuantityDifference > 0;
        public bool HasTotalQuantitySurplus => TotalQuantityDifference < 0;
        public bool HasTotalPriceDeficit => TotalPurchasePriceDifference > 0;
        public bool HasTotalPriceSurplus => TotalPurchasePriceDifference < 0;

        public ICommand AddAuditCommand { get; }
        public ICommand ClearFormCommand { get; }
        public ICommand CloseCommand { get; }
        public ICommand EditAuditItemCommand { get; }
        public ICommand ApplyQuantityCommand { get; }
        public ICommand DeleteAuditItemCommand { get; }
        public ICommand EditAuditCommand { get; }
        public ICommand ClearSearchCommand { get; }
        public ICommand OpenPhonesCommand { get; }
        public ICommand ToggleAuditStatusCommand { get; }

        /// <summary>
        /// Long polling interval for silent reloads while the overlay is showing.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer = new()
        {
            Interval = TimeSpan.FromSeconds(10)
        };

        // عدّ الهاتف يظهر سريعاً (لا بعد 10 ثوانٍ) — تحديثٌ إضافيٌّ لا يلغي المؤقّت الطويل.
        private readonly DispatcherTimer _phoneRefreshTimer = new()
        {
            Interval = TimeSpan.FromMilliseconds(1000)
        };

        private readonly AuditSettings _auditSettings =
            Shared.Services.SettingsService.Load().Audit;

        /// <summary>
        /// قراءة إعداد إظهار زر التصنيف.
        /// </summary>
        private void LoadCategoryVisibilitySetting()
        {
            // Reads settings afresh; going through the property setter also rebuilds the column
            // filter specs.
            var settings = pos_app.Shared.Services.SettingsService.Load();
            ShowCategoriesButton = settings.Inventory.ShowCategoriesButton;
        }

        /// <summary>
        /// يكتشف التصنيفات المستعملة من المنتجات المعدودة في الجرد الحالي.
        /// </summary>
        private async Task RefreshCategoriesFromAuditedProductsAsync()
        {
            try
            {
                // Distinct category ids of the audited rows; rows without a category are left out.
                var categoryIds = _allAuditedProducts
                    .Where(p => p.CategoryId.HasValue)
                    .Select(p => p.CategoryId!.Value)
                    .Distinct()
                    .ToList();

                // With no ids, the names are cleared and the category filter hidden. Bound state
                // is changed on the dispatcher.
                if (categoryIds.Count == 0)
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        _categoryNames = new Dictionary<int, string>();
                        HasCategories = false;
                        RebuildColumnFilterSpecs();
                    });
                    return;
                }

                using var scope = App.ServiceProvider.CreateScope();
                var categoryService = scope.ServiceProvider.GetRequiredService<ICategoryService>();
                // All categories are fetched and filtered locally to the used ids, ordered by
                // name.
                var allCategories = await categoryService.GetAllCategoriesAsync();
                var relevantCategories = allCategories
                    .Where(c => categoryIds.Contains(c.Id))
                    .OrderBy(c => c.Name)
                    .ToList();

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _categoryNames = relevantCategories.ToDictionary(c => c.Id, c => c.Name ?? string.Empty);
                    HasCategories = relevantCategories.Count > 0;
                    RebuildColumnFilterSpecs();
                });
            }
            catch (Exception)
            {
                // تجاهل الخطأ في تحديث التصنيفات من الجرد
            }
        }

        /// <summary>
        /// تحميل جميع الجرودات (متزامن يستدعي غير متزامن)
        /// </summary>
        private void LoadAudits()
        {
            // Fire-and-forget wrapper for callers that cannot await, such as the constructor and
            // the audits-changed handler.
            _ = LoadAuditsAsync();
        }

        /// <summary>
        /// تحميل جميع الجرودات
        /// </summary>
        private async Task LoadAuditsAsync()
        {
            // InvokeAsync with an async lambda yields an operation whose result is the lambda's
            // Task. The first await gets that Task and the second waits for the whole load, so
            // awaiting callers resume after the list and rows are synced.
            await await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    var audits = await GatedAsync(() => _auditService.GetAllAuditsAsync());
                    // The selected id is captured before the list is cleared; clearing Audits does
                    // not touch _selectedAudit.
                    var previousId = SelectedAudit?.Id;

                    Audits.Clear();
                    foreach (var a in audits)
                        Audits.Add(a);

                    // الجرد المختار يبقى مختاراً بالكائن الجديد دون إعادة تحميل.
                    if (previousId != null)
                    {
                        // The selection is re-pointed to the new object with the same id through
                        // the field, with bindings notified by hand, so the setter's full reload
                        // does not run. If the audit is gone, the old object stays selected.
                        var previous = Audits.FirstOrDefault(a => a.Id == previousId.Value);
                        if (previous != null) { _selectedAudit = previous; OnPropertyChanged(nameof(SelectedAudit)); OnPropertyChanged(nameof(IsAuditSelected)); OnPropertyChanged(nameof(ToggleStatusText)); NotifyHeader(); }
                    }

                    // Rows of the list view are reconciled after every reload so their headers and
                    // summaries follow the new objects.
                    await SyncAuditRowsAsync();
                }
                catch (Exception ex)
                {
                    DialogHelper.ShowError($"خطأ في تحميل الجرودات: {ex.Message}", "خطأ");
                }
            });
        }

        /// <summary>
        /// تحميل المنتجات المجرودة والباقية
        /// </summary>
        private async Task LoadAuditProductsAsync(int auditId, bool silent = false)
        {
            try
            {
                // Items come first through the gate; every later step derives from them.
                var auditedItems = await GatedAsync(() => _auditService.GetAuditedItemsAsync(auditId));
                // Silent loads distrust one empty answer when the last accepted load had items.
                // With _lastAuditedCount 5, the first empty result raises the streak to 1 and
                // returns; a second empty result raises it to 2, passes and is accepted. Any
                // accepted load resets the streak to 0.
                if (silent && auditedItems.Count == 0 && _lastAuditedCount > 0 && ++_emptyStreak < 2)
                    return; // نتيجة فارغة واحدة لا تُصدَّق؛ الفراغ الحقيقيّ يتكرّر
                _emptyStreak = 0;

                // التحديث الصامت يخرج إن لم تتغيّر البنود ولا الأسعار ولا حالة الدمج.
                var signature = BuildItemsSignature(auditId, auditedItems);
                var prices = PricesHash(auditedItems);
                // Merge state is fetched before deciding, since a merge can change rows without
                // touching items or prices.
                var merge = await GatedAsync(() => _auditService.GetMergeStateAsync(auditId, auditedItems));
                if (SelectedAudit?.Id != auditId)
                    return;
                var mergeHash = MergeHash(merge);
                // A local catalog edit counts as a price change. Stored hashes are compared only
                // once they exist, so the first load never counts as changed through them.
                bool pricesChanged = _catalogDirty
                    || (_loadedPricesHash != null && prices != _loadedPricesHash.Value)
                    || (_loadedMergeHash != null && mergeHash != _loadedMergeHash.Value);
                // A silent load with the same signature and no price, merge or catalog change
                // stops here, leaving rows, filters and totals untouched.
                if (silent && signature == _loadedItemsSignature && !pricesChanged)
                    return;

                // New fingerprints are stored before the rows are built. If a later step throws in
                // a silent load, the catch clears the signature so the next cycle rebuilds.
                _loadedItemsSignature = signature;
                _loadedPricesHash = prices;
                _loadedMergeHash = mergeHash;
                _lastAuditedCount = auditedItems.Count;
                _catalogDirty = false;

                // الكتالوج المخبّأ لا يُجدَّد في الصامت إلا حين تتغيّر الأسعار أو يُبطَل محلّياً.
                var allProducts = await _productCacheService.GetAllProductsAsync(forceRefresh: !silent || pricesChanged);

                // Replaced counts are grouped by audit item id so each row gets only its own list.
                var replacedByItem = (await GatedAsync(() => _auditService.GetReplacedCountsAsync(auditId)))
                    .GroupBy(r => r.InventoryAuditItemId)
                    .ToDictionary(g => g.Key, g => (IReadOnlyList<StocktakeReplacedCount>)g.ToList());
                if (SelectedAudit?.Id != auditId)
                    return;

                // Catalog products by id for joining details to items; an item whose product is
                // absent gets a row built from the item alone.
                var productsDict = allProducts.ToDictionary(p => p.Id);

                // منتجات الجرد المعدودة
                var auditedProductIds = auditedItems.Select(item => item.ProductId).ToHashSet();

                // التحديث الحيّ: تُطبَّق الفروق فقط على الصفوف القائمة، وإلا يُعاد البناء.
                if (_loadedAuditId == auditId && TryIncrementalRefresh(
                    auditedItems, productsDict, replacedByItem, merge))
                {
                    // الصفوف حُدِّثت في مكانها
                }
                else
                {
                    // Full rebuild for a different audit, the first load, or when no rows exist
                    // yet.
                    _allProducts.Clear();
                    foreach (var item in auditedItems)
                    {
                        var row = productsDict.TryGetValue(item.ProductId, out var product)
                            ? AuditProductRow.FromAuditedItem(product, item)
                            : AuditProductRow.FromAuditedItemOnly(item);
                        // Replaced counts and merge data are attached before the row joins the
                        // list.
                        if (replacedByItem.TryGetValue(item.Id, out var replaced))
                            row.AttachReplaced(replaced);
                        AttachMerge(row, merge, product);
                        _allProducts.Add(row);
                    }
                }
                _loadedAuditId = auditId;

                // المنتجات الباقية
                _pendingCount = allProducts.Count(p => !auditedProductIds.Contains(p.Id));

                // فلاتر الأعمدة تبقى كما هي في التحديث الصامت.
                if (!silent)
                    ColumnFilters.ClearAll();
                // Splits rows into audited and pending, rebuilds filter specs, and refreshes the
                // table and totals. Categories and progress then refresh without being awaited.
                RefreshProductLists();

                _ = RefreshCategoriesFromAuditedProductsAsync();

                // إجماليات
                UpdateTotals();

                _ = RefreshProgressAsync(auditId);
            }
            catch (Exception ex)
            {
                // Errors are shown only for user-started loads. A failed silent load clears the
                // signature so the next cycle retries with a full rebuild.
                if (!silent)
                    DialogHelper.ShowError($"خطأ في تحميل المنتجات: {ex.Message}", "خطأ");
                else
                    _loadedItemsSignature = null; // أعِد المحاولة في الدورة التالية
            }
        }

        /// <summary>
        /// بصمة مجموعة البنود: هوية وكمية وحالة المطابقة والعادّ وزمن آخر عدّة.
        /// </summary>
        private static string BuildItemsSignature(int auditId, List<InventoryAuditItem> items)
        {
            // Text fingerprint: audit id and item count, then for each item its id, quantity,
            // applied flag as 1 or 0, counter name and count-time ticks (0 when absent). Example:
            // audit 7 with one unapplied item 10 counted 3 gives "7|1|10:3:0:<name>:<ticks>;".
            // Item order is part of it, so a reordered result counts as a change.
            var sb = new System.Text.StringBuilder();
            sb.Append(auditId).Append('|').Append(items.Count).Append('|');
            foreach (var i in items)
                sb.Append(i.Id).Append(':').Append(i.ActualQuantity)
                  .Append(':').Append(i.IsApplied ? '1' : '0')
                  .Append(':').Append(i.CountedByName)
                  .Append(':').Append(i.CountedAt?.Ticks ?? 0).Append(';');
            return sb.ToString();
        }

        /// <summary>بصمة أسعار البنود.</summary>
        private static int PricesHash(List<InventoryAuditItem> items)
        {
            // Combines each item's id with its current purchase and sale prices in item order.
            // HashCode is seeded per process, so values are only compared within one run.
            var hash = new HashCode();
            foreach (var item in items)
            {
                hash.Add(item.Id);
                hash.Add(item.CurrentPurchasePrice);
                hash.Add(item.CurrentSalePrice);
            }
            return hash.ToHashCode();
        }

        private static int MergeHash(StocktakeMergeState merge)
        {
            var hash = new HashCode();
            // Keys are sorted so dictionary enumeration order cannot change the hash; absorbed
            // entries inside a host keep their listed order.
            foreach (var kv in merge.MergedIntoHost.OrderBy(k => k.Key))
            {
                hash.Add(kv.Key);
                foreach (var m in kv.Value)
                {
                    hash.Add(m.AbsorbedProductId);
                    hash.Add(m.MergedAt);
                }
            }
            foreach (var kv in merge.AbsorbedBy.OrderBy(k => k.Key))
            {
                hash.Add(kv.Key);
                hash.Add(kv.Value.HostId);
            }
            return hash.ToHashCode();
        }

        /// <summary>
        /// تحديث قوائم المنتجات
        /// </summary>
        private void RefreshProductLists()
        {
            // Both lists are rebuilt from _allProducts using the same row objects; PendingProducts
            // is refilled in full, while the audited table is later reconciled by SyncRows.
            _allAuditedProducts.Clear();
            PendingProducts.Clear();

            foreach (var product in _allProducts)
            {
                if (product.IsAudited)
                    _allAuditedProducts.Add(product);
                else
                    PendingProducts.Add(product);
            }

            // The empty-audit hint shows only when an audit is selected and it has no audited row.
            IsAuditEmpty = IsAuditSelected && _allAuditedProducts.Count == 0;

            ShowCounterFilter = _allAuditedProducts.Count > 0;

            RebuildColumnFilterSpecs();

            FilterAuditedProducts();

            // إجماليات
            TotalRemainingProducts = _pendingCount;
        }

        /// <summary>
        /// إضافة جرد جديد
        /// </summary>
        private async Task AddAuditAsync()
        {
            try
            {
                // A blank or whitespace name is rejected before any service call, and the stored
                // name is trimmed.
                if (string.IsNullOrWhiteSpace(AuditName))
                {
                    DialogHelper.ShowWarning("يجب إدخال اسم الجرد", "تحذير");
                    return;
                }

                (bool success, string message) result;
                // The same form saves both edits of EditingAudit and new audits.
                if (IsEditMode && EditingAudit != null)
                {
                    result = await GatedAsync(() => _auditService.UpdateAuditAsync(EditingAudit.Id, AuditName.Trim(), AuditDate));
                }
                else
                {
                    result = await GatedAsync(() => _auditService.AddAuditAsync(AuditName.Trim(), AuditDate));
                }

                if (result.success)
                {
                    // في الإضافة يُختار الجرد الجديد مباشرةً.
                    bool wasEdit = IsEditMode;
                    // The mode and name are captured first because ClearForm resets IsEditMode and
                    // AuditName.
                    string newName = AuditName.Trim();
                    DialogHelper.ShowSuccess(result.message, "نجح");
                    ClearForm();
                    // After the list reloads, a new audit is found by its trimmed name and
                    // selected, which opens it; with duplicate names the first match in the list
                    // is taken.
                    await LoadAuditsAsync();
                    if (!wasEdit)
                    {
                        var created = Audits.FirstOrDefault(a => a.AuditName == newName);
                        if (created != null)
                            SelectedAudit = created;
                    }
                }
                else
                {
                    DialogHelper.ShowError(result.message, "خطأ");
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"خطأ: {ex.Message}", "خطأ");
            }
        }

        private void UpdateTotals()
        {
            // Totals cover AuditedProducts, the rows currently shown, so search and column filters
            // change them.
            var products = AuditedProducts.ToList();

            TotalAuditedProducts = products.Count;
            TotalAuditedQuantity = products.Sum(p => p.AuditQuantity);
            // Rounded to three decimals to drop floating-point residue from summing doubles.
            TotalQuantityDifference = Math.Round(products.Sum(p => p.QuantityDifference), 3);
            // Purchase value is quantity times current purchase price per row; for example, 4
            // counted at 2.50 adds 10.00.
            TotalPurchasePrice = products.Sum(p => (decimal)p.AuditQuantity * p.CurrentPurchasePrice);
            TotalPurchasePriceDifference = products.Sum(p => p.PurchasePriceDifference);
            TotalSalePriceDifference = products.Sum(p => p.SalePriceDifference);
        }

        /// <summary>
        /// مسح نموذج الإدخال
        /// </summary>
        private void ClearForm()
        {
            AuditName = string.Empty;
            AuditDate = DateTime.Today;
            IsEditMode = false;
            EditingAudit = null;
            IsAuditFormVisible = false;
        }

        /// <summary>
        /// إغلاق النافذة
        /// </summary>
        private void Close()
        {
            _closeAction.Invoke();
        }

        /// <summary>
        /// تحديث تلقائي للبيانات
        /// </summary>
        private async void OnRefreshTick(object? sender, EventArgs e)
        {
            // Ticks are ignored while the overlay is hidden, with no audit selected, or while
            // another silent load runs.
            if (!InventoryScreen.IsAuditOverlayShowing)
                return;
            var audit = SelectedAudit;
            if (audit == null || _isRefreshing)
                return;
            try
            {
                _isRefreshing = true;
                await LoadAuditProductsAsync(audit.Id, silent: true);
            }
            catch (Exception) { }
            finally
            {
                _isRefreshing = false;
            }
        }

        /// <summary>فتح/إغلاق جرد أمام الهواتف.</summary>
        private async Task ToggleAuditStatusAsync()
        {
            var audit = SelectedAudit;
            if (audit == null)
                return;

            // الإغلاق يمرّ بملخّص الإغلاق.
            if (audit.IsOpen)
            {
                // Closing always goes through the summary flow, so the code below runs only to
                // open a closed audit after confirmation.
                await CloseAuditFlowAsync(audit);
                return;
            }

            bool open = !audit.IsOpen;
            if (!DialogHelper.Confirm(
                    open
                        ? $"فتح الجرد «{audit.AuditName}» أمام الهواتف؟\nسيظهر للموظفين ويقبل عدّاً جديداً."
                        : $"إغلاق الجرد «{audit.AuditName}»؟\nلن يظهر على الهواتف ولن تصل عدّات جديدة.",
                    open ? "فتح الجرد" : "إغلاق الجرد",
                    open ? "فتح أمام الهواتف" : "إغلاق الجرد"))
                return;

            // The local status and header change only when the service reports success.
            var result = await GatedAsync(() => _auditService.SetAuditStatusAsync(audit.Id, open));
            if (result.success)
            {
                audit.Status = open ? "مفتوح" : "مغلق";
                OnPropertyChanged(nameof(ToggleStatusText));
                NotifyHeader();
                DialogHelper.ShowSuccess(result.message, "نجح");
            }
            else
            {
                DialogHelper.ShowError(result.message, "خطأ");
            }
        }

        /// <summary>
        /// تعديل عنصر من الجرد — يفتح بطاقة العدّ بعدّته الحالية.
        /// </summary>
        private async Task EditAuditItemAsync(AuditProductRow? auditRow)
        {
            if (auditRow == null || SelectedAudit == null)
                return;

            try
            {
                // Editing a count reopens the count card; the earlier count is filled from the
                // loaded rows.
                await CountProductAsync(auditRow.ProductId, auditRow.ProductName, auditRow.ProductBarcode, false);
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"خطأ في التعديل: {ex.Message}", "خطأ");
            }
        }

        /// <summary>
        /// مطابقة الكمية المعدودة على المخزون بعد معاينة الفرق.
        /// </summary>
        private async Task ApplyQuantityAsync(AuditProductRow? auditRow)
        {
            if (auditRow == null || SelectedAudit == null)
                return;

            // Rows already marked applied are refused locally without a service call.
            if (auditRow.IsApplied)
            {
                DialogHelper.ShowWarning("تم مطابقة هذا المنتج مسبقاً على المخزون", "تحذير");
                return;
            }

            try
            {
                // A fresh preview is fetched because the row may be stale; if the service says the
                // item is already applied, the row is updated to match.
                var (preview, previewError) = await GatedAsync(() => _auditService.GetApplyPreviewAsync(auditRow.Id));
                if (preview is null)
                {
                    DialogHelper.ShowError(previewError, "خطأ");
                    return;
                }
                if (preview.IsApplied)
                {
                    auditRow.IsApplied = true;
                    DialogHelper.ShowWarning("تم مطابقة هذا المنتج مسبقاً على المخزون", "تحذير");
                    return;
                }

                // The confirmation shows the preview's difference before stock changes; only a
                // confirmed, successful apply marks the row, without reloading the table.
                if (DialogHelper.ConfirmDestructive(
                    StocktakeRules.ApplyConfirmText(preview),
                    "تأكيد مطابقة الكمية", "مطابقة"))
                {
                    var (success, message) = await GatedAsync(() => _auditService.ApplyAuditToInventoryAsync(auditRow.Id, null));
                    if (success)
                    {
                        DialogHelper.ShowSuccess(message, "نجح");
                        auditRow.IsApplied = true;
                    }
                    else
                    {
                        DialogHelper.ShowError(message, "خطأ");
                    }
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"خطأ في مطابقة الكمية: {ex.Message}", "خطأ");
            }
        }

        /// <summary>
        /// حذف عنصر من الجرد
        /// </summary>
        private async Task DeleteAuditItemAsync(AuditProductRow? auditRow)
        {
            if (auditRow == null || SelectedAudit == null)
                return;

            // صنفٌ دُمج في غيره لا يُحذف عدّه من هنا.
            if (auditRow.IsAbsorbed)
            {
                // Counts of a product absorbed into another are blocked here, and the message
                // names the absorbing product.
                DialogHelper.ShowWarning(StocktakeProductLine.AbsorbedDeleteBlockedText(
                    auditRow.SnapshotName, auditRow.AbsorbedHostName), "تحذير");
                return;
            }
            try
            {
                string confirm;
                // المطابَق في جردٍ مفتوح: الحذف يردّ الرصيد — يُعرض الفرق قبل التأكيد.
                if (auditRow.IsApplied && SelectedAudit.IsOpen)
                {
                    // For an applied count in an open audit, the preview's counted, live and delta
                    // figures go into the confirmation; if the preview fails, its error is
                    // appended to a plain question instead.
                    var (preview, previewError) = await GatedAsync(() => _auditService.GetApplyPreviewAsync(auditRow.Id));
                    confirm = preview is null
                        ? $"هل تريد حذف «{auditRow.ProductName}» من الجرد؟\n({previewError})"
                        : StocktakeRules.DeleteCancelConfirmText(
                            auditRow.ProductName, preview.CountedQuantity, preview.LiveQuantity, preview.Delta);
                }
                else if (auditRow.IsApplied)
                {
                    // An applied count in a closed audit gets its own confirmation text without a
                    // preview.
                    confirm = StocktakeRules.DeleteAppliedConfirmText(auditRow.ProductName);
                }
                else
                {
                    // An unapplied count warns that the counted number is lost for good.
                    confirm = $"هل تريد حذف «{auditRow.ProductName}» من الجرد؟\n" +
                              "يضيع رقمه المعدود ولا رجعة فيه.";
                }
                if (DialogHelper.ConfirmDestructive(confirm, "تأكيد الحذف", "حذف"))
                {
                    // The row's quantity and count time are sent with the item id. On success the
                    // audit reloads non-silently, which also clears column filters.
                    var (success, message) = await GatedAsync(() => _auditService.DeleteAuditItemAsync(
                        auditRow.Id, auditRow.AuditQuantity, auditRow.CountedAt));
                    if (success)
                    {
                        DialogHelper.ShowSuccess(message, "نجح");
                        await LoadAuditProductsAsync(SelectedAudit.Id);
                    }
                    else
                    {
                        DialogHelper.ShowError(message, "خطأ");
                    }
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"خطأ في الحذف: {ex.Message}", "خطأ");
            }
        }

        /// <summary>
        /// تحميل بيانات الجرد إلى النموذج للتعديل
        /// </summary>
        private void EditAudit(InventoryAudit? audit)
        {
            if (audit == null)
                return;

            // Puts the form in edit mode for this audit and asks the view to focus the name field;
            // AddAuditAsync later saves it.
            IsEditMode = true;
            EditingAudit = audit;
            AuditName = audit.AuditName;
            AuditDate = audit.AuditDate;
            IsAuditFormVisible = true;
            RequestFocusAuditName?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// تصفية المنتجات المجرودة — الأحدث عدّاً أولاً.
        /// </summary>
        private void FilterAuditedProducts()
        {
            // Newest count first. Rows without a count time sort as DateTime.MinValue and go last,
            // and equal times fall back to the higher Id first.
            var productsToShow = _allAuditedProducts
                .Where(p => MatchesSearch(p) && ColumnFilters.Matches(p))
                .OrderByDescending(p => p.CountedAt ?? DateTime.MinValue).ThenByDescending(p => p.Id)
                .ToList();

            // SyncRows keeps existing row objects in the bound collection, so only real moves,
            // inserts and removals reach the grid; totals then follow the new visible set.
            SyncRows(AuditedProducts, productsToShow);
            UpdateTotals();
        }

        /// <summary>
        /// بحث مقسوم على الكلمات: كل كلمة يجب أن ترد في الاسم، والأرقام تطابق الباركود.
        /// </summary>
        private bool MatchesSearch(AuditProductRow product)
        {
            // An empty or whitespace search matches every row.
            if (string.IsNullOrWhiteSpace(SearchText))
                return true;

            var search = SearchText.Trim();
            // The search type comes from ArabicTextHelper. Words are split on spaces, Latin and
            // Arabic commas, dashes and underscores, then lowercased.
            var searchType = ArabicTextHelper.GetSearchType(search);
            var words = ArabicTextHelper.Normalize(SearchText)
                .Split(new[] { ' ', ',', '،', '-', '_' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(w => !string.IsNullOrWhiteSpace(w))
                .Select(w => w.ToLower())
                .ToList();

            switch (searchType)
            {
                case ArabicTextHelper.SearchType.NumericOnly:
                    // Digits only: exact barcode match ignoring case, never a partial match.
                    return product.ProductBarcode.Equals(search, StringComparison.OrdinalIgnoreCase);
                case ArabicTextHelper.SearchType.Arabic:
                {
                    var normalizedProductName = ArabicTextHelper.Normalize(product.ProductName);
                    // Every word must appear somewhere in the normalized product name, in any
                    // order.
                    return words.All(word => normalizedProductName.Contains(word));
                }
                case ArabicTextHelper.SearchType.NumericWithEnglish:
                {
                    // Mixed digits and Latin letters: an exact barcode match first, then the same
                    // all-words name test.
                    if (product.ProductBarcode.Equals(search, StringComparison.OrdinalIgnoreCase))
                        return true;
                    var normalizedName = ArabicTextHelper.Normalize(product.ProductName);
                    return words.All(word => normalizedName.Contains(word));
                }
                default:
                    // Any other search type matches no row.
                    return false;
            }
        }

        public void ResetSort()
        {
            // Re-applies the default newest-first order to the shown rows.
            FilterAuditedProducts();
        }

        private void ClearSearch()
        {
            SearchText = string.Empty;
        }

        private void OnAuditsChanged(object? sender, EventArgs e)
        {
            LoadAudits();
        }

        /// <summary>تغيّر الكتالوج محلّياً يُبطل التخزين — تغيّر الكميات وحده لا.</summary>
        private void OnLocalProductsChanged(object? sender, EventArgs e)
        {
            // Quantity-only changes leave the cached catalog valid. Other edits mark it dirty and
            // invalidate it, and invalidation errors are ignored.
            if (e is ProductsChangedEventArgs { QuantityOnly: true })
                return;
            _catalogDirty = true;
            try
            {
                _productCacheService.InvalidateCache();
            }
            catch { }
        }

        internal const string NoCountsToPrintMessage =
            "لا أصناف معدودة في هذا الجرد بعد — لا نتيجة تُطبع";

        /// <summary>
        /// Stops a second print from starting while one is being prepared.
        /// </summary>
        private bool _printingResult;
        public ICommand PrintResultCommand { get; }

        private async Task PrintResultAsync()
        {
            var audit = SelectedAudit;
            if (audit == null || _printingResult)
                return;

            _printingResult = true;
            try
            {
                // A null source means nothing can be printed, and the warning says why.
                var (source, docName, caption, warning) = await PrepareResultReportAsync(audit.Id);
                if (source is null)
                {
                    DialogHelper.ShowWarning(warning, "تحذير");
                    return;
                }
                source.PreviewReport(docName, caption);
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("تعذّر تجهيز تقرير نتيجة الجرد: " + ex.Message, "خطأ");
            }
            finally
            {
                _printingResult = false;
            }
        }

        /// <summary>
        /// يجهّز تقرير نتيجة الجرد للمعاينة؛ <c>warning</c> عند تعذّر التجهيز.
        /// </summary>
        internal async Task<(ReportSource? source, string docName, string caption, string warning)>
            PrepareResultReportAsync(int auditId)
        {
            // A failed load returns the service message; a report with no counted items returns
            // NoCountsToPrintMessage.
            var (report, loadMessage) = await GatedAsync(() => _auditService.GetResultReportAsync(auditId));
            if (report is null)
                return (null, string.Empty, string.Empty, loadMessage);
            if (report.CountedItems == 0)
                return (null, string.Empty, string.Empty, NoCountsToPrintMessage);

            // Pack data is attached when pack mode is on; otherwise the report gets null.
            report.Packs = await ReportPacksAsync(report.Rows.Select(row => row.ProductId));
            // The setting is read once so the pages and the caption agree on showing values.
            var showValues = ShowPurchaseValueColumn;

            // Pages are passed to ReportSource.Whole as a factory rather than built here.
            return (ReportSource.Whole(() => StocktakeResultReportBuilder.CreatePages(report, showValues)),
                StocktakeResultReportBuilder.DocName(report),
                StocktakeResultReportBuilder.WhatsAppCaption(report, showValues),
                string.Empty);
        }

        public bool ShowPurchaseValueColumn => _auditSettings.ShowPurchaseValueColumn;

        public bool ShowEditAuditButton => _auditSettings.ShowEditAuditButton;

        public bool IsEditMode
        {
            get => _isEditMode;
            set => SetProperty(ref _isEditMode, value);
        }

        public InventoryAudit? EditingAudit
        {
            get => _editingAudit;
            set => SetProperty(ref _editingAudit, value);
        }

        private ICommand? _showHistoryCommand;
        private bool _isHistoryOpen;

        /// <summary>
        /// Setting the row also notifies HistoryTitle, which is built from it.
        /// </summary>
        public AuditProductRow? HistoryRow
        {
            get => _historyRow;
            private set { if (SetProperty(ref _historyRow, value)) OnPropertyChanged(nameof(HistoryTitle)); }
        }
        private AuditProductRow? _historyRow;

        public bool IsHistoryOpen
        {
            get => _isHistoryOpen;
            set => SetProperty(ref _isHistoryOpen, value);
        }

        /// <summary>ترويسة نافذة سجلّ عدّات المنتج.</summary>
        public string HistoryTitle =>
            HistoryRow is null ? string.Empty
            : $"عدّات «{HistoryRow.ProductName}» ({StocktakeProgressRules.N(HistoryRow.HistoryCount)}) — الأحدث أعلى";

        /// <summary>نافذة عدّات المنتج السابقة.</summary>
        public ICommand ShowHistoryCommand =>
            _showHistoryCommand ??= new RelayCommand(
                p => ShowHistory(p as AuditProductRow),
                p => p is AuditProductRow r && r.HasMoreHistory);

        /// <summary>السجلّ محمَّلٌ مع الصفّ — لا طلب إضافيّ.</summary>
        public void ShowHistory(AuditProductRow? row)
        {
            // Rows without earlier counts are ignored, matching the command's CanExecute; the
            // history is already loaded with the row.
            if (row is null || !row.HasMoreHistory) return;
            HistoryRow = row;
            IsHistoryOpen = true;
        }

        public void CloseHistory() => IsHistoryOpen = false;

        /// <summary>
        /// تحديث حيّ يحدّث الصفوف القائمة في مكانها؛ يعيد <c>false</c> إن لم يكن هناك صفوف.
        /// </summary>
        private bool TryIncrementalRefresh(
            List<InventoryAuditItem> items,
            Dictionary<int, Product> productsDict,
            Dictionary<int, IReadOnlyList<StocktakeReplacedCount>> replacedByItem,
            Shared.Services.StocktakeMergeState merge)
        {
            // With no rows there is nothing to update in place, so the caller does a full rebuild.
            if (_allProducts.Count == 0)
                return false;

            // Existing rows keyed by audit item Id, not by product id.
            var existing = new Dictionary<int, AuditProductRow>(_allProducts.Count);
            foreach (var row in _allProducts)
                existing[row.Id] = row; // Id = معرّف بند الجرد

            var result = new List<AuditProductRow>(items.Count);
            foreach (var item in items)
            {
                productsDict.TryGetValue(item.ProductId, out var product);
                replacedByItem.TryGetValue(item.Id, out var replaced);

                // A known item updates its row object in place so bindings stay; a new item gets a
                // fresh row.
                if (existing.TryGetValue(item.Id, out var row))
                {
                    row.UpdateFrom(product, item, replaced);
                }
                else
                {
                    row = product is not null
                        ? AuditProductRow.FromAuditedItem(product, item)
                        : AuditProductRow.FromAuditedItemOnly(item);
                    if (replaced is not null)
                        row.AttachReplaced(replaced);
                }
                // Merge and pack data are re-attached on every row since either may have changed.
                AttachMerge(row, merge, product);
                result.Add(row);
            }

            // The list is replaced with the result in the service's item order, so rows whose item
            // disappeared drop out.
            _allProducts.Clear();
            _allProducts.AddRange(result);
            return true;
        }

        private void AttachMerge(AuditProductRow row, Shared.Services.StocktakeMergeState merge, Product? product)
        {
            // Passes the host and absorbed merge data for the product plus the live catalog
            // quantity (null when the product is not in the catalog), then reapplies the cached
            // pack.
            row.AttachMerge(merge.MergedInto(row.ProductId), merge.Absorbed(row.ProductId),
                product?.Quantity);
            ApplyPack(row);
        }

        /// <summary>
        /// يواءم <paramref name="shown"/> مع <paramref name="wanted"/> بالفروق
        /// فقط: إزالة الغريب وإدراج الناقص وإعادة ترتيب ما تغيّر موقعه. الصفّ
        /// المُبقى يبقى الكائن ذاته.
        /// </summary>
        internal static void SyncRows(
            ObservableCollection<AuditProductRow> shown,
            List<AuditProductRow> wanted)
        {
            // Pass one removes every shown row that is not wanted, walking from the end so indexes
            // stay valid.
            var wantedSet = new HashSet<AuditProductRow>(wanted);
            for (int i = shown.Count - 1; i >= 0; i--)
            {
                if (!wantedSet.Contains(shown[i]))
                    shown.RemoveAt(i);
            }
            // Pass two walks the wanted order: a row already in place is kept, one found further
            // down is moved up, and a missing one is inserted. Example: shown A,B,C and wanted
            // C,A: B is removed, then C at index 1 moves to 0, giving C,A.
            for (int i = 0; i < wanted.Count; i++)
            {
                if (i < shown.Count && ReferenceEquals(shown[i], wanted[i]))
                    continue;
                int found = -1;
                // Only positions after i are searched, because everything before i already
                // matches.
                for (int j = i + 1; j < shown.Count; j++)
                {
                    if (ReferenceEquals(shown[j], wanted[i]))
                    {
                        found = j;
                        break;
                    }
                }
                if (found >= 0)
                    shown.Move(found, i);
                else
                    shown.Insert(i, wanted[i]);
            }
        }

        /// <summary>تحديث صامت للاختبار: لا يعمل إن كان تحديث قائماً.</summary>
        internal async Task RefreshSilentlyForTestAsync()
        {
            // Same guard and flag as the timers, but exceptions reach the caller.
            var audit = SelectedAudit;
            if (audit == null || _isRefreshing)
                return;
            try
            {
                _isRefreshing = true;
                await LoadAuditProductsAsync(audit.Id, silent: true);
            }
            finally
            {
                _isRefreshing = false;
            }
        }

        private string _legacyNoticeText = string.Empty;

        public string LegacyNoticeText
        {
            get => _legacyNoticeText;
            private set => SetProperty(ref _legacyNoticeText, value);
        }

        private string _legacyButtonText = string.Empty;

        public string LegacyButtonText
        {
            get => _legacyButtonText;
            private set => SetProperty(ref _legacyButtonText, value);
        }

        /// <summary>
        /// 0 means no notice, 1 pending items with an apply button, 2 only an auto-applied report;
        /// HasLegacyNotice and HasPendingLegacy derive from it.
        /// </summary>
        private int _legacyNoticeKind;

        public int LegacyNoticeKind
        {
            get => _legacyNoticeKind;
            private set
            {
                if (!SetProperty(ref _legacyNoticeKind, value)) return;
                OnPropertyChanged(nameof(HasLegacyNotice));
                OnPropertyChanged(nameof(HasPendingLegacy));
            }
        }

        /// <summary>هل يظهر إشعار العدّات القديمة.</summary>
        public bool HasLegacyNotice => _legacyNoticeKind != 0;

        public bool HasPendingLegacy => _legacyNoticeKind == 1;

        /// <summary>
        /// Exact item ids left for manual applying, passed unchanged to ApplyAllAuditsAsync.
        /// </summary>
        private List<int> _pendingLegacyIds = new();

        private void ClearLegacyNotice()
        {
            LegacyNoticeKind = 0;
            LegacyNoticeText = string.Empty;
            LegacyButtonText = string.Empty;
            _pendingLegacyIds = new List<int>();
        }

        /// <summary>
        /// عند فتح جردٍ مفتوح: تُطابَق العدّات القديمة ذات المطابقة الكاملة بصمت،
        /// ويُعرض المتبقّي للمراجعة.
        /// </summary>
        private async Task RunLegacyAutoApplyAsync(int auditId)
        {
            // The previous audit's notice is cleared before anything else.
            ClearLegacyNotice();
            LegacyAutoApplyOutcome outcome;
            try
            {
                // Uses WriteService directly, outside the gate; any exception simply leaves manual
                // applying available.
                outcome = await WriteService.AutoApplyLegacyAsync(auditId);
            }
            catch (Exception)
            {
                return; // تعذّر الحساب — المراجعة اليدوية متاحة.
            }
            // The outcome is dropped if the user moved to another audit while it ran.
            if (SelectedAudit?.Id != auditId)
                return; // الجرد تغيّر أثناء الحساب.

            // Rows and progress reload, with a forced rebuild, only when something was applied.
            if (outcome.Applied > 0)
            {
                _loadedItemsSignature = null;
                await LoadAuditProductsAsync(auditId, silent: true);
                await RefreshProgressAsync(auditId);
            }
            // البنود المتبقّية بهويّاتها الصريحة.
            _pendingLegacyIds = outcome.PendingItemIds.ToList();
            // Pending items take priority in the notice; the applied-only notice shows only when
            // nothing is pending.
            if (outcome.Pending > 0)
            {
                LegacyNoticeText = StocktakeProgressRules.LegacyPendingText(outcome.Pending, outcome.Applied);
                LegacyButtonText = StocktakeProgressRules.LegacyApplyButtonText(outcome.Pending);
                LegacyNoticeKind = 1;
            }
            else if (outcome.Applied > 0)
            {
                LegacyNoticeText = StocktakeProgressRules.LegacyAutoAppliedText(outcome.Applied);
                LegacyNoticeKind = 2;
            }
            // A lost connection still shows what was computed and adds a warning.
            if (outcome.ConnectionLost)
                DialogHelper.ShowWarning(
                    "تعذّر الوصول إلى قاعدة البيانات أثناء مطابقة العدّات القديمة — تحقّق من الاتصال ثم أعد فتح الجرد.",
                    "تحذير");
        }

        private ICommand? _applyPendingLegacyCommand;
        /// <summary>
        /// Enabled only with pending items and while not busy.
        /// </summary>
        public ICommand ApplyPendingLegacyCommand =>
            _applyPendingLegacyCommand ??= new RelayCommand(
                async _ => await ApplyPendingLegacyAsync(),
                _ => HasPendingLegacy && !IsBusy);

        private async Task ApplyPendingLegacyAsync()
        {
            var audit = SelectedAudit;
            // Nothing to do without an audit or pending ids.
            if (audit == null || _pendingLegacyIds.Count == 0) return;
            if (!DialogHelper.ConfirmDestructive(
                    StocktakeProgressRules.LegacyApplyConfirmText(_pendingLegacyIds.Count),
                    "مطابقة العدّات القديمة", "طابقها"))
                return;

            // Applies exactly the stored pending ids. On success the notice is cleared and the
            // table and progress reload with a forced rebuild.
            var (success, message, _) = await WriteService.ApplyAllAuditsAsync(audit.Id, _pendingLegacyIds);
            if (!success) { DialogHelper.ShowError(message, "خطأ"); return; }
            DialogHelper.ShowSuccess(message, "نجح");
            ClearLegacyNotice();
            _loadedItemsSignature = null;
            await LoadAuditProductsAsync(audit.Id, silent: true);
            await RefreshProgressAsync(audit.Id);
        }

        /// <summary>
        /// Largest pack per product for the current audit. _packsAsked records every id already
        /// queried, including ones without a pack, and _packsAuditId says which audit the cache
        /// belongs to.
        /// </summary>
        private readonly Dictionary<int, LargestPack> _packs = new();
        private readonly HashSet<int> _packsAsked = new();
        private int? _packsAuditId;

        private void ApplyPack(AuditProductRow row)
        {
            // Rows without a cached pack get 0 units and no name.
            if (_packs.TryGetValue(row.ProductId, out var pack))
                row.SetPack(pack.Units, pack.Name);
            else
                row.SetPack(0, null);
        }

        /// <summary>
        /// يجلب الكرتون لمنتجات لم يُسأل عنها بعد فقط، ويُمسح التخزين مع تبدّل الجرد.
        /// </summary>
        private async Task EnsurePacksAsync(IEnumerable<int> productIds)
        {
            // With pack mode off, nothing is fetched.
            if (!PackQuantityMode.On)
                return;
            var auditId = SelectedAudit?.Id;
            // Switching audits empties both caches.
            if (_packsAuditId != auditId)
            {
                _packs.Clear();
                _packsAsked.Clear();
                _packsAuditId = auditId;
            }
            // Only ids never asked before are queried, each once.
            var missing = productIds.Where(id => !_packsAsked.Contains(id)).Distinct().ToList();
            if (missing.Count == 0)
                return;

            // الاستعلام يجري في خيطٍ خلفيّ بنطاقٍ خاصّ به.
            var packs = await Task.Run(async () =>
            {
                // The query runs on a pool thread with its own scope, separate from the gated
                // service.
                using var scope = App.ServiceProvider.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IProductService>();
                return await service.GetLargestPacksAsync(missing);
            });
            // All queried ids are marked asked after success, so products without a pack are not
            // queried again; a query that throws marks none, so they are retried.
            foreach (var id in missing) _packsAsked.Add(id);
            foreach (var pack in packs)
                _packs[pack.Key] = pack.Value;
        }

        /// <summary>
        /// يحدّث كرتونات كل الصفوف المحمّلة.
        /// </summary>
        private async Task RefreshPacksAsync()
        {
            try
            {
                if (!PackQuantityMode.On)
                    return;
                // Fetches missing packs for every loaded row, then reapplies packs on all rows.
                await EnsurePacksAsync(_allProducts.Select(r => r.ProductId));
                foreach (var row in _allProducts)
                    ApplyPack(row);
            }
            catch (Exception)
            {
                // الكرتونات للعرض فقط — خطأ الجلب يترك الجدول كما هو.
            }
        }

        /// <summary>
        /// كرتون المنتج المعدود إن وُجد كرتونٌ من وحدتين فأكثر، وإلا لا شيء.
        /// </summary>
        private async Task<LargestPack?> PackForAsync(int productId)
        {
            if (!PackQuantityMode.On)
                return null;
            try
            {
                await EnsurePacksAsync(new[] { productId });
            }
            catch (Exception)
            {
                return null;
            }
            // Only packs of two or more units count, and a failed fetch returns no pack.
            return _packs.TryGetValue(productId, out var pack) && pack.Units >= 2
                ? pack
                : null;
        }

        /// <summary>كرتونات عدّة منتجات دفعةً واحدة.</summary>
        private async Task<IReadOnlyDictionary<int, LargestPack>> PacksForAsync(IReadOnlyCollection<int> productIds)
        {
            if (!PackQuantityMode.On || productIds.Count == 0)
                return new Dictionary<int, LargestPack>();
            try
            {
                await EnsurePacksAsync(productIds);
            }
            catch (Exception)
            {
                // تحسينٌ لا شرطٌ للبحث — المنتج يظهر بلا كرتون.
            }
            // Returns only ids that have a cached pack, each once.
            return productIds.Distinct().Where(_packs.ContainsKey).ToDictionary(id => id, id => _packs[id]);
        }

        /// <summary>كرتونات منتجات التقرير.</summary>
        private async Task<IReadOnlyDictionary<int, LargestPack>?> ReportPacksAsync(IEnumerable<int> productIds)
        {
            // Null, not an empty map, when pack mode is off.
            if (!PackQuantityMode.On)
                return null;
            var ids = productIds.Distinct().ToList();
            return await PacksForAsync(ids);
        }

        /// <summary>
        /// يُسلسل عمليات قاعدة البيانات حتى لا تتداخل على السياق ذاته.
        /// </summary>
        private readonly SemaphoreSlim _dbGate = new(1, 1);

        /// <summary>
        /// One permit: each wrapped call waits until the previous one has finished, and the permit
        /// is released in finally even if the work throws. The gate is not re-entrant, so work
        /// passed here must not call GatedAsync itself.
        /// </summary>
        private async Task<T> GatedAsync<T>(Func<Task<T>> work)
        {
            await _dbGate.WaitAsync();
            try { return await work(); }
            finally { _dbGate.Release(); }
        }

        public ObservableCollection<AuditListRow> AuditRows { get; } = new();

        public AuditListRow? SelectedAuditRow
        {
            get => _selectedAuditRow;
            set
            {
                if (!SetProperty(ref _selectedAuditRow, value))
                    return;
                // Choosing a row selects its audit only when the audit differs, so syncing the row
                // to the current audit does not reload it.
                if (value != null && SelectedAudit?.Id != value.Id)
                    SelectedAudit = value.Audit;
            }
        }

        public bool IsAuditFormVisible
        {
            get => _isAuditFormVisible;
            set => SetProperty(ref _isAuditFormVisible, value);
        }

        /// <summary>
        /// Total audits and how many are open, or a no-audits text.
        /// </summary>
        public string AuditsCountText => Audits.Count == 0
            ? "لا جرودات بعد"
            : StocktakeProgressRules.N(Audits.Count) + " جرودات · المفتوحة "
              + StocktakeProgressRules.N(Audits.Count(a => a.IsOpen));

        public event EventHandler? RequestFocusAuditName;

        public ICommand NewAuditCommand =>
            _newAuditCommand ??= new RelayCommand(_ => NewAudit());

        public ICommand OpenAuditCommand =>
            _openAuditCommand ??= new RelayCommand(p =>
            {
                if (p is AuditListRow row)
                    SelectedAudit = row.Audit;
            });

        /// <summary>
        /// Clearing the selection returns to the list through OnSelectionChanged.
        /// </summary>
        public ICommand BackToListCommand =>
            _backToListCommand ??= new RelayCommand(
                _ => SelectedAudit = null,
                _ => IsAuditSelected);

        public ICommand RenameAuditCommand =>
            _renameAuditCommand ??= new RelayCommand(
                _ =>
                {
                    var audit = SelectedAudit;
                    if (audit == null)
                        return;
                    // The form is filled for the current audit and the audit is then deselected,
                    // so editing happens from the list view.
                    EditAudit(audit);
                    SelectedAudit = null;
                },
                _ => IsAuditSelected);

        private void NewAudit()
        {
            IsEditMode = false;
            EditingAudit = null;
            AuditDate = DateTime.Today;
            // The default name is built from the current time and the existing names.
            AuditName = StocktakeProgressRules.DefaultAuditName(DateTime.Now, Audits.Select(a => a.AuditName));
            IsAuditFormVisible = true;
            RequestFocusAuditName?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>يواءم صفوف قائمة الجرودات مع الجرودات المحمّلة ثم يملأ ملخّصاتها.</summary>
        private async Task SyncAuditRowsAsync()
        {
            // Existing rows by audit id; a row is reused only if it wraps the very same audit
            // object, otherwise a new row replaces it.
            var byId = AuditRows.ToDictionary(r => r.Id);
            var wanted = Audits
                .Select(a => byId.TryGetValue(a.Id, out var row) && ReferenceEquals(row.Audit, a)
                    ? row
                    : new AuditListRow(a))
                .ToList();

            // Rows not wanted are removed from the end backwards.
            for (int i = AuditRows.Count - 1; i >= 0; i--)
            {
                if (!wanted.Contains(AuditRows[i]))
                    AuditRows.RemoveAt(i);
            }
            // Same ordering pass as SyncRows, but the position is found with IndexOf, and every
            // row, whether kept or moved, refreshes its header.
            for (int i = 0; i < wanted.Count; i++)
            {
                if (i < AuditRows.Count && ReferenceEquals(AuditRows[i], wanted[i]))
                {
                    wanted[i].RefreshHeader();
                    continue;
                }
                int found = AuditRows.IndexOf(wanted[i]);
                if (found >= 0)
                    AuditRows.Move(found, i);
                else
                    AuditRows.Insert(i, wanted[i]);
                wanted[i].RefreshHeader();
            }
            OnPropertyChanged(nameof(AuditsCountText));

            var selectedId = SelectedAudit?.Id;
            // The field is set directly and notified, so the setter does not reselect an audit
            // from a row.
            _selectedAuditRow = selectedId.HasValue
                ? AuditRows.FirstOrDefault(r => r.Id == selectedId.Value)
                : null;
            OnPropertyChanged(nameof(SelectedAuditRow));

            // Summaries come from one overview call. Rows without an entry get null, and a failure
            // leaves the rows without summaries.
            try
            {
                var overview = (await GatedAsync(() => _auditService.GetAuditsOverviewAsync()))
                    .ToDictionary(o => o.AuditId);
                foreach (var row in AuditRows)
                    row.Apply(overview.TryGetValue(row.Id, out var o) ? o : null);
            }
            catch (Exception)
            {
                // الملخّصات للعرض فقط.
            }
        }

        public string AuditTitle => SelectedAudit?.AuditName ?? string.Empty;

        /// <summary>
        /// Invariant culture keeps the date digits and format fixed whatever the UI culture is.
        /// </summary>
        public string AuditDateText => SelectedAudit != null
            ? "بدأ " + SelectedAudit.AuditDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : string.Empty;

        public bool IsSelectedOpen => SelectedAudit?.IsOpen ?? false;

        public string AuditStatusText => SelectedAudit == null
            ? string.Empty
            : SelectedAudit.IsOpen ? "مفتوح" : "مغلق";

        public int CountedCount
        {
            get => _countedCount;
            private set => SetProperty(ref _countedCount, value);
        }

        public int RemainingCount
        {
            get => _remainingCount;
            private set => SetProperty(ref _remainingCount, value);
        }

        public string ProgressText => StocktakeProgressRules.ProgressText(CountedCount, RemainingCount);

        public string RemainingText => StocktakeProgressRules.RemainingText(CountedCount, RemainingCount);

        public double ProgressFraction => StocktakeProgressRules.Fraction(CountedCount, RemainingCount);

        public string RemainingButtonText => StocktakeProgressRules.RemainingButtonText(RemainingCount);

        /// <summary>
        /// تحديث تقدّم الجرد — الأعداد تُجلَب في الخلفية، ولا تُكتب إن تغيّر الجرد أثناءها.
        /// </summary>
        private async Task RefreshProgressAsync(int auditId)
        {
            // Pack refresh starts without waiting; packs are display-only.
            _ = RefreshPacksAsync();
            try
            {
                var progress = await GatedAsync(() => _auditService.GetProgressAsync(auditId));
                // Counts for an audit no longer selected are discarded.
                if (SelectedAudit?.Id != auditId)
                    return;
                CountedCount = progress.CountedItems;
                RemainingCount = progress.RemainingProducts;
            }
            catch (Exception)
            {
                // يبقى العرض بالأعداد السابقة.
            }
            // Derived texts are notified even after a failure and show the counts already held.
            NotifyProgress();
        }

        private void NotifyProgress()
        {
            OnPropertyChanged(nameof(ProgressText));
            OnPropertyChanged(nameof(RemainingText));
            OnPropertyChanged(nameof(ProgressFraction));
            OnPropertyChanged(nameof(RemainingButtonText));
        }

        private void NotifyHeader()
        {
            OnPropertyChanged(nameof(AuditTitle));
            OnPropertyChanged(nameof(AuditDateText));
            OnPropertyChanged(nameof(IsSelectedOpen));
            OnPropertyChanged(nameof(AuditStatusText));
        }

        private void OnSelectionChanged(InventoryAudit? audit)
        {
            NotifyHeader();
            // Leaving an audit closes suggestions, clears the search, cancels an open count card,
            // zeroes progress, drops the legacy notice and re-syncs the list rows.
            if (audit == null)
            {
                CloseSearchResults();
                SearchText = string.Empty;
                if (_countCard != null && _countCard.IsVisible)
                    _countCard.Cancel();
                CountedCount = 0;
                RemainingCount = 0;
                NotifyProgress();
                ClearLegacyNotice();
                _ = SyncAuditRowsAsync();
                return;
            }

            // Opening an audit hides the form, zeroes progress until fresh counts arrive, and runs
            // legacy auto-apply only for open audits.
            IsAuditFormVisible = false;
            CountedCount = 0;
            RemainingCount = 0;
            NotifyProgress();
            _ = RefreshProgressAsync(audit.Id);
            if (audit.IsOpen)
                _ = RunLegacyAutoApplyAsync(audit.Id);
            else
                ClearLegacyNotice();
            RequestFocusSearchBox?.Invoke(this, EventArgs.Empty);
        }

        public bool ShowProductEditButton => _inventorySettings.ShowEditProductButton;

        public bool ShowBarcodeColumn => _inventorySettings.ShowBarcodeColumn;

        public bool ShowPurchasePriceUnderName =>
            _inventorySettings.ShowPurchasePriceColumn && _auditSettings.ShowPurchaseValueColumn;

        /// <summary>
        /// Both edit commands need a live product behind the row.
        /// </summary>
        public ICommand EditProductDataCommand =>
            _editProductDataCommand ??= new RelayCommand(
                async p => await EditProductDataAsync(p as AuditProductRow),
                p => p is AuditProductRow r && r.HasLiveProduct);

        public ICommand EditBarcodesCommand =>
            _editBarcodesCommand ??= new RelayCommand(
                async p => await EditBarcodesAsync(p as AuditProductRow),
                p => p is AuditProductRow r && r.HasLiveProduct);

        /// <summary>
        /// When set, replaces the modal product editor; BarcodesEditorForTest does the same for
        /// barcodes and returns whether anything changed.
        /// </summary>
        internal Func<Product, bool>? ProductEditorForTest { get; set; }

        internal Func<Product, List<ProductVariant>, bool>? BarcodesEditorForTest { get; set; }

        private static async Task<(Product? product, List<ProductVariant> variants)> LoadFreshAsync(int productId, bool withVariants)
        {
            // Reads the product in a fresh scope, separate from the cached catalog. Variants are
            // loaded only on request and only when the product exists.
            using var scope = App.ServiceProvider.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IProductService>();
            var product = await service.GetProductByIdAsync(productId);
            var variants = withVariants && product != null
                ? await service.GetProductVariantsAsync(productId)
                : new List<ProductVariant>();
            return (product, variants);
        }

        /// <summary>تعديل بيانات المنتج من صفّ الجرد، ثم إعادة تسعير العدّة إن تغيّر السعر.</summary>
        private async Task EditProductDataAsync(AuditProductRow? row)
        {
            var audit = SelectedAudit;
            if (row == null || audit == null)
                return;
            try
            {
                var (product, _) = await LoadFreshAsync(row.ProductId, withVariants: false);
                // A missing or inactive product cannot be edited; the row is reloaded so the
                // screen reflects its state.
                if (product == null || !product.IsActive)
                {
                    DialogHelper.ShowWarning(StocktakeRules.GoneFromInventoryText(row.ProductName), "تحذير");
                    await ReloadAfterProductEditAsync(row.ProductId);
                    return;
                }

                // Prices before editing are kept to detect a change afterwards.
                var buyBefore = product.PurchasePrice;
                var sellBefore = product.SalePrice;
                // Pending merges are cleared and _editingFromHere is set so merges made in the
                // editor are queued; the flag is reset in finally even if the editor throws.
                _pendingMerges.Clear();
                _editingFromHere = true;
                try
                {
                    if (ProductEditorForTest != null)
                    {
                        ProductEditorForTest(product);
                    }
                    else
                    {
                        new ProductDialog(product) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
                        InventoryScreen.NotifyDialogClosed();
                    }
                }
                finally
                {
                    _editingFromHere = false;
                }

                // Only an open audit gets its count repriced.
                if (audit.IsOpen)
                    await RepriceCountAfterEditAsync(audit.Id, row.ProductId, row.ProductName, buyBefore, sellBefore);
                // Reprice first, then reload rows, then ask about recounts, so the recount prompt
                // reads the reloaded rows.
                await ReloadAfterProductEditAsync(row.ProductId);
                await AskRecountAfterMergeAsync();
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("تعذّر فتح بيانات المنتج: " + ex.Message, "خطأ");
            }
        }

        private static async Task RepriceCountAfterEditAsync(int auditId, int productId, string name, decimal buyBefore, decimal sellBefore)
        {
            // Re-reads the product after editing; a deleted or deactivated product is skipped.
            var (after, _) = await LoadFreshAsync(productId, withVariants: false);
            if (after == null || !after.IsActive)
                return;

            bool buyChanged = StocktakeProductLine.PriceDiffers(after.PurchasePrice, buyBefore);
            bool sellChanged = StocktakeProductLine.PriceDiffers(after.SalePrice, sellBefore);
            // Nothing to do when neither price differs according to
            // StocktakeProductLine.PriceDiffers.
            if (!buyChanged && !sellChanged)
                return;

            using var scope = App.ServiceProvider.CreateScope();
            // The flags tell the service which prices changed. Only an error produces a warning,
            // which uses the new name, or the row's name when that is blank.
            var result = await scope.ServiceProvider.GetRequiredService<IInventoryAuditService>()
                .RepriceCountAsync(auditId, productId, buyChanged, sellChanged);
            if (result.Error != null)
            {
                DialogHelper.ShowWarning(StocktakeProductLine.RepriceFailedText(
                    string.IsNullOrWhiteSpace(after.Name) ? name : after.Name, result.Error), "تحذير");
            }
        }

        /// <summary>تعديل باركودات المنتج من صفّ الجرد.</summary>
        private async Task EditBarcodesAsync(AuditProductRow? row)
        {
            var audit = SelectedAudit;
            if (row == null || audit == null)
                return;
            try
            {
                var (product, variants) = await LoadFreshAsync(row.ProductId, withVariants: true);
                if (product == null || !product.IsActive)
                {
                    DialogHelper.ShowWarning(StocktakeRules.GoneFromInventoryText(row.ProductName), "تحذير");
                    await ReloadAfterProductEditAsync(row.ProductId);
                    return;
                }

                _pendingMerges.Clear();
                _editingFromHere = true;
                bool changed;
                try
                {
                    if (BarcodesEditorForTest != null)
                    {
                        changed = BarcodesEditorForTest(product, variants);
                    }
                    else
                    {
                        var dialog = new ProductBarcodesDialog(product, variants)
                        {
                            Owner = System.Windows.Application.Current.MainWindow
                        };
                        dialog.ShowDialog();
                        InventoryScreen.NotifyDialogClosed();
                        changed = dialog.HasChanges;
                    }
                }
                finally
                {
                    _editingFromHere = false;
                }

                // An unchanged dialog ends here without a reload or recount prompt.
                if (!changed)
                    return;
                await ReloadAfterProductEditAsync(row.ProductId);
                await AskRecountAfterMergeAsync();
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("تعذّر فتح باركودات الصنف: " + ex.Message, "خطأ");
            }
        }

        /// <summary>دمجٌ من هذه الشاشة يُجمَع ويُسأل عنه بعد إغلاق المحرّر؛ ودمجٌ من خارجها يُنبَّه عنه.</summary>
        private void OnProductMerged(object? sender, ProductMergedEventArgs e)
        {
            // Merges coming from phones are not handled here.
            if (e.FromPhone)
                return;
            // While an editor from this screen is open, merges are queued for
            // AskRecountAfterMergeAsync; otherwise every open audit is warned without waiting.
            if (_editingFromHere)
            {
                _pendingMerges.Add((e.HostProductId, e.AbsorbedName, e.MovedQuantity));
                return;
            }
            _ = NoticeMergeOutsideAsync(e);
        }

        /// <summary>صنفٌ معدود تغيّر رصيده بالدمج — يُعرض إعادة عدّه.</summary>
        private async Task AskRecountAfterMergeAsync()
        {
            var audit = SelectedAudit;
            // The queue is copied and cleared first, so it is empty on return whatever happens
            // next.
            var merges = _pendingMerges.ToList();
            _pendingMerges.Clear();
            // Prompts only for an open selected audit.
            if (audit == null || !audit.IsOpen || merges.Count == 0)
                return;

            // One prompt per host product; hosts with no count, no row or no live stock are
            // skipped.
            foreach (var group in merges.GroupBy(m => m.HostId))
            {
                var current = ExistingFromRows(group.Key);
                if (current is null)
                    continue;
                var row = _allAuditedProducts.FirstOrDefault(r => r.ProductId == group.Key);
                var live = await GatedAsync(() => _auditService.GetLiveStockAsync(group.Key));
                if (!live.HasValue || row == null)
                    continue;

                // Stock before the merges is live stock minus every quantity moved into this host;
                // for example, live 30 after moves of 8 and 4 gives 18.
                var before = live.Value - group.Sum(m => m.Moved);
                if (DialogHelper.ShowQuestion(
                        StocktakeProductLine.MergedAfterCountText(row.ProductName, before, live.Value, current.Quantity),
                        "تغيّر رصيد صنفٍ معدود", "أعد عدّه الآن", "لاحقاً"))
                {
                    await CountProductAsync(group.Key, row.ProductName, row.ProductBarcode, false);
                }
            }
        }

        /// <summary>دمجٌ خارج الجرد على صنفٍ معدودٍ في جردٍ مفتوح — تنبيه لكلّ جرد.</summary>
        private static async Task NoticeMergeOutsideAsync(ProductMergedEventArgs e)
        {
            try
            {
                // Static and self-contained: it uses its own scope and does not pass through the
                // gate.
                using var scope = App.ServiceProvider.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IInventoryAuditService>();
                string? hostName = null;
                var audits = await service.GetAllAuditsAsync();
                // Every open audit that has a count for the host product gets its own warning.
                foreach (var audit in audits.Where(a => a.IsOpen))
                {
                    var counted = (await service.GetCountedAsync(audit.Id, new[] { e.HostProductId })).FirstOrDefault();
                    if (counted is null)
                        continue;
                    var live = await service.GetLiveStockAsync(e.HostProductId);
                    // The host name is looked up once and reused across audits.
                    if (hostName == null)
                    {
                        var host = await scope.ServiceProvider.GetRequiredService<IProductService>()
                            .GetProductByIdAsync(e.HostProductId);
                        hostName = host?.Name;
                    }
                    // Falls back to the counted item's name, then a generic label, when the host
                    // has no name.
                    var displayName = !string.IsNullOrWhiteSpace(hostName)
                        ? hostName
                        : string.IsNullOrWhiteSpace(counted.ProductName) ? "الصنف" : counted.ProductName;
                    DialogHelper.ShowWarning(StocktakeProductLine.MergedOutsideStocktakeText(
                        displayName, e.AbsorbedName, audit.AuditName, counted.Quantity, live), "تحذير");
                }
            }
            catch (Exception)
            {
                // التنبيه اختياريّ.
            }
        }

        private async Task ReloadAfterProductEditAsync(int productId)
        {
            var audit = SelectedAudit;
            if (audit == null)
                return;
            // Marks the catalog dirty and invalidates the cache so the silent load refreshes
            // products and prices, clears the signature to force a rebuild, and then highlights
            // the edited row.
            _catalogDirty = true;
            try
            {
                _productCacheService.InvalidateCache();
            }
            catch { }
            _loadedItemsSignature = null;
            await LoadAuditProductsAsync(audit.Id, silent: true);
            HighlightRow(productId);
        }
    }
}
