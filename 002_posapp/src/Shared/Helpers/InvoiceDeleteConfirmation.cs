/*
 * Composes the confirmation text for deleting a held invoice. It asks about the named invoice,
 * then gives the item count with the total, or a note that the invoice is empty. Optional customer
 * and reserved-card lines follow, and a warning that the deletion cannot be undone closes the
 * text. Products and Cards pick the Arabic number form by count.
 */
using System.Globalization;
using System.Text;

namespace pos_app.Shared.Helpers;

/// <summary>
/// [رسالة حذف الفاتورة المعلّقة/المؤجّلة] — اسم الفاتورة نفسها لا عبارةً عامّة.
/// </summary>
public static class InvoiceDeleteConfirmation
{
    /// <summary>عنوان الرسالة ونصّ زرّ التأكيد.</summary>
    public const string Title = "تأكيد حذف الفاتورة";
    public const string ConfirmButtonText = "حذف الفاتورة";

    public static string Message(
        string invoiceTitle,
        int itemsCount,
        decimal total,
        string customerName = null,
        int reservedCards = 0)
    {
        // A null or blank title falls back to a generic phrase; any other title is trimmed.
        var title = string.IsNullOrWhiteSpace(invoiceTitle) ? "هذه الفاتورة" : invoiceTitle.Trim();
        var text = new StringBuilder();
        text.Append("حذف «").Append(title).Append("»؟");
        text.Append("\n\n");

        // Zero and negative counts both take the empty-invoice line, and the total is then left
        // out.
        if (itemsCount <= 0)
        {
            text.Append("الفاتورة فارغة — لا منتجات فيها.");
        }
        else
        {
            // The total uses the invariant culture with two decimals, so 1234.5 shows as
            // "1,234.50".
            text.Append(Products(itemsCount))
                .Append(" — الإجمالي ")
                .Append(total.ToString("N2", CultureInfo.InvariantCulture))
                .Append(" د.ل");
        }

        if (!string.IsNullOrWhiteSpace(customerName))
        {
            text.Append("\nالزبون: ").Append(customerName.Trim());
        }

        if (reservedCards > 0)
        {
            text.Append('\n').Append(Cards(reservedCards)).Append(" سيُفرَج عنها.");
        }

        text.Append("\n\nالمحذوف لا يُسترجَع.");
        return text.ToString();
    }

    /// <summary>
    /// Cases are tried in order: 1 and 2 get their own words, 3 to 10 take one plural form, and 11
    /// and up take another. Message calls this only with positive counts.
    /// </summary>
    internal static string Products(int n) => n switch
    {
        1 => "منتج واحد",
        2 => "منتجان",
        <= 10 => $"{n} منتجات",
        _ => $"{n} منتجاً",
    };

    internal static string Cards(int n) => n switch
    {
        1 => "وفيها كرت واحد محجوز",
        2 => "وفيها كرتان محجوزان",
        <= 10 => $"وفيها {n} كروت محجوزة",
        _ => $"وفيها {n} كرتاً محجوزاً",
    };
}
