/*
 * Turns the result of sending the oil-change WhatsApp message into the title, text and badge shown
 * after saving, and exposes the phone normalization used for sending; both rely on
 * WhatsAppSendRules.
 */
using pos_app.Shared.Services;

namespace pos_app.Screens.Sales.Dialogs;

/// <summary>
/// نتيجة إرسال رسالة «تغيير الزيت» — تُحدِّد سلوك نافذة الفاتورة بعد الحفظ.
/// </summary>
public static class OilChangeSendOutcome
{
    /// <summary>رقم هاتف صالح للإرسال عبر الواتساب.</summary>
    public static string UsablePhone(string? raw) =>
        WhatsAppSendRules.NormalizePhone(raw);

    /// <summary>
    /// يُنتج عنوان النافذة، نصها، وشارتها بعد الحفظ:
    /// نجاح كامل ⇒ لا تحذير؛ فشل الإرسال ⇒ تحذير واضح مع سبب عربي وكيفية المتابعة.
    /// </summary>
    public static (string Title, string Message, string Badge) AfterSave(
        bool sent, string? error, string arabicReason)
    {
        // A successful send gets the plain confirmation with the "info" badge; every other case
        // falls through to the "warn" result.
        if (sent)
            return ("تم",
                "✅ حُفظ تغيير الزيت وأُرسلت الرسالة للزبون عبر واتساب.",
                "info");

        // MaybeDelivered judges the error text; when it says the message may have arrived, the
        // user is told to resend only if the customer did not get it.
        var maybe = WhatsAppSendRules.MaybeDelivered(error);
        var ensure = maybe
            ? "إن لم تصله، أعد الإرسال من زرّ الواتساب بجانب العملية في «السجل السابق»."
            : "بعد حلّ السبب أعد الإرسال من زرّ الواتساب بجانب العملية في «السجل السابق».";

        return ("حُفظ — لم تُرسل الرسالة",
            $"✅ حُفظ تغيير الزيت في السجل.\n\n⚠\uFE0F لم تُرسل رسالة الواتساب:\n" +
            $"{arabicReason}\n\n{ensure}",
            "warn");
    }
}
