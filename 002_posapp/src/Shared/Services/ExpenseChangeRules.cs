/*
 * Turns two snapshots of an expense into the change lines, reconcile-area effects and JSON record
 * of an edit, and turns a stored audit row back into a history card for an edit or a deletion.
 * ToRecord gathers Lines, Areas and IsPaymentOnly, so the live form and the history refresh build
 * the same record. Serialize writes that record, and TryParse reads it back inside CardFromEdit.
 * CardFromDelete reads a delete record field by field and names the affected areas through
 * DeletedAreaLabels. Two smaller classes word the closed-shift confirmations and pick the date an
 * added or edited expense is saved with, returning null for a future day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using pos_app.Shared.Services.Banking;
using pos_app.Shared.Services.DocumentChanges;
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Shared.Services.DocumentEdit;

namespace pos_app.Shared.Services;

/// <summary>
/// Pure rules for the KIND=Expense change card. WPF-free: the history refresh calls these to
/// parse the card from the durable audit row; the live code builds the record from the form
/// state with the very same rules.
///
/// An ExpenseEdit row whose details is the JSON <see cref="ExpenseEditRecord"/> parses to the
/// edit card; a phone-signed "ExpenseUpdate" row is "رقم|المبلغ|طريقة الدفع" → the small phone
/// card; anything else → a card that only says the edit was recorded.
/// </summary>
public static class ExpenseChangeRules
{
    /// <summary>
    /// These action strings are compared with the audit row's action. TryParse also requires a
    /// parsed record's Kind to equal EditAction, so a record of any other kind falls through to the
    /// plain cards.
    /// </summary>
    public const string EditAction = "ExpenseEdit";
    public const string PhoneEditAction = "ExpenseUpdate";
    public const string DeleteAction = "ExpenseDelete";
    public const string Kind = "Expense";
    public const string Title = "المصروف";

    /// <summary>
    /// Serialize and TryParse share these options, so a stored record reads back with the settings
    /// it was written with. Relaxed escaping keeps the Arabic text unescaped in the JSON, and
    /// case-insensitive names let property casing differ on read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Starts with "التاريخ من " — the date-only line. BadgeText says "التاريخ" off it.</summary>
    private const string DateLineStart = "التاريخ من ";

    /// <summary>
    /// Every figure on an edit card goes through DocumentDeleteRules.Money, so edit and delete
    /// cards format amounts alike.
    /// </summary>
    private static string Money(decimal v) => DocumentDeleteRules.Money(v);

    /// <summary>The CASH way out: everything but services pays from the drawer; "متعدد" pays its cash part.</summary>
    public static decimal CashOf(ExpenseState s) => s.PaymentMethod switch
    {
        "خدمات" => 0m,
        "متعدد" => s.CashAmount,
        _ => s.Amount,
    };

    /// <summary>How a method reads in Arabic (service name used as-is; never hardcoded).</summary>
    public static string MethodWords(ExpenseState s) =>
        s.PaymentMethod == "متعدد" ? "متعدد" : DocumentEditPlanner.MethodWords(s.PaymentMethod, s.ServiceName);

    /// <summary>The method changed (kind, banking account, or the split at the same amount).</summary>
    private static bool MethodChanged(ExpenseState a, ExpenseState b) =>
        a.PaymentMethod != b.PaymentMethod
        || !(b.PaymentMethod == "نقدي") && a.ServiceId != b.ServiceId
        || b.PaymentMethod == "متعدد"
            && (a.CashAmount != b.CashAmount || a.ServiceAmount != b.ServiceAmount) && a.Amount == b.Amount;

    /// <summary>
    /// A PURE payment-method change: the method changed while amount, description and date
    /// stayed the same.
    /// </summary>
    public static bool IsPaymentOnly(ExpenseState a, ExpenseState b) =>
        MethodChanged(a, b) && a.Amount == b.Amount && a.Description == b.Description
        && a.ExpenseDate == b.ExpenseDate;

    /// <summary>The before→after change lines (amount, method, description, date — in that order).</summary>
    public static List<string> Lines(ExpenseState a, ExpenseState b)
    {
        // Each check adds at most one line (the method check adds two for a new 'متعدد' split), so
        // equal states give an empty list. CardFromEdit depends on the date line being
        // recognisable by its start.
        var lines = new List<string>();
        if (a.Amount != b.Amount) lines.Add($"المبلغ من {Money(a.Amount)} إلى {Money(b.Amount)}");
        // Because && binds before ||, MethodChanged is true in three cases: the method kind
        // differs; the new method is not 'نقدي' and the service account differs; or the new method
        // is 'متعدد' with the same total but a different cash/service split. Example: 'متعدد' 100
        // split 60/40 then 70/30 counts as a method change. A split change that comes with an
        // amount change counts only if another case applies.
        if (MethodChanged(a, b))
        {
            lines.Add($"طريقة الدفع من «{MethodWords(a)}» إلى «{MethodWords(b)}»");
            // Only the new split is shown, and the service name is added in parentheses only when
            // it isn't blank.
            if (b.PaymentMethod == "متعدد")
            {
                lines.Add($"التقسيم الجديد: نقدي {Money(b.CashAmount)} · خدمات {Money(b.ServiceAmount)}"
                    + (string.IsNullOrWhiteSpace(b.ServiceName) ? "" : $" ({b.ServiceName})"));
            }
        }
        // The comparison is ordinal, so a change in case or spacing still counts. Both sides are
        // cut to 40 characters by Short.
        if (!string.Equals(a.Description, b.Description, StringComparison.Ordinal))
            lines.Add($"البيان من «{Short(a.Description)}» إلى «{Short(b.Description)}»");
        // This compares the full DateTime including time, whereas Areas compares only the Date
        // part. The line begins with DateLineStart so CardFromEdit can recognise it.
        if (a.ExpenseDate != b.ExpenseDate)
            lines.Add(DateLineStart + DocumentDeleteRules.Day(a.ExpenseDate) + " إلى " + DocumentDeleteRules.Day(b.ExpenseDate));
        return lines;
    }

    /// <summary>The method-swap line the card badges, or null.</summary>
    public static string? PaymentLine(IEnumerable<string> lines) => DocumentEditPlanner.PaymentLine(lines);

    /// <summary>
    /// The effect on every reconcile area: the drawer, the banking parts, and the banking parts
    /// moved when the date changed.
    /// </summary>
    public static List<AreaEffect> Areas(ExpenseState a, ExpenseState b, AreaEffect? drawer = null)
    {
        var effects = new List<AreaEffect>();
        var methodChanged = MethodChanged(a, b);
        // A drawer effect passed in by the caller wins. Otherwise the delta is the old cash-out
        // minus the new. Example: 'نقدي' 100 edited to 'متعدد' 100 with cash 60 gives 100 − 60 =
        // 40, and 'خدمات' 50 edited to 'نقدي' 50 gives 0 − 50 = −50. A null result from
        // DrawerInShift adds no drawer effect.
        var d = drawer ?? EditAreaRules.DrawerInShift(CashOf(a) - CashOf(b), methodChanged);
        if (d != null) effects.Add(d);
        // The new banking parts are materialised once because they serve twice: in the
        // before/after comparison and again for the date move below.
        var newParts = EditAreaRules.DocumentParts(b.PaymentMethod, b.Amount, b.ServiceAmount, b.ServiceId, b.ServiceName).ToList();
        effects.AddRange(EditAreaRules.BankingEffects(false,
            EditAreaRules.DocumentParts(a.PaymentMethod, a.Amount, a.ServiceAmount, a.ServiceId, a.ServiceName).ToList(), newParts));
        // Only a change of calendar day moves banking parts; a time-only edit adds no move effect.
        // Each new part gets its own move effect from the old date to the new.
        if (a.ExpenseDate.Date != b.ExpenseDate.Date)
            foreach (var p in newParts) effects.Add(EditAreaRules.BankingMoved(p, a.ExpenseDate, b.ExpenseDate));
        return effects;
    }

    /// <summary>Build the record from THE state (live card and event history both use this).</summary>
    public static ExpenseEditRecord ToRecord(string number, ExpenseState a, ExpenseState b, AreaEffect? drawer = null) => new()
    {
        Number = number,
        Old = a,
        New = b,
        Changes = Lines(a, b),
        Areas = Areas(a, b, drawer),
        PaymentOnly = IsPaymentOnly(a, b),
    };

    // ───────── details (JSON document) ─────────

    public static string Serialize(ExpenseEditRecord record) => JsonSerializer.Serialize(record, Json);

    /// <summary>Parse a full edit record; null when the details aren't one.</summary>
    public static ExpenseEditRecord? TryParse(string? details)
    {
        // Text that doesn't start with '{' after leading whitespace is rejected before any JSON is
        // tried. This includes the phone's pipe-separated details, so those rows never reach the
        // deserializer.
        if (string.IsNullOrWhiteSpace(details) || !details.TrimStart().StartsWith("{", StringComparison.Ordinal)) return null;
        try
        {
            // Malformed JSON throws and becomes null below, as does a record whose Kind isn't
            // EditAction. Either way, CardFromEdit falls back to the phone or unreadable card.
            var r = JsonSerializer.Deserialize<ExpenseEditRecord>(details, Json);
            return r != null && r.Kind == EditAction ? r : null;
        }
        catch
        {
            return null;
        }
    }

    // ───────── card from the durable audit row (history refresh) ─────────

    /// <summary>
    /// The card for one recorded change. A full edit record → the edit card; the signed phone
    /// edit → the phone card with its amount and method; anything else → a card that says the
    /// edit was recorded but its details can't be read.
    /// </summary>
    public static DocumentChange CardFromEdit(long auditId, int expenseId, string number, DateTime at, string user, string action, string details)
    {
        var edit = TryParse(details);
        if (edit != null)
        {
            // Changes may be missing from stored JSON. The copy means removing the badged line
            // below leaves the parsed record's own list untouched.
            var lines = (edit.Changes?.ToList()) ?? new List<string>();
            // The method-swap gets its own badged line; a date-only edit is badged too.
            var pay = edit.PaymentOnly ? PaymentLine(lines) : null;
            // A date line is badged only when no payment line was chosen and it is the only
            // change. For example, a list holding just the date line is badged, but an amount line
            // plus a date line is not.
            var dateText = pay == null && lines.Count == 1 && lines[0].StartsWith(DateLineStart, StringComparison.Ordinal) ? lines[0] : null;
            // For a payment line, the summary drops the label before " من ": IndexOf finds the
            // space and +1 keeps "من …". If the text isn't found, −1 becomes 0 and the whole line
            // is kept. A date summary puts a fresh "من " before the text after DateLineStart.
            // Otherwise the summary is the new description cut at 60 characters plus the new
            // amount.
            var summary = pay != null ? (pay[(pay.IndexOf(" من ", StringComparison.Ordinal) + 1)..]) + " — المبلغ " + Money(edit.New.Amount)
                : dateText != null ? "من " + dateText[DateLineStart.Length..]
                : Short(edit.New.Description, 60) + " — المبلغ " + Money(edit.New.Amount);
            // The badged line leaves Lines so it appears only once, as the summary.
            if (pay != null) lines.Remove(pay);
            if (dateText != null) lines.Remove(dateText);
            // The record's own number wins when it isn't blank. A default date counts as no date,
            // and NewDocumentDate is set only when the new date differs from the old. Areas with
            // null or blank text are dropped.
            return new DocumentChange
            {
                Key = new ChangeKey('E', auditId, at),
                Kind = Kind,
                EntityId = expenseId,
                Number = string.IsNullOrWhiteSpace(edit.Number) ? number ?? string.Empty : edit.Number,
                Title = Title,
                At = at,
                User = DocumentChangeRules.UserOf(user),
                DocumentDate = edit.Old.ExpenseDate == default ? null : edit.Old.ExpenseDate,
                NewDocumentDate = edit.New.ExpenseDate == default || edit.New.ExpenseDate == edit.Old.ExpenseDate ? null : edit.New.ExpenseDate,
                Summary = summary,
                BadgeText = pay != null ? "طريقة الدفع" : dateText != null ? "التاريخ" : null,
                Lines = lines,
                Areas = (edit.Areas?.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Text)).ToList()) ?? new List<AreaEffect>(),
                OldTotal = edit.Old.Amount,
                NewTotal = edit.New.Amount,
            };
        }

        // The phone-signed edit is "number|amount|method"; anything else is an edit whose
        // details can't be read.
        var p = (details ?? string.Empty).Trim().Split('|').Select(x => x.Trim()).ToArray();
        // The phone card needs at least three pipe-separated fields, and extra fields are ignored.
        // Any other action, or fewer fields, gives the unreadable-details card carrying the
        // caller's number.
        var editedByPhone = action == PhoneEditAction && p.Length >= 3;
        return new DocumentChange
        {
            Key = new ChangeKey('E', auditId, at),
            Kind = Kind,
            EntityId = expenseId,
            Number = editedByPhone ? p[0] : (number ?? string.Empty),
            Title = Title,
            At = at,
            User = DocumentChangeRules.UserOf(user),
            Summary = editedByPhone
                ? "عُدّل من الهاتف — صار المبلغ " + p[1] + " والطريقة " + p[2]
                : "تعديلٌ موثَّق — تفاصيله لا تُقرأ",
        };
    }

    /// <summary>
    /// Card for a DELETED row: the tombstone. The areas are only NAMED from the expense's paths
    /// (no figure per area on a tombstone).
    /// </summary>
    /// <param name="details">A JSON delete record, or a bare number.</param>
    public static DocumentChange CardFromDelete(long auditId, int expenseId, string number, DateTime at, string user, string? details)
    {
        // Every value starts unset, so a field missing from the delete record simply leaves its
        // part of the card out.
        decimal? amount = null;
        decimal cashAmount = 0m, serviceAmount = 0m;
        string? description = null;
        string? method = null;
        // The caller's number is the title unless the record carries a non-blank ExpenseNumber.
        string title = number;
        DateTime? day = null;
        var recurring = false;      // RecurringExpenseId present
        var hasUser = false;
        if (!string.IsNullOrWhiteSpace(details) && details.TrimStart().StartsWith("{", StringComparison.Ordinal))
        {
            try
            {
                // Each field is read separately. A wrong kind the TryGet checks don't cover, such
                // as a number where a string is expected, throws into the catch below, and the
                // values already read are kept.
                using var doc = System.Text.Json.JsonDocument.Parse(details);
                var r = doc.RootElement;
                if (r.TryGetProperty("Amount", out var am) && am.TryGetDecimal(out var adec)) amount = adec;
                if (r.TryGetProperty("Description", out var d)) description = d.GetString();
                if (r.TryGetProperty("PaymentMethod", out var m)) method = m.GetString();
                if (r.TryGetProperty("ExpenseNumber", out var n) && !string.IsNullOrWhiteSpace(n.GetString())) title = n.GetString()!;
                if (r.TryGetProperty("ExpenseDate", out var ed) && ed.TryGetDateTime(out var edt)) day = edt;
                if (r.TryGetProperty("CashAmount", out var ca) && ca.TryGetDecimal(out var cadec)) cashAmount = cadec;
                if (r.TryGetProperty("ServiceAmount", out var seaEl) && seaEl.TryGetDecimal(out var seadec)) serviceAmount = seadec;
                // The card becomes manager-only when RecurringExpenseId is a JSON number and
                // UserId is not. For example, {"RecurringExpenseId":7} with no UserId gives
                // ManagerOnly true, while a null RecurringExpenseId never counts.
                recurring = r.TryGetProperty("RecurringExpenseId", out var rid) && rid.ValueKind == System.Text.Json.JsonValueKind.Number;
                hasUser = r.TryGetProperty("UserId", out var uid) && uid.ValueKind == System.Text.Json.JsonValueKind.Number;
            }
            catch { /* odd details — the card still shows its other values */ }
        }
        else if (!string.IsNullOrWhiteSpace(details) && title == null)
        {
            title = details.Trim();
        }
        // The summary joins whichever of day, method and amount were found with " — ". When none
        // was found, it falls back to a fixed deleted text.
        var parts = new List<string>();
        if (day != null) parts.Add("بتاريخ " + DocumentDeleteRules.Day(day.Value));
        if (!string.IsNullOrWhiteSpace(method)) parts.Add(method!);
        if (amount != null) parts.Add("المبلغ " + Money(amount.Value));
        // Area labels need an amount, so a tombstone without one names no areas.
        return new DocumentChange
        {
            IsDelete = true,
            Key = new ChangeKey('E', auditId, at),
            Kind = Kind,
            EntityId = expenseId,
            Number = title ?? string.Empty,
            Title = Title,
            At = at,
            User = DocumentChangeRules.UserOf(user),
            DocumentDate = day,
            Summary = parts.Count > 0 ? string.Join(" — ", parts) : "حُذف المصروف",
            Lines = string.IsNullOrWhiteSpace(description) ? new List<string>() : new List<string> { "البيان: " + description!.Trim() },
            NewTotal = amount,
            AreaLabels = amount == null ? new List<string>() : DeletedAreaLabels(method, amount.Value, cashAmount, serviceAmount),
            ManagerOnly = recurring && !hasUser,
        };
    }

    /// <summary>The tombstone's PLACE line — the areas an expense has, NAMES only.</summary>
    public static List<string> DeletedAreaLabels(string? method, decimal amount, decimal cashAmount, decimal serviceAmount)
    {
        // A missing method is read as 'نقدي'. The state is rebuilt so CashOf decides the drawer
        // label by the same rule edits use.
        var state = new ExpenseState { PaymentMethod = method ?? "نقدي", Amount = amount, CashAmount = cashAmount, ServiceAmount = serviceAmount };
        var labels = new List<string>();
        // Any non-zero cash-out names the drawer. For example, 'متعدد' with cash 0 and service 80
        // names no drawer, and 'خدمات' never names it.
        if (CashOf(state) != 0m) labels.Add("الخزينة");
        // Banking is named only when DocumentPart returns a positive amount.
        if (BankingRules.DocumentPart(state.PaymentMethod, state.Amount, state.ServiceAmount) > 0m) labels.Add("الخدمات المصرفية");
        return labels;
    }

    private static string Short(string? s, int max = 40)
    {
        // Null becomes empty and the text is trimmed before its length is measured.
        s = (s ?? string.Empty).Trim();
        // Longer text keeps its first max characters plus an ellipsis, so a 45-character
        // description shows 40 characters and '…'.
        return s.Length <= max ? s : s[..max] + "…";
    }
}
/// <summary>
/// An expense dated INSIDE a closed shift — and every change that keeps it there — warns
/// first: "the shift is closed, continue?"
/// </summary>
public static class ExpenseClosedShiftRule
{
    /// <summary>
    /// EditText reads a negative Delta as cash added to the drawer and any other Delta as cash
    /// taken out. Either way it prints the amount through DrawerRules.Amount.
    /// </summary>
    public const string ConfirmTitle = "مصروف في وردية مغلقة";

