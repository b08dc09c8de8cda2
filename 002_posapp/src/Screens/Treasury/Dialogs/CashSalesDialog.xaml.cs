/*
 * Lists a shift's cash sales with their summed cash amount and opens an A4 print preview of the
 * invoice for any row. The grid is bound to the very collection the caller passed, so each sort
 * clears and refills that collection in place, and a copy made in the constructor preserves the
 * starting order. DataGrid_Sorting drives the click cycle and its two state fields, and ApplySort
 * and ResetToOriginalOrder just rewrite the collection.
 */
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;

namespace pos_app.Screens.Treasury.Dialogs
{
    public partial class CashSalesDialog : BaseResponsiveDialog, ITreasuryDetailsDialog
    {
        /// <summary>
        /// A separate collection with the sales in their passed order. Nothing reorders it, which
        /// lets ResetToOriginalOrder put the rows back.
        /// </summary>
        private readonly ObservableCollection<Models.Sale> _originalItems;
        /// <summary>
        /// Last sorted column and its direction, both null when no custom sort is active.
        /// DataGrid_Sorting always changes them as a pair.
        /// </summary>
        private DataGridColumn? _lastSortColumn;
        private ListSortDirection? _lastSortDirection;

        /// <summary>
        /// Delegates to TreasuryDetailsTotal.Apply with the total label, a shift total and the
        /// count of shown rows. The constructor has already written the sum of the listed rows into
        /// that label.
        /// </summary>
        public void ShowShiftTotal(decimal shiftTotal, int shownRows)
        {
            TreasuryDetailsTotal.Apply(TotalAmountText, shiftTotal, shownRows);
        }

        [Obsolete("XAML self-test only")]
        public CashSalesDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// With no sales the sum is 0 and shows as 0.00. N2 groups thousands by the current
        /// culture, so 2500 gives 2,500.00 under en-US.
        /// </summary>
        public CashSalesDialog(ObservableCollection<Models.Sale> sales)
        {
            InitializeComponent();
            _originalItems = new ObservableCollection<Models.Sale>(sales);
            SalesDataGrid.ItemsSource = sales;

            // حساب المجموع
            TotalAmountText.Text = sales.Sum(s => s.CashAmount).ToString("N2");
        }

        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        private async void PrintButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The print button's DataContext is the row's Sale, taken from the cell template. Any
            // other sender or context returns without a message.
            if ((sender as System.Windows.FrameworkElement)?.DataContext is not Models.Sale saleRecord) return;
            try
            {
                Models.Sale? fullSale;
                // The full sale is fetched by Id through a service resolved in a fresh scope. The
                // scope is disposed after the await, so the preview receives only the loaded
                // object.
                using (var scope = App.ServiceProvider.CreateScope())
                {
                    var salesService = scope.ServiceProvider.GetRequiredService<Shared.Services.ISalesService>();
                    fullSale = await salesService.GetSaleByIdAsync(saleRecord.Id);
                }
                if (fullSale == null)
                {
                    Shared.Helpers.DialogHelper.ShowError("تعذّر تحميل الفاتورة للطباعة", "خطأ");
                    return;
                }
                var preview = new Screens.Invoices.Dialogs.InvoicePrintPreviewDialog { Owner = this };
                preview.LoadSaleInvoice(fullSale);
                preview.ForceA4Default();
                preview.ShowDialog();
            }
            catch (Exception ex)
            {
                // Failures while loading or previewing are reported here rather than propagating
                // out of the async void handler.
                Shared.Helpers.DialogHelper.ShowError($"خطأ في فتح المعاينة: {ex.Message}", "خطأ");
            }
        }

        private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Setting Handled suppresses the built-in sort. For example, clicking the date column
            // three times yields ascending, then descending, then the order the sales were passed
            // in.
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
                    // Reached when the clicked column is already sorted descending, which
                    // completes the three-state cycle.
                    column.SortDirection = null;
                    _lastSortColumn = null;
                    _lastSortDirection = null;
                    ResetToOriginalOrder();
                }
            }
            else
            {
                if (_lastSortColumn != null) _lastSortColumn.SortDirection = null;
                column.SortDirection = ListSortDirection.Ascending;
                _lastSortColumn = column;
                _lastSortDirection = ListSortDirection.Ascending;
                ApplySort(column.SortMemberPath, ListSortDirection.Ascending);
            }
        }

        private void ApplySort(string sortMemberPath, ListSortDirection direction)
        {
            var collection = (ObservableCollection<Models.Sale>)SalesDataGrid.ItemsSource;
            List<Models.Sale> sorted;
            if (direction == ListSortDirection.Ascending)
            {
                // Unknown sort paths fall through to the current order. OrderBy is stable, so rows
                // with equal keys, such as the same payment method, keep their current order.
                sorted = sortMemberPath switch
                {
                    nameof(Models.Sale.InvoiceNumber) => collection.OrderBy(s => s.InvoiceNumber).ToList(),
                    nameof(Models.Sale.CashAmount) => collection.OrderBy(s => s.CashAmount).ToList(),
                    nameof(Models.Sale.PaymentMethod) => collection.OrderBy(s => s.PaymentMethod).ToList(),
                    nameof(Models.Sale.SaleDate) => collection.OrderBy(s => s.SaleDate).ToList(),
                    _ => collection.ToList()
                };
            }
            else
            {
                sorted = sortMemberPath switch
                {
                    nameof(Models.Sale.InvoiceNumber) => collection.OrderByDescending(s => s.InvoiceNumber).ToList(),
                    nameof(Models.Sale.CashAmount) => collection.OrderByDescending(s => s.CashAmount).ToList(),
                    nameof(Models.Sale.PaymentMethod) => collection.OrderByDescending(s => s.PaymentMethod).ToList(),
                    nameof(Models.Sale.SaleDate) => collection.OrderByDescending(s => s.SaleDate).ToList(),
                    _ => collection.ToList()
                };
            }
            // ToList above has already copied the sorted rows, so clearing the source here cannot
            // empty the result.
            collection.Clear();
            foreach (var item in sorted) collection.Add(item);
        }

        private void ResetToOriginalOrder()
        {
            var collection = (ObservableCollection<Models.Sale>)SalesDataGrid.ItemsSource;
            collection.Clear();
            foreach (var item in _originalItems) collection.Add(item);
        }
    }
}
