namespace pos_app.Screens.Treasury.Dialogs
{
    /// <summary>
    /// نافذة تفاصيل الخزينة
    /// </summary>
    public interface ITreasuryDetailsDialog
    {
        /// <summary>يعرض إجمالي الوردية وعدد الصفوف المعروضة</summary>
        void ShowShiftTotal(decimal shiftTotal, int shownRows);
    }
}
