/*
 * Loads a product's packs into an ordered list of row view models, with the piece row first and
 * multi-piece rows after it by unit count. Row edits only mark the dialog dirty. Adding a pack
 * persists at once, and saving persists the whole on-screen list, both after PackagingListRule
 * validation. With a positive product id, rows come from IProductService in LoadAsync, and each
 * persist uses a fresh DI scope and raises a products-changed event. Otherwise the composed list
 * is exposed through Packagings. _saved holds the last accepted PackRow list, and closing reports
 * through CloseRequested whether anything was saved.
 */
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace pos_app.Screens.Inventory.Dialogs;

/// <summary>
/// ربط واجهة قائمة التعبئات: تحويل الصفوف إلى نماذج، وإضافة/حذف الصفوف،
/// والحفظ بعد التحقق في <see cref="PackagingListRule"/> ثم الحفظ
/// عبر <see cref="IProductService"/>.
/// </summary>
public class PackagingDialogViewModel : BaseViewModel
{
    /// <summary>
    /// Zero or below selects memory mode; both public constructors set it through the private one.
    /// </summary>
    private readonly int _productId;
    /// <summary>
    /// Read once from PackagingListRule at construction and handed to every row and to Compose, so
    /// all rows and the composed list use the same step.
    /// </summary>
    private readonly decimal _step;
    private string? _productBarcode;
    private string? _pieceName;
    private decimal _purchase;
    private decimal _piece;
    /// <summary>
    /// Only LoadAsync sets this, and it is passed to SaveProductPackagingsAsync. It stays null in
    /// memory mode and until a load succeeds.
    /// </summary>
    private decimal? _loadedPiece;
    /// <summary>
    /// Set by the row edit callback, Delete and ToggleDefault; cleared only by Apply and by a
    /// SaveAsync that succeeds.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// True only while PersistAsync runs; AddAsync and SaveAsync return at once while it is set, so
    /// a second click cannot start an overlapping persist.
    /// </summary>
    private bool _busy;
    private PackagingRowViewModel _newEntry = null!;

    /// <summary>
    /// When set, PersistAsync hands the composed list here instead of calling the service; error
    /// display and the products-changed event still follow its result.
    /// </summary>
    internal Func<List<ProductPackaging>, (bool ok, string? error)>? PersistOverrideForTest;
    /// <summary>
    /// When set, RequestCloseAsync uses it instead of the prompt; returning bool, it can never give
    /// the null answer that keeps the dialog open.
    /// </summary>
    internal Func<string, bool>? AskOverrideForTest;

    /// <summary>
    /// Captures the barcode and prices but builds no rows; LoadAsync must run afterwards to fill
    /// Rows, _saved and _loadedPiece.
    /// </summary>
    public PackagingDialogViewModel(Models.Product product)
        : this(product.Id, product.Name)
    {
        _productBarcode = product.Barcode;
        _purchase = product.PurchasePrice;
        _piece = product.SalePrice;
        // Rebuilt because the private constructor created the entry while _purchase and _piece
        // were still zero.
        NewEntry = CreateEntry();
    }

    /// <summary>وضع بلا منتج محفوظ: صفوف من البيانات المعروضة، والقبول يعيد
    /// التكوين ليحفظه الصنف نفسه (لا حفظ في قاعدة البيانات).</summary>
    public PackagingDialogViewModel(string productName, decimal purchasePrice, decimal piecePrice, IEnumerable<Models.ProductPackaging> current)
        : this(0, productName)
    {
        _purchase = purchasePrice;
        _piece = piecePrice;
        NewEntry = CreateEntry();
        // Builds the rows and _saved from the given packs, then composes Packagings at once, so
        // accepting without any change still returns a full list.
        Apply(current.ToList());
        Packagings = Compose(_saved);
    }

    /// <summary>
    /// Last accepted rows, replaced only by Apply, or by AddAsync and SaveAsync after validation
    /// and any database save succeed.
    /// </summary>
    private List<PackRow> _saved = new();

