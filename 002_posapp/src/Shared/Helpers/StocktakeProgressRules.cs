/*
 * Formats the Arabic texts a stocktake screen shows while counting (progress, add-or-replace
 * choices, zeroing and pending-count messages) and turns one audit's counted items into a result
 * report. StocktakeProgressRules holds only pure static formatters that use the invariant culture,
 * so digits and separators stay the same on every machine. StocktakeResultReport.Build reads the
 * audit items once and keeps as rows only those whose quantity difference is non-zero. It groups
 * every item by its counter and derives the deficit, surplus and net totals from those rows and
 * items. Packs is assigned after Build and only affects BoxText.
 */
using System.Globalization;
using pos_app.Models;
using pos_app.Shared.Services;

namespace pos_app.Shared.Helpers
{
    public static class StocktakeProgressRules
    {
        public const string ReplaceHint = "اكتب ما عددته الآن ثم اختر: تضيفه إلى القديم أو تستبدله";

        public const string AddButtonText = "أضف إلى القديم";
        public const string ReplaceButtonText = "استبدل القديم";
        public const string ChooseAddOrReplace = "اختر: «أضف إلى القديم» أو «استبدل القديم»";

        public const string QuantityLabel = "العدد الذي عددته";
        public const string BlankQuantityError = "اكتب العدد المعدود (0 إن كان الرفّ فارغاً)";

        public const string KeepRemainingTitle = "اتركها كما هي في النظام";
        public const string KeepRemainingHint = "الأنسب حين جُرد جزءٌ من المحل فقط (رفٌّ أو مخزن)";
        public const string ZeroRemainingTitle = "اعتبرها صفراً — لم تُوجد في المحل";

        /// <summary>
        /// Formats a whole number with thousands separators and no decimals, e.g. 1234 becomes
        /// 1,234.
        /// </summary>
        public static string N(int value) => value.ToString("N0", Inv);

        /// <summary>
        /// Negative inputs count as zero, so a negative remaining value cannot shrink the total;
        /// e.g. counted 5 and remaining −2 give 5.
        /// </summary>
        public static int TotalOf(int counted, int remaining) => Math.Max(0, counted) + Math.Max(0, remaining);

        public static double Fraction(int counted, int remaining)
        {
            var total = TotalOf(counted, remaining);
            // A zero total returns 0 instead of dividing by zero; e.g. counted 30 and remaining 10
            // give 30 / 40 = 0.75, and Clamp keeps the result within 0 to 1.
            return total <= 0 ? 0 : Math.Clamp(Math.Max(0, counted) / (double)total, 0, 1);
        }

        public static string ProgressText(int counted, int remaining)
            => $"عُدّ {N(counted)} من {N(TotalOf(counted, remaining))} منتجاً";

        public static string RemainingText(int counted, int remaining)
            => remaining <= 0 ? (counted <= 0 ? "لا أصناف بعد" : "اكتمل") : "بقي " + N(remaining);

        public static string RemainingButtonText(int remaining)
            => remaining <= 0 ? "المنتجات الباقية" : "المنتجات الباقية (" + N(remaining) + ")";

        public static string ResultText(decimal netValue)
            => netValue > 0 ? "عجز " + Money(netValue)
                : netValue < 0 ? "فائض " + Money(-netValue)
                : "متوازن";

        /// <summary>
        /// Same sign convention as ResultText: 1 for deficit, −1 for surplus, 0 for balanced.
        /// </summary>
        public static int ResultKind(decimal netValue) => netValue > 0 ? 1 : netValue < 0 ? -1 : 0;

        /// <summary>
        /// Always prints the absolute value with two decimals, e.g. −1234.5 gives 1,234.50, so
        /// callers must give the sign in words.
        /// </summary>
        public static string Money(decimal value) => Math.Abs(value).ToString("#,0.00", Inv);

