/*
 * Holds read markers for each change stream in JSON-serializable dictionaries: Floors holds one
 * ReadFloor per stream, and Seen holds lists of [id, second] pairs. Has and Add do not search Seen
 * directly. They go through a private per-stream hash set built lazily from Seen's lists.
 * Normalize drops null floors and malformed pairs, then clears that cache. Reindex drops one
 * stream's cache so it is rebuilt from Seen. IsEmpty is excluded from JSON.
 */
namespace pos_app.Shared.Services.DocumentChanges;

/// <summary>
/// أرض المقروء في مجرى واحد: عند أي علامة انقضى منه. بيان سجل قديم بمجراه لا يُسقط ما غيّرته مقروءاته الأحدث.
/// غير المقروء = مرتبط بمجراه ووقته لا يبلغ أرضه هنا. المقابَل يُحفظ لا لنقصان في زواله بل لأنه أدنى من أرض قد ترتفع لاحقاً فيعود الزائل.
/// </summary>
public sealed record ReadFloor(long Id, long Second);

/// <summary>
/// علامات المقروء في ملف واحد، موحّدة للخزينة والفواتير والسجل وتنبيهها. مجموعها واحد لا اثنان: العدد على البداية، والصنف في السجل، وبيان عنصر واحد، ومن يبلغ وترتيبه. نظيره في الطرف مرآة بصمة على بصمة.
/// لا تفوت شارة قبل قراءة، ولا يقفز مثبت تحت غير مقروئه. شارة تنطفي دون قراءة إخفاء لا تنبيه.
/// <para>ترتيب الطيّ بالتثبيت لا بالمبلغ. فما لم تُقرأ له فاتورة ينتهي بغير سجلّه، فكان لا يتنبّه له.</para>
/// </summary>
public sealed class ChangeReadState
{
    public int V { get; set; } = 1;

    /// <summary>
    /// Null values are allowed by the type, but Normalize removes them.
    /// </summary>
    public Dictionary<string, ReadFloor?> Floors { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// غير محدود العدد وكل معاينة تخزن، فتخنق علم الحمل: الفقد تحت علم موافق يُقفل الحمل فلا تُقرأ شارته إلى مساء الغد.
    /// المعرّف والثانية زوج من قائمة بلا أسماء ليظل زوجاً، والطرف واحد بزوج واحد.
    /// </summary>
    public Dictionary<string, List<long[]>> Seen { get; set; } = new(StringComparer.Ordinal);

    /// <summary>المفاتيح في مكانها الجديد، فالريادة سبقت النصّ وما فتح فهو عدلها.</summary>
    private readonly Dictionary<string, HashSet<(long, long)>> _index = new(StringComparer.Ordinal);

    /// <summary>جرد العمل مرة تمحو ما زاد.</summary>
    public ChangeReadState Normalize()
    {
        // Rebuilding with the ordinal comparer also replaces whatever comparer the incoming
        // dictionary had.
        Floors = new Dictionary<string, ReadFloor?>(
            (Floors ?? new()).Where(kv => kv.Value != null), StringComparer.Ordinal);
        var seen = new Dictionary<string, List<long[]>>(StringComparer.Ordinal);
        // A null Seen or a null list counts as empty. Pairs that are not exactly two longs, such
        // as [5] or [5, 60, 1], are dropped.
        foreach (var (stream, pairs) in Seen ?? new())
            seen[stream] = (pairs ?? new()).Where(p => p is { Length: 2 }).ToList();
        Seen = seen;
        // The lists were replaced, so every cached set is discarded and later rebuilt from the new
        // ones.
        _index.Clear();
        return this;
    }

    /// <summary>
    /// المفاتيح في مكانها الجديد، لا في قائمة فوقها.
    /// </summary>
    private HashSet<(long, long)> IndexOf(string stream)
    {
        // Built once per stream and then cached. A later direct change to Seen is not reflected
        // until Reindex or Normalize is called.
        if (_index.TryGetValue(stream, out var index)) return index;
        index = new HashSet<(long, long)>();
        // A stream without a list caches an empty set, and Add creates the list later.
        if (Seen.TryGetValue(stream, out var list))
            foreach (var pair in list) index.Add((pair[0], pair[1]));
        _index[stream] = index;
        return index;
    }

    /// <summary>
    /// A key is seen only if both id and second match exactly.
    /// </summary>
    internal bool Has(string stream, long id, long second) => IndexOf(stream).Contains((id, second));

    internal void Add(string stream, long id, long second)
    {
        // A pair already in the set returns early, so Add never appends the same pair to Seen
        // twice.
        if (!IndexOf(stream).Add((id, second))) return;
        // The first Add for a stream creates its list in Seen, keeping the list in step with the
        // set.
        if (!Seen.TryGetValue(stream, out var list)) Seen[stream] = list = new();
        list.Add(new long[] { id, second });
    }

    /// <summary>بعد تشذيب الممتص يوافق الفهرس قائمته، فتفاوتهما يبقي مفتاحاً سبقت بصمته.</summary>
    internal void Reindex(string stream) => _index.Remove(stream);

    /// <summary>بلا حالة لا تُكتب.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsEmpty => Floors.Count == 0 && Seen.Count == 0;
}
