/*
 * Carries what a migration run hands back: success, a user-facing error, duration, verified row
 * counts per table and the dropped columns, plus the progress message and percentage reported
 * while it runs.
 */
namespace pos_app.Data.Upgrade;

/// <summary>
/// نتيجة نقل المحلّي إلى السيرفر: تُعرَض للموظّف للاعتماد،
/// ولا يبدأ الجهاز في الكتابة إلى السيرفر قبل أن يؤكّدها.
/// </summary>
public class MigrationResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public TimeSpan Duration { get; set; }

    public Dictionary<string, long> RowsPerTable { get; } = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

    /// <summary>صفوفٌ في أعمدة لم تعد موجودة على السيرفر: لا تُنسخ، والموظّف يُنبَّه قبل الاعتماد.</summary>
    public List<string> SkippedColumns { get; } = new List<string>();

    /// <summary>
    /// Sum of the per-table counts recorded so far, which are added only as tables pass
    /// verification.
    /// </summary>
    public long TotalRowsCopied => RowsPerTable.Values.Sum();
}

public class MigrationProgress
{
    public int PercentComplete { get; set; }
    public string Message { get; set; } = "";
}
