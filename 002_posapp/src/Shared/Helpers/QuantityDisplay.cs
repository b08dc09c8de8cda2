/*
 * How a stock quantity is written everywhere: whole quantities without decimals, fractional ones
 * with up to three decimals and no trailing zeros, always with Latin digits and a dot.
 */
using System.Globalization;

namespace pos_app.Shared.Helpers
{
    public static class QuantityDisplay
    {
        /// <summary>12 → "12", 2.5 → "2.5", 1.23456 → "1.235", -3 → "-3".</summary>
        public static string Text(double quantity)
        {
            if (double.IsNaN(quantity) || double.IsInfinity(quantity)) return "0";
            var rounded = Math.Round(quantity, 3, MidpointRounding.AwayFromZero);
            if (rounded == 0) rounded = 0; // no "-0"
            return rounded.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
