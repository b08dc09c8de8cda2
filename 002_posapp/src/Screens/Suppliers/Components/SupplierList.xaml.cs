/*
 * Makes supplier grid headers cycle through ascending, descending, then unsorted. The Sorting
 * handler records the direction the grid is about to apply, and on a third click of the same
 * column it cancels that sort and clears the view's sorting.
 */
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;

namespace pos_app.Screens.Suppliers.Components;

public partial class SupplierList : UserControl
{
    string? _lastSortColumn;
    ListSortDirection? _lastSortDirection;

    public SupplierList()
    {
        InitializeComponent();
    }

    void SuppliersDataGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        var col = e.Column.SortMemberPath;

        // On the third click, Handled stops the grid from toggling back to ascending.
        if (col == _lastSortColumn && _lastSortDirection == ListSortDirection.Descending)
        {
            e.Handled = true;
            e.Column.SortDirection = null;
            var view = CollectionViewSource.GetDefaultView(SuppliersDataGrid.ItemsSource);

            view?.SortDescriptions.Clear();
            _lastSortColumn = null;
            _lastSortDirection = null;
            return;
        }

        _lastSortColumn = col;
        // Predicts the grid's own toggle: Ascending becomes Descending, and anything else becomes
        // Ascending.
        _lastSortDirection = e.Column.SortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;
    }
}
