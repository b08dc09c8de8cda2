/*
 * Builds the stock and quantity text for stocktake screens, as cartons plus loose pieces when
 * carton display is on and otherwise as a ready plain string. Packaging data is fetched once per
 * screen by LoadPacksAsync as a dictionary keyed by product id. Fill, Of and AttachLargest then
 * read that dictionary without querying again, and a null dictionary makes each of them leave its
 * input unchanged. The WPF converters unpack bound values by position and call the same helpers.
 * An optional bound bool in a fixed slot takes the place of the current PackQuantityMode.On, and
 * none of the converters converts back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Screens.Sales;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs;

/// <summary>
/// عنصر نتيجة البحث في شاشات الجرد: الكمية في النظام، وأكبر تعبئة للصنف، وحالة الجرد.
/// </summary>
public sealed class CountSearchItem
{
    public int Id { get; init; }

    /// <summary>الكمية بالقطع.</summary>
    public double Quantity { get; init; }

    /// <summary>قطع التعبئة الأكبر — صفر أو واحد: بلا تعبئة.</summary>
    public int PackUnits { get; init; }

    public string PackName { get; init; }

    /// <summary>ما في النظام بالكراتين والفردي — مقروء جاهز، وإلا بالقطع.</summary>
    public string StockText =>
        "في النظام " +
        (PackUnits >= 2 && PackQuantity.CanSplit(Quantity, PackUnits)
            ? PackQuantity.Text(Quantity, PackUnits, PackName)
            : StocktakeProgressRules.Qty(Quantity));
    public string Barcode { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public bool IsCounted { get; init; }
    /// <summary>«مجرود» / «غير مجرود» — خانة الحالة، منفصلة عن اسم الصنف.</summary>
    public string Badge { get; init; } = string.Empty;
}

public static class InventoryDialogsBox
{
    /// <summary>
    /// نص الكمية بالكراتين والقطع حين يكون العرض بالكراتين مفعّلاً وتقبل الكمية
    /// التقسيم على التعبئة؛ وإلا يُعاد النص الجاهز كما هو.
    /// </summary>
    public static string Text(double pieces, int units, string? name, string today, bool? on = null)
        => !(on ?? PackQuantityMode.On) || !PackQuantity.CanSplit(pieces, units)
            ? today
            : PackQuantity.Text(pieces, units, name);

    /// <summary>
    /// المجموع تحت العدّاد — «137 قطعة» مفعّلاً، «137» مغلقاً.
    /// </summary>
    public static string Total(string today, bool? on = null)
        => !(on ?? PackQuantityMode.On) ? today : today + " قطعة";

    /// <summary>
    /// التعبئة الأكبر لكل صنف — دفعة واحدة داخل <see cref="Task.Run"/>، لا استعلام لكل صنف.
    /// بلا أي استعلام إن كان العرض بالكراتين مغلقاً.
    /// </summary>
    public static async Task<Dictionary<int, LargestPack>?> LoadPacksAsync(IEnumerable<int> productIds)
    {
        // مغلق: لا استعلام عن شيء لا يُعرض ولا يُستعمل.
        if (!PackQuantityMode.On) return null;

        // Ids of zero or below are dropped and duplicates removed, so [5, 5, 0, -1, 7] becomes [5,
        // 7]; an empty result returns null without touching the service.
        var ids = productIds.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0) return null;

        try
        {
            // The batch runs off the calling thread, and the scope is created inside it so the
            // service is disposed as soon as the batch returns.
            return await Task.Run(async () =>
            {
                using var scope = App.ServiceProvider.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IProductService>();
                return await svc.GetLargestPacksAsync(ids);
            });
        }
        catch (Exception)
        {
            // غياب الدفعة لا يمنع العدّ: ينزل كل صنف إلى وحدته.
            return null;
        }
    }

    /// <summary>
    /// يملأ أكبر تعبئة لكل منتج مما أُحضر دفعةً واحدة — بلا استعلام إضافي. ما لم يأت يبقى كما هو.
    /// </summary>
    public static void Fill(IEnumerable<Product> products,
        IReadOnlyDictionary<int, LargestPack>? packs)
    {
        // With no batch, every product keeps whatever LargestPackaging and name it already had.
        if (packs == null) return;
        foreach (var p in products)
        {
            // Only ids present in the batch are written, so a partial result updates those
            // products and leaves the rest alone.
            if (!packs.TryGetValue(p.Id, out var lp)) continue;
            p.LargestPackaging = lp.Units;
            p.LargestPackagingName = lp.Name;
        }
    }

    /// <summary>
    /// تعبئة المنتج من الدفعة — (0، null) إن لم تُحمَّل.
    /// </summary>
    public static (int Units, string? Name) Of(IReadOnlyDictionary<int, LargestPack>? packs, int productId)
        => packs != null && packs.TryGetValue(productId, out var lp)
            ? (lp.Units, lp.Name)
            : (0, null);

    /// <summary>
    /// نص الكمية المسجَّلة بالكراتين والقطع — فارغ إن كان العرض مغلقاً، أو السطر بتعبئة،
    /// أو لا تقبل الكمية التقسيم.
    /// </summary>
    public static string RecordedBoxText(double quantity, int lineUnits, IEnumerable<ProductPackaging>? packagings, bool on)
    {
        // A line whose unit count is above one was recorded in a packaging already, so it gets no
        // carton text; with the mode off the result is also empty.
        if (!on || lineUnits > 1) return string.Empty;
        var (units, name) = BoxStockDisplay.BadgePack(lineUnits, null, packagings);
        // When CanSplit rejects the quantity for the chosen pack, the caller falls back to its
        // plain text.
        return PackQuantity.CanSplit(quantity, units)
            ? PackQuantity.Text(quantity, units, name)
            : string.Empty;
    }

    /// <summary>يُلحق أكبر تعبئة بسطور التالف — لا يلمس سطراً يحمل تعبئة أكبر من قطعة.</summary>
    public static void AttachLargest(IEnumerable<DamagedGoodsItem> items, IReadOnlyDictionary<int, LargestPack>? packs)
    {
        if (packs == null) return;
        foreach (var item in items)
        {
            if (item.PackagingUnits > 1) continue; // السطر يحمل تعبئته بالفعل.
            // A null ProductId is skipped; a match replaces AvailablePackagings with a single
            // entry holding the largest pack.
            if (item.ProductId is int id && packs.TryGetValue(id, out var lp))
                item.AvailablePackagings =
                    new() { new() { ProductId = id, UnitsCount = lp.Units, Name = lp.Name } };
        }
    }
}

/// <summary>
/// نص الكمية بالكراتين والقطع، أو بالتنسيق المُمرَّر (N0 افتراضياً) إن كان العرض مغلقاً
/// أو لا تقبل الكمية التقسيم.
/// </summary>
public sealed class BoxQuantityFormatConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Slot 0 must be a number that TryNumber accepts; an empty array or a non-number gives an
        // empty string.
        if (values.Length == 0 || !Shared.Converters.PackQuantityConverter.TryNumber(values[0], out var quantity))
            return string.Empty;

        // The converter parameter is the number format: with the default "N0", 137.4 becomes
        // "137", and "N2" would give "137.40".
        string today = quantity.ToString((parameter as string) ?? "N0", culture);
        // Slot 1 is truncated to int, so 12.0 gives 12; a missing or non-numeric value gives 0.
        var units = values.Length > 1 && Shared.Converters.PackQuantityConverter.TryNumber(values[1], out var n) ? (int)n : 0;
        var name = values.Length > 2 ? values[2] as string : null;
        // الوضع من القيمة المربوطة إن وُجدت، وإلا من الإعداد الحالي.
        bool on = values.Length > 3 && values[3] is bool b ? b : PackQuantityMode.On;
        // Text returns the formatted plain string when the mode is off or CanSplit rejects the
        // quantity with these units.
        return InventoryDialogsBox.Text(quantity, units, name, today, on);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// شارة السطر: الكمية بالكراتين والقطع مفعّلاً، ونصها العادي مغلقاً.
/// تُبنى من الأرقام لا من سلسلةٍ مجهزةٍ سلفاً.
/// </summary>
public sealed class LineStockBadgeConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // UnsetValue in slot 0 means the binding has not resolved yet, so nothing is shown.
        if (values.Length < 2 || values[0] == DependencyProperty.UnsetValue)
            return string.Empty;

        // Slot 5 is the optional mode; when it is absent or not a bool, the current
        // PackQuantityMode.On is used.
        bool on = values.Length > 5 && values[5] is bool b ? b : PackQuantityMode.On;
        // Quantity and units must both be boxed doubles; an int, a string or null in either slot
        // falls back to BoxStockDisplay.Plain.
        if (!on || values[0] is not double qty || values[1] is not double units)
            return BoxStockDisplay.Plain(values[0]);

        // Slot 2 is the line's unit count and defaults to 1 when it is missing or not an int.
        int u = values.Length > 2 && values[2] is int n ? n : 1;
        var name = values.Length > 3 ? values[3] as string : null;
        // Slot 4 may be any IEnumerable; elements that are not ProductPackaging are filtered out.
        var packs = values.Length > 4 ? (values[4] as System.Collections.IEnumerable)?.OfType<ProductPackaging>() : null;
        return BoxStockDisplay.LineBadge(qty, units, u, name, packs, on);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// الكمية المسجَّلة بالكراتين والقطع — فارغة إن كان العرض مغلقاً أو السطر بتعبئة
/// أو لا تقبل الكمية التقسيم. مع المُعامل «Plain» يُعاد ظهور النص العادي بدلاً منها.
/// </summary>
public sealed class RecordedQuantityConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // NaN marks an unreadable quantity, and it yields empty text further down.
        var qty = values.Length > 0 && Shared.Converters.PackQuantityConverter.TryNumber(values[0], out var n)
            ? n : double.NaN;
        // A missing unit count defaults to 1, which RecordedBoxText treats as a line without a
        // packaging.
        var units = values.Length > 1 && values[1] is int u ? u : 1;
        var packs = values.Length > 2 ? (values[2] as IEnumerable)?.OfType<ProductPackaging>() : null;
        bool on = values.Length > 3 && values[3] is bool b ? b : PackQuantityMode.On;
        var text = double.IsNaN(qty) ? string.Empty : InventoryDialogsBox.RecordedBoxText(qty, units, packs, on);
        // النص العادي ظاهر حين لا نص بالكراتين.
        return parameter as string == "Plain" ? (text.Length == 0 ? Visibility.Visible : Visibility.Collapsed) : text;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// عرض عمود الصندوق — رقمان «مغلق|مفعّل» في المُعامل (70|140 افتراضياً)،
/// يُختار الثاني حين تكون القيمة true.
/// </summary>
public sealed class BoxColumnWidthConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Parameter "60|120" with a bound true gives width 120; false, null or any non-bool gives
        // 60, and a single number serves both states.
        var parts = ((parameter as string) ?? "70|140").Split('|');
        // The invariant culture makes a parameter such as "70.5" parse the same whichever UI
        // culture is active.
        var inv = CultureInfo.InvariantCulture;
        var floor = double.Parse(parts[0], inv);
        var live = parts.Length > 1 ? double.Parse(parts[1], inv) : floor;
        return new DataGridLength(value is true ? live : floor);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
