/*
 * The filter editor of a table's column header, shared by the tables that filter by column: a
 * popup under the header's button with the column's options (with their counts among the rows the
 * other filters leave) and, for numeric columns, a from-to range. It edits the host's
 * ColumnFiltersViewModel. A second click on the same header closes it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using pos_app.Screens.Inventory.ViewModels;

namespace pos_app.Shared.Components;

public partial class ColumnFilterPopup : UserControl
{
    private ColumnFiltersViewModel? _hooked;
    private FrameworkElement? _lastTarget;
    private DateTime _closedAt = DateTime.MinValue;

    public ColumnFilterPopup()
    {
        InitializeComponent();
    }

    private ColumnFiltersViewModel? Editor => FilterPopup.DataContext as ColumnFiltersViewModel;

    public bool IsOpen => FilterPopup.IsOpen;

    /// <summary>Opens the editor for <paramref name="key"/> under <paramref name="target"/>.</summary>
    public void Open(string key, IEnumerable<object> candidates, FrameworkElement target)
    {
        var editor = Editor;
        if (editor is null || !editor.HasSpec(key)) return;
        Hook(editor);
        editor.BeginEdit(key, candidates);
        FilterPopup.PlacementTarget = target;
        _lastTarget = target;
        FilterPopup.IsOpen = true;
        if (!editor.HasRange) return;
        // The range boxes exist only once the popup has rendered.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            AtLeastBox.Focus();
            AtLeastBox.SelectAll();
        }));
    }

    /// <summary>
    /// Closes the editor when it is open on the same target; otherwise opens it. A click that
    /// closed the popup by leaving it (StaysOpen false) does not reopen it at once.
    /// </summary>
    public void Toggle(string key, IEnumerable<object> candidates, FrameworkElement target)
    {
        if (FilterPopup.IsOpen && ReferenceEquals(FilterPopup.PlacementTarget, target))
            Close();
        else if ((DateTime.Now - _closedAt).TotalMilliseconds < 300 && ReferenceEquals(_lastTarget, target))
            return;
        else
            Open(key, candidates, target);
    }

    public void Close()
    {
        if (FilterPopup.IsOpen) FilterPopup.IsOpen = false;
    }

    private void Hook(ColumnFiltersViewModel editor)
    {
        if (ReferenceEquals(_hooked, editor)) return;
        if (_hooked is not null) _hooked.CloseRequested -= Close;
        _hooked = editor;
        editor.CloseRequested += Close;
    }

    private void FilterPopup_Closed(object? sender, EventArgs e) => _closedAt = DateTime.Now;

    private void RangeBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        var command = Editor?.ApplyRangeCommand;
        if (command?.CanExecute(null) == true) command.Execute(null);
        e.Handled = true;
    }
}
