/*
 * Backs the cashier's shortage window: it builds one tab of ranked rows per category from a
 * background load, then keeps those rows in step with the database through a periodic sync loop
 * and explicit syncs after edits. Typing in the search box starts a debounced catalog search. The
 * search filters every tab's rows and may open a dropdown. Submitting a query or a scan either
 * reveals a listed product or inserts a new one in rank order. Submits and syncs both await the
 * current load task, so they never work on a half-built tab list. Separate semaphores make
 * quantity saves, flavour saves and submits run one at a time. Printing goes ahead only after a
 * sync has just succeeded.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Controls;
using pos_app.Data;
using pos_app.Models;
using pos_app.Screens.Inventory.Dialogs;
using pos_app.Shared.Base;
using pos_app.Shared.Behaviors;
using pos_app.Shared.Helpers;
using pos_app.Shared.Helpers.Printing;
using pos_app.Shared.Services;
using pos_app.Shared.Services.Diagnostics;
using Microsoft.Extensions.DependencyInjection;

namespace pos_app.Screens.Sales.Dialogs
{
    /// <summary>
    /// Created with its owning window. The constructor starts the first load, the fetch of move
    /// targets and the live sync loop, so all public state assumes those are already running.
    /// </summary>
    public class CashierShortagesViewModel : BaseViewModel
    {
        /// <summary>
        /// The window used as the owner of every dialog opened here. Its Closed event cancels the
        /// live sync loop.
        /// </summary>
        private readonly Window _window;

        // ـ التبويبات: واحدةٌ لكلِّ تصنيف ناقصٍ + تبويبٌ «الكل» الأول
        internal const string AllTabName = "الكل";
        /// <summary>
        /// The tab currently shown. Setting it recomputes the selection count and the move targets,
        /// because both depend on this tab's rows and category.
        /// </summary>
        private CashierShortageTab? _selectedTab;
        private int _totalCount;
        // ـ نقطة الشراء (لونُ الدائرة + الترتيب): حيّةٌ من المخزون ولا تُخزَّن
        // في القائمة — تُجهَّز في ThreadPool ثم تُستبدَل دفعةً واحدة.
        private Dictionary<int, ProductPulse>? _pulse;
        /// <summary>اختبار: بدل فتح نافذة التعديل الحقيقيّة.</summary>
        internal static Action<string>? EditorOpenOverrideForTest;
        /// <summary>اختبار: بدل فتح نافذة معاينة الطباعة الحقيقيّة.</summary>
        internal static Action<List<ShortageReportRow>>? PrintPreviewOverrideForTest;
        /// <summary>
        /// Cancelled by StopLiveSync, which ends LiveLoopAsync's wait on the timer and so stops all
        /// further periodic syncs.
        /// </summary>
        private CancellationTokenSource? _liveCts;
        private Task<bool>? _syncRunning; // مزامنةٌ واحدةٌ في الوقت نفسه
        /// <summary>رسالة المنع عند تعذّر التحقّق من الحيّ قبل الطباعة.</summary>
        internal const string PrintBlockedOffline =
            "تعذّر التحقّق من قائمة النواقص على السيرفر الآن، فلم تُطبع الورقة كي لا تخرج قائمةٌ قديمة فيها أصنافٌ أُزيلت."
            + "\n\nتأكّد من الاتصال بالسيرفر وأعد المحاولة.";

        /// <summary>أقصر نصٍّ يفتح القائمة المنسدلة.</summary>
        internal const int MinDropdownChars = 2;

        // ـ شريط البحث: بحثٌ شاملٌ في كلِّ الأصناف — المدرجُ يُضاء والجديدُ يُدمج في تبويبه
        private bool _hasSearchResults;
        /// <summary>
        /// The dropdown entry that Enter submits. SubmitCoreAsync uses it only when the dropdown is
        /// open for the current trimmed text.
        /// </summary>
        private CashierSearchResult? _selectedSearchResult;
        /// <summary>
        /// Null while no search filter is active. Otherwise it holds the number of matching rows
        /// across all tabs, which SearchStatusText shows.
        /// </summary>
        private int? _inListCount;
        private ICommand? _clearSearchCommand;
        /// <summary>
        /// Cancels the pending debounce delay of the previous search when the text changes again.
        /// </summary>
        private CancellationTokenSource? _searchCts;
        /// <summary>
        /// Incremented by every search. After each await, a search whose captured value no longer
        /// matches drops its results, so only the latest keystroke's search changes the screen.
        /// </summary>
        private int _searchGeneration;
        private HashSet<int>? _listFilterIds;          // null = لا فلترة (لا بحث نشطٌ في القائمة)
        /// <summary>
        /// Set through ??= only at the first non-empty query, so tab switches made by the filter
        /// later do not overwrite it. SubmitCoreAsync clears it so the revealed tab stays selected.
        /// </summary>
        private CashierShortageTab? _tabBeforeSearch;  // تبويبٌ عاديٌّ يُعاد عند مسح البحث
        /// <summary>
        /// SubmitCoreAsync compares this with the trimmed search text, so a dropdown left from an
        /// earlier query is never submitted as if it belonged to the new one.
        /// </summary>
        private string? _resultsFor;                   // نصُّ الاستعلام الذي حُسمت نتيجتُه
        /// <summary>
        /// Reset by every change to the text and by ReopenSearchResults.
        /// </summary>
        private bool _dropdownDismissed;               // أغلقها Esc لهذا النصّ

        // ـ «التحديد»: العمود الأول يُحدِّد الصفوف للطباعة المباشرة الفوريّة
        // ـ نقل الأصناف جماعياً إلى تصنيفٍ جديد / تصنيفٍ آخر
        // ـ الإجراءات الفرديّة من عمود الإجراء (بطاقة الصنف / إزالة من الناقص)

        private int _selectedCount;
        /// <summary>
        /// RefreshSelectionCount writes this field directly and raises the change itself. Going
        /// through the setter would run its select-or-deselect loop over every row.
        /// </summary>
        private bool _isAllSelected;
        private ICommand? _clearSelectionCommand;
        private ICommand? _printSelectedCommand;
        /// <summary>
        /// Set back to null by RefreshMoveTargets when the chosen category is no longer offered,
        /// and cleared before each move starts.
        /// </summary>
        private Category? _moveTarget;
        private ICommand? _moveSelectedCommand;
        /// <summary>
        /// Guards against a second bulk move starting while one is still running.
        /// </summary>
        private bool _moving;
        private ICommand? _editProductCommand;
        private ICommand? _removeShortageCommand;

        // ـ ظهور الصنف عند إدراجه/إعادته
        private CashierShortageRow? _highlighted;
        /// <summary>
        /// Each Highlight call takes a new value. A stale 1800 ms timer then sees a mismatch and
        /// leaves the newer highlight alone.
        /// </summary>
        private int _highlightGeneration;

        // ـ إعلانٌ بارزٌ تحت الشريط: الثقة المرئيّة (رقم الصف) + تحذير المكرَّر/غير الموجود
        private ShortageNoticeKind _searchNoticeKind;
        /// <summary>
        /// Bumped by both SetNotice and ClearSearchNotice, so a pending 3-second auto-clear from an
        /// older notice never wipes a newer one.
        /// </summary>
        private int _noticeGeneration;

        /// <summary>حفظ كميّة الطلب المخصَّصة للصنف في القاعدة (ReorderBoxes).</summary>
        internal void OnReorderBoxesChanged(CashierShortageRow row) => LastReorderBoxesSave = SaveReorderBoxesAsync(row);

        /// <summary>
        /// Makes SaveReorderBoxesAsync calls run one after another, so quick successive edits reach
        /// the database in order.
        /// </summary>
        private readonly SemaphoreSlim _boxesLock = new(1, 1);

        /// <summary>آخر حفظ للكميّة المخصَّصة — للاختبار.</summary>
        internal Task LastReorderBoxesSave { get; private set; } = Task.CompletedTask;

        /// <summary>
        /// Does the database work on the thread pool with its own context, then reports the
        /// outcome. A false result shows a warning that the product may be gone, and an exception
        /// shows an error. The lock is released in every case.
        /// </summary>
        private async Task SaveReorderBoxesAsync(CashierShortageRow row)
        {
            var productId = row.Product.Id;
            // Rows without a positive product id are never saved. The same guard appears in the
            // flavour, barcode, edit and remove paths.
            if (productId <= 0) return;

            await _boxesLock.WaitAsync();
            try
            {
                // Read only after the lock is held. When several saves are queued, each one writes
                // the value current at its turn rather than the value from when it was triggered.
                var boxes = row.Item.ReorderBoxes;
                // A fresh context inside Task.Run keeps Entity Framework work off the UI thread
                // and unshared with any other operation.
                var saved = await Task.Run(async () =>
                {
                    await using var ctx = ShortageListLoader.NewAppContext();
                    return await new ShortageService(ctx).SetReorderBoxesAsync(productId, boxes);
                });
                if (!saved)
                {
                    DialogHelper.ShowWarning(
                        $"تعذّر حفظ الكمية المطلوبة لـ«{row.Item.Name}» — لعلّ الصنف حُذف من جهازٍ آخر.",
                        "تحذير");
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("تعذّر حفظ الكمية المطلوبة:\n" + ex.Message, "خطأ");
            }
            finally
            {
                // Released in finally so that a failed save never blocks the saves queued behind
                // it.
                _boxesLock.Release();
            }
        }
        #region العرض

        /// <summary>
        /// The latest full load. Submits and syncs await it before touching Tabs, and ReloadAsync
        /// replaces it so later awaits wait for the new load.
        /// </summary>
        private Task _loadTask = Task.CompletedTask;
        /// <summary>
        /// Category names in the loader's order. TabOrder uses it to place tabs created later in
        /// the same order a full load would give.
        /// </summary>
        private List<string> _categoryOrder = new();

        public ObservableCollection<CashierShortageTab> Tabs { get; } = new();

        /// <summary>
        /// False when the categories switch is off. Every row then goes into a single tab named
        /// AllTabName, and category moves are not detected by sync.
        /// </summary>
        private bool _showCategoryTabs = true;
        private bool _isLoading = true;
        private string _printCountText = string.Empty;

        /// <summary>يحفظ تغييرات الأنواع واحداً بعد الآخر.</summary>
        private readonly SemaphoreSlim _flavorLock = new(1, 1);

        /// <summary>آخر تفاعل طباعة — يتيح للاختبار انتظاره.</summary>
        internal Task LastPrint { get; private set; } = Task.CompletedTask;

        public bool ShowCategoryTabs
        {
            get => _showCategoryTabs;
            private set => SetProperty(ref _showCategoryTabs, value, nameof(ShowCategoryTabs));
        }

        public CashierShortageTab? SelectedTab
        {
            get => _selectedTab;
            set
            {
                // Returns early when the value did not change, which skips the recount and the
                // rebuild of move targets.
                if (!SetProperty(ref _selectedTab, value, nameof(SelectedTab))) return;
                RefreshSelectionCount();
                RefreshMoveTargets();
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                // IsEmpty depends on IsLoading, so a change to the loading flag must also announce
                // IsEmpty.
                if (SetProperty(ref _isLoading, value, nameof(IsLoading)))
                    OnPropertyChanged(nameof(IsEmpty));
            }
        }

        /// <summary>
        /// True only once loading has finished with no tabs. DropRowFromScreen removes a tab when
        /// it empties, so no tabs means no rows.
        /// </summary>
        public bool IsEmpty => !IsLoading && Tabs.Count == 0;

        public int TotalCount
        {
            get => _totalCount;
            set
            {
                if (SetProperty(ref _totalCount, value, nameof(TotalCount)))
                    OnPropertyChanged(nameof(TotalCountText));
            }
        }

        public string TotalCountText =>
            LineLinkRule.Count(TotalCount, "صنفٌ واحد", "صنفان", "أصناف", "صنفاً");

        /// <summary>
        /// Bound to the print-count box. It is parsed only when PrintAsync runs.
        /// </summary>
        public string PrintCountText
        {
            get => _printCountText;
            set => SetProperty(ref _printCountText, value, nameof(PrintCountText));
        }

        public ICommand PrintCommand { get; }
        public ICommand CloseCommand { get; }
        public ICommand OpenBarcodesCommand { get; }

        /// <summary>
        /// Replaces _loadTask so that submits and syncs that start afterwards wait for this reload.
        /// </summary>
        internal Task ReloadAsync() => _loadTask = LoadAsync();

        /// <summary>
        /// Loads off the UI thread, groups and orders the items, then rebuilds every tab on the
        /// dispatcher. On any failure the existing tabs are kept and only the loading flag is
        /// cleared.
        /// </summary>
        private async Task LoadAsync()
        {
            // Captured before the rebuild so the same category stays selected afterwards, as long
            // as a tab with that name still exists.
            var keepTab = _selectedTab?.Name;
            try
            {
                IsLoading = true;
                var loaded = await ShortageListLoader.LoadOffUiAsync(ShortageListLoader.NewAppContext, false);
                // An empty pulse map leaves the previous one in place instead of wiping it.
                if (loaded.Pulse.Count > 0)
                    _pulse = loaded.Pulse;

                var items = loaded.Items;
                var catOrder = loaded.CategoryOrder;
                var categoriesOn = CategoriesSwitch.Enabled;
                // Groups by category name, or puts everything under AllTabName when categories are
                // off. Groups follow their index in catOrder, unknown names go last, and ties are
                // broken by name. For example, catOrder [A, B] with groups B, Z, A gives A, B, Z.
                var groups = items
                    .GroupBy(i => categoriesOn ? i.CategoryName : AllTabName)
                    .OrderBy(g =>
                    {
                        var order = catOrder.IndexOf(g.Key);
                        return order >= 0 ? order : int.MaxValue;
                    })
                    .ThenBy(g => g.Key)
                    .ToList();

                // Tabs and its rows are bound to the UI, so they are only changed on the
                // dispatcher.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    ShowCategoryTabs = categoriesOn;
                    _categoryOrder = catOrder;
                    Tabs.Clear();
                    foreach (var group in groups)
                    {
                        var tab = new CashierShortageTab
                        {
                            Name = group.Key,
                            CategoryId = categoriesOn ? group.Select(x => x.Product.CategoryId).FirstOrDefault(id => id.HasValue) : null
                        };
                        var index = 0;
                        // Rows are ranked by highest PurchasePriority, then lowest Quantity, then
                        // name, and numbered 1, 2, 3 in that order. InsertRow reproduces this
                        // order for single insertions.
                        foreach (var item in group
                                     .OrderByDescending(x => x.PurchasePriority)
                                     .ThenBy(x => x.Quantity)
                                     .ThenBy(x => x.Name))
                        {
                            tab.Rows.Add(new CashierShortageRow(++index, item, this));
                        }
                        Tabs.Add(tab);
                    }
                    TotalCount = items.Count;
                    // Falls back to the first tab when the remembered name has gone, or to null
                    // when there are no tabs.
                    SelectedTab = Tabs.FirstOrDefault(t => t.Name == keepTab) ?? Tabs.FirstOrDefault();
                    // The rebuilt row collections get new default views, so the active search
                    // filter must be applied to them again.
                    ApplyListFilter();
                    IsLoading = false;
                    OnPropertyChanged(nameof(IsEmpty));
                });
            }
            catch (Exception)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    IsLoading = false;
                    OnPropertyChanged(nameof(IsEmpty));
                });
            }
        }

        /// <summary>
        /// Checks the inventory permission, then opens the barcodes dialog modally with the
        /// product's variants. Only if the dialog reports changes does it fetch the product and
        /// variants again and rebuild the row's flavour chips.
        /// </summary>
        private async Task OpenBarcodesAsync(CashierShortageRow? row)
        {
            if (row == null || row.Item.Product.Id <= 0) return;

            if (!AccessGate.CurrentCanEditProducts())
            {
                DialogHelper.ShowWarning(
                    "تعديل بطاقة الصنف وباركوداته يحتاج صلاحية «المخزون».\nاطلب من المدير تفعيلها لك — وبقية النافذة (الأنواع والطباعة) متاحة.",
                    "صلاحية المخزون");
                return;
            }

            // A test hook replaces the real dialog. No data is loaded when it is set.
            if (EditorOpenOverrideForTest != null)
            {
                EditorOpenOverrideForTest("barcodes");
                return;
            }

            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var productService = scope.ServiceProvider.GetRequiredService<IProductService>();
                var product = row.Item.Product;
                var variants = await productService.GetProductVariantsAsync(product.Id);
                var changed = false;

                // The dialog must be created and shown on the UI thread. The changes flag is read
                // there after the dialog closes.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var dialog = new ProductBarcodesDialog(product, variants) { Owner = _window };
                    dialog.ShowDialog();
                    changed = dialog.HasChanges;
                });

                if (!changed) return;

                var fresh = await productService.GetProductByIdAsync(product.Id);
                var freshVariants = await productService.GetProductVariantsAsync(product.Id);

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Barcode and grouping are copied only while the product still exists and is
                    // active. The flavour labels are rebuilt from the fresh variants in every
                    // case.
                    if (fresh != null && fresh.IsActive)
                    {
                        product.Barcode = fresh.Barcode;
                        product.IsGrouped = fresh.IsGrouped;
                    }
                    var pairs = freshVariants.Select(v => (v.VariantName, v.Barcode)).ToList();
                    row.Item.AllFlavors = VariantFlavorHelper.BuildLabels(pairs, true);
                    row.RebuildFlavors();
                });
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("تعذّر فتح نافذة الباركودات:\n" + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// Needs a successful sync first so the sheet matches the database. It then parses the
        /// requested count and previews that many rows from the top of the tab. For example, " 5 "
        /// with 12 rows prints the first five, "0" or "abc" shows a warning, and 20 prints all 12.
        /// </summary>
        private async Task PrintAsync()
        {
            if (!await ConfirmLiveBeforePrintAsync()) return;

            var tab = SelectedTab;
            if (tab == null || tab.Rows.Count == 0)
            {
                DialogHelper.ShowWarning("لا توجد أصناف في هذا التصنيف للطباعة.", "تحذير");
                return;
            }

            if (!int.TryParse(PrintCountText.Trim(), out var count) || count <= 0)
            {
                DialogHelper.ShowWarning(
                    "حدِّد عدد الأصناف المطلوب طباعتها أولاً.\n\n"
                    + $"اكتب رقماً في حقل «عدد الأصناف للطباعة» (المتاح {tab.Rows.Count} صنفاً)،"
                    + " وتُطبع الأهمّ ربحاً بهذا العدد — أو حدِّد أصنافاً بعينها من العمود الأول واطبعها بزرّ «طباعة المحدَّد».",
                    "تحذير");
                return;
            }

            // Take runs over the whole row collection, not the filtered view, so rows hidden by an
            // active search still count toward and appear in the printout.
            ShowPrintPreview(tab, tab.Rows.Take(count));
        }

        /// <summary>
        /// Same sync check as PrintAsync, but it prints exactly the ticked rows of the current tab.
        /// </summary>
        private async Task PrintSelectedAsync()
        {
            if (!await ConfirmLiveBeforePrintAsync()) return;

            var tab = SelectedTab;
            var rows = SelectedRows();
            if (tab == null || rows.Count == 0)
            {
                DialogHelper.ShowWarning("حدِّد الأصناف المطلوب طباعتها من العمود الأول أولاً.", "تحذير");
                return;
            }

            ShowPrintPreview(tab, rows);
        }

        /// <summary>
        /// The report rows are built inside the try, so an error while building them is also
        /// reported as a preview failure.
        /// </summary>
        private void ShowPrintPreview(CashierShortageTab tab, IEnumerable<CashierShortageRow> rows)
        {
            try
            {
                var printRows = BuildPrintRows(tab, rows);
                if (PrintPreviewOverrideForTest != null)
                {
                    PrintPreviewOverrideForTest(printRows);
                    return;
                }
                new ShortagesPrintPreviewDialog(printRows) { Owner = _window }.ShowDialog();
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("تعذّر فتح معاينة الطباعة:\n" + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// Maps each row to one report line. The category comes from the tab, Flavors joins only
        /// the selected chips, and DailyRate is filled from PurchasePriority.
        /// </summary>
        internal static List<ShortageReportRow> BuildPrintRows(CashierShortageTab tab, IEnumerable<CashierShortageRow> toPrint)
        {
            return toPrint.Select(r => new ShortageReportRow
            {
                CategoryName = tab.Name,
                ProductName = r.Item.Name,
                Barcode = r.Item.Barcode,
                UnitPrice = r.Item.UnitPrice,
                PackUnits = r.Item.PackUnits,
                PackPriceOverride = r.Item.PackPriceOverride,
                LastSupplier = r.Item.LastSupplier,
                LastPurchase = r.Item.LastPurchase,
                Flavors = VariantFlavorHelper.Join(r.Flavors.Where(f => f.IsSelected).Select(f => f.Label)),
                DailyRate = r.Item.PurchasePriority,
                Quantity = r.Item.Quantity,
                ReorderBoxes = r.Item.ReorderBoxes
            }).ToList();
        }

        /// <summary>
        /// Runs as a fire-and-forget handler. It validates the chip selection, then saves the
        /// requested variants under _flavorLock and updates the row only if the database accepted
        /// the save.
        /// </summary>
        internal async void OnFlavorToggled(CashierShortageRow row, FlavorChip chip)
        {
            if (row.Product.Id <= 0) return;

            var chips = row.Flavors.ToList();
            var picked = chips.Where(f => f.IsSelected).Select(f => f.Label).ToList();
            // Deselecting the last chip is undone quietly, so no second toggle event fires, and
            // the user gets a warning instead of a save.
            if (picked.Count == 0)
            {
                chip.SetSelectedQuiet(true);
                DialogHelper.ShowWarning(
                    "اختر نوعاً واحداً على الأقل.\n\nإلغاء الجميع معناه في النظام «اطلب كل الأنواع» — عكس المقصود.",
                    "تحذير");
                return;
            }

            // When every chip is picked, null is stored, the same as no restriction. For example,
            // 3 chips with 2 picked stores those two labels, while 3 of 3 stores null.
            var storage = picked.Count == chips.Count ? null : VariantFlavorHelper.ToStorage(picked);

            await _flavorLock.WaitAsync();
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var shortages = scope.ServiceProvider.GetRequiredService<IShortageService>();
                // False means the product is no longer among the active shortages. The row is then
                // left unchanged and a warning is shown.
                if (await shortages.UpdateRequestedVariantsAsync(row.Product.Id, storage))
                {
                    row.Item.RequestedVariants = storage;
                    row.Item.Flavors = VariantFlavorHelper.Join(picked);
                    return;
                }
                DialogHelper.ShowWarning(
                    "تعذّر حفظ أنواع «" + row.Item.Name + "» — لم يعد مسجَّلاً في النواقص النشطة.\n\nحدِّث القائمة بإغلاق النافذة وفتحها.",
                    "تحذير");
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("تعذّر حفظ الأنواع:\n" + ex.Message, "خطأ");
            }
            finally
            {
                _flavorLock.Release();
            }
        }

        #region البحث + نقطة الشراء

        private string _searchText = string.Empty;

        /// <summary>نتائج القائمة المنسدلة — على كلِّ الأصناف، المدرجُ منها معلَّمٌ.</summary>
        public ObservableCollection<CashierSearchResult> SearchResults { get; } = new();

        /// <summary>آخر عمل بحث مباشر — للاختبار.</summary>
        internal Task LastSearch { get; private set; } = Task.CompletedTask;

        /// <summary>
        /// Filled by LoadMoveTargetsAsync. Until then, or if that load fails, MoveTargets stays
        /// empty.
        /// </summary>
        private List<Category> _allCategories = new();

        /// <summary>
        /// Normalises null to empty and reacts only to real changes. Every change clears the
        /// dismissal and schedules a search; an empty text removes the filter.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                value ??= string.Empty;
                if (!SetProperty(ref _searchText, value, nameof(SearchText))) return;
                // Only a non-empty value clears the notice, so emptying the box after a submit
                // does not wipe the result notice.
                if (value.Length > 0)
                    ClearSearchNotice();
                _dropdownDismissed = false;
                ScheduleSearch();
            }
        }

        public bool HasSearchResults
        {
            get => _hasSearchResults;
            set => SetProperty(ref _hasSearchResults, value, nameof(HasSearchResults));
        }

        public CashierSearchResult? SelectedSearchResult
        {
            get => _selectedSearchResult;
            set => SetProperty(ref _selectedSearchResult, value, nameof(SelectedSearchResult));
        }

        public int? InListCount
        {
            get => _inListCount;
            private set
            {
                if (SetProperty(ref _inListCount, value, nameof(InListCount)))
                    OnPropertyChanged(nameof(SearchStatusText));
            }
        }

        public string SearchStatusText =>
            _inListCount is int count ? $"في القائمة: {count}" : string.Empty;

        public ICommand ClearSearchCommand =>
            _clearSearchCommand ??= new RelayCommand(() => ClearSearchState());

        private void ScheduleSearch() => LastSearch = RunSearchAsync();

        /// <summary>
        /// Cancels the previous debounce and takes a new generation. An empty query restores the
        /// unfiltered list and the tab that was shown before the search. Otherwise it waits,
        /// searches the whole catalog, filters the rows, and then decides whether to show the
        /// dropdown.
        /// </summary>
        private async Task RunSearchAsync()
        {
            _searchCts?.Cancel();
            var generation = ++_searchGeneration;
            var text = _searchText.Trim();

            if (text.Length == 0)
            {
                CloseSearchResults();
                _listFilterIds = null;
                ApplyListFilter();
                // The pre-search tab is restored only if it still exists, because syncs may have
                // removed it.
                if (_tabBeforeSearch != null && Tabs.Contains(_tabBeforeSearch))
                    SelectedTab = _tabBeforeSearch;
                _tabBeforeSearch = null;
                return;
            }

            _tabBeforeSearch ??= SelectedTab;

            var cts = new CancellationTokenSource();
            _searchCts = cts;
            try
            {
                // A 140 ms debounce. Typing "ab" quickly cancels the search for "a" when "b"
                // arrives, so only "ab" is searched.
                await Task.Delay(140, cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // A newer keystroke started its own search during the delay, so this one stops here.
            if (generation != _searchGeneration) return;

            List<Product> found;
            try
            {
                found = await SearchCatalogOffUiAsync(text);
            }
            catch (Exception)
            {
                // A failed catalog search is ignored and the current filter stays as it was.
                return;
            }
            if (generation != _searchGeneration) return;

            // The filter holds every catalog match. Products that are not listed simply match no
            // row.
            _listFilterIds = found.Select(p => p.Id).ToHashSet();
            ApplyListFilter();

            // The filter still applies, but the dropdown stays closed when it was dismissed, when
            // the text is shorter than MinDropdownChars, when it is all digits, or when it came
            // from a scanner. For example, "7" and "12345" show none, while "ab" does.
            if (_dropdownDismissed || text.Length < MinDropdownChars || text.All(char.IsDigit)
                || SmartBarcodeInputBehavior.WasLastInputFromScanner)
            {
                CloseSearchResults();
                return;
            }

            ShowSearchResults(found, text);
        }

        /// <summary>
        /// Searches on the thread pool in its own service scope. When pack-quantity mode is on, it
        /// fills the largest pack data for the products found.
        /// </summary>
        private static Task<List<Product>> SearchCatalogOffUiAsync(string text)
        {
            return Task.Run(async () =>
            {
                using var scope = App.ServiceProvider.CreateScope();
                var products = scope.ServiceProvider.GetRequiredService<IProductService>();
                var found = await products.SearchProductsAsync(text, null, true);
                if (PackQuantityMode.On && found.Count > 0)
                {
                    var packs = await products.GetLargestPacksAsync(found.Select(p => p.Id).ToList());
                    LargestPackFill.Apply(found, packs);
                }
                return found;
            });
        }

        /// <summary>
        /// Marks each result with its on-screen row, plus its tab name when tabs are shown. Listed
        /// results come first, and the stable sort keeps the catalog order within each group. The
        /// first result is preselected.
        /// </summary>
        private void ShowSearchResults(List<Product> found, string text)
        {
            _resultsFor = text;

            var onScreen = new Dictionary<int, (CashierShortageTab Tab, CashierShortageRow Row)>();
            foreach (var tab in Tabs)
                foreach (var row in tab.Rows)
                    onScreen.TryAdd(row.Product.Id, (tab, row));

            var results = found
                .Select(p => onScreen.TryGetValue(p.Id, out var hit)
                    ? new CashierSearchResult { Product = p, Row = hit.Row, Category = ShowCategoryTabs ? hit.Tab.Name : null }
                    : new CashierSearchResult { Product = p })
                .OrderBy(x => x.InList ? 0 : 1)
                .ToList();

            SearchResults.Clear();
            foreach (var result in results)
                SearchResults.Add(result);

            SelectedSearchResult = SearchResults.FirstOrDefault();
            HasSearchResults = SearchResults.Count > 0;
        }

        /// <summary>
        /// Applies the id filter to each tab's default view, records each tab's match count, and
        /// sets InListCount. It also moves off a tab with no matches to the first tab that has
        /// some.
        /// </summary>
        internal void ApplyListFilter()
        {
            var ids = _listFilterIds;
            var total = 0;

            foreach (var tab in Tabs)
            {
                // The default view is the one shared by any control bound directly to tab.Rows, so
                // the grid's visible rows follow this filter.
                var view = CollectionViewSource.GetDefaultView(tab.Rows);
                if (view != null)
                {
                    view.Filter = ids != null
                        ? o => o is CashierShortageRow r && ids.Contains(r.Product.Id)
                        : null;
                    view.Refresh();
                }

                // Counts over the full row collection. With no filter, MatchCount is null and
                // nothing adds to the total.
                var matches = ids == null ? 0 : tab.Rows.Count(r => ids.Contains(r.Product.Id));
                tab.MatchCount = ids != null ? matches : null;
                total += matches;
            }

            InListCount = ids != null ? total : null;
            RefreshSelectionCount();

            if (ids != null)
            {
                var current = SelectedTab;
                if (current != null && !current.HasMatches)
                {
                    var first = Tabs.FirstOrDefault(t => t.HasMatches);
                    if (first != null)
                        SelectedTab = first;
                }
            }
        }

        public void CloseSearchResults()
        {
            _resultsFor = null;
            SearchResults.Clear();
            SelectedSearchResult = null;
            HasSearchResults = false;
        }

        /// <summary>
        /// Moves the dropdown highlight by direction and clamps it to the list. With nothing
        /// selected, +1 or -1 both land on index 0, and +1 on the last entry stays there.
        /// </summary>
        public void MoveSearchSelection(int direction)
        {
            if (SearchResults.Count == 0) return;
            var index = SelectedSearchResult == null ? -1 : SearchResults.IndexOf(SelectedSearchResult);
            index = Math.Clamp(index + direction, 0, SearchResults.Count - 1);
            SelectedSearchResult = SearchResults[index];
        }

        /// <summary>
        /// Marks the current text as dismissed so the pending and following searches keep the
        /// dropdown closed until the text changes.
        /// </summary>
        public void DismissSearchResults()
        {
            _dropdownDismissed = true;
            CloseSearchResults();
            ClearSearchNotice();
        }

        /// <summary>
        /// Reports false when the dropdown is already open or the text would not open one.
        /// Otherwise it clears the dismissal and searches again.
        /// </summary>
        public bool ReopenSearchResults()
        {
            var text = _searchText.Trim();
            if (HasSearchResults || text.Length < MinDropdownChars || text.All(char.IsDigit))
                return false;
            _dropdownDismissed = false;
            ScheduleSearch();
            return true;
        }

        /// <summary>
        /// Returns whether anything was shown. Setting SearchText to empty runs the empty-query
        /// branch, which removes the filter and restores the earlier tab.
        /// </summary>
        public bool ClearSearchState()
        {
            var hadAny = HasSearchResults || HasSearchNotice || _searchText.Length > 0;
            CloseSearchResults();
            ClearSearchNotice();
            SearchText = string.Empty;
            return hadAny;
        }

        public Task SubmitSearchAsync(bool fromScanner, string? scannedCode = null, CashierSearchResult? picked = null)
            => LastSubmit = SubmitCoreAsync(fromScanner, scannedCode, picked);

        /// <summary>
        /// Chooses what to submit: an explicit pick, else the dropdown selection if typed text
        /// produced the open dropdown. The text is the scanned code when one was given, else the
        /// search box. Nothing happens when both are empty.
        /// </summary>
        private async Task SubmitCoreAsync(bool fromScanner, string? scannedCode, CashierSearchResult? picked)
        {
            var chosen = picked
                ?? (!fromScanner && HasSearchResults && _resultsFor == _searchText.Trim() ? SelectedSearchResult : null);
            var text = (fromScanner && !string.IsNullOrWhiteSpace(scannedCode) ? scannedCode : _searchText).Trim();
            if (chosen == null && text.Length == 0) return;

            // Forgetting the pre-search tab before clearing the text stops the empty-query search
            // from switching away from the tab that Reveal is about to select.
            _tabBeforeSearch = null;
            CloseSearchResults();
            SearchText = string.Empty;

            // One submit at a time. Two quick scans of the same product then cannot both pass the
            // on-screen check and insert it twice.
            await _submitLock.WaitAsync();
            try
            {
                await _loadTask;

                if (chosen != null)
                {
                    await AddOrRevealAsync(chosen.Product);
                    return;
                }

                // Tries the text as a barcode first, for typed and scanned input alike.
                var match = await ResolveBarcodeOffUiAsync(text);
                if (match != null)
                {
                    await AddOrRevealAsync(match.Product);
                    return;
                }

                // Unmatched scans and all-digit text count as unknown barcodes and never fall
                // through to a name search. For example, an unmatched "629100" gives the not-found
                // notice.
                if (fromScanner || text.All(char.IsDigit))
                {
                    NotFound(text);
                    return;
                }

                var found = await SearchCatalogOffUiAsync(text);
                // Prefers a match that is already listed, so a name search reveals an existing row
                // rather than adding a different product.
                var product = found.FirstOrDefault(p => FindOnScreen(p.Id).HasValue) ?? found.FirstOrDefault();
                if (product == null)
                {
                    NotFound(text);
                    return;
                }
                await AddOrRevealAsync(product);
            }
            catch (Exception ex)
            {
                SetNotice(ShortageNoticeKind.Error, "تعذّر البحث — تحقّق من الاتصال ثم أعد المحاولة: " + ex.Message);
                PlayWarning();
            }
            finally
            {
                _submitLock.Release();
            }
        }

        /// <summary>
        /// Resolves the code on the thread pool with its own context, so no context is shared with
        /// the UI thread.
        /// </summary>
        private static Task<BarcodeMatch?> ResolveBarcodeOffUiAsync(string code)
        {
            return Task.Run(async () =>
            {
                using var ctx = ShortageListLoader.NewAppContext();
                return await BarcodeResolver.ResolveAnyAsync(ctx, code, true);
            });
        }

        /// <summary>
        /// Searches every tab's full row collection, ignoring the filter, and returns the first hit
        /// or null.
        /// </summary>
        private (CashierShortageTab Tab, CashierShortageRow Row)? FindOnScreen(int productId)
        {
            foreach (var tab in Tabs)
            {
                var row = tab.Rows.FirstOrDefault(x => x.Product.Id == productId);
                if (row != null)
                    return (tab, row);
            }
            return null;
        }

        /// <summary>
        /// Reveals the row if the product is already listed. Otherwise it has the loader register
        /// the product as a shortage with a fixed note and build its item, then inserts and reveals
        /// the new row. A vanished product gets its own error notice.
        /// </summary>
        private async Task AddOrRevealAsync(Product product)
        {
            var existing = FindOnScreen(product.Id);
            if (existing.HasValue)
            {
                Reveal(existing.Value.Tab, existing.Value.Row, false);
                return;
            }

            LowStockProductItem item;
            try
            {
                item = await ShortageListLoader.AddOneOffUiAsync(
                    ShortageListLoader.NewAppContext, product, _pulse, "أُضيف من شاشة المبيعات");
            }
            catch (ShortageListLoader.ProductGoneException)
            {
                SetNotice(ShortageNoticeKind.Error, "«" + product.Name + "» لم يعد في المخزون (حُذف أو دُمج) — لا يُدرج");
                PlayWarning();
                return;
            }
            catch (Exception ex)
            {
                SetNotice(ShortageNoticeKind.Error, "تعذّر إدراج «" + product.Name + "» في النواقص: " + ex.Message);
                PlayWarning();
                return;
            }

            // A sync may have inserted the same product during the await, so check again.
            var inserted = FindOnScreen(product.Id);
            if (inserted.HasValue)
            {
                Reveal(inserted.Value.Tab, inserted.Value.Row, true);
                return;
            }

            var (tab, row) = InsertRow(item);
            Reveal(tab, row, true);
        }

        /// <summary>
        /// Finds or creates the tab for the item, inserts the row at its ranked position and
        /// renumbers the tab. It updates TotalCount and IsEmpty and returns where the row landed.
        /// </summary>
        private (CashierShortageTab Tab, CashierShortageRow Row) InsertRow(LowStockProductItem item)
        {
            var name = ShowCategoryTabs ? item.CategoryName : AllTabName;
            var tab = Tabs.FirstOrDefault(t => t.Name == name);
            if (tab == null)
            {
                tab = new CashierShortageTab
                {
                    Name = name,
                    CategoryId = ShowCategoryTabs ? item.Product.CategoryId : null
                };
                // A new tab goes after every tab whose order is less than or equal to its own.
                // With the order A=0, B=1, C=2 and tabs [A, C], a new tab B lands between them.
                // Unknown names order as int.MaxValue and go to the end.
                var order = TabOrder(name);
                var at = 0;
                while (at < Tabs.Count && TabOrder(Tabs[at].Name) <= order)
                    at++;
                Tabs.Insert(at, tab);
            }

            var position = 0;
            // Stops at the first row the new item outranks, using the same keys as the full load
            // with an ordinal name comparison. With priorities [5, 3, 3], an item of priority 3
            // and quantity 2 goes before a priority-3 row of quantity 4.
            while (position < tab.Rows.Count)
            {
                var other = tab.Rows[position].Item;
                if (item.PurchasePriority > other.PurchasePriority
                    || (item.PurchasePriority == other.PurchasePriority
                        && (item.Quantity < other.Quantity
                            || (item.Quantity == other.Quantity
                                && string.Compare(item.Name, other.Name, StringComparison.Ordinal) < 0))))
                    break;
                position++;
            }

            var row = new CashierShortageRow(0, item, this);
            tab.Rows.Insert(position, row);
            // Every index after the insertion point shifts, so the whole tab is renumbered.
            for (var i = 0; i < tab.Rows.Count; i++)
                tab.Rows[i].Index = i + 1;

            TotalCount += 1;
            OnPropertyChanged(nameof(IsEmpty));
            return (tab, row);
        }

        private int TabOrder(string name)
        {
            var order = _categoryOrder.IndexOf(name);
            return order >= 0 ? order : int.MaxValue;
        }

        /// <summary>
        /// Raised after the row's tab is selected and the row is highlighted, so subscribers see
        /// the row in the current tab.
        /// </summary>
        public event EventHandler<CashierShortageRow>? RowRevealRequested;

        /// <summary>
        /// Selects the tab, highlights the row and raises RowRevealRequested. It then shows a
        /// notice with the row's number, and the tab name when tabs are shown, and beeps.
        /// </summary>
        private void Reveal(CashierShortageTab tab, CashierShortageRow row, bool added)
        {
            SelectedTab = tab;
            Highlight(row);
            RowRevealRequested?.Invoke(this, row);

            var where = ShowCategoryTabs ? " في «" + tab.Name + "»" : string.Empty;
            SetNotice(
                added ? ShortageNoticeKind.Added : ShortageNoticeKind.Found,
                added
                    ? $"أُدرج «{row.Item.Name}»{where} — رقم {row.Index}"
                    : $"«{row.Item.Name}» موجودٌ في القائمة{where} — رقم {row.Index}");

            // Sound errors are swallowed so a playback failure never interrupts the reveal.
            try
            {
                SoundManager.PlayScanBeep();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs as a fire-and-forget call. It clears any earlier highlight at once, and after 1800
        /// ms clears its own unless a newer highlight has started since.
        /// </summary>
        private async void Highlight(CashierShortageRow row)
        {
            if (_highlighted != null)
                _highlighted.IsHighlighted = false;
            _highlighted = row;
            row.IsHighlighted = true;

            var generation = ++_highlightGeneration;
            await Task.Delay(1800);
            if (generation != _highlightGeneration) return;

            row.IsHighlighted = false;
            _highlighted = null;
        }

        public string SearchNotice
        {
            get => _searchNotice;
            private set
            {
                if (SetProperty(ref _searchNotice, value, nameof(SearchNotice)))
                    OnPropertyChanged(nameof(HasSearchNotice));
            }
        }

        public bool HasSearchNotice => _searchNotice.Length > 0;

        public ShortageNoticeKind SearchNoticeKind
        {
            get => _searchNoticeKind;
            private set => SetProperty(ref _searchNoticeKind, value, nameof(SearchNoticeKind));
        }

        public void ClearSearchNotice()
        {
            _noticeGeneration++;
            SearchNotice = string.Empty;
        }

        /// <summary>
        /// Shows the text as passed through FriendlyError.ForPanel. Error notices stay until
        /// cleared; other kinds clear themselves after 3 seconds unless a newer notice or a clear
        /// came first.
        /// </summary>
        private async void SetNotice(ShortageNoticeKind kind, string text)
        {
            var generation = ++_noticeGeneration;
            SearchNoticeKind = kind;
            SearchNotice = FriendlyError.ForPanel(text);
            if (kind == ShortageNoticeKind.Error) return;

            await Task.Delay(3000);
            if (generation == _noticeGeneration)
                SearchNotice = string.Empty;
        }

        private void NotFound(string query)
        {
            // The not-found wording comes from the inventory audit view model so both screens say
            // the same thing.
            SetNotice(ShortageNoticeKind.Error, InventoryAuditDialogViewModel.NotFoundNotice(query));
            PlayWarning();
        }

        /// <summary>
        /// Sound errors are swallowed for the same reason as the scan beep.
        /// </summary>
        private static void PlayWarning()
        {
            try
            {
                SoundManager.PlayWarning();
            }
            catch
            {
            }
        }

        #endregion

        #region النقل الجماعيّ والإجراءات الفرديّة

        /// <summary>
        /// Every category except the current tab's own, rebuilt whenever the tab changes or the
        /// categories load.
        /// </summary>
        public ObservableCollection<Category> MoveTargets { get; } = new();

        private readonly SemaphoreSlim _submitLock = new(1, 1);

        /// <summary>آخر تنفيذ بحث مُرسَل — يتيح للاختبار انتظار اكتمال الحقن قبل الطباعة.</summary>
        internal Task LastSubmit { get; private set; } = Task.CompletedTask;

        private string _searchNotice = string.Empty;

        public int SelectedCount
        {
            get => _selectedCount;
            private set
            {
                if (SetProperty(ref _selectedCount, value, nameof(SelectedCount)))
                    OnPropertyChanged(nameof(HasSelection));
            }
        }

        public bool HasSelection => SelectedCount > 0;

        /// <summary>
        /// Ticks or unticks only the visible rows. With a filter on, ticking also clears the hidden
        /// rows. For example, with 3 of 10 rows visible, ticking selects the 3 and clears the other
        /// 7.
        /// </summary>
        public bool IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                if (!SetProperty(ref _isAllSelected, value, nameof(IsAllSelected))) return;
                var tab = SelectedTab;
                if (tab == null) return;

                var visible = VisibleRows(tab).ToHashSet();
                foreach (var row in tab.Rows)
                    row.SetSelectedQuiet(value && visible.Contains(row));
                RefreshSelectionCount();
            }
        }

        /// <summary>
        /// Mirrors the view filter's predicate, so "visible" means the same thing here as on
        /// screen.
        /// </summary>
        private IEnumerable<CashierShortageRow> VisibleRows(CashierShortageTab tab)
        {
            var ids = _listFilterIds;
            if (ids == null)
                return tab.Rows;
            return tab.Rows.Where(r => ids.Contains(r.Product.Id));
        }

        /// <summary>
        /// Counts the ticked rows of the current tab, hidden ones included. All-selected holds only
        /// when at least one row is visible, the count equals the visible count and every visible
        /// row is ticked. With 3 visible ticked and 1 hidden ticked, 4 is not 3, so it is false.
        /// </summary>
        internal void RefreshSelectionCount()
        {
            var tab = SelectedTab;
            var selected = tab != null ? tab.Rows.Count(r => r.IsSelected) : 0;
            SelectedCount = selected;

            var visible = tab == null ? 0 : VisibleRows(tab).Count();
            var all = tab != null && visible > 0 && selected == visible && VisibleRows(tab).All(r => r.IsSelected);
            if (_isAllSelected != all)
            {
                _isAllSelected = all;
                OnPropertyChanged(nameof(IsAllSelected));
            }
        }

        /// <summary>
        /// Clears the ticks in every tab, not just the current one.
        /// </summary>
        public ICommand ClearSelectionCommand =>
            _clearSelectionCommand ??= new RelayCommand(() =>
            {
                foreach (var tab in Tabs)
                    foreach (var row in tab.Rows)
                        row.SetSelectedQuiet(false);
                RefreshSelectionCount();
            });

        internal List<CashierShortageRow> SelectedRows()
            => SelectedTab?.Rows.Where(r => r.IsSelected).ToList() ?? new List<CashierShortageRow>();

        public ICommand PrintSelectedCommand =>
            _printSelectedCommand ??= new RelayCommand(() => LastPrint = PrintSelectedAsync());

        public Category? MoveTarget
        {
            get => _moveTarget;
            set => SetProperty(ref _moveTarget, value, nameof(MoveTarget));
        }

        public ICommand MoveSelectedCommand =>
            _moveSelectedCommand ??= new RelayCommand(async () => await MoveSelectedAsync());

        /// <summary>
        /// Loads all categories on the thread pool and applies them on the dispatcher. A failure is
        /// ignored and leaves the move list empty.
        /// </summary>
        private async Task LoadMoveTargetsAsync()
        {
            try
            {
                var all = await Task.Run(async () =>
                {
                    using var scope = App.ServiceProvider.CreateScope();
                    return await scope.ServiceProvider.GetRequiredService<ICategoryService>().GetAllCategoriesAsync();
                });

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _allCategories = all;
                    RefreshMoveTargets();
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// When the current tab has no category id, every category is offered. A chosen target that
        /// has dropped out of the list is cleared.
        /// </summary>
        private void RefreshMoveTargets()
        {
            var current = SelectedTab?.CategoryId;
            MoveTargets.Clear();
            foreach (var category in _allCategories.Where(c => c.Id != current))
                MoveTargets.Add(category);

            if (MoveTarget != null && !MoveTargets.Contains(MoveTarget))
                MoveTarget = null;
        }

        /// <summary>
        /// Needs ticked rows and a chosen target, then a confirmation. The target is cleared before
        /// the move so the same choice cannot be reused by accident.
        /// </summary>
        private async Task MoveSelectedAsync()
        {
            if (_moving) return;

            var rows = SelectedRows();
            if (rows.Count == 0) return;

            var target = MoveTarget;
            if (target == null)
            {
                DialogHelper.ShowWarning("اختر من القائمة التصنيف الذي تُنقل إليه الأصناف أولاً.", "تحذير");
                return;
            }

            var question = $"نقل {rows.Count} صنفاً إلى تصنيف «{target.Name}»؟"
                + Environment.NewLine + Environment.NewLine
                + "• الأصناف الموجودة في التصنيف تبقى كما هي."
                + Environment.NewLine
                + "• الأصناف المحدَّدة تُنقل من تصنيفاتها السابقة.";
            if (!DialogHelper.ShowQuestion(question, "تأكيد نقل الأصناف", "نقل إلى «" + target.Name + "»", null))
                return;

            _moving = true;
            try
            {
                MoveTarget = null;
                await MoveSelectedToCategoryAsync(target.Id, target.Name, rows);
            }
            finally
            {
                _moving = false;
            }
        }

        public ICommand EditProductCommand =>
            _editProductCommand ??= new RelayCommand(async p => await EditProductAsync(p as CashierShortageRow));

        /// <summary>
        /// Checks permission, opens the product editor modally, then refreshes the row and runs a
        /// full sync, because an edit can change the product's category or its shortage status.
        /// </summary>
        private async Task EditProductAsync(CashierShortageRow? row)
        {
            if (row == null || row.Product.Id <= 0) return;

            if (!AccessGate.CurrentCanEditProducts())
            {
                DialogHelper.ShowWarning(
                    "تعديل بطاقة الصنف وباركوداته يحتاج صلاحية «المخزون».\nاطلب من المدير تفعيلها لك — وبقية النافذة (الأنواع والطباعة) متاحة.",
                    "صلاحية المخزون");
                return;
            }

            if (EditorOpenOverrideForTest != null)
            {
                EditorOpenOverrideForTest("product");
            }
            else
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    new ProductDialog(row.Product) { Owner = _window }.ShowDialog();
                });
            }

            await RefreshRowInPlaceAsync(row);
            await SyncWithDatabaseAsync();
        }

        /// <summary>
        /// Fetches the product again. If it no longer exists nothing changes; if it is inactive the
        /// row is dropped. Otherwise a new item keeps the old ProfitRank and PurchasePriority, gets
        /// its purchase data filled in, and replaces the item in the same row. Errors are ignored.
        /// </summary>
        internal async Task RefreshRowInPlaceAsync(CashierShortageRow row)
        {
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var productService = scope.ServiceProvider.GetRequiredService<IProductService>();
                var context = scope.ServiceProvider.GetRequiredService<AppDbContext>();

                var fresh = await productService.GetProductByIdAsync(row.Product.Id);
                if (fresh == null) return;

                if (!fresh.IsActive)
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // The row may already have been removed by a sync or a removal while the
                        // fetch was running.
                        if (!Tabs.Any(t => t.Rows.Contains(row))) return;
                        DropRowFromScreen(row);
                        OnPropertyChanged(nameof(IsEmpty));
                        if (_listFilterIds != null)
                            ApplyListFilter();
                    });
                    return;
                }

                fresh.ProfitRank = row.Product.ProfitRank;
                // PurchasePriority is carried over and the row is not moved, so its rank position
                // stays as it was.
                var item = new LowStockProductItem(fresh) { PurchasePriority = row.Item.PurchasePriority };
                await LowStockDialogViewModel.EnrichPurchaseDataAsync(context, new List<LowStockProductItem> { item });

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    row.ReplaceItem(item);
                });
            }
            catch (Exception)
            {
            }
        }

        public ICommand RemoveShortageCommand =>
            _removeShortageCommand ??= new RelayCommand(async p => await RemoveShortageAsync(p as CashierShortageRow));

        /// <summary>
        /// After confirmation, a removal count above zero writes an audit entry, while zero warns
        /// that the product was already gone. In both cases the row leaves the screen, since the
        /// database no longer lists it as active.
        /// </summary>
        private async Task RemoveShortageAsync(CashierShortageRow? row)
        {
            if (row == null || row.Product.Id <= 0) return;

            if (!DialogHelper.ShowQuestion(
                    "إزالة «" + row.Item.Name + "» من قائمة النواقص؟" + Environment.NewLine + Environment.NewLine
                    + "الصنف نفسه وبضاعته لا يتأثّران — يخرج من قائمة الطلب فقط، ويمكن إعادته بالبحث في الأعلى.",
                    "تأكيد الإزالة", "إزالة من النواقص", null))
                return;

            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var shortages = scope.ServiceProvider.GetRequiredService<IShortageService>();
                if (await shortages.RemoveAsync(row.Product.Id) > 0)
                {
                    AuditService.Log("LowStockRemove", "Product", row.Product.Id, row.Item.Name, null);
                }
                else
                {
                    DialogHelper.ShowWarning("«" + row.Item.Name + "» لم يعد مسجَّلاً في النواقص النشطة — حُذف من جهازٍ آخر.", "تحذير");
                }

                if (Tabs.Any(t => t.Rows.Contains(row)))
                    DropRowFromScreen(row);
                RefreshSelectionCount();
                OnPropertyChanged(nameof(IsEmpty));
                if (_listFilterIds != null)
                    ApplyListFilter();
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("تعذّرت الإزالة:\n" + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// Fetches each product again, sets its category and counts successes and failures. Missing
        /// or inactive products count as failures. An exception stops the loop and skips the
        /// reload; products already updated keep their new category, and the screen catches up at
        /// the next sync.
        /// </summary>
        private async Task MoveSelectedToCategoryAsync(int categoryId, string categoryName, List<CashierShortageRow> rows)
        {
            var ok = 0;
            var fail = 0;
            try
            {
                var user = App.CurrentUser?.Username ?? "المدير الافتراضي";
                // All updates are wrapped in one bulk security context labelled with the row count
                // and the current user.
                using (WhatsAppService.Instance.BeginBulkSecurityContext($"تَعيين تَصنيف جماعي ({rows.Count} منتج)", user, null))
                using (var scope = App.ServiceProvider.CreateScope())
                {
                    var productService = scope.ServiceProvider.GetRequiredService<IProductService>();
                    foreach (var row in rows)
                    {
                        var product = await productService.GetProductByIdAsync(row.Product.Id);
                        if (product == null || !product.IsActive)
                        {
                            fail++;
                            continue;
                        }

                        product.CategoryId = categoryId;
                        // Only the first element of the update result, its success flag, is used.
                        if ((await productService.UpdateProductAsync(product)).Item1)
                            ok++;
                        else
                            fail++;
                    }
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("تعذّر نقل الأصناف:\n" + ex.Message, "خطأ");
                return;
            }

            foreach (var row in rows)
                row.SetSelectedQuiet(false);
            RefreshSelectionCount();
            // A full reload regroups the moved rows under their new tabs.
            await ReloadAsync();

            if (fail == 0)
                DialogHelper.ShowSuccess($"نُقل {ok} صنفاً إلى «{categoryName}»", "نجح");
            else
                DialogHelper.ShowWarning($"نُقل {ok} صنفاً، وتعذّر {fail}", "تحذير");
        }

        #endregion

        #region المزامنة الحيّة مع القاعدة

        /// <summary>
        /// Read once when the timer is created, so a change only affects loops started afterwards.
        /// </summary>
        internal static TimeSpan LiveSyncInterval = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Counts from the last successful sync. Moved rows are not included in Added.
        /// </summary>
        internal (int Dropped, int Added, int Refreshed) LastSyncCounts { get; private set; }

        /// <summary>
        /// Subscribes to Closed before starting the loop so that closing the window always cancels
        /// it.
        /// </summary>
        private void StartLiveSync()
        {
            _liveCts = new CancellationTokenSource();
            _window.Closed += (_, _) => StopLiveSync();
            _ = LiveLoopAsync(_liveCts.Token);
        }

        public void StopLiveSync() => _liveCts?.Cancel();

        public void RequestLiveSync() => _ = SyncWithDatabaseAsync();

        /// <summary>
        /// Each tick awaits a full sync, so the next wait starts only after that sync has finished.
        /// Cancellation ends the loop quietly.
        /// </summary>
        private async Task LiveLoopAsync(CancellationToken token)
        {
            try
            {
                using var timer = new PeriodicTimer(LiveSyncInterval);
                while (await timer.WaitForNextTickAsync(token))
                    await SyncWithDatabaseAsync();
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Single-flight: while a sync is running every caller gets the same task; once it has
        /// completed, a new one starts.
        /// </summary>
        internal Task<bool> SyncWithDatabaseAsync()
        {
            var running = _syncRunning;
            if (running == null || running.IsCompleted)
                return _syncRunning = SyncCoreAsync();
            return running;
        }

        /// <summary>
        /// Waits for the load, then fetches the live facts keyed by product id. It drops rows that
        /// are no longer live or, with tabs shown, whose category changed. It refreshes changed
        /// rows and inserts live products that are missing. It returns false on any error.
        /// </summary>
        private async Task<bool> SyncCoreAsync()
        {
            try
            {
                await _loadTask;
                var live = await ShortageListLoader.LiveListOffUiAsync(ShortageListLoader.NewAppContext);

                var dropped = 0;
                var added = 0;
                var refreshed = 0;
                // A snapshot, because DropRowFromScreen changes Tabs while the loop runs.
                var onScreen = Tabs.SelectMany(t => t.Rows).ToList();
                var stale = new List<CashierShortageRow>();
                var moved = new List<int>();

                foreach (var row in onScreen)
                {
                    if (!live.TryGetValue(row.Product.Id, out var fact))
                    {
                        DropRowFromScreen(row);
                        dropped++;
                        continue;
                    }
                    if (ShowCategoryTabs && fact.CategoryId != row.Product.CategoryId)
                    {
                        DropRowFromScreen(row);
                        moved.Add(row.Product.Id);
                        continue;
                    }
                    // A row whose quantity is being typed is not refreshed, so the user's input is
                    // not overwritten.
                    if (!fact.Matches(row.Product) && !row.IsTypingBoxes)
                        stale.Add(row);
                }

                foreach (var row in stale)
                {
                    await RefreshRowInPlaceAsync(row);
                    refreshed++;
                }

                var shown = Tabs.SelectMany(t => t.Rows).Select(r => r.Product.Id).ToHashSet();
                // Inserts products that are not shown and are either listed or were just dropped
                // for a category change, in ascending id order.
                var missing = live
                    .Where(kv => !shown.Contains(kv.Key) && (kv.Value.Listed || moved.Contains(kv.Key)))
                    .Select(kv => kv.Key)
                    .OrderBy(k => k);

                foreach (var id in missing)
                {
                    var (item, pulse) = await ShortageListLoader.BuildOneOffUiAsync(ShortageListLoader.NewAppContext, id, _pulse);
                    _pulse ??= pulse;
                    // A submit may have inserted the same product during the await, so the check
                    // is repeated before inserting.
                    if (item == null || FindOnScreen(id).HasValue) continue;

                    InsertRow(item);
                    // A re-inserted moved row is not a new shortage, so it is not counted as
                    // added.
                    if (!moved.Contains(id))
                        added++;
                }

                LastSyncCounts = (dropped, added, refreshed);
                // Refreshes alone do not change the row set, so the counts, filter and log are
                // updated only when rows left, entered or moved.
                if (dropped + added + moved.Count > 0)
                {
                    RefreshSelectionCount();
                    OnPropertyChanged(nameof(IsEmpty));
                    if (_listFilterIds != null)
                        ApplyListFilter();
                    AppLog.Info("Shortages", $"نافذة النواقص طابقت القاعدة: خرج {dropped} · دخل {added} · تحدّث {refreshed}");
                }
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Warn("Shortages", "تعذّرت مطابقة نافذة النواقص بالقاعدة: " + ex.Message, null);
                return false;
            }
        }

        /// <summary>
        /// Removes the row, renumbers its tab and removes the tab once it is empty. A new tab is
        /// selected when the removed tab was the selected one. TotalCount never goes below zero.
        /// </summary>
        private void DropRowFromScreen(CashierShortageRow row)
        {
            var tab = Tabs.FirstOrDefault(t => t.Rows.Contains(row));
            if (tab == null) return;

            tab.Rows.Remove(row);
            for (var i = 0; i < tab.Rows.Count; i++)
                tab.Rows[i].Index = i + 1;

            if (tab.Rows.Count == 0)
            {
                var wasSelected = ReferenceEquals(SelectedTab, tab);
                Tabs.Remove(tab);
                if (wasSelected || SelectedTab == null)
                    SelectedTab = Tabs.FirstOrDefault();
            }

            TotalCount = Math.Max(0, TotalCount - 1);
        }

        private async Task<bool> ConfirmLiveBeforePrintAsync()
        {
            // Printing depends on a sync that has just succeeded. If the shared in-flight sync
            // fails, the print is blocked with a warning.
            if (await SyncWithDatabaseAsync())
                return true;
            DialogHelper.ShowWarning(PrintBlockedOffline, "تعذّر التحقّق");
            return false;
        }

        #endregion

        /// <summary>
        /// Commands are built first. The load starts before the live sync so the first sync awaits
        /// it. The move targets load alongside both.
        /// </summary>
        public CashierShortagesViewModel(Window window)
        {
            _window = window;
            PrintCommand = new RelayCommand(() => LastPrint = PrintAsync());
            CloseCommand = new RelayCommand(() => _window.Close());
            OpenBarcodesCommand = new RelayCommand(async p => await OpenBarcodesAsync(p as CashierShortageRow));
            _loadTask = LoadAsync();
            LoadMoveTargetsAsync();  // تصنيفات الوجهة للنقل الجماعي
            StartLiveSync();
        }
        #endregion
    }
}