    /// <summary>Add: the day, the description and the cash amount.</summary>
    public static string AddText(string? description, Drawer.DrawerImpact impact) =>
        $"مصروف بتاريخ {DocumentDeleteRules.Day(impact.DocumentDate)}\n"
        + (string.IsNullOrWhiteSpace(description) ? string.Empty : $"{description.Trim()}\n")
        + $"المبلغ النقدي: {Drawer.DrawerRules.Amount(impact.Delta)}";

    /// <summary>
    /// Edit: the expense number, its description, and which way the drawer's cash moves.
    /// </summary>
    public static string EditText(Models.Expense editing, Drawer.DrawerImpact impact) =>
        $"تعديل المصروف {editing.ExpenseNumber}\n"
        + (string.IsNullOrWhiteSpace(editing.Description) ? string.Empty : $"{editing.Description.Trim()}\n")
        + (impact.Delta < 0m
            ? $"يزيد نقده {Drawer.DrawerRules.Amount(impact.Delta)}"
            : $"ينقص نقده {Drawer.DrawerRules.Amount(impact.Delta)}");

    /// <summary>
    /// The date-move question: the date moved into or out of a closed shift.
    /// </summary>
    public static string MovedText(ExpenseEditDrawer drawer)
        => drawer.Move.Entered is { } entered
            ? Question(entered.ClosedAt, "لن يظهر هذا التعديل في الوردية المفتوحة")
            : Question(drawer.Move.Left!.ClosedAt, "سيُحسب المصروف من الآن في الوردية المفتوحة");

