/*
 * Shows products in search results and cart lines in terms of their largest box. BoxSearchResult
 * holds a row's box name, unit count and box price. BoxStockDisplay picks the box a stock line is
 * measured in, decides whether a box price may be advertised, and loads largest packs in bulk.
 * CartStockBadgeConverter feeds cart-line bindings into the same stock formatting. The usual order
 * is PacksForAsync for a batch of products, then WithBox on each result, which calls ApplyBox and
 * so BoxPrice.
 */
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Converters;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Sales;

/// <summary>
/// The box-aware display of a product wherever it appears as a search RESULT: a box
/// pack (name + UnitsCount + its own sale price) next to the piece price, and the
/// price shown, which switches to the box's own price while a usable box applies.
///
/// One VM type on purpose, so the price logic lives in one place. The only seam is
/// <see cref="PieceSalePrice"/>, which each derived row resolves itself.
/// <see cref="ApplyBox"/> is the one place the box display state is set.
/// </summary>
public abstract class BoxSearchResult : BaseViewModel
{
    private int _boxUnits;
    private string? _boxName;
    private decimal? _boxPrice;

    /// <summary>The piece's own sale price for THIS row — the fallback
    /// <see cref="ShownSalePrice"/> shows when no usable box is available.</summary>
    protected abstract decimal PieceSalePrice { get; }

    public int BoxUnits
    {
        get => _boxUnits;
        private set => SetProperty(ref _boxUnits, value);
    }

    /// <summary>Box title for the row, or null.</summary>
    public string? BoxName
    {
        get => _boxName;
        private set => SetProperty(ref _boxName, value);
    }

    /// <summary>The box's own sale price, or null when no usable box.
    /// Setter notifies the shown-price summary too (the only writer is
    /// <see cref="ApplyBox"/>).</summary>
    public decimal? BoxPrice
    {
        get => _boxPrice;
        private set
        {
            // Nothing is raised when the price is unchanged. On a change both derived properties
            // are announced, since bindings cannot see that they read BoxPrice.
            if (!SetProperty(ref _boxPrice, value)) return;
            OnPropertyChanged(nameof(ShownSalePrice));
            OnPropertyChanged(nameof(PriceUnitText));
        }
    }

    /// <summary>The price the results row shows: the box's own price while
    /// <see cref="BoxPrice"/> applies, else the piece price.</summary>
    public decimal ShownSalePrice => (BoxPrice is decimal price) ? price : PieceSalePrice;

    /// <summary>" / كرتونة" when BoxPrice is applied (the cashier must see WHY the box
    /// price appears), empty when the displayed price is the piece's own.</summary>
    public string PriceUnitText
        => BoxPrice is null
            ? string.Empty
            : " / " + Shared.Helpers.PackQuantity.BoxName(BoxName);

    /// <summary>
    /// Applies a product's packing state — <paramref name="pack"/> being its
    /// largest box from the catalog bulk query — to the display.
    /// </summary>
    public void ApplyBox(Product product, LargestPack? pack, bool useLargest, double? stockLimit)
    {
        // BoxName is set before BoxPrice because the BoxPrice setter announces PriceUnitText,
        // which reads the name; the other order would announce the unit text while the previous
        // box's name is still set.
        BoxName = pack?.Name;
        // A null pack resets the row to 0 units and no name.
        BoxUnits = pack?.Units ?? 0;
        BoxPrice = BoxStockDisplay.BoxPrice(product, pack, useLargest, stockLimit);
    }
}

/// <summary>
/// The helper used to render "X كرتونة أو Y حبة": the stock a list shows next to a
/// product instead of its raw piece count, and the bulk query (largest box per
/// product) that feeds it. Largest box (UnitsCount>1); a product with no
/// packaging keeps its plain number.
/// </summary>
public static class BoxStockDisplay
{
    // Reuses the XAML number converter (one decimal formatting rule everywhere);
    // static so all callers share one instance.
    private static readonly SmartNumberConverter Smart = new();

    /// <summary>The plain numeric rendering via SmartNumberConverter.</summary>
    public static string Plain(object? value)
        => Smart.Convert(value, typeof(string), null, System.Globalization.CultureInfo.InvariantCulture) as string ?? string.Empty;

    /// <summary>
    /// The packaging a row's stock line is measured in: the row's own
    /// box, else the largest box among the row's loaded packagings, else none (0, null).
    /// </summary>
    public static (int Units, string? Name) BadgePack(
        int lineUnits, string? lineName, IEnumerable<ProductPackaging>? packagings)
    {
        // The row's own box wins whenever it holds more than one unit.
        if (lineUnits > 1) return (lineUnits, lineName);
        // Otherwise the largest packaging above one unit is used, with ties broken by lower
        // SortOrder and then lower Id. For packagings of 6, of 12 with SortOrder 2, and of 12 with
        // SortOrder 1, the last one is chosen.
        var pkg = (packagings ?? Enumerable.Empty<ProductPackaging>())
            .Where(p => p.UnitsCount > 1)
            .OrderByDescending(p => p.UnitsCount)
            .ThenBy(p => p.SortOrder)
            .ThenBy(p => p.Id)
            .FirstOrDefault();
        return pkg is null ? (0, null) : (pkg.UnitsCount, pkg.Name);
    }

