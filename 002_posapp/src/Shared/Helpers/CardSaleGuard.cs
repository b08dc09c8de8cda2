/*
 * Builds the refusal texts shown to the cashier when a card line cannot be sold. Most messages
 * begin with the same "sale not saved" prefix and end with the shared Remedy line. The
 * quantity-mismatch message ends with its own + and − instructions instead, and the
 * deferred-invoice message has a different prefix. Name supplies the item name trimmed and quoted,
 * or a generic card word when the name is blank.
 */
using pos_app.Models;

namespace pos_app.Shared.Helpers;

/// <summary>
/// حارس البيع بالكارت — رسائل رفض بيع الكروت في مكان واحد، فتتطابق في كل مسارات البيع.
/// أضف رسالةً هنا لا في المسار.
/// </summary>
public static class CardSaleGuard
{
    /// <summary>الإجراء المقترح على المستخدم عند رفض بيع الكرت.</summary>
    public const string Remedy =
        "احذف سطر الكرت من الفاتورة وأعد إضافته ثم أعد الدفع.";

    /// <summary>
    /// رسالة رفض الكرت حسب حالته وملكية الجلسة له؛ اسم الصنف يساعد من يرى الرسالة دون فتح السطر.
    /// </summary>
    public static string RefusalMessage(string itemName, CardStatus status, bool ownedByThisSession)
    {
        // Sold and Available cards are refused whatever the session. Reserved is refused here only
        // when another session owns it. Every other case, including Reserved owned by this
        // session, falls to the generic not-reserved-for-this-invoice text.
        var reason = status switch
        {
            CardStatus.Sold => $"كرتٌ في {Name(itemName)} بيع من قبل في فاتورةٍ أخرى — لا يُباع الكرت مرّتين.",
            CardStatus.Available => $"كرتٌ في {Name(itemName)} لم يعد محجوزاً (حُرِّر حجزه).",
            CardStatus.Reserved when !ownedByThisSession => $"كرتٌ في {Name(itemName)} محجوزٌ لجهازٍ أو جلسةٍ أخرى.",
            _ => $"كرتٌ في {Name(itemName)} ليس محجوزاً لهذه الفاتورة.",
        };
        // The reason and the Remedy are joined by a newline, so the remedy shows on its own line.
        return $"لم يُحفظ البيع: {reason}\n{Remedy}";
    }

    /// <summary>سطر كرت بلا كرتٍ محجوز.</summary>
    public static string MissingReservationMessage(string itemName)
        => $"لم يُحفظ البيع: سطر {Name(itemName)} بلا كرتٍ محجوز.\n{Remedy}";

    /// <summary>كرت محجوز لا وجود له في القاعدة.</summary>
    public static string NotFoundMessage(string itemName, long cardId)
        => $"لم يُحفظ البيع: الكرت رقم {cardId} في {Name(itemName)} غير موجود في القاعدة.\n{Remedy}";

    /// <summary>كميّة السطر لا تساوي عدد الكروت المحجوزة فيه.</summary>
    public static string QuantityMismatchMessage(string itemName, int reserved, double quantity)
        => $"لم يُحفظ البيع: سطر {Name(itemName)} كميته {quantity:0.##} لكن المحجوز فيه {reserved} كرت.\n" +
           "كمية الكروت تُغيَّر بزرّي + و− فقط؛ صحّحها ثم أعد الدفع.";

    /// <summary>فئة بلا كرت متاح عند استكمال فاتورة مؤجَّلة.</summary>
    public static string NoCardForRecoveryMessage(string itemName)
        => $"تعذّر استكمال الفاتورة المؤجَّلة: لا كرتَ متاحاً من فئة {Name(itemName)} — أضف كروتاً ثم تُستكمل تلقائياً.";

    /// <summary>الاسم بين علامتي تنصيص، أو «الكرت» إن كان فارغاً.</summary>
    private static string Name(string itemName)
        => string.IsNullOrWhiteSpace(itemName) ? "الكرت" : $"«{itemName.Trim()}»";
}
