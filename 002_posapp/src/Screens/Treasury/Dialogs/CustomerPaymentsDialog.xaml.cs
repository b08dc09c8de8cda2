/*
 * Lists customer cash payments read-only with a cash total, and replaces the grid's own sorting
 * with a per-column cycle of ascending, descending, then arrival order. The sort handler keeps the
 * last clicked column and direction in two fields and picks the next step from them. ApplySort and
 * ResetToOriginalOrder then rewrite the bound collection itself, and the reset reads a copy of the
 * rows taken in the constructor.
 */
using pos_app.Models;
using pos_app.Shared.Base;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Treasury.Dialogs
{
    public partial class CustomerPaymentsDialog : BaseResponsiveDialog, ITreasuryDetailsDialog
    {
        /// <summary>
        /// Copy of the rows in arrival order, filled once in the constructor and never reordered,
        /// so a reset can restore it.
        /// </summary>
        private readonly ObservableCollection<CustomerTransaction> _originalPayments;
        private DataGridColumn? _lastSortColumn;
        private ListSortDirection? _lastSortDirection;

        public void ShowShiftTotal(decimal shiftTotal, int shownRows)
        {
            TreasuryDetailsTotal.Apply(TotalAmountText, shiftTotal, shownRows);
        }

        [Obsolete("XAML self-test only")]
        public CustomerPaymentsDialog() => InitializeComponent();

        public CustomerPaymentsDialog(ObservableCollection<CustomerTransaction> payments)
        {
            InitializeComponent();
            // The copy must be taken before the grid is bound and sorted, or the reset would
            // restore a sorted order.
            _originalPayments = new ObservableCollection<CustomerTransaction>(payments);
            // The grid is bound to the caller's own collection, not the copy, so every sort
            // reorders the caller's collection in place.
            PaymentsDataGrid.ItemsSource = payments;

            // Adds CashPortion over all rows; with no rows this shows 0.00.
            TotalAmountText.Text = payments.Sum(p => p.CashPortion).ToString("N2");
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void PaymentsDataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Marking the event handled stops the DataGrid from sorting its view, so the visible
            // order is only what is written into the collection.
            e.Handled = true;
            var clickedColumn = e.Column;

            // A repeat click on the column moves it on one step. Clicking Amount three times gives
            // ascending, then descending, then arrival order with no arrow.
            if (_lastSortColumn == clickedColumn)
            {
                if (_lastSortDirection == ListSortDirection.Ascending)
                {
                    clickedColumn.SortDirection = ListSortDirection.Descending;
                    _lastSortDirection = ListSortDirection.Descending;
                    ApplySort(clickedColumn.SortMemberPath, ListSortDirection.Descending);
                }
                else
                {
                    clickedColumn.SortDirection = null;
                    _lastSortColumn = null;
                    _lastSortDirection = null;
                    ResetToOriginalOrder();
                }
            }
            else
            {
                // A different column was sorted before, so its arrow is cleared before the new
                // column starts at ascending.
                if (_lastSortColumn != null)
                    _lastSortColumn.SortDirection = null;

                clickedColumn.SortDirection = ListSortDirection.Ascending;
                _lastSortColumn = clickedColumn;
                _lastSortDirection = ListSortDirection.Ascending;
                ApplySort(clickedColumn.SortMemberPath, ListSortDirection.Ascending);
            }
        }

        private void ApplySort(string sortMemberPath, ListSortDirection direction)
        {
            var currentItems = (ObservableCollection<CustomerTransaction>)PaymentsDataGrid.ItemsSource;
            // OrderBy is stable, so rows with equal keys keep their current order, and a null
            // customer name sorts first when ascending. An unknown path leaves the order as it is.
            var itemsList = direction == ListSortDirection.Ascending
                ? sortMemberPath switch
                {
                    "Customer.Name" => currentItems.OrderBy(p => p.Customer?.Name).ToList(),
                    "CashPortion" => currentItems.OrderBy(p => p.CashPortion).ToList(),
                    "TransactionDate" => currentItems.OrderBy(p => p.TransactionDate).ToList(),
                    _ => currentItems.ToList()
                }
                : sortMemberPath switch
                {
                    "Customer.Name" => currentItems.OrderByDescending(p => p.Customer?.Name).ToList(),
                    "CashPortion" => currentItems.OrderByDescending(p => p.CashPortion).ToList(),
                    "TransactionDate" => currentItems.OrderByDescending(p => p.TransactionDate).ToList(),
                    _ => currentItems.ToList()
                };

            currentItems.Clear();
            foreach (var item in itemsList)
            {
                currentItems.Add(item);
            }
        }

        private void ResetToOriginalOrder()
        {
            var currentItems = (ObservableCollection<CustomerTransaction>)PaymentsDataGrid.ItemsSource;
            currentItems.Clear();
            foreach (var item in _originalPayments)
            {
                currentItems.Add(item);
            }
        }
    }
}