        /// <summary>
        /// Rounds to three decimals and drops trailing zeros, e.g. 2.50049 gives 2.5 and 3.0 gives
        /// 3.
        /// </summary>
        public static string Qty(double value) => Math.Round(value, 3).ToString("#,0.###", Inv);

        public static string DefaultAuditName(DateTime day, IEnumerable<string> existingNames)
        {
            // Existing names are trimmed and null becomes empty before comparison; the ordinal
            // comparer makes matching exact and case-sensitive.
            var taken = new HashSet<string>(existingNames.Select(n => (n ?? string.Empty).Trim()), StringComparer.Ordinal);
            var name = "جرد " + day.ToString("yyyy-MM-dd", Inv);
            if (!taken.Contains(name)) return name;
            // Tries the suffixes (2) through (999); e.g. if the base name and its (2) form are
            // taken, the (3) form is returned. If all are taken, the time of day is appended, and
            // that result is not checked against the taken set.
            for (var n = 2; n < 1000; n++)
            {
                var candidate = $"{name} ({n})";
                if (!taken.Contains(candidate)) return candidate;
            }
            return name + " " + day.ToString("HH:mm", Inv);
        }

        public static string AgoText(DateTime at, DateTime now)
        {
            var age = now - at;
            // A time later than now is clamped to zero age and so reads as just now.
            if (age < TimeSpan.Zero) age = TimeSpan.Zero;
            if (age.TotalSeconds < 50) return "قبل لحظات";
            // Minutes round to the nearest value, so 59.6 minutes becomes 60 and falls through to
            // the hours branch, where hours are floored and give one hour.
            var minutes = (int)Math.Round(age.TotalMinutes);
            if (minutes < 60) return "قبل " + Plural(minutes, "دقيقة", "دقيقتين", "دقائق", "دقيقة");
            var hours = Math.Max(1, (int)Math.Floor(age.TotalHours));
            if (hours < 24) return "قبل " + Plural(hours, "ساعة", "ساعتين", "ساعات", "ساعة");
            // From 24 hours on, the absolute date and time of at is shown instead of a relative
            // age.
            return "يوم " + at.ToString("yyyy-MM-dd", Inv) + " الساعة " + at.ToString("HH:mm", Inv);
        }

        private static string Plural(int n, string one, string two, string few, string many)
            => n switch { 1 => one, 2 => two, <= 10 => $"{n} {few}", _ => $"{n} {many}" };

        /// <summary>
        /// Unknown sources yield an empty string, which ExistingCountText uses to leave the source
        /// phrase out.
        /// </summary>
        public static string SourcePhrase(string source) => source switch
        {
            "Phone" => "من الهاتف",
            "Desktop" => "من الكمبيوتر",
            "Mobile" => "من التطبيق",
            _ => string.Empty,
        };

        /// <summary>سطر العدّة القائمة (عدّه فلان قبل ٣ دقائق: ٧٥): من عدّها، ومن أين، ومتى، وكم.</summary>
        public static string ExistingCountText(bool mine, string counterName, string source, DateTime? at, double quantity, DateTime now)
        {
            // A blank name or the dash that StocktakeResultReport uses for unattributed counts
            // falls back to a fixed desktop label.
            var whose = mine ? "عددتَه أنت" : "عدّه " + (string.IsNullOrWhiteSpace(counterName) || counterName.Trim() == "—" ? "الدسكتوب" : counterName.Trim());
            var from = SourcePhrase(source);
            // Without a timestamp the age part is left out entirely.
            var when = at is { } d ? " " + AgoText(d, now) : string.Empty;
            return $"{whose}{(from.Length > 0 ? " " + from : string.Empty)}{when}: {Qty(quantity)}";
        }

        public static string AddResultText(double old, double? typed)
            => typed is null ? "يُجمع مع " + Qty(old) : $"{Qty(old)} + {Qty(typed.Value)} = {Qty(old + typed.Value)}";

        public static string ReplaceResultText(double old, double? typed)
            => typed is null ? "بدل " + Qty(old) : "يصير " + Qty(typed.Value) + " بدل " + Qty(old);

