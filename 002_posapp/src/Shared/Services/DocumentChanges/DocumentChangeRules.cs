/*
 * Turns audit records into display data for the change-history page and writes nothing except the
 * edit flags on rows. KindOf maps an audit action and entity to a document kind, and Mark flags
 * visible rows from ChangeMarks.Edits. FromDeleted builds a DocumentChange from a deletion
 * snapshot, and FromEdit builds one from an edit's Details text, trying a document-edit record
 * before a purchase-edit record. Strip reads the same marks, the shown rows and the
 * deleted-document map to count edited, deleted, moved and older changes and to collect their
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Shared.Services.DocumentEdit;
using pos_app.Shared.Services.PurchaseEdit;

namespace pos_app.Shared.Services.DocumentChanges;

/// <summary>
/// قواعد صفحة سجل التغيّرات: بناء صفوف المستندات المعدَّلة والمحذوفة،
/// وعناوينها وتوقيتها وتلميحاتها، وأعداد شريط التغيّرات. لا كتابة فيها.
/// </summary>
public static class DocumentChangeRules
{
    /// <summary>اسم الفاعل حين لا يُعرف المستخدم.</summary>
    public const string DefaultUser = "مدير النظام";

    /// <summary>
    /// نوع المستند من (Action, EntityType) وحدهما. null لعمليةٍ/كيانٍ لا يقودان إلى مستند.
    /// </summary>
    public static string? KindOf(string action, string entityType)
    {
        // A purchase edit always yields Purchase, whatever the entity type is, so it never reaches
        // the search below.
        if (action == "PurchaseEdit")
            return "Purchase";
        if (action != "DocumentEdit") return null;
        // The first kind in AllKinds whose audit entity equals entityType wins, so if two kinds
        // shared an entity name, the earlier one in the array would be returned.
        foreach (string behaviorKind in AllKinds)
            if (DocumentEditService.AuditEntity(behaviorKind) == entityType)
                return behaviorKind;
        return null;
    }

    /// <summary>
    /// عنوان المستند في الرأس. الحركة الواحدة في حسابٍ ليست مستنداً فلها عنوانها.
    /// </summary>
    public static string TitleOf(string kind) => kind switch
    {
        "CustomerEntry" => "حركةً في حساب زبون",
        "SupplierEntry" => "حركةً في حساب مورد",
        _ => DocumentDeleteRules.Title(kind, null),
    };

    /// <summary>العنوان المستعمل في السجل: حركات الحسابات تُسمّى «الحركة».</summary>
    public static string TitleForLog(string kind) =>
        kind is "CustomerEntry" or "SupplierEntry" ? "الحركة" : DocumentDeleteRules.Title(kind, null);

    /// <summary>
    /// التوقيت — اليوم والأمس كلمتان، ما قبلهما تاريخ قصير.
    /// </summary>
    public static string When(DateTime at, DateTime now)
    {
        // Only calendar dates are compared, so the time of day of now does not matter. For
        // example, with now on Tuesday at 09:00 and at on Monday at 23:50, the result is the
        // yesterday word plus the clock. Any date in the future, or two or more days back, gets
        // the short day form.
        string clock = DocumentDeleteRules.Clock(at);
        if (at.Date == now.Date) return "اليوم " + clock;
        if (at.Date == now.Date.AddDays(-1)) return "أمس " + clock;
        return DocumentDeleteRules.Day(at) + " " + clock;
    }

    /// <summary>
    /// اسم الفاعل، أو المدير حين يكون فارغاً.
    /// </summary>
    public static string UserOf(string? user)
        => string.IsNullOrWhiteSpace(user) ? DefaultUser : user.Trim();

    /// <summary>
    /// يسِم الصفوف غير المحذوفة التي عُدّلت، بمفتاح رقم المستند.
    /// آخر عملية هي المعروضة في التلميح، وتلميحٌ واحد لكلّ صف.
    /// </summary>
    public static void Mark(
        IEnumerable<IChangeMarkedRow> rows, ChangeMarks marks)
    {
        // Edits are grouped by document number using ordinal comparison, so numbers that differ
        // only in case stay apart. Each group is sorted newest first, with ties on At broken by
        // the higher AuditId, so edits[0] is always the latest edit.
        Dictionary<string, List<EditMark>> byNumber = marks.Edits
            .GroupBy(e => e.Number, StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(e => e.At).ThenByDescending(e => e.AuditId).ToList(),
                StringComparer.Ordinal);
        // Every row is written on both branches, so marks left from an earlier call are cleared. A
        // deleted row is never marked, even when its number has edits.
        foreach (IChangeMarkedRow row in rows)
            if (!row.IsDeleted && byNumber.TryGetValue(row.ChangeNumber, out List<EditMark>? edits))
            {
                row.IsEdited = true;
                // The count includes every edit recorded for that number, while the time and user
                // come from the newest edit only.
                row.EditedTip = EditedTip(edits.Count, edits[0].At, edits[0].User);
            }
            else
            {
                row.IsEdited = false;
                row.EditedTip = string.Empty;
            }
    }

    /// <summary>تلميح [عُدّل] — «عُدّل مرّتين … آخرها …».</summary>
    public static string EditedTip(int count, DateTime lastAt, string? lastUser)
    {
        // Counts of 1 and 2 have their own words, 3 to 10 use the plural form, and 11 or more use
        // the singular form. A count of zero or less also falls into the <= 10 branch, so 0
        // produces the 3–10 wording.
        string word = count switch
        {
            1 => "عُدّل مرّةً واحدة",
            2 => "عُدّل مرّتين",
            <= 10 => $"عُدّل {count} مرّات",
            _ => $"عُدّل {count} مرّة",
        };
        string last = $"يوم {DocumentDeleteRules.Day(lastAt)} الساعة "
                      + DocumentDeleteRules.Clock(lastAt) + " (" + UserOf(lastUser) + ")";
        // The word meaning "the last of them" is left out only when there was a single edit.
        return $"{word} — {(count == 1 ? "" : "آخرها ")}{last} — اضغط لعرض ما تغيّر";
    }

    /// <summary>
    /// صفٌّ من لقطة الحذف: الملخّص والأصناف والملاحظات والآثار والتنبيهات.
    /// </summary>
    public static DocumentChange FromDeleted(
        DeletedDocumentInfo info)
    {
        // Builds the summary as parts joined by " — ". The kind decides which amount label is
        // used.
        DeletedDocumentSnapshot s = info.Snapshot;
        bool transfer = s.Kind == "StockTransfer";

        // The document date always comes first in the summary.
        List<string> bits = ["بتاريخ " + DocumentDeleteRules.Day(s.Date)];
        if (transfer)
        {
            // For a stock transfer, the transfer type and branch are added only when they are not
            // blank. The goods value is always added.
            if (!string.IsNullOrWhiteSpace(s.TransferType)) bits.Add(s.TransferType!);
            if (!string.IsNullOrWhiteSpace(s.BranchName)) bits.Add("الفرع: " + s.BranchName);
            bits.Add("قيمة البضاعة " + DocumentDeleteRules.Money(s.Total));
        }
        else if (s.Kind == "DamagedGoods")
            bits.Add("قيمة الخسارة " + DocumentDeleteRules.Money(s.Total));
        else
        {
            // For all other kinds except damaged goods, the payment wording appears only when a
            // method is recorded. The amount is always shown.
            if (!string.IsNullOrWhiteSpace(s.PaymentMethod))
                bits.Add(DocumentEditPlanner.MethodWords(s.PaymentMethod, s.ServiceName));
            bits.Add("المبلغ " + DocumentDeleteRules.Money(s.Total));
        }

        List<string> details = [];
        if (s.Lines.Count > 0)
        {
            // At most five items are listed. For example, with 8 lines, five names are shown,
            // followed by a tail saying "and 3 others".
            const int shown = 5;
            string lines = string.Join(
                " · ",
                s.Lines.Take(shown).Select(l =>
                    l.Name + " " + DocumentLineRule.ShowQuantity(l.Quantity)));
            details.Add("الأصناف: " + lines
                        + (s.Lines.Count > shown ? $" · و{s.Lines.Count - shown} أخرى" : ""));
        }
        if (!string.IsNullOrWhiteSpace(s.Notes))
            details.Add("الملاحظات: " + s.Notes!.Trim());
        // Snapshot effects come after the items and notes, in the snapshot's own order.
        details.AddRange(s.Effects);

        return new DocumentChange
        {
            IsDelete = true,
            Kind = info.Kind,
            Number = info.Number,
            Title = DocumentDeleteRules.Title(info.Kind, s.Ledger.FirstOrDefault()?.Type),
            At = info.DeletedAt,
            User = UserOf(info.DeletedByName),
            PartyName = s.PartyName,
            Summary = string.Join(" — ", bits),
            Lines = details,
            Warnings = [.. s.Warnings],
            Key = new ChangeKey('D', info.ArchiveId, info.DeletedAt),
            NewTotal = s.Total,
            AreaLabels = DocumentDeleteRules.AreaLabels(s)
        };
    }

    /// <summary>
    /// صفٌّ من عملية تعديلٍ: التفاصيل من سجلّ التعديل (Details) — سجلّ مستندٍ
    /// أولاً، ثمّ سجلّ مشتريات. ما لا يُقرأ يُسمّى «تعديلٌ موثَّق».
    /// </summary>
    public static DocumentChange FromEdit(
        EditMark mark, string details)
    {
        // When the document-edit record parses, it is used and the method returns inside this
        // branch. Otherwise the purchase-edit parse below runs, and if that also fails, a fixed
        // unreadable-edit summary is shown.
        DocumentEditRecord? eb = DocumentEditPlanner.TryParseRecord(details);
        if (eb is not null)
        {
            // Null Changes or Areas are treated as empty, and areas with blank text are dropped
            // before labels are built.
            List<string> fb = [.. eb.Changes ?? []];
            List<AreaEffect> fa = [.. eb.Areas?.Where(a => a is not null && !string.IsNullOrWhiteSpace(a.Text)) ?? []];
            // Chips come from the areas first and then from the change lines, and
            // ChangeLogRules.Ordered combines them.
            List<string> fw = ChangeLogRules.Ordered([
                .. fa.Select(ChangeLogRules.LabelOf),
                .. ChangeLogRules.LabelsFromLines(fb)]);
            string summary = eb.Summary;
            string? badge = null;
            // سطور الأثر التي تكرّر أثراً مسجّلاً تُحذف من التفاصيل.
            if (fa.Count > 0)
            {
                // This runs only when some area was recorded. An area line starting with "د" is
                // dropped when a party area exists, and any other area line is dropped when a
                // drawer area exists. Lines that are not area lines are always kept.
                fb = fb.Where(c =>
                {
                    if (!DocumentEditPlanner.IsAreaLine(c)) return true;
                    return c.StartsWith("د", StringComparison.Ordinal)
                        ? !fa.Any(a => a.Area == "party")
                        : !fa.Any(a => a.Area == "drawer");
                }).ToList();
                // For a payment-only edit, the payment line moves out of the details into the
                // header, with a badge and the new total.
                string? payment = eb.PaymentOnly ? DocumentEditPlanner.PaymentLine(fb) : null;
                if (payment is not null)
                {
                    badge = "طريقة الدفع";
                    summary = Shorten(payment) + " — المبلغ " + DocumentDeleteRules.Money(eb.NewTotal);
                    fb.Remove(payment);
                }
            }
            // The date and owner checks run after the payment check, so a matching date line
            // replaces the payment badge and summary.
            if (eb.Focus == "Date")
            {
                string? dateLine = DocumentEditPlanner.DateLineOf(fb);
                if (dateLine is not null)
                {
                    badge = "التاريخ";
                    summary = Shorten(dateLine);
                    fb.Remove(dateLine);
                }
            }
            if (eb.Focus == "Owner")
            {
                string? moveLine = DocumentEditPlanner.MoveLineOf(fb);
                if (moveLine is not null)
                {
                    // The badge is the customer word when the move line starts with it, and the
                    // supplier word for any other move line.
                    badge = moveLine.StartsWith("الزبون", StringComparison.Ordinal) ? "الزبون" : "المورد";
                    summary = Shorten(moveLine);
                    fb.Remove(moveLine);
                }
            }
            // Number and Title come from the record unless they are blank. PartyName prefers the
            // moved-to party, then the attached party, then the party from before the edit.
            return new DocumentChange
            {
                Kind = mark.Kind,
                Number = string.IsNullOrWhiteSpace(eb.Number) ? mark.Number : eb.Number,
                Title = string.IsNullOrWhiteSpace(eb.Title)
                    ? TitleOf(mark.Kind) : eb.Title,
                At = mark.At,
                User = UserOf(mark.User),
                PartyName = eb.MovedToPartyName ?? eb.AttachPartyName ?? eb.Before?.PartyName,
                DocumentDate = eb.Before?.Date is { } fbd && fbd != default ? fbd : null,
                NewDocumentDate = eb.NewDate,
                Summary = summary,
                BadgeText = badge,
                Lines = fb,
                Warnings = [.. eb.Warnings ?? []],
                Areas = fa,
                Key = mark.Key,
                OldTotal = eb.OldTotal,
                NewTotal = eb.NewTotal,
                AreaLabels = fw
            };
        }
        // This is the purchase path. From here on, rec may be null, and every use of it guards for
        // that.
        PurchaseEditRecord? rec = PurchaseEditPlanner.TryParseRecord(details);
        List<string> changeLines =
            [.. rec?.Changes ?? []];
        List<AreaEffect> areas = rec is null
            ? []
            : EditAreaRules.FromPurchaseRecord(rec);
        List<string> chips = rec is null
            ? []
            : ChangeLogRules.Ordered([
                .. areas.Select(ChangeLogRules.LabelOf),
                .. ChangeLogRules.LabelsFromPurchase(rec),
                .. ChangeLogRules.LabelsFromLines(changeLines)]);
        // When rec is null, there are no lines, areas or chips, and this fixed summary is what the
        // user sees.
        string summary2 = rec?.Summary ?? "تعديلٌ موثَّق — تفاصيله لا تُقرأ";
        string? badge2 = null;
        if (rec?.Focus == "Date")
        {
            string? dateLine = DocumentEditPlanner.DateLineOf(changeLines);
            if (dateLine is not null)
            {
                badge2 = "التاريخ";
                summary2 = Shorten(dateLine);
                changeLines.Remove(dateLine);
            }
        }
        // When the purchase moved to another supplier, lines starting with the supplier-debt
        // prefix are removed. This happens before the owner move line is looked up.
        if (rec?.MovedToSupplier is not null)
            changeLines.RemoveAll(l => l.StartsWith("دينك للمورد «", StringComparison.Ordinal));
        if (rec?.Focus == "Owner")
        {
            string? moveLine = DocumentEditPlanner.MoveLineOf(changeLines);
            if (moveLine is not null)
            {
                badge2 = "المورد";
                summary2 = Shorten(moveLine);
                changeLines.Remove(moveLine);
            }
        }
        // In this path, Number and Title always come from the mark. The totals come from the
        // record's Before and After snapshots and stay null when rec is null.
        return new DocumentChange
        {
            Kind = mark.Kind,
            Number = mark.Number,
            Title = TitleOf(mark.Kind),
            At = mark.At,
            User = UserOf(mark.User),
            DocumentDate = rec?.OldDate,
            NewDocumentDate = rec?.NewDate,
            BadgeText = badge2,
            Summary = summary2,
            Lines = changeLines,
            Warnings = [.. rec?.Warnings ?? []],
            Areas = areas,
            Key = mark.Key,
            OldTotal = rec?.Before?.Total,
            NewTotal = rec?.After?.Total,
            AreaLabels = chips
        };
    }

    /// <summary>يُسقط ما قبل « من » من السطر للرأس، وإلا يعيده كما هو.</summary>
    private static string Shorten(string paymentLine)
    {
        // The check is at > 0, so a line that begins with " من " is returned unchanged. Otherwise
        // the text from "من" onward is kept; for example, "X من Y" becomes "من Y".
        int at = paymentLine.IndexOf(" من ", StringComparison.Ordinal);
        return at > 0 ? paymentLine[(at + 1)..] : paymentLine;
    }

    /// <summary>
    /// شريط التغيّرات وأعداده: المعدَّل والمحذوف والمنقول الظاهر في الصفحة،
    /// وما هو خارجها (الأقدم) حين يُطلب عدّه. ما مُسّ مرّتين عدٌّ واحد.
    /// </summary>
    public static ChangeStripData Strip(
        ChangeMarks marks, IReadOnlyCollection<IChangeMarkedRow> shown,
        IReadOnlyCollection<string> loadedNumbers,
        IReadOnlyDictionary<int, DeletedDocumentInfo> deleted,
        bool countOlder,
        IReadOnlyCollection<string>? olderKinds = null,
        Func<ChangeKey, bool>? isUnread = null)
    {
        // Holds the numbers of live rows on the page. Edits matching these are the ones counted as
        // edited.
        HashSet<string> liveShown = shown
            .Where(r => !r.IsDeleted).Select(r => r.ChangeNumber).ToHashSet(StringComparer.Ordinal);
        // A positive DeletedArchiveId marks a deleted row and a negative one marks a moved row.
        // Ids missing from deleted are ignored, and the HashSet collapses repeated rows.
        List<DeletedDocumentInfo> deletedShown = shown
            .Where(r => r.IsDeleted && r.DeletedArchiveId > 0)
            .Select(r => r.DeletedArchiveId).ToHashSet()
            .Where(deleted.ContainsKey).Select(id => deleted[id]).ToList();
        HashSet<string> deletedShownNumbers = deletedShown
            .Select(i => i.Number).ToHashSet(StringComparer.Ordinal);
        List<DeletedDocumentInfo> movedShown = shown
            .Where(r => r.IsDeleted && r.DeletedArchiveId < 0)
            .Select(r => r.DeletedArchiveId).ToHashSet()
            .Where(deleted.ContainsKey).Select(id => deleted[id]).ToList();
        // Moved documents' numbers are added here so that edits to them count as visible and their
        // keys are collected.
        foreach (DeletedDocumentInfo mi in movedShown)
            deletedShownNumbers.Add(mi.Number);
        List<EditMark> visibleEdits = marks.Edits.Where(e =>
            liveShown.Contains(e.Number)
            || deletedShownNumbers.Contains(e.Number)).ToList();
        // Only live rows count toward EditedCount, and each distinct number counts once, however
        // many edits it has. Edits to deleted or moved documents still contribute keys.
        HashSet<string> editedNumbers = visibleEdits
            .Where(e => liveShown.Contains(e.Number)).Select(e => e.Number).ToHashSet(StringComparer.Ordinal);
        int editedCount = editedNumbers.Count;
        List<EditMark> olderEdits = [];
        List<DeleteMark> olderDeletes = [];
        // A period exists when either bound is set, and one open end is allowed.
        bool period = marks.From.HasValue || marks.To.HasValue;
        // Older changes are counted only when asked for and when there is a period or an unread
        // test to pick them by.
        if (countOlder && (period || isUnread is not null))
        {
            // Known numbers are the loaded numbers, or the live shown numbers when none are
            // passed, plus every number in deleted. Edits to these are never counted as older.
            HashSet<string> known = new(loadedNumbers ?? liveShown, StringComparer.Ordinal);
            foreach (DeletedDocumentInfo d in deleted.Values) known.Add(d.Number);
            // An older edit must pass the kind filter, be unknown, and either fall inside the
            // period or be unread.
            olderEdits = [.. marks.Edits.Where(e =>
                (olderKinds is null || olderKinds.Contains(e.Kind))
                && !known.Contains(e.Number)
                && ((period && InPeriod(e.At, marks.From, marks.To))
                    || (isUnread is not null && isUnread(e.Key))))];
            // In-period deletions are combined with recent ones, skipping archive ids already
            // taken. A deletion is kept when it is not in deleted and either falls in the period
            // with its document date outside the period, or is unread.
            HashSet<int> inPeriod = marks.DeletedInPeriod
                .Select(d => d.ArchiveId).ToHashSet();
            olderDeletes = [.. marks.DeletedInPeriod.Concat(marks.DeletedRecent
                    .Where(d => !inPeriod.Contains(d.ArchiveId)))
                .Where(d => (olderKinds is null || olderKinds.Contains(d.Kind))
                    && !deleted.ContainsKey(d.ArchiveId)
                    && ((period && inPeriod.Contains(d.ArchiveId)
                            && !InPeriod(d.DocumentDate, marks.From, marks.To))
                        || (isUnread is not null && isUnread(d.Key))))
                .GroupBy(d => d.ArchiveId).Select(g => g.First())];
        }
        // Counts distinct kind|number pairs, so an edit and a deletion of the same sale count as
        // one.
        int olderCount = olderEdits.Select(e => e.Kind + "|" + e.Number)
            .Concat(olderDeletes.Select(d => d.Kind + "|" + d.Number))
            .Distinct(StringComparer.Ordinal).Count();
        // Keys are deduplicated by stream and id, keeping the first occurrence, so the same change
        // is never listed twice.
        List<ChangeKey> strippedKeys =
        [
            .. visibleEdits.Concat(olderEdits).Select(e => e.Key)
                .Concat(deletedShown.Select(i => new ChangeKey('D', i.ArchiveId, i.DeletedAt)))
                .Concat(olderDeletes.Select(d => d.Key))
                .GroupBy(k => (k.Stream, k.Id)).Select(g => g.First())
        ];
        // EditedRows and DeletedRows count rows rather than documents, so they can be larger than
        // EditedCount when one number appears on several rows.
        return new ChangeStripData
        {
            EditedCount = editedCount,
            DeletedCount = deletedShown.Count,
            EditedRows = shown.Count(r => !r.IsDeleted && editedNumbers.Contains(r.ChangeNumber)),
            DeletedRows = shown.Count(r => r.IsDeleted && r.DeletedArchiveId > 0 && deleted.ContainsKey(r.DeletedArchiveId)),
            MovedCount = movedShown.Count,
            MovedRows = shown.Count(r => r.IsDeleted && r.DeletedArchiveId < 0 && deleted.ContainsKey(r.DeletedArchiveId)),
            OlderCount = olderCount,
            EditIds = [.. visibleEdits.Select(e => e.AuditId).Concat(olderEdits.Select(e => e.AuditId)).Distinct()],
            ArchiveIds = [.. deletedShown.Select(i => i.ArchiveId).Concat(olderDeletes.Select(d => d.ArchiveId)).Distinct()],
            Keys = strippedKeys,
            UnreadKeys = isUnread is null ? [] : strippedKeys.Where(isUnread).ToList()
        };
    }

    /// <summary>هل الوقت بين التاريخين، والحدّان يومان كاملان.</summary>
    public static bool InPeriod(DateTime at, DateTime? from, DateTime? to)
        => (!from.HasValue || at >= from.Value.Date)
           && (!to.HasValue || at < to.Value.Date.AddDays(1));

    /// <summary>
    /// These are the two actions that KindOf turns into a kind.
    /// </summary>
    public static readonly string[] EditActions =
        ["DocumentEdit", "PurchaseEdit"];

    /// <summary>
    /// الأنواع التي يُبحث فيها عن كيان عملية تعديل المستند.
    /// </summary>
    private static readonly string[] AllKinds =
    [
        "Sale",
        "SaleReturn",
        "Purchase",
        "PurchaseReturn",
        "StockTransfer",
        "CustomerEntry",
        "SupplierEntry",
        "DamagedGoods"
    ];
}
