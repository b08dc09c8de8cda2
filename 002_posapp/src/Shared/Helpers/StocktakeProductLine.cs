/*
 * Builds the Arabic texts for a stocktake line: purchase and sale prices, profit percent, the
 * at-count price line, and the messages about products merged into another after counting. Profit
 * is (sale − purchase) / purchase × 100, so purchase 0.125 and sale 0.50 give "300.0%". A cost of
 * zero or less gives empty text. PriceDiffers compares both prices after Math.Round to 3 places,
 * which rounds midpoints to even by default, and it decides whether the at-count line is shown.
 * Quantities in the merge messages go through StocktakeRules.Qty. Names joins names in guillemets
 * with the Arabic "and", and a blank name becomes a generic word. CloseMergedText names a single
 * host directly and counts and lists several hosts.
 */
namespace pos_app.Shared.Helpers;

using System.Globalization;
using pos_app.Models;

/// <summary>
/// A stocktake line, stated one way on every surface that can show it: its price pair reads
/// <c>شراء 0.125</c> and <c>بيع 0.50</c>, its profit reads <c>300.0%</c>, and the sentences about
/// products merged after counting share one wording.
/// </summary>
public static class StocktakeProductLine
{
    /// <summary>
    /// Invariant culture keeps decimal points and group separators the same on every machine.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Purchase prices always show three decimals with group commas: 1234.5 reads "1,234.500" after
    /// the Arabic prefix.
    /// </summary>
    public static string PurchaseText(decimal price) => "شراء " + price.ToString("N3", Inv);

    /// <summary>
    /// Sale prices show two decimals, so 0.5 reads "0.50".
    /// </summary>
    public static string SaleText(decimal price) => "بيع " + price.ToString("N2", Inv);

    /// <summary>Empty when cost is not positive — the percentage's own zero guard: no cost, no percent.</summary>
    public static string ProfitText(decimal purchase, decimal sale) =>
        purchase > 0m ? ((sale - purchase) / purchase * 100m).ToString("N1", Inv) + "%" : string.Empty;

    /// <summary>
    /// Whether the product's current price has moved since its count was taken, to three decimals —
    /// decides whether the row states the price at count time beneath the current pair.
    /// </summary>
    public static bool PriceDiffers(decimal live, decimal atCount) =>
        Math.Round(live, 3) != Math.Round(atCount, 3);

    /// <summary>
    /// The at-count line's words, shared by every surface that can state it.
    /// </summary>
    public static string CountTimeText(decimal atCount) =>
        "قيمة الفرق بسعر وقت العدّ " + atCount.ToString("N3", Inv);

    /// <summary>
    /// The message when a product's new price was saved but its stocktake count price did not follow.
    /// </summary>
    public static string RepriceFailedText(string name, string reason) =>
        $"حُفظ سعر «{name}» الجديد، لكن سعر عدّته في الجرد لم يتبعه — {reason}.\n" +
        "قيمة فرقه باقيةٌ بسعر وقت العدّ، مكتوبٌ تحت اسمه.";

    /// <summary>
    /// The message when a product's stock changed after counting because another product was merged into it.
    /// </summary>
    public static string MergedAfterCountText(
        string name, double before, double after, double counted) =>
        $"رصيد «{name}» صار {StocktakeRules.Qty(after)} (كان {StocktakeRules.Qty(before)} قبل تعديل الباركودات — صنفٌ ضُمّ إليه بكميته).\n" +
        $"عدّك له {StocktakeRules.Qty(counted)}.\n\n" +
        "إن كانت قطع الصنف المضموم ضمن ما عددته على الرفّ فأعد عدّه الآن ليصير الرصيد ما على الرفّ.";

    /// <summary>
    /// The name column's barcode tooltip.
    /// </summary>
    public static string BarcodeTooltip(string? barcode) =>
        (string.IsNullOrWhiteSpace(barcode) ? "بلا باركود" : "الباركود " + barcode.Trim()) +
        " — عرض وتعديل باركودات الصنف";

    /// <summary>
    /// A merged product's name followed by the product it was merged into.
    /// </summary>
    public static string AbsorbedName(string snapshotName, string hostName) =>
        snapshotName + " — ضُمّ إلى «" + hostName + "»";

    /// <summary>The one table-suffix wording for a merged product.</summary>
    public static string AbsorbedSuffix(string hostName) => " (ضُمّ إلى «" + hostName + "»)";

    /// <summary>The shared «a» و«b» wording of every note naming merged products.</summary>
    public static string Names(IEnumerable<string> names) =>
        string.Join(" و", names.Select(n => "«" + (string.IsNullOrWhiteSpace(n) ? "صنف" : n.Trim()) + "»"));

    /// <summary>
    /// The current-state note — same vocabulary as <see cref="AbsorbedSuffix"/>.
    /// </summary>
    public static string MergedAfterCountNote(IEnumerable<string> absorbedNames, double? liveStock, double counted) =>
        "ضُمّ إليه " + Names(absorbedNames) + " بعد عدّه — " +
        (liveStock is { } live ? "رصيده الآن " + StocktakeRules.Qty(live) + " وعدّك " + StocktakeRules.Qty(counted) : "عدّك " + StocktakeRules.Qty(counted)) +
        " · أعد عدّه";

    /// <summary>The next-step line under the note.</summary>
    public static string MergedAfterCountHint(IEnumerable<string> absorbedNames) =>
        "ضُمّ إليه " + Names(absorbedNames) + " بعد عدّه — رصيده الآن يشمل قطعه؛ اعدد الصنف كاملاً كما على الرفّ";

    /// <summary>
    /// Close's answer when products were merged into counted products and not recounted —
    /// one host named directly, several counted and listed.
    /// </summary>
    public static string CloseMergedText(IReadOnlyList<string> hostNames) => hostNames.Count == 1
        ? "ضُمّ صنفٌ إلى «" + hostNames[0] + "» بعد عدّه ولم يُعَد عدّه — رصيده الآن غير عدّته"
        : "ضُمّ صنفٌ إلى " + StocktakeProgressRules.N(hostNames.Count) + " أصنافٍ بعد عدّها ولم يُعَد عدّها — رصيدها الآن غير عدّتها: " + string.Join("، ", hostNames);

    /// <summary>
    /// Why a merged product's count cannot be deleted, and what to do instead.
    /// </summary>
    public static string AbsorbedDeleteBlockedText(string name, string hostName) =>
        $"«{name}» ضُمّ إلى «{hostName}» بعد عدّه — عدّته سجلٌّ طُبّق على الرصيد قبل الضمّ ولا يُحذف.\n" +
        "إن كانت قطعه ضمن ما على رفّ «" + hostName + "» فأعد عدّ «" + hostName + "» كاملاً.";

    /// <summary>
    /// The message when a product counted in an open stocktake had another product merged into it
    /// outside that stocktake.
    /// </summary>
    public static string MergedOutsideStocktakeText(
        string hostName, string absorbedName, string auditName, double counted, double? liveStock) =>
        $"«{hostName}» معدودٌ في جرد «{auditName}» المفتوح (عدّته {StocktakeRules.Qty(counted)})" +
        (liveStock is { } live ? " ورصيده الآن " + StocktakeRules.Qty(live) : string.Empty) +
        $" بعد ضمّ «{absorbedName}» إليه.\n\nتظهر عليه في الجرد علامة «أعد عدّه» حتى يُعاد عدّه كاملاً كما على الرفّ.";
}
