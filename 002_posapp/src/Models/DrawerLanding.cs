namespace pos_app.Models
{
    /// <summary>
    /// نوع صف في دفتر اليومية المُجمَّع
    /// </summary>
    public enum DrawerLanding
    {
        /// <summary>المعاملة في الوردية الحالية — تظهر كما هي</summary>
        InShift,

        /// <summary>معاملة حقيقية أثَّرت في النقدية الحالية — "مقبوض الآن/مدفوع الآن"</summary>
        CashNow,

        /// <summary>تصحيح بسندات (حذف/تعديل) — يظهر كبند منفصل بلا تأثير نقدي</summary>
        CorrectionOnly,
    }
}