        /// <summary>باركود تعبئة ⇒ عدّ القطع لا عدّ الكراتين؛ صنف مجمَّع ⇒ مجموع كل أنواعه معاً.</summary>
        public static string PackagingHint(int packagingUnits, int groupedVariants)
            => packagingUnits > 1
                ? "هذا باركود تعبئة من " + N(packagingUnits) + " قطعة — اكتب عدد القطع لا عدد الكراتين"
                : groupedVariants > 0
                    ? "صنفٌ مجمَّع بـ" + N(groupedVariants) + " أنواع — اكتب مجموع كل الأنواع معاً"
                    : string.Empty;

        /// <summary>
        /// remainingValue is printed unsigned by Money.
        /// </summary>
        public static string ZeroRemainingHint(int remaining, decimal remainingValue)
            => $"للجرد الشامل: كل ما لم يُعدّ يصبح صفراً ويُحسب في العجز ({N(remaining)} منتجاً بقيمة {Money(remainingValue)} بسعر الشراء)";

        public static string CloseTitle(string auditName) => "إغلاق «" + auditName + "»";

        public static string ZeroSelectedConfirmText(int count, decimal value)
            => $"اعتبار {N(count)} منتجاً صفراً؟\n" +
               $"يُسجَّل لكلٍّ منها عدٌّ = 0 ويصير رصيده في النظام صفراً فوراً، ويُحسب في العجز ({Money(value)} بسعر الشراء).\n" +
               $"صنفٌ يعدّه هاتفٌ في هذه اللحظة لا يُمسّ.";

        /// <summary>
        /// The zeroed line always appears; the skipped and failed lines are appended only when
        /// non-zero, so inputs 3, 0, 1 give two lines.
        /// </summary>
        public static string ZeroDoneText(int zeroed, int skipped, int failed)
        {
            var text = zeroed > 0 ? "اعتُبر " + N(zeroed) + " منتجاً صفراً وطُوبق فوراً" : "لم يُصفَّر شيء";
            if (skipped > 0) text += "\n" + N(skipped) + " تُرك كما هو: عُدّ في هذه الأثناء أو لم يعد في المخزون";
            // U+FE0F is the Unicode emoji variation selector, which asks for the preceding warning
            // sign to render as an emoji.
            if (failed > 0) text += "\n⚠\uFE0F " + N(failed) + " لم يُحفظ — أعد المحاولة";
            return text;
        }

        public static string LegacyAutoAppliedText(int applied) => "طُوبقت تلقائياً " + LegacyCount(applied) + " — رصيد صنفها لم يتحرّك منذ العدّ";

        public static string LegacyPendingText(int pending, int applied)
        {
            var text = LegacyCount(pending) + " لم تُطابَق: رصيد صنفها تحرّك منذ العدّ (بيعٌ أو شراء) — راجع سطرها ثم اضغط «طابقها»";
            // The automatic-apply note is appended only when some counts were applied alongside
            // the pending ones.
            if (applied > 0) text += " · وطُوبقت " + LegacyCount(applied) + " تلقائياً";
            return text;
        }

        public static string LegacyApplyButtonText(int pending) => "طابقها الآن (" + N(pending) + ")";

        public static string LegacyApplyConfirmText(int pending)
            => "مطابقة " + LegacyCount(pending) + " بالفرق؟\nلكل صنف يُكتب على رصيده الحالي: المعدود − الرصيد لحظة العدّ (ما بيع أو اشتُري بعد العدّ يبقى محسوباً).";

        /// <summary>
        /// Special wording for 1 and 2, one plural form for other values up to 10 (0 included), and
        /// a second form above 10.
        /// </summary>
        private static string LegacyCount(int n) => n switch { 1 => "عدّة قديمة واحدة", 2 => "عدّتان قديمتان", _ => N(n) + (n <= 10 ? " عدّات قديمة" : " عدّة قديمة") };