    public string ProductName { get; }
    public decimal PurchasePrice => _purchase;
    /// <summary>
    /// After Apply, index 0 is always the piece row; AddAsync inserts and SortRows orders the
    /// multi-piece rows behind it.
    /// </summary>
    public ObservableCollection<PackagingRowViewModel> Rows { get; } = new();
    /// <summary>النتيجة على الذاكرة (وضع بلا منتج محفوظ): يأخذها الصنف عند حفظه.</summary>
    public List<ProductPackaging> Packagings { get; private set; } = new();

    /// <summary>لا منتج محفوظ: التعديلات تبقى على الذاكرة.</summary>
    public bool IsMemoryMode => _productId <= 0;
    public bool IsDatabaseMode => !IsMemoryMode;
    public PackagingRowViewModel NewEntry
    {
        get => _newEntry;
        private set => SetProperty(ref _newEntry, value);
    }
    /// <summary>حُفظ تغيير واحد على الأقل خلال الحوار.</summary>
    public bool HasChanges { get; private set; }
    /// <summary>تغيير تحت التحرير يحتاج حفظاً حين قبول الحوار.</summary>
    public bool IsDirty => _dirty;

    /// <summary>
    /// Argument is true after a successful save, otherwise HasChanges. CancelCommand always passes
    /// false, even after an add was persisted.
    /// </summary>
    public event Action<bool>? CloseRequested;
    /// <summary>صف جديد بدأ المستخدم/الماسح بملئه.</summary>
    public bool HasPendingEntry =>
        !string.IsNullOrWhiteSpace(NewEntry.UnitsText)
        || !string.IsNullOrWhiteSpace(NewEntry.Barcode);

    public ICommand AddCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand ToggleDefaultCommand { get; }
    public ICommand ToggleDefaultPurchasesCommand { get; }
    public ICommand ToggleLockCommand { get; }
    public ICommand TogglePriceLockCommand { get; }
    public ICommand EditLockCommand { get; }
    /// <summary>يطلب الهامش الجديد لعدد القطع والهامش الحالي، null عند الإلغاء.</summary>
    public Func<int, decimal, decimal?>? PromptLockedMargin { get; set; }
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>
    /// Shared by both public constructors. Each command casts its parameter with as, so a missing
    /// or non-row parameter becomes null and the handler returns early.
    /// </summary>
    private PackagingDialogViewModel(int productId, string productName)
    {
        _productId = productId;
        _step = PackagingListRule.CurrentStep();
        ProductName = productName;
        NewEntry = CreateEntry();

        AddCommand = new RelayCommand(async _ => await AddAsync());
        DeleteCommand = new RelayCommand(p => Delete(p as PackagingRowViewModel));
        ToggleDefaultCommand = new RelayCommand(p => ToggleDefault(p as PackagingRowViewModel, sales: true));
        ToggleDefaultPurchasesCommand = new RelayCommand(p => ToggleDefault(p as PackagingRowViewModel, sales: false));
        ToggleLockCommand = new RelayCommand(p => ToggleLock(p as PackagingRowViewModel));
        TogglePriceLockCommand = new RelayCommand(p => TogglePriceLock(p as PackagingRowViewModel));
        EditLockCommand = new RelayCommand(p => EditLock(p as PackagingRowViewModel));
        SaveCommand = new RelayCommand(async _ => await SaveAsync());
        // Closes directly with false, without the save prompt of RequestCloseAsync.
        CancelCommand = new RelayCommand(_ => CloseRequested?.Invoke(false));
    }

    /// <summary>تحميل الصفوف من قاعدة البيانات — فقط لمنتج محفوظ موجود.</summary>
    public async Task LoadAsync()
    {
        // Memory-mode rows were already built by the constructor from the given list.
        if (IsMemoryMode) return;
        try
        {
            // A scope per load, so the service resolved from it is disposed when the method
            // returns.
            using var scope = App.ServiceProvider.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IProductService>();
            var fresh = await service.GetProductByIdAsync(_productId);
            var packagings = await service.GetProductPackagingsAsync(_productId, PackagingAudience.All);
            // A missing or inactive product closes the dialog with false before any row is built.
            if (fresh == null || !fresh.IsActive)
            {
                DialogHelper.ShowWarning("الصنف لم يعد موجوداً في المخزون", "تحذير");
                CloseRequested?.Invoke(false);
                return;
            }
            _productBarcode = fresh.Barcode;
            _purchase = fresh.PurchasePrice;
            _piece = fresh.SalePrice;
            // Keeps the sale price as read, separate from _piece, which the piece row can later
            // change through OnPieceRepriced.
            _loadedPiece = fresh.SalePrice;
            OnPropertyChanged(nameof(PurchasePrice));
            // Recreated so the entry row prices from the freshly loaded values.
            NewEntry = CreateEntry();
            Apply(packagings);
        }
        catch (Exception ex)
        {
            // A failure in either service call shows the message and closes with false.
            DialogHelper.ShowError($"تعذّر تحميل تعبئات الصنف: {ex.Message}", "خطأ");
            CloseRequested?.Invoke(false);
        }
    }

