/*
 * Holds one row of the shortage and price report and derives its display texts. Pack price comes
 * from an explicit override or from unit price times pack units. Price and unit labels prefer the
 * pack price and fall back to the unit price, and the age of the last purchase is shown in days.
 */
using System;
using static pos_app.Shared.Helpers.Printing.Theme.InvoiceTheme;

namespace pos_app.Shared.Helpers.Printing;

/// <summary>صف في تقرير النواقص والأسعار.</summary>
public class ShortageReportRow
{
    public string CategoryName { get; set; } = "بدون تصنيف";
    public string ProductName { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
    public string LastSupplier { get; set; } = string.Empty;
    public string Flavors { get; set; } = string.Empty;

    public decimal UnitPrice { get; set; }
    public int PackUnits { get; set; }
    public decimal? PackPriceOverride { get; set; }

    /// <summary>سعر الصندوق: المُدخل صراحةً، وإلا سعر القطعة × عدد قطع الصندوق.</summary>
    public decimal PackPrice => PackPriceOverride ?? (PackUnits <= 1 ? 0m : UnitPrice * PackUnits);

    public double DailyRate { get; set; }
    public double Quantity { get; set; }
    public DateTime? LastPurchase { get; set; }
    public int ReorderBoxes { get; set; } = 1;

    /// <summary>
    /// Worked case: unit price 2.5 with 12 pack units gives pack price 30, shown as money; with
    /// PackUnits 1 and no override the pack price is 0, so the unit price is shown instead.
    /// </summary>
    public string LastPriceText => PriceText(PackPrice, UnitPrice);
    public string LastPriceUnitText => UnitText(PackPrice, PackUnits, UnitPrice);

    internal static string PriceText(decimal packPrice, decimal unitPrice)
    {
        // When neither price is positive, the price shows a dash and the unit text is empty.
        if (packPrice > 0) return Money(packPrice);
        return unitPrice > 0 ? MoneyP(unitPrice) : "—";
    }

    internal static string UnitText(decimal packPrice, int packUnits, decimal unitPrice)
    {
        if (packPrice > 0) return packUnits <= 1 ? "صندوق" : "صندوق " + Int(packUnits);
        return unitPrice > 0 ? "قطعة" : string.Empty;
    }

    /// <summary>
    /// Reorder counts below 1 display as 1.
    /// </summary>
    public string ReorderBoxesText => Int(ReorderBoxes >= 1 ? ReorderBoxes : 1);

    /// <summary>عمر آخر شراء بالأيام بصيغة مقروءة.</summary>
    public string LastPurchaseText
    {
        get
        {
            if (!LastPurchase.HasValue) return "—";
            // Counts whole calendar days between today and the purchase date; a future date is
            // clamped to 0. Days 3 to 10 and larger counts use different wordings.
            int days = (int)(System.DateTime.Now.Date - LastPurchase.Value.Date).TotalDays;
            if (days < 0) days = 0;
            return days switch
            {
                0 => "اليوم",
                1 => "أمس",
                2 => "يومان",
                >= 3 and <= 10 => $"{days} أيام",
                _ => $"{days} يوم"
            };
        }
    }
}
