using Microsoft.EntityFrameworkCore;
using pos_app.Configuration;
using pos_app.Models;
using pos_app.Shared.Services;
using pos_app.Screens.Inventory.Dialogs;

namespace pos_app.Shared.Helpers
{
    /// <summary>
    /// نوع الإجراء المقترح عند مسح باركود مستخدم
    /// </summary>
    public enum BarcodeActionKind
    {
        /// <summary>إضافة الباركود إلى السطر المحدد</summary>
        AddLocal,

        /// <summary>الباركود موجود في السطر المحدد نفسه ⇒ لا شيء</summary>
        AlreadyHere,

        /// <summary>رفض — الباركود يعود لسجل غير صالح</summary>
        RejectDead,

        /// <summary>رفض — الباركود باركود عبوة</summary>
        RejectPackaging,

        /// <summary>يلزم تأكيد الدمج</summary>
        ConfirmMerge,

        /// <summary>يلزم تأكيد الفك</summary>
        ConfirmDetach,
    }

    public enum BarcodeMatchKind { None, Product, Variant, Packaging }
}