    /// <summary>بناء الصفوف من قائمة التعبئات وحفظها كحالة محمّلة.</summary>
    internal void Apply(List<ProductPackaging> list)
    {
        // Only the first one-unit pack becomes the piece row; any further one-unit packs are
        // dropped because the loop takes counts above 1 only.
        var piece = list.FirstOrDefault(p => p.UnitsCount == 1);
        _pieceName = piece?.Name;
        Rows.Clear();
        // صف الفردي دائماً أولاً؛ المحفوظ يستعيد ظهوره وهامشه المقفول
        Rows.Add(Row(piece?.Id ?? 0, true, 1, _piece, piece?.Barcode,
            piece?.IsDefault ?? false, piece?.IsActive ?? true, piece?.ShowInPurchases ?? true,
            piece?.LockedMargin, piece?.PriceLocked ?? false,
            piece?.IsDefaultPurchases ?? false));
        foreach (var p in list.Where(p => p.UnitsCount > 1).OrderBy(p => p.UnitsCount))
        {
            // Locked packs keep their stored sale price; all others are repriced from the current
            // piece price through PackagingListRule.Proportional.
            var price = PackagingListRule.IsLocked(p) ? p.SalePrice : PackagingListRule.Proportional(_piece, p.UnitsCount);
            Rows.Add(Row(p.Id, false, p.UnitsCount, price, p.Barcode, p.IsDefault, p.IsActive, p.ShowInPurchases,
                p.LockedMargin, p.PriceLocked, p.IsDefaultPurchases));
        }
        // _saved is parsed back from the rows just built, so it matches what Save would read; if a
        // row fails to parse, _saved becomes empty and the error is discarded.
        _saved = ReadRows(out _) ?? new List<PackRow>();
        _dirty = false;
    }

    /// <summary>
    /// Hands each row the current prices, step and mode, a callback that sets _dirty,
    /// TrySetVisibility as its visibility check, and OnPieceRepriced only when it is the piece row.
    /// </summary>
    private PackagingRowViewModel Row(int id, bool isPiece, int units, decimal price,
                                      string? barcode, bool isDefault, bool sales, bool purchases,
                                      decimal? locked, bool priceLocked, bool isDefaultPurchases = false)
        => new(id, isPiece, units, price, barcode, isDefault, sales, purchases,
               locked, priceLocked, _purchase, _piece, _step, IsMemoryMode,
               () => _dirty = true, TrySetVisibility, isDefaultPurchases,
               isPiece ? OnPieceRepriced : null);

    /// <summary>تغيّر سعر الفردي: أعِد تسعير باقي الصفوف والصف الجديد على أساسه.</summary>
    private void OnPieceRepriced(decimal piece)
    {
        // The new piece price becomes the basis for later Compose calls and for rows built
        // afterwards.
        _piece = piece;
        foreach (var r in Rows)
            if (!r.IsPiece) r.UpdatePieceBasis(piece);
        NewEntry.UpdatePieceBasis(piece);
    }

    /// <summary>
    /// Blank entry row with no units or price, visible to both audiences. Its dirty callback does
    /// nothing and its visibility callback always refuses, so typing here never sets _dirty;
    /// HasPendingEntry tracks it instead.
    /// </summary>
    private PackagingRowViewModel CreateEntry()
        => new(0, false, null, null, null, false, true, true, null, false,
               _purchase, _piece, _step, IsMemoryMode, () => { }, (_, _, _) => false);

