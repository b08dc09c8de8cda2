/*
 * Shows a shift's cash purchases in a read-only grid with their treasury cash total, and lets a
 * row be reloaded in full and opened in an A4 print preview. The constructor binds the caller's
 * collection directly and saves its arrival order in a second collection. Header clicks go through
 * DataGrid_Sorting, which keeps the current column and direction in fields and either sorts the
 * bound collection or restores the saved order. ShowShiftTotal passes the same total label to
 * TreasuryDetailsTotal.Apply.
 */
using pos_app.Models;
using pos_app.Screens.Invoices.Dialogs;
using pos_app.Shared.Services;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Linq;

namespace pos_app.Screens.Treasury.Dialogs
{
    public partial class CashPurchasesDialog : BaseResponsiveDialog, ITreasuryDetailsDialog
    {
        /// <summary>
        /// Copy of the starting order that shares the Purchase items; ResetToOriginalOrder refills
        /// the grid from it.
        /// </summary>
        private readonly ObservableCollection<Purchase> _originalItems;
        /// <summary>
        /// Null together with the direction when no sort is active, which makes the next header
        /// click begin at ascending.
        /// </summary>
        private DataGridColumn? _lastSortColumn = null;
        private ListSortDirection? _lastSortDirection = null;

        /// <summary>
        /// يعرض إجماليَّ نقد المشتريات والمرتجعات كما تحسبها الخزنة لكل المردادات
        /// — وليس إجمالي الصفوف المعروضة فقط.
        /// </summary>
        public void ShowShiftTotal(decimal shiftTotal, int shownRows)
            => TreasuryDetailsTotal.Apply(TotalAmountText, shiftTotal, shownRows);
        [System.Obsolete("XAML self-test only")]
        public CashPurchasesDialog()
        {
            InitializeComponent();
        }
        
        public CashPurchasesDialog(ObservableCollection<Purchase> purchases)
        {
            InitializeComponent();
            
            // حفظ الترتيب الأصلي
            _originalItems = new ObservableCollection<Purchase>(purchases);
            
            // Binding the caller's collection itself means every sort rearranges that collection;
            // the total covers all rows, so 200 and 75.25 show as 275.25.
            PurchasesDataGrid.ItemsSource = purchases;
            
            // حساب الإجمالي
            TotalAmountText.Text = purchases.Sum(p => p.TreasuryCashAmount).ToString("N2");
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            // The print button belongs to a row, so its DataContext is that row's Purchase.
            if ((sender as System.Windows.FrameworkElement)?.DataContext is Purchase purchase)
            {
                try
                {
                    // تحميل فاتورة الشراء كاملة (العناصر/المورد) للفاتورة المحفوظة قبل عرض الطباعة
                    Purchase? fullPurchase;
                    // The purchase is reloaded by Id so the preview gets its items and supplier;
                    // the service comes from a new scope that is disposed after the await
                    // completes.
                    using (var scope = App.ServiceProvider.CreateScope())
                    {
                        var purchaseService = scope.ServiceProvider.GetRequiredService<IPurchaseService>();
                        fullPurchase = await purchaseService.GetPurchaseByIdAsync(purchase.Id);
                    }
                    // A null result shows an error and returns without opening any preview.
                    if (fullPurchase == null)
                    {
                        DialogHelper.ShowError("تعذّر تحميل فاتورة الشراء للطباعة", "خطأ");
                        return;
                    }
                    // The preview is modal and owned by this dialog, so the handler waits here
                    // until it closes.
                    var printWindow = new InvoicePrintPreviewDialog
                    {
                        Owner = this
                    };
                    printWindow.LoadPurchaseInvoice(fullPurchase);
                    printWindow.ForceA4Default();
                    printWindow.ShowDialog();
                }
                catch (System.Exception ex)
                {
                    // The handler is async void, so failures from loading or previewing are caught
                    // here and shown.
                    DialogHelper.ShowError("خطأ في فتح المعاينة: " + ex.Message, "خطأ");
                }
            }
        }

        private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Handling the event keeps the DataGrid from applying its own sort on top of the
            // manual reorder.
            e.Handled = true;
            
            var column = e.Column;
            
            // Reached only when this column was last sorted ascending; the next branch covers the
            // same column after descending.
            if (_lastSortColumn == column && _lastSortDirection == ListSortDirection.Ascending)
            {
                // الترتيب تصاعدي على العمود نفسه → انقل إلى تنازلي
                column.SortDirection = ListSortDirection.Descending;
                _lastSortDirection = ListSortDirection.Descending;
                ApplySort(column.SortMemberPath, ListSortDirection.Descending);
            }
            else if (_lastSortColumn == column)
            {
                // الترتيب تنازلي على العمود نفسه → عُد للترتيب الأصلي
                column.SortDirection = null;
                _lastSortColumn = null;
                _lastSortDirection = null;
                // Restoring the saved order completes the cycle, so a fourth click on the same
                // header sorts ascending again.
                ResetToOriginalOrder();
            }
            else
            {
                // عمود جديد → ابدأ بالتصاعدي
                if (_lastSortColumn != null)
                    _lastSortColumn.SortDirection = null;
                
                // The previous column's arrow is cleared first, so only one header shows a
                // direction.
                column.SortDirection = ListSortDirection.Ascending;
                _lastSortColumn = column;
                _lastSortDirection = ListSortDirection.Ascending;
                ApplySort(column.SortMemberPath, ListSortDirection.Ascending);
            }
        }
        
        private void ApplySort(string? sortMemberPath, ListSortDirection direction)
        {
            var items = (ObservableCollection<Purchase>)PurchasesDataGrid.ItemsSource;
            
            // Each ordering is turned into a list before the clear below, because the query reads
            // the same collection lazily. Ties keep their current order, and a path outside the
            // four cases leaves rows unchanged.
            var sortedItems = direction == ListSortDirection.Ascending
                ? sortMemberPath switch
                {
                    "PurchaseNumber" => items.OrderBy(p => p.PurchaseNumber).ToList(),
                    "Supplier.Name" => items.OrderBy(p => p.Supplier?.Name).ToList(),
                    "TreasuryCashAmount" => items.OrderBy(p => p.TreasuryCashAmount).ToList(),
                    "PurchaseDate" => items.OrderBy(p => p.PurchaseDate).ToList(),
                    _ => items.ToList()
                }
                : sortMemberPath switch
                {
                    "PurchaseNumber" => items.OrderByDescending(p => p.PurchaseNumber).ToList(),
                    "Supplier.Name" => items.OrderByDescending(p => p.Supplier?.Name).ToList(),
                    "TreasuryCashAmount" => items.OrderByDescending(p => p.TreasuryCashAmount).ToList(),
                    "PurchaseDate" => items.OrderByDescending(p => p.PurchaseDate).ToList(),
                    _ => items.ToList()
                };
            
            // Clearing and re-adding into the same instance keeps the binding and refreshes the
            // grid through change notifications.
            items.Clear();
            foreach (var item in sortedItems)
            {
                items.Add(item);
            }
        }
        
        private void ResetToOriginalOrder()
        {
            var items = (ObservableCollection<Purchase>)PurchasesDataGrid.ItemsSource;
            items.Clear();
            foreach (var item in _originalItems)
            {
                items.Add(item);
            }
        }
    }
}
