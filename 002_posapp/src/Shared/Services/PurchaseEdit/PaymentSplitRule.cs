/*
 * Decides the cash, credit and service amounts of an edited purchase invoice from its payment
 * method. Single-method payments put the whole total in one column and ignore the operator's
 * inputs. A split payment keeps the inputs as given and attaches an Arabic error when a part is
 * negative or the parts miss the total by more than Tolerance. An unknown method yields all zeros
 * with no error.
 */
namespace pos_app.Shared.Services.PurchaseEdit;

using System.Globalization;

/// <summary>
/// The payment tender of a purchase invoice edit, decided once for both clients.
///
/// <b>خدمات</b> moves to its own column (Service) and never lands in Cash.
///
/// <b>آجل</b> is Credit = total.
///
/// A <b>متعدد</b> split is read from the inputs and checked: negative parts, or a split that does not
/// reach within 0.01 of the total, is an error, and the error is returned with the inputs unchanged
/// so the caller can re-open the dialog with them.
/// </summary>
public static class PaymentSplitRule
{
    /// <summary>Allowed rounding gap on a متعدد split, in money.</summary>
    public const decimal Tolerance = 0.01m;

    /// <param name="Cash">resolved cash paid</param>
    /// <param name="Credit">resolved credit paid</param>
    /// <param name="Service">resolved service (خدمات) paid</param>
    /// <param name="Error">Arabic message when the split is wrong; null when the result is usable</param>
    public readonly record struct Result(decimal Cash, decimal Credit, decimal Service, string? Error);

    /// <param name="method">نقدي | آجل | متعدد | خدمات</param>
    /// <param name="total">the invoice total the split must reach</param>
    /// <param name="cash">the operator's cash input (ignored for other methods)</param>
    /// <param name="credit">the operator's credit input (ignored for other methods)</param>
    /// <param name="service">the operator's service input (ignored for other methods)</param>
    public static Result Normalize(string method, decimal total, decimal cash, decimal credit, decimal service) => method switch
    {
        "نقدي" => new Result(total, 0m, 0m, null),
        "آجل" => new Result(0m, total, 0m, null),
        "خدمات" => new Result(0m, 0m, total, null),
        "متعدد" => Split(total, cash, credit, service),
        _ => new Result(0m, 0m, 0m, null),
    };

    /// <summary>
    /// Example: total 100 with parts 60 + 39.995 + 0 gives 99.995, a gap of 0.005, so it is
    /// accepted unchanged. Parts of 60 + 39.98 fall 0.02 short, so an error is returned.
    /// </summary>
    private static Result Split(decimal total, decimal cash, decimal credit, decimal service)
    {
        // Checked before the sum, so a negative part is reported even when the parts add up to the
        // total.
        if (cash < 0 || credit < 0 || service < 0)
            return new Result(cash, credit, service,
                "أجزاء الدفع المتعدد لا تكون سالبة.\n" +
                "أعد فتح نافذة الدفع ووزّع الإجمالي من جديد — لم يُحفظ شيء.");

        var sum = cash + credit + service;
        if (Math.Abs(sum - total) > Tolerance)
            return new Result(cash, credit, service,
                $"مجموع أجزاء الدفع المتعدد ({M3(sum)}) لا يساوي إجمالي الفاتورة ({M3(total)}).\n" +
                "أعد فتح نافذة الدفع ووزّع الإجمالي من جديد — لم يُحفظ شيء.");

        return new Result(cash, credit, service, null);
    }

    /// <summary>
    /// Three decimals with invariant grouping, for example 1234.5 becomes "1,234.500".
    /// </summary>
    private static string M3(decimal v) => v.ToString("N3", CultureInfo.InvariantCulture);
}
