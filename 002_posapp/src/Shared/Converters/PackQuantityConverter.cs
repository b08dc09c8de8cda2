/*
 * The number reading the pack-quantity converters share: a bound value (any numeric type, or text
 * written with Latin digits) as a double, and no number for an empty, unset or non-finite value.
 */
using System.Globalization;

namespace pos_app.Shared.Converters
{
    public static class PackQuantityConverter
    {
        public static bool TryNumber(object value, out double number)
        {
            number = value switch
            {
                double d => d,
                float f => f,
                decimal m => (double)m,
                int i => i,
                long l => l,
                short s => s,
                byte b => b,
                string t when double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) => p,
                _ => double.NaN,
            };
            return !double.IsNaN(number) && !double.IsInfinity(number);
        }
    }
}
