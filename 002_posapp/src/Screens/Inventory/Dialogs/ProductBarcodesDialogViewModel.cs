/*
 * Backs the barcode dialog for one product. Rows are built from the product's own barcode and its
 * variants, then edited, removed or added in the table, and all of it reaches IProductService only
 * when SaveAllAsync runs. Typing in the search box filters the rows and, after a short pause,
 * queries the catalog. A submitted code or a picked product goes through InspectBarcodeAsync and
 * Decide, which adds a local row, rejects the code, or asks before adopting a barcode or a whole
 * product. Drafts never write here; the caller reads BuildDraftVariants and AuthorizedMoves, while
 * _busy serialises the service work and IsDirty drives Save and the close guard.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Behaviors;
using pos_app.Shared.Helpers;
using pos_app.Shared.Helpers.Printing;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs;

/// <summary>
/// جدول الباركودات في بطاقة الصنف: القائمة والبحث واحداً، تعديلٌ للباركود والاسم في الخانة، والتأكيد الوحيد
/// هو حفظ الصف. إغلاقها يمرّ بحارسٍ واحد يسأل «حفظ/تجاهل/إلغاء» إن كانت هناك تعديلاتٌ لم تُحفَظ، وتُقفل كلها
/// حين تكون النافذة معروضةً لا تعديل فيها (الصنف المحذوف يبقى بقوائمه للعرض فقط).
/// </summary>
public class ProductBarcodesDialogViewModel : BaseViewModel
{
    /// <summary>اختبارٌ فقط: تأخيرٌ قبل فحص الباركود المكتوب في الخانة.</summary>
    internal static Func<Task>? CellCheckDelayForTest;
    /// <summary>
    /// Holds the ownership check that OnEdited started for the latest typed barcode. SaveAllAsync
    /// waits on it, so a save cannot write a code that the check is about to revert and turn into
    /// an adoption prompt.
    /// </summary>
    private Task? _cellCheck;
    private RelayCommand _increaseCopies;
    private RelayCommand _decreaseCopies;
    /// <summary>
    /// Set by a save that is waiting on _cellCheck. PullFromCellIfOwnedAsync clears it when it
    /// reverts the cell, and the waiting save reads the cleared flag as a signal to abandon instead
    /// of saving the reverted rows.
    /// </summary>
    private bool _saveAfterCellCheck;
#region نسخ الملصقات (من صفحة التصميم الحية)

    /// <summary>نصّ عدد النسخ كما كُتب.</summary>
    private string _copiesText = 1.ToString();

    /// <summary>الباركودات التي أذن المشغّل بنقلها إلى هذا الصنف عند الحفظ.</summary>
    public HashSet<string> AuthorizedMoves { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>عدد النسخ كما كُتب في الخانة.</summary>
    public string CopiesText
    {
        get => _copiesText;
        set
        {
            // Null is stored as an empty string, and an unchanged value raises nothing. Otherwise
            // Copies and the button text are recomputed from the new text, and both step commands
            // re-check their limits (below 999 for plus, above 1 for minus), so typing 999
            // disables plus at once.
            if (!SetProperty(ref _copiesText, value ?? "")) return;
            OnPropertyChanged(nameof(Copies));
            OnPropertyChanged(nameof(PrintButtonText));
            _increaseCopies?.RaiseCanExecuteChanged();
            _decreaseCopies?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>العدد بعد القصّ — اللي سيُطبع، مو اللي في الحقل.</summary>
    public int Copies => LabelCopies.Effective(_copiesText);

    /// <summary>نصّ زرّ الطباعة بعدد النسخ.</summary>
    public string PrintButtonText => LabelCopies.ButtonText(Copies);

    /// <summary>«+» بجانب العدد.</summary>
    public ICommand IncreaseCopiesCommand => _increaseCopies ??= new RelayCommand(() => StepCopies(1), () => Copies < 999);

    /// <summary>«−» بجانب العدد.</summary>
    public ICommand DecreaseCopiesCommand => _decreaseCopies ??= new RelayCommand(() => StepCopies(-1), () => Copies > 1);

    /// <summary>خطوةٌ على العدد الحالي.</summary>
    public void StepCopies(int delta) => CopiesText = LabelCopies.Clamp(Copies + delta).ToString();

    /// <summary>يُلزم الخانة بالعدد الفعلي.</summary>
    public void NormalizeCopiesText() => CopiesText = Copies.ToString();

    /// <summary>عددٌ كبير من النسخ يحتاج تأكيداً قبل الطباعة.</summary>
    /// <returns>هل تستمرّ الطباعة.</returns>
    public bool ConfirmLargeCopies()
    {
        // The field is first rewritten to the effective count, so the number on screen matches the
        // one confirmed and printed. Counts under 100 print without asking. For example, text that
        // yields 150 shows a question naming the label, and the operator's answer is returned.
        NormalizeCopiesText();
        var n = Copies;
        return n < 100 ||
               DialogHelper.ShowQuestion(LabelCopies.ConfirmText(n, SelectedLabelName),
                   "عددٌ كبير من الملصقات", "نعم، اطبع");
    }

    /// <summary>العدد الذي أُرسل للطابعة.</summary>
    public void ApplyPrintedCopies(int printed)
    {
        // A printed count of zero or less leaves both the field and the status untouched.
        // Otherwise the field takes the count passed through LabelCopies.Clamp, and the status
        // reports the number that was actually sent.
        if (printed < 1) return;
        CopiesText = LabelCopies.Clamp(printed).ToString();
        SetStatus(LabelCopies.SentText(printed), false);
    }

    /// <summary>باركودٌ قُرئ في خانة العدد فلم يُحسب عدداً.</summary>
    public void NoteScanInCopies()
        => SetStatus("قُرئ باركودٌ في خانة عدد النسخ فلم يُحسب عدداً — العدد كما هو", true);
#endregion
    /// <summary>
    /// Closes the window. Used by the close guard and by an accepted draft save, which closes
    /// instead of writing to the database.
    /// </summary>
    private readonly Action _close;
    /// <summary>0 حين يكون الباركود لصنفٍ لم يُحفَظ بعد (مسودة) — بطاقته تعود إلى المسودة لا إلى الكتالوج.</summary>
    private readonly int _productId;
    /// <summary>
    /// True while a save, an inspection or a whole-product adoption is talking to the service. Each
    /// of those returns early when the flag is already set, and the CanExecute of SaveCommand reads
    /// it.
    /// </summary>
    private bool _busy;
    private string _status = string.Empty;
    private ProductBarcodeRow? _selected;
    private bool _statusIsError;
    /// <summary>
    /// Variant ids of rows removed from the table but not yet deleted in the database. SaveAllAsync
    /// deletes them before anything else and drops each id only after its delete succeeds, so a
    /// retry does not repeat finished deletes.
    /// </summary>
    private readonly List<int> _pendingDeletes = new();
    private string _searchText = string.Empty;
    private bool _hasSearchResults;
    private Product? _selectedSearchResult;
    /// <summary>
    /// Token of the most recent catalog search. Each new query cancels the previous one, so only
    /// the latest text can fill SearchResults.
    /// </summary>
    private CancellationTokenSource? _typingCts;

    /// <summary>ملاحظة الفصل عن المجموعة: مبيعاته القديمة وفواتيرها.</summary>
    internal const string DetachHistoryNote = "مبيعاته القديمة تُحسب لهذا الصنف في الإحصائيات، وفواتيرها لا تتغيّر.";

    public ProductBarcodesDialogViewModel(Action close, Product? product, List<ProductVariant> variants,
        string fallbackName = "", string? fallbackBarcode = null,
        bool draft = false, int existingProductId = 0)
    {
        _close = close;
        // The id comes from product when one is given, otherwise from existingProductId. A
        // positive id marks an existing product. With neither a positive id nor draft set, the
        // dialog is read-only.
        _productId = product?.Id ?? existingProductId;
        IsExistingProduct = _productId > 0;
        ProductName = product?.Name ?? fallbackName;
        IsDraft = draft;
        // الصنف المحفوظ أو المسودة قابلان للتعديل؛ غيرهما عرضٌ فقط.
        CanEdit = _productId > 0 || draft;
        // Renumbering is subscribed before Build fills the collection, so the very first rows are
        // numbered as well.
        Rows = new ObservableCollection<ProductBarcodeRow>();
        // ترقيم الصفوف يُعاد كلما تغيّرت القائمة.
        Rows.CollectionChanged += (_, _) => Renumber();
        Build(product, variants, fallbackBarcode);

        SearchResults = new ObservableCollection<Product>();

        SubmitSearchCommand = new RelayCommand(async _ => await SubmitSearchAsync());
        // اختيار اقتراحٍ يضمّ الصنف كله.
        SelectSearchResultCommand = new RelayCommand(async p => await AdoptFromResultAsync(p as Product));
        ClearSearchCommand = new RelayCommand(_ => SearchText = string.Empty);
        DeleteCommand = new RelayCommand(p => DeleteRow(p as ProductBarcodeRow));
        // Save is enabled only when editing is allowed, no operation holds _busy and something is
        // dirty. RefreshDirty calls InvalidateRequerySuggested so that WPF re-evaluates this
        // condition.
        SaveCommand = new RelayCommand(async _ => await SaveAllAsync(), _ => CanEdit && !_busy && IsDirty);
        CloseCommand = new RelayCommand(async _ => await CloseWithGuardAsync());
    }

    #region الرأس والمعاينة

    public string ProductName { get; }

    /// <summary>الصنف المحذوف يفتح بوضع عرضٍ فقط — قوائمه تبقى مرئيةً وكل تعديلٍ فيها مقفول.</summary>
    public bool CanEdit { get; }

    /// <summary>إضافة الباركودات متاحةٌ حيث يُتاح التعديل.</summary>
    public bool CanAddBarcodes => CanEdit;

    /// <summary>المسودة = صنفٌ لم يُحفَظ بعد — باركوداته تُحفظ مع حفظ الصنف لا في القاعدة مباشرةً.</summary>
    public bool IsDraft { get; }

    public bool IsExistingProduct { get; }

    /// <summary>ضُغط «حفظ» في المسودة فقُبلت قائمتها.</summary>
    public bool DraftAccepted { get; private set; }

    /// <summary>الباركودات التي في البطاقة كما هي الآن — الصنف ليس فيها بعد (ماينحفظ إلّا بزرّ «حفظ الصنف»).</summary>
    public ObservableCollection<ProductVariant> BuildDraftVariants()
    {
        // Rows whose barcode is empty after trimming are skipped, and blank names become null.
        // Each variant keeps its row's VariantId, which is 0 for rows added in this dialog, and
        // SoldQuantity always starts at 0.
        var variants = new ObservableCollection<ProductVariant>();
        foreach (var row in Rows)
        {
            var code = (row.Barcode ?? string.Empty).Trim();
            if (code.Length == 0) continue;
            var name = (row.Name ?? string.Empty).Trim();
            variants.Add(new ProductVariant
            {
                Id = row.VariantId,
                Barcode = code,
                VariantName = name.Length == 0 ? null : name,
                SoldQuantity = 0
            });
        }
        return variants;
    }

    #endregion

    #region قائمة الباركودات (الجدول)

    /// <summary>صفوف الجدول. الأرقام تُعاد عند كل تغيير.</summary>
    public ObservableCollection<ProductBarcodeRow> Rows { get; }

    /// <summary>الصف المحدد في الجدول — تُعاد رسم المعاينة عند تغيّره.</summary>
    public ProductBarcodeRow? SelectedRow
    {
        get => _selected;
        set
        {
            // Selecting a different row refreshes the barcode and label name in the header and
            // asks the window to redraw the preview. Setting the same row again changes nothing.
            if (!SetProperty(ref _selected, value)) return;
            OnPropertyChanged(nameof(SelectedBarcode));
            OnPropertyChanged(nameof(SelectedLabelName));
            PreviewChanged?.Invoke();
        }
    }

    /// <summary>القيمة المرمَّزة في الباركود المذكور أعلى النافذة.</summary>
    public string SelectedBarcode => SelectedRow?.Barcode ?? string.Empty;

    /// <summary>اسم الملصق تحت الباركود: اسم الصنف ومعه اسم النوع إن وُجد.</summary>
    public string SelectedLabelName
    {
        get
        {
            // Emoji are stripped from the row name, and a name that
            // VariantFlavorHelper.IsPlaceholder accepts counts as none. For example, product
            // "Cola" with row name "Lemon" gives "Cola Lemon", while a row with no name gives just
            // "Cola".
            var flavor = VariantFlavorHelper.StripEmoji(SelectedRow?.Name);
            if (VariantFlavorHelper.IsPlaceholder(flavor)) flavor = string.Empty;
            return string.IsNullOrWhiteSpace(flavor) ? ProductName : $"{ProductName} {flavor}";
        }
    }

    /// <summary>يتبدّل الباركود المذكور فيحقُّ للنافذة أن تُعيد رسم الملصق.</summary>
    public event Action? PreviewChanged;

    public string Status
    {
        get => _status;
        set { if (SetProperty(ref _status, value)) OnPropertyChanged(nameof(HasStatus)); }
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(Status);

    public bool StatusIsError
    {
        get => _statusIsError;
        set => SetProperty(ref _statusIsError, value);
    }

    /// <summary>عدد الباركودات (للعنوان).</summary>
    public int Count => Rows.Count;

    /// <summary>أيُّ تعديلٍ لم يُحفَظ بعد — الزرّ والحارس يقرآنه.</summary>
    public bool IsDirty => _pendingDeletes.Count > 0
        || Rows.Any(r => r.IsNew || (!string.Equals((r.Barcode ?? "").Trim(), (r.SavedBarcode ?? "").Trim(), StringComparison.Ordinal)
            || !string.Equals((r.Name ?? "").Trim(), (r.SavedName ?? "").Trim(), StringComparison.Ordinal)));

    /// <summary>
    /// A row counts as changed when it is new, or when its trimmed barcode or trimmed name differs
    /// ordinally from the saved value. A change in letter case alone is therefore dirty. This
    /// method raises IsDirty and forces a command re-query, because SaveCommand depends on IsDirty
    /// and _busy, which raise no command events of their own.
    /// </summary>
    private void RefreshDirty()
    {
        OnPropertyChanged(nameof(IsDirty));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>أيُّ تغيير في الأصناف أو الباركودات — شريط المخزون يقرؤه ليحدّث شاشته المعروضة من جديد.</summary>
    public bool HasChanges { get; private set; }

    /// <summary>نداءٌ لنافذة الصنف كي تعيد تركيز حقل «باركود جديد» بعد إضافة صفٍّ مسودّ — الربط بالواجهة لا بالمودل.</summary>
    public Action? RequestFocusNewBarcode { get; set; }

    #endregion

    #region أوامر الجدول

    /// <summary>التركيز في البحث والضغط على Enter.</summary>
    public ICommand SubmitSearchCommand { get; }

    /// <summary>النقر على نتيجةٍ من اقتراحات الكتابة.</summary>
    public ICommand SelectSearchResultCommand { get; }

    /// <summary>✕ داخل البحث.</summary>
    public ICommand ClearSearchCommand { get; }

    /// <summary>مسح الصف المعروض — ينتظر «حفظ» وحده.</summary>
    public ICommand DeleteCommand { get; }

    /// <summary>حفظ كل التعديلات — ما تغيّر وحده يُرسل.</summary>
    public ICommand SaveCommand { get; }

    /// <summary>إغلاق النافذة — يمرّ بحارس التعديلات غير المحفوظة.</summary>
    public ICommand CloseCommand { get; }

    private async Task CloseWithGuardAsync()
    {
        // The prompt appears only when editing is allowed and there are unsaved changes.
        // AskSaveChanges returns null for cancel (stay open), true for save and close, and false
        // for close without saving.
        if (CanEdit && IsDirty)
        {
            var save = DialogHelper.AskSaveChanges(
                "لديك تعديلات لم تُحفَظ.\n\n«حفظ وإغلاق» تحفظها ثم تُغلق، و«إغلاق بلا حفظ» تتجاهلها، و«إلغاء» يُبقيك هنا.",
                "تعديلات غير محفوظة", "حفظ وإغلاق", "إغلاق بلا حفظ");
            if (!save.HasValue) return;
            if (save.GetValueOrDefault())
            {
                await SaveAllAsync();
                // A failed save leaves the dialog dirty, so the window stays open showing the
                // error status rather than dropping the edits.
                if (IsDirty) return; 
            }
        }
        // Closing without saving simply closes. The edits live only in the rows and go away with
        // them.
        _close();
    }
    #endregion

    #region البناء والتحديث

    private void Build(Product? product, List<ProductVariant> variants, string? fallbackBarcode)
    {
        // The own barcode is the product's barcode, or fallbackBarcode when there is no product.
        // Each variant becomes a row, flagged as the main row when its barcode equals the own
        // barcode exactly, with case counting.
        var own = (product?.Barcode ?? fallbackBarcode ?? string.Empty).Trim();
        foreach (var v in variants ?? new List<ProductVariant>())
            Rows.Add(new ProductBarcodeRow(v.Id, v.Barcode, v.VariantName,
                string.Equals(v.Barcode, own, StringComparison.Ordinal), OnEdited));
        // باركود الصنف غير موجود في قائمة الأنواع — يظهر صفّاً رئيسياً أولاً.
        if (own.Length > 0 && !Rows.Any(r => string.Equals(r.Barcode, own, StringComparison.Ordinal)))
            Rows.Insert(0, new ProductBarcodeRow(0, own, null, true, OnEdited));
        // The first row is selected so the preview has something to show. Count is raised because
        // Rows changes do not notify it on their own.
        SelectedRow = Rows.FirstOrDefault();
        OnPropertyChanged(nameof(Count));
    }

    /// <summary>يعيد قراءة الصنف وأنواعه من القاعدة ويطابقها مع صفوف الجدول.</summary>
    private async Task ReloadAsync(IProductService service)
    {
        // Reached only on non-draft edit paths, where CanEdit implies that _productId is positive.
        // A product that still exists but is inactive stops the reload and leaves the rows as they
        // are. A null product is treated as having no own barcode.
        var product = await service.GetProductByIdAsync(_productId);
        // حُذف الصنف من جهازٍ آخر — لا تُعاد قراءة قوائمه.
        if (product is { IsActive: false })
        {
            SetStatus("هذا الصنف حُذف من المخزون (من جهازٍ آخر) — أغلق النافذة", true);
            return;
        }

        var fresh = await service.GetProductVariantsAsync(_productId);
        var own = (product?.Barcode ?? string.Empty).Trim();
        // كل صفٍّ يُطابَق مع نسخته في القاعدة برقمه، أو بباركوده إن لم يكن له رقم.
        foreach (var row in Rows.ToList())
        {
            var rowCode = (row.Barcode ?? string.Empty).Trim();
            ProductVariant? match;
            if (row.VariantId > 0)
                match = fresh.FirstOrDefault(v => v.Id == row.VariantId);
            else
            {
                // A row without an id is matched by its exact barcode. The main row can also match
                // the variant that carries the product's own barcode, which covers the case where
                // its barcode was just changed.
                match = fresh.FirstOrDefault(v => string.Equals(v.Barcode, rowCode, StringComparison.Ordinal))
                        ?? (row.IsOwn ? fresh.FirstOrDefault(v => string.Equals(v.Barcode, own, StringComparison.Ordinal)) : null);
            }
            // A matched row is synced to the stored barcode and name, and its main flag is
            // recomputed. An unmatched row is removed, except for the id-less main row of a
            // product with no variants, which keeps the product barcode. For example, a row with
            // VariantId 7 deleted on another device disappears here.
            if (match != null)
                row.Sync(match.Barcode, match.VariantName, string.Equals(match.Barcode, own, StringComparison.Ordinal));
            // صنفٌ بلا أنواع: صفّه الرئيسي يبقى بباركود الصنف.
            else if (fresh.Count == 0 && row.VariantId == 0 && own.Length > 0)
                row.Sync(own, row.Name, true);
            else
                Rows.Remove(row);
        }
        // أنواعٌ أُضيفت من جهازٍ آخر — تُضاف صفوفاً.
        var shown = Rows.Select(r => r.VariantId).ToHashSet();
        // Only variants whose id and whose barcode are both missing from the table are appended. A
        // variant added elsewhere therefore appears without duplicating a row that already shows
        // its code.
        foreach (var v in fresh.Where(v => !shown.Contains(v.Id)
                                           && !Rows.Any(r => string.Equals(r.Barcode, v.Barcode, StringComparison.Ordinal))))
            Rows.Add(new ProductBarcodeRow(v.Id, v.Barcode, v.VariantName,
                string.Equals(v.Barcode, own, StringComparison.Ordinal), OnEdited));
        // صفٌّ بلا رقم نوعٍ يأخذ رقمه إن وُجد باركوده في القاعدة.
        for (var i = 0; i < Rows.Count; i++)
        {
            if (Rows[i].VariantId != 0) continue;
            var v = fresh.FirstOrDefault(v => string.Equals(v.Barcode, Rows[i].Barcode, StringComparison.Ordinal));
            if (v != null)
            {
                // Replacing the row object would drop the selection reference, so the selection is
                // carried over when the old row was the selected one. Assigning by index also
                // raises CollectionChanged, which renumbers the rows.
                var wasSelected = ReferenceEquals(Rows[i], SelectedRow);
                Rows[i] = new ProductBarcodeRow(v.Id, v.Barcode, v.VariantName,
                    string.Equals(v.Barcode, own, StringComparison.Ordinal), OnEdited);
                if (wasSelected) SelectedRow = Rows[i];
            }
        }
        // When the selection was removed, the first row takes its place, or null if the table is
        // empty. The preview is redrawn even if the selected object is unchanged, because its
        // barcode may just have been synced.
        if (SelectedRow == null || !Rows.Contains(SelectedRow)) SelectedRow = Rows.FirstOrDefault();
        OnPropertyChanged(nameof(Count));
        PreviewChanged?.Invoke();
    }

    /// <summary>تعديلٌ في خانة صفّ.</summary>
    private void OnEdited(ProductBarcodeRow row, bool isBarcodeField)
    {
        if (!CanEdit)
        {
            // وضع العرض — أيُّ تفاعلٍ يعيد النصّ ولا يتركه تعديلاً معلَّقاً يُحفَظ مع إغلاقٍ بلا حفظ.
            row.Revert(isBarcodeField);
            return;
        }
        // Edits refresh the dirty state. Only barcode edits on the selected row redraw the
        // preview. Each barcode edit starts a new ownership check and stores it in _cellCheck,
        // replacing any earlier one, so a save started meanwhile waits on the latest check.
        RefreshDirty();
        if (isBarcodeField && ReferenceEquals(row, SelectedRow)) PreviewChanged?.Invoke();
        // باركودٌ كُتب في الخانة يُفحص: إن كان لصنفٍ آخر يُعرض ضمّه بدل حفظه تعديلاً.
        if (isBarcodeField) _cellCheck = PullFromCellIfOwnedAsync(row);
    }

    /// <summary>باركودٌ كُتب في خانةٍ ويملكه صنفٌ آخر: يُعاد نصّ الخانة ويُعرض الضمّ.</summary>
    private async Task PullFromCellIfOwnedAsync(ProductBarcodeRow row)
    {
        var code = (row.Barcode ?? string.Empty).Trim();
        var savedCode = (row.SavedBarcode ?? string.Empty).Trim();
        // A blank cell, or a code equal to the saved value ignoring case, is not inspected.
        // Restoring the original code therefore costs no query.
        if (code.Length == 0 || string.Equals(code, savedCode, StringComparison.OrdinalIgnoreCase)) return;
        BarcodeOwnerInfo info;
        // Yielding makes the method hand back an incomplete task first. OnEdited has therefore
        // stored it in _cellCheck before the rest runs, and the later reset of _cellCheck to null
        // cannot be overwritten by that assignment.
        await Task.Yield();
        try
        {
            // When set, this hook runs before the inspection, so the time between the edit and the
            // result can be controlled.
            if (CellCheckDelayForTest != null) await CellCheckDelayForTest();
            using var scope = App.ServiceProvider.CreateScope();
            info = await scope.ServiceProvider.GetRequiredService<IProductService>()
                .InspectBarcodeAsync(code, _productId);
        }
        catch
        {
            // Any failure of the lookup ends the check silently. The typed code then stays as an
            // ordinary edit, to be written by the next save.
            return;
        }
        // Only codes owned by another product or another group are pulled. Free, deleted or
        // packaging codes stay in the cell and are left for the save.
        if (info.Kind is not (BarcodeOwnerKind.Standalone or BarcodeOwnerKind.OtherGroup)) return;
        // تغيّرت الخانة أثناء الفحص.
        if (!string.Equals((row.Barcode ?? string.Empty).Trim(), code, StringComparison.OrdinalIgnoreCase)) return;
        // الخانة تعود لقيمتها المحفوظة، والضمّ يمرّ بتأكيده.
        row.Revert(true);
        RefreshDirty();
        // Clearing the flag cancels a save that was waiting on this check. Dropping _cellCheck
        // stops the next save from waiting on a check that has already finished.
        _saveAfterCellCheck = false;
        _cellCheck = null;
        // No name is suggested, so the usual decision runs on the code with its own confirmation
        // dialog, and an accepted adoption is written at once.
        await ResolveAsync(code, null);
    }

    private void AddLocalRow(string barcode, string? name)
    {
        // New rows have VariantId 0, are never the main row, and are marked new, which makes
        // IsDirty true. SaveAllAsync writes them through AddVariantToGroupAsync. The row is
        // selected and a spotlight is requested so the window can scroll to it.
        Rows.Add(new ProductBarcodeRow(0, barcode, (name ?? string.Empty).Trim(), false, OnEdited, isNew: true));
        SelectedRow = Rows[^1];
        RowSpotlightRequested?.Invoke(SelectedRow);
        RefreshDirty();
    }

    #endregion

    #region حذف الصف

    /// <summary>يُزال الصف من الجدول؛ «حفظ» وحده يكتب الحذف في القاعدة.</summary>
    private void DeleteRow(ProductBarcodeRow? row)
    {
        if (!CanEdit || row == null) return;
        // CanDelete is decided by the row itself. The product's main barcode refuses deletion and
        // can only be edited.
        if (!row.CanDelete)
        {
            SetStatus("هذا هو الباركود الأساسي للمنتج — يُعدَّل ولا يُحذف", true);
            return;
        }
        var shown = string.IsNullOrWhiteSpace(row.Name) ? row.Barcode : $"{row.Name} ({row.Barcode})";
        var ok = DialogHelper.ShowQuestion(
            $"حذف «{shown}» من هذا الصنف؟\n\nمسحُ هذا الباركود لن يفتح الصنف بعد الآن، ومبيعاتُه القديمة لن تُنسب إليه في التقارير."
            + $"\nالفواتير المسجَّلة لا تتأثّر.\n\nيُنفَّذ عند الضغط على «حفظ».",
            "تأكيد الحذف", "حذف الباركود");
        if (!ok) return;
        // صفٌّ لم يُحفَظ بعد لا حذف له في القاعدة.
        if (row.VariantId > 0) _pendingDeletes.Add(row.VariantId);
        Rows.Remove(row);
        // Removing the selected row moves the selection to the first remaining row, or to null
        // when the table is empty.
        if (ReferenceEquals(SelectedRow, row)) SelectedRow = Rows.FirstOrDefault();
        RefreshDirty();
        SetStatus("سيُحذف عند الحفظ", false);
    }

    #endregion

    #region الحفظ

    /// <summary>يحفظ الصفوف المحذوفة والمتبدّلة والمضافة دفعةً واحدة.</summary>
    private async Task SaveAllAsync()
    {
        // Returns at once when another operation holds _busy or the dialog is read-only. Drafts
        // also return here without any database writes.
        if (_busy || !CanEdit) return;
        var cellCheck = _cellCheck;
        // A typed-barcode check that is still running is awaited first. If the check reverts the
        // cell for an adoption, it clears _saveAfterCellCheck and this save stops. The flag is
        // otherwise cleared here so later saves start fresh, and _busy is read again because the
        // check may have begun an inspection.
        if (cellCheck is { IsCompleted: false })
        {
            _saveAfterCellCheck = true;
            try { await cellCheck; }
            catch { }
            if (!_saveAfterCellCheck) return;
            _saveAfterCellCheck = false;
            if (_busy) return;
        }
        if (IsDraft)
        {
            // A draft needs at least one row, and no barcode may appear twice once trimmed and
            // compared ignoring case. For example, "ab12" and " AB12" collide. Blank barcodes are
            // never counted as duplicates.
            if (Rows.Count == 0)
            {
                SetStatus("أضف باركوداً واحداً على الأقل", true);
                return;
            }
            // باركودٌ مكرَّرٌ في القائمة يُرفض قبل قبول المسودة.
            var dupe = Rows.GroupBy(r => (r.Barcode ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Key.Length > 0 && g.Count() > 1);
            if (dupe != null)
            {
                SetStatus($"الباركود {dupe.Key} مكرَّرٌ في القائمة", true);
                return;
            }
            // DraftAccepted tells the caller to take the rows from BuildDraftVariants. HasChanges
            // tells the inventory screen to refresh.
            DraftAccepted = true;
            HasChanges = true;
            _close(); // تُكتب للصنف عند «حفظ الصنف»
            return;
        }

        // From this point the product is a saved one, so _productId is positive. Setting _busy and
        // re-querying commands disables Save while the writes run.
        _busy = true;
        RefreshDirty();
        var done = 0;
        try
        {
            using var scope = App.ServiceProvider.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IProductService>();

            // Writes run in a fixed order: pending deletes, then barcode and name changes on saved
            // rows, then new rows. The first failure shows its message and stops, so later changes
            // stay pending and the dialog stays dirty.
            foreach (var variantId in _pendingDeletes.ToList())
            {
                var (ok, message) = await service.DeleteVariantAsync(variantId);
                if (!ok) { SetStatus(message, true); return; }
                _pendingDeletes.Remove(variantId);
                done++;
            }
            foreach (var row in Rows.Where(r => !r.IsNew).ToList())
            {
                var code = (row.Barcode ?? "").Trim();
                if (!string.Equals(code, (row.SavedBarcode ?? "").Trim(), StringComparison.Ordinal))
                {
                    // A row with a variant id changes that variant's barcode, while the id-less
                    // main row changes the product's own barcode. A failed update puts the cell
                    // back to its saved value.
                    var (ok, message) = row.VariantId > 0
                        ? await service.UpdateVariantBarcodeAsync(row.VariantId, code)
                        : await service.UpdateProductBarcodeAsync(_productId, code);
                    if (!ok) { row.Revert(true); SetStatus(message, true); return; }
                    done++;
                }
                var name = (row.Name ?? "").Trim();
                if (!string.Equals(name, (row.SavedName ?? "").Trim(), StringComparison.Ordinal))
                {
                    // An id-less row has no variant that could carry a name. Renaming such a row
                    // is reverted and stops the save.
                    if (row.VariantId <= 0) { row.Revert(false); SetStatus("أضف باركوداً ثانياً أولاً لتسمية الأنواع", true); return; }
                    var (ok, message) = await service.UpdateVariantNameAsync(row.VariantId, name.Length == 0 ? null : name);
                    if (!ok) { row.Revert(false); SetStatus(message, true); return; }
                    done++;
                }
            }
            var addedRows = new List<ProductBarcodeRow>();
            foreach (var row in Rows.Where(r => r.IsNew).ToList())
            {
                // New rows are added to this product's group with their trimmed barcode and name.
                // A failure stops the loop, and the row stays marked new for the next attempt.
                // Rows already added in this loop are re-read so they are no longer new.
                var (ok, message) = await service.AddVariantToGroupAsync(_productId,
                    (row.Barcode ?? "").Trim(), (row.Name ?? "").Trim());
                if (!ok)
                {
                    if (addedRows.Count > 0)
                    {
                        var keep = Rows.Where(r => r.IsNew && !addedRows.Contains(r)).ToList();
                        await ReloadAsync(service);
                        foreach (var k in keep)
                            if (!Rows.Any(r => string.Equals(r.Barcode, k.Barcode, StringComparison.Ordinal))) Rows.Add(k);
                    }
                    SetStatus(message, true);
                    return;
                }
                addedRows.Add(row);
                done++;
            }

            // The product and its variants are re-read and matched against the rows, then IsDirty
            // is raised again. The status shows the number of writes; for example, one delete plus
            // one rename shows 2.
            SetStatus(done > 0 ? $"حُفظت التعديلات ({done})" : "لا تعديلات للحفظ", false);
            await ReloadAsync(service);
            RefreshDirty();
        }
        catch (Exception ex)
        {
            SetStatus("تعذّر الحفظ: " + ex.Message, true);
        }
        finally
        {
            // Runs on every exit from the try block, including the early returns after a failed
            // write, so _busy never stays set after a save.
            if (done > 0) HasChanges = true; // شاشة المخزون تعيد القراءة
            _busy = false;
            RefreshDirty();
        }
    }
    #endregion

    #region اختبار

    /// <summary>
    /// Internal members that expose the pending check and the private flows to code in the same
    /// assembly.
    /// </summary>
    internal Task? PendingCellCheck => _cellCheck;

    internal Task SaveForTestAsync() => SaveAllAsync();

    internal Task SubmitForTestAsync() => SubmitSearchAsync();

    internal Task PickResultForTestAsync(Product product) => AdoptFromResultAsync(product);

    #endregion

    #region البحث داخل الجدول

    /// <summary>نتائج البحث في الكتالوج — أصنافٌ أخرى يمكن ضمّها.</summary>
    public ObservableCollection<Product> SearchResults { get; }

    /// <summary>خانة البحث: تُصفّي الجدول وتبحث في الكتالوج.</summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            // Every change filters the table at once and starts a catalog search without awaiting
            // it. SearchCatalogAsync cancels the previous search by itself.
            if (!SetProperty(ref _searchText, value)) return;
            OnPropertyChanged(nameof(HasSearchText));
            ApplyRowFilter();
            _ = SearchCatalogAsync(value);
        }
    }

    public bool HasSearchText => !string.IsNullOrWhiteSpace(_searchText);

    /// <summary>في الكتالوج نتائج تُعرض.</summary>
    public bool HasSearchResults
    {
        get => _hasSearchResults;
        set => SetProperty(ref _hasSearchResults, value);
    }

    /// <summary>الاقتراح المحدد في القائمة.</summary>
    public Product? SelectedSearchResult
    {
        get => _selectedSearchResult;
        set => SetProperty(ref _selectedSearchResult, value);
    }

    /// <summary>طلبٌ للنافذة أن تُظهر صفّاً وتُبرزه.</summary>
    public event Action<ProductBarcodeRow>? RowSpotlightRequested;

    private void ApplyRowFilter()
    {
        // The filter acts on WPF's default view, so Rows itself never loses items. When no row
        // matches, the filter is removed and every row stays visible. Otherwise only matching rows
        // are shown, and the first match becomes the selection.
        if (CollectionViewSource.GetDefaultView(Rows) is not ICollectionView view) return;
        var query = (_searchText ?? string.Empty).Trim();
        if (!ShouldFilter(Rows, query))
        {
            view.Filter = null;
            view.Refresh();
            return;
        }
        view.Filter = o => o is ProductBarcodeRow r && RowMatches(r, query);
        view.Refresh();
        // أول صفٍّ مطابق يُحدَّد.
        var first = Rows.FirstOrDefault(r => RowMatches(r, query));
        if (first != null && !ReferenceEquals(first, SelectedRow))
            SelectedRow = first;
    }

    /// <summary>يُصفّى الجدول فقط إن طابق صفٌّ واحدٌ على الأقل.</summary>
    internal static bool ShouldFilter(IEnumerable<ProductBarcodeRow> rows, string? query)
    {
        // For example, the query "12" with rows "5012" and "7788" filters the table down to the
        // first row. The query "99" matches neither, so the table is left unfiltered.
        var q = (query ?? string.Empty).Trim();
        return q.Length != 0 && rows.Any(r => RowMatches(r, q));
    }

    /// <summary>الصف يطابق بباركوده أو باسمه.</summary>
    internal static bool RowMatches(ProductBarcodeRow r, string q) =>
        (!string.IsNullOrEmpty(r.Barcode) && r.Barcode.Contains(q, StringComparison.OrdinalIgnoreCase))
        || ArabicTextHelper.Contains(r.Name ?? string.Empty, q);

    /// <summary>ما يُفعل بباركودٍ أُدخل.</summary>
    internal enum BarcodeAction
    {
        /// <summary>
        /// The numeric values must line up with what BarcodeActionRule.Decide returns, because
        /// Decide casts that result straight to this enum.
        /// </summary>
        AddLocal = 0, AlreadyHere = 1, RejectDead = 2, RejectPackaging = 3, ConfirmMerge = 4, ConfirmDetach = 5
    }

    /// <summary>
    /// يقرّر ما يُفعل بالباركود حسب مالكه.
    /// </summary>
    /// <param name="kind">نوع المالك — صنف مستقل، مجموعة، محذوف، باركود تغليف.</param>
    /// <param name="sourceVariantCount">0 يعني مستقلّ، أكثر يعني رابطةً واحدةً محفوظةً داخل مجموعة.</param>
    internal static BarcodeAction Decide(BarcodeOwnerKind kind, int sourceVariantCount) =>
        (BarcodeAction)BarcodeActionRule.Decide(kind, sourceVariantCount);

    private async Task SearchCatalogAsync(string? query)
    {
        // The previous token is cancelled and the new one stored before anything else. Even a
        // query that skips the catalog search therefore stops an older search from filling the
        // results.
        _typingCts?.Cancel();
        var cts = new CancellationTokenSource();
        _typingCts = cts;
        var q = (query ?? string.Empty).Trim();
        // أقلّ من حرفين، أو أرقامٌ، أو قراءة ماسح — لا بحث في الكتالوج؛ الأرقام تمرّ بالمطابقة الدقيقة.
        if (q.Length < 2 | q.All(char.IsDigit) | SmartBarcodeInputBehavior.WasLastInputFromScanner)
        {
            // Clearing here also hides results left over from an earlier, longer query.
            SearchResults.Clear();
            HasSearchResults = false;
            return;
        }
        try
        {
            // A pause of 180 ms debounces typing. A keystroke within that time cancels this token,
            // and the method ends without querying.
            await Task.Delay(180, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (cts.IsCancellationRequested) return;
        try
        {
            using var scope = App.ServiceProvider.CreateScope();
            var found = await scope.ServiceProvider.GetRequiredService<IProductService>()
                .SearchProductsAsync(q);
            // Packaging data for the found ids is loaded and passed to InventoryDialogsBox.Fill
            // together with the products before they are shown.
            var packs = await InventoryDialogsBox.LoadPacksAsync(found.Select(p => p.Id));
            InventoryDialogsBox.Fill(found, packs);
            // كُتب شيءٌ أثناء البحث — النتائج قديمة.
            if (cts.IsCancellationRequested) return;
            SearchResults.Clear();
            // The current product is left out, and at most 30 suggestions are shown.
            foreach (var p in found.Where(p => p.Id != _productId).Take(30)) SearchResults.Add(p);
            HasSearchResults = SearchResults.Count > 0;
        }
        catch
        {
            // Any failure of the search simply empties the suggestions without setting a status.
            SearchResults.Clear();
            HasSearchResults = false;
        }
    }

    private void CloseResults()
    {
        SearchResults.Clear();
        HasSearchResults = false;
        SelectedSearchResult = null;
    }

    /// <summary>اختيار اقتراحٍ: يُضَمّ الصنف كله.</summary>
    private async Task AdoptFromResultAsync(Product? product)
    {
        if (product == null) return;
        // The suggestion list is closed before the adoption dialog opens. Afterwards, focus goes
        // back to the box if any text remains in it.
        CloseResults();
        await AdoptWholeProductAsync(product);
        SelectLeftover();
    }

    private async Task SubmitSearchAsync()
    {
        // Enter adopts the highlighted suggestion as a whole product when one is selected.
        // Otherwise the trimmed text is checked as a single barcode; for example, "6281" with no
        // suggestion highlighted inspects the code "6281".
        var query = (SearchText ?? string.Empty).Trim();
        if (query.Length == 0) return;
        // اقتراحٌ محدد يُضَمّ كما هو؛ وإلا فالنصّ باركودٌ يُفحص.
        if (SelectedSearchResult != null)
        {
            await AdoptFromResultAsync(SelectedSearchResult);
            return;
        }
        await ResolveAsync(query, null);
        SelectLeftover();
    }

    /// <summary>بقي نصٌّ في الخانة — يعود التركيز إليها.</summary>
    private void SelectLeftover()
    {
        if (HasSearchText)
            RequestFocusNewBarcode?.Invoke();
    }

    /// <summary>يفحص باركوداً أُدخل ويقرّر ما يُفعل به.</summary>
    private async Task ResolveAsync(string code, string? suggestedName)
    {
        if (!CanEdit)
        {
            SetStatus("هذا الصنف للعرض فقط", true);
            return;
        }
        if (code.Length == 0) return;
        // باركودٌ موجودٌ في القائمة — يُحدَّد صفّه.
        var clickable = Rows.FirstOrDefault(r => string.Equals((r.Barcode ?? "").Trim(), code, StringComparison.OrdinalIgnoreCase));
        // A code already in the table, compared ignoring case, is only selected and reported with
        // its row number. No query runs, and the search text is cleared.
        if (clickable != null)
        {
            SelectedRow = clickable;
            RowSpotlightRequested?.Invoke(clickable);
            SetStatus($"هذا الباركود موجودٌ في القائمة الحالية — الصف رقم {clickable.Number}"
                      + (string.IsNullOrWhiteSpace(clickable.Name) ? "" : $" ({clickable.Name})"), true);
            SearchText = string.Empty;
            return;
        }
        // A second inspection is ignored while another operation holds _busy. Setting _busy before
        // the query makes Save and the adoptions wait until it ends.
        if (_busy) return;
        _busy = true;
        RefreshDirty();
        try
        {
            using var scope = App.ServiceProvider.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IProductService>();
            var info = await service.InspectBarcodeAsync(code, _productId);
            // Drafts branch off here, so no case below runs for them.
            if (IsDraft) { ResolveInDraft(info, code, suggestedName); return; }
            switch (Decide(info.Kind, info.SourceVariantCount))
            {
                // The code is stored for this product but missing from the table, so the rows are
                // re-read from the database.
                case BarcodeAction.AlreadyHere:
                    SetStatus("هذا الباركود مسجَّلٌ في هذا الصنف بالفعل", true);
                    await ReloadAsync(service);
                    break;
                case BarcodeAction.RejectDead:
                    SetStatus("هذا الباركود يخصّ صنفاً محذوفاً — لا يُستعمل", true);
                    break;
                case BarcodeAction.RejectPackaging:
                    SetStatus("هذا باركود تعبئة (صندوق/شدّة) لصنفٍ آخر — لا يُضَمّ هنا", true);
                    break;
                case BarcodeAction.AddLocal:
                    AddLocalRow(code, suggestedName);
                    SetStatus("باركودٌ جديد أُضيف للقائمة — اضغط «حفظ» لتثبيته", false);
                    SearchText = string.Empty;
                    RequestFocusNewBarcode?.Invoke();
                    break;
                // Both confirm cases go through AdoptAsync, which writes to the database as soon
                // as the operator agrees.
                case BarcodeAction.ConfirmMerge:
                    await AdoptAsync(service, info, suggestedName,
                        $"«{info.ProductName}» صنفٌ مستقل في المخزون.\n"
                        + $"الكمية: {info.Quantity:0.##}   ·   السعر: {info.SalePrice:0.##}\n\n"
                        + $"ضمُّه هنا يجعله نوعاً في هذا الصنف، وتنتقل كميته إلى هذا الصنف،\n"
                        + $"ويختفي من المخزون كصنفٍ مستقل. الفواتير القديمة لا تتأثّر.\n\nأضُمّه؟");
                    break;
                case BarcodeAction.ConfirmDetach:
                    var variant = string.IsNullOrWhiteSpace(info.VariantName) ? "" : $" (النوع: {info.VariantName})";
                    // For a detach, the suggested name falls back to the variant's name in its
                    // current group.
                    await AdoptAsync(service, info, suggestedName ?? info.VariantName,
                        $"هذا الباركود{variant} يتبع مجموعة «{info.ProductName}».\n\n"
                        + $"فصلُه عنها وضمُّه إلى هذا الصنف؟\n{DetachHistoryNote}");
                    break;
            }
        }
        catch (Exception ex)
        {
            SetStatus("تعذّر الفحص: " + ex.Message, true);
        }
        finally
        {
            _busy = false;
            RefreshDirty();
        }
    }

    /// <summary>المسودة: لا شيء يُكتب في القاعدة قبل حفظ الصنف.</summary>
    private void ResolveInDraft(BarcodeOwnerInfo info, string code, string? suggestedName)
    {
        // No case here writes to the database; accepted codes become new local rows. AlreadyHere
        // adds the code back as a row rather than reloading, because a draft is not read back from
        // the database.
        switch (Decide(info.Kind, info.SourceVariantCount))
        {
            case BarcodeAction.AlreadyHere:
                AddLocalRow(code, suggestedName ?? info.VariantName);
                SetStatus("عاد الباركود إلى القائمة — يُحفظ مع حفظ الصنف", false);
                SearchText = string.Empty;
                break;
            case BarcodeAction.RejectDead:
                SetStatus("هذا الباركود يخصّ صنفاً محذوفاً — لا يُستعمل", true);
                break;
            case BarcodeAction.RejectPackaging:
                SetStatus("هذا باركود تعبئة (صندوق/شدّة) لصنفٍ آخر — لا يُضَمّ هنا", true);
                break;
            case BarcodeAction.AddLocal:
                AddLocalRow(code, suggestedName);
                SetStatus("باركودٌ جديد أُضيف — يُحفظ مع حفظ الصنف", false);
                SearchText = string.Empty;
                RequestFocusNewBarcode?.Invoke();
                break;
            case BarcodeAction.ConfirmMerge:
                if (DialogHelper.ShowQuestion(
                        $"«{info.ProductName}» صنفٌ مستقل في المخزون.\nالكمية: {info.Quantity:0.##}   ·   السعر: {info.SalePrice:0.##}\n\n"
                        + $"ضمُّه هنا يجعله نوعاً في هذا الصنف ويختفي من المخزون كصنفٍ مستقل،\n"
                        + $"{(IsExistingProduct ? $"وعند حفظ الصنف تنتقل كميته ({info.Quantity:0.##}) إلى هذا الصنف." : $"وعند حفظ الصنف الجديد تنتقل كميته ({info.Quantity:0.##}) إليه فوق ما كتبته في حقل الكمية.")}\n"
                        + $"الفواتير القديمة لا تتأثّر.\n\nأضُمّه؟", "ضمّ صنفٍ إلى القائمة", "ضمّه"))
                {
                    // An accepted merge gives the new row the other product's name when no name
                    // was suggested.
                    AddLocalRow(code, suggestedName ?? info.ProductName);
                    SetStatus($"سيُضَمّ «{info.ProductName}» عند حفظ الصنف", false);
                    SearchText = string.Empty;
                }
                break;
            case BarcodeAction.ConfirmDetach:
                var variant = string.IsNullOrWhiteSpace(info.VariantName) ? "" : $" (النوع: {info.VariantName})";
                if (DialogHelper.ShowQuestion(
                        $"هذا الباركود{variant} يتبع مجموعة «{info.ProductName}».\n\n"
                        + $"فصلُه عنها وضمُّه إلى هذا الصنف عند الحفظ؟\n{DetachHistoryNote}",
                        "فصل باركود من مجموعته", "فصله وضمّه"))
                {
                    // Only detach and whole-product adoption record codes in AuthorizedMoves. A
                    // merged standalone product's code gets only a row.
                    AuthorizedMoves.Add(code);
                    AddLocalRow(code, suggestedName ?? info.VariantName);
                    SetStatus($"سيُفصَل عن «{info.ProductName}» عند حفظ الصنف", false);
                    SearchText = string.Empty;
                }
                break;
        }
    }

    /// <summary>يضمّ باركوداً لصنفٍ آخر إلى هذا الصنف بعد التأكيد، ثم يعيد قراءة القائمة.</summary>
    private async Task AdoptAsync(IProductService service, BarcodeOwnerInfo info, string? suggestedName, string question)
    {
        // The adoption is written immediately. Declining the question, declining to save pending
        // edits, or a failed save all end here without adopting.
        if (!DialogHelper.ShowQuestion(question, "ضمّ باركود إلى هذا الصنف", "ضمّ الباركود")) return;
        // تعديلاتٌ لم تُحفَظ تُحفظ أولاً، فالضمّ يعيد القراءة من القاعدة.
        if (!await SaveBeforeAdoptAsync()) return;
        // اسمٌ موجودٌ في القائمة لا يُعطى للنوع الجديد.
        var name = (suggestedName ?? string.Empty).Trim();
        if (name.Length > 0 && Rows.Any(r => string.Equals((r.Name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase)))
            name = string.Empty;
        var (ok, message) = await service.AdoptBarcodeAsync(_productId, info.Barcode, name.Length == 0 ? null : name);
        if (!ok) { SetStatus(message, true); return; }
        // HasChanges makes the inventory screen refresh. The search is cleared, the suggestions
        // are closed and the rows are re-read. The adopted code, matched ignoring case, is then
        // selected and spotlighted.
        HasChanges = true;
        SearchText = string.Empty;
        CloseResults();
        await ReloadAsync(service);
        RefreshDirty();
        var added = Rows.FirstOrDefault(r => string.Equals((r.Barcode ?? "").Trim(), info.Barcode, StringComparison.OrdinalIgnoreCase));
        if (added != null) { SelectedRow = added; RowSpotlightRequested?.Invoke(added); }
        SetStatus(message, false);
    }

    /// <summary>نصّ تأكيد ضمّ صنفٍ كامل بكل باركوداته.</summary>
    internal static string WholeAdoptQuestion(ProductAdoptPreview p, bool draft, bool existingProduct)
    {
        // The quantity sentence depends on the mode. A saved product moves the quantity at once;
        // an existing product edited as a draft moves it when the product is saved; a new draft
        // adds it on save to the quantity typed. The packaging line appears only when the count is
        // positive, and a single barcode uses the singular wording.
        var nl = Environment.NewLine;
        var count = p.Barcodes.Count == 1 ? "باركودٌ واحد" : $"{p.Barcodes.Count} باركودات";
        var move = !draft
            ? $"وتنتقل كميته ({p.Quantity:0.##}) إلى هذا الصنف،"
            : existingProduct
                ? $"وعند حفظ الصنف تنتقل كميته ({p.Quantity:0.##}) إلى هذا الصنف،"
                : $"وعند حفظ الصنف الجديد تنتقل كميته ({p.Quantity:0.##}) إليه فوق ما كتبته في حقل الكمية،";
        return $"«{p.Name}» في المخزون: {count}   ·   الكمية: {p.Quantity:0.##}   ·   السعر: {p.SalePrice:0.##}"
            + nl + nl + "ضمُّه هنا ينقل كل باركوداته وأنواعه إلى هذا الصنف،"
            + nl + move
            + nl + "ويختفي من المخزون كصنفٍ مستقل. الفواتير القديمة لا تتأثّر."
            + (p.PackagingCount > 0 ? nl + $"وتعبئاته ({p.PackagingCount}) تُطفأ معه، وتبقى لهذا الصنف تعبئاته." : string.Empty)
            + nl + nl + "أضُمّه كلّه؟";
    }

    /// <summary>ضمّ صنفٍ كامل بكل باركوداته إلى هذا الصنف بعد التأكيد.</summary>
    private async Task AdoptWholeProductAsync(Product product)
    {
        if (!CanEdit)
        {
            SetStatus("هذا الصنف للعرض فقط", true);
            return;
        }
        if (_busy) return;
        _busy = true;
        RefreshDirty();
        try
        {
            using var scope = App.ServiceProvider.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IProductService>();
            var preview = await service.PreviewAdoptProductAsync(product.Id);
            // A missing preview means the product no longer exists, and a preview with no barcodes
            // has nothing to adopt. Both stop with an error status.
            if (preview == null)
            {
                SetStatus($"«{product.Name}» لم يعد موجوداً في المخزون", true);
                return;
            }
            if (preview.Barcodes.Count == 0)
            {
                SetStatus($"«{preview.Name}» بلا باركود يُضَمّ", true);
                return;
            }
            // Drafts only add rows. A saved product confirms, saves any pending edits, and then
            // adopts in the database.
            if (IsDraft) { AdoptWholeInDraft(preview); return; }
            if (!DialogHelper.ShowQuestion(WholeAdoptQuestion(preview, false, IsExistingProduct),
                    "ضمّ صنفٍ كامل إلى هذا الصنف", "ضمّه كلّه")) return;
            if (!await SaveBeforeAdoptAsync()) return;
            var (ok, message) = await service.AdoptProductAsync(_productId, preview.ProductId);
            if (!ok) { SetStatus(message, true); return; }
            HasChanges = true;
            SearchText = string.Empty;
            CloseResults();
            await ReloadAsync(service);
            RefreshDirty();
            // آخر باركودٍ في المعاينة هو باركود الصنف نفسه.
            var main = preview.Barcodes[^1].Barcode;
            var added = Rows.FirstOrDefault(r => string.Equals((r.Barcode ?? "").Trim(), main, StringComparison.OrdinalIgnoreCase));
            if (added != null) { SelectedRow = added; RowSpotlightRequested?.Invoke(added); }
            SetStatus(message, false);
        }
        catch (Exception ex)
        {
            SetStatus("تعذّر الضمّ: " + ex.Message, true);
        }
        finally
        {
            _busy = false;
            RefreshDirty();
        }
    }

    /// <summary>ضمّ صنفٍ كامل في المسودة: باركوداته تُضاف صفوفاً وتُنقل عند حفظ الصنف.</summary>
    private void AdoptWholeInDraft(ProductAdoptPreview preview)
    {
        if (!DialogHelper.ShowQuestion(WholeAdoptQuestion(preview, true, IsExistingProduct),
                "ضمّ صنفٍ كامل إلى القائمة", "ضمّه كلّه")) return;
        var added = 0;
        foreach (var item in preview.Barcodes)
        {
            // Codes already in the table are skipped. A name already used by another row, ignoring
            // case, is dropped; for example, an incoming "Lemon" next to an existing "lemon" is
            // added without a name. The added counter counts only the rows actually added.
            if (Rows.Any(r => string.Equals((r.Barcode ?? "").Trim(), item.Barcode, StringComparison.OrdinalIgnoreCase))) continue;
            // باركود الصنف نفسه يأخذ اسمه إن لم يكن له اسم نوع.
            var name = item.Name ?? (item == preview.Barcodes[^1] ? preview.Name : null);
            if (!string.IsNullOrWhiteSpace(name)
                && Rows.Any(r => string.Equals((r.Name ?? "").Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)))
                name = null;
            AuthorizedMoves.Add(item.Barcode);
            AddLocalRow(item.Barcode, name);
            added++;
        }
        SearchText = string.Empty;
        CloseResults();
        SetStatus($"سيُضَمّ «{preview.Name}» بباركوداته ({added}) عند حفظ الصنف", false);
    }

    /// <summary>تعديلاتٌ لم تُحفَظ تُحفظ قبل الضمّ بموافقة المشغّل.</summary>
    private async Task<bool> SaveBeforeAdoptAsync()
    {
        // Returns true at once when there is nothing to save.
        if (!IsDirty) return true;
        if (!DialogHelper.ShowQuestion(
                "لديك تعديلات لم تُحفَظ في القائمة، والضمّ يُعيد قراءتها من القاعدة.\n\n«حفظ ثم ضمّ» تحفظها ثم تُتِمّ الضمّ.",
                "حفظ قبل الضمّ", "حفظ ثم ضمّ")) return false;
        // Callers already hold _busy, and SaveAllAsync returns immediately while it is set. The
        // flag is therefore released for the save and taken back afterwards for the caller's
        // finally block. Success means nothing is dirty once the save ends.
        _busy = false;
        await SaveAllAsync();
        _busy = true;
        return !IsDirty;
    }

    /// <summary>ترقيم الصفوف من 1.</summary>
    private void Renumber()
    {
        // Numbering starts at 1 and follows the collection order. ResolveAsync quotes this number
        // when a code is already in the list.
        for (var i = 0; i < Rows.Count; i++) Rows[i].Number = i + 1;
    }

    private void SetStatus(string message, bool isError)
    {
        // Every status message passes through FriendlyError.Clean, including service messages and
        // exception texts.
        StatusIsError = isError;
        Status = FriendlyError.Clean(message);
    }
    #endregion
}
