/*
 * Drives a dialog with two tabs of shortage items: a general list of products below their minimum
 * stock, and a custom list of shortages recorded by hand. The constructor starts both loads
 * without awaiting them. The general load fills _allLowStockProducts, the master list, and
 * ApplyFilters rebuilds FilteredProducts from it on the UI dispatcher; every change to the master
 * list or to a filter must end with that rebuild or with matching direct removals. When the
 * general list is empty, RefreshEmptyTruthAsync asks the server why and offers to register the
 * unregistered below-minimum products in one batch. Printing first reconciles the loaded list with
 * the server's live list, then builds report rows from memory.
 */
using pos_app.Shared.Services;
using pos_app.Shared.Services.Diagnostics;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using pos_app.Data;
using pos_app.Shared.Base;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Helpers.Printing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace pos_app.Screens.Inventory.Dialogs;

public class LowStockDialogViewModel : BaseViewModel
{
    /// <summary>
    /// The host window: it owns the variants and print-preview dialogs, and CloseCommand closes it.
    /// </summary>
    private readonly Window _window;

    private string _searchText = string.Empty;
    /// <summary>
    /// The active status filter. ApplyFilters and the three Filter* properties compare against
    /// these exact string values, so a value set here that matches none of them filters nothing by
    /// status.
    /// </summary>
    private string _statusFilter = "الكل";
    private bool _groupedOnly;
    private bool _isLoading;
    private bool _isEmpty;

    // ═══ حالة التبويبات (عامة / مخصصة) ═══
    private int _selectedTabIndex; // 0 = عامة، 1 = مخصصة
    /// <summary>
    /// Count of custom rows that pass the search, kept apart from FilteredCount so the footer can
    /// show the figure for whichever tab is active.
    /// </summary>
    private int _customFilteredCount;
    /// <summary>
    /// Unfiltered custom shortage rows; ApplyCustomFilters derives FilteredCustomProducts from it,
    /// and IsCustomEmpty checks its count rather than the filtered count.
    /// </summary>
    private List<CustomShortageItem> _allCustomProducts = new();
    private int _totalCount;

    /// <summary>
    /// نصّا تلميح زرّ الطباعة: حين توجد أصناف ناقصة، وحين لا يوجد ما يُطبع.
    /// </summary>
    internal const string PrintShortagesTipText = "معاينة وطباعة قائمة النواقص (A4 أو حراري) وإرسالها للمسؤولين";
    /// <summary>
    /// Which tip shows is chosen by PrintShortagesTip from CanPrintShortages, so the tip always
    /// matches the button's enabled state.
    /// </summary>
    internal const string NothingToPrintTipText = "لا أصناف ناقصة للطباعة";

    // ═══ خصائص العرض ═══
    public string SearchText
    {
        get => _searchText;
        // One search box serves both tabs, so every change re-filters the general and the custom
        // lists together.
        set { if (SetProperty(ref _searchText, value)) { ApplyFilters(); ApplyCustomFilters(); } }
    }

    public string StatusFilter
    {
        get => _statusFilter;
        set
        {
            // The three radio-style properties are raised here because they are computed from
            // _statusFilter and have no setter path of their own that notifies.
            if (SetProperty(ref _statusFilter, value))
            {
                OnPropertyChanged(nameof(FilterAll));
                OnPropertyChanged(nameof(FilterLow));
                OnPropertyChanged(nameof(FilterOut));
                ApplyFilters();
            }
        }
    }

    /// <summary>فلتر محوري: كل الأصناف</summary>
    public bool FilterAll
    {
        get => _statusFilter == "الكل";
        // Only a true value acts: when a radio button is unchecked it sends false, which is
        // ignored, so the filter changes only when another option is checked.
        set { if (value) StatusFilter = "الكل"; }
    }

    /// <summary>فلتر محوري: ناقص فقط (كمية > 0)</summary>
    public bool FilterLow
    {
        get => _statusFilter == "ناقص";
        set { if (value) StatusFilter = "ناقص"; }
    }

    /// <summary>فلتر محوري: نافد فقط (كمية ≤ 0)</summary>
    public bool FilterOut
    {
        get => _statusFilter == "نافد";
        set { if (value) StatusFilter = "نافد"; }
    }

    public bool GroupedOnly
    {
        get => _groupedOnly;
        set { if (SetProperty(ref _groupedOnly, value)) ApplyFilters(); }
    }

    /// <summary>
    /// Counted over the full loaded list, not the filtered one; it is raised only after a load, so
    /// removals do not refresh it.
    /// </summary>
    public int GroupedCount => _allLowStockProducts.Count(p => p.Product.IsGrouped);

    public int LowCount
    {
        // LowCount and OutCount also read the full list and split it at zero: an item with
        // quantity 0 or below counts as out, anything above as low. ApplyFilters raises both after
        // each rebuild.
        get => _allLowStockProducts.Count(p => p.Quantity > 0);
    }

    public int OutCount
    {
        get => _allLowStockProducts.Count(p => p.Quantity <= 0);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public bool IsEmpty
    {
        get => _isEmpty;
        set
        {
            // IsGeneralEmpty depends on this value and the tab, so it is raised whenever the value
            // actually changes.
            if (SetProperty(ref _isEmpty, value))
            {
                OnPropertyChanged(nameof(IsGeneralEmpty));
                // قائمة فارغة خارج التحميل: يُعاد حساب سبب الفراغ وما تحت الحدّ غير المسجَّل.
                if (value && !IsLoading)
                    LastEmptyTruth = RefreshEmptyTruthAsync();
            }
        }
    }

    /// <summary>الفهرس المختار: 0 عامة، 1 مخصصة</summary>
    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set
        {
            // Nothing is raised when the same tab is selected again.
            if (!SetProperty(ref _selectedTabIndex, value)) return;
            OnPropertyChanged(nameof(IsGeneralTab));
            OnPropertyChanged(nameof(IsCustomTab));
            OnPropertyChanged(nameof(ShowCategories));
            OnPropertyChanged(nameof(ShowSelectionControls));
            OnPropertyChanged(nameof(ActiveFilteredCount));
            OnPropertyChanged(nameof(IsGeneralEmpty));
            OnPropertyChanged(nameof(IsCustomEmpty));
        }
    }

    public bool IsGeneralTab => SelectedTabIndex == 0;
    public bool IsCustomTab => SelectedTabIndex == 1;

    /// <summary>تصنيفات الإحصائيات (بطاقات أفقية) — تظهر فقط في التبويب العام</summary>
    public bool ShowCategories => IsGeneralTab && HasCategories && CategoriesSwitch.Enabled;

