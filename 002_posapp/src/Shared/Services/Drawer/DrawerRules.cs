/*
 * Decides where the cash of a drawer-affecting change lands and builds the Arabic texts around it.
 * Resolve turns an impact plus the dialog's answer into a landing and a drawer user, and
 * PlanShiftMove splits an invoice's move between shifts into impacts. QuestionFor, EffectLine and
 * the label helpers build what the dialog shows before the answer. ToCard, the Late helpers and
 * DifferenceWords render stored DrawerAdjustment rows and shift marks afterwards. Everything is
 * static with no shared state, and money and dates are formatted through DocumentDeleteRules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using pos_app.Models;
using pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Shared.Services.Drawer;

/// <summary>
/// The landing rule for a DRAWER AFFECTING change on a shift:
///   * the affected session is OPEN — the change lands in that shift ("this shift");
///   * the affected session is CLOSED — the cashier is asked: either the money moves now
///     and is counted in the currently open shift (under the line "تعديلات قديمة"), or the
///     change is a correction only, written on the closed shift with no cash moving.
///
/// Drawer-affecting changes unified on it:
///   document delete · payment method change · late add
/// </summary>
public static class DrawerRules
{
    /// <summary>
    /// Fixed texts that QuestionFor copies into every DrawerQuestion; only the yes label varies
    /// with the sign of the delta, so it is a method instead.
    /// </summary>
    public const string YesHint    = "تُحسب في الوردية المفتوحة";
    public const string NoLabel    = "لا، تصحيح فقط";
    public const string NoHint     = "تُكتب على الوردية المغلقة وحدها";
    /// <summary>
    /// DrawerOwnersGateway gives this name to the null-id owner, so a null DrawerUserId in a choice
    /// or default stands for this account.
    /// </summary>
    public const string ManagerName = "مدير النظام";
    /// <summary>The line's Arabic name on adjustment-aware close and archive surfaces.</summary>
    public const string LineLabel   = "تعديلات قديمة";
    public const string LogTitle    = "سجل التغييرات";
    public const string MovedElsewhereLabel = "حُسب في وردية أخرى";
    /// <summary>Tags the change card stamps on each row: which shift the money is in NOW.</summary>
    public const string InShiftTag   = "هذه الوردية";
    /// <summary>
    /// LandingTag returns this for cash-now rows; correction-only rows get no tag at all.
    /// </summary>
    public const string CashNowTag   = "وردية مغلقة · الآن";
    /// <summary>
    /// Brief shows this word instead of a direction for correction-only rows, since no cash moved.
    /// </summary>
    public const string CorrectionBrief = "تصحيح فقط";

    /// <summary>
    /// An impact's landing given ONE CHOICE — the dialog's second question's answer when it
    /// was asked. Pure and static. A choice can only UPGRADE a closed-shift impact to
    /// cash-now; an open-shift impact ignores the choice.
    /// </summary>
    public static (DrawerLanding Landing, int? DrawerUserId) Resolve(DrawerImpact impact, DrawerChoice? choice)
    {
        // A null ClosedShift means the affected session is still open: the change lands there, and
        // any answer, even CashNow, is ignored.
        if (impact.ClosedShift is null) return (DrawerLanding.InShift, impact.OwnerUserId);
        // Only an explicit CashNow answer moves money now, and the drawer then comes from the
        // answer, not the impact; a null id here is the manager's drawer.
        if (choice is { Landing: DrawerLanding.CashNow })
            return (DrawerLanding.CashNow, choice.DrawerUserId);
        // Every other case on a closed shift, including no answer (null choice) or an InShift
        // answer, becomes a correction on the closed shift under the impact's owner; e.g. a closed
        // impact with a null choice gives (CorrectionOnly, owner).
        return (DrawerLanding.CorrectionOnly, impact.OwnerUserId);
    }
    /// <summary>The amount, magnitude only: the drawer question names the amount and the
    /// verb says in/out, so the sign belongs to the verb, not to a payment-shaped figure.</summary>
    public static string Amount(decimal delta) => DocumentDeleteRules.Money(Math.Abs(delta));

    /// <summary>What kind of record changed, in the alert's words.</summary>
    public static string Title(string documentType)
        => documentType switch
        {
            "Sale"            => "فاتورة البيع",
            "SaleReturn"      => "مرتجع البيع",
            "Purchase"        => "فاتورة الشراء",
            "PurchaseReturn"  => "مرتجع الشراء",
            "CustomerPayment" => "السداد",
            "CustomerOldDebt" => "الدين القديم",
            "SupplierPayment" => "سداد المورد",
            "Expense"         => "المصروف",
            _                 => "الحركة",
        };

    /// <summary>The document type of one deletion. A customer ledger entry reads as the
    /// payment it IS when its ledger type is a payment, otherwise as the old debt; a
    /// supplier entry is the supplier payment.</summary>
    public static string DocTypeOf(string deletedKind, string ledgerType = null)
        => deletedKind switch
        {
            "CustomerEntry" when DocumentDeleteRules.IsPayment(ledgerType) => "CustomerPayment",
            "CustomerEntry" => "CustomerOldDebt",
            "SupplierEntry" => "SupplierPayment",
            _               => deletedKind,
        };

    /// <summary>The alert's noun for the kind.</summary>
    private static string Noun(string documentType) => documentType switch
    { "Sale" or "Purchase" => "هذه الفاتورة", "SaleReturn" or "PurchaseReturn" => "هذا المرتجع",
      "Expense" => "هذا المصروف", _ => "هذه الحركة" };

    /// <summary>"هذه الفاتورة من وردية أُغلقت يوم … الساعة …" — the CLOSED shift's close
    /// time (names the shift the correction still adjusts), never the current time.</summary>
    public static string Caption(string documentType, DateTime closedAt)
        => Noun(documentType)
           + " من وردية أُغلقت يوم " + DocumentDeleteRules.Day(closedAt)
           + " الساعة " + DocumentDeleteRules.Clock(closedAt);

    /// <summary>The amount is named in the question too: a bare Yes/No gives no decision
    /// support — the verb and the amount together do.</summary>
    public static string Question(decimal delta)
        => delta < 0
           ? "هل ستُخرج " + Amount(delta) + " من الدرج الآن؟"
           : "هل ستستلم " + Amount(delta) + " في الدرج الآن؟";

    /// <summary>The affirmative's own words: taking the money out or receiving it now.</summary>
    public static string YesLabel(decimal delta)
        => delta < 0
           ? "نعم، أُخرجها الآن"
           : "نعم، أستلمها الآن";

    /// <summary>
    /// The drawer question's content: asked only when the change needs a choice (it
    /// touches a CLOSED shift) — the dialog's Yes/No names the amount and the verb; the
    /// radio, over the named owners, names the drawer. The default owner is the impact's
    /// owner when listed (or when there is no list), otherwise the first owner.
    /// Returning null means "no second question".
    /// </summary>
    public static DrawerQuestion? QuestionFor(DrawerImpact impact, string documentType,
                                              IReadOnlyList<DrawerOwner>? owners = null)
    {
        // When the impact needs no choice the caller gets null and no drawer question is shown.
        if (!impact.NeedsChoice) return null;
        // A null owners list is treated as empty, so AsksDrawer is false and the impact's owner
        // becomes the default.
        var all = owners ?? Array.Empty<DrawerOwner>();
        // Example: with owners [5, 7, manager null], impact owner 7 gives default 7, owner 9 (not
        // listed) gives 5, the first owner, and owner null matches the manager row and stays null.
        var defaultId = all.Count == 0 || all.Any(o => o.UserId == impact.OwnerUserId)
            ? impact.OwnerUserId : all[0].UserId;
        // The ! on ClosedShift relies on NeedsChoice being true only for impacts with a closed
        // shift; the caption then names that shift's close time.
        return new DrawerQuestion(
            Caption(documentType, impact.ClosedShift!.ClosedAt),
            Question(impact.Delta), YesLabel(impact.Delta),
            YesHint, NoLabel, NoHint, all, defaultId);
    }

    /// <summary>
    /// The effect sentence under the alert. Pure and static — the dialog renders it,
    /// tests read it verbatim.
    ///
    /// The delta's sign is the DRAWER's view: negative = cash leaves the drawer
    /// ("يخرج"), otherwise cash comes into it ("يدخل"). A cash-now landing names the open
    /// shift and, when given, the drawer; any other landing is a correction only, naming
    /// the closed shift's day when known.</summary>
    public static string EffectLine(DrawerImpact impact, DrawerLanding landing,
                                    string? drawerName = null)
    {
        // Only a cash-now landing describes moving cash; InShift and CorrectionOnly both fall
        // through to the correction sentence below.
        if (landing == DrawerLanding.CashNow)
        {
            // The sign picks the verb (out for negative, in otherwise, zero included); Amount
            // drops the sign, so the figure shown is never negative.
            var cash = impact.Delta < 0
                ? $"يخرج {Amount(impact.Delta)} من الدرج الآن ويُحسب في الوردية المفتوحة"
                : $"يدخل {Amount(impact.Delta)} الدرج الآن ويُحسب في الوردية المفتوحة";
            // A blank or whitespace drawer name leaves out the drawer part; a given name is
            // trimmed before it is appended.
            return string.IsNullOrWhiteSpace(drawerName) ? cash : cash + " — درج " + drawerName.Trim();
        }
        // The close time comes from the impact's closed shift; with no shift there is no day to
        // name, so the dayless sentence is used.
        var closedAt = ClosedAt(impact.ClosedShift);
        if (closedAt is not { } date) return "تصحيحٌ على وردية مغلقة: لا مال يتحرّك الآن، والوردية المفتوحة لا تتغيّر";
        return "تصحيحٌ على وردية أُغلقت يوم " + DocumentDeleteRules.Day(date)
               + ": لا مال يتحرّك الآن، والوردية المفتوحة لا تتغيّر";
    }

    private static DateTime? ClosedAt(ClosedShiftRef? shift) => shift?.ClosedAt;

    /// <summary>An invoice changing shifts: the impacts reverting it from the old shift and
    /// applying it to the new one, each only where that shift is closed and the amount is
    /// non-zero. Pure; the write executor applies it.</summary>
    public static ShiftMove PlanShiftMove(decimal cashOld, decimal cashNew, decimal pinned,
                                          int? owner, DateTime oldDate, DateTime newDate,
                                          ClosedShiftRef? oldShift, ClosedShiftRef? newShift)
    {
        // The same session on both sides means the invoice does not change shifts; this also holds
        // when both refs are null (two open shifts), because the null ids compare equal, so
        // nothing is planned.
        if (oldShift?.SessionId == newShift?.SessionId) return ShiftMove.None;
        // back is the pinned amount, counted only when the old shift is closed; with an open old
        // shift nothing is treated as pinned.
        decimal back = oldShift is not null ? pinned : 0m;
        // changeImpact is non-zero only when exactly one side is closed: an open old shift gives
        // -cashOld, an open new shift gives cashNew - back, and two closed shifts give 0.
        decimal changeImpact = oldShift is null ? -cashOld : newShift is null ? cashNew - back : 0m;
        // Worked example, cashOld 100, cashNew 120, pinned 30, both shifts closed: back 30, Revert
        // -70 on the old shift, Apply +90 on the new, RevertChange -30, ApplyChange +30,
        // ChangeImpact 0, DirectCash 30. With the new shift open instead: Revert -70, RevertChange
        // -30, both Apply entries null, ChangeImpact 90.
        return new ShiftMove(
            Out:        At(oldShift, -(cashOld - back), oldDate),
            In:         At(newShift, cashNew - back, newDate),
            PinnedOut:  At(oldShift, -back, oldDate),
            PinnedIn:   At(newShift, back, newDate),
            OpenChange: changeImpact,
            Pinned:     back);

        // Builds an impact only for a closed shift and a non-zero delta; otherwise the slot is
        // null, which drops open shifts and zero amounts from the plan. Every impact carries the
        // same owner.
        DrawerImpact? At(ClosedShiftRef? shift, decimal delta, DateTime date)
            => shift is not null && delta != 0m ? new DrawerImpact(delta, owner, date, shift) : null;
    }

    /// <summary>The late add's summary line ("سُجّل بتاريخ …"): the day, the amount and,
    /// when known, the payment method.</summary>
    public static string LateSummary(DateTime date, decimal total, string? paymentMethod)
        => "سُجّل بتاريخ " + DocumentDeleteRules.Day(date) + " — المبلغ "
           + DocumentDeleteRules.Money(total)
           + (string.IsNullOrWhiteSpace(paymentMethod) ? "" : " — " + paymentMethod);

    /// <summary>The late add's effect text: the kind and its day, then the cash received
    /// or paid.</summary>
    public static string LateText(string documentType, DateTime date, decimal cash)
        => $"{Title(documentType)} بتاريخ {DocumentDeleteRules.Day(date)}\n"
           + $"{(cash > 0m ? "المستلَم نقداً" : "المدفوع نقداً")}: {DocumentDeleteRules.Money(Math.Abs(cash))}";

    /// <summary>The deletion's line ("تاريخه … — المبلغ …"): the day, the amount and,
    /// when known, the payment method.</summary>
    public static string DeletedSummary(DateTime date, decimal total, string? paymentMethod)
        => "تاريخه " + DocumentDeleteRules.Day(date) + " — المبلغ " + DocumentDeleteRules.Money(total)
           + (string.IsNullOrWhiteSpace(paymentMethod) ? "" : " — " + paymentMethod);

    /// <summary>Which way the cash went: "خرج" for a negative amount, "دخل" otherwise
    /// (a zero amount reads as in).</summary>
    public static string Moved(decimal amount)
        => amount < 0m ? "خرج " + Amount(amount) : "دخل " + Amount(amount);

    /// <summary>The kind chip word: an addition is not an "edit".</summary>
    public static string KindBadge(string changeKind) => changeKind switch
    {
        "Delete"  => "حذف",
        "Payment" => "طريقة الدفع",
        "LateAdd" => "تاريخ سابق",
        _         => "تعديل",
    };
    /// <summary>The landing's tag word — the cash adjustments' own words, now on the change card.</summary>
    public static string? LandingTag(DrawerLanding landing) => landing switch
    {
        DrawerLanding.InShift  => InShiftTag,
        DrawerLanding.CashNow  => CashNowTag,
        _                      => null,
    };
    /// <summary>The entry's amount brief: direction by SIGN, or the correction word.</summary>
    public static string Brief(DrawerAdjustment row)
        => row.Landing == DrawerLanding.CorrectionOnly ? CorrectionBrief : Moved(row.Amount);
    /// <summary>The landing's sentence with its amount.</summary>
    public static string LandingLine(DrawerAdjustment row) => row.Landing switch
    {
        DrawerLanding.InShift  => "المتوقع " + (row.Amount < 0m ? "نقص" : "زاد")
                                  + " " + Amount(row.Amount) + " في هذه الوردية",
        DrawerLanding.CashNow  => "من وردية مغلقة · "
                                  + (row.Amount < 0m ? "خرج " + Amount(row.Amount) + " من الدرج" : "دخل " + Amount(row.Amount) + " إلى الدرج")
                                  + " · في سطر «" + LineLabel + "»",
        _                       => "لا مال تحرك · متوقع الوردية المغلقة " + (row.Amount < 0m ? "ينقص" : "يزيد") + " " + Amount(row.Amount),
    };
    /// <summary>Adapter for the shared change-presentation engine. A correction-only row
    /// carries no tone; it is the explicit audit record.</summary>
    public static pos_app.Shared.Services.DocumentChanges.DocumentChange ToCard(DrawerAdjustment row)
        => ToCard(row, null);
    /// <summary>
    /// Builds the card from one stored adjustment; a non-blank sessionLabel replaces the landing
    /// tag, and the one-argument overload passes null so the landing tag is used.
    /// </summary>
    public static pos_app.Shared.Services.DocumentChanges.DocumentChange ToCard(DrawerAdjustment row, string? sessionLabel)
    {
        var lines = new List<string>();
        // The row's own summary, trimmed, comes first when present, so Lines holds one or two
        // entries with the landing sentence last.
        if (!string.IsNullOrWhiteSpace(row.Summary)) lines.Add(row.Summary.Trim());
        lines.Add(LandingLine(row));
        // audit is true for InShift and CashNow rows, and only those rows get a tone.
        bool audit = row.Landing != DrawerLanding.CorrectionOnly;
        // The same brief fills both Summary and BriefText.
        var brief = Brief(row);
        // A correction-only row with no session label gets a null tag, which becomes an empty Tags
        // list below.
        var tag = string.IsNullOrWhiteSpace(sessionLabel) ? LandingTag(row.Landing) : sessionLabel.Trim();
        // BriefTone is 0 for correction rows or a zero amount, otherwise +1 for money in and -1
        // for money out; e.g. a CashNow row of -550 gives -1, while a CorrectionOnly row of -550
        // gives 0.
        return new pos_app.Shared.Services.DocumentChanges.DocumentChange
        {
            IsDelete = row.ChangeKind == "Delete", BadgeText = KindBadge(row.ChangeKind),
            Kind = row.DocumentType, Number = row.DocumentNumber, Title = Title(row.DocumentType),
            At = row.CreatedAt, User = pos_app.Shared.Services.DocumentChanges.DocumentChangeRules.UserOf(row.PerformedByName),
            PartyName = row.PartyName, DocumentDate = row.DocumentDate,
            Summary = brief,
            Lines = lines,
            Key = new pos_app.Shared.Services.DocumentChanges.ChangeKey('R', row.Id, row.CreatedAt),
            BriefText = brief,
            BriefTone = !audit || row.Amount == 0 ? 0 : row.Amount > 0 ? 1 : -1,
            Tags = tag != null ? new List<string> { tag } : new List<string>(),
        };
    }

    /// <summary>The signed brief: "−550.00" / "+550.00"; a zero amount carries no sign.</summary>
    public static string Signed(decimal amount)
        => (amount < 0 ? "−" : amount > 0 ? "+" : "") + Amount(amount);

    /// <summary>The footer naming the line's signed total. Null while no row landed as
    /// cash-now (no footer).</summary>
    public static string? NinthLineFooter(IEnumerable<DrawerAdjustment> rows, decimal ninthLine)
        => rows.Any(r => r.Landing == DrawerLanding.CashNow)
           ? "سطر «" + LineLabel + "»: " + Signed(ninthLine) : null;

    /// <summary>The aggregate chip word — "تغييرات 2": the mark's total, in invariant
    /// digits whatever the culture.</summary>
    public static string LateChip(LateChangeMark mark)
        => "تغييرات " + mark.Total.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The detail sheet's title with the count in Arabic inflection:
    /// "تغيير واحد" / "تغييران" / "3 تغييرات" / "11 تغييرا".</summary>
    public static string LateTitle(int count)
        => "بعد الإغلاق: " + count switch
        {
            1    => "تغيير واحد",
            2    => "تغييران",
            > 10 => $"{count} تغييرا",
            _    => $"{count} تغييرات",
        };
    /// <summary>
    /// The reason line. The two facts the chip unions are, separately: a CORRECTION touched
    /// the shift after its close, and a document was recorded or edited with a date inside
    /// the shift.
    /// </summary>
    public static string LateReason(bool hasCorrection, bool hasUndocumented)
    {
        // The combined sentence needs both flags; this check comes first because the conditional
        // below only picks one of the two single reasons.
        if (hasUndocumented && hasCorrection)
            return "(تصحيح بعد الإغلاق، ومستند سجّل أو عدّل بتاريخ داخل الوردية)";
        // When neither flag is set the conditional returns the document reason, since
        // hasCorrection is false.
        return hasCorrection
            ? "(تصحيح بعد الإغلاق)"
            : "(مستند سجّل أو عدّل بتاريخ داخل الوردية)";
    }
    /// <summary>
    /// The settlement difference in words: "مطابق" when it rounds to zero, otherwise a
    /// surplus ("فائض") or a shortage ("عجز") with its amount.
    /// </summary>
    public static string DifferenceWords(decimal difference)
        => Math.Round(difference, 2) == 0m ? "مطابق"
           : difference > 0m ? "فائض " + DocumentDeleteRules.Money(difference)
           : "عجز " + DocumentDeleteRules.Money(-difference);
}
