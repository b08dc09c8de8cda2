/*
 * Awaits the view model's data load and focuses the search box whenever the control becomes
 * visible, and tracks the last sort so a third header click clears grid sorting.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Invoices.TransfersTab;

/// <summary>
/// Interaction logic for TransfersTabScreen.xaml
/// </summary>
public partial class TransfersTabScreen : UserControl
{
    /// <summary>
    /// Sort this handler expects the grid to apply; both fields are null when sorting is off.
    /// </summary>
    private string? _lastSortColumn;
    private ListSortDirection? _lastSortDirection;

    public TransfersTabScreen()
    {
        InitializeComponent();

        IsVisibleChanged += Screen_IsVisibleChanged;
    }

    private async void Screen_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible && e.NewValue is true)
        {
            if (DataContext is TransfersTabViewModel viewModel)
            {
                await viewModel.EnsureDataLoadedAsync();
            }

            // Queued at Input priority; runs even when the data context is not a
            // TransfersTabViewModel.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                new Action(() =>
                {
                    SearchBox?.Focus();
                    SearchBox?.SelectAll();
                }));
        }
    }

    private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        var dataGrid = (DataGrid)sender;
        var currentSortColumn = e.Column.SortMemberPath;

        // First click records Ascending, second Descending; a third on the same column lands here.
        if (currentSortColumn == _lastSortColumn && _lastSortDirection == ListSortDirection.Descending)
        {
            // Handled keeps the grid from applying its own next direction.
            e.Handled = true;
            e.Column.SortDirection = null;

            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(dataGrid.ItemsSource);
            if (view != null)
            {
                view.SortDescriptions.Clear();
                if (view is System.Windows.Data.ListCollectionView listView)
                {
                    listView.CustomSort = null;
                }
            }

            _lastSortColumn = null;
            _lastSortDirection = null;
            return;
        }

        // Runs before the grid flips the direction, so predict it: Ascending becomes Descending,
        // otherwise Ascending.
        _lastSortColumn = currentSortColumn;
        _lastSortDirection =
            e.Column.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
    }

}
