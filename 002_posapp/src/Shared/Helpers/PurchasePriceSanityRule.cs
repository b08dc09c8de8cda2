/*
 * Catches a purchase (or purchase-return) price typed far from the product's recorded cost: a
 * price three times the cost or more, or a third of it or less, is most often a carton price typed
 * as a piece price, a slipped digit or a wrong product. Such lines are confirmed explicitly before
 * the save.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace pos_app.Shared.Helpers
{
    public static class PurchasePriceSanityRule
    {
        /// <summary>How many times above or below the recorded cost a price is flagged.</summary>
        public const decimal Factor = 3m;

        /// <summary>Lines listed by name in the message; the rest are counted.</summary>
        private const int Listed = 5;

        /// <summary>One flagged line: its product, the price typed (New) and the recorded cost (Old).</summary>
        public sealed record Flag(string Name, decimal New, decimal Old);

        /// <summary>A flag when the price is <see cref="Factor"/> times the cost or more, or a
        /// <see cref="Factor"/>th of it or less; null otherwise, and when either is not positive.</summary>
        public static Flag? Check(string name, decimal newPrice, decimal oldCost)
        {
            if (newPrice <= 0 || oldCost <= 0) return null;
            return newPrice >= oldCost * Factor || newPrice * Factor <= oldCost
                ? new Flag(name ?? string.Empty, newPrice, oldCost)
                : null;
        }

        /// <summary>The confirmation listing the flagged lines.</summary>
        public static string Message(IReadOnlyList<Flag> flags, bool isReturn)
        {
            var inv = CultureInfo.InvariantCulture;
            string typed = isReturn ? "سعر المرتجع" : "سعر الشراء";
            var lines = flags.Take(Listed).Select(f =>
                $"• {f.Name}: {typed} {f.New.ToString("0.###", inv)} — المسجّل {f.Old.ToString("0.###", inv)}");
            var text = $"{typed} بعيدٌ جدّاً عن سعر الشراء المسجّل في {flags.Count.ToString(inv)} صنف — " +
                       "ربما سعر كرتونة كُتب للقطعة، أو رقمٌ زائد أو ناقص:\n\n" + string.Join("\n", lines);
            if (flags.Count > Listed) text += $"\n… و{(flags.Count - Listed).ToString(inv)} غيرها";
            return text + "\n\nتأكّد من الأسعار قبل الحفظ.";
        }
    }
}
