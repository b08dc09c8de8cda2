/*
 * Lists a shift's cash returns with their summed cash amount and opens an A4 print preview for any
 * row. The grid is bound to the caller's own collection, so sorting reorders that collection in
 * place by clearing and refilling it, while a copy taken at construction keeps the first order.
 * DataGrid_Sorting runs the three-click cycle and owns the sort-state fields, and ApplySort and
 * ResetToOriginalOrder only rewrite the collection.
 */
using Microsoft.Extensions.DependencyInjection;
using pos_app.Screens.Invoices.Dialogs;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;

namespace pos_app.Screens.Treasury.Dialogs
{
    public partial class CashReturnsDialog : BaseResponsiveDialog, ITreasuryDetailsDialog
    {
        /// <summary>
        /// Holds the returns in the order they were passed and is never reordered, so
        /// ResetToOriginalOrder can restore that order.
        /// </summary>
        private readonly ObservableCollection<Models.Return> _originalItems;
        /// <summary>
        /// Current sort column and direction. Both are null while the original order shows, and
        /// DataGrid_Sorting sets and clears them together.
        /// </summary>
        private DataGridColumn? _lastSortColumn;
        private ListSortDirection? _lastSortDirection;

        /// <summary>
        /// Hands the total label, a shift total and the shown row count to
        /// TreasuryDetailsTotal.Apply. The constructor has already filled this label with the sum
        /// of the listed rows.
        /// </summary>
        public void ShowShiftTotal(decimal shiftTotal, int shownRows)
        {
            TreasuryDetailsTotal.Apply(TotalAmountText, shiftTotal, shownRows);
        }

        [Obsolete("XAML self-test only")]
        public CashReturnsDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// An empty list sums to 0, which shows as 0.00. N2 follows the current culture, so 1234.5
        /// shows as 1,234.50 under en-US.
        /// </summary>
        public CashReturnsDialog(ObservableCollection<Models.Return> returns)
        {
            InitializeComponent();
            _originalItems = new ObservableCollection<Models.Return>(returns);
            ReturnsDataGrid.ItemsSource = returns;

            // حساب المجموع
            TotalAmountText.Text = returns.Sum(r => r.CashAmount).ToString("N2");
        }

        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        private async void PrintButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The button sits in a cell template, so its DataContext is the row's Return. Any
            // other sender or context ends the handler quietly, before the try.
            if ((sender as System.Windows.FrameworkElement)?.DataContext is not Models.Return returnRecord) return;
            try
            {
                Models.Return? fullReturn;
                // The return is reloaded by Id from a scoped service. The scope is disposed once
                // the load finishes, before the preview opens.
                using (var scope = App.ServiceProvider.CreateScope())
                {
                    var returnService = scope.ServiceProvider.GetRequiredService<Shared.Services.IReturnService>();
                    fullReturn = await returnService.GetReturnByIdAsync(returnRecord.Id);
                }
                if (fullReturn == null)
                {
                    DialogHelper.ShowError("تعذّر تحميل المرتجع للطباعة", "خطأ");
                    return;
                }
                var preview = new InvoicePrintPreviewDialog { Owner = this };
                preview.LoadReturnInvoice(fullReturn);
                preview.ForceA4Default();
                preview.ShowDialog();
            }
            catch (Exception ex)
            {
                // Errors from the load or the preview end here as a message instead of propagating
                // out of the async void handler.
                DialogHelper.ShowError($"خطأ في فتح المعاينة: {ex.Message}", "خطأ");
            }
        }

        private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Handling the event stops the grid's own sort, so only the code below sets the order.
            // For example, three clicks on the amount column give ascending, then descending, then
            // the original order.
            e.Handled = true;
            var column = e.Column;

            if (_lastSortColumn == column)
            {
                if (_lastSortDirection == ListSortDirection.Ascending)
                {
                    column.SortDirection = ListSortDirection.Descending;
                    _lastSortDirection = ListSortDirection.Descending;
                    ApplySort(column.SortMemberPath, ListSortDirection.Descending);
                }
                else
                {
                    column.SortDirection = null;
                    _lastSortColumn = null;
                    _lastSortDirection = null;
                    ResetToOriginalOrder();
                }
            }
            else
            {
                // A newly clicked column clears the previous column's arrow and always starts
                // ascending.
                if (_lastSortColumn != null) _lastSortColumn.SortDirection = null;
                column.SortDirection = ListSortDirection.Ascending;
                _lastSortColumn = column;
                _lastSortDirection = ListSortDirection.Ascending;
                ApplySort(column.SortMemberPath, ListSortDirection.Ascending);
            }
        }

        private void ApplySort(string sortMemberPath, ListSortDirection direction)
        {
            var collection = (ObservableCollection<Models.Return>)ReturnsDataGrid.ItemsSource;
            List<Models.Return> sorted;
            if (direction == ListSortDirection.Ascending)
            {
                // An unlisted SortMemberPath keeps the current order. OrderBy is stable, so rows
                // with equal keys keep their relative order.
                sorted = sortMemberPath switch
                {
                    nameof(Models.Return.ReturnNumber) => collection.OrderBy(r => r.ReturnNumber).ToList(),
                    nameof(Models.Return.CashAmount) => collection.OrderBy(r => r.CashAmount).ToList(),
                    nameof(Models.Return.ReturnDate) => collection.OrderBy(r => r.ReturnDate).ToList(),
                    _ => collection.ToList()
                };
            }
            else
            {
                sorted = sortMemberPath switch
                {
                    nameof(Models.Return.ReturnNumber) => collection.OrderByDescending(r => r.ReturnNumber).ToList(),
                    nameof(Models.Return.CashAmount) => collection.OrderByDescending(r => r.CashAmount).ToList(),
                    nameof(Models.Return.ReturnDate) => collection.OrderByDescending(r => r.ReturnDate).ToList(),
                    _ => collection.ToList()
                };
            }
            // The sorted list is materialized before clearing because the LINQ queries read the
            // collection lazily; clearing first would leave nothing to add back.
            collection.Clear();
            foreach (var item in sorted) collection.Add(item);
        }

        private void ResetToOriginalOrder()
        {
            var collection = (ObservableCollection<Models.Return>)ReturnsDataGrid.ItemsSource;
            collection.Clear();
            foreach (var item in _originalItems) collection.Add(item);
        }
    }
}
