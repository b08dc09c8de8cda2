/*
 * Holds one product line of a stock count: the quantity and prices recorded at count time, the
 * counted quantity, the differences between them, who counted it and when, replaced counts, merge
 * state and save state. Rows come from the static factories, built from a live product alone or
 * from a stored audit item with or without its product. UpdateFrom, AttachReplaced, AttachMerge,
 * AttachLive and SetPack later refresh a row in place, and each raises notices only for real
 * changes. Setting AuditQuantity recomputes the differences and clears IsApplied, so the order of
 * assignments matters wherever stored values are loaded. ToAuditItem maps the row back to an audit
 * item for saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs.ViewModels;

/// <summary>
/// صفّ منتجٍ في الجرد: الكمّية المعدودة وفروقها، ومَن عدّها ومتى، والعدّات المُلغاة.
/// </summary>
public class AuditProductRow : BaseViewModel
{
    /// <summary>
    /// Placeholder shown where no counter name is known; the same dash also appears as a literal
    /// elsewhere in this class.
    /// </summary>
    public const string UnknownCounter = "—";

    /// <summary>
    /// Replaced counts kept for the history; empty input is stored as null, so an empty list and
    /// null give the same HistoryCount.
    /// </summary>
    private IReadOnlyList<StocktakeReplacedCount>? _replaced;
    private double _auditQuantity;
    private double _quantityDifference;
    private decimal _purchasePriceDifference;
    private decimal _salePriceDifference;
    private SaveStatus _saveStatus;
    private bool _isSelected;
    private bool _isApplied;
    private bool _isJustSaved;

    /// <summary>
    /// Audit item Id; stays 0 for rows built by FromProduct.
    /// </summary>
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string ProductBarcode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;

    /// <summary>اسم المنتج كما سُجِّل في بند الجرد.</summary>
    public string SnapshotName { get; private set; } = string.Empty;

    public int? CategoryId { get; set; }

    /// <summary>
    /// Quantity and prices recorded when the item was counted, not the live product's; CalculateAll
    /// and the count-time purchase text use these values.
    /// </summary>
    public double CurrentQuantity { get; set; }
    public decimal CurrentPurchasePrice { get; set; }
    public decimal CurrentSalePrice { get; set; }

    /// <summary>
    /// من عدّ هذا الصنف — «—» إن لم يُعرف.
    /// </summary>
    public string CountedByName { get; set; } = "—";

    public string CountedBySource { get; set; }

    public DateTime? CountedAt { get; set; }

    /// <summary>
    /// Matches three fixed source names; any other value, null included, shows the counter name
    /// without a suffix.
    /// </summary>
    public string CountedByDisplay => CountedBySource switch
    {
        "Mobile" => CountedByName + " · موبايل",
        "Desktop" => CountedByName + " · دسكتوب",
        "Phone" => CountedByName + " · هاتف QR",
        _ => CountedByName,
    };

    /// <summary>كمّية آخر عدّة مُلغاة للسطر.</summary>
    public double? PreviousQuantity { get; private set; }

    /// <summary>اسم عادّ آخر عدّة مُلغاة ووقتها.</summary>
    public string? PreviousCounterDisplay { get; private set; }

    /// <summary>كلّ عدّةٍ مُلغاة: كمّيتها ومَن عدّها ومتى ومَن أعاد عدّها.</summary>
    public string? PreviousTooltip { get; private set; }

    /// <summary>
    /// True only once AttachReplaced has found at least one replaced count.
    /// </summary>
    public bool HasPrevious => PreviousQuantity.HasValue;

    /// <summary>
    /// عدد العدّات بهذا السطر: المُلغاة + الحالية.
    /// </summary>
    public int HistoryCount =>
        (_replaced?.Count ?? 0) + 1;

    /// <summary>
    /// Example: with two replaced counts HistoryCount is 2 + 1 = 3, because the current count
    /// always adds one.
    /// </summary>
    public bool HasMoreHistory => StocktakeCountHistory.ShowMore(HistoryCount);

    public string MoreText => StocktakeCountHistory.MoreText(HistoryCount);

    /// <summary>سجلّ العدّات كاملًا: المُلغاة ثم الحالية.</summary>
    public IReadOnlyList<CountHistoryEntry> History => StocktakeCountHistory.Build(
        _replaced,
        AuditQuantity,
        CountedByName,
        CountedBySource,
        CountedAt,
        "—"
    );

    /// <summary>
    /// يُرفق سجلّ العدّات المُلغاة: آخر مُلغاة على السطر، وملخَّص الكلّ للتلميح.
    /// </summary>
    /// <returns>هل تغيّر ما يُعرض.</returns>
    public bool AttachReplaced(IReadOnlyList<StocktakeReplacedCount>? replaced)
    {
        // Starts from nulls, so an empty or null list clears any replaced count shown before.
        double? previousQuantity = null;
        string? previousDisplay = null;
        string? previousTooltip = null;
        if (replaced is { Count: > 0 })
        {
            // The last entry is the one shown on the line, with its hours and minutes when a time
            // is known; the tooltip instead lists every entry in list order, each with its
            // replacer and replacement time.
            var lastCount = replaced[replaced.Count - 1];
            previousQuantity = lastCount.ActualQuantity;
            var name = string.IsNullOrWhiteSpace(lastCount.CountedByName) ? "—" : lastCount.CountedByName;
            previousDisplay = lastCount.CountedAt == null ? name : $"{name} · {lastCount.CountedAt.Value:HH:mm}";
            previousTooltip = "عدّاتٌ أُلغيت (المعتمد هو الظاهر بخطٍّ واضح):\n" + string.Join("\n", replaced.Select(r =>
                $"• {StocktakeRules.Qty(r.ActualQuantity)} — عدّه {(string.IsNullOrWhiteSpace(r.CountedByName) ? "—" : r.CountedByName)}" +
                $"{(r.CountedAt is { } ca ? $" الساعة {ca:HH:mm}" : string.Empty)}" +
                $"، وأعاد عدّه {(string.IsNullOrWhiteSpace(r.ReplacedByName) ? "—" : r.ReplacedByName)} الساعة {r.ReplacedAt:HH:mm}"));
        }
        // Read before _replaced is reassigned, since HistoryCount is computed from that field and
        // its value is needed from both sides of the change.
        var oldHistoryCount = HistoryCount;
        _replaced = replaced is { Count: > 0 } ? replaced : null;
        var historyCountChanged = oldHistoryCount != HistoryCount;
        // When the line's previous quantity, counter and tooltip all match, only a different
        // history length still needs notices, and the return value reflects just that.
        if (PreviousQuantity == previousQuantity && PreviousCounterDisplay == previousDisplay && PreviousTooltip == previousTooltip)
        {
            if (historyCountChanged)
            {
                NotifyHistory();
            }
            return historyCountChanged;
        }
        // Any change in the shown replaced count also re-announces the history, since History is
        // rebuilt from the same list.
        PreviousQuantity = previousQuantity;
        PreviousCounterDisplay = previousDisplay;
        PreviousTooltip = previousTooltip;
        OnPropertyChanged(nameof(PreviousQuantity));
        OnPropertyChanged(nameof(PreviousCounterDisplay));
        OnPropertyChanged(nameof(PreviousTooltip));
        OnPropertyChanged(nameof(HasPrevious));
        NotifyHistory();
        return true;
    }

    /// <summary>
    /// History and its derived counts are computed on read, so they must be announced by hand
    /// whenever _replaced or the current count changes.
    /// </summary>
    private void NotifyHistory()
    {
        OnPropertyChanged(nameof(HistoryCount));
        OnPropertyChanged(nameof(HasMoreHistory));
        OnPropertyChanged(nameof(MoreText));
        OnPropertyChanged(nameof(History));
    }

    /// <summary>
    /// يحدّث الصفّ في مكانه من المنتج وبند الجرد بدل استبدال العنصر.
    /// المنتج المفقود يُعرض من بيانات بند الجرد.
    /// </summary>
    /// <returns>هل تغيّر ما يُعرض.</returns>
    public bool UpdateFrom(Product? product, InventoryAuditItem item, IReadOnlyList<StocktakeReplacedCount>? replaced)
    {
        // Accumulates across every field below, so the single return value covers the whole row.
        var changed = false;

        // The snapshot is kept even when a live product exists, so AttachMerge can later rebuild
        // the missing-product name through GoneName.
        SnapshotName = item.ProductName;
        // Without a product, the name comes from the audit item with the suffix chosen by
        // GoneName; with one, it comes from LiveName.
        var oldDisplayName = product == null ? GoneName(item.ProductName) : LiveName(product, item);
        if (ProductName != oldDisplayName)
        {
            ProductName = oldDisplayName;
            OnPropertyChanged(nameof(ProductName));
            changed = true;
        }

        var oldDisplayBarcode = product == null ? item.ProductBarcode : LiveBarcode(product, item);
        if (ProductBarcode != oldDisplayBarcode)
        {
            ProductBarcode = oldDisplayBarcode;
            OnPropertyChanged(nameof(ProductBarcode));
            OnPropertyChanged(nameof(BarcodeTooltip));
            changed = true;
        }

        // Live price and active state come first; the end of this method re-announces
        // PurchaseChangedSinceCount once CurrentPurchasePrice has also been updated.
        if (AttachLive(product))
        {
            changed = true;
        }

        var categoryId = product?.CategoryId;
        if (CategoryId != categoryId)
        {
            // CategoryId raises no notice here, yet it still counts as a change in the return
            // value.
            CategoryId = categoryId;
            // بلا إشعار
            changed = true;
        }

        // The recorded quantity and prices must be in place before AuditQuantity is set below,
        // because that setter recomputes the differences from them.
        if (CurrentQuantity != item.CurrentQuantity)
        {
            CurrentQuantity = item.CurrentQuantity;
            OnPropertyChanged(nameof(CurrentQuantity));
            changed = true;
        }
        if (CurrentPurchasePrice != item.CurrentPurchasePrice)
        {
            CurrentPurchasePrice = item.CurrentPurchasePrice;
            OnPropertyChanged(nameof(CurrentPurchasePrice));
            changed = true;
        }
        if (CurrentSalePrice != item.CurrentSalePrice)
        {
            CurrentSalePrice = item.CurrentSalePrice;
            OnPropertyChanged(nameof(CurrentSalePrice));
            changed = true;
        }

        // The setter recomputes the three differences and clears IsApplied; the stored differences
        // and the applied flag assigned next overwrite both, so this order keeps the saved values.
        if (AuditQuantity != item.ActualQuantity)
        {
            AuditQuantity = item.ActualQuantity;

            changed = true;
        }

        // Compared with the value the AuditQuantity setter may have just computed, so a stored
        // difference equal to recorded minus counted, for example 10 − 7 = 3, is left as is.
        if (QuantityDifference != item.QuantityDifference)
        {
            QuantityDifference = item.QuantityDifference;

            OnPropertyChanged(nameof(HasDeficit));
            OnPropertyChanged(nameof(HasSurplus));
            changed = true;
        }

        if (PurchasePriceDifference != item.PurchasePriceDifference)
        {
            PurchasePriceDifference = item.PurchasePriceDifference;
            changed = true;
        }

        if (SalePriceDifference != item.SalePriceDifference)
        {
            SalePriceDifference = item.SalePriceDifference;
            changed = true;
        }

        // Restores the stored flag after the AuditQuantity setter may have cleared it.
        if (IsApplied != item.IsApplied)
        {
            IsApplied = item.IsApplied;
            changed = true;
        }

        // Rows refreshed from a stored audit item are always marked Saved, which replaces any
        // pending, saving or error state.
        if (SaveStatus != SaveStatus.Saved)
        {
            SaveStatus = SaveStatus.Saved;
            changed = true;
        }

        // Blank names become the dash, so the comparison with the shown name does not flip between
        // empty and dash on every refresh.
        var countedByName = string.IsNullOrWhiteSpace(item.CountedByName) ? "—" : item.CountedByName;
        if (CountedByName != countedByName || CountedBySource != item.CountedBySource)
        {
            CountedByName = countedByName;
            CountedBySource = item.CountedBySource;
            OnPropertyChanged(nameof(CountedByName));
            OnPropertyChanged(nameof(CountedBySource));
            OnPropertyChanged(nameof(CountedByDisplay));
            changed = true;
        }
        if (CountedAt != item.CountedAt)
        {
            CountedAt = item.CountedAt;
            OnPropertyChanged(nameof(CountedAt));
            changed = true;
        }

        // AttachReplaced already notifies History when it reports a change; otherwise History is
        // re-announced only if a field it reads, such as the counted quantity or the counter,
        // changed above.
        if (AttachReplaced(replaced))
        {
            changed = true;
        }
        else if (changed)
        {
            // السجلّ يحمل العدّة الحالية وعادّها، فيُجدَّد عند تغيّرهما
            OnPropertyChanged(nameof(History));
        }

        // Both depend on CurrentPurchasePrice, which may have changed above without AttachLive
        // reporting anything.
        if (changed)
        {
            OnPropertyChanged(nameof(PurchaseChangedSinceCount));
            OnPropertyChanged(nameof(CountTimePurchaseText));
        }
        return changed;
    }

    public double AuditQuantity
    {
        get => _auditQuantity;
        set
        {
            // The recalculation runs only when SetProperty reports a change, so assigning the same
            // quantity keeps IsApplied and the differences as they are.
            if (SetProperty(ref _auditQuantity, value))
            {
                // إعادة حساب الفروقات
                CalculateAll();
                // IsAudited and the deficit and surplus flags are computed on read from the
                // quantity and its difference, hence the manual notices.
                OnPropertyChanged(nameof(IsAudited));
                OnPropertyChanged(nameof(HasDeficit));
                OnPropertyChanged(nameof(HasSurplus));

                // عند تغيير الكمية يجب إعادة ضبط حالة الاعتماد
                IsApplied = false;
            }
        }
    }

    public double QuantityDifference
    {
        get => _quantityDifference;
        set => SetProperty(ref _quantityDifference, value);
    }

    public decimal PurchasePriceDifference
    {
        get => _purchasePriceDifference;
        set => SetProperty(ref _purchasePriceDifference, value);
    }

    public decimal SalePriceDifference
    {
        get => _salePriceDifference;
        set => SetProperty(ref _salePriceDifference, value);
    }

    public SaveStatus SaveStatus
    {
        get => _saveStatus;
        set
        {
            // Icon and colour are derived from the status, so they are announced only when the
            // status actually changes.
            if (SetProperty(ref _saveStatus, value))
            {
                OnPropertyChanged(nameof(SaveStatusIcon));
                OnPropertyChanged(nameof(SaveStatusColor));
                OnPropertyChanged(nameof(IsAudited));
            }
        }
    }

    /// <summary>
    /// أيقونة حالة الحفظ
    /// </summary>
    public string SaveStatusIcon => SaveStatus switch
    {
        SaveStatus.NotAudited => "⏳",
        SaveStatus.Pending => "●",
        SaveStatus.Saving => "●",
        SaveStatus.Saved => "✓",
        SaveStatus.Error => "✗",
        _ => "?",
    };

    /// <summary>
    /// لون حالة الحفظ
    /// </summary>
    public string SaveStatusColor => SaveStatus switch
    {
        SaveStatus.NotAudited => "#9ca3af",
        SaveStatus.Pending => "#f59e0b",
        SaveStatus.Saving => "#3b82f6",
        SaveStatus.Saved => "#10b981",
        SaveStatus.Error => "#ef4444",
        _ => "#6b7280",
    };

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsApplied
    {
        get => _isApplied;
        set => SetProperty(ref _isApplied, value);
    }

    public bool IsJustSaved
    {
        get => _isJustSaved;
        set => SetProperty(ref _isJustSaved, value);
    }

    /// <summary>
    /// هل تم جردها
    /// </summary>
    public bool IsAudited => AuditQuantity > 0 || SaveStatus == SaveStatus.Saved;

    /// <summary>
    /// عجز أم زيادة
    /// </summary>
    public bool HasDeficit => QuantityDifference > 0;

    /// <summary>
    /// The difference is recorded minus counted, so a negative value means more was counted than
    /// recorded: 5 − 8 = −3 is a surplus, while HasDeficit needs a positive difference.
    /// </summary>
    public bool HasSurplus => QuantityDifference < 0;

    /// <summary>
    /// Zero means no pack; SetPack stores any value below two as zero.
    /// </summary>
    public int PackUnits { get; private set; }
    public string? PackName { get; private set; }
    public bool HasPack => PackUnits >= 2;

    internal void SetPack(int units, string? name)
    {
        // Units below two are normalised to no pack: SetPack(1, "box") stores 0 and null, so
        // HasPack stays false.
        if (units < 2)
        {
            units = 0;
            name = null;
        }
        if (PackUnits == units && PackName == name)
        {
            return;
        }
        PackUnits = units;
        PackName = name;
        OnPropertyChanged(nameof(PackUnits));
        OnPropertyChanged(nameof(PackName));
        OnPropertyChanged(nameof(HasPack));
    }

    /// <summary>أسماء الأصناف التي دُمجت في هذا السطر بعد عدّه.</summary>
    public IReadOnlyList<string> MergedAbsorbedNames { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// نصّ ملاحظة الدمج بعد العدّ.
    /// </summary>
    public string MergedAfterCountText { get; private set; } = string.Empty;

    public AuditProductRow()
    {
    }

    /// <summary>
    /// Builds an uncounted row from a live product only, with no audit item Id and NotAudited
    /// status. Live prices are not attached here, so HasLiveProduct stays false until AttachLive
    /// runs.
    /// </summary>
    public static AuditProductRow FromProduct(Product product)
    {
        return new AuditProductRow
        {
            ProductId = product.Id,
            CategoryId = product.CategoryId,
            ProductBarcode = product.Barcode,
            ProductName = product.Name,
            CurrentQuantity = product.Quantity,
            CurrentPurchasePrice = product.PurchasePrice,
            CurrentSalePrice = product.SalePrice,
            AuditQuantity = 0,
            SaveStatus = SaveStatus.NotAudited,
        };
    }

    public static AuditProductRow FromAuditedItem(Product product, InventoryAuditItem auditItem)
    {
        // Live prices and active state are attached after construction through AttachLive, so an
        // inactive product still yields a row, but with HasLiveProduct false.
        var row = FromAuditedItemCore(product, auditItem);
        row.AttachLive(product);
        return row;
    }

    /// <summary>
    /// Initializer order matters: AuditQuantity comes after the recorded quantity and prices and
    /// before the stored differences and IsApplied, which then overwrite whatever its setter
    /// computed and cleared.
    /// </summary>
    private static AuditProductRow FromAuditedItemCore(Product product, InventoryAuditItem auditItem)
    {
        return new AuditProductRow
        {
            Id = auditItem.Id,
            ProductId = product.Id,
            CategoryId = product.CategoryId,
            // الباركود والاسم من المنتج الحيّ، ومن بند الجرد إن كانا فارغين
            ProductBarcode = LiveBarcode(product, auditItem),
            SnapshotName = auditItem.ProductName,
            ProductName = LiveName(product, auditItem),
            CurrentQuantity = auditItem.CurrentQuantity,
            CurrentPurchasePrice = auditItem.CurrentPurchasePrice,
            CurrentSalePrice = auditItem.CurrentSalePrice,
            AuditQuantity = auditItem.ActualQuantity,
            QuantityDifference = auditItem.QuantityDifference,
            PurchasePriceDifference = auditItem.PurchasePriceDifference,
            SalePriceDifference = auditItem.SalePriceDifference,
            SaveStatus = SaveStatus.Saved,
            IsApplied = auditItem.IsApplied,
            CountedByName = string.IsNullOrWhiteSpace(auditItem.CountedByName) ? "—" : auditItem.CountedByName,
            CountedBySource = auditItem.CountedBySource,
            CountedAt = auditItem.CountedAt,
        };
    }

    /// <summary>
    /// بندٌ خارج القائمة: لا منتج حيّ له ولا تصنيف.
    /// </summary>
    public static AuditProductRow FromAuditedItemOnly(InventoryAuditItem auditItem)
    {
        // With no live product, CategoryId is null and HasLiveProduct stays false; the name gets
        // the suffix directly, without the merge check that GoneName does.
        return new AuditProductRow
        {
            Id = auditItem.Id,
            ProductId = auditItem.ProductId,
            CategoryId = null,
            ProductBarcode = auditItem.ProductBarcode,
            SnapshotName = auditItem.ProductName,
            ProductName = auditItem.ProductName + " (خارج القائمة)",
            CurrentQuantity = auditItem.CurrentQuantity,
            CurrentPurchasePrice = auditItem.CurrentPurchasePrice,
            CurrentSalePrice = auditItem.CurrentSalePrice,
            AuditQuantity = auditItem.ActualQuantity,
            QuantityDifference = auditItem.QuantityDifference,
            PurchasePriceDifference = auditItem.PurchasePriceDifference,
            SalePriceDifference = auditItem.SalePriceDifference,
            SaveStatus = SaveStatus.Saved,
            IsApplied = auditItem.IsApplied,
            CountedByName = string.IsNullOrWhiteSpace(auditItem.CountedByName) ? "—" : auditItem.CountedByName,
            CountedBySource = auditItem.CountedBySource,
            CountedAt = auditItem.CountedAt,
        };
    }

    /// <summary>
    /// The difference is recorded minus counted, priced at the recorded prices: recorded 10,
    /// counted 7 and purchase 2.50 give 3 and 7.50. A deficit gives positive values and a surplus
    /// negative ones.
    /// </summary>
    private void CalculateAll()
    {
        QuantityDifference = CurrentQuantity - AuditQuantity;
        PurchasePriceDifference = (decimal)QuantityDifference * CurrentPurchasePrice;
        SalePriceDifference = (decimal)QuantityDifference * CurrentSalePrice;
    }

    /// <summary>
    /// Maps the row back to a stored item using the displayed name and barcode. Counter fields and
    /// IsApplied are not copied, and CreatedAt is the local time of the call.
    /// </summary>
    public InventoryAuditItem ToAuditItem(int auditId)
    {
        return new InventoryAuditItem
        {
            Id = Id,
            InventoryAuditId = auditId,
            ProductId = ProductId,
            ProductBarcode = ProductBarcode,
            ProductName = ProductName,
            CurrentQuantity = CurrentQuantity,
            ActualQuantity = AuditQuantity,
            QuantityDifference = QuantityDifference,
            CurrentPurchasePrice = CurrentPurchasePrice,
            CurrentSalePrice = CurrentSalePrice,
            PurchasePriceDifference = PurchasePriceDifference,
            SalePriceDifference = SalePriceDifference,
            CreatedAt = DateTime.Now,
        };
    }

    /// <summary>
    /// Set only by AttachLive, and true only for an active product.
    /// </summary>
    public bool HasLiveProduct { get; private set; }

    public bool IsGrouped { get; private set; }
    public decimal LivePurchasePrice { get; private set; }
    public decimal LiveSalePrice { get; private set; }

    public string PurchasePriceText => StocktakeProductLine.PurchaseText(LivePurchasePrice);
    public string SalePriceText => StocktakeProductLine.SaleText(LiveSalePrice);
    public string ProfitText => StocktakeProductLine.ProfitText(LivePurchasePrice, LiveSalePrice);

    /// <summary>
    /// Profit is shown only when the helper returns non-empty text.
    /// </summary>
    public bool HasProfit => ProfitText.Length > 0;
    /// <summary>
    /// Compares live prices: a sale price of 8 against a purchase price of 10 is negative. Without
    /// a live product both are 0, giving false.
    /// </summary>
    public bool ProfitIsNegative => LiveSalePrice < LivePurchasePrice;
    /// <summary>
    /// Always false without a live product; otherwise compares the live purchase price with the one
    /// recorded at count time.
    /// </summary>
    public bool PurchaseChangedSinceCount => HasLiveProduct && StocktakeProductLine.PriceDiffers(LivePurchasePrice, CurrentPurchasePrice);
    public string CountTimePurchaseText => StocktakeProductLine.CountTimeText(CurrentPurchasePrice);
    public string BarcodeTooltip => StocktakeProductLine.BarcodeTooltip(ProductBarcode);

    /// <summary>
    /// Falls back to the audit item's name or barcode when the live product's is blank, so the row
    /// always shows some name and barcode.
    /// </summary>
    private static string LiveName(Product product, InventoryAuditItem item) =>
        string.IsNullOrWhiteSpace(product.Name) ? item.ProductName : product.Name;

    private static string LiveBarcode(Product product, InventoryAuditItem item) =>
        string.IsNullOrWhiteSpace(product.Barcode) ? item.ProductBarcode : product.Barcode!;

    /// <summary>هل دُمج الصنف في صنفٍ آخر.</summary>
    public bool IsAbsorbed => AbsorbedHostName is not null;

    /// <summary>اسم الصنف الذي دُمج فيه.</summary>
    public string? AbsorbedHostName { get; private set; }

    /// <summary>
    /// True once AttachMerge has stored at least one absorbed name.
    /// </summary>
    public bool MergedAfterCount => MergedAbsorbedNames.Count > 0;

    /// <summary>اسم المنتج المفقود: «خارج القائمة»، أو اسم الدمج إن دُمج في صنفٍ آخر.</summary>
    private string GoneName(string snapshot) =>
        AbsorbedHostName is null
            ? snapshot + " (خارج القائمة)"
            : StocktakeProductLine.AbsorbedName(snapshot, AbsorbedHostName);

    /// <summary>
    /// يُرفق حالة الدمج: الصنف الذي دُمج فيه هذا السطر، والأصناف التي دُمجت فيه بعد العدّ.
    /// </summary>
    /// <returns>هل تغيّر ما يُعرض.</returns>
    public bool AttachMerge(IReadOnlyList<MergedInAfterCount>? mergedIn, (int Id, string Name)? absorbedBy, double? liveStock)
    {
        // Handles two independent parts: the host this row was merged into, and the items merged
        // into this row after it was counted.
        var changed = false;
        // A null absorbedBy clears the host, which turns a missing product's name back to the
        // plain suffixed form.
        var hostName = absorbedBy?.Name;
        if (AbsorbedHostName != hostName)
        {
            AbsorbedHostName = hostName;
            OnPropertyChanged(nameof(AbsorbedHostName));
            OnPropertyChanged(nameof(IsAbsorbed));
            // Only a missing product's name depends on the merge host; rows with a live product
            // keep the live name.
            if (!HasLiveProduct)
            {
                var goneName = GoneName(SnapshotName);
                if (ProductName != goneName)
                {
                    ProductName = goneName;
                    OnPropertyChanged(nameof(ProductName));
                }
            }
            changed = true;
        }

        // Null or empty input becomes an empty array, and the note is built only when there are
        // names, so no merges means empty note text.
        IReadOnlyList<string> names = mergedIn is { Count: > 0 } batch
            ? batch.Select(m => m.AbsorbedName).ToList()
            : Array.Empty<string>();
        var note = names.Count == 0 ? string.Empty : StocktakeProductLine.MergedAfterCountNote(names, liveStock, AuditQuantity);
        // Names are compared in order and ordinally, and the note is compared too, so a changed
        // live stock or counted quantity alone, which changes the note, still counts as a change.
        if (!MergedAbsorbedNames.SequenceEqual(names, StringComparer.Ordinal) || MergedAfterCountText != note)
        {
            MergedAbsorbedNames = names;
            MergedAfterCountText = note;
            OnPropertyChanged(nameof(MergedAbsorbedNames));
            OnPropertyChanged(nameof(MergedAfterCount));
            OnPropertyChanged(nameof(MergedAfterCountText));
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// يُرفق بيانات المنتج الحيّ (النشط فقط): الأسعار الحالية والربح.
    /// </summary>
    /// <returns>هل تغيّر ما يُعرض.</returns>
    public bool AttachLive(Product? product)
    {
        // Inactive and null products are treated alike: no live product, not grouped, and both
        // prices 0.
        var has = product is { IsActive: true };
        var grouped = has && product!.IsGrouped;
        var purchase = has ? product!.PurchasePrice : 0m;
        var sale = has ? product!.SalePrice : 0m;
        // Returns false without notices when nothing shown would change; UpdateFrom uses the
        // result in its own return value.
        if (HasLiveProduct == has && IsGrouped == grouped && LivePurchasePrice == purchase && LiveSalePrice == sale)
        {
            return false;
        }
        HasLiveProduct = has;
        IsGrouped = grouped;
        LivePurchasePrice = purchase;
        LiveSalePrice = sale;
        OnPropertyChanged(nameof(HasLiveProduct));
        OnPropertyChanged(nameof(IsGrouped));
        OnPropertyChanged(nameof(LivePurchasePrice));
        OnPropertyChanged(nameof(LiveSalePrice));
        OnPropertyChanged(nameof(PurchasePriceText));
        OnPropertyChanged(nameof(SalePriceText));
        OnPropertyChanged(nameof(ProfitText));
        OnPropertyChanged(nameof(HasProfit));
        OnPropertyChanged(nameof(ProfitIsNegative));
        OnPropertyChanged(nameof(PurchaseChangedSinceCount));
        OnPropertyChanged(nameof(CountTimePurchaseText));
        return true;
    }
}

/// <summary>
/// Save state of a row, shown by SaveStatusIcon and SaveStatusColor; Saved also marks a row as
/// audited even at quantity zero.
/// </summary>
public enum SaveStatus
{
    NotAudited,
    Pending,
    Saving,
    Saved,
    Error,
}
