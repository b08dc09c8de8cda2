namespace pos_app.Screens.Invoices
{
    /// <summary>
    /// Day-rollover decision for the invoices screen's date filters.
    /// </summary>
    public static class InvoicesDayRollover
    {
        /// <summary>
        /// True when both filter bounds fall on the same day and that day is
        /// the one before today.
        /// </summary>
        public static bool ShouldRollToToday(DateTime? from, DateTime? to, DateTime today)
            => from.HasValue && to.HasValue
               && from.Value.Date == to.Value.Date
               && from.Value.Date == today.Date.AddDays(-1);
    }
}
