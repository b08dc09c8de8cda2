using System.Collections.Generic;

namespace pos_app.Shared.Services.DocumentChanges;

/// <summary>
/// القواعد النقيّة لملفّ «المقروء».
///
/// لكل تدفّق أرضية (معرّف وثانية): ما كان تحتها فهو مقروء، وما فوقها
/// تُحفظ سجلّاته المقروءة بالمعرّف والثانية. إذا تجاوزت المجموعة الحدّ
/// تُخرَج السجلّات الأقدم وترتفع الأرضية إلى أعلى ما أُخرِج منها.
/// </summary>
public static class ChangeReadRules
{
    public const int MaxSeen = 4000;
    public const int KeepSeen = 2000;

    public static bool IsRead(ChangeReadState state, ChangeKey key)
    {
        if (key.IsNone) return true;
        var stream = key.Stream.ToString();
        if (!state.Floors.TryGetValue(stream, out var f) || f == null) return true;
        if (key.Id <= f.Id && key.Second <= f.Second) return true;
        return state.Has(stream, key.Id, key.Second);
    }

    /// <summary>
    /// خطّ أساسٍ بالرأس الظاهرة — مرّة واحدة لكل تدفّق، ولا يُمَسّ إن وُجِد.
    /// يعيد هل تغيّر.
    /// </summary>
    public static bool Baseline(ChangeReadState state, char stream, long maxId, System.DateTime maxAt)
    {
        var key = stream.ToString();
        if (state.Floors.TryGetValue(key, out var f) && f != null) return false;
        state.Floors[key] = new ReadFloor(System.Math.Max(0, maxId), System.Math.Max(0, ChangeKey.SecondOf(maxAt)));
        return true;
    }

    /// <summary>
    /// وضع علامة القراءة. يعيد هل تغيّر شيء (لا تُخزَّن ملفّات بلا فرق).
    /// </summary>
    public static bool Mark(ChangeReadState state, IEnumerable<ChangeKey> keys)
    {
        var dirty = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var key in keys)
        {
            if (IsRead(state, key)) continue;
            var stream = key.Stream.ToString();
            state.Add(stream, key.Id, key.Second);
            dirty.Add(stream);
        }
        foreach (var stream in dirty)
            Prune(state, stream);
        return dirty.Count > 0;
    }

    private static void Prune(ChangeReadState state, string stream)
    {
        if (!state.Seen.TryGetValue(stream, out var list) || list.Count <= MaxSeen) return;
        list.Sort((a, b) => a[0] != b[0] ? a[0].CompareTo(b[0]) : a[1].CompareTo(b[1]));
        var drop = list.Count - KeepSeen;
        var floor = state.Floors[stream];
        long id = floor.Id, sec = floor.Second;
        for (var i = 0; i < drop; i++)
        {
            if (list[i][0] > id) id = list[i][0];
            if (list[i][1] > sec) sec = list[i][1];
        }
        list.RemoveRange(0, drop);
        state.Floors[stream] = new ReadFloor(id, sec);
        state.Reindex(stream);
    }
}
