/*
 * Shows a shift's supplier cash payments in a grid, with a total and a three-state header sort:
 * ascending, then descending, then back to the order the caller supplied. The constructor keeps a
 * separate copy of the incoming collection in _originalPayments and binds the grid to the
 * collection itself. The Sorting handler picks the next state from _lastSortColumn and
 * _lastSortDirection. It then either reorders the bound collection in place through ApplySort or
 * refills it from the copy through ResetToOriginalOrder. ShowShiftTotal can later replace the
 * constructor's sum with a whole-shift figure.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Converters;

namespace pos_app.Screens.Treasury.Dialogs
{
    /// <summary>
    /// حوار تفاصيل مدفوعات الموردين في الوردية.
    /// Dialog that displays supplier payment details in the current shift.
    /// </summary>
    public partial class SupplierPaymentsDialog : BaseResponsiveDialog, ITreasuryDetailsDialog
    {
        // A complete original copy is required: after reset/ordering operations the
        // DataGrid source is mutated and that state cannot reconstruct this set.
        private readonly ObservableCollection<SupplierTransaction> _originalPayments;

        /// <summary>
        /// Replaces the plain sum written by the constructor with the two-line whole-shift total,
        /// so it only takes effect when called after construction.
        /// </summary>
        public void ShowShiftTotal(decimal shiftTotal, int shownRows)
        {
            TreasuryDetailsTotal.Apply(TotalAmountText, shiftTotal, shownRows);
        }

        [Obsolete("XAML self-test only")]
        public SupplierPaymentsDialog()
        {
            InitializeComponent();
        }

        public SupplierPaymentsDialog(ObservableCollection<SupplierTransaction> payments)
        {
            InitializeComponent();

            // The copy is taken before any sort can run, so it records the incoming order that the
            // third header click restores.
            _originalPayments = new ObservableCollection<SupplierTransaction>(payments);
            // The grid shows the caller's own collection, so ApplySort and ResetToOriginalOrder
            // reorder that same instance.
            PaymentsDataGrid.ItemsSource = payments;
            // Sum of CashPortion over the passed rows only; an empty collection shows zero with
            // two decimals.
            TotalAmountText.Text = payments.Sum(p => p.CashPortion).ToString("N2");
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // Track last sorted column and direction
        // إبقاء آخر عمود مرتب واتجاه الترتيب
        private System.Windows.Controls.DataGridColumn _lastSortColumn;
        private System.ComponentModel.ListSortDirection? _lastSortDirection;

        private void PaymentsDataGrid_Sorting(object sender, System.Windows.Controls.DataGridSortingEventArgs e)
        {
            // Handled stops the DataGrid from sorting its view itself; every order below comes
            // from rewriting the bound collection.
            e.Handled = true; // Override default sorting
            var column = e.Column;
            
            // Check if this is the same column and previous direction was descending
            // التحقق إذا كان هذا نفس العمود والاتجاه السابق كان تنازلياً
            if (_lastSortColumn == column && _lastSortDirection == System.ComponentModel.ListSortDirection.Descending)
            {
                // Third click: reset to original order
                // النقرة الثالثة: إعادة الترتيب الأصلي
                column.SortDirection = null;
                _lastSortColumn = null;
                _lastSortDirection = null;
                ResetToOriginalOrder();
                return;
            }
            
            // First click: ascending, Second click: descending
            // النقرة الأولى: تصاعدي، النقرة الثانية: تنازلي
            if (_lastSortColumn != null)
            {
                // Clears the arrow on the previously sorted column so only one header shows a
                // direction.
                _lastSortColumn.SortDirection = null;
            }

            // The same column after Ascending flips to Descending; any other case, including a new
            // column, starts at Ascending. Example: clicking Supplier.Name twice gives ascending
            // then descending, while Supplier.Name then CashPortion leaves CashPortion ascending.
            column.SortDirection = 
                _lastSortColumn == column && _lastSortDirection == System.ComponentModel.ListSortDirection.Ascending 
                    ? System.ComponentModel.ListSortDirection.Descending 
                    : System.ComponentModel.ListSortDirection.Ascending;

            // Store current state
            // تخزين الحالة الحالية
            _lastSortColumn = column;
            _lastSortDirection = column.SortDirection;

            // SortDirection was just set above, so Value is never null here.
            ApplySort(column.SortMemberPath, column.SortDirection.Value);
        }

        private void ApplySort(string sortMemberPath, System.ComponentModel.ListSortDirection direction)
        {
            var itemsSource = (ObservableCollection<SupplierTransaction>)PaymentsDataGrid.ItemsSource;
            
            List<SupplierTransaction> sortedItems;
            if (direction == System.ComponentModel.ListSortDirection.Ascending)
            {
                // OrderBy is stable, so equal keys keep their current relative order; null
                // supplier names sort first ascending and last descending, and any other sort path
                // leaves the order unchanged.
                sortedItems = sortMemberPath switch
                {
                    "Supplier.Name" => itemsSource.OrderBy(p => p.Supplier?.Name).ToList(),
                    "CashPortion" => itemsSource.OrderBy(p => p.CashPortion).ToList(),
                    "TransactionDate" => itemsSource.OrderBy(p => p.TransactionDate).ToList(),
                    _ => itemsSource.ToList() // No sorting by default (preserve order)
                };
            }
            else
            {
                sortedItems = sortMemberPath switch
                {
                    "Supplier.Name" => itemsSource.OrderByDescending(p => p.Supplier?.Name).ToList(),
                    "CashPortion" => itemsSource.OrderByDescending(p => p.CashPortion).ToList(),
                    "TransactionDate" => itemsSource.OrderByDescending(p => p.TransactionDate).ToList(),
                    _ => itemsSource.ToList() // No sorting by default (preserve order)
                };
            }

            // Rewriting the same collection keeps the grid bound to it, and Clear and Add raise
            // the change notifications that refresh the rows.
            itemsSource.Clear();
            foreach (var item in sortedItems)
            {
                itemsSource.Add(item);
            }
        }

        private void ResetToOriginalOrder()
        {
            var itemsSource = (ObservableCollection<SupplierTransaction>)PaymentsDataGrid.ItemsSource;
            itemsSource.Clear();
            // Restores exactly the set and order captured in the constructor.
            foreach (var item in _originalPayments)
            {
                itemsSource.Add(item);
            }
        }
    }
}
