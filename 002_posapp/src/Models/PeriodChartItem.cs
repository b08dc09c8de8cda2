/*
 * One bar of a period sales chart, holding its label, value and precomputed height. ValueText and
 * HasValue treat zero or negative values as empty. Positive values are shown with no decimals,
 * e.g. 1234.5 shows as 1,235.
 */
namespace pos_app.Models
{
    public class PeriodChartItem
    {
        public string Label { get; set; } = string.Empty;
        public string SubLabel { get; set; } = string.Empty;
        public decimal Value { get; set; }
        public string ValueText => Value > 0 ? Value.ToString("N0") : "";
        public double BarHeight { get; set; }
        public bool HasValue => Value > 0;
        public bool IsAboveAverage { get; set; }
        public bool IsHighest { get; set; }
        public bool IsLowest { get; set; }
        public bool HasSubLabel => !string.IsNullOrEmpty(SubLabel);
    }
}
