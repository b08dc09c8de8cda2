/*
 * Pure stocktake helpers: quantity math that moves live inventory by the difference between a
 * counted quantity and the stock seen when it was counted, plus the Arabic messages built from
 * those numbers. ApplyDelta gives that difference for one line and AfterApply moves a live
 * quantity by it. When a count is replaced, ReplaceBaseline removes the earlier line's applied
 * add, which is the stock QueuedReplaceDelta takes as its baseline. ReadCountAndStockAsync pairs a
 * stock read with a count read that did not change around it. The message builders format every
 * number through Qty and Signed. The class keeps no mutable state, so every result depends only on
 * its arguments, apart from the fresh GUID in NewLineUuid.
 */
namespace pos_app.Shared.Helpers;

/// <summary>Stocktake math and wording — pure.</summary>
/// <remarks>
/// A line records the stock at the moment it was counted, and applying the line adds the <i>difference</i>:
/// <c>counted − stock at count</c>. Sales that happened after the line was counted are therefore never erased —
/// the inventory moves from its <b>live</b> value by the difference.
///
/// Lines saved before counts were recorded have no stock-at-count value; their current quantity stands in for it.
/// </remarks>
public static class StocktakeRules
{
    /// <summary>
    /// Upper bound for an accepted count; CountTooLarge flags NaN, infinities and anything above
    /// it, so 999999 itself still passes.
    /// </summary>
    public const double MaxCount = 999_999;
    /// <summary>
    /// Rounds ReadCountAndStockAsync may take before it returns the last pair, even if the count
    /// reads still disagree.
    /// </summary>
    private const int ConsistentReadTries = 12;
    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator and a comma for thousands whatever
    /// the machine's regional settings, so the messages print numbers the same way everywhere.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>The quantity used when a line is born: the live quantity, never below 0.</summary>
    public static double CountTimeQuantity(double liveQuantity) => Math.Max(0, liveQuantity);

    /// <summary>A new line identifier, prefixed for the desktop.</summary>
    public static string NewLineUuid() => "desk-" + Guid.NewGuid().ToString("N");

    /// <summary>The stock a line remembers at count, or its current quantity when it recorded none.</summary>
    public static double CountSnapshot(double? stockAtCount, double currentQuantity) =>
        stockAtCount ?? currentQuantity;

    /// <summary>
    /// What applying a saved <paramref name="actualQuantity"/> does to its inventory:
    /// <c>counted − stock at count</c>. The delta is <b>relative</b> — sales that landed after the line was
    /// counted are never erased. Rounded to 6 decimals.
    /// </summary>
    public static double ApplyDelta(double actualQuantity, double? stockAtCount, double currentQuantity) =>
        Math.Round(actualQuantity - CountSnapshot(stockAtCount, currentQuantity), 6);

    /// <summary>The inventory after a delta has been applied to it.</summary>
    public static double AfterApply(double liveQuantity, double delta) => liveQuantity + delta;

    /// <summary>
    /// Replacing a count must remove the add that its previous line made, when that line had been applied.
    /// </summary>
    public static double ReplaceBaseline(
        double liveQuantity,
        bool previousApplied,
        double previousActual,
        double? previousStockAtCount,
        double previousCurrent)
    {
        // A previous line that was never applied left no add in the stock, so the live quantity
        // already is the baseline.
        if (!previousApplied) return liveQuantity;
        // Subtracts the previous line's delta, recomputed from its own count and stock at count.
        // Example: a previous count of 12 against 10 at count had added +2, so a live stock of 9
        // gives a baseline of 7. As QueuedReplaceDelta's stock without the previous add, that 7
        // moved by counted 6 minus seen before 8, against live 9, gives 7 − 2 − 9 = −4.
        return Math.Round(liveQuantity - ApplyDelta(previousActual, previousStockAtCount, previousCurrent), 6);
    }

    /// <summary>
    /// The delta for a queued replacement: the stock without the previous add, moved by
    /// <c>counted − seen before</c>, against the live stock. Rounded to 6 decimals.
    /// </summary>
    public static double QueuedReplaceDelta(
        double countedQuantity,
        double seenBefore,
        double stockWithoutPrevious,
        double liveQuantity) =>
        Math.Round(stockWithoutPrevious + (countedQuantity - seenBefore) - liveQuantity, 6);

