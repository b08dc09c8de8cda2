/*
 * Drives a count sheet for one product. Open loads a target, and the supervisor enters a quantity
 * either directly in QuantityText or as box and piece fields that are kept in sync with it.
 * SaveAsync or CommitAsync then validate the quantity and send it to IInventoryAuditService,
 * together with the earlier count the sheet showed. When an earlier count exists, saving waits
 * until the user picks add or replace, and a barcode scanned meanwhile is held and replayed after
 * a successful save. The flags _boxSyncing and _fromBoxFields stop the two entry forms from
 * echoing edits back and forth. Saved and Closed report the outcome to the owning panel, which
 * also supplies ScanWhileOpen.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs.ViewModels;

/// <summary>
/// ورقة العدّ السريع: تظهر تحت البطاقة المحدّدة من اللوحة —
/// العدد الحالي مكتوباً، والمعدود الآن، وحفظ العدّ.
/// تفتح بعد نقرة أو مسح باركود.
/// </summary>
public sealed class StocktakeCountCardViewModel : BaseViewModel
{
    /// <summary>
    /// Invariant culture for parsing and formatting, so the decimal point is always '.'; the Arabic
    /// decimal separator is swapped for '.' before each parse.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly IInventoryAuditService _service;

    /// <summary>
    /// Pieces per box when box mode is enabled, otherwise 0; BoxLiveText and the split and join
    /// helpers read it.
    /// </summary>
    private int _packUnits;
    private string? _packName;
    /// <summary>
    /// True when the quantity is entered as boxes plus pieces; only ConfigureBox sets it.
    /// </summary>
    private bool _boxFields;
    /// <summary>
    /// Set while code writes BoxCount and PieceCount, so their setters do not push the values back
    /// into QuantityText.
    /// </summary>
    private bool _boxSyncing;
    /// <summary>
    /// Set while PushTypedBoxes writes QuantityText, so OnQuantityTextChanged does not split that
    /// value back into the box fields.
    /// </summary>
    private bool _fromBoxFields;

    public bool ShowBoxFields => _boxFields;
    public bool ShowSingleField => !_boxFields;
    public string BoxUnitName => PackQuantity.BoxName(_packName);
    public string PieceUnitName => "قطعة";

    private string _boxCount = string.Empty;
    public string BoxCount
    {
        get => _boxCount;
        // Edits typed by the user are combined into QuantityText; writes made while syncing are
        // not, and the same rule holds for PieceCount.
        set { if (SetProperty(ref _boxCount, value ?? string.Empty) && !_boxSyncing) PushTypedBoxes(); }
    }

    private string _pieceCount = string.Empty;
    public string PieceCount
    {
        get => _pieceCount;
        set { if (SetProperty(ref _pieceCount, value ?? string.Empty) && !_boxSyncing) PushTypedBoxes(); }
    }

    /// <summary>
    /// The combined piece total appears only in box mode, and only when QuantityText parses to a
    /// non-negative number.
    /// </summary>
    public string PiecesTotalText => _boxFields && TypedQuantity is { } t
        ? "المجموع " + StocktakeProgressRules.Qty(t) + " قطعة"
        : string.Empty;

    private void ConfigureBox(StocktakeCountTarget target)
    {
        // Box mode needs the feature switch and at least 2 pieces per box; for example, BoxUnits
        // of 1 leaves _packUnits at 0 and _packName null.
        var on = PackQuantityMode.On && target.BoxUnits >= 2;
        _packUnits = on ? target.BoxUnits : 0;
        _packName = on ? target.BoxName : null;
        // Box entry is used only when both the live stock and the earlier count are whole numbers,
        // with a missing value counting as whole, so a stock of 7.5 keeps the single field.
        _boxFields = on
                     && IsWhole(target.LiveStock)
                     && IsWhole(target.Existing?.Quantity);
        // Clearing under _boxSyncing leaves QuantityText untouched; Open clears that field
        // separately.
        _boxSyncing = true;
        try { BoxCount = string.Empty; PieceCount = string.Empty; }
        finally { _boxSyncing = false; }
        RaiseBox();
        // LiveStockText depends on _packUnits, which just changed, so it is refreshed here even
        // when LiveStock itself did not change.
        OnPropertyChanged(nameof(LiveStockText));
    }

    /// <summary>
    /// Null counts as whole and NaN does not; values within 0.0005 of an integer are accepted, so
    /// 12.0003 is whole and 12.01 is not.
    /// </summary>
    private static bool IsWhole(double? v) => !v.HasValue
                                              || (!double.IsNaN(v.Value)
                                                  && Math.Abs(v.Value - Math.Round(v.Value)) < 0.0005);

    /// <summary>
    /// Returns null when the stock cannot be shown in boxes, which lets LiveStockText fall back to
    /// the plain quantity.
    /// </summary>
    private string? BoxLiveText(double live) =>
        _packUnits >= 2 && PackQuantity.CanSplit(live, _packUnits)
            ? PackQuantity.Text(live, _packUnits, _packName) : null;

    /// <summary>
    /// In box mode, appends the piece unit and, when the quantity holds boxes, its box breakdown;
    /// outside box mode it adds nothing.
    /// </summary>
    private string BoxSuffix(double quantity) => _boxFields
        ? " قطعة"
          + (PackQuantity.HasBoxes(quantity, _packUnits)
              ? " · " + PackQuantity.Text(quantity, _packUnits, _packName)
              : string.Empty)
        : string.Empty;

    private string PieceSuffix => _boxFields ? " قطعة" : string.Empty;

    /// <summary>تنبيه صريح أن هذا باركود تعبئة.</summary>
    private string? BoxHint(StocktakeCountTarget target) => _boxFields && target.PackagingUnits > 1
        ? $"هذا باركود تعبئة من {target.PackagingUnits.ToString(Inv)} قطعة"
          + $" — اكتب عدد «{BoxUnitName}» في خانته والقطع الباقية في خانة «قطعة»"
        : null;

    /// <summary>
    /// Builds QuantityText from the two box fields. Both blank gives an empty quantity, and both
    /// readable gives the joined piece total, with a blank field read as 0. If either is
    /// unreadable, the raw texts are joined with a space: "2" and "x" give "2 x", which later fails
    /// validation instead of becoming a number.
    /// </summary>
    private void PushTypedBoxes()
    {
        var typed = string.IsNullOrWhiteSpace(_boxCount) && string.IsNullOrWhiteSpace(_pieceCount)
            ? string.Empty
            : Read(_boxCount) is { } b && Read(_pieceCount) is { } p
                ? QuantityDisplay.Text(PackQuantity.Join(b, p, _packUnits))
                : (_boxCount + " " + _pieceCount).Trim();
        // Marks the write as coming from the box fields, so OnQuantityTextChanged does not split
        // it back and overwrite what the user is typing.
        _fromBoxFields = true;
        try { QuantityText = typed; }
        finally { _fromBoxFields = false; }
        OnPropertyChanged(nameof(PiecesTotalText));
    }

    private void OnQuantityTextChanged()
    {
        // Outside box mode, or when the change came from the box fields, only the total needs
        // refreshing.
        if (!_boxFields || _fromBoxFields)
        {
            OnPropertyChanged(nameof(PiecesTotalText));
            return;
        }
        var text = (QuantityText ?? string.Empty).Trim();
        _boxSyncing = true;
        try
        {
            // An empty quantity empties both box fields; text that does not parse or cannot be
            // split leaves them as they were.
            if (text.Length == 0)
            {
                BoxCount = string.Empty;
                PieceCount = string.Empty;
            }
            else if (double.TryParse(text.Replace('٫', '.'),
                         System.Globalization.NumberStyles.Float, Inv, out var num)
                     && PackQuantity.CanSplit(num, _packUnits))
            {
                // The box field shows a number when there is at least one box or the whole split
                // is zero, so a count of 0 appears as "0" boxes rather than two blank fields. The
                // piece field stays blank when no loose pieces remain.
                var (boxes, pieces) = PackQuantity.Split(num, _packUnits);
                BoxCount = boxes > 0 || pieces == 0 ? boxes.ToString(Inv) : string.Empty;
                PieceCount = pieces > 0 ? pieces.ToString(Inv) : string.Empty;
            }
        }
        finally { _boxSyncing = false; }
        OnPropertyChanged(nameof(PiecesTotalText));
    }

    private void StepBoxes(int delta)
    {
        // An unreadable box field counts as 0. The value is floored, stepped and clamped at 0, so
        // "2.7" with +1 gives "3" and "0" with −1 stays "0". Setting BoxCount then pushes the new
        // total into QuantityText.
        var current = Read(_boxCount) ?? 0;
        BoxCount = Math.Max(0, (Math.Floor(current) + delta)).ToString(Inv);
    }

    private static double? Read(string? text)
    {
        var t = (text ?? string.Empty).Trim().Replace('٫', '.');
        // Blank reads as 0 here, unlike TypedQuantity where blank is null, so one empty box field
        // still combines with the other.
        if (t.Length == 0) return 0;
        // Negative or unparseable input gives null, which makes PushTypedBoxes fall back to the
        // raw text.
        return double.TryParse(t, NumberStyles.Float, Inv, out var n) && n >= 0 ? n : null;
    }

    private void RaiseBox()
    {
        OnPropertyChanged(nameof(ShowBoxFields));
        OnPropertyChanged(nameof(ShowSingleField));
        OnPropertyChanged(nameof(BoxUnitName));
        OnPropertyChanged(nameof(PiecesTotalText));
    }

    /// <summary>
    /// Key for the count line, made fresh on each Open and reused by every commit attempt until the
    /// next Open, including retries after a conflict.
    /// </summary>
    private string _uuid = string.Empty;
    private string _productName = string.Empty;
    private string _barcode = string.Empty;
    private double? _liveStock;
    private bool _hasExisting;
    private string _existingText = string.Empty;
    private string _hint = string.Empty;
    private string _quantityText = string.Empty;
    private string _error = string.Empty;
    private bool _isVisible;
    private bool _isSaving;
    private CountedInfo? _existing;     // آخر عدّ معروض — للمقارنة عند الحفظ
    private string? _pendingScan;       // مسح عالق بانتظار اختيار «أضف/استبدل»

    public ICommand SaveCommand { get; }
    public ICommand AddCommand { get; }
    public ICommand ReplaceCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand PlusCommand { get; }
    public ICommand MinusCommand { get; }

    /// <summary>تم الحفظ — يكفي تحديث الصفّ (بدون إعادة تحميل الجدول).</summary>
    public event EventHandler<CountCardSavedEventArgs>? Saved;
    public event EventHandler? Closed;
    public event EventHandler? FocusRequested;
    public event EventHandler? ChoiceFocusRequested;

    public StocktakeCountCardViewModel(
        IInventoryAuditService service)
    {
        _service = service;
        // Every command is disabled while the sheet is hidden or a save is running; add and
        // replace also need an earlier count.
        SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => IsVisible && !IsSaving);
        AddCommand = new RelayCommand(async _ => await CommitAsync(true), _ => IsVisible && !IsSaving && HasExisting);
        ReplaceCommand = new RelayCommand(async _ => await CommitAsync(false), _ => IsVisible && !IsSaving && HasExisting);
        CancelCommand = new RelayCommand(_ => Cancel(), _ => IsVisible && !IsSaving);
        PlusCommand = new RelayCommand(_ => Step(1), _ => IsVisible && !IsSaving);
        MinusCommand = new RelayCommand(_ => Step(-1), _ => IsVisible && !IsSaving);
    }

    /// <summary>
    /// AuditId and ProductId are set by Open and sent with every save.
    /// </summary>
    public int AuditId { get; private set; }

    public int ProductId { get; private set; }

    public string ProductName
    {
        get => _productName;
        private set => SetProperty(ref _productName, value);
    }

    public string Barcode
    {
        get => _barcode;
        private set => SetProperty(ref _barcode, value);
    }

    public double? LiveStock
    {
        get => _liveStock;
        private set { if (SetProperty(ref _liveStock, value)) OnPropertyChanged(nameof(LiveStockText)); }
    }

    /// <summary>
    /// Shows a dash when stock is unknown; otherwise it shows the box form when BoxLiveText can
    /// produce one, else the plain quantity.
    /// </summary>
    public string LiveStockText =>
        LiveStock is not null
            ? BoxLiveText(LiveStock.Value) ?? StocktakeProgressRules.Qty(LiveStock.Value)
            : "—";

    public bool HasExisting { get => _hasExisting; private set => SetProperty(ref _hasExisting, value); }

    public string ExistingText { get => _existingText; private set => SetProperty(ref _existingText, value); }

    /// <summary>تلميح اختيار «أضف/استبدل».</summary>
    public string ReplaceHint => "اكتب ما عددته الآن ثم اختر: تضيفه إلى القديم أو تستبدله";

    /// <summary>عنوان حقل العدّ — صريح أنه العدد الجديد.</summary>
    public string QuantityLabel => "العدد الذي عددته";

    public string AddButtonText => "أضف إلى القديم";

    public string ReplaceButtonText => "استبدل القديم";

    /// <summary>نتيجة الإضافة الحيّة تحت خانة العدّ — يرى المعدّ عدده ناتجاً عن أي زر.</summary>
    public string AddResultText => _existing is null
        ? string.Empty
        : StocktakeProgressRules.AddResultText(_existing.Quantity, TypedQuantity) + PieceSuffix;

    /// <summary>
    /// Both previews pass the possibly null parsed quantity to the rules helper and stay empty when
    /// no earlier count is loaded. They refresh when QuantityText or the earlier count changes.
    /// </summary>
    public string ReplaceResultText => _existing is null
        ? string.Empty
        : StocktakeProgressRules.ReplaceResultText(_existing.Quantity, TypedQuantity) + PieceSuffix;

    /// <summary>ملاحظة سياق لا خطأ — التجميع/حجم العبوة.</summary>
    public string Hint
    {
        get => _hint;
        private set { if (SetProperty(ref _hint, value)) OnPropertyChanged(nameof(HasHint)); }
    }

    public bool HasHint => Hint.Length > 0;

    public string QuantityText
    {
        get => _quantityText;
        set
        {
            // A real change clears any shown error, syncs the box fields and refreshes both
            // previews; assigning the same value does nothing.
            if (!SetProperty(ref _quantityText, value)) return;
            if (Error.Length > 0) Error = string.Empty;
            OnQuantityTextChanged();
            OnPropertyChanged(nameof(AddResultText));
            OnPropertyChanged(nameof(ReplaceResultText));
        }
    }

    /// <summary>ما في خانة العدّ مقروءاً (للحسبة الفورية فقط — الحفظ يقرأ من الحقل ذاته).</summary>
    private double? TypedQuantity
    {
        get
        {
            var t = (QuantityText ?? string.Empty).Trim().Replace('٫', '.');
            // Blank, unparseable or negative text gives null.
            return t.Length > 0 && double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var q) && q >= 0
                ? q
                : null;
        }
    }

    public string Error
    {
        get => _error;
        // The value passes through FriendlyError.ForPanel before it is stored, so Error may not
        // equal the assigned text; HasError follows the stored value.
        private set { if (SetProperty(ref _error, FriendlyError.ForPanel(value))) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => Error.Length > 0;

    public bool IsVisible { get => _isVisible; private set => SetProperty(ref _isVisible, value); }

    public bool IsSaving { get => _isSaving; private set => SetProperty(ref _isSaving, value); }

    /// <summary>مسح عالق بانتظار قرار «أضف/استبدل».</summary>
    public bool HasPendingScan => _pendingScan is not null;

    /// <summary>اللوحة تدير المسح أثناء فتح الورقة.</summary>
    public Func<string, Task>? ScanWhileOpen { get; set; }

    /// <summary>
    /// Resets the sheet for a new target. ConfigureBox must run before BoxHint and SetExisting,
    /// because both read the box mode and pack size it sets.
    /// </summary>
    public void Open(StocktakeCountTarget target)
    {
        // مسودة جديدة = مفتاح جديد.
        _uuid = StocktakeRules.NewLineUuid();
        _pendingScan = null;
        AuditId = target.AuditId;
        ProductId = target.ProductId;
        ProductName = target.Name;
        Barcode = target.Barcode;
        LiveStock = target.LiveStock;
        ConfigureBox(target);
        // The box hint takes precedence over the general packaging hint. A merged note comes
        // first, joined to the packaging hint with a newline when both are present.
        var packaging = BoxHint(target)
                        ?? StocktakeProgressRules.PackagingHint(target.PackagingUnits, target.GroupedVariants);
        Hint = string.IsNullOrWhiteSpace(target.MergedNote)
            ? packaging
            : (packaging.Length == 0 ? target.MergedNote : target.MergedNote + "\n" + packaging);
        SetExisting(target.Existing);
        // The QuantityText setter clears errors only when the value changes, so Error is reset
        // explicitly afterwards; an already empty QuantityText raises nothing.
        QuantityText = string.Empty;
        Error = string.Empty;
        IsSaving = false;
        IsVisible = true;
        FocusRequested?.Invoke(this, EventArgs.Empty);
    }

    private void SetExisting(CountedInfo? existing)
    {
        _existing = existing;
        HasExisting = existing is not null;
        // The earlier-count text is built from the rules helper, using the current local time,
        // plus the box suffix, which is why box mode must already be configured.
        ExistingText = existing is null
            ? string.Empty
            : StocktakeProgressRules.ExistingCountText(
                  existing.Mine, existing.CounterName, existing.Source, existing.At,
                  existing.Quantity, DateTime.Now)
              + BoxSuffix(existing.Quantity);
        // Both previews read _existing, so they are refreshed whenever it is replaced.
        OnPropertyChanged(nameof(AddResultText));
        OnPropertyChanged(nameof(ReplaceResultText));
    }

    public void Cancel()
    {
        if (!IsVisible) return;
        // Closing drops any held scan so it is not replayed later; closing an already hidden sheet
        // does nothing.
        _pendingScan = null;
        IsVisible = false;
        Error = string.Empty;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// مسح باركود والورقة مفتوحة:
    /// • عدد مكتوب يدوياً → يُحفظ (أو ينتظر اختيار «أضف/استبدل» إن وُجد عدّ قائم)؛
    /// • بلا عدد مكتوب → تُغلق الورقة بلا حفظ.
    /// ثم ينتقل إلى الصنف الممسوح.
    /// </summary>
    public async Task HandleScanAsync(string barcode, string? handTyped)
    {
        if (!IsVisible) return;
        if (!string.IsNullOrWhiteSpace(handTyped))
        {
            // Hand-typed text replaces the quantity field and, through its setter, also fills the
            // box fields.
            QuantityText = handTyped.Trim();

            if (HasExisting)
            {
                // لا حفظ صامت فوق عدد قائم — اختيار «أضف/استبدل».
                // المسح العالق ينتظر الاختيار، فمسح آخر يستبدله.
                if (!ValidateQuantity(out _)) return;
                // Only a valid quantity holds the scan. The latest barcode overwrites an earlier
                // held one, and a blank barcode clears it.
                _pendingScan = string.IsNullOrWhiteSpace(barcode) ? null : barcode;
                Error = "اختر: «أضف إلى القديم» أو «استبدل القديم»";
                ChoiceFocusRequested?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Without an earlier count, the typed quantity is saved as a replacement; if that
            // fails, the sheet stays open and the scan is not passed on.
            if (!await CommitAsync(false))
            {
                return;
            }
        }
        else
        {
            // With no typed count, the sheet closes without saving before the scan moves on.
            Cancel();
        }

        // The scanned barcode is passed on only after the sheet has been closed or saved.
        if (ScanWhileOpen is not null && !string.IsNullOrWhiteSpace(barcode))
        {
            await ScanWhileOpen(barcode);
        }
    }

    private void Step(int delta)
    {
        if (ShowBoxFields)
        {
            StepBoxes(delta);
            return;
        }
        // Unparseable text steps from 0, and the result is clamped at 0: "4" with −1 gives "3",
        // and "0" with −1 stays "0".
        var typed = double.TryParse((QuantityText ?? string.Empty).Trim().Replace('٫', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;
        typed = Math.Max(0, typed + delta);
        QuantityText = StocktakeProgressRules.Qty(typed);
    }

    private bool ValidateQuantity(out double quantity)
    {
        quantity = 0;
        var parse = (QuantityText ?? string.Empty).Trim().Replace('٫', '.');
        // Zero is a valid count; blank, unparseable or negative input is rejected and focus
        // returns to entry.
        if (parse.Length == 0 || !double.TryParse(parse, NumberStyles.Float, CultureInfo.InvariantCulture, out quantity) || quantity < 0)
        {
            Error = "اكتب العدد المعدود (0 إن كان الرفّ فارغاً)";
            FocusRequested?.Invoke(this, EventArgs.Empty);
            return false;
        }
        // Values over the rules limit are rejected with a message built from the quantity.
        if (StocktakeRules.CountTooLarge(quantity))
        {
            Error = StocktakeRules.CountTooLargeText(quantity, null);
            FocusRequested?.Invoke(this, EventArgs.Empty);
            return false;
        }
        return true;
    }

    /// <summary>حفظ زر «تم»: عدد قائم ⇒ طلب اختيار «أضف/استبدل» لا حفظ.</summary>
    public async Task<bool> SaveAsync()
    {
        if (!IsVisible || IsSaving)
        {
            return false;
        }

        if (!ValidateQuantity(out _))
        {
            return false;
        }

        // With an earlier count, this button never saves directly; the user must pick add or
        // replace.
        if (HasExisting)
        {
            Error = "اختر: «أضف إلى القديم» أو «استبدل القديم»";
            ChoiceFocusRequested?.Invoke(this, EventArgs.Empty);
            return false;
        }
        return await CommitAsync(false);
    }

    /// <summary>
    /// الحفظ الفعلي: الإضافة تُحتسب من العدد القائم الذي حملته الورقة، والاستبدال
    /// يحفظ العدد كما هو. إن تغيّر العدد القائم في الأثناء يُعرض الجديد ويُطلب الاختيار من جديد.
    /// </summary>
    public async Task<bool> CommitAsync(bool add)
    {
        if (!IsVisible || IsSaving)
        {
            return false;
        }

        if (!ValidateQuantity(out var quantity))
        {
            return false;
        }

        // The earlier count is captured before awaiting, so the expected quantity and counter sent
        // match what the sheet showed even if _existing changes during the save.
        var captured = _existing;
        // بلا عدّ قائم لا معنى للإضافة — تحفظ مجرّد.
        if (captured is null) add = false;

        // While IsSaving is true, all commands are disabled and repeat calls return false; the
        // finally block clears it.
        IsSaving = true;
        try
        {
            var result = await _service.SaveCountAsync(
                AuditId, ProductId, quantity, _uuid,
                replace: captured is not null,
                seenQuantity: captured?.Quantity,
                seenName: captured?.CounterName,
                addToExisting: add);

            if (result.Success)
            {
                // The held scan is taken before it is cleared, then replayed only after Saved and
                // Closed have been raised.
                var rescan = _pendingScan;
                _pendingScan = null;
                IsVisible = false;
                Error = string.Empty;
                // Saved carries the quantity the service stored, which may differ from the typed
                // one.
                Saved?.Invoke(this, new CountCardSavedEventArgs
                                           {
                                               ProductId = ProductId, Quantity = result.StoredQuantity, Result = result
                                           });
                Closed?.Invoke(this, EventArgs.Empty);
                // المسح العالق (بانتظار الاختيار) يُعاد بعد إغلاق الورقة.
                if (rescan is not null && ScanWhileOpen is not null)
                {
                    await ScanWhileOpen(rescan);
                }
                return true;
            }

            // The service reports that the earlier count changed. Its reported quantity and
            // counter replace _existing, with source and time unknown and not marked as the user's
            // own. The typed quantity is kept and a fresh choice is asked, so the next commit
            // sends the new expected values with the same line key.
            if (result.NeedsConfirm || result.Stale)
            {
                // تغيّر العدّ من جهاز آخر أو مسح آخر خلال الحفظ:
                // عرضه راهناً ثم طلب الاختيار من جديد — لا كتابة صامتة.
                SetExisting(new CountedInfo(
                    result.OtherQuantity ?? 0, result.CountedByName, null, null, false));
                Error = $"تغيّر عدّ هذا الصنف للتوّ"
                      + $" ({StocktakeRules.CounterPhrase(false, result.CountedByName)} {StocktakeRules.Qty(result.OtherQuantity ?? 0)})"
                      + " — اختر من جديد: أضف إليه أو استبدله";
                ChoiceFocusRequested?.Invoke(this, EventArgs.Empty);
                return false;
            }

            // Any other failure shows the service message and returns focus to entry.
            Error = result.Message;
            FocusRequested?.Invoke(this, EventArgs.Empty);
            return false;
        }
        catch (Exception ex)
        {
            // An exception keeps the sheet open and shows a cleaned message; the finally block
            // resets IsSaving on every path.
            Error = "تعذّر الحفظ — " + FriendlyError.Clean(ex.Message);
            return false;
        }
        finally
        {
            IsSaving = false;
        }
    }
}

/// <summary>العدّ القائم للصنف في الجلسة.</summary>
public sealed record CountedInfo(
    double Quantity, string? CounterName, string? Source, DateTime? At, bool Mine);