    /// <summary>
    /// Rows are numbered from 1 for TryToPackRow; the first row that fails stops the read and
    /// returns null with that row's error.
    /// </summary>
    private List<PackRow>? ReadRows(out string? error)
    {
        error = null;
        var rows = new List<PackRow>();
        for (int i = 0; i < Rows.Count; i++)
        {
            if (!Rows[i].TryToPackRow(i + 1, out var pr, out error))
                return null;
            rows.Add(pr);
        }
        return rows;
    }

    private List<ProductPackaging> Compose(List<PackRow> rows)
        => PackagingListRule.Compose(rows, _pieceName, _piece, _purchase, _step);

    /// <summary>قراءة الصف الجديد والتحقق منه، ومقارنته بالمحفوظ عند الطلب.</summary>
    private bool TryReadNewEntry(bool againstSaved, out PackRow row, out string problem)
    {
        row = null!;
        problem = string.Empty;
        // Fewer than 2 units is refused because the piece row is the only one-unit pack.
        if (!NewEntry.TryUnitsValue(out var units) || units < 2)
        { problem = "اكتب عدد القطع — 2 فأكثر"; return false; }
        // The entry is read at position 0, and its own error is replaced by a fixed price message.
        if (!NewEntry.TryToPackRow(0, out row, out _))
        { problem = "سعر البيع رقم"; return false; }
        units = row.Units;
        // When adding, counts already in _saved are refused too, because the add persists _saved
        // plus this row, and a pack deleted only on screen is still there.
        if (Rows.Any(r => r.TryUnitsValue(out var u) && u == units)
            || (againstSaved && _saved.Any(s => s.Units == units)))
        { problem = $"التعبئة {units} موجودة"; return false; }
        var code = (row.Barcode ?? string.Empty).Trim();
        // An empty barcode skips the check. Otherwise it is compared trimmed and
        // case-insensitively against the on-screen rows only.
        if (code.Length > 0 && Rows.Any(r => string.Equals(r.Barcode.Trim(), code, StringComparison.OrdinalIgnoreCase)))
        { problem = $"الباركود {code} مكرّر"; return false; }
        return true;
    }

    private async Task AddAsync()
    {
        if (_busy) return;
        if (!TryReadNewEntry(true, out var row, out var problem))
        {
            DialogHelper.ShowWarning(problem, "تحذير");
            return;
        }
        // Built from _saved rather than from the screen, so unsaved edits on other rows are not
        // persisted by an add and stay dirty.
        var candidate = _saved.Concat(new[] { row }).ToList();
        var structureProblem = PackagingListRule.Validate(candidate, _productBarcode);
        if (structureProblem != null)
        {
            DialogHelper.ShowWarning(structureProblem, "تحذير");
            return;
        }
        // If the database save fails, nothing changes and the entry keeps its text for another
        // try.
        if (IsDatabaseMode && !await PersistAsync(candidate)) return;
        // الصف الجديد محفوظ، وشريط الإضافة يُصفَّر
        _saved = candidate;
        HasChanges = true;
        if (IsMemoryMode) Packagings = Compose(_saved);
        // The inserted row is visible to both audiences and is not a default for either.
        var inserted = Row(row.Id, false, row.Units, row.SalePrice, row.Barcode, false, true, true,
                           row.LockedMargin, row.PriceLocked);
        // الإدراج بحسب عدد القطع بعد صف الفردي
        int at = 1;
        // Walks past rows with fewer units: with rows 1, 6, 24 and a new 12, at stops at 2, giving
        // 1, 6, 12, 24. A row with unreadable units stops the walk early.
        while (at < Rows.Count
               && Rows[at].TryUnitsValue(out var u) && u < row.Units)
            at++;
        Rows.Insert(at, inserted);
        NewEntry = CreateEntry();
    }

