/*
 * Code-behind for the shift-history tab. Double-clicking a row opens that closed session through
 * the view model's command. The grid's header sorting gains a third click that returns the rows to
 * their source order. Unlike the supplier payments dialog, the first two clicks are left to the
 * DataGrid's own sorting, and the handler only records the direction that sort will apply, keyed
 * by SortMemberPath.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using pos_app.Shared.Converters;

namespace pos_app.Screens.Treasury.Components
{
    /// <summary>
    /// تبويب «سجل التشغيلات» — شبكة <see cref="System.Windows.Controls.DataGrid"/> بترتيبَين يدويَّين.
    /// </summary>
    public partial class SessionsHistoryPanel : UserControl
    {
        public SessionsHistoryPanel()
        {
            InitializeComponent();
        }

        // Track last sorted column for sessions grid
        // إبقاء آخر عمودٍ مرتَّب لشبكة الجلسات
        private string _lastSortColumn;
        private ListSortDirection? _lastSortDirection;

        /// <summary>
        /// نقرٌ مزدوجٌ فوق تشغيلةٍ في السجل ينفّذ <c>OpenClosedSessionCommand</c> عليها.
        /// </summary>
        private void SessionsDataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Walks up from the clicked element to its row; clicks on headers or empty space find
            // no row or no session and do nothing.
            var row = e.OriginalSource is System.Windows.DependencyObject source
                ? VisualTreeHelpers.GetParent<DataGridRow>(source)
                : null;
            if (row?.Item is not pos_app.Models.CashRegisterSession session) return;

            // Runs only when the DataContext is the treasury screen view model and the command
            // accepts this session.
            if (DataContext is TreasuryScreenViewModel vm && vm.OpenClosedSessionCommand.CanExecute(session))
                vm.OpenClosedSessionCommand.Execute(session);
        }

        // Handle manual sorting for sessions grid
        // التعامل مع الترتيب اليدوي اللوحة السجل
        private void SessionsDataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Columns are tracked by SortMemberPath, so two columns that share a path count as the
            // same column.
            var columnPath = e.Column.SortMemberPath;
            
            // Check if this is the same column and previous direction was descending
            // فحص ما إذا كان هذا نفس العمود والاتجاه السابق كان تنازلياً
            if (columnPath == _lastSortColumn && _lastSortDirection == ListSortDirection.Descending)
            {
                
                // Third click: reset to original order (No Sort)
                // النقرة الثالثة: إعادة الترتيب الأصلي (عدم فرز)
                e.Handled = true;
                
                // Clear sort direction on the column
                // مسح الترتيب على العمود
                e.Column.SortDirection = null;
                
                // Clear SortDescriptions from CollectionView to allow natural order
                // مسح أوصاف الفرز من CollectionView للسماح بالترتيب الطبيعي
                var view = System.Windows.Data.CollectionViewSource.GetDefaultView(SessionsDataGrid.ItemsSource);
                // Clearing the view's SortDescriptions returns the rows to source order; a null
                // view is skipped.
                view?.SortDescriptions.Clear();
                
                _lastSortColumn = null;
                _lastSortDirection = null;
            }
            else
            {
                // First/Second click: Let DataGrid apply ascending/descending normally
                // النقرة الأولى/الثانية: ترك شبكة البيانات يطبّق تصاعدي/تنازلي عادياً
                _lastSortColumn = columnPath;
                // SortDirection still holds the state before this click, so the recorded value
                // mirrors the grid's own flip: Ascending becomes Descending and anything else
                // becomes Ascending. The next click on a column recorded as Descending takes the
                // reset branch.
                _lastSortDirection = e.Column.SortDirection == System.ComponentModel.ListSortDirection.Ascending 
                    ? ListSortDirection.Descending 
                    : ListSortDirection.Ascending;
            }
        }
    }
}
