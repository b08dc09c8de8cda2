using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using pos_app.Shared.Base;
using pos_app.Shared.Services.DocumentChanges;

namespace pos_app.Shared.Components;

/// <summary>
/// A change-count pill plus a button that opens the log, addressed with <see cref="ChangeKey"/>s.
/// </summary>
public sealed class ChangeLogBadge : BaseViewModel
{
    private readonly System.Action _onRead;

    private System.Collections.Generic.IReadOnlyCollection<ChangeKey> _keys = System.Array.Empty<ChangeKey>();
    private int _total;
    private int _unread;
    private bool _canOpen = true;

    /// <summary>
    /// <paramref name="open"/> is the button's command.
    /// </summary>
    public ChangeLogBadge(ICommand open)
    {
        OpenCommand = open;

        // The store's signal exists so the badge re-reads the read-state, not just the log.
        _onRead = Recount;
        ChangeReadStore.Changed += _onRead;
    }

    public ICommand OpenCommand { get; }

    /// <summary>Show the given keys' activity. Zero hides the badge.</summary>
    public void Set(System.Collections.Generic.IReadOnlyCollection<ChangeKey> keys, bool canOpen = true)
    {
        _keys = keys ?? System.Array.Empty<ChangeKey>();

        // Several lines can share one document (the saved set repeats its parent
        // for every item). Counting them twice inflated the total against the
        // log, which counts a document once.
        _total = _keys.Select(k => (k.Stream, k.Id)).Distinct().Count();

        _canOpen = canOpen;
        Recount();
    }

    public IReadOnlyCollection<ChangeKey> Keys => _keys;

    public bool IsVisible => _total > 0;
    public int Total => _total;
    public int Unread => _unread;
    public bool HasUnread => _unread > 0;
    public string BadgeText => ChangeLogRules.BadgeText(_unread);

    /// <summary>
    /// Read-only screens show the feature but do not open it; a clickable button would
    /// promise access it then refuses. The badge counts are still true.
    /// </summary>
    public bool CanOpen => _canOpen;

    /// <summary>
    /// Whether to show the count: only when the log can be opened and something is unread.
    /// </summary>
    public bool ShowCount => _canOpen && _unread > 0;

    /// <summary>
    /// The visible label: the account in FULL ("تغييرات 4").
    /// </summary>
    public string CountText => "تغييرات " + _total.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private void Recount()
    {
        _unread = ChangeReadStore.CountUnread(_keys);
        OnPropertyChanged(string.Empty);
    }
}