    /// <summary>
    /// Reads the count, then the stock, then the count again, and repeats until two consecutive count reads
    /// agree (at most <see cref="ConsistentReadTries"/> rounds), so the stock is paired with a consistent count.
    /// </summary>
    public static async Task<(T? Count, double Stock)> ReadCountAndStockAsync<T>(Func<Task<T?>> readCount, Func<Task<double>> readStock)
        where T : class
    {
        // The opening count read comes before any stock read, so every stock value is bracketed by
        // a count read on each side.
        var before = await readCount();
        // The loop header has no exit condition; the loop ends only through the return below, at
        // the latest on round ConsistentReadTries.
        for (int tries = 1; ; tries++)
        {
            var stock = await readStock();
            var after = await readCount();
            // Static Equals treats two null reads as agreeing and otherwise uses T's own equality.
            // The later count read is returned with the stock read taken between the two reads. On
            // the last round the pair is returned even when the reads differ.
            if (Equals(before, after) || tries == ConsistentReadTries) return (after, stock);
            // The later read opens the next round, so each further round costs one stock read and
            // one count read.
            before = after;
        }
    }

    /// <summary>The difference a count makes against the live stock, rounded to 6 decimals.</summary>
    public static double InstantDelta(double countedQuantity, double liveQuantity) =>
        Math.Round(countedQuantity - liveQuantity, 6);

    /// <summary>A quantity to 3 places, with a true minus sign and no negative zero.</summary>
    public static string Qty(double value)
    {
        // Rounding first keeps tiny floating-point remainders out of the text; Math.Round with no
        // mode rounds midpoints to even.
        var rounded = Math.Round(value, 3);
        // A value such as −0.0004 rounds to negative zero, which compares equal to 0d, so it
        // prints "0" rather than a signed zero.
        if (rounded == 0d) return "0";
        // Negatives get the U+2212 minus sign in front of the formatted absolute value; "0.###"
        // drops trailing zeros, so 3 prints as 3 and −2.5 as −2.5.
        return rounded < 0d
            ? "−" + (-rounded).ToString("0.###", Inv)
            : rounded.ToString("0.###", Inv);
    }

    /// <summary>A difference to 3 places, with a plus sign when positive.</summary>
    public static string Signed(double value)
    {
        // The sign is decided on the rounded value, so 0.0004 becomes 0 and gets no plus sign.
        var rounded = Math.Round(value, 3);
        // Zero and negatives go through Qty, which prints zero bare and negatives with the true
        // minus sign; 1.5 gives +1.5.
        return rounded > 0d ? "+" + rounded.ToString("0.###", Inv) : Qty(rounded);
    }

    /// <summary>Confirmation for applying one line — the live stock, the difference and the result.</summary>
    public static string ApplyConfirmText(StocktakeApplyPreview p)
    {
        // The preview's live stock, signed delta and NewQuantity come first, then the count and
        // the snapshot it was compared with. Example: count 8, snapshot 10 and live 7 show a
        // difference of −2 and a result of 5.
        var text = $"مطابقة «{p.ProductName}»:\n"
                 + $"الرصيد الآن {Qty(p.LiveQuantity)} · الفرق عند العدّ {Signed(p.Delta)} ⇐ يصير {Qty(p.NewQuantity)}\n"
                 + $"(المعدود {Qty(p.CountedQuantity)} والنظام وقت العدّ {Qty(p.SnapshotQuantity)} — ما بيع بعد العدّ يبقى محسوباً)";
        // The extra warning is added only when the preview flags a line without a stock at count
        // whose current quantity is 0 while the live stock is negative.
        if (p.MayHideNegativeAtCount)
        {
            text += "\n\n⚠\uFE0F عُدّ هذا الصنف قبل هذا التحديث وسُجّل رصيده وقت العدّ " + Qty(p.SnapshotQuantity)
                  + "؛ إن كان سالباً وقتها فالفرق أقلّ من الحقيقي — أعد عدّه ثم طابق.";
        }
        return text;
    }

    /// <summary>Confirmation for applying several lines — warns when a filter hides some unapplied ones.</summary>
    public static string ApplyAllConfirmText(int count, int totalUnapplied)
    {
        // The message states the number of lines being applied and that each difference is added
        // to the stock as it is now.
        var text = $"ستُطابَق {count} من المنتجات المجرودة بالفرق الذي وُجد عند عدّها:\n"
                 + "يُضاف الفرق (زيادةً أو نقصاً) إلى رصيد كل صنفٍ الآن، فما بيع بعد العدّ يبقى محسوباً ولا يُمحى.";
        // The filter warning is appended only when fewer lines are applied than are unapplied in
        // total, as with 5 of 8.
        if (count < totalUnapplied)
        {
            text += $"\n\n⚠\uFE0F الفلتر الحالي نشط: {count} من أصل {totalUnapplied} غير مطابق.\nلن تُطابَق بقية البنود.";
        }
        return text;
    }