        /// <summary>
        /// Shared invariant culture, so numbers and dates never follow the machine's regional
        /// settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }

    /// <summary>
    /// صفّ فرقٍ واحد في نتيجة الجرد: الرصيد عند العدّ، والمعدود، والفرق، وقيمة الفرق بسعر الشراء، ومن عدّه.
    /// </summary>
    public sealed record StocktakeResultRow(int ItemId, int ProductId, string Barcode, string Name, double StockAtCount, double Counted, double Difference, decimal PurchaseValueDifference, string CountedBy)
    {
        /// <summary>
        /// 1 عجز · 0 مطابق · −1 فائض. يُشتق الاتجاه من فرق الكمية لا من قيمته الشرائية: صفٌّ قيمته
        /// الشرائية صفر (صنف لا سعر له) لا يعني أنه مطابق.
        /// </summary>
        public int Kind => StockDifference.Kind(Difference);
    }

    /// <summary>من عدّ في الجرد، ومن أين، وكم صنفاً عدّ.</summary>
    public sealed record StocktakeResultCounter(string Name, string Source, int Count);

    /// <summary>
    /// Holds one audit's outcome with init-only values, except Packs, which can be assigned after
    /// Build.
    /// </summary>
    public sealed class StocktakeResultReport
    {
        /// <summary>التسمية المعروضة لعدٍّ بلا إسناد. سطر العادّين يستبدلها بـ <see cref="UnknownCounterPrinted"/>.</summary>
        public const string UnknownCounter = "—";

        /// <summary>التسمية المطبوعة لعدٍّ بلا إسناد: الشرطة فيه تبدو خطأ طباعة لا غياباً.</summary>
        public const string UnknownCounterPrinted = "بلا اسم";

        public required int AuditId { get; init; }
        public required string AuditName { get; init; } = string.Empty;
        public required DateTime AuditDate { get; init; }
        public required bool IsOpen { get; init; }
        public string? CreatedByName { get; init; }

        public required int CountedItems { get; init; }
        public required int MatchedItems { get; init; }
        public required int DeficitItems { get; init; }
        public required int SurplusItems { get; init; }
        public required IReadOnlyList<StocktakeResultCounter> Counters { get; init; } = Array.Empty<StocktakeResultCounter>();
        public required IReadOnlyList<StocktakeResultRow> Rows { get; init; } = Array.Empty<StocktakeResultRow>();

        /// <summary>كميات العجز والفائض وقيمهما تُحفظ موجبةً كلّها.</summary>
        public required double DeficitQuantity { get; init; }
        public required double SurplusQuantity { get; init; }
        public required decimal DeficitValue { get; init; }
        public required decimal SurplusValue { get; init; }

        /// <summary>
        /// Signed: positive means a net deficit, the same convention as ResultText and ResultKind.
        /// Build sums it over all items, not only rows.
        /// </summary>
        public required decimal NetValue { get; init; }

        /// <summary>
        /// True when at least one item has a non-zero difference, since Build keeps only such rows.
        /// </summary>
        public bool HasDifferences => Rows.Count > 0;

        /// <summary>فروق بالقطعة تفقد معناها حين تكون العبوة الكبرى كرتونة.</summary>
        public IReadOnlyDictionary<int, LargestPack>? Packs { get; set; }

        public string? BoxText(int productId, double pieces)
            => Packs is not null && Packs.TryGetValue(productId, out var pack) && pack.Units >= 2 && PackQuantity.CanSplit(pieces, pack.Units)
                ? PackQuantity.Text(pieces, pack.Units, pack.Name)
                : null;