    /// <summary>
    /// One row's stock line: split into the row's box only when the quantity
    /// permits it, else the plain number.
    /// </summary>
    public static string LineBadge(
        double byPackaging, double pieces, int lineUnits, string? lineName,
        IEnumerable<ProductPackaging>? packagings, bool on)
    {
        // With the toggle off, the plain byPackaging value is shown; pieces is used only for the
        // split.
        if (!on) return Plain(byPackaging);
        var (units, name) = BadgePack(lineUnits, lineName, packagings);
        // When PackQuantity.CanSplit rejects the piece count for this unit count, the plain
        // byPackaging value is shown instead of a split.
        if (!PackQuantity.CanSplit(pieces, units)) return Plain(byPackaging);
        return PackQuantity.Text(pieces, units, name);
    }

    /// <summary>
    /// Bulk query of the largest pack per product. Returns null when the
    /// process-wide toggle is off or there are no products (no DB work then).
    /// A failure propagates to the caller.
    /// </summary>
    public static async Task<Dictionary<int, LargestPack>?> PacksForAsync(
        IProductService service, IReadOnlyCollection<Product> products)
    {
        // Returns before any service call when packing is off or the batch is empty, and WithBox
        // then leaves every row untouched.
        if (!PackQuantityMode.On || products.Count == 0) return null;
        // Repeated products in the batch request each id only once.
        var ids = products.Select(p => p.Id).Distinct().ToList();
        // Task.Run starts the service call on a pool thread and unwraps the inner task, so the
        // awaited value is the dictionary itself and a service exception surfaces at this await.
        return await Task.Run(() => service.GetLargestPacksAsync(ids));
    }

    /// <summary>Seeds a result's box summary from the catalog bulk query. Null
    /// catalog = the result stays plain.</summary>
    public static T WithBox<T>(this T result, Product product,
        IReadOnlyDictionary<int, LargestPack>? packs, bool useLargest, double? stockLimit)
        where T : BoxSearchResult
    {
        // A null map skips ApplyBox, so the row keeps whatever box state it already had. A map
        // without this product's id applies a null pack, which clears the box and reverts the row
        // to the piece price.
        if (packs != null)
            result.ApplyBox(product, packs.TryGetValue(product.Id, out var pack) ? pack : null,
                useLargest, stockLimit);
        // Returns the same instance, so the call can be chained onto building a result.
        return result;
    }

    /// <summary>The pack's sale price when the row prices by BOX and the box is
    /// usable: null when there's no pack, it's hidden or another default, the row
    /// prices by piece, or the stock is below the box's unit count — in each of
    /// those cases the piece price is shown.</summary>
    public static decimal? BoxPrice(Product product, LargestPack? pack,
        bool useLargest, double? stockLimit)
    {
        // Only a row that prices by its largest box, with a real box of more than one unit, can
        // show a box price.
        if (!useLargest || pack is not LargestPack p || p.Units <= 1) return null;
        // A pack flagged SaleHidden or OtherDefault keeps the piece price.
        if (p.SaleHidden || p.OtherDefault) return null;
        // Stock must cover one whole box to advertise the box price.
        if (stockLimit is double limit && p.Units > limit) return null;
        // Reaching this line means the box is usable. For example, a 12-unit box with stockLimit 8
        // stopped above, while stockLimit 12 or no limit gets here. PackPrices.BoxSale derives the
        // price from the piece price, the unit count, the pack's own price and the fixed-price
        // flag.
        return PackPrices.BoxSale(product.SalePrice, p.Units, p.SalePrice, product.IsFixedPrice);
    }
}

/// <summary>
/// Renders a cart line's stock as whole boxes plus pieces when the quantity
/// supports it, else the plain number. A <c>MultiBinding</c> converter: values are
/// the cart line, the plain value, the piece count, the box name and optionally
/// the packing toggle.
/// </summary>
public sealed class CartStockBadgeConverter : System.Windows.Data.IMultiValueConverter
{
    public object Convert(object[] values, System.Type targetType,
        object parameter, System.Globalization.CultureInfo culture)
    {
        // With fewer than three bound values, or a plain value that is not yet resolved, the
        // converter renders nothing rather than a zero.
        if (values.Length < 3 || values[1] == System.Windows.DependencyProperty.UnsetValue)
            return string.Empty;
        // values[4], when present, is the packing toggle; otherwise the
        // process-wide setting is used.
        var on = values.Length > 4 && values[4] is bool b
            ? b : PackQuantityMode.On;
        // A plain value that is not a double counts as 0 on the split path, but the early return
        // below formats values[1] exactly as given.
        var byPackaging = values[1] is double d ? d : 0;
        // Without a cart line or a double piece count there is nothing to split, so the plain
        // value is shown.
        if (!on || values[0] is not Shared.Helpers.ICartLine line
            || values[2] is not double pieces)
            return BoxStockDisplay.Plain(values[1]);
        // The bound name is optional and is used only when the line's own PackagingUnits exceed
        // one; otherwise BadgePack takes the name from the packaging it picks.
        var name = values.Length > 3 ? values[3] as string : null;
        // on is passed as true because the toggle was already checked above.
        return BoxStockDisplay.LineBadge(byPackaging, pieces, line.PackagingUnits, name,
            line.AvailablePackagings, on: true);
    }

    /// <summary>
    /// The badge is display-only, so a two-way binding through this converter throws.
    /// </summary>
    public object[] ConvertBack(object value, System.Type[] targetTypes,
        object parameter, System.Globalization.CultureInfo culture)
        => throw new System.NotSupportedException();
}