    /// <summary>The completion line after applying one line.</summary>
    public static string AppliedText(string productName, double oldQuantity, double delta) =>
        $"تمت المطابقة — صار رصيد «{productName}» {Qty(AfterApply(oldQuantity, delta))} "
        + $"(كان {Qty(oldQuantity)} · الفرق عند العدّ {Signed(delta)})";

    /// <summary>The completion line after a recount replaced and applied an earlier count.</summary>
    public static string ReappliedText(string productName, double oldCount, double newStock) =>
        $"حُفظ وطُوبق — صار رصيد «{productName}» {Qty(newStock)} (العدّ السابق {Qty(oldCount)} أُلغي ويظهر باهتاً في سطره)";

    /// <summary>The completion line after a quantity was added to an earlier count.</summary>
    public static string AddedText(string productName, double oldCount, double added, double total, double newStock) =>
        $"أُضيف {Qty(added)} إلى {Qty(oldCount)} = {Qty(total)} — صار رصيد «{productName}» {Qty(newStock)} (العدّ السابق {Qty(oldCount)} يظهر باهتاً في سطره)";

    /// <summary>Confirmation for replacing an earlier count with a new one.</summary>
    public static string ReplaceConfirmText(string productName, string counter, double oldCount, double newCount, double liveQuantity) =>
        $"«{productName}» {counter}.\n"
        + $"العدد القديم {Qty(oldCount)} · العدد الجديد {Qty(newCount)} — هل تريد المتابعة؟\n\n"
        + $"يُلغى القديم (يبقى باهتاً في سطره) ويُطابَق الجديد فوراً: يصير رصيد الصنف {Qty(newCount)} (هو الآن {Qty(liveQuantity)}).";

    /// <summary>The question when an item already counted in this stocktake is added again.</summary>
    public static string AlreadyCountedAddText(string productName) =>
        $"«{productName}» معدودٌ من قبل في هذا الجرد.\n\nهل تريد عدّه مرّةً أخرى؟\n"
        + "العدد الجديد يحلّ محلّ القديم ولا يُجمع عليه، وتُسأل عند الحفظ بالعددين.";

    /// <summary>Confirmation for inserting products, some of which may be recounts.</summary>
    public static string InsertProductsConfirmText(int newCount, int recountCount)
    {
        // Any recount switches to the wording that says a new count replaces the old one and is
        // not added to it.
        if (recountCount > 0)
        {
            // With no new products, the question names only the recounts.
            var question = newCount <= 0
                ? $"هل تريد إعادة عدّ {recountCount} منتج معدود من قبل في هذا الجرد؟"
                : $"هل تريد إدراج {newCount} منتج جديد و{recountCount} منتج معدود من قبل في هذا الجرد؟";
            return question + "\n\nالمعدود من قبل يحلّ عدده الجديد محلّ القديم ولا يُجمع عليه، وتُسأل عند الحفظ بالعددين.";
        }
        // Without recounts, the question gives only the number of products to insert.
        return $"هل تريد إدراج {newCount} منتج؟";
    }

    /// <summary>Refusal text for lines left without a count — names up to three of them.</summary>
    public static string BlankCountText(int count, IEnumerable<string> names)
    {
        // Only the first three names are quoted, and the remainder comes from count, not from the
        // names sequence: a count of 5 adds a note about 2 more.
        var shown = string.Join("، ", names.Take(3).Select(n => $"«{n}»"))
                  + (count > 3 ? $" و{count - 3} غيرها" : string.Empty);
        // A count of exactly 1 selects the singular header; every other count, zero included, gets
        // the plural one.
        var head = count == 1 ? $"صنفٌ بلا عدد: {shown}." : $"{count} أصناف بلا عدد: {shown}.";
        return head + "\nاكتب العدد المعدود لكل صنف (0 إن كان الرفّ فارغاً) ثم اضغط «إدراج» — الفراغ لا يُحفظ صفراً.";
    }

    /// <summary>Whether a counted quantity is not a number or beyond <see cref="MaxCount"/>.</summary>
    public static bool CountTooLarge(double quantity) =>
        double.IsNaN(quantity) || double.IsInfinity(quantity) || quantity > MaxCount;

    /// <summary>Refusal text for such a count — names the item when one is known, and says what to check.</summary>
    public static string CountTooLargeText(double quantity, string? productName = null)
    {
        // A null or empty product name leaves the message without a leading name.
        var head = string.IsNullOrEmpty(productName) ? string.Empty : $"«{productName}»: ";
        // NaN and infinities survive rounding in Qty and print as their invariant text; MaxCount
        // prints with thousands separators as 999,999.
        return $"{head}الكمية {Qty(quantity)} أكبر من المعقول (الحدّ {MaxCount.ToString("N0", Inv)}) — راجعها؛ "
             + "لعلّ باركوداً دخل خانة الكمية.";
    }

