/*
 * Shows expenses read-only with a total of their cash portions, a print button on each row that
 * opens a receipt preview, and the same three-step column sort as CustomerPaymentsDialog. The sort
 * handler tracks the last column and direction. ApplySort and ResetToOriginalOrder clear and
 * refill the bound collection, and the reset copies back a snapshot taken at construction.
 */
using pos_app.Models;
using pos_app.Screens.Invoices.Dialogs;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Treasury.Dialogs
{
    public partial class ExpensesDialog : BaseResponsiveDialog, ITreasuryDetailsDialog
    {
        /// <summary>
        /// Arrival-order snapshot that the third click on a column restores; nothing reorders it.
        /// </summary>
        private readonly ObservableCollection<Expense> _originalItems;
        private DataGridColumn? _lastSortColumn;
        private ListSortDirection? _lastSortDirection;

        public void ShowShiftTotal(decimal shiftTotal, int shownRows)
        {
            TreasuryDetailsTotal.Apply(TotalAmountText, shiftTotal, shownRows);
        }

        [Obsolete("XAML self-test only")]
        public ExpensesDialog() => InitializeComponent();

        public ExpensesDialog(ObservableCollection<Expense> expenses)
         {
             InitializeComponent();
            _originalItems = new ObservableCollection<Expense>(expenses);
            // Binding the caller's collection directly means sorting changes that collection's
            // order for the caller too.
            ExpensesDataGrid.ItemsSource = expenses;

            // Calculate Total (Cash Portion only)
            TotalAmountText.Text = expenses.Sum(e => e.CashPortion).ToString("N2");
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            // The button sits in a cell template, so its DataContext is the row's Expense. Any
            // other sender or context makes the click do nothing.
            if (sender is FrameworkElement element && element.DataContext is Expense expense)
            {
                try
                {
                    // Setting the owner ties the preview to this dialog, and ShowDialog blocks
                    // until the preview closes.
                    var previewDialog = new InvoicePrintPreviewDialog
                    {
                        Owner = this
                    };
                    previewDialog.LoadExpenseReceipt(expense);
                    previewDialog.ShowDialog();
                }
                catch (Exception ex)
                {
                    // A failure while building, loading or showing the preview is reported with
                    // its message instead of escaping the click handler.
                    DialogHelper.ShowError($"خطأ في فتح المعاينة: {ex.Message}", "خطأ");
                }
            }
        }

        private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Handling the event keeps the DataGrid from applying its own sort on top of the
            // reordered collection.
            e.Handled = true;
            var clickedColumn = e.Column;

            // Same column again: ascending moves to descending, and descending clears the sort and
            // restores the snapshot.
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
                // Only one column shows an arrow at a time. The previous one is cleared and the
                // clicked column starts ascending.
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
            var currentItems = (ObservableCollection<Expense>)ExpensesDataGrid.ItemsSource;
            // Both branches build a new sorted list before the collection is touched, because the
            // collection cannot be cleared while it is being read. Equal keys keep their current
            // order, and an unlisted path keeps the order unchanged.
            var itemsList = direction == ListSortDirection.Ascending
                ? sortMemberPath switch
                {
                    "Description" => currentItems.OrderBy(e => e.Description).ToList(),
                    "Amount" => currentItems.OrderBy(e => e.Amount).ToList(),
                    "ExpenseDate" => currentItems.OrderBy(e => e.ExpenseDate).ToList(),
                    _ => currentItems.ToList()
                }
                : sortMemberPath switch
                {
                    "Description" => currentItems.OrderByDescending(e => e.Description).ToList(),
                    "Amount" => currentItems.OrderByDescending(e => e.Amount).ToList(),
                    "ExpenseDate" => currentItems.OrderByDescending(e => e.ExpenseDate).ToList(),
                    _ => currentItems.ToList()
                };

            // Clear and re-add raise collection-change events, so the grid redraws in the new
            // order without being rebound.
            currentItems.Clear();
            foreach (var item in itemsList)
            {
                currentItems.Add(item);
            }
        }

        private void ResetToOriginalOrder()
        {
            var currentItems = (ObservableCollection<Expense>)ExpensesDataGrid.ItemsSource;
            currentItems.Clear();
            foreach (var item in _originalItems)
            {
                currentItems.Add(item);
            }
        }
    }
}
