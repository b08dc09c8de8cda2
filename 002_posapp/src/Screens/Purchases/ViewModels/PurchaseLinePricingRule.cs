/*
 * Re-prices invoice lines from a profit margin in two steps. Plan builds one ProfitPlanRow per
 * line, in the same order, and classes each as NoCost, Unchanged or Change. Apply then writes the
 * Change rows back to the lines at matching indexes. Message and Summary give the text before and
 * after. Plan must run on the same line list that Apply receives, or rows will land on the wrong
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Purchases.ViewModels
{
    /// <summary>
    /// تسعير أسطر الفاتورة بنسبة ربح على سعر الشراء.
    /// </summary>
    public static class PurchaseLinePricingRule
    {
        /// <summary>نص سؤال التأكيد قبل تحديث التسعيرة.</summary>
        public static string Message(int lines) =>
            $"سيتم تحديث تسعيرة {lines} سطر من سعر الشراء في هذه الفاتورة — تُحفظ في المخزون مع حفظ الفاتورة";

        /// <summary>
        /// خطة الأسعار الجديدة حسب النسبة، صفّ لكل سطر: بالكرتون أو بالقطعة، ومعها أسعار التعبئات التابعة لسعر القطعة.
        /// </summary>
        public static ProfitMarginPlan Plan(
            IReadOnlyList<PurchaseInvoiceItemViewModel> lines, double marginPercent, decimal step)
        {
            var plan = new ProfitMarginPlan { MarginPercent = marginPercent, Step = step };

            foreach (PurchaseInvoiceItemViewModel line in lines)
            {
                // Lines showing a box sale price are priced by the box, using the line's UnitPrice
                // and BoxSalePrice; other lines use the piece purchase and sale prices.
                bool byBox = ByBox(line);
                decimal purchase = byBox ? Math.Round(line.UnitPrice, 3) : Math.Round(line.PiecePurchasePrice, 3);
                decimal oldSale = byBox ? Math.Round(line.BoxSalePrice, 2) : Math.Round(line.PieceSalePrice, 2);

                var row = new ProfitPlanRow
                {
                    ProductId = line.ProductId ?? 0,
                    Name = byBox ? $"{line.ProductName} — {PackQuantity.BoxName(line.PackagingName)} {line.PackagingUnits}" : line.ProductName ?? string.Empty,
                    Purchase = purchase,
                    OldSale = oldSale
                };
                plan.Rows.Add(row);

                // A null margin price marks the row NoCost and leaves it without new prices.
                if (ProductEditRule.ProfitMarginPrice(purchase, marginPercent, step) is not decimal raw)
                {
                    row.Kind = ProfitPlanKind.NoCost;
                    continue;
                }

                // Only the 2-decimal price decides between Unchanged and Change. The unrounded
                // price is still kept in MarginPrice, and the effective margin is computed from
                // the rounded price.
                decimal newSale = Math.Round(raw, 2);
                if (newSale == oldSale)
                {
                    row.Kind = ProfitPlanKind.Unchanged;
                    continue;
                }

                row.Kind = ProfitPlanKind.Change;
                row.MarginPrice = raw;
                row.NewSale = newSale;
                row.EffectiveMargin = PackagingListRule.MarginOf(purchase, 1, newSale);
                // Box rows get no packaging prices; piece rows list the packagings whose
                // proportional price would move.
                row.Packs = byBox ? new List<ProfitPlanPack>() : PacksAfter(line, newSale);
            }

            return plan;
        }

        /// <summary>هل يُسعَّر السطر بسعر الكرتون.</summary>
        public static bool ByBox(PurchaseInvoiceItemViewModel line) => line.ShowBoxSale;

        /// <summary>
        /// الأسعار الجديدة للتعبئات الأصلية من الصنف، منسوباً إلى سعر القطعة الجديد.
        /// </summary>
        public static List<ProfitPlanPack> PacksAfter(PurchaseInvoiceItemViewModel line, decimal newPiece)
        {
            // Fixed-price lines never list packaging price changes.
            if (line.IsFixedPrice)
            {
                return new List<ProfitPlanPack>();
            }

            // Only multi-piece packagings are kept. Each old price, rounded to 2 decimals, is set
            // against the proportional price from the new piece price; equal pairs are dropped and
            // the rest are sorted by unit count.
            return line.AvailablePackagings
                .Where(p => p.UnitsCount > 1)
                .Select(p => new ProfitPlanPack(
                    p.UnitsCount,
                    Math.Round(p.SalePrice, 2),
                    PackagingListRule.Proportional(newPiece, p.UnitsCount)))
                .Where(k => k.OldPrice != k.NewPrice)
                .OrderBy(k => k.Units)
                .ToList();
        }

        /// <summary>
        /// يطبّق الأسعار الجديدة على أسطر الفاتورة ويرجع عدد الأسطر التي تغيّرت.
        /// </summary>
        public static int Apply(ProfitMarginPlan plan, IReadOnlyList<PurchaseInvoiceItemViewModel> lines)
        {
            int changed = 0;
            // Rows beyond the shorter of the two lists are ignored. ByBox is read again from the
            // line at apply time, and only the line's own sale price is written; the plan's Packs
            // are not applied here.
            int count = System.Math.Min(plan.Rows.Count, lines.Count);

            for (int i = 0; i < count; i++)
            {
                ProfitPlanRow row = plan.Rows[i];
                if (row.Kind != ProfitPlanKind.Change || row.NewSale is not decimal sale)
                {
                    continue;
                }

                if (ByBox(lines[i]))
                {
                    lines[i].BoxSalePrice = sale;
                }
                else
                {
                    lines[i].PieceSalePrice = sale;
                }

                changed++;
            }

            return changed;
        }

        /// <summary>سطر الحالة في الشاشة.</summary>
        public static string Summary(ProfitMarginPlan plan, int changed)
        {
            string text = $"تم تحديث تسعيرة {changed} سطر — تُحفظ في المخزون مع حفظ الفاتورة";

            int unchanged = plan.Count(ProfitPlanKind.Unchanged);
            if (unchanged > 0)
            {
                text += $"\n{unchanged} سعرها أصلاً على هذه النسبة";
            }

            int noCost = plan.Count(ProfitPlanKind.NoCost);
            if (noCost > 0)
            {
                text += $"\n{noCost} بلا سعر شراء — لم تُمسّ";
            }

            return text;
        }
    }
}