    private async Task SaveAsync()
    {
        if (_busy) return;
        // لا تغيير ولا صف جديد: إغلاق بلا حفظ
        if (!_dirty && !HasPendingEntry)
        {
            // Nothing to save, yet earlier adds are still reported through HasChanges.
            CloseRequested?.Invoke(HasChanges);
            return;
        }
        // The on-screen rows become the full replacement list, so deletions and edits take effect
        // here.
        var rows = ReadRows(out var error);
        if (rows == null) { DialogHelper.ShowWarning(error!, "تحذير"); return; }
        if (HasPendingEntry)
        {
            // Not checked against _saved, since rows already replaces that list.
            if (!TryReadNewEntry(false, out var pending, out var problem))
            {
                DialogHelper.ShowWarning(problem, "تحذير");
                return;
            }
            // Appended after the other rows without sorting.
            rows.Add(pending);
        }
        var structureProblem = PackagingListRule.Validate(rows, _productBarcode);
        if (structureProblem != null)
        {
            DialogHelper.ShowWarning(structureProblem, "تحذير");
            return;
        }
        if (IsDatabaseMode && !await PersistAsync(rows)) return;
        _saved = rows;
        _dirty = false;
        HasChanges = true;
        if (IsMemoryMode) Packagings = Compose(rows);
        CloseRequested?.Invoke(true);
    }

    /// <summary>
    /// Composes the rows with the piece name, prices and step, then saves them. The result or any
    /// exception is shown to the user, and false leaves the caller's state unchanged.
    /// </summary>
    private async Task<bool> PersistAsync(List<PackRow> rows)
    {
        _busy = true;
        try
        {
            bool ok;
            string? error;
            if (PersistOverrideForTest != null)
            {
                (ok, error) = PersistOverrideForTest(Compose(rows));
            }
            else
            {
                using var scope = App.ServiceProvider.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IProductService>();
                (ok, error) = await service.SaveProductPackagingsAsync(_productId, Compose(rows), _loadedPiece);
            }
            if (!ok) { DialogHelper.ShowError(error!, "خطأ"); return false; }
            // Raised only after a successful save.
            InventoryEvents.RaiseProductsChanged(_productId);
            return true;
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError($"لم تُحفظ التعبئات: {ex.Message}", "خطأ");
            return false;
        }
        finally { _busy = false; }
    }

    /// <summary>إغلاق مع تأكيد الحفظ: نعم يحفظ ويغلق، لا يغلق بلا حفظ،
    /// إلغاء يُبقي الحوار مفتوحاً.</summary>
    public async Task RequestCloseAsync()
    {
        if (!_dirty && !HasPendingEntry)
        {
            CloseRequested?.Invoke(HasChanges);
            return;
        }
        bool? answer = AskOverrideForTest != null
            ? AskOverrideForTest("حفظ التعديلات قبل الإغلاق؟")
            : DialogHelper.AskSaveChanges("حفظ التعديلات قبل الإغلاق؟", "التعبئة", "حفظ وإغلاق", "إغلاق بلا حفظ");
        // Null means cancel, so the dialog stays open.
        if (answer is null) return;
        // If SaveAsync refuses invalid input, it returns without closing, and the dialog stays
        // open with the edits.
        if (answer.Value) await SaveAsync();
        else CloseRequested?.Invoke(HasChanges);
    }

    /// <summary>حذف من جدول الصفوف على الشاشة — تحقق الحفظ يبقى المرجع الثاني.</summary>
    private void Delete(PackagingRowViewModel? row)
    {
        // The piece row can never be deleted.
        if (row == null || row.IsPiece) return;
        // Visibility is checked on the list as it would be without this row; a refusal keeps the
        // row.
        var problem = VisibilityProblem(Rows.Where(r => !ReferenceEquals(r, row))
            .Select(r => (r.ShowInSales, r.ShowInPurchases)).ToList());
        if (problem != null)
        {
            DialogHelper.ShowWarning(problem, "تحذير");
            return;
        }
        // Only on screen until SaveAsync persists the list.
        Rows.Remove(row);
        _dirty = true;
    }

