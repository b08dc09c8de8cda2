/*
 * A part of a sales period that a statistics bar stands for: the window [From, To) narrowed to one
 * hour of the day, one weekday or one day of the month. Services filter sales with it.
 */
namespace pos_app.Models
{
    public record SalesSlice(DateTime From, DateTime To, int? Hour = null, DayOfWeek? Weekday = null, int? DayOfMonth = null)
    {
        /// <summary>The weekday counted from Monday = 0 to Sunday = 6, as the database query numbers it.</summary>
        public int? MondayBasedWeekday => Weekday is DayOfWeek d ? ((int)d + 6) % 7 : null;

        /// <summary>True when a sale at this time falls in the window and on the slice's hour, weekday and day.</summary>
        public bool Matches(DateTime at) =>
            at >= From && at < To
            && (Hour is not int h || at.Hour == h)
            && (Weekday is not DayOfWeek w || at.DayOfWeek == w)
            && (DayOfMonth is not int d || at.Day == d);
    }
}