    /// <summary>
    /// أزرار التحديد وعدّاد المحدّد — تظهر فقط في التبويب العام بعد اختيار صنف واحد على الأقلّ.
    /// </summary>
    public bool ShowSelectionControls => IsGeneralTab && HasSelectedItems;

    /// <summary>العدّاد الموضوع في التذييل (زر الطباعة) حسب التبويب الفعّال.</summary>
    public int ActiveFilteredCount => IsGeneralTab ? FilteredCount : CustomFilteredCount;

    /// <summary>حالة «لا توجد نتائج» في التبويب العام.</summary>
    public bool IsGeneralEmpty => IsGeneralTab && IsEmpty;

    public bool IsCustomEmpty
    {
        // Uses the unfiltered custom list, so a search that hides every custom row does not show
        // the empty state; it only shows once the general load is no longer in progress.
        get { return IsCustomTab && _allCustomProducts.Count == 0 && !IsLoading; }
    }
    public int CustomFilteredCount
    {
        get => _customFilteredCount;
        set
        {
            if (SetProperty(ref _customFilteredCount, value))
                OnPropertyChanged(nameof(ActiveFilteredCount));
        }
    }

    /// <summary>إجمالي عدد النواقص قبل الفلترة</summary>
    public int TotalCount
    {
        get => _totalCount;
        set
        {
            if (SetProperty(ref _totalCount, value))
                RaisePrintState();
        }
    }

    /// <summary>
    /// زر الطباعة معطّل حين لا توجد أصناف ناقصة (ضمن التصنيف المختار إن وُجد).
    /// </summary>
    public bool CanPrintShortages
    {
        get
        {
            // With a category chosen, printing needs at least one loaded item in that category: if
            // category 7 has no items, the button is disabled even though other categories still
            // have some.
            int? category = SelectedCategoryId;
            if (!category.HasValue)
                return _allLowStockProducts.Count > 0;

            return _allLowStockProducts.Any(p =>
                p.Product.CategoryId == category.Value);
        }
    }

    /// <summary>تلميحُ الزرّ يطابق سببَ تعطّله.</summary>
    public string PrintShortagesTip => CanPrintShortages
        ? PrintShortagesTipText
        : NothingToPrintTipText;

