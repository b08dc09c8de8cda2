/*
 * Defines the printable inventory columns and the totals printed under the list. Each column pairs
 * a key and a header with a function that turns a product and its 1-based row number into cell
 * text. When PackQuantityMode.On is set and a product has packaging, the cost, sale, margin and
 * percentage cells are worked out per box through PackPrices. Otherwise the product's own
 * per-piece values pass through unchanged. InventoryTotals.Of walks the products once: it counts
 * rows, sums the raw quantity and the in-stock purchase value, and passes each row's quantity and
 * packaging to PackQuantity.Sum for the box and piece split.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using pos_app.Models;
using pos_app.Shared.Services;

namespace pos_app.Shared.Helpers;

/// <summary>
/// [طباعة قائمة المخزون] — عمود طباعة واحد لكل حقل ظاهر، يُقرأ من الخلية نفسها (لا زر ▦).
/// صف واحد لكل منتج، بلا مجموع لكل مجموعة — إجماليٌّ واحد في فوتر آخر صفحة.
/// </summary>
public sealed record InventoryListColumn(
    string Key,
    string Header,
    bool IsText,
    System.Func<Product, int, string> Cell,
    // عمودٌ لا يُسحب من الطباعة أبداً — هوية الصنف (كالاسم).
    bool Locked = false);

/// <summary>
/// مفاتيح أعمدة طباعة الجدول وعناوينها.
/// </summary>
public static class InventoryListColumns
{
    /// <summary>
    /// Keys reuse product property names through nameof. Row is the exception: it has no property
    /// and its cell is filled from the row number.
    /// </summary>
    public const string Row = "Row";
    public const string Barcode = nameof(Product.Barcode);
    public const string Packaging = nameof(Product.LargestPackaging);
    public const string Status = nameof(Product.StatusKind);
    public const string Name = nameof(Product.Name);
    public const string Quantity = nameof(Product.Quantity);
    public const string PurchasePrice = nameof(Product.PurchasePrice);
    public const string SalePrice = nameof(Product.SalePrice);
    public const string ProfitMargin = nameof(Product.ProfitMargin);
    public const string ProfitPercentage = nameof(Product.ProfitPercentage);
    public const string Quick = nameof(Product.IsQuick);

    public const string RegisteredShortage = "✓ نواقص";
    public const string QuickMark = "✓";
    public const string NoPackaging = "—";

    /// <summary>
    /// A fixed en-US culture keeps digits Western and the group separator a comma whatever the
    /// machine's culture is, so 1234.5 with "N2" prints "1,234.50".
    /// </summary>
    private static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// كل عمود قابل للطباعة مع خليته.
    /// </summary>
    public static readonly IReadOnlyList<InventoryListColumn> All = new InventoryListColumn[]
    {
        new(Row, "#", false, (_, n) => n.ToString(En)),
        new(Barcode, "الباركود", false, (p, _) => p.Barcode ?? string.Empty),
        new(Packaging, "التعبئة", false, (p, _) => p.HasPackaging ? p.LargestPackaging.ToString(En) : NoPackaging),
        new(Status, "الحالة", true, (p, _) => StatusText(p)),
        new(Name, "اسم المنتج", true, (p, _) => p.Name ?? string.Empty, Locked: true),
        new(Quantity, "كمية المخزون", false, (p, _) => PackQuantityMode.Text(p.Quantity, p.LargestPackaging, p.LargestPackagingName)),
        new(PurchasePrice, "سعر الشراء", false, (p, _) => BoxCost(p).ToString("N3", En)),
        new(SalePrice, "سعر البيع", false, (p, _) => BoxSale(p).ToString("N2", En)),
        // الهامش للصندوق فقط — هامش القطعة على رقم الصندوق يُضلّل في نفس الصف.
        new(ProfitMargin, "المربح", false, (p, _) => (BoxSale(p) - BoxCost(p)).ToString("N2", En)),
        new(ProfitPercentage, "النسبة %", false, (p, _) => BoxPercent(p).ToString("N1", En) + "%"),
        new(Quick, "القائمة السريعة", false, (p, _) => p.IsQuick ? QuickMark : string.Empty),
    };

    /// <summary>
    /// Returns null for an unknown key, and PrintedColumns relies on that to skip it. The key match
    /// is an ordinal, case-sensitive string comparison over the short list.
    /// </summary>
    public static InventoryListColumn Of(string key) => All.FirstOrDefault(c => c.Key == key);

    // ===== نصّ الخلية — مصدرٌ واحد لشاشة القائمة ولمحرّك الطباعة معاً =====
    //
    // [كيان التعبئة] — إذا كانت الصفحة في وضع التعبئة، الصف يُعرَض بالصندوق والتسعر
    // من السطر نفسه (لا قطعة/الصندوق). في الوضع المعطّل تتطابق القيم تماماً مع العرض
    // القطعيّ السابق (`BoxCost == PurchasePrice` لمنتجٍ بلا تعبئة، والفرع يطابق
    // `p.ProfitPercentage` بدقة) — فيكون السلوك القطعيّ محفوظاً.

    private static bool Boxes(Product p) => PackQuantityMode.On && p.HasPackaging;
    /// <summary>
    /// In box mode the cost comes from PackPrices.BoxCost. Otherwise the per-piece purchase price
    /// is returned as it is.
    /// </summary>
    private static decimal BoxCost(Product p) => Boxes(p)
        ? PackPrices.BoxCost(p.PurchasePrice, p.LargestPackaging)
        : p.PurchasePrice;
    private static decimal BoxSale(Product p) => Boxes(p)
        ? PackPrices.BoxSale(p.SalePrice, p.LargestPackaging,
            p.LargestPackagingSalePrice, p.IsFixedPrice)
        : p.SalePrice;
    /// <summary>
    /// Guards against a zero or negative box cost by giving 0 instead of dividing. For example, a
    /// box cost of 10 and a box sale of 12 give (12 - 10) / 10 * 100 = 20. Outside box mode the
    /// product's stored ProfitPercentage is reused.
    /// </summary>
    private static double BoxPercent(Product p) => Boxes(p)
        ? (BoxCost(p) > 0 ? (double)((BoxSale(p) - BoxCost(p)) / BoxCost(p) * 100m) : 0d)
        : p.ProfitPercentage;

    /// <summary>
    /// هل تُعلَّم الخلية كقيمةٍ سالبة أو خاسرة.
    /// </summary>
    public static bool IsNegative(string key, Product p) => key switch
    {
        Quantity => p.Quantity <= 0,
        ProfitMargin => p.ProfitMargin < 0,
        ProfitPercentage => p.ProfitPercentage < 0,
        SalePrice => ProductStatusRule.IsPricedForLoss(p.SalePrice, p.PurchasePrice),
        _ => false,
    };

    /// <summary>
    /// The registered-shortage mark appears only when both IsShortageStatus and IsShortage are
    /// true. Otherwise the raw StatusKind text is shown as it stands.
    /// </summary>
    public static string StatusText(Product p)
        => p.IsShortageStatus && p.IsShortage ? RegisteredShortage : p.StatusKind;

    /// <summary>
    /// كمية الصف — صندوقٌ + قطعة في عمود <see cref="Quantity"/> واحد، لا عمودين.
    /// </summary>
    public static string QuantityText(double quantity) => QuantityDisplay.Text(quantity);
}

/// <summary>
/// إجماليات قائمة المخزون المطبوعة.
/// </summary>
public sealed record InventoryTotals(int Count, double Quantity, decimal PurchaseValue, int NegativeCount)
{
    /// <summary>
    /// Boxes and RestPieces are init-only and sit outside the positional parameters, so Of sets
    /// them after construction from the result of PackQuantity.Sum.
    /// </summary>
    public long Boxes { get; init; }
    public double RestPieces { get; init; }

    /// <summary>
    /// كمية المخزون هي **مجموع الصفوف المعروضة** — ليست حساباً من جديد.
    /// | «إجمالي الشراء» = قيمةُ الموجود بسعر الشراء، والمنتج المدين لا يُحسب فيها.
    ///
    /// [كيان التعبئة] — يُحسب مجموع الصناديق من **النوع الخام** لا من رقم العرض
    /// (1.5 صندوقاً+2 = 3.7 صندوقاً خطأٌ)، ويُرفق بتفكيكٍ صناديق + قطع.
    /// </summary>
    public static InventoryTotals Of(IEnumerable<Product> products)
    {
        var count = 0;
        var negative = 0;
        var quantity = 0.0;
        decimal value = 0;

        // نصيبُ كلّ صفٍّ من الصناديق/القطع يُقرأ من كميته الخام + تعبئته — مصدرٌ واحد
        // مع «الأصناف» (PackQuantity.Sum) ومع شاشة التعبئة، فلا يعود الرقم العائم ثانيةً.
        var legs = new System.Collections.Generic.List<(double quantity, int largestPackaging)>();
        foreach (var p in products)
        {
            count++;
            // The raw quantity and its packaging go into legs, not the displayed cell text, so the
            // box split is summed from the real numbers.
            legs.Add((p.Quantity, p.LargestPackaging));
            // Every row, negative ones included, adds to the quantity total, but only positive
            // rows add purchase value. For example, 5 pieces at 2.0 plus a row at -3 give quantity
            // 2, value 10 and one negative row. A zero quantity adds to neither the value nor the
            // negative count.
            quantity += p.Quantity;
            // القيمة الموجبة فقط: كميةٌ سالبةٌ في «ما موجودٌ بسعر شراءه» معناها دين — فتُسجَّل كعدد لا كقيمة.
            if (p.Quantity > 0) value += (decimal)p.Quantity * p.PurchasePrice;
            else if (p.Quantity < 0) negative++;
        }

        var (boxes, rest) = PackQuantity.Sum(legs);
        // The quantity is rounded to three decimals to drop the floating-point residue from
        // summing doubles. The purchase value stays an unrounded decimal.
        return new InventoryTotals(count, System.Math.Round(quantity, 3), value, negative)
        {
            Boxes = boxes,
            RestPieces = rest,
        };
    }
}
