/*
 * Reconciles the active cart after another screen has paid for the same sale or return. originals
 * holds the cart lines as they were handed to that payment, and paid holds the stored lines,
 * matched by index. Only indices present in both lists are examined, and lines no longer in the
 * cart are skipped. Fully paid lines are removed and partly paid lines are reduced. Lines that
 * differ in any other way are left intact, and their product names are returned.
 */
using System;
using System.Collections.Generic;
using pos_app.Models;

namespace pos_app.Shared.Helpers;

/// <summary>
/// تسوية السلة النشطة مع بيع/مرتجع دُفع من شاشة أخرى قبل اعتماد هذه.
/// </summary>
public static class PaidCartReconciler
{
    /// <summary>
    /// يُزيل من السلة ما دُفع، ويُنقص الكمية المدفوعة، ويُرجع أسماء الأسطر التي اختلفت.
    /// </summary>
    public static List<string> ReconcileSale(System.Collections.Generic.ICollection<SaleItem> cart,
        IReadOnlyList<SaleItem> originals, IReadOnlyList<SaleItem> paid)
    {
        var lost = new List<string>();
        for (int i = 0, n = Math.Min(originals.Count, paid.Count); i < n; i++)
        {
            var line = originals[i];
            var stored = paid[i];
            if (!cart.Contains(line)) continue;
            // Card lines are reduced card by card instead of by quantity: only the card ids absent
            // from the paid line stay.
            if (line.IsCard)
            {
                // تبقى في السطر البطاقات التي لم تُدفع فقط.
                var paidIds = new HashSet<long>(stored.CardIdsList);
                var kept = new List<long>();
                var keptPins = new List<string>();
                for (int k = 0; k < line.CardIdsList.Count; k++)
                {
                    if (paidIds.Contains(line.CardIdsList[k])) continue;
                    kept.Add(line.CardIdsList[k]);
                    // Each PIN is kept at the same index as its card, and only when the PIN list
                    // is long enough.
                    if (k < line.CardPINsList.Count) keptPins.Add(line.CardPINsList[k]);
                }
                if (kept.Count == 0) cart.Remove(line);
                else
                {
                    line.CardIdsList = kept;
                    line.CardPINsList = keptPins;
                    // Quantity is reset to the number of cards left, so a line of 3 cards with 1
                    // paid becomes quantity 2.
                    line.Quantity = kept.Count;
                }
                continue;
            }
            // An identical line is removed. A line with the same price, packaging and barcode but
            // a larger quantity keeps the unpaid remainder, so 5 in the cart with 2 paid leaves 3.
            // Any other difference leaves the line untouched and reports its name.
            if (SameSaleLine(line, stored))
                cart.Remove(line);                      // دُفع مع سطره بكميته
            else if (line.Price == stored.Price
                && line.PackagingUnits == stored.PackagingUnits
                && string.Equals(line.ProductBarcode, stored.ProductBarcode,
                    StringComparison.Ordinal)
                && line.Quantity > stored.Quantity)
                line.Quantity = Math.Round(line.Quantity - stored.Quantity, 3);
            else
                lost.Add(line.ProductName);           // دُفع سطر مختلف — لا تُتلف مضافاته
        }
        return lost;
    }

    /// <summary>
    /// مثل تسوية البيع، لسلة المرتجع.
    /// </summary>
    public static List<string> ReconcileReturn(System.Collections.Generic.ICollection<ReturnItem> cart,
        IReadOnlyList<ReturnItem> originals, IReadOnlyList<ReturnItem> paid)
    {
        var lost = new List<string>();
        for (int i = 0, n = Math.Min(originals.Count, paid.Count); i < n; i++)
        {
            var line = originals[i];
            var stored = paid[i];
            if (!cart.Contains(line)) continue;
            // Same three outcomes as the sale path, without card handling: an equal line is
            // removed, a smaller paid quantity leaves the rest, and a larger paid quantity or any
            // other difference reports the name.
            if (line.Quantity == stored.Quantity
                && line.Price == stored.Price
                && line.PackagingUnits == stored.PackagingUnits
                && string.Equals(line.ProductBarcode, stored.ProductBarcode, StringComparison.Ordinal))
                cart.Remove(line);
            else if (line.Price == stored.Price
                && line.PackagingUnits == stored.PackagingUnits
                && string.Equals(line.ProductBarcode, stored.ProductBarcode,
                    StringComparison.Ordinal)
                && line.Quantity > stored.Quantity)
                line.Quantity = Math.Round(line.Quantity - stored.Quantity, 3);
            else
                lost.Add(line.ProductName);
        }
        return lost;
    }

    /// <summary>السطران متطابقان في الكمية والسعر والتعبئة والباركود.</summary>
    private static bool SameSaleLine(SaleItem a, SaleItem b)
        => a.Quantity == b.Quantity && a.Price == b.Price
            && a.PackagingUnits == b.PackagingUnits
            && string.Equals(a.ProductBarcode, b.ProductBarcode, StringComparison.Ordinal);
}
