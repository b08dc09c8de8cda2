/*
 * Code-behind for the debts tab that manages keyboard focus and column sorting. A shared timer is
 * restarted by typing in editable text boxes and by any text box other than SearchBox losing
 * focus, and stopped by any control gaining focus; when it fires, focus goes back to SearchBox.
 * Becoming visible loads the view model's data first, then focuses and selects the search text.
 * Sorting tracks the last column and direction so that a third click on the same column clears the
 * sort.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace pos_app.Screens.Invoices.DebtsTab;

public partial class DebtsTabScreen : UserControl
{
    /// <summary>
    /// Shared by typing, focus and lost-focus handlers. Each restart delays the tick by a full 1.5
    /// seconds.
    /// </summary>
    private DispatcherTimer _autoReturnFocusTimer;

    private string _lastSortColumn;
    private ListSortDirection? _lastSortDirection;

    public DebtsTabScreen()
    {
        InitializeComponent();
        InitializeSmartAutoFocusSystem();

        IsVisibleChanged += Screen_IsVisibleChanged;
    }

    private void InitializeSmartAutoFocusSystem()
    {
        _autoReturnFocusTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1.5)
        };
        _autoReturnFocusTimer.Tick += (s, e) =>
        {
            _autoReturnFocusTimer.Stop();
            ReturnFocusToSearchBox();
        };
        PreviewTextInput += Screen_PreviewTextInput;

        // Passing true means these handlers also run when a child control has already marked the
        // focus event handled.
        AddHandler(GotFocusEvent, new RoutedEventHandler(OnAnyControlGotFocus), true);
        AddHandler(LostFocusEvent, new RoutedEventHandler(OnAnyControlLostFocus), true);
    }

    private void Screen_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (e.OriginalSource is TextBox tb && !tb.IsReadOnly)
        {
            _autoReturnFocusTimer?.Stop();
            _autoReturnFocusTimer?.Start();
        }
        else
        {
            // Text typed outside an editable text box moves focus to SearchBox.
            if (SearchBox != null && !SearchBox.IsFocused) SearchBox.Focus();
        }
    }

    private void OnAnyControlGotFocus(object sender, RoutedEventArgs e)
    {
        _autoReturnFocusTimer?.Stop();
    }

    private void OnAnyControlLostFocus(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is TextBox tb && SearchBox != null && tb != SearchBox)
        {
            _autoReturnFocusTimer?.Stop();
            _autoReturnFocusTimer?.Start();
        }
    }

    private void ReturnFocusToSearchBox()
    {
        // If an editable text box still has focus when the timer fires, focus is left there.
        if (Keyboard.FocusedElement is TextBox { IsReadOnly: false }) return;
        SearchBox?.Focus();
    }

    private async void Screen_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible && e.NewValue is bool and true)
        {
            if (DataContext is DebtsTabViewModel vm)
                await vm.EnsureDataLoadedAsync();

            // Queued at Input priority rather than run at once, so pending higher-priority
            // dispatcher work runs before the focus change.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SearchBox?.Focus();
                SearchBox?.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        var dataGrid = (DataGrid)sender;
        string sortMemberPath = e.Column.SortMemberPath;

        // إذا كنا نعود إلى الحالة الافتراضية
        if (sortMemberPath == _lastSortColumn && _lastSortDirection == ListSortDirection.Descending)
        {
            e.Handled = true; // تجاهل السورت الافتراضي

            // 🔥 امسح أسهم الموقع
            e.Column.SortDirection = null;

            var view = CollectionViewSource.GetDefaultView(dataGrid.ItemsSource);
            if (view != null)
            {

                view.SortDescriptions.Clear();

                if (view is ListCollectionView listView)
                    listView.CustomSort = null;
            }

            _lastSortColumn = null;
            _lastSortDirection = null;
            return;
        }

        _lastSortColumn = sortMemberPath;
        // Records the direction the grid is about to apply, which is the opposite of the current
        // one. A null current direction counts as Ascending.
        _lastSortDirection = e.Column.SortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;
    }
}
