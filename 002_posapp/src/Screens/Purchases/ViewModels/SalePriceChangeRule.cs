/*
 * Compares edited sale prices on invoice lines with the prices on the product cards and builds the
 * confirmation text shown before saving. Find walks the lines with caller-supplied card piece
 * prices and optional card pack prices keyed by product and unit count, producing Change records.
 * Message turns those records into a capped list, and Decision names the three answers.
 * CardProductId picks the card a line is measured against, and CardBox supplies the pack price
 * whenever the card has none stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Purchases.ViewModels
{
    /// <summary>
    /// يكشف أسعار البيع التي عُدّلت في أسطر الفاتورة وتختلف عن بطاقة الصنف، ويصوغ سؤال المستخدم قبل الحفظ.
    /// </summary>
public static class SalePriceChangeRule
{
    /// <summary>عنوان الحوار.</summary>
    public const string Title = "تغيير أسعار البيع";

    /// <summary>نص زر الحفظ بالأسعار الجديدة.</summary>
    public const string WithText = "احفظ بأسعار البيع الجديدة";

    /// <summary>نص زر الحفظ دون تغيير الأسعار.</summary>
    public const string WithoutText = "احفظ دون تغيير أسعار البيع";

    /// <summary>نص زر الإلغاء.</summary>
    public const string CancelText = "إلغاء";

    /// <summary>الصنف الذي تُقرأ بطاقته: الصنف نفسه، أو المربوط به إن كان السطر صنفاً جديداً.</summary>
    public static int? CardProductId(PurchaseInvoiceItemViewModel? line)
    {
        // An existing product uses its own id and a new product uses the id it is linked to; any
        // other case, including non-positive ids, has no card.
        if (line == null)
        {
            return null;
        }

        if (!line.IsNewProduct && line.ProductId is > 0)
        {
            return line.ProductId;
        }

        if (line.IsNewProduct && line.LinkedToProductId is > 0)
        {
            return line.LinkedToProductId;
        }

        return null;
    }

    /// <summary>
    /// أسعار البيع المعدّلة في الأسطر التي تختلف عن أسعار بطاقات الأصناف.
    /// </summary>
    public static List<Change> Find(
        IEnumerable<PurchaseInvoiceItemViewModel>? lines,
        IReadOnlyDictionary<int, decimal>? cardPrices,
        IReadOnlyDictionary<(int ProductId, int Units), decimal>? cardBoxes = null)
    {
        var changes = new List<Change>();
        if (lines == null || cardPrices == null)
        {
            return changes;
        }

        int rowIndex = 0;
        foreach (PurchaseInvoiceItemViewModel line in lines)
        {
            // The counter advances before any skip, so it stays the 1-based position of the line
            // in the list; that position is used when the line has no row number.
            rowIndex++;
            if (!line.IsSalePriceEdited)
            {
                continue;
            }

            if (CardProductId(line) is not int productId)
            {
                continue;
            }

            if (!cardPrices.TryGetValue(productId, out decimal before))
            {
                continue;
            }

            int row = line.RowNumber > 0 ? line.RowNumber : rowIndex;
            string name = !string.IsNullOrWhiteSpace(line.ProductName)
                ? line.ProductName.Trim()
                : line.Barcode ?? "بلا اسم";
            decimal piece = Math.Round(before, 2);

            // With a typed pack price, the change is measured against the card's pack price, and
            // the piece price is also checked only when the box price is independent. For example,
            // card piece 2.50 with 12 units and no stored box compares the typed price with
            // whatever Proportional gives for 2.50 and 12.
            if (line.PackSaleTyped is decimal typed)
            {
                decimal to = Math.Round(typed, 2);
                decimal back = Math.Round(CardBox(productId, line.PackagingUnits, piece, cardBoxes), 2);

                if (to > decimal.Zero && to != back)
                {
                    changes.Add(new Change(line, row, name, back, to, line.PackagingUnits, piece));
                }

                if (line.IsBoxPriceIndependent)
                {
                    decimal alteredPiece = Math.Round(line.PieceSalePrice, 2);
                    if (alteredPiece > decimal.Zero && alteredPiece != piece)
                    {
                        changes.Add(new Change(line, row, name, piece, alteredPiece, 1, piece));
                    }
                }

                continue;
            }

            // Without a typed pack price only the piece price is compared, and non-positive new
            // prices are never reported.
            decimal to2 = Math.Round(line.PieceSalePrice, 2);
            if (to2 <= decimal.Zero || to2 == piece)
            {
                continue;
            }

            changes.Add(new Change(line, row, name, piece, to2, 1, piece));
        }

        return changes;
    }

    /// <summary>سعر التعبئة في البطاقة، وإلا السعر النسبي من سعر القطعة.</summary>
    public static decimal CardBox(int productId, int units, decimal cardPiece,
        IReadOnlyDictionary<(int ProductId, int Units), decimal>? cardBoxes)
    {
        // Only a stored pack price above zero is used; zero or missing entries fall back to the
        // proportional price.
        return cardBoxes != null && cardBoxes.TryGetValue((productId, units), out decimal box) && box > decimal.Zero
            ? box
            : PackagingListRule.Proportional(cardPiece, units);
    }

    /// <summary>هل أسعار السطر هي أسعار البطاقة نفسها.</summary>
    public static bool SameAsCard(PurchaseInvoiceItemViewModel line, decimal cardPiece,
        IReadOnlyDictionary<(int ProductId, int Units), decimal>? cardBoxes)
    {
        // Returns false as soon as the 2-decimal piece price differs. A typed pack price also
        // needs a card product id and must equal the card pack price at 2 decimals.
        if (Math.Round(line.PieceSalePrice, 2) != Math.Round(cardPiece, 2))
        {
            return false;
        }

        if (line.PackSaleTyped is not decimal typed)
        {
            return true;
        }

        return CardProductId(line) is int productId
               && Math.Round(typed, 2) == Math.Round(CardBox(productId, line.PackagingUnits, Math.Round(cardPiece, 2), cardBoxes), 2);
    }

    /// <summary>نص السؤال — سطر لكل تغيير حتى الحد الأقصى.</summary>
    public static string Message(IReadOnlyList<Change> changes, int maxLines = 12)
    {
        var culture = CultureInfo.InvariantCulture;
        var builder = new StringBuilder();
        builder.AppendLine(changes.Count == 1
            ? "عُدّل سعر بيع صنفٍ في هذه الفاتورة، وحفظه يغيّر سعره في المخزون:"
            : $"عُدّلت أسعار بيع {changes.Count} أصناف في هذه الفاتورة، وحفظها يغيّر أسعارها في المخزون:");
        builder.AppendLine();

        int shown = 0;
        foreach (Change change in changes)
        {
            // After maxLines entries the rest are counted in one closing line; e.g. 15 changes
            // with the default 12 show 12 entries, then a count of 3.
            if (shown >= maxLines)
            {
                builder.AppendLine($"… و{changes.Count - shown} أصنافٍ أخرى");
                break;
            }

            // Prices use invariant culture with N2, so the text does not depend on the machine's
            // regional settings.
            string part = change.IsBox
                ? $"سعر بيع {PackQuantity.BoxName(change.Line.PackagingName)} {change.Units.ToString(culture)}"
                : "سعر البيع";
            builder.AppendLine($"• السطر {change.Row} «{change.Name}»: {part} من {change.From.ToString("N2", culture)} إلى {change.To.ToString("N2", culture)}");
            shown++;
        }

        builder.AppendLine();
        builder.Append("«احفظ بأسعار البيع الجديدة» يكتبها في بطاقات الأصناف، و«احفظ دون تغيير أسعار البيع» يحفظ الفاتورة وتبقى الأسعار كما هي.");

        return builder.ToString();
    }

    /// <summary>تغيير سعر بيع واحد في سطر من الفاتورة.</summary>
    public sealed record Change(
        PurchaseInvoiceItemViewModel Line,
        int Row,
        string Name,
        decimal From,
        decimal To,
        int Units = 1,
        decimal CardPiece = 0m)
    {
        /// <summary>
        /// A change counts as a box change when it covers more than one unit. Without a card piece
        /// price, BackTo then divides the previous box price by the units, e.g. 30.00 / 12 = 2.50.
        /// </summary>
        public bool IsBox => Units > 1;

        /// <summary>
        /// سعر القطعة الذي يعود إليه السطر؛ حين غاب يُحسب من السعر السابق.
        /// </summary>
        public decimal BackTo => CardPiece > decimal.Zero
            ? CardPiece
            : IsBox ? Math.Round(From / Units, 2) : From;
    }

    /// <summary>
    /// The three answers match the cancel button and the two save buttons.
    /// </summary>
    public enum Decision
    {
        Cancel,
        SaveWithNewPrices,
        SaveWithoutPriceChanges
    }

    /// <summary>
    /// بديل لسؤال المستخدم حين يُضبط.
    /// </summary>
    public static Func<IReadOnlyList<Change>, Decision>? DecideOverride { get; set; }
}
}
