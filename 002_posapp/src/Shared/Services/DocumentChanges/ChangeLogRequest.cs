using System.Collections.Generic;

namespace pos_app.Shared.Services.DocumentChanges;

/// <summary>
///   طلبُ فتح سجلّ التغييرات: العنوان ومعرّفات التعديلات والأرشيف، ومفاتيح
///   ما يُعرض أولاً، وهل تُفتح التفاصيل كلها.</summary>
public sealed record ChangeLogRequest(
    string Title,
    IReadOnlyCollection<long> EditIds,
    IReadOnlyCollection<int> ArchiveIds,
    IReadOnlyCollection<ChangeKey>? First = null,
    bool ExpandAll = false);