    /// <summary>
    /// MovedText passes the closing time of the shift that was entered when Entered is set, and
    /// otherwise that of the shift that was left. Callers therefore need one of the two set. Every
    /// question ends with the same cancel hint after PurchaseDateRule's warning.
    /// </summary>
    private static string Question(DateTime lastClose, string clause)
        => Helpers.PurchaseDateRule.ClosedShiftWarning(lastClose, clause) + "\n\nإن لم يكن هذا مقصوداً فاضغط «إلغاء».";
}

/// <summary>
/// An expense is never dated a FUTURE day — one rule for every entry path: today at now, a
/// past day resolved by PurchaseDateRule, a future day refused.
/// </summary>
public static class ExpenseDateRule
{
    /// <summary>
    /// A null from ForNew or ForEdit is the caller's cue to show this message instead of saving.
    /// </summary>
    public const string FutureMessage = "لا يُحفظ مصروفٌ بتاريخٍ لاحقٍ لليوم.\nاختر تاريخ اليوم أو يوماً سابقاً.";

    /// <summary>Adding: empty/unset → now; a past day → resolved against now; a future day →
    /// null, the caller refuses to save.</summary>
    public static DateTime? ForNew(DateTime? chosen, DateTime now)
    {
        // A null or unset date means the current instant. For example, an unset picker at 14:30
        // saves 14:30 today.
        if (chosen is not { } d || Helpers.PurchaseDateRule.IsUnset(d)) return now;
        // A future day gives null, and a past day is resolved against now by PurchaseDateRule.
        return Helpers.PurchaseDateRule.IsFuture(d, now) ? null : Helpers.PurchaseDateRule.Resolve(d, now);
    }

    /// <summary>Editing: the ORIGINAL stored instant stays when the cashier leaves the date
    /// alone (the calendar's day granularity must not rewind 09:15 to 00:00). The picked day is
    /// resolved only when it CHANGED.</summary>
    public static DateTime? ForEdit(DateTime? chosen, DateTime original, DateTime now)
    {
        // A null or unset date, or the same calendar day, keeps the original instant unchanged. So
        // 09:15 stays 09:15 even if the picker reports midnight.
        if (chosen is not { } d || Helpers.PurchaseDateRule.IsUnset(d) || d.Date == original.Date) return original;
        // A changed day goes through the add rule, so a future day is still refused with null.
        return ForNew(d, now);
    }
}
