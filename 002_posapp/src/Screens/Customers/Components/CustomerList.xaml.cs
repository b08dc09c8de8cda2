/*
 * Adds a three-step sort to the customers grid: ascending, then descending, then back to the
 * unsorted view. It intercepts the grid's Sorting event and remembers the last column and the
 * direction the grid is about to apply. A third click on the same column cancels the built-in sort
 * and clears the view's sort descriptions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace pos_app.Screens.Customers.Components
{
    /// <summary>
    /// قائمة العملاء مع DataGrid
    /// </summary>
    public partial class CustomerList : UserControl
    {
        // آلية الترتيب الثلاثية مخصصة:
        // تصاعدي ← تنازلي ← الافتراضي ← تصاعدي…
        private string? _lastSortColumn;
        /// <summary>
        /// Holds the direction the grid applies after the current click, not the one before it.
        /// </summary>
        private System.ComponentModel.ListSortDirection? _lastSortDirection;

        public CustomerList()
        {
            InitializeComponent();
        }

        private void CustomersDataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Columns are matched by SortMemberPath. Clicking a different column never matches, so
            // its sort cycle starts fresh.
            string? column = e.Column.SortMemberPath;

            // الضغطة الثالثة: إذا كان العمود مرتّبًا تنازليًا مسبقًا => ارجع للحالة الافتراضية
            if (column == _lastSortColumn && _lastSortDirection == System.ComponentModel.ListSortDirection.Descending)
            {
                // Marking the event handled stops the grid's own sort, which would otherwise go
                // back to ascending.
                e.Handled = true;
                e.Column.SortDirection = null;

                // Clearing the default view's sort descriptions restores the source order. The
                // null-conditional leaves things as they are if there is no view.
                var view = System.Windows.Data.CollectionViewSource.GetDefaultView(CustomersDataGrid.ItemsSource);
                view?.SortDescriptions.Clear();

                _lastSortColumn = null;
                _lastSortDirection = null;
                return;
            }

            // تذكر العمود / الاتجاه الجديد لاستخدامه في الضغطة الثالثة (زر رجوع الحالة)
            _lastSortColumn = column;
            // The grid applies descending when the column is currently ascending and ascending
            // otherwise, and this line predicts that. Trace: click 1 goes from null and records
            // ascending, click 2 records descending, and click 3 matches and resets.
            _lastSortDirection = e.Column.SortDirection is System.ComponentModel.ListSortDirection.Ascending ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending;
        }
    }
}