    /// <summary>تبديل الافتراضية: افتراضية واحدة لكل نوع، ولا تكون لتعبئة مخفيّة منه.</summary>
    private void ToggleDefault(PackagingRowViewModel? row, bool sales)
    {
        // Defaults can only be changed in database mode.
        if (row == null || IsMemoryMode) return;
        bool turnOn = sales ? !row.IsDefault : !row.IsDefaultPurchases;
        if (turnOn && (sales ? !row.ShowInSales : !row.ShowInPurchases))
        {
            DialogHelper.ShowWarning(sales
                ? "التعبئة مخفيّة من المبيعات — أظهرها أوّلاً لتكون افتراضية البيع"
                : "التعبئة مخفيّة من المشتريات — أظهرها أوّلاً لتكون افتراضية الشراء", "تحذير");
            return;
        }
        // Clearing every row first keeps at most one default per audience. Turning on pack 12
        // clears pack 6, and turning a default off leaves none.
        foreach (var r in Rows)
            if (sales) r.IsDefault = false; else r.IsDefaultPurchases = false;
        if (sales) row.IsDefault = turnOn; else row.IsDefaultPurchases = turnOn;
        _dirty = true;
    }

    private void ToggleLock(PackagingRowViewModel? row)
    {
        // A null row yields a null problem, so nothing happens.
        var problem = row?.ToggleLock();
        if (problem != null) DialogHelper.ShowWarning(problem, "تحذير");
    }

    private void TogglePriceLock(PackagingRowViewModel? row)
    {
        var problem = row?.TogglePriceLock();
        if (problem != null) DialogHelper.ShowWarning(problem, "تحذير");
    }

    /// <summary>تعديل الهامش المقفول لصف مقفول فقط، عبر حوار الهامش.</summary>
    private void EditLock(PackagingRowViewModel? row)
    {
        // Only locked rows with a margin, and only when a prompt handler is set.
        if (row == null || !row.IsLocked || !row.LockedMargin.HasValue
            || PromptLockedMargin == null) return;
        var current = row.LockedMargin.Value;
        // Unreadable units leave 0, which is passed to the prompt as is.
        row.TryUnitsValue(out var units);
        var chosen = PromptLockedMargin(units, current);
        if (chosen == null) return;
        var problem = row.SetLockedMargin(chosen.Value);
        if (problem != null) DialogHelper.ShowWarning(problem, "تحذير");
    }

    /// <summary>
    /// Called by a row before it changes visibility. It checks the whole list with this row's
    /// proposed flags in place; on success it applies them and drops any default the row loses.
    /// </summary>
    private bool TrySetVisibility(PackagingRowViewModel row, bool sales, bool purchases)
    {
        var problem = VisibilityProblem(Rows
            .Select(r => ReferenceEquals(r, row) ? (sales, purchases) : (r.ShowInSales, r.ShowInPurchases))
            .ToList());
        if (problem != null)
        {
            DialogHelper.ShowWarning(problem, "تحذير");
            return false;
        }
        row.ApplyVisibility(sales, purchases);
        // لا تبقى التعبئة افتراضية لنوع أُخفيت منه
        if (!sales) row.IsDefault = false;
        if (!purchases) row.IsDefaultPurchases = false;
        return true;
    }

    /// <summary>
    /// Each flag pair becomes a PackRow with id 0, one unit and zero price, and the list goes to
    /// PackagingListRule.VisibilityProblem.
    /// </summary>
    private static string? VisibilityProblem(List<(bool sales, bool purchases)> flags)
        => PackagingListRule.VisibilityProblem(flags
            .Select(f => new PackRow(0, 1, 0m, null, false, f.sales, f.purchases)));

    /// <summary>الترتيب بعدد القطع مع الحفاظ على الترتيب الحالي عند التساوي.</summary>
    public void SortRows()
    {
        // Rows with unreadable units sort last through int.MaxValue; the original index keeps ties
        // in their current order.
        var ordered = Rows
            .Select((r, i) => (row: r, pieces: r.TryUnitsValue(out var u) ? u : int.MaxValue, i))
            .OrderBy(x => x.pieces).ThenBy(x => x.i)
            .Select(x => x.row)
            .ToList();
        // Moves the existing row objects instead of rebuilding the collection. Each pass fixes
        // position i, and earlier positions are already final.
        for (int i = 0; i < ordered.Count; i++)
        {
            var from = Rows.IndexOf(ordered[i]);
            if (from != i) Rows.Move(from, i);
        }
    }
}
