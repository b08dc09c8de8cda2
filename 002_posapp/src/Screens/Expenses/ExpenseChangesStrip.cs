/*
 * The change strip of the expenses list: marks each shown expense that was edited, counts the
 * edits of the shown rows and the deletions inside the filtered period into the badge the change
 * log button shows, and opens those cards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Components;
using pos_app.Shared.Services.DocumentChanges;

namespace pos_app.Screens.Expenses;

public sealed class ExpenseChangesStrip : BaseViewModel
{
    private List<DocumentChange> _cards = new();

    public ExpenseChangesStrip()
    {
        Badge = new ChangeLogBadge(new RelayCommand(
            () => DocumentChangesFlow.ShowCards("تغييرات المصروفات", _cards), () => _cards.Count > 0));
    }

    public ChangeLogBadge Badge { get; }

    /// <summary>
    /// Non-managers never see manager-only changes. A search narrows the list to its rows, so
    /// deletions are counted only without one.</summary>
    public void Apply(IEnumerable<Expense> rows, IEnumerable<DocumentChange> changes,
        DateTime? from, DateTime? to, bool manager, bool hasSearch)
    {
        var shown = rows?.ToList() ?? new List<Expense>();
        var visible = (changes ?? Enumerable.Empty<DocumentChange>())
            .Where(c => manager || !c.ManagerOnly).ToList();

        var lastEdit = visible.Where(c => !c.IsDelete)
            .GroupBy(c => c.EntityId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(c => c.At).First());
        foreach (var e in shown)
        {
            var edit = lastEdit.TryGetValue(e.Id, out var c) ? c : null;
            e.IsEdited = edit != null;
            e.EditedTip = edit == null ? string.Empty : $"عُدّل {edit.At:yyyy/MM/dd HH:mm} — {edit.User}";
        }

        var ids = shown.Select(e => e.Id).ToHashSet();
        _cards = visible.Where(c => c.IsDelete
                ? !hasSearch && InPeriod(c.DocumentDate ?? c.At, from, to)
                : ids.Contains(c.EntityId))
            .OrderByDescending(c => c.At).ToList();
        Badge.Set(_cards.Select(c => c.Key).ToList());
    }

    private static bool InPeriod(DateTime d, DateTime? from, DateTime? to)
        => (from is not { } f || d.Date >= f.Date) && (to is not { } t || d.Date <= t.Date);
}
