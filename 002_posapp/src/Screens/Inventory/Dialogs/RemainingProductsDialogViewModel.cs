/*
 * Holds the state of the remaining-products dialog for one audit. LoadAsync fetches the uncounted
 * rows, the audit's counted total and each product's largest pack, wraps each record in a row,
 * builds category chips from those rows, and then filters them into Displayed. Chips and the
 * search box narrow _all into Displayed, and every total, the selection count and the "all" tick
 * are recomputed from Displayed. Rows leave only through RemoveRows, either after the count card
 * saves one or after a zero run, and each removal also moves the counted total behind the X-of-Y
 * header. Until LoadAsync completes, _all is empty and _packs is null.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Helpers.Printing;
using pos_app.Shared.Services;
using pos_app.Screens.Inventory.Dialogs.ViewModels;
using RelayCommand = pos_app.Shared.Base.RelayCommand;

namespace pos_app.Screens.Inventory.Dialogs;

/// <summary>
/// One row of the remaining list. Wraps the service record so the quantity and value columns
/// are read from it as-is.
/// </summary>
public sealed class RemainingProductRow : BaseViewModel
{
    public RemainingProductRow(RemainingProduct product) { Product = product; }

    /// <summary>The underlying row — the count card and the printed report read it as-is.</summary>
    public RemainingProduct Product { get; }

    /// <summary>
    /// The identity and numeric columns pass straight through to Product, so a row always shows the
    /// record's values as loaded, and nothing here refreshes them.
    /// </summary>
    public int ProductId       => Product.ProductId;
    public string Name         => Product.Name;
    public string Barcode      => Product.Barcode;
    public int? CategoryId     => Product.CategoryId;
    public double Quantity     => Product.Quantity;
    public decimal Value       => Product.Value;

    // The product's largest pack and its name — for the column beside the quantity.
    // Set by LoadAsync.
    public int BoxUnits          { get; set; }
    /// <summary>
    /// These are plain auto-properties that raise no change notice, so LoadAsync assigns them
    /// before the row joins _all and is shown.
    /// </summary>
    public string BoxNameText    { get; set; }

    /// <summary>the quantity column, in boxes and pieces when a packaging is stored</summary>
    public string QuantityText   => InventoryDialogsBox.Text(Quantity, BoxUnits, BoxNameText,
                                                             StocktakeProgressRules.Qty(Quantity));
    /// <summary>
    /// This uses three fixed decimals with invariant digits and group separators, so 1234.5 becomes
    /// "1,234.500" whatever the machine's culture.
    /// </summary>
    public string ValueText      => Value.ToString("N3", CultureInfo.InvariantCulture);

    /// <summary>
    /// Ticking a row reports back to the list — the "select all" box tracks it and the count
    /// beside the action bar follows.
    /// </summary>
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // SetProperty reports false when the value did not change, so assigning the same tick
            // again fires no SelectionChanged.
            if (!SetProperty(ref _isSelected, value)) return;
            SelectionChanged?.Invoke(this);
        }
    }

    /// <summary>
    /// LoadAsync subscribes the dialog's handler to every row and unsubscribes it before a reload
    /// drops the rows.
    /// </summary>
    public event Action<RemainingProductRow>? SelectionChanged;
}

/// <summary>One category chip over the list, carrying its own count of remaining items.</summary>
public sealed class RemainingCategoryChip : BaseViewModel
{
    private bool _isSelected;

    /// <summary>null = the "الكل" or the "بدون تصنيف" chip.</summary>
    public int? Id { get; init; }
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// IsAll tells the "الكل" chip from the "بدون تصنيف" chip, since both carry a null Id, and
    /// SelectCategory skips IsAll chips when it looks up by id.
    /// </summary>
    public bool IsAll { get; init; }
    public int Count { get; init; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

/// <summary>
/// المنتجات الباقية — every product the count has not listed yet: a per-product count card,
/// a selection bar that turns a worked-through pile into a run of 0 counts, and a report of
/// what is shown.
///
/// The state here is the CURRENT draft of one audit (IInventoryAuditService.GetRemainingProductsAsync).
/// </summary>
public sealed class RemainingProductsDialogViewModel : BaseViewModel
{
    private readonly IInventoryAuditService _service;
    private readonly int _auditId;
    private readonly string _auditName;

    // what the header's X-of-Y is made of: rows already counted elsewhere + what is left
    private int _countedItems;
    // product → its largest pack — loaded with the list
    private Dictionary<int, LargestPack>? _packs;

    public RemainingProductsDialogViewModel(int auditId, string auditName, IInventoryAuditService service,
        bool showPurchaseValues, bool showZeroButton)
    {
        _auditId = auditId;
        _auditName = auditName;
        _service = service;
        ShowPurchaseValues = showPurchaseValues;
        ShowZeroButton = showZeroButton;

        // The count card is created once and its Saved event is wired here, so every save made
        // from this dialog strikes that product's row and tells the owner through Changed.
        CountCard = new StocktakeCountCardViewModel(service);
        CountCard.Saved += (_, e) =>
        {
            RemoveRows(new[] { e.ProductId });
            Changed?.Invoke(this, EventArgs.Empty);
        };

        // Each command's CanExecute checks IsBusy, so none is offered during a zero run. The zero
        // command also needs a ticked shown row, and printing needs at least one shown row.
        CountNowCommand = new RelayCommand(async p =>
        {
            if (p is RemainingProductRow row) await CountNowAsync(row);
        }, _ => !IsBusy);

        ZeroSelectedCommand = new RelayCommand(async _ => await ZeroSelectedAsync(),
            _ => !IsBusy && SelectedCount > 0);

        PrintCommand = new RelayCommand(_ => Print(), _ => !IsBusy && Displayed.Count > 0);

        ClearSearchCommand = new RelayCommand(_ => SearchText = string.Empty);

        // A parameter that is not an int becomes null, which SelectCategory resolves to the "بدون
        // تصنيف" chip if it exists and otherwise to "الكل".
        SelectCategoryCommand = new RelayCommand(p => SelectCategory(p as int?));
    }

    public const string EmptyText   = "لا شيء باقٍ بلا عدّ — كل الأصناف عُدّت";
    public const string NoMatchText = "لا صنفٌ باقٍ يطابق البحث";

    public string Title => "المنتجات الباقية — لم تُعدّ بعد في «" + _auditName + "»";

    /// <summary>whether purchase values are shown and printed</summary>
    public bool ShowPurchaseValues { get; }
    /// <summary>whether the footer's اعتبر المحدّد صفراً button is offered</summary>
    public bool ShowZeroButton { get; }

    public StocktakeCountCardViewModel CountCard { get; }
    public ICommand CountNowCommand { get; }
    public ICommand ZeroSelectedCommand { get; }
    public ICommand PrintCommand { get; }
    public ICommand ClearSearchCommand { get; }
    public ICommand SelectCategoryCommand { get; }

    /// <summary>
    /// The list changed on disk without a screen reload (a row counted, a run of 0s).
    /// </summary>
    public event EventHandler? Changed;

    // ===== counters =====

    /// <summary>rows still remaining</summary>
    public int TotalRemaining => _all.Count;

    /// <summary>"length of remaining list / (counted so far + length of remaining list)"</summary>
    public string CountOfText => StocktakeProgressRules.N(TotalRemaining) + " من "
        + StocktakeProgressRules.N(StocktakeProgressRules.TotalOf(_countedItems, TotalRemaining));

    /// <summary>
    /// Like CountOfText, this is derived from _countedItems and the remaining count, so it moves
    /// whenever RemoveRows adds to the first and shrinks the second.
    /// </summary>
    public double Fraction => StocktakeProgressRules.Fraction(_countedItems, TotalRemaining);

    // ===== chips =====

    public ObservableCollection<RemainingCategoryChip> Categories { get; } = [];

    /// <summary>
    /// A count above two means "الكل" plus at least two other chips. With exactly two, no orphan
    /// chip exists, so the lone named chip would hold every row. When names fail to load, only
    /// "الكل" exists.
    /// </summary>
    public bool HasCategories => Categories.Count > 2;

    // ===== filter — one box: the barcode, or every word of it in the name =====

    private string _searchText = string.Empty;
    public string SearchText
    {
        get => _searchText;
        set { if (SetProperty(ref _searchText, value)) Filter(); }
    }

    /// <summary>
    /// These two fields together pick the category filter, and BuildCategoriesAsync resets them to
    /// "الكل" on every load.
    /// </summary>
    private bool _allCategories = true;
    private int? _selectedCategoryId;

    /// <summary>the unfiltered list — what „الكل" and the category counters are made of</summary>
    private readonly List<RemainingProductRow> _all = [];

    public ObservableCollection<RemainingProductRow> Displayed { get; } = [];

    // ===== busy / empty =====

    private bool _isBusy;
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

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    // ===== totals, selection & footer actions =====

    /// <summary>the column totals of what is shown</summary>
    public int DisplayedCount => Displayed.Count;

    /// <summary>
    /// The sum is rounded to three places so fractional quantities don't show float residue: 0.1 +
    /// 0.2 shows as 0.3, not 0.30000000000000004.
    /// </summary>
    public double DisplayedQuantity => Math.Round(Displayed.Sum(r => r.Quantity), 3);

    public decimal DisplayedValue => Displayed.Sum(r => r.Value);

    /// <summary>
    /// Both counts run over Displayed only. A row that is ticked and then hidden by the filter
    /// keeps its tick but is not counted, and ZeroSelectedAsync skips it too.
    /// </summary>
    public int SelectedCount => Displayed.Count(r => r.IsSelected);
    public decimal SelectedValue => Displayed.Where(r => r.IsSelected).Sum(r => r.Value);

    public string ZeroButtonText => "اعتبر المحدّد صفراً (" + StocktakeProgressRules.N(SelectedCount) + ")";

    public string QuantityTotalText => InventoryDialogsBox.Total(StocktakeProgressRules.Qty(DisplayedQuantity));

    public string ValueTotalText => DisplayedValue.ToString("N3", CultureInfo.InvariantCulture);

    /// <summary>
    /// If _all still has rows but none are shown, the hint blames the search or filter; only a
    /// truly empty list gets EmptyText.
    /// </summary>
    public string EmptyHint => _all.Count == 0 ? EmptyText : NoMatchText;

    public bool ShowEmptyHint => !IsLoading && Displayed.Count == 0;

    private bool _isAllSelected;
    public bool IsAllSelected
    {
        get => _isAllSelected;
        set
        {
            // Assigning the value the field already holds returns here and ticks nothing.
            if (!SetProperty(ref _isAllSelected, value)) return;
            // checking „الكل" ticks only what is SHOWN (the filter)
            _suppressSelection = true;
            // While rows are ticked one by one, _suppressSelection stops each row's
            // SelectionChanged from recomputing the all-tick against a half-ticked list.
            // NotifySelection then runs once for the whole batch.
            foreach (var row in Displayed) row.IsSelected = value;
            _suppressSelection = false;
            NotifySelection();
        }
    }
    private bool _suppressSelection;

    // ===== load =====

    public async Task LoadAsync()
    {
        // The reads run in order: remaining rows, then the audit's progress for the counted total,
        // then packs for exactly the loaded product ids.
        IsLoading = true;
        try
        {
            var rows = await _service.GetRemainingProductsAsync(_auditId);
            var progress = await _service.GetProgressAsync(_auditId);
            _countedItems = progress.CountedItems;
            var packs = await InventoryDialogsBox.LoadPacksAsync(rows.Select(r => r.ProductId));
            _packs = packs;

            // Unhooking the old rows first keeps a row from an earlier load from calling back into
            // this list after it is dropped.
            foreach (var old in _all) old.SelectionChanged -= OnRowSelectionChanged;
            _all.Clear();
            foreach (var product in rows)
            {
                var row = new RemainingProductRow(product);
                (row.BoxUnits, row.BoxNameText) = InventoryDialogsBox.Of(_packs, product.ProductId);
                row.SelectionChanged += OnRowSelectionChanged;
                _all.Add(row);
            }

            // Categories are built before Filter runs because BuildCategoriesAsync resets the
            // category selection that Filter reads.
            await BuildCategoriesAsync();
            Filter();
        }
        catch (Exception ex)
        {
            // Any failure shows an error box and the method returns normally; state set before the
            // failure stays as it is.
            DialogHelper.ShowError("تعذّر تحميل المنتجات الباقية: " + ex.Message, "خطأ");
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(ShowEmptyHint));   // the hint depends on IsLoading
        }
    }

    /// <summary>
    /// Chips are built from the remaining rows themselves — a category the count has finished with
    /// simply has none left and drops out of the strip. Categories come by NAME (the rows have ids);
    /// a remaining row with a dangling id falls under "بدون تصنيف", never dropped from "الكل".
    /// </summary>
    private async Task BuildCategoriesAsync()
    {
        var names = new Dictionary<int, string>();
        try
        {
            // A fresh DI scope serves the category read and is disposed when the try block ends.
            using var scope = App.ServiceProvider.CreateScope();
            var categories = await scope.ServiceProvider.GetRequiredService<ICategoryService>().GetAllCategoriesAsync();
            foreach (var c in categories) names[c.Id] = c.Name;
        }
        catch { /* names unreadable: the whole list stays under "الكل" */ }

        Categories.Clear();
        // "الكل" always comes first, starts selected and counts every remaining row.
        Categories.Add(new RemainingCategoryChip { IsAll = true, Name = "الكل", Count = _all.Count, IsSelected = true });
        // Rows are grouped by category id. A group whose id has no loaded name gets no chip of its
        // own and is counted as orphan below. The named chips are ordered by name with the default
        // string comparer.
        foreach (var g in _all.Where(r => r.CategoryId is not null)
                              .GroupBy(r => r.CategoryId!.Value)
                              .Select(g => new { Id = g.Key, Count = g.Count(), Name = names.TryGetValue(g.Key, out var n) ? n : null })
                              .Where(x => x.Name is not null)
                              .OrderBy(x => x.Name))
        {
            Categories.Add(new RemainingCategoryChip { Id = g.Id, Name = g.Name!, Count = g.Count });
        }
        // Orphans are rows with no category id or with an id missing from names. For example, 10
        // rows with 6 in named categories, 3 without an id and 1 with an unknown id give an orphan
        // count of 4.
        var orphan = _all.Count(r => r.CategoryId is null || !names.ContainsKey(r.CategoryId.Value));
        // The orphan chip is added only beside at least one named chip; with no named chip, every
        // row already sits under "الكل".
        if (orphan > 0 && Categories.Count > 1)
            Categories.Add(new RemainingCategoryChip { Id = null, Name = "بدون تصنيف", Count = orphan });

        _allCategories = true;
        _selectedCategoryId = null;
        OnPropertyChanged(nameof(HasCategories));
    }

    private void SelectCategory(int? id)
    {
        // A null id matches the "بدون تصنيف" chip if it exists. An id with no matching chip leaves
        // chip null, so "الكل" is selected instead.
        var chip = Categories.FirstOrDefault(c => !c.IsAll && c.Id == id);
        var all = chip is null;
        foreach (var c in Categories) c.IsSelected = all ? c.IsAll : c == chip;
        _allCategories = all;
        // The passed id is kept even on the fall-back to "الكل"; Filter ignores it then because
        // _allCategories is true.
        _selectedCategoryId = id;
        Filter();
    }

    public void SelectChip(RemainingCategoryChip chip)
    {
        // Exactly the given chip is selected, and its IsAll and Id become the filter.
        foreach (var c in Categories) c.IsSelected = c == chip;
        _allCategories = chip.IsAll;
        _selectedCategoryId = chip.Id;
        Filter();
    }

    private void Filter()
    {
        IEnumerable<RemainingProductRow> src = _all;
        // A null _selectedCategoryId matches only rows whose CategoryId is null.
        if (!_allCategories)
            src = src.Where(r => r.CategoryId == _selectedCategoryId);

        // Barcode matching uses the trimmed raw text, while name matching uses the normalised text
        // split into words.
        var t = (SearchText ?? string.Empty).Trim();
        if (t.Length > 0)
        {
            // normalised on both sides
            var norm = ArabicTextHelper.Normalize(t);
            // For example, "milk, 1l" splits into "milk" and "1l". A row passes if its barcode
            // contains the whole "milk, 1l", or if its normalised name contains both words in any
            // order, ignoring case.
            var words = norm.Split([' ', ',', '،', '-', '_'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            src = src.Where(r => r.Barcode.Contains(t, StringComparison.OrdinalIgnoreCase)
                              || words.All(w => ArabicTextHelper.Normalize(r.Name).Contains(w, StringComparison.OrdinalIgnoreCase)));
        }

        // Matches are collected first, then Displayed is rebuilt in _all's order.
        var list = src.ToList();
        Displayed.Clear();
        foreach (var r in list) Displayed.Add(r);

        // „الكل" shows whether every shown row is ticked
        _isAllSelected = Displayed.Count > 0 && Displayed.All(r => r.IsSelected);
        // The backing field is set directly so the setter's tick loop does not run, and only the
        // notice goes out. Three shown rows all ticked give true; an empty page gives false.
        OnPropertyChanged(nameof(IsAllSelected));
        NotifyTotals();
    }

    // ===== selection & totals =====

    private void OnRowSelectionChanged(RemainingProductRow row)
    {
        if (_suppressSelection) return;
        // The rule matches Filter: true only when at least one row is shown and every shown row is
        // ticked.
        _isAllSelected = Displayed.Count > 0 && Displayed.All(r => r.IsSelected);
        OnPropertyChanged(nameof(IsAllSelected));
        NotifySelection();
    }

    private void NotifySelection()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectedValue));
        OnPropertyChanged(nameof(ZeroButtonText));
    }

    private void NotifyTotals()
    {
        // Every value derived from Displayed or _all is re-announced, and the selection values
        // follow through NotifySelection, because hiding or removing rows changes all of them.
        OnPropertyChanged(nameof(DisplayedCount));
        OnPropertyChanged(nameof(DisplayedQuantity));
        OnPropertyChanged(nameof(DisplayedValue));
        OnPropertyChanged(nameof(QuantityTotalText));
        OnPropertyChanged(nameof(ValueTotalText));
        OnPropertyChanged(nameof(TotalRemaining));
        OnPropertyChanged(nameof(CountOfText));
        OnPropertyChanged(nameof(Fraction));
        OnPropertyChanged(nameof(EmptyHint));
        OnPropertyChanged(nameof(ShowEmptyHint));
        NotifySelection();
    }

    /// <summary>
    /// Strike rows the count just dealt with out of the list — from both the unfiltered set and
    /// the page — then recompute every total. One mechanism for both writers (counting one via
    /// the count card, the selection zero run).
    /// </summary>
    private void RemoveRows(IEnumerable<int> productIds)
    {
        // The HashSet collapses duplicate ids and gives cheap lookups for both passes.
        var gone = new HashSet<int>(productIds);
        var removed = _all.RemoveAll(r => gone.Contains(r.ProductId));
        // The count uses only rows really removed from _all. For ids 5, 5 and 9 with only 5
        // present, _countedItems rises by 1.
        _countedItems += removed;   // the header's X-of-Y moves with every row actually counted
        // Walking Displayed from the end means RemoveAt shifts only rows already checked.
        for (var i = Displayed.Count - 1; i >= 0; i--)
            if (gone.Contains(Displayed[i].ProductId)) Displayed.RemoveAt(i);
        NotifyTotals();
    }

    // ===== per-item count card =====

    /// <summary>
    /// Opens the counting card for one remaining row. On Save the row is struck from the remaining list.
    /// </summary>
    private async Task CountNowAsync(RemainingProductRow row)
    {
        // re-read the stock NOW (it may have moved since this list was loaded); a failed read
        // shows an error and opens no card.
        double? stock;
        try
        {
            stock = await _service.GetLiveStockAsync(row.ProductId);
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError("تعذّرت قراءة رصيد الصنف: " + ex.Message, "خطأ");
            return;
        }
        // A null result shows the warning and strikes the row without opening the card; this path
        // does not raise Changed.
        if (stock is null)
        {
            DialogHelper.ShowWarning(StocktakeRules.GoneFromInventoryText(row.Name), "تحذير");
            RemoveRows([row.ProductId]);
            return;
        }
        // The card receives the freshly read stock, not the row's loaded quantity, and its Saved
        // handler from the constructor removes the row.
        CountCard.Open(new StocktakeCountTarget(_auditId, row.ProductId, row.Name, row.Barcode, stock,
            1, 0, null, null, row.BoxUnits, row.BoxNameText));
    }

    // ===== the selection's actions =====

    /// <summary>
    /// اعتبار الباقي صفراً — after a confirmation, records a count of 0 for every ticked row shown.
    /// </summary>
    private async Task ZeroSelectedAsync()
    {
        // Only ticked rows that are currently shown are zeroed; ticked rows hidden by the filter
        // are left as they are.
        var selected = Displayed.Where(r => r.IsSelected).ToList();
        if (selected.Count == 0)
        {
            DialogHelper.ShowWarning("حدّد الأصناف التي تريد اعتبارها صفراً أوّلاً", "تحذير");
            return;
        }
        var value = selected.Sum(r => r.Value);
        if (!DialogHelper.ConfirmDestructive(
                StocktakeProgressRules.ZeroSelectedConfirmText(selected.Count, value),
                "اعتبار الباقي صفراً", "اعتبرها صفراً")) return;

        IsBusy = true;
        BusyText = "جارٍ اعتبار " + StocktakeProgressRules.N(selected.Count) + " منتجاً صفراً…";
        try
        {
            var ids = selected.Select(r => r.ProductId).ToList();
            // Progress<int> is created on the calling thread, so its callback posts BusyText
            // updates back there while the service runs on the pool. For example, n = 40 with 120
            // ids reads "40 من 120".
            var progress = new Progress<int>(n =>
                BusyText = "جارٍ اعتبار المحدّد صفراً… " + StocktakeProgressRules.N(n) + " من " + StocktakeProgressRules.N(ids.Count));
            // Task.Run keeps the zero run off the UI thread, and IsBusy holds every command
            // disabled meanwhile.
            var outcome = await Task.Run(() => _service.ZeroProductsAsync(_auditId, ids, progress));

            // done + skipped both LEAVE the list: a settled row is not "remaining" any more.
            RemoveRows(outcome.ZeroedIds.Concat(outcome.SkippedIds));
            // Changed is raised whenever the service returns, even if nothing was zeroed. Failed
            // rows stay listed and keep their ticks.
            Changed?.Invoke(this, EventArgs.Empty);
            var summary = StocktakeProgressRules.ZeroDoneText(outcome.Zeroed, outcome.Skipped, outcome.Failed.Count);
            // The message follows the worst outcome: a lost connection is an error, any failure is
            // a warning, and otherwise it is a success.
            if (outcome.ConnectionLost)
                DialogHelper.ShowError(summary + "\n\nانقطع الاتصال بقاعدة البيانات — ما لم يُحفظ باقٍ في القائمة.", "خطأ");
            else if (outcome.Failed.Count > 0)
                DialogHelper.ShowWarning(summary, "تحذير");
            else
                DialogHelper.ShowSuccess(summary, "نجح");
        }
        catch (Exception ex)
        {
            // If the service throws, RemoveRows is never reached, so the list is left untouched.
            DialogHelper.ShowError("تعذّر التصفير: " + ex.Message, "خطأ");
        }
        finally
        {
            // Resetting in finally offers the commands again whatever the outcome.
            IsBusy = false;
            BusyText = string.Empty;
        }
    }

    // ===== print =====

    /// <summary>the shown rows as a report preview, with a WhatsApp caption</summary>
    private void Print()
    {
        try
        {
            var rows = Displayed.Select(r => r.Product).ToList();   // what is on screen is what is printed
            // Pages come from a factory over the snapshot taken above, so later list changes do
            // not alter this report, and the caption's row count comes from the same snapshot.
            PrintHelperExtensions.PreviewReport(
                ReportSource.Whole(() => RemainingListReportBuilder.CreatePages(_auditName, rows, ShowPurchaseValues, _packs)),
                RemainingListReportBuilder.DocName(_auditName),
                RemainingListReportBuilder.WhatsAppCaption(_auditName, rows.Count));
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError("تعذّر تجهيز قائمة الباقي: " + ex.Message, "خطأ");
        }
    }
}
