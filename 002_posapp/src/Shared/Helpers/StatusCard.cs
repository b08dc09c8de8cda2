/*
 * Holds a status card with init-only parts: status, title, number rows, note, expectation rows,
 * advice and action. Text flattens it for display. Empty strings and empty lists mean a part is
 * absent, and the Has properties test exactly that. The With methods return copies with one part
 * replaced. ValueOf searches number rows before expectation rows, so a number row wins when labels
 * repeat.
 */
using System.Text;

namespace pos_app.Shared.Helpers;

/// <summary>
/// صفّ واحد من بطاقة الحالة: تسمية وقيمة، والقيمة حرجة عندما <see cref="Alert"/>.
/// </summary>
public sealed record StatusCardRow(string Label, string Value, bool Alert = false);

/// <summary>
/// البنية المشتركة لبطاقة الحالة: الحالة ⇐ صفوف ⇐ توقّع ⇐ إرشاد ⇐ إجراء.
/// </summary>
public sealed class StatusCard
{
    /// <summary>
    /// Shared instance with no status; because it is empty, its Text is an empty string.
    /// </summary>
    public static readonly StatusCard Empty = new();

    /// <summary>بلا حالة بعد.</summary>
    public bool IsEmpty => Status.Length == 0;
    public bool HasRows => Rows.Count > 0;
    public bool HasNote => Note.Length > 0;
    public bool HasExpectation => ExpectationRows.Count > 0;
    public bool HasAdvice => Advice.Length > 0;
    public bool HasAction => Action.Length > 0;

    public string Status { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;

    /// <summary>صفوف الأرقام.</summary>
    public IReadOnlyList<StatusCardRow> Rows { get; init; } = Array.Empty<StatusCardRow>();
    public string Note { get; init; } = string.Empty;
    /// <summary>صفوف التوقّع.</summary>
    public IReadOnlyList<StatusCardRow> ExpectationRows { get; init; } = Array.Empty<StatusCardRow>();
    public string Advice { get; init; } = string.Empty;
    public string Action { get; init; } = string.Empty;

    /// <summary>نسخة بصفوف التوقّع المعطاة.</summary>
    public StatusCard WithExpectation(IReadOnlyList<StatusCardRow> rows) => Copy(expectation: rows);

    /// <summary>نسخة بالإجراء المعطى.</summary>
    public StatusCard WithAction(string? action) => Copy(action: action);

    /// <summary>
    /// Null means keep the current value, so WithAction(null) leaves the action as it was, while an
    /// empty string clears it.
    /// </summary>
    private StatusCard Copy(IReadOnlyList<StatusCardRow>? expectation = null, string? action = null) =>
        new()
        {
            Status = Status,
            Title = Title,
            Rows = Rows,
            Note = Note,
            Advice = Advice,
            ExpectationRows = expectation ?? ExpectationRows,
            Action = action ?? Action
        };

    /// <summary>المحتوى نصاً، سطر لكل جزء.</summary>
    public string Text
    {
        get
        {
            // Without a status the whole card renders as nothing, even if other parts are set.
            if (IsEmpty) return string.Empty;
            var sb = new StringBuilder();
            sb.Append(Status).Append(" — ").Append(Title);
            // Number rows come before expectation rows, each as 'label: value' on its own line;
            // Alert has no effect on the text.
            foreach (var r in Rows.Concat(ExpectationRows)) sb.Append('\n').Append(r.Label).Append(": ").Append(r.Value);
            if (HasNote) sb.Append('\n').Append(Note);
            if (HasAdvice) sb.Append('\n').Append(Advice);
            if (HasAction) sb.Append('\n').Append(Action);
            return sb.ToString();
        }
    }

    /// <summary>قيمة أول صفّ بهذه التسمية، أو null.</summary>
    public string? ValueOf(string label) => Rows.Concat(ExpectationRows).FirstOrDefault(r => r.Label == label)?.Value;

    /// <summary>
    /// String conversion yields the same rendered card text.
    /// </summary>
    public override string ToString() => Text;
}
