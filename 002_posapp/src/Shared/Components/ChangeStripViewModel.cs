/*
 * The change strip of a screen that lists documents: it keeps the change-log marks and the deleted
 * or moved documents the screen loaded (SetSources), marks each row shown as edited (Apply or
 * MarkOnly through DocumentChangeRules.Mark), counts what changed on the page and before it
 * (DocumentChangeRules.Strip) into the Badge the ChangeLogButton shows, and opens the change log
 * for exactly those changes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using pos_app.Shared.Base;
using pos_app.Shared.Services.DocumentChanges;
using pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Shared.Components;

public sealed class ChangeStripViewModel : BaseViewModel
{
    private ChangeMarks _marks = ChangeMarks.Empty;
    private IReadOnlyDictionary<int, DeletedDocumentInfo> _deleted = new Dictionary<int, DeletedDocumentInfo>();
    private IReadOnlyCollection<string>? _loadedNumbers;
    private bool _countOlder;
    private IReadOnlyCollection<string>? _olderKinds;
    private List<IChangeMarkedRow> _shown = new();
    private ChangeStripData _data = new();

    public ChangeStripViewModel(string title)
    {
        Title = title;
        Badge = new ChangeLogBadge(new RelayCommand(_ => _ = OpenAsync(), _ => _data.Keys.Count > 0));
    }

    /// <summary>The change log window's title.</summary>
    public string Title { get; }

    /// <summary>The count pill and open command the ChangeLogButton shows.</summary>
    public ChangeLogBadge Badge { get; }

    /// <summary>The last counts, for screens that print them.</summary>
    public ChangeStripData Data => _data;

    /// <summary>
    /// The marks and the deleted (or moved) documents the screen loaded. <paramref name="loadedNumbers"/>
    /// are all numbers the screen loaded (not only the page); <paramref name="countOlder"/> also counts
    /// changes to documents outside them, of <paramref name="olderKinds"/> only when given. Rows
    /// already applied are counted again.
    /// </summary>
    public void SetSources(ChangeMarks? marks, IEnumerable<DeletedDocumentInfo>? deleted = null,
        IReadOnlyCollection<string>? loadedNumbers = null, bool countOlder = false,
        IReadOnlyCollection<string>? olderKinds = null)
    {
        _marks = marks ?? ChangeMarks.Empty;
        var byId = new Dictionary<int, DeletedDocumentInfo>();
        foreach (var info in deleted ?? Enumerable.Empty<DeletedDocumentInfo>())
            byId.TryAdd(info.ArchiveId, info);
        _deleted = byId;
        _loadedNumbers = loadedNumbers;
        _countOlder = countOlder;
        _olderKinds = olderKinds;
        Recount();
    }

    /// <summary>Marks the rows now shown and counts their changes into the badge.</summary>
    public void Apply(IEnumerable? rows)
    {
        _shown = rows?.OfType<IChangeMarkedRow>().ToList() ?? new List<IChangeMarkedRow>();
        DocumentChangeRules.Mark(_shown, _marks);
        Recount();
    }

    /// <summary>Marks rows as edited without changing what the strip counts.</summary>
    public void MarkOnly(IEnumerable? rows)
    {
        if (rows is null) return;
        DocumentChangeRules.Mark(rows.OfType<IChangeMarkedRow>().ToList(), _marks);
    }

    private void Recount()
    {
        _data = DocumentChangeRules.Strip(_marks, _shown, _loadedNumbers, _deleted, _countOlder, _olderKinds,
            isUnread: k => !ChangeReadStore.IsRead(k));
        Badge.Set(_data.Keys);
        OnPropertyChanged(nameof(Data));
    }

    private Task OpenAsync() =>
        DocumentChangesFlow.ShowAsync(Title, _data.EditIds, _data.ArchiveIds);
}