        /// <summary>
        /// يصنع التقرير من أصناف الجرد نفسها لا من ملخّص مخزَّن مسبقاً.
        /// </summary>
        public static StocktakeResultReport Build(InventoryAudit audit, IReadOnlyList<InventoryAuditItem> items)
        {
            if (audit is null) throw new ArgumentNullException(nameof(audit));
            // A null item list yields an empty report with zero counts instead of an exception.
            items ??= Array.Empty<InventoryAuditItem>();

            // Order: deficits first (Kind 1 maps to 0, matched and surplus to 1), then larger
            // absolute purchase value, then larger absolute quantity, then name and item id, so
            // ties always sort the same way.
            var rows = items
                .Where(i => StockDifference.Kind(i.QuantityDifference) != 0)
                .Select(i => new StocktakeResultRow(
                    i.Id, i.ProductId, i.ProductBarcode ?? string.Empty, i.ProductName ?? string.Empty,
                    i.CurrentQuantity, i.ActualQuantity, i.QuantityDifference, i.PurchasePriceDifference,
                    CounterName(i.CountedByName)))
                .OrderBy(r => r.Kind <= 0 ? 1 : 0)
                .ThenByDescending(r => Math.Abs(r.PurchaseValueDifference))
                .ThenByDescending(r => Math.Abs(r.Difference))
                .ThenBy(r => r.Name, StringComparer.Ordinal)
                .ThenBy(r => r.ItemId)
                .ToList();

            // Counters are grouped over all items, not only differing rows, so matched counts are
            // credited too; blank names merge under the dash. Sorted by count descending, then by
            // name.
            var counters = items.GroupBy(i => CounterName(i.CountedByName), StringComparer.Ordinal)
                .Select(g => new StocktakeResultCounter(
                    g.Key,
                    SourceLabel(g.Select(i => i.CountedBySource).Distinct().ToList()),
                    g.Count()))
                .OrderByDescending(c => c.Count)
                .ThenBy(c => c.Name, StringComparer.Ordinal)
                .ToList();

            // Kind comes from quantity, so a deficit row with no purchase price adds to
            // DeficitQuantity but contributes 0 to DeficitValue.
            var deficit = rows.Where(r => r.Kind > 0).ToList();
            var surplus = rows.Where(r => r.Kind < 0).ToList();
            // Surplus sums are negated so they are stored positive; quantities are rounded to
            // three decimals, and decimal values are left unrounded. NetValue sums the signed
            // purchase difference of every item, matched ones included.
            return new StocktakeResultReport
            {
                AuditId = audit.Id,
                AuditName = audit.AuditName ?? string.Empty,
                AuditDate = audit.AuditDate,
                IsOpen = audit.IsOpen,
                CreatedByName = audit.CreatedByName,
                CountedItems = items.Count,
                MatchedItems = items.Count - rows.Count,
                DeficitItems = deficit.Count,
                SurplusItems = surplus.Count,
                Counters = counters,
                Rows = rows,

                DeficitQuantity = Math.Round(deficit.Sum(r => r.Difference), 3),
                SurplusQuantity = Math.Round(-surplus.Sum(r => r.Difference), 3),
                DeficitValue = deficit.Sum(r => r.PurchaseValueDifference),
                SurplusValue = -surplus.Sum(r => r.PurchaseValueDifference),

                NetValue = items.Sum(i => i.PurchasePriceDifference),
            };
        }

        public static string CounterName(string? countedByName)
            => string.IsNullOrWhiteSpace(countedByName) ? UnknownCounter : countedByName.Trim();

        public static string? SourceLabel(IReadOnlyList<string> sources)
            => sources.Count == 1 ? sources[0] switch { "Phone" => "هاتف", "Mobile" => "تطبيق", "Desktop" => "كمبيوتر", _ => null } : null;

        public string CountersLine()
            => Counters.Count == 0
                ? UnknownCounterPrinted
                : string.Join(" · ", Counters.Select(c => (c.Name == "—" ? UnknownCounterPrinted : c.Name) + (c.Source is null ? string.Empty : " (" + c.Source + ")") + ": " + T(c.Count)));

        /// <summary>
        /// Formats a whole number the same way as StocktakeProgressRules.N.
        /// </summary>
        private static string T(int n) => n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
    }
}
