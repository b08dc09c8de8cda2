/*
 * Tracks whether the user typed a search while the not-found message was showing, and classifies
 * search text as barcode-like. OnErrorChanged clears the flag for each new message.
 * OnSearchTextChanged sets it only while a message is present, so the flag covers typing since the
 * latest message.
 */
namespace pos_app.Shared.Helpers;

/// <summary>بطاقة «بحث فارغ» في شاشة إضافة المنتجات.</summary>
public sealed class SearchErrorPanel
{
    public const string NotFoundMessage = "المنتج غير موجود في المخزون";
    public const string NoNameMatchText = "لا منتج بهذا الاسم";

    private bool _typedWhileShown;

    /// <summary>رسالة خطأ جديدة: تُصفَّر حالة الكتابة.</summary>
    public void OnErrorChanged() => _typedWhileShown = false;

    /// <summary>الكتابة أثناء ظهور الرسالة تُسجَّل.</summary>
    public void OnSearchTextChanged(string errorMessage, string searchText)
    {
        if (!string.IsNullOrEmpty(errorMessage) && !string.IsNullOrWhiteSpace(searchText))
            _typedWhileShown = true;
    }

    public bool TypedWhileShown => _typedWhileShown;

    /// <summary>
    /// النص يبدو باركوداً؟ نقبل اللاتيني والرقمي والرموز العادية
    /// (/ . - _) ونرفض المسافة والحرف غير اللاتيني.
    /// </summary>
    public static bool LooksLikeBarcode(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        foreach (var c in t)
        {
            // Any whitespace rejects the text, as does a letter above code point 127. So 'AB-12/3'
            // passes, while text containing a space or an Arabic letter fails. Digits and symbols
            // are never rejected.
            if (char.IsWhiteSpace(c) || (char.IsLetter(c) && c > 127))
                return false;
        }
        return true;
    }
}
