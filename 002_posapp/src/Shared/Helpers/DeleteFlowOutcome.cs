namespace pos_app.Shared.Helpers
{
    /// <summary>
    /// نتيجة تسلسل الحذف.
    /// </summary>
    public enum DeleteFlowOutcome
    {
        /// <summary>لم يُحذف</summary>
        NotDeleted,
        /// <summary>السجل تغيّر منذ جلبه — القرار يخص نسخة قديمة</summary>
        Stale,
        /// <summary>حذف ناجح</summary>
        Deleted,
    }
}