    /// <summary>A line's counter as a phrase — «عددتَه أنت» for one's own lines, else «عدّه» with the counter's name or the desktop.</summary>
    public static string CounterPhrase(bool mine, string? counterName) =>
        mine ? "عددتَه أنت"
             : "عدّه " + (string.IsNullOrWhiteSpace(counterName) || counterName == "—" ? "الدسكتوب" : counterName);

    /// <summary>
    /// Confirm a batch that recounts lines already counted in this stocktake — lists up to ten of them
    /// with their old and new counts.
    /// </summary>
    public static string RecountBatchConfirmText(IReadOnlyList<(string Name, string Counter, double Old, double New)> lines)
    {
        var sb = new System.Text.StringBuilder();
        // The header counts every line, not just the ones listed below it, and uses singular
        // wording for a single line.
        sb.Append(lines.Count == 1 ? "هذا الصنف عُدّ من قبل في هذا الجرد:\n" : $"{lines.Count} من الأصناف عُدّت من قبل في هذا الجرد:\n");
        // At most ten lines are listed; shorter lists are listed whole.
        foreach (var (name, counter, old, @new) in lines.Take(10))
        {
            sb.Append($"\n• «{name}» {counter}: العدد القديم {Qty(old)} · العدد الجديد {Qty(@new)}");
        }
        // With 13 lines, ten are listed and this tail reports the other 3.
        if (lines.Count > 10) sb.Append($"\n… و{lines.Count - 10} أخرى");
        sb.Append("\n\nهل تريد المتابعة؟ يحلّ الجديد محلّ القديم (يبقى باهتاً في سطره) ويُطابَق فوراً.");
        return sb.ToString();
    }

    /// <summary>
    /// Confirm deleting a line whose applied difference is cancelled with it; what was sold after the count
    /// stays counted.
    /// </summary>
    public static string DeleteCancelConfirmText(string productName, double counted, double liveQuantity, double netApplied) =>
        $"حذف «{productName}» من الجرد يُلغي عدّه ({Qty(counted)}) ويعيد رصيده كما لو لم يُعدّ:\n"
        + $"الرصيد الآن {Qty(liveQuantity)} ⇐ يصير {Qty(AfterApply(liveQuantity, -netApplied))} "
        + $"(فرق العدّ {Signed(netApplied)} يُلغى، وما بيع بعده يبقى محسوباً).\n\nهل تريد المتابعة؟";

    /// <summary>The completion line after deleting a line whose counting had been applied (which was cancelled).</summary>
    public static string CountCancelledText(string productName, double before, double after) =>
        $"حُذف «{productName}» وأُلغي عدّه — عاد رصيده {Qty(after)} (كان {Qty(before)})";

    /// <summary>The confirmation for deleting a line of a closed stocktake, which leaves the balance alone.</summary>
    public static string DeleteAppliedConfirmText(string productName) =>
        $"هل تريد حذف «{productName}» من الجرد؟\n"
        + "الجرد مغلق، وقد طُوبق عدّه على المخزون منذ إغلاقه: الحذف يمحو السطر من السجلّ ولا يغيّر رصيد الصنف.";

    /// <summary>Refusal text for applying a line that no longer matches an inventory item — deleted or merged since the count.</summary>
    public static string GoneFromInventoryText(string productName) =>
        $"«{productName}» لم يعد في المخزون (حُذف أو دُمج) — لا يُطابَق";

    /// <summary>The completion line after a batch was applied.</summary>
    public static string AppliedAllText(int count) =>
        $"تمت مطابقة {count} منتج بنجاح — أُضيف فرق العدّ إلى رصيد كل صنف (ما بيع بعد العدّ بقي محسوباً)";

    /// <summary>The note counting lines skipped because their products are gone; empty when none were.</summary>
    public static string GoneSkippedNote(int skipped) =>
        skipped <= 0 ? string.Empty
                     : $"\nتُرك {skipped} {(skipped == 1 ? "بندٌ لصنفٍ" : "بنود لأصنافٍ")} لم تعد في المخزون (حُذفت أو دُمجت) — لا تُطابَق.";

    /// <summary>The only-gone case: nothing left to apply at all.</summary>
    public static string OnlyGoneLeftText(int skipped) =>
        $"لا بنود تُطابَق: الباقي ({skipped}) لأصنافٍ لم تعد في المخزون (حُذفت أو دُمجت).";

    /// <summary>Refusal text for an item counted twice in the same stocktake.</summary>
    public static string DoubleCountedText(string productName) =>
        $"«{productName}» معدودٌ مرّتين في هذا الجرد — لم يُطابَق شيء. احذف العدّة الزائدة ثم طابق.";
}
