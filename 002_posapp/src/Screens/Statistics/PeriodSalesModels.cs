namespace pos_app.Screens.Statistics
{
    /// <summary>
    /// لون عمود الفترة في مخطط المبيعات
    /// </summary>
    public enum PeriodBarTone
    {
        Empty,
        Below,
        Above,
        Highest,
        Lowest,
        Partial,
        Rare,
    }

    /// <summary>
    /// طريقة عرض مبيعات الفترة
    /// </summary>
    public enum PeriodSalesViewKind
    {
        Period,
        DailyAverage,
        MonthAverage,
        WeekAverage,
    }

    /// <summary>
    /// مقياس تقسيم الفترة
    /// </summary>
    public enum PeriodScale
    {
        Hours,
        Days,
        Months,
        Years,
        WeekDays,
        MonthDays,
    }
}