    /// <summary>
    /// Raised whenever the total or the selected category changes. Requerying through WPF's command
    /// manager re-evaluates the print command's CanExecute.
    /// </summary>
    private void RaisePrintState()
    {
        OnPropertyChanged(nameof(CanPrintShortages));
        OnPropertyChanged(nameof(PrintShortagesTip));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// معاينة الطباعة قيد الاختبار: بدلاً من نافذة المعاينة تُلتقط الأسطرُ المبنية.
    /// null = السلوك الفعليّ.
    /// </summary>
    internal static Action<List<ShortageReportRow>>? PrintPreviewOverrideForTest;

    /// <summary>يمنع تكرار تسجيل النواقص أثناء تنفيذه.</summary>
    private bool _registering;

    /// <summary>
    /// Master list of general shortages in priority order. Removal paths detach SelectionChanged
    /// and delete from both this list and FilteredProducts so the two stay consistent without a
    /// full rebuild.
    /// </summary>
    private List<LowStockProductItem> _allLowStockProducts = new();

    /// <summary>
    /// Bound collections are only cleared and refilled inside Dispatcher calls because they feed
    /// the UI.
    /// </summary>
    public ObservableCollection<CustomShortageItem> FilteredCustomProducts { get; } = new();
    public ObservableCollection<LowStockProductItem> FilteredProducts { get; } = new();
    public ObservableCollection<LowStockCategoryFilter> CategoryFilters { get; } = new();

    // ═══ خصائص التصنيف ═══
    private int _filteredCount;
    private bool _hasCategories;
    private int? _selectedCategoryId;

    public int FilteredCount
    {
        get => _filteredCount;
        set
        {
            if (SetProperty(ref _filteredCount, value))
                OnPropertyChanged(nameof(ActiveFilteredCount));
        }
    }

    public bool HasCategories
    {
        get => _hasCategories;
        set { if (SetProperty(ref _hasCategories, value)) OnPropertyChanged(nameof(ShowCategories)); }
    }

    public int? SelectedCategoryId
    {
        get => _selectedCategoryId;
        set
        {
            if (SetProperty(ref _selectedCategoryId, value))
            {
                ApplyFilters();
                RaisePrintState();
            }
        }
    }

    // ═══ خصائص التحديد المتعدد ═══
    private bool _isAllSelected;
    private int _selectedCount;

    /// <summary>
    /// Select-all touches only the visible filtered items; items hidden by a filter keep their own
    /// selection but are neither counted nor removed.
    /// </summary>
    public bool IsAllSelected
    {
        get => _isAllSelected;
        set
        {
            if (SetProperty(ref _isAllSelected, value))
            {
                foreach (var product in FilteredProducts)
                {
                    product.IsSelected = value;
                }
                // After the loop the selected count is recomputed from the filtered items.
                UpdateSelectedCount();
            }
        }
    }

    public int SelectedCount
    {
        get => _selectedCount;
        set
        {
            if (SetProperty(ref _selectedCount, value))
            {
                OnPropertyChanged(nameof(HasSelectedItems));
                OnPropertyChanged(nameof(ShowSelectionControls));
            }
        }
    }

    /// <summary>
    /// Also controls ShowSelectionControls, which needs the general tab as well.
    /// </summary>
    public bool HasSelectedItems => SelectedCount > 0;

    private void RefreshSelectionVisibility()
    {
        OnPropertyChanged(nameof(ShowSelectionControls));
    }

    // ═══ الأوامر ═══
    public ICommand ClearSearchCommand { get; }
    public ICommand SelectCategoryCommand { get; }
    public ICommand RemoveFromLowStockCommand { get; }
    public ICommand RemoveSelectedCommand { get; }
    public ICommand SwitchTabCommand { get; }
    public ICommand RemoveCustomShortageCommand { get; }
    public ICommand PrintShortagesCommand { get; }
    public ICommand CloseCommand { get; }

    public LowStockDialogViewModel(Window window)
    {
        _window = window;

        ClearSearchCommand = new RelayCommand(ClearSearch);
        // A null parameter, which is what a non-int also becomes through the 'as' cast, selects
        // the all-categories chip.
        SelectCategoryCommand = new RelayCommand(param => SelectCategory(param as int?));
        RemoveFromLowStockCommand = new RelayCommand(async param => await RemoveFromLowStockAsync(param as LowStockProductItem));
        RemoveSelectedCommand = new RelayCommand(async () => await RemoveSelectedAsync());
        SwitchTabCommand = new RelayCommand(param => SwitchTab(param));
        RemoveCustomShortageCommand = new RelayCommand(async param => await RemoveCustomShortageAsync(param as CustomShortageItem));
        // The print task is kept in LastPrint so it can be awaited, and the button is enabled only
        // while CanPrintShortages holds.
        PrintShortagesCommand = new RelayCommand(() => LastPrint = PrintShortagesAsync(), () => CanPrintShortages);
        CloseCommand = new RelayCommand(Close);

        // Both loads start at once and are not awaited, so the constructor returns before any data
        // arrives and the two loads can finish in either order.
        _ = LoadDataAsync();
        _ = LoadCustomShortagesAsync();
    }

    // ═══ تحميل البيانات ═══
    private async Task LoadDataAsync()
    {
        IsLoading = true;
        try
        {
            // The loader returns items already built off the UI thread; the boolean argument is
            // passed through unchanged.
            var loaded = await ShortageListLoader.LoadOffUiAsync(ShortageListLoader.NewAppContext, false);
            if (loaded.Items.Count == 0)
            {
                // Awaited directly because IsLoading is still true here, so the IsEmpty setter
                // below will not start the check itself.
                await RefreshEmptyTruthAsync();
                _allLowStockProducts = new List<LowStockProductItem>();
                TotalCount = 0;
                IsEmpty = true;
                ApplyFilters();
                return;
            }

            // Highest purchase priority first, then highest daily profit, then lowest quantity,
            // then name. Two items with equal priority and profit are ordered by quantity, so one
            // at 0 comes before one at 3.
            _allLowStockProducts = loaded.Items
                .OrderByDescending(x => x.PurchasePriority)
                .ThenByDescending(x => x.DailyProfit)
                .ThenBy(x => x.Quantity)
                .ThenBy(x => x.Name)
                .ToList();

            // Each item reports its own checkbox changes so the selected count and select-all
            // state stay current.
            foreach (var item in _allLowStockProducts)
                item.SelectionChanged += OnItemSelectionChanged;

            var products = _allLowStockProducts.Select(i => i.Product);
            var packs = await InventoryDialogsBox.LoadPacksAsync(_allLowStockProducts.Select(i => i.Product.Id));
            // Pack data for the loaded product ids is fetched and then applied to the product
            // objects before the list is shown.
            InventoryDialogsBox.Fill(products, packs);

            TotalCount = _allLowStockProducts.Count;
            // Always false here because the empty case has already returned, but setting it clears
            // a previous empty state.
            IsEmpty = TotalCount == 0;
            OnPropertyChanged(nameof(GroupedCount));
            // Categories are rebuilt before the filters run, so the chips carry counts from the
            // new list.
            await LoadCategoriesAsync();
            ApplyFilters();
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError($"تعذّر تحميل قائمة النواقص: {ex.Message}", "خطأ");
        }
        finally
        {
            // Reset in finally so that later IsEmpty changes can start the empty-state check
            // again, even when the load failed.
            IsLoading = false;
        }
    }

    /// <summary>
    /// إثراء أصناف النواقص ببيانات آخر شراء (السعر، العبوة، المورّد، التاريخ)
    /// والتصنيف والأنواع المطلوبة للأصناف المجمّعة.
    /// </summary>
    internal static async Task EnrichPurchaseDataAsync(AppDbContext context, List<LowStockProductItem> items)
    {
        // Nothing is queried for an empty list.
        if (items.Count == 0) return;

        try
        {
            var ids = items.Select(i => i.Product.Id).ToList();
            var catIds = items
                .Where(i => i.Product.CategoryId.HasValue)
                .Select(i => i.Product.CategoryId.Value)
                .Distinct()
                .ToList();

            var categoryNames = await context.Categories.AsNoTracking()
                .Where(c => catIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => c.Name);

            // Purchases are looked up by the ids heirs.HeirOf and heirs.WithFolded produce, not by
            // the raw product ids, so one item can draw on purchases recorded under other ids that
            // share its HeirOf key.
            var heirs = await MergedHeirs.LoadAsync(context);
            var buyIds = heirs.WithFolded(ids.Select(heirs.HeirOf));

            var purchases = await context.PurchaseItems.AsNoTracking()
                .Where(pi => buyIds.Contains(pi.ProductId))
                .Join(context.Purchases.AsNoTracking(),
                    pi => pi.PurchaseId,
                    pu => pu.Id,
                    (pi, pu) => new { pi.ProductId, pi.PurchasePrice, pi.PackagingUnits, pu.PurchaseDate, pu.SupplierId })
                .ToListAsync();

            // Per HeirOf key the purchase with the latest PurchaseDate wins; among purchases dated
            // the same, the one taken is whichever comes first from the query.
            var lastPurchases = purchases
                .GroupBy(x => heirs.HeirOf(x.ProductId))
                .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.PurchaseDate).First());

            var supIds = lastPurchases.Values.Select(v => v.SupplierId).Distinct().ToList();
            var supplierNames = await context.Suppliers.AsNoTracking()
                .Where(s => supIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.Name);

            var groupedIds = items
                .Where(i => i.Product.IsGrouped)
                .Select(i => i.Product.Id)
                .ToList();

            // Variants are gathered per product in Id order as (name, barcode) pairs; only grouped
            // products are queried.
            var variantsByProduct = new Dictionary<int, List<(string, string)>>();
            if (groupedIds.Count > 0)
            {
                var variants = await context.ProductVariants.AsNoTracking()
                    .Where(v => groupedIds.Contains(v.ProductId))
                    .OrderBy(v => v.Id)
                    .Select(v => new { v.ProductId, v.VariantName, v.Barcode })
                    .ToListAsync();

                foreach (var v in variants)
                {
                    if (!variantsByProduct.TryGetValue(v.ProductId, out var list))
                        variantsByProduct[v.ProductId] = list = new List<(string, string)>();
                    list.Add((v.VariantName, v.Barcode));
                }
            }

            var requestedByProduct = new Dictionary<int, string>();
            if (groupedIds.Count > 0)
            {
                // Only open requests that actually name variants are read, newest Id first; the
                // check below keeps the first per product, so the newest request wins and older
                // ones are ignored.
                var requests = await context.CustomShortages.AsNoTracking()
                    .Where(cs => !cs.IsPurchased
                        && groupedIds.Contains(cs.ProductId)
                        && cs.RequestedVariants != null
                        && cs.RequestedVariants != "")
                    .OrderByDescending(cs => cs.Id)
                    .Select(cs => new { cs.ProductId, cs.RequestedVariants, cs.PurchasedVariants })
                    .ToListAsync();

                foreach (var request in requests)
                {
                    if (!requestedByProduct.ContainsKey(request.ProductId))
                        requestedByProduct[request.ProductId] = VariantFlavorHelper.RemainingRequested(
                            request.RequestedVariants, request.PurchasedVariants);
                }
            }

            // Only packagings shown in purchases and holding more than one unit count; per product
            // the largest unit count wins.
            var packagings = await context.ProductPackagings.AsNoTracking()
                .Where(pk => ids.Contains(pk.ProductId) && pk.ShowInPurchases && pk.UnitsCount > 1)
                .ToListAsync();
            var largestPack = packagings
                .GroupBy(pk => pk.ProductId)
                .ToDictionary(g => g.Key, g => g.Max(x => x.UnitsCount));

            foreach (var item in items)
            {
                var product = item.Product;
                lastPurchases.TryGetValue(heirs.HeirOf(product.Id), out var last);

                // Pack size comes from the largest packaging, or from the last purchase when no
                // packaging qualifies. A last purchase of 6 units with no packaging gives
                // PackUnits 6; with neither, PackUnits stays 0.
                int packUnits = largestPack.TryGetValue(product.Id, out var units) ? units : 0;
                if (packUnits <= 1 && last != null && last.PackagingUnits > 1)
                    packUnits = last.PackagingUnits;

                // The unit price divides the last purchase price by its unit count, with a count
                // of 0 treated as 1 to avoid dividing by zero. A purchase of 12 units at 60 gives
                // UnitPrice 5; if the pack size is also 12, PackPriceOverride becomes 60. With no
                // purchase the product's own purchase price is used.
                int purchasedUnits = last != null && last.PackagingUnits > 0 ? last.PackagingUnits : 1;
                item.UnitPrice = last != null ? last.PurchasePrice / purchasedUnits : product.PurchasePrice;
                item.PackUnits = packUnits;
                if (last != null && purchasedUnits > 1 && purchasedUnits == packUnits)
                    item.PackPriceOverride = last.PurchasePrice;

                // An empty supplier name stands for no last purchase or a supplier id with no name
                // found.
                item.LastSupplier = last != null && supplierNames.TryGetValue(last.SupplierId, out var supplier) ? supplier : "";
                item.LastPurchase = last?.PurchaseDate;

                // Flavour fields are filled only for grouped products that have variants; others
                // keep whatever values they already had.
                if (product.IsGrouped && variantsByProduct.TryGetValue(product.Id, out var productVariants))
                {
                    requestedByProduct.TryGetValue(product.Id, out var requested);
                    item.AllFlavors = VariantFlavorHelper.BuildLabels(productVariants, true);
                    item.RequestedVariants = requested;
                    item.Flavors = VariantFlavorHelper.Join(VariantFlavorHelper.ResolveLabelsForPrint(productVariants, requested));
                }

                // Items without a category, or whose category id was not found, are labelled with
                // the fixed no-category name.
                item.CategoryName = product.CategoryId.HasValue && categoryNames.TryGetValue(product.CategoryId.Value, out var categoryName)
                    ? categoryName
                    : "بدون تصنيف";
            }
        }
        catch (Exception) { }
    }

    private void OnItemSelectionChanged(object? sender, EventArgs e)
    {
        UpdateSelectedCount();
        UpdateSelectAllState();
    }

    private void UpdateSelectedCount()
    {
        SelectedCount = FilteredProducts.Count(p => p.IsSelected);
    }

    /// <summary>
    /// The backing field is written directly because the IsAllSelected setter would push the value
    /// onto every item and override their individual choices. An empty filtered list counts as not
    /// all selected.
    /// </summary>
    private void UpdateSelectAllState()
    {
        if (FilteredProducts.Count == 0)
            _isAllSelected = false;
        else
            _isAllSelected = FilteredProducts.All(p => p.IsSelected);

        OnPropertyChanged(nameof(IsAllSelected));
    }

    /// <summary>
    /// Uses its own DI scope and database context, so it can run while other loads are in progress.
    /// </summary>
    private async Task LoadCategoriesAsync()
    {
        try
        {
            using var scope = App.ServiceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            var categoryIds = _allLowStockProducts
                .Where(p => p.Product.CategoryId.HasValue)
                .Select(p => p.Product.CategoryId.Value)
                .Distinct()
                .ToList();

            // The database orders by SortOrder and name, but the ordering below by item count
            // replaces it.
            var categories = await context.Categories.AsNoTracking()
                .Where(c => categoryIds.Contains(c.Id))
                .OrderBy(c => c.SortOrder)
                .ThenBy(c => c.Name)
                .ToListAsync();

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                CategoryFilters.Clear();
                // The all chip always comes first, created selected, with the full item count.
                CategoryFilters.Add(new LowStockCategoryFilter
                {
                    Id = null,
                    Name = "الكل",
                    Count = _allLowStockProducts.Count,
                    IsSelected = true
                });

                var perCategory = _allLowStockProducts
                    .Where(p => p.Product.CategoryId.HasValue)
                    .GroupBy(p => p.Product.CategoryId.Value)
                    .ToDictionary(g => g.Key, g => g.Count());

                // Categories with the most shortage items come first, ties broken by name. For
                // example, 5 items in one category and 2 in another puts the first before the
                // second.
                foreach (var category in categories
                    .OrderByDescending(c => perCategory.TryGetValue(c.Id, out var k) ? k : 0)
                    .ThenBy(c => c.Name))
                {
                    CategoryFilters.Add(new LowStockCategoryFilter
                    {
                        Id = category.Id,
                        Name = category.Name,
                        Count = perCategory.TryGetValue(category.Id, out var count) ? count : 0
                    });
                }

                // Chips are hidden when no loaded item has a category; the all chip alone is not
                // enough.
                HasCategories = categories.Count > 0;

                // The chosen category stays highlighted and filtering while it still has a chip;
                // once its last item is gone the filter returns to the all chip.
                SelectCategory(CategoryFilters.Any(c => c.Id == SelectedCategoryId) ? SelectedCategoryId : null);
            });
        }
        catch (Exception) { }
    }

    /// <summary>تطبيق الفلاتر على النواقص العامة — بحث ذكي (باركود + أسماء عربية مطبّعة)</summary>
    private void ApplyFilters()
    {
        // Invoked synchronously on the UI dispatcher because it clears and refills a bound
        // collection, and it can be reached from background continuations.
        Application.Current.Dispatcher.Invoke(() =>
        {
            FilteredProducts.Clear();
            IEnumerable<LowStockProductItem> filtered = _allLowStockProducts;

            // The other status values, including the all value, apply no status filter.
            if (_statusFilter == "ناقص")
                filtered = filtered.Where(p => p.Quantity > 0);
            else if (_statusFilter == "نافد")
                filtered = filtered.Where(p => p.Quantity <= 0);

            if (GroupedOnly)
                filtered = filtered.Where(p => p.Product.IsGrouped);

            if (SelectedCategoryId.HasValue)
                filtered = filtered.Where(p => p.Product.CategoryId == SelectedCategoryId.Value);

            // Search mode is chosen from the text. Digits alone match the trimmed text as a
            // barcode substring. Arabic text needs every word to appear in the normalised name, so
            // a two-word query matches only names containing both. Digits with Latin letters
            // accept either a barcode match or the word match. Any other mode hides every item.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var searchType = ArabicTextHelper.GetSearchType(SearchText);
                var normalizedQuery = ArabicTextHelper.Normalize(SearchText);
                // Words are split on spaces, commas (Latin and Arabic), hyphens and underscores,
                // then lower-cased.
                var searchWords = normalizedQuery.Split(new[] { ' ', ',', '،', '-', '_' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(w => !string.IsNullOrWhiteSpace(w))
                    .Select(w => w.ToLower())
                    .ToList();

                filtered = filtered.Where(item =>
                {
                    var product = item.Product;
                    switch (searchType)
                    {
                        case ArabicTextHelper.SearchType.NumericOnly:
                            return product.Barcode.Contains(SearchText.Trim());
                        case ArabicTextHelper.SearchType.Arabic:
                            var normalizedName = ArabicTextHelper.Normalize(product.Name);
                            return searchWords.All(word => normalizedName.Contains(word));
                        case ArabicTextHelper.SearchType.NumericWithEnglish:
                            if (product.Barcode.Contains(SearchText.Trim())) return true;
                            var normalized = ArabicTextHelper.Normalize(product.Name);
                            return searchWords.All(word => normalized.Contains(word));
                        default:
                            return false;
                    }
                });
            }

            foreach (var item in filtered)
                FilteredProducts.Add(item);

            FilteredCount = FilteredProducts.Count;
            // The empty state appears only when nothing is loaded at all; a filter that hides
            // everything leaves it off, and FilteredCount shows the zero instead.
            IsEmpty = FilteredProducts.Count == 0 && _allLowStockProducts.Count == 0;
            OnPropertyChanged(nameof(LowCount));
            OnPropertyChanged(nameof(OutCount));
            // The rebuilt collection may hold a different set of items, so the selection count and
            // select-all state are recomputed from it.
            UpdateSelectedCount();
            UpdateSelectAllState();
        });
    }

    private void ClearSearch()
    {
        SearchText = string.Empty;
    }

    /// <summary>
    /// Exactly one chip ends up selected: the one whose Id equals the argument, or the all chip
    /// when it is null.
    /// </summary>
    private void SelectCategory(int? categoryId)
    {
        foreach (var filter in CategoryFilters)
            filter.IsSelected = filter.Id == categoryId;

        SelectedCategoryId = categoryId;
    }

    // ═════ أصناف تحت حدّها الأدنى ولم تُسجَّل بعدُ في النواقص (حالة الفراغ) ═════
    private List<int> _offerIds = new();
    /// <summary>
    /// Products removed in this dialog are kept out of the offer list for the rest of the session,
    /// even if the server still reports them as below minimum and unregistered.
    /// </summary>
    private readonly HashSet<int> _removedThisSession = new();

    /// <summary>آخر مهمّة تحقّق من سبب الفراغ.</summary>
    internal Task LastEmptyTruth { get; private set; } = Task.CompletedTask;

    /// <summary>آخر مهمّة تسجيل لما تحت الحدّ.</summary>
    internal Task LastRegisterBelowMinimum { get; private set; } = Task.CompletedTask;

    /// <summary>عدد النواقص المسجّلة الحيّة عند التحقّق من الفراغ.</summary>
    private int _registeredLiveCount;

    /// <summary>الفراغ بسبب توفّر ما سُجِّل للشراء.</summary>
    public bool EmptyAllRestocked => _registeredLiveCount > 0;

    /// <summary>
    /// The title depends only on whether the server reported any live registered shortages during
    /// the last check.
    /// </summary>
    public string EmptyTitle => EmptyAllRestocked
        ? "كل ما سجّلته للشراء متوفّرٌ الآن"
        : "لم تسجّل أصنافاً للشراء بعد";

    public string EmptyHint => "اضغط شارة «+ ناقص» بجانب الصنف في جدول المخزون لتسجيله";

    /// <summary>عدد الأصناف تحت حدّها الأدنى ولم تُسجَّل في النواقص.</summary>
    public int UnregisteredBelowMinimumCount => OfferCount;

    private int OfferCount => _offerIds.Count;

    public bool HasUnregisteredBelowMinimum => OfferCount > 0;

    public string UnregisteredBelowMinimumText => CountText(OfferCount);

    public string RegisterBelowMinimumButtonText =>
        OfferCount == 1 ? "سجّله في النواقص" : "سجّلها كلّها في النواقص";

    /// <summary>
    /// Created on first use. It is disabled while a registration is running, which stops a second
    /// batch from starting.
    /// </summary>
    public System.Windows.Input.ICommand RegisterBelowMinimumCommand =>
        _registerBelowMinimumCommand ??= new RelayCommand(
            execute: () => LastRegisterBelowMinimum = RegisterBelowMinimumAsync(),
            canExecute: () => !_registering && HasUnregisteredBelowMinimum);

    private RelayCommand? _registerBelowMinimumCommand;

    /// <summary>عتبةُ التأكيد قبل التسجيل دفعةً واحدة.</summary>
    internal const int ConfirmFrom = 10;

    /// <summary>نصّ عدد الأصناف تحت الحدّ بصيغة العدد العربية.</summary>
    internal static string CountText(int n) => n switch
    {
        <= 0 => string.Empty,
        1 => "صنفٌ واحد تحت الحدّ لم يُسجَّل",
        2 => "صنفان تحت الحدّ لم يُسجَّلا",
        _ when n % 100 is >= 3 and <= ConfirmFrom => $"{n} أصناف تحت الحدّ لم تُسجَّل",
        _ when n % 100 is 0 or 1 or 2 => $"{n} صنف تحت الحدّ لم يُسجَّل",
        _ => $"{n} صنفاً تحت الحدّ لم يُسجَّل",
    };

    /// <summary>
    /// Builds on CountText, which picks the Arabic noun form from n and n % 100. For example, 12
    /// gives 12 % 100 = 12 and takes the last form, 103 gives 3 and takes the plural form, and 100
    /// gives 0 and takes the singular form. The confirm threshold of 10 doubles as the top of the
    /// plural range.
    /// </summary>
    internal static string ConfirmText(int n) =>
        CountText(n) + ".\nتسجيلها كلّها في قائمة النواقص دفعةً واحدة؟\nيمكن إزالة أيٍّ منها بعدها بزرّ «✕».";

    /// <summary>الصنف المُزال لا يُعرض ثانيةً للتسجيل في هذه الجلسة.</summary>
    internal void ForgetFromOffer(int productId)
    {
        // Ids of zero or below are ignored.
        if (productId > 0)
            _removedThisSession.Add(productId);
    }

    /// <summary>
    /// Reads two facts from the server: how many registered shortages are live, and which products
    /// sit below minimum without being registered. On failure both are reset, so the dialog shows
    /// the not-yet-registered title and no offer. Notification runs in every case.
    /// </summary>
    private async Task RefreshEmptyTruthAsync()
    {
        try
        {
            (int liveCount, List<int> offers) = await ShortageListLoader
                .CountEmptyTruthOffUiAsync(ShortageListLoader.NewAppContext);

            _registeredLiveCount = liveCount;
            _offerIds = offers.Where(id => !_removedThisSession.Contains(id)).ToList();
        }
        catch (Exception)
        {
            _registeredLiveCount = 0;
            _offerIds = new List<int>();
        }
        NotifyEmptyTruth();
    }

    private void NotifyEmptyTruth()
    {
        OnPropertyChanged(nameof(EmptyAllRestocked));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(UnregisteredBelowMinimumCount));
        OnPropertyChanged(nameof(HasUnregisteredBelowMinimum));
        OnPropertyChanged(nameof(UnregisteredBelowMinimumText));
        OnPropertyChanged(nameof(RegisterBelowMinimumButtonText));
        // The register button's enabled state depends on the offer count, so its CanExecute is
        // re-raised too.
        _registerBelowMinimumCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Works on a copy of the offer ids so a refresh during the await cannot change the batch. With
    /// ConfirmFrom at 10, nine items register without asking and ten need confirmation.
    /// </summary>
    private async Task RegisterBelowMinimumAsync()
    {
        if (_registering) return;
        var batch = _offerIds.ToList();
        if (batch.Count == 0) return;

        // تأكيدٌ قبل تسجيل دفعةٍ كبيرة.
        if (batch.Count >= ConfirmFrom &&
            !pos_app.Shared.Helpers.DialogHelper.ConfirmDestructive(
                ConfirmText(batch.Count), "تسجيل النواقص", "سجّلها"))
            return;

        // The flag is set before the await and cleared in finally, so the button stays disabled
        // for the whole round trip even when it fails.
        _registering = true;
        _registerBelowMinimumCommand?.RaiseCanExecuteChanged();
        try
        {
            var registered = await ShortageListLoader.RegisterBelowMinimumOffUiAsync(
                ShortageListLoader.NewAppContext, batch);
            // The audit entry and change event are raised only when the server reported at least
            // one registered id.
            if (registered.Count > 0)
            {
                AuditService.Log("CustomShortageAdd", "CustomShortage", null,
                    "تسجيل ما بلغ حدّه الأدنى دفعةً واحدة",
                    new { count = registered.Count, ids = registered });
                InventoryEvents.RaiseProductsChanged();
            }
            // لا نطرح الأصناف محلّياً: يُعاد تحميلُ القائمة.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError($"تعذّر تسجيل الأصناف في النواقص: {ex.Message}", "خطأ");
        }
        finally
        {
            _registering = false;
            _registerBelowMinimumCommand?.RaiseCanExecuteChanged();
        }
    }

    // ═════ الإزالة من النواقص ═════
    private async Task RemoveFromLowStockAsync(LowStockProductItem? item)
    {
        // The list is changed locally only when the service reports rows removed; a zero result
        // leaves everything as it was. After removal the item is barred from the offer list,
        // detached, taken out of both collections, and the category chips are rebuilt with new
        // counts. Emptying the list also starts the empty-state check, because IsLoading is false
        // here.
        if (item == null) return;

        try
        {
            using var scope = App.ServiceProvider.CreateScope();
            var shortageService = scope.ServiceProvider.GetRequiredService<IShortageService>();
            var removed = await shortageService.RemoveAsync(item.Product.Id);

            if (removed > 0)
            {
                ForgetFromOffer(item.Product.Id);
                AuditService.Log("LowStockRemove", "Product", item.Product.Id, item.Product.Name);
                item.SelectionChanged -= OnItemSelectionChanged;
                _allLowStockProducts.Remove(item);
                FilteredProducts.Remove(item);
                TotalCount = _allLowStockProducts.Count;
                IsEmpty = TotalCount == 0;
                UpdateSelectedCount();
                UpdateSelectAllState();
                await LoadCategoriesAsync();
                InventoryEvents.RaiseProductsChanged();
            }
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError($"تعذّرت الإزالة من النواقص — لم تُحفظ، والصنف ما يزال في القائمة:\n{ex.Message}", "خطأ");
        }
    }

    private async Task RemoveSelectedAsync()
    {
        // Only visible selected items are removed. A confirmation is shown before any server call.
        var selectedItems = FilteredProducts.Where(p => p.IsSelected).ToList();
        if (selectedItems.Count == 0) return;

        if (!DialogHelper.ConfirmDestructive(
            $"هل تريد إزالة {selectedItems.Count} منتج من قائمة النواقص؟", "تأكيد الحذف", "إزالة من النواقص"))
            return;

        try
        {
            using var scope = App.ServiceProvider.CreateScope();
            var shortageService = scope.ServiceProvider.GetRequiredService<IShortageService>();

            int removed = 0;
            // Removals run one after another through one service scope. When their total is
            // positive, every selected item is dropped locally.
            foreach (var item in selectedItems)
                removed += await shortageService.RemoveAsync(item.Product.Id);

            if (removed > 0)
            {
                foreach (var item in selectedItems)
                {
                    ForgetFromOffer(item.Product.Id);
                    item.SelectionChanged -= OnItemSelectionChanged;
                    _allLowStockProducts.Remove(item);
                    FilteredProducts.Remove(item);
                }

                TotalCount = _allLowStockProducts.Count;
                IsEmpty = TotalCount == 0;
                // Written directly so the setter does not loop over the remaining items and change
                // their selection.
                _isAllSelected = false;
                OnPropertyChanged(nameof(IsAllSelected));
                UpdateSelectedCount();
                await LoadCategoriesAsync();
                InventoryEvents.RaiseProductsChanged();
            }
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError($"تعذّرت إزالة المحدّد من النواقص:\n{ex.Message}", "خطأ");
        }
    }

    // ═════ التبويبات ═════
    private void SwitchTab(object? param)
    {
        // The tab index arrives as a string parameter such as "1"; anything that does not parse is
        // ignored.
        if (param is string indexStr && int.TryParse(indexStr, out int idx))
            SelectedTabIndex = idx;
    }

    /// <summary>تحميل نواقص المنتجات من الجدول المخصّص</summary>
    private async Task LoadCustomShortagesAsync()
    {
        // Uses raw ADO.NET on the EF context's connection, opening it if needed. It first checks
        // the database's catalog (SQL Server's or SQLite's) for the CustomShortages table; when the
        // table is absent, the tab shows as empty instead of failing.
        try
        {
            using var scope = App.ServiceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            var connection = context.Database.GetDbConnection();
            if (connection.State != System.Data.ConnectionState.Open)
                await connection.OpenAsync();

            using var checkCmd = connection.CreateCommand();
            checkCmd.CommandText = context.Database.IsSqlServer()
                ? "SELECT COUNT(*) FROM sys.tables WHERE name = 'CustomShortages'"
                : "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'CustomShortages'";
            var tableExists = Convert.ToInt32(await checkCmd.ExecuteScalarAsync()) > 0;

            if (!tableExists)
            {
                _allCustomProducts = new List<CustomShortageItem>();
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    FilteredCustomProducts.Clear();
                    CustomFilteredCount = 0;
                    OnPropertyChanged(nameof(IsCustomEmpty));
                });
                return;
            }

            using var cmd = connection.CreateCommand();
            // Newest additions come first. The inner join drops shortage rows whose product no
            // longer exists.
            cmd.CommandText = @"
                    SELECT cs.Id, cs.ProductId, p.Barcode, p.Name AS ProductName,
                           cs.AddedByUserName, cs.Note, cs.AddedAt
                    FROM CustomShortages cs
                    INNER JOIN Products p ON cs.ProductId = p.Id
                    ORDER BY cs.AddedAt DESC";

            var items = new List<CustomShortageItem>();
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Columns are read by position in SELECT order; null text becomes an empty string
                // and a null date stays null.
                items.Add(new CustomShortageItem
                {
                    Id = reader.GetInt32(0),
                    ProductId = reader.GetInt32(1),
                    Barcode = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    ProductName = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    AddedByUserName = reader.IsDBNull(4) ? "" : reader.GetString(4),
                    Note = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    AddedAt = reader.IsDBNull(6) ? null : reader.GetDateTime(6)
                });
            }

            _allCustomProducts = items;
            // The filter runs on the dispatcher, so these rows can be published from a background
            // continuation.
            ApplyCustomFilters();
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError($"تعذّر تحميل النواقص المخصّصة: {ex.Message}", "خطأ");
        }
    }

    /// <summary>تطبيق الفلاتر على النواقص المخصصة — بحث ذكي (باركود + أسماء عربية مطبّعة)</summary>
    private void ApplyCustomFilters()
    {
        // Applies the same search rules as ApplyFilters, matching ProductName and Barcode; status,
        // category and grouped filters do not apply to this tab.
        Application.Current.Dispatcher.Invoke(() =>
        {
            FilteredCustomProducts.Clear();
            IEnumerable<CustomShortageItem> filtered = _allCustomProducts;

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var searchType = ArabicTextHelper.GetSearchType(SearchText);
                var normalizedQuery = ArabicTextHelper.Normalize(SearchText);
                var searchWords = normalizedQuery.Split(new[] { ' ', ',', '،', '-', '_' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(w => !string.IsNullOrWhiteSpace(w))
                    .Select(w => w.ToLower())
                    .ToList();

                filtered = filtered.Where(item =>
                {
                    switch (searchType)
                    {
                        case ArabicTextHelper.SearchType.NumericOnly:
                            return item.Barcode.Contains(SearchText.Trim());
                        case ArabicTextHelper.SearchType.Arabic:
                            var normalizedName = ArabicTextHelper.Normalize(item.ProductName);
                            return searchWords.All(word => normalizedName.Contains(word));
                        case ArabicTextHelper.SearchType.NumericWithEnglish:
                            if (item.Barcode.Contains(SearchText.Trim())) return true;
                            var normalized = ArabicTextHelper.Normalize(item.ProductName);
                            return searchWords.All(word => normalized.Contains(word));
                        default:
                            return false;
                    }
                });
            }

            foreach (var item in filtered)
                FilteredCustomProducts.Add(item);

            CustomFilteredCount = FilteredCustomProducts.Count;
            OnPropertyChanged(nameof(IsCustomEmpty));
        });
    }

    /// <summary>إزالة منتج من نواقص المنتجات</summary>
    private async Task RemoveCustomShortageAsync(CustomShortageItem? item)
    {
        // Deletes by the shortage row's own Id through a parameter. Local lists change only when a
        // row was actually deleted. The product id is also barred from the offer list.
        if (item == null) return;

        try
        {
            using var scope = App.ServiceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            var connection = context.Database.GetDbConnection();
            if (connection.State != System.Data.ConnectionState.Open)
                await connection.OpenAsync();

            using var cmd = connection.CreateCommand();
            cmd.CommandText = "DELETE FROM CustomShortages WHERE Id = @Id";
            var idParam = cmd.CreateParameter();
            idParam.ParameterName = "@Id";
            idParam.Value = item.Id;
            cmd.Parameters.Add(idParam);

            var result = await cmd.ExecuteNonQueryAsync();
            if (result > 0)
            {
                AuditService.Log("CustomShortageRemove", "CustomShortage", item.ProductId, item.ProductName);
                ForgetFromOffer(item.ProductId);
                _allCustomProducts.Remove(item);
                FilteredCustomProducts.Remove(item);
                CustomFilteredCount = FilteredCustomProducts.Count;
                OnPropertyChanged(nameof(IsCustomEmpty));
            }
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError($"تعذّرت الإزالة من النواقص — لم تُحفظ، والصنف ما يزال في القائمة:\n{ex.Message}", "خطأ");
        }
    }

    /// <summary>
    /// بناء صفوف التقرير من قائمة النواقص المحمّلة — بلا اتصال بقاعدة البيانات.
    /// </summary>
    public Task<List<ShortageReportRow>> BuildReportRowsAsync(IEnumerable<int>? onlyCategoryIds = null)
    {
        // Builds rows from memory only. A null or empty category set means every loaded item. Rows
        // follow the master list's priority order, and DailyRate is taken from PurchasePriority.
        // The result is already completed.
        var rows = new List<ShortageReportRow>();
        IEnumerable<LowStockProductItem> source = _allLowStockProducts;
        if (onlyCategoryIds != null)
        {
            var set = onlyCategoryIds.ToHashSet();
            if (set.Count > 0)
                source = source.Where(p => p.Product.CategoryId.HasValue && set.Contains(p.Product.CategoryId.Value));
        }

        var list = source.ToList();

        if (list.Count == 0)
            return Task.FromResult(rows);

        // كلُّ ما يحتاجه التقريرُ استُرجع مسبقاً مع قائمة النواقص.
        foreach (var p in list)
        {
            rows.Add(new ShortageReportRow
            {
                CategoryName = p.CategoryName,
                ProductName = p.Name,
                Barcode = p.Barcode,
                UnitPrice = p.UnitPrice,
                PackUnits = p.PackUnits,
                PackPriceOverride = p.PackPriceOverride,
                LastSupplier = p.LastSupplier,
                LastPurchase = p.LastPurchase,
                Flavors = p.Flavors,
                DailyRate = p.PurchasePriority,
                Quantity = p.Quantity,
                ReorderBoxes = p.ReorderBoxes
            });
        }

        return Task.FromResult(rows);
    }

    // ═══ تعديل الأنواع المطلوبة للصنف المجمّع ═══
    private ICommand? _editFlavorsCommand;
    /// <summary>
    /// Needs at least two known flavours. The current choice is read from storage, with null
    /// meaning nothing stored. Variants are fetched again, and the dialog opens only when at least
    /// two exist.
    /// </summary>
    public ICommand EditFlavorsCommand => _editFlavorsCommand ??= new RelayCommand(async param =>
    {
        if (param is not LowStockProductItem item) return;
        if (item.AllFlavors.Count < 2) return;

        var current = string.IsNullOrWhiteSpace(item.RequestedVariants)
            ? null
            : VariantFlavorHelper.FromStorage(item.RequestedVariants);

        List<pos_app.Models.ProductVariant> stockVariants;
        using (var vscope = App.ServiceProvider.CreateScope())
        {
            var products = vscope.ServiceProvider.GetRequiredService<IProductService>();
            stockVariants = await products.GetProductVariantsAsync(item.Product.Id);
        }
        if (stockVariants.Count < 2) return;

        var dlg = new ShortageVariantsDialog(item.Name, stockVariants, current) { Owner = _window };
        // A cancelled dialog still reloads the list when variant names were changed inside it, so
        // labels stay current.
        if (dlg.ShowDialog() != true)
        {
            // عند الإلغاء: إن تغيّرت أسماء الأنواع يُعاد تحميل القائمة.
            if (dlg.NamesChanged)
                await LoadDataAsync();

            return;
        }

        // Choosing every flavour is stored as null rather than as a full list.
        string? stored = dlg.AllSelected ? null : VariantFlavorHelper.ToStorage(dlg.SelectedFlavors);

        try
        {
            using var scope = App.ServiceProvider.CreateScope();
            var shortages = scope.ServiceProvider.GetRequiredService<IShortageService>();
            // A false result means nothing was updated, so the item keeps its old value.
            bool updated = await shortages.UpdateRequestedVariantsAsync(item.Product.Id, stored);
            if (!updated)
            {
                DialogHelper.ShowError("تعذّر حفظ الأنواع — لعلّ الصنف أُزيل من النواقص.", "خطأ");
                return;
            }

            item.RequestedVariants = stored;

            // A rename needs a full reload. Otherwise only this item's print label is recomputed
            // from its known flavours and the new stored value.
            if (dlg.NamesChanged)
            {
                // الأسماء تغيّرت: أعِد تحميلَ القائمة كاملةً.
                await LoadDataAsync();
            }
            else
            {
                item.Flavors = VariantFlavorHelper.Join(
                    VariantFlavorHelper.ResolveForPrint(item.AllFlavors, stored));
                item.RefreshFlavors();
            }
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError($"تعذّر حفظ الأنواع: {ex.Message}", "خطأ");
        }
    });

    /// <summary>آخر مهمّة طباعة.</summary>
    internal Task LastPrint { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Printing stops if reconciliation with the server fails. When a category is selected, only
    /// its items are printed. The test hook receives the rows in place of the modal preview.
    /// </summary>
    private async Task PrintShortagesAsync()
    {
        // مطابقة القائمة مع السيرفر قبل الطباعة.
        if (!await DropRemovedElsewhereAsync())
            return;

        // الطباعةُ ضمن التصنيف المحدَّد إن وُجد.
        try
        {
            var rows = await BuildReportRowsAsync(SelectedCategoryId.HasValue ? [SelectedCategoryId.Value] : null);
            if (rows.Count == 0)
            {
                pos_app.Shared.Helpers.DialogHelper.ShowWarning(
                    "لا توجد أصناف ناقصة للطباعة.", "تحذير");
                return;
            }

            if (PrintPreviewOverrideForTest != null)
            {
                PrintPreviewOverrideForTest(rows);
                return;
            }

            var dlg = new ShortagesPrintPreviewDialog(rows) { Owner = _window };
            dlg.ShowDialog();
        }
        catch (Exception ex)
        {
            pos_app.Shared.Helpers.DialogHelper.ShowError(
                $"تعذّر فتح معاينة الطباعة:\n{ex.Message}", "خطأ");
        }
    }

    /// <summary>
    /// إسقاط ما أُزيل من النواقص خارج هذه النافذة، بمطابقة القائمة الحيّة على السيرفر.
    /// إن تعذّرت المطابقة لا تُطبع الورقة.
    /// </summary>
    private async Task<bool> DropRemovedElsewhereAsync()
    {
        // Any loaded item whose product id is missing from the server's live list was removed
        // elsewhere and is dropped before printing. For example, with 20 loaded and 18 of them
        // live, 2 go, TotalCount becomes 18 and printing continues. If the live list cannot be
        // read, a warning is shown and false blocks the print, so a stale sheet is not produced.
        Dictionary<int, ShortageListLoader.LiveFact> live;
        try
        {
            live = await ShortageListLoader.LiveListOffUiAsync(
                ShortageListLoader.NewAppContext);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Shortages",
                $"نافذة نواقص المخزون: تعذّرت المطابقة قبل الطباعة: {ex.Message}", null);
            DialogHelper.ShowWarning(
                "تعذّر التحقّق من قائمة النواقص على السيرفر الآن، " +
                    "فلم تُطبع الورقة كي لا تخرج قائمةٌ قديمة فيها أصنافٌ أُزيلت.\n\n" +
                    "تأكّد من الاتصال بالسيرفر وأعد المحاولة.",
                "تعذّر التحقّق");
            return false;
        }

        var stale = _allLowStockProducts
            .Where(i => !live.ContainsKey(i.Product.Id))
            .ToList();

        if (stale.Count == 0)
            return true;

        foreach (var item in stale)
        {
            // Dropped items are detached and removed from both collections, as in the other
            // removal paths.
            item.SelectionChanged -= OnItemSelectionChanged;
            _allLowStockProducts.Remove(item);
            FilteredProducts.Remove(item);
        }
        TotalCount = _allLowStockProducts.Count;
        IsEmpty = TotalCount == 0;
        UpdateSelectedCount();
        return true;
    }

    /// <summary>
    /// Closes the host window given to the constructor.
    /// </summary>
    private void Close() => _window.Close();
}
