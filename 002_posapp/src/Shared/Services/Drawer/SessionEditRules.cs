/*
 * Builds the details of a drawer session edit and reads them back, both to decide whether a
 * recorded edit really changed anything and to turn it into a DocumentChange card. Details writes
 * the property names that Parse later looks up, so renaming one means older rows can no longer be
 * read. Parse first checks the raw text for the marker and then checks the root object's action,
 * and returns null for anything else. Changed, IsChange and ToCard all compare the counted amounts
 * exactly and the notes only after Text, so they agree on what counts as unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using pos_app.Shared.Services.DocumentChanges;
using pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Shared.Services.Drawer
{
    /// <summary>
    /// Writes and reads the details of a drawer session edit, and turns a recorded edit into
    /// the change card shown in the activity feed and the day report.
    ///
    /// <para>The marker is matched before any field, so a row written by anything else stays
    /// a plain entry.</para>
    /// </summary>
    public static class SessionEditRules
    {
        /// <summary>The action name the session edit's details carry.</summary>
        public const string Marker = "UpdateSession";

        /// <summary>
        /// These fill the card's Kind, Title and BadgeText in ToCard.
        /// </summary>
        public const string Kind = "Session";
        public const string Title = "وردية";
        public const string EditBadge = "تعديل";

        /// <summary>
        /// NotesBrief is the summary when only the notes changed, and Quote shows NoNotes in place
        /// of an empty note.
        /// </summary>
        public const string NotesBrief = "الملاحظات";
        public const string NoNotes = "بلا";

        /// <summary>
        /// Notes are compared after Text, so null against "  " is no change, and neither is "a"
        /// against " a ".
        /// </summary>
        public static bool Changed(
            decimal oldActual, decimal newActual, string? oldNotes, string? newNotes)
            => oldActual != newActual || Text(oldNotes) != Text(newNotes);

        /// <summary>
        /// The differences are stored but never compared by Changed; the card reads them only for
        /// its difference line.
        /// </summary>
        public static object Details(
            decimal oldActual, decimal newActual,
            decimal oldDifference, decimal newDifference,
            string? oldNotes, string? newNotes)
            => new
            {
                action = Marker,
                oldActualAmount = oldActual,
                newActualAmount = newActual,
                oldDifference,
                newDifference,
                oldNotes,
                newNotes,
            };

        /// <summary>
        /// The session owner's name, or, when there is none, an employee label by id, or the
        /// system administrator's label when there is no id either.
        /// </summary>
        public static string OwnerName(string? userName, int? userId)
            => string.IsNullOrWhiteSpace(userName)
               ? userId is { } id ? $"موظف {id}" : "مدير النظام"
               : userName.Trim();

        /// <summary>
        /// Adds a prefix to the same owner-and-day heading that ToCard puts in the card's Number.
        /// </summary>
        public static string SessionLabel(string ownerName, DateTime periodEnd)
            => "وردية " + Heading(ownerName, periodEnd);

        /// <summary>Whose session and which day — never the bare id.</summary>
        private static string Heading(string ownerName, DateTime periodEnd)
            => $"{ownerName} {DocumentDeleteRules.Day(periodEnd)}";

        /// <summary>
        /// Gives the same verdict as ToCard's null checks, so unreadable or foreign details give
        /// false.
        /// </summary>
        public static bool IsChange(string? details)
        {
            var p = Parse(details);
            return p is not null && Changed(p.OldActual, p.NewActual, p.OldNotes, p.NewNotes);
        }

        /// <summary>
        /// The edit's change card, or <c>null</c> when the details cannot be read or the
        /// counted amount and the notes are both unchanged.
        /// </summary>
        public static DocumentChange? ToCard(SessionEditRow row, string ownerName, DateTime periodEnd)
        {
            var p = Parse(row.Details);
            if (p is null)
            {
                return null;
            }

            // For example, amounts 100 → 100 with notes null → " x " give counted false and noted
            // true: there is only a notes line, the summary is NotesBrief, and there are no area
            // labels.
            var counted = p.OldActual != p.NewActual;
            var noted = Text(p.OldNotes) != Text(p.NewNotes);
            if (!counted && !noted)
            {
                return null;
            }

            var lines = new List<string>();
            if (counted)
            {
                // The difference line follows the counted amount, so it is left out when only the
                // stored differences moved.
                lines.Add("الفرق: " + DrawerRules.DifferenceWords(p.OldDifference)
                    + " ← " + DrawerRules.DifferenceWords(p.NewDifference));
            }
            if (noted)
            {
                lines.Add("الملاحظات: " + Quote(p.OldNotes) + " ← " + Quote(p.NewNotes));
            }

            var summary = counted
                ? "المستلم " + DocumentDeleteRules.Money(p.OldActual) + " ← "
                              + DocumentDeleteRules.Money(p.NewActual)
                : NotesBrief;

            // Summary and BriefText share one string, and the treasury area label is added only
            // when the counted amount changed.
            return new DocumentChange
            {
                IsDelete = false,
                BadgeText = EditBadge,
                Kind = Kind,
                EntityId = row.SessionId,
                Title = Title,
                Number = Heading(ownerName, periodEnd),
                At = row.At,
                User = DocumentChangeRules.UserOf(row.UserName),
                Summary = summary,
                AreaLabels = counted ? ["الخزينة"] : [],
                Lines = lines,
                Key = new ChangeKey('E', row.Id, row.At),
                BriefText = summary,
                BriefTone = DocumentChangeBriefTone.Neutral,
            };
        }

        private static Parsed? Parse(string? json)
        {
            // This substring test skips JSON parsing for most rows, but it also passes rows that
            // merely mention the marker, so the action check below is what decides.
            if (string.IsNullOrWhiteSpace(json) ||
                !json.Contains(Marker, StringComparison.Ordinal))
            {
                return null;
            }

            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                // A non-object root must be rejected first, because TryGetProperty on an array or
                // a scalar throws InvalidOperationException, which the catch below does not
                // handle.
                if (root.ValueKind != JsonValueKind.Object ||
                    !string.Equals(String(root, "action"), Marker, StringComparison.Ordinal))
                {
                    return null;
                }

                return new Parsed(
                    Number(root, "oldActualAmount"),
                    Number(root, "newActualAmount"),
                    Number(root, "oldDifference"),
                    Number(root, "newDifference"),
                    String(root, "oldNotes"),
                    String(root, "newNotes"));
            }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// A missing amount, one that is not a number, or one outside the decimal range reads as
        /// 0m, so a row with no amounts reads as 0 → 0 and stays unchanged.
        /// </summary>
        private static decimal Number(JsonElement root, string name)
            => root.TryGetProperty(name, out var e)
                && e.ValueKind == JsonValueKind.Number
                && e.TryGetDecimal(out var value)
                ? value
                : 0m;

        /// <summary>
        /// A missing note, a JSON null or a non-string value all give null, which Text then treats
        /// as blank.
        /// </summary>
        private static string? String(JsonElement root, string name)
            => root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString()
                : null;

        /// <summary>An absent note and a blank one are the same note.</summary>
        private static string Text(string? notes)
            => string.IsNullOrWhiteSpace(notes) ? string.Empty : notes.Trim();

        /// <summary>
        /// For example, "  late " is shown as «late», while null or whitespace is shown as NoNotes.
        /// </summary>
        private static string Quote(string? notes)
            => Text(notes).Length == 0 ? NoNotes : "«" + Text(notes) + "»";

        private sealed record Parsed(
            decimal OldActual, decimal NewActual,
            decimal OldDifference, decimal NewDifference,
            string? OldNotes, string? NewNotes);
    }
}
