/*
 * Shows customer debts in a read-only grid with their summed amount, and replaces the grid's
 * built-in sorting with a three-click cycle per column: ascending, descending, then the starting
 * order. The grid's ItemsSource is the collection passed in, reordered in place by clearing and
 * re-adding items, so the caller's collection takes the new order too. A copy taken in the
 * constructor keeps the starting order for the reset step. Two fields remember the active column
 * and direction between clicks, and ShowShiftTotal lets callers replace the footer text through
 * TreasuryDetailsTotal.
 */
using pos_app.Models;
using pos_app.Shared.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Treasury.Dialogs
{
    /// <summary>
    /// Interaction logic for CashOldDebtsDialog.xaml
    /// Lists the given debts with their total; column headers sort
    /// Ascending → Descending → Original order.
    /// </summary>
    public partial class CashOldDebtsDialog : BaseResponsiveDialog, ITreasuryDetailsDialog
    {
        // Track original order for reset functionality
        private readonly ObservableCollection<CustomerTransaction> _originalItems;
        /// <summary>
        /// Both fields are null when no column is sorted; they are always set and cleared together.
        /// </summary>
        private DataGridColumn? _lastSortColumn;
        private ListSortDirection? _lastSortDirection;

        /// <summary>Debt table: footer = ShiftTotal.</summary>
        public void ShowShiftTotal(decimal shiftTotal, int shownRows) =>
            TreasuryDetailsTotal.Apply(TotalAmountText, shiftTotal, shownRows);

        /// <summary>
        /// Leaves the grid empty and the original-order copy unassigned; the attribute warns code
        /// to use the debts constructor.
        /// </summary>
        [Obsolete("XAML self-test only")]
        public CashOldDebtsDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the given debts and their total amount.
        /// </summary>
        public CashOldDebtsDialog(ObservableCollection<CustomerTransaction> debts)
        {
            InitializeComponent();

            // Store original order for reset
            _originalItems = new ObservableCollection<CustomerTransaction>(debts);
            // Same reference as the caller's collection, which ApplySort and ResetToOriginalOrder
            // later cast back and reorder.
            DebtsDataGrid.ItemsSource = debts;

            // Update total amount display
            var totalAmount = debts.Sum(d => d.Amount);
            // N2 gives two decimals with culture grouping, e.g. 1234.5 shows as 1,234.50 under
            // en-US; an empty list sums to 0.00.
            TotalAmountText.Text = totalAmount.ToString("N2");
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// 2-state + reset sorting (works for ALL columns)
        /// Logic: None → Ascending (A-Z) → Descending (Z-A) → Original (no sort)
        /// </summary>
        private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Handled stops the DataGrid from sorting its own view, so row order comes only from
            // ApplySort and the reset.
            e.Handled = true;

            var column = e.Column;

            // Check if clicking on same column
            if (_lastSortColumn == column)
            {
                // Trace for Amount: first click sorts ascending, second descending, third clears
                // the arrow and restores the starting order.
                if (_lastSortDirection == ListSortDirection.Ascending)
                {
                    // Second click: Descending (Z-A)
                    column.SortDirection = ListSortDirection.Descending;
                    _lastSortDirection = ListSortDirection.Descending;
                    ApplySort(column.SortMemberPath, ListSortDirection.Descending);
                }
                else
                {
                    // Third click: Reset to original order
                    column.SortDirection = null;
                    // With the column forgotten, the next click on it starts again at ascending.
                    _lastSortColumn = null;
                    _lastSortDirection = null;
                    ResetToOriginalOrder();
                }
            }
            else
            {
                // First click: Ascending (A-Z)
                if (_lastSortColumn != null)
                {
                    // Clears the previous column's arrow so only one header shows a sort
                    // direction.
                    _lastSortColumn.SortDirection = null;
                }

                column.SortDirection = ListSortDirection.Ascending;
                _lastSortColumn = column;
                _lastSortDirection = ListSortDirection.Ascending;
                ApplySort(column.SortMemberPath, ListSortDirection.Ascending);
            }
        }

        /// <summary>
        /// Applies custom sorting to ObservableCollection
        /// </summary>
        private void ApplySort(string sortMemberPath, ListSortDirection direction)
        {
            // Assumes ItemsSource is still the ObservableCollection set in the constructor.
            var items = (ObservableCollection<CustomerTransaction>)DebtsDataGrid.ItemsSource;

            List<CustomerTransaction> sorted;

            if (direction == ListSortDirection.Ascending)
            {
                // OrderBy is stable, and a missing Customer sorts as a null name, which comes
                // first when ascending; an unknown path keeps the current order.
                sorted = sortMemberPath switch
                {
                    "Customer.Name" => items.OrderBy(t => t.Customer?.Name).ToList(),
                    "Amount" => items.OrderBy(t => t.Amount).ToList(),
                    "Notes" => items.OrderBy(t => t.Notes).ToList(),
                    "TransactionDate" => items.OrderBy(t => t.TransactionDate).ToList(),
                    _ => items.ToList()
                };
            }
            else
            {
                // Mirrors the ascending branch, so null names and notes come last here.
                sorted = sortMemberPath switch
                {
                    "Customer.Name" => items.OrderByDescending(t => t.Customer?.Name).ToList(),
                    "Amount" => items.OrderByDescending(t => t.Amount).ToList(),
                    "Notes" => items.OrderByDescending(t => t.Notes).ToList(),
                    "TransactionDate" => items.OrderByDescending(t => t.TransactionDate).ToList(),
                    _ => items.ToList()
                };
            }

            // Update ObservableCollection
            items.Clear();
            // The sorted list was built before Clear, so emptying the collection does not empty
            // the source being re-added; Clear raises one reset notice and each Add its own.
            foreach (var item in sorted)
            {
                items.Add(item);
            }
        }

        /// <summary>
        /// Resets to original insertion order
        /// </summary>
        private void ResetToOriginalOrder()
        {
            var items = (ObservableCollection<CustomerTransaction>)DebtsDataGrid.ItemsSource;
            // The copy is fixed at construction, so reset always restores exactly those items in
            // that order.
            items.Clear();

            foreach (var item in _originalItems)
            {
                items.Add(item);
            }
        }
    }
}
