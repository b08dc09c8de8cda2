/*
 * What a payment receipt says about the balance left after the payment: a debt still owed, an
 * account settled, or a credit in the party's favour. The receipt prints Label and Value; the
 * WhatsApp message puts Caption between the amount line and its footer.
 */
using pos_app.Shared.Helpers.Printing.Theme;

namespace pos_app.Shared.Helpers.Printing;

public sealed record PaymentRemaining(string Label, string Value, string Caption)
{
    public static PaymentRemaining Of(decimal remaining)
    {
        string label = remaining > 0 ? "المتبقّي" : remaining < 0 ? "رصيدٌ دائن" : "الحساب";
        string value = remaining == 0 ? "مُسدَّد بالكامل" : InvoiceTheme.Currency(System.Math.Abs(remaining));
        return new PaymentRemaining(label, value, $"• {label}: {value}\n\n");
    }
}
