/*
 * Replaces the expense grid's built-in column sorting with a three-step cycle applied to the
 * default collection view of its ItemsSource. The last sorted column and direction are kept in
 * fields so the next header click knows which step comes next.
 */
using System.ComponentModel;
using System.Windows.Controls;

namespace pos_app.Screens.Expenses.Components
{
    /// <summary>
    /// جدول المصروفات: نقر رأس العمود يدور بين تنازلي ← تصاعدي ← بلا ترتيب.
    /// </summary>
    public partial class ExpensesTable : UserControl
    {
        public ExpensesTable()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Remembers which column was sorted last; a click on any other column restarts the cycle.
        /// </summary>
        private string? _lastSortColumn;
        private ListSortDirection? _lastSortDirection;

        // ترتيب يدوي فقط — لا يمسّ الترتيب الحسابي في الخدمة/الـ ViewModel
        private void ExpensesDataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Marking the event handled stops the DataGrid's own sorting, so only the view's
            // SortDescriptions decide the order.
            e.Handled = true;
            var columnName = e.Column.SortMemberPath;
            if (string.IsNullOrEmpty(columnName))
                return;

            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(ExpensesDataGrid.ItemsSource);
            if (view == null)
                return;

            // تسلسل desc→asc→بلا ترتيب
            ListSortDirection? newDirection;
            // Amount clicked three times goes descending, ascending, then unsorted; clicking Date
            // after that starts Date at descending.
            if (columnName != _lastSortColumn)
                newDirection = ListSortDirection.Descending;
            else if (_lastSortDirection == ListSortDirection.Descending)
                newDirection = ListSortDirection.Ascending;
            else if (_lastSortDirection == ListSortDirection.Ascending)
                newDirection = null;
            else
                newDirection = ListSortDirection.Descending;

            // Every header arrow is cleared first so that only the newly sorted column shows one.
            foreach (var column in ExpensesDataGrid.Columns)
            {
                column.SortDirection = null;
            }

            if (newDirection == null)
            {
                view.SortDescriptions.Clear();
                _lastSortColumn = null;
                _lastSortDirection = null;
                return;
            }

            e.Column.SortDirection = newDirection;

            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription(columnName, newDirection.Value));

            _lastSortColumn = columnName;
            _lastSortDirection = newDirection;
        }
    }
}
