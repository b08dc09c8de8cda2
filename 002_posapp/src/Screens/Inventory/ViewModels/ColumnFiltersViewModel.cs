/*
 * Keeps one filter per column key of a product table: a set of selected option ids plus optional
 * decimal lower and upper bounds. It also drives the header popup, which edits one key at a time.
 * BeginEdit loads that key's spec, its option counts and its current values into Options and the
 * range text fields. Option toggles, ApplyRange, the clear commands and the status shortcut
 * setters all write through SetState, which stores only active states. Every real change goes
 * through Bump, which raises Version, refreshes derived flags and fires Changed so the grid can
 * re-run Matches. CloseRequested asks the view to close the popup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Inventory.ViewModels;

/// <summary>
/// حالة تصفية الجدول «بترويسة العمود»: لكل مفتاح عمود اختياراته وحدّا نطاقه، مع محرّر
/// الترويسة المفتوحة الآن. الصفة <see cref="FilterOptionItem"/> تحمل الخيار وعدّه.
/// </summary>
public sealed class ColumnFiltersViewModel : BaseViewModel
{
    /// <summary>
    /// Key of the status column; LensStatus, StatusKinds and SetStatusKinds read its spec through
    /// ColumnFilterRule.SpecOf directly, not through the injected lookup.
    /// </summary>
    private const string StatusKey = "StatusKind";

    /// <summary>
    /// Maps a column key to its spec; a null result means the key has no filter on this screen, and
    /// HasSpec, SelectOnly, PruneToSpecs and BeginEdit all treat it that way.
    /// </summary>
    private readonly Func<string, ColumnFilterSpec> _specOf;
    /// <summary>
    /// Holds only active states, because SetState removes a key rather than storing an inactive
    /// state, so Count is the number of filtered columns. Keys compare ordinally, so case matters.
    /// </summary>
    private readonly Dictionary<string, ColumnFilterState> _states = new(StringComparer.Ordinal);

    /// <summary>
    /// Empty until a header editor is opened; while it is empty, OnOptionToggled, ApplyRange and
    /// ClearCurrent leave the filters untouched.
    /// </summary>
    public string EditKey { get; private set; } = string.Empty;
    public string EditTitle { get; private set; } = string.Empty;
    public string RangeFromLabel { get; private set; } = string.Empty;
    public string RangeUnit { get; private set; } = string.Empty;
    public ObservableCollection<FilterOptionItem> Options { get; } = new();

    public event EventHandler? Changed;
    public event Action? CloseRequested;

    /// <summary>
    /// Grows on every effective filter change and on NotifySpecsChanged, so a binding can watch
    /// this one property to know when to refilter.
    /// </summary>
    public int Version { get; private set; }
    public int ActiveCount => _states.Count;
    public IReadOnlyCollection<string> ActiveKeys => _states.Keys;
    public bool HasAny => _states.Count > 0;

    public bool IsActive(string key) => _states.ContainsKey(key);
    public ColumnFilterState? Get(string key) => _states.TryGetValue(key, out var s) ? s : null;

    public ColumnFiltersViewModel() : this(ColumnFilterRule.SpecOf) { }
    /// <summary>
    /// The commands are wired once here; the clear-all command raises CloseRequested even when no
    /// filter was active.
    /// </summary>
    public ColumnFiltersViewModel(Func<string, ColumnFilterSpec> specOf)
    {
        _specOf = specOf;
        ApplyRangeCommand = new RelayCommand(_ => ApplyRange());
        ClearCommand = new RelayCommand(_ => ClearCurrent());
        ClearAllCommand = new RelayCommand(_ => { ClearAll(); CloseRequested?.Invoke(); });
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke());
    }

    /// <summary>حارس الترويسة: هل للمفتاح تعريف عند هذه الشاشة.</summary>
    public bool HasSpec(string key) => key.Length > 0 && _specOf(key) is not null;

    /// <summary>
    /// A key whose spec no longer resolves counts as not using status.
    /// </summary>
    public bool UsesPulse => _states.Keys.Any(k => _specOf(k)?.UsesStatus ?? false);

    /// <summary>
    /// عدد الخيارات المختارة في عمود، مضافاً إليه حدّا النطاق إن وُجدا.
    /// </summary>
    public int SelectedCount(string key)
    {
        var s = Get(key);
        // Two selected options plus only a lower bound give 3; an unfiltered key gives 0.
        return s is null ? 0 : s.Selected.Count + (s.AtLeast is not null ? 1 : 0) + (s.AtMost is not null ? 1 : 0);
    }

    /// <summary>
    /// تسمية الحالة التي يختصرها فلتر الحالة الآن أو null: «ناقص» إن كانت كل الأنواع المختارة
    /// نواقص (أو لم يُختر نوع بل خيار من المجموعة الثانية)، و«منسيّ» إن اختير وحده.
    /// </summary>
    public string? LensStatus
    {
        get
        {
            var state = Get(StatusKey);
            if (state is null || state.Selected.Count == 0) return null;
            // Group 0 options are the status kinds; group 1 options are only checked for being
            // selected at all.
            var spec = ColumnFilterRule.SpecOf(StatusKey);
            var chips = spec.Options.Where(o => o.Group == 0 && state.Selected.Contains(o.Id))
                .Select(o => o.Label).ToList();
            var staleness = spec.Options.Any(o => o.Group == 1 && state.Selected.Contains(o.Id));
            // With no kind chosen, a selected group 1 option alone reports "ناقص", and nothing
            // selected in either group reports null.
            if (chips.Count == 0) return staleness ? "ناقص" : null;
            // Every chosen kind label must pass ProductStatusRule.MatchesFilter against "ناقص";
            // otherwise only a single "منسيّ" chip names a status, and any other mix yields null.
            if (chips.All(k => ProductStatusRule.MatchesFilter(k, "ناقص")))
                return "ناقص";
            return chips.Count == 1 && chips[0] == "منسيّ"
                ? "منسيّ" : null;
        }
    }

    /// <summary>تسميات أنواع الحالة المختارة الآن في فلتر الحالة.</summary>
    public IReadOnlyList<string> StatusKinds()
    {
        var state = Get(StatusKey);
        if (state is null || state.Selected.Count == 0) return Array.Empty<string>();
        // Labels come back in spec order, not in the order they were selected.
        return ColumnFilterRule.SpecOf(StatusKey).Options
            .Where(o => o.Group == 0 && state.Selected.Contains(o.Id))
            .Select(o => o.Label).ToList();
    }

    /// <summary>
    /// يضبط أنواع الحالة بتسمياتها ويُبقي اختيارات المجموعات الأخرى وحدّي النطاق كما هي.
    /// </summary>
    public void SetStatusKinds(IEnumerable<string> kinds)
    {
        var spec = ColumnFilterRule.SpecOf(StatusKey);
        var current = Get(StatusKey);
        // Labels that match no option label are dropped without error.
        var wanted = new HashSet<string>(kinds, StringComparer.Ordinal);
        // Group 0 options are picked by label from kinds, while options of other groups keep
        // whatever current already selected, so only the kinds are replaced.
        var ids = spec.Options
            .Where(o => o.Group != 0 ? current?.Selected.Contains(o.Id) == true : wanted.Contains(o.Label))
            .Select(o => o.Id).ToList();
        // An identical selection returns early with no Bump, so repeating the call does not fire
        // Changed.
        if (current is not null && current.Selected.SetEquals(ids))
            return;
        // Asking for no kinds when the status column has no filter is also a no-op.
        if (current is null && ids.Count == 0)
            return;
        // When the status editor is open, its checkboxes are synced. Toggled is detached while
        // IsChecked is set, so any callback from the assignment cannot run OnOptionToggled partway
        // through the loop.
        if (EditKey == StatusKey)
        {
            foreach (var item in Options)
            {
                item.Toggled = null;
                item.IsChecked = ids.Contains(item.Id);
                item.Toggled = OnOptionToggled;
            }
        }
        // Existing bounds carry over; with no ids and no bounds, SetState removes the key.
        SetState(StatusKey, new ColumnFilterState(ids, current?.AtLeast, current?.AtMost));
    }

    /// <summary>يجعل خياراً واحداً وحده فلتر العمود، ويُسقط حدّي النطاق.</summary>
    public void SelectOnly(string key, string optionId)
    {
        var spec = _specOf(key);
        // An unknown key or option id leaves the filter untouched.
        if (spec is null || !spec.Options.Any(o => o.Id == optionId))
            return;
        if (EditKey == key)
        {
            foreach (var item in Options)
            {
                item.Toggled = null;
                item.IsChecked = item.Id == optionId;
                item.Toggled = OnOptionToggled;
            }
        }
        // Unlike SetStatusKinds, this drops both bounds.
        SetState(key, new ColumnFilterState(new[] { optionId }, null, null));
    }

    /// <summary>
    /// A row passes only if every active column accepts it, so with no filters every row passes.
    /// </summary>
    public bool Matches(object row)
    {
        foreach (var (key, state) in _states)
        {
            if (!ColumnFilterRule.Matches(row, _specOf(key), state))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Same test, but it skips one key, so a column's own selection does not narrow the rows it is
    /// checked against.
    /// </summary>
    public bool MatchesExcept(object row, string key)
    {
        foreach (var (other, state) in _states)
        {
            if (other != key && !ColumnFilterRule.Matches(row, _specOf(other), state))
                return false;
        }
        return true;
    }

    /// <summary>
    /// يحذف فلاتر الأعمدة التي لم يعد لها تعريف والخيارات التي لم تعد في تعريفها.
    /// يُرجع true إن تغيّر شيء.
    /// </summary>
    public bool PruneToSpecs()
    {
        var changed = false;
        // Keys are snapshotted because the loop removes and replaces entries.
        foreach (var key in _states.Keys.ToList())
        {
            var spec = _specOf(key);
            var state = _states[key];
            if (spec is null)
            {
                _states.Remove(key);
                changed = true;
                continue;
            }
            var kept = state.Selected.Where(id => spec.Options.Any(o => o.Id == id)).ToList();
            // When every selected id is still valid, the state is kept whole, bounds included.
            if (kept.Count == state.Selected.Count)
                continue;
            // Bounds survive only if the spec still has a range.
            var pruned = new ColumnFilterState(kept,
                spec.HasRange ? state.AtLeast : null,
                spec.HasRange ? state.AtMost : null);
            // If no id survives and no bound remains, the key is removed.
            if (pruned.IsActive)
                _states[key] = pruned;
            else
                _states.Remove(key);
            changed = true;
        }
        // One Bump covers the whole pass.
        if (changed)
            Bump();
        return changed;
    }

    public bool HasOptions { get; private set; }
    public bool HasRange { get; private set; }
    public string RangeToLabel => "إلى";
    /// <summary>
    /// The divider shows only when both the option list and the range fields are shown.
    /// </summary>
    public bool HasRangeDivider => HasRange && HasOptions;
    public bool IsEditActive => IsActive(EditKey);
    /// <summary>
    /// True when a column other than the one being edited is filtered.
    /// </summary>
    public bool HasOtherActive => _states.Keys.Any(k => k != EditKey);

    public string EditAtLeast
    {
        get => _editAtLeast;
        // When SetProperty reports a change, a stale validation message is cleared as the user
        // types.
        set { if (SetProperty(ref _editAtLeast, value)) RangeError = string.Empty; }
    }
    public string EditAtMost
    {
        get => _editAtMost;
        set { if (SetProperty(ref _editAtMost, value)) RangeError = string.Empty; }
    }
    public string RangeError
    {
        get => _rangeError;
        private set
        {
            // HasRangeError is derived from the backing field, so it is raised alongside.
            if (SetProperty(ref _rangeError, value))
                OnPropertyChanged(nameof(HasRangeError));
        }
    }
    public bool HasRangeError => _rangeError.Length > 0;

    public ICommand ApplyRangeCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand ClearAllCommand { get; }
    public ICommand CloseCommand { get; }

    private string _editAtLeast = string.Empty;
    private string _editAtMost = string.Empty;
    private string _rangeError = string.Empty;

    /// <summary>
    /// يهيّئ العرض لمفتاح ترويسة: خياراته بعددها في الصفوف المرشّحة (<paramref name="candidates"/>)،
    /// واستحضار قيمه الحالية ليُعدَّل عليها بدلاً من أن يصفر، مع الحَدّين.
    /// </summary>
    public void BeginEdit(string key, IEnumerable<object> candidates)
    {
        // An unknown key returns early and leaves the previous editor state in place.
        var spec = _specOf(key);
        if (spec is null)
            return;

        EditKey = key;
        EditTitle = spec.Title;
        HasOptions = spec.Options.Count > 0;
        HasRange = spec.HasRange;
        // A non-empty RangeName is prefixed to "من".
        RangeFromLabel = spec.RangeName.Length > 0 ? spec.RangeName + " من" : "من";
        RangeUnit = spec.RangeUnit;
        var state = Get(key);

        Options.Clear();
        // counts is indexed in parallel with spec.Options, so counts[i] belongs to
        // spec.Options[i].
        var counts = ColumnFilterRule.CountOptions(candidates, spec);
        // Seeded with the first option's group, so the change-of-group branch never fires for the
        // first item.
        var lastGroup = spec.Options.Count > 0 ? spec.Options[0].Group : 0;
        for (var i = 0; i < spec.Options.Count; i++)
        {
            var opt = spec.Options[i];
            string? caption = null;
            // The first option gets a caption only if its group has one; later options get one
            // only where the group changes. A group without a caption gets an empty string rather
            // than null. Example: groups 0, 0, 1 with a caption only for 0 give the caption, null,
            // and an empty string.
            if (i == 0 && spec.GroupCaptions is not null && spec.GroupCaptions.TryGetValue(opt.Group, out var first))
                caption = first;
            else if (opt.Group != lastGroup)
            {
                lastGroup = opt.Group;
                caption = spec.GroupCaptions is not null && spec.GroupCaptions.TryGetValue(opt.Group, out var fence)
                    ? fence : string.Empty;
            }
            // Pre-checked from the stored state, so editing resumes from the current filter
            // instead of starting blank.
            var item = new FilterOptionItem(opt.Id, opt.Label, counts[i], state?.Selected.Contains(opt.Id) == true, caption);
            // Attached after construction, so the initial check state does not write a filter.
            item.Toggled = OnOptionToggled;
            Options.Add(item);
        }

        // Backing fields are written directly so the setters do not clear RangeError or notify one
        // by one; all notifications follow together.
        _editAtLeast = Format(state?.AtLeast);
        _editAtMost = Format(state?.AtMost);
        _rangeError = string.Empty;
        OnPropertyChanged(nameof(EditKey));
        OnPropertyChanged(nameof(EditTitle));
        OnPropertyChanged(nameof(HasOptions));
        OnPropertyChanged(nameof(HasRange));
        OnPropertyChanged(nameof(RangeFromLabel));
        OnPropertyChanged(nameof(RangeUnit));
        OnPropertyChanged(nameof(HasRangeDivider));
        OnPropertyChanged(nameof(IsEditActive));
        OnPropertyChanged(nameof(HasOtherActive));
        OnPropertyChanged(nameof(EditAtLeast));
        OnPropertyChanged(nameof(EditAtMost));
        OnPropertyChanged(nameof(RangeError));
        OnPropertyChanged(nameof(HasRangeError));
    }

    /// <summary>نص عرض الحدّ: فارغ بلا حدّ (الفارغ يعني غير مقيّد).</summary>
    private static string Format(decimal? bound) => bound?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty;

    private void OnOptionToggled()
    {
        if (EditKey.Length == 0)
            return;
        var current = Get(EditKey);
        // Rebuilds the selection from every checked item while keeping bounds; unchecking the last
        // option with no bounds removes the key.
        SetState(EditKey, new ColumnFilterState(Options.Where(o => o.IsChecked).Select(o => o.Id), current?.AtLeast, current?.AtMost));
    }

    /// <summary>يثبّت حدّي النطاق. يُرجع نص الخطأ عند التحقّق، أو null عند النجاح.</summary>
    public string? ApplyRange()
    {
        if (EditKey.Length == 0 || !HasRange)
            return null;
        decimal? atLeast;
        decimal? atMost;
        // The first field that TryBound rejects sets RangeError and returns its message, leaving
        // the state unchanged and the popup open.
        if (!ColumnFilterRule.TryBound(_editAtLeast, out atLeast))
            return RangeError = "«من» ليس رقماً";
        if (!ColumnFilterRule.TryBound(_editAtMost, out atMost))
            return RangeError = "«إلى» ليس رقماً";
        // From 10 to 5 is rejected; equal bounds are accepted.
        if (atLeast is not null && atMost is not null && atLeast > atMost)
            return RangeError = "«من» أكبر من «إلى»";

        RangeError = string.Empty;
        // Selected options are kept, and the popup closes only on success.
        SetState(EditKey, new ColumnFilterState(Get(EditKey)?.Selected, atLeast, atMost));
        CloseRequested?.Invoke();
        return null;
    }

    private void SetState(string key, ColumnFilterState state)
    {
        // Removing an absent key returns without Bump; storing always bumps, even if the new state
        // equals the old one.
        if (state.IsActive)
            _states[key] = state;
        else if (!_states.Remove(key))
            return;
        Bump();
    }

    private void ClearCurrent()
    {
        // The popup closes even when nothing was removed.
        if (EditKey.Length > 0 && _states.Remove(EditKey))
            Bump();
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// تعريفات الأعمدة تغيّرت: يرفع الإصدار وحده دون تغيير حالة الفلاتر.
    /// </summary>
    public void NotifySpecsChanged()
    {
        // Raises only Version, not Changed, so Changed listeners are not told.
        Version++;
        OnPropertyChanged(nameof(Version));
    }

    public void ClearAll()
    {
        // Already empty means no Bump and no Changed.
        if (_states.Count == 0)
            return;
        _states.Clear();
        Bump();
    }

    private void Bump()
    {
        Version++;
        OnPropertyChanged(nameof(Version));
        OnPropertyChanged(nameof(ActiveCount));
        OnPropertyChanged(nameof(HasAny));
        OnPropertyChanged(nameof(IsEditActive));
        OnPropertyChanged(nameof(HasOtherActive));
        // Changed fires last, after all property notifications have gone out.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
