/*
 * Lists a shift's cash purchase returns in a read-only grid with a cash total, reloads any row in
 * full for an A4 print preview, and replaces the grid's built-in sorting with a three-step cycle.
 * The constructor binds the grid to the caller's own collection and keeps a copy of its starting
 * order. DataGrid_Sorting tracks the active column and direction in two fields and reorders that
 * bound collection in place through ApplySort or ResetToOriginalOrder.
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
    public partial class CashPurchaseReturnsDialog : BaseResponsiveDialog, ITreasuryDetailsDialog
    {
        /// <summary>
        /// A separate collection holding the same items in arrival order, so clearing the bound
        /// collection during a sort never loses that order.
        /// </summary>
        private readonly ObservableCollection<PurchaseReturn> _originalItems;
        /// <summary>
        /// Both this and the direction are null while the grid shows the original order;
        /// DataGrid_Sorting reads them to choose the next step.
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
        public CashPurchaseReturnsDialog()
        {
            InitializeComponent();
        }
        
        public CashPurchaseReturnsDialog(ObservableCollection<PurchaseReturn> returns)
        {
            InitializeComponent();
            
            // حفظ الترتيب الأصلي
            _originalItems = new ObservableCollection<PurchaseReturn>(returns);
            
            // The grid is bound to the caller's collection, not a copy, so sorting reorders the
            // caller's list too; the total sums every row, for example 100.50 and 49.50 give
            // 150.00.
            ReturnsDataGrid.ItemsSource = returns;
            
            // إجمالي ما أثَّر على الخزنة لهذه المرتجعات
            TotalAmountText.Text = returns.Sum(r => r.TreasuryCashAmount).ToString("N2");
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            // The button lives in a row template, so its DataContext is that row's return; any
            // other context does nothing.
            if ((sender as System.Windows.FrameworkElement)?.DataContext is PurchaseReturn returnItem)
            {
                try
                {
                    // تحميل فاتورة المرتجع كاملة (العناصر/المورد) قبل عرض الطباعة
                    PurchaseReturn? fullReturn;
                    // The row may lack items and supplier, so the return is fetched again by Id
                    // through a service from a fresh DI scope, disposed once the load finishes.
                    using (var scope = App.ServiceProvider.CreateScope())
                    {
                        var purchaseReturnService = scope.ServiceProvider.GetRequiredService<IPurchaseReturnService>();
                        fullReturn = await purchaseReturnService.GetPurchaseReturnByIdAsync(returnItem.Id);
                    }
                    if (fullReturn == null)
                    {
                        DialogHelper.ShowError("تعذّر تحميل فاتورة المرتجع للطباعة", "خطأ");
                        return;
                    }
                    var printWindow = new InvoicePrintPreviewDialog
                    {
                        Owner = this
                    };
                    printWindow.LoadPurchaseReturnInvoice(fullReturn);
                    printWindow.ForceA4Default();
                    printWindow.ShowDialog();
                }
                catch (System.Exception ex)
                {
                    // Because the handler is async void, this catch is where load and preview
                    // failures surface as a message.
                    DialogHelper.ShowError("خطأ في فتح المعاينة: " + ex.Message, "خطأ");
                }
            }
        }

        private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Marking the event handled stops the DataGrid sorting its own view, so order comes
            // only from rearranging the bound collection.
            e.Handled = true;
            
            var column = e.Column;
            
            // Repeated clicks on one header cycle ascending, descending, original; three clicks on
            // the amount give smallest first, largest first, then arrival order.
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
                // With both fields cleared, the next click on any column starts again at
                // ascending.
                _lastSortColumn = null;
                _lastSortDirection = null;
                ResetToOriginalOrder();
            }
            else
            {
                // عمود جديد → ابدأ بالتصاعدي
                if (_lastSortColumn != null)
                    _lastSortColumn.SortDirection = null;
                
                column.SortDirection = ListSortDirection.Ascending;
                _lastSortColumn = column;
                _lastSortDirection = ListSortDirection.Ascending;
                ApplySort(column.SortMemberPath, ListSortDirection.Ascending);
            }
        }
        
        private void ApplySort(string? sortMemberPath, ListSortDirection direction)
        {
            var items = (ObservableCollection<PurchaseReturn>)ReturnsDataGrid.ItemsSource;
            
            // ToList materialises each ordering before the collection is cleared, since the lazy
            // query would otherwise read an emptied source. OrderBy is stable, a null supplier
            // name sorts first ascending, and an unknown path keeps the current order.
            var sortedItems = direction == ListSortDirection.Ascending
                ? sortMemberPath switch
                {
                    "ReturnNumber" => items.OrderBy(r => r.ReturnNumber).ToList(),
                    "Supplier.Name" => items.OrderBy(r => r.Supplier?.Name).ToList(),
                    "TreasuryCashAmount" => items.OrderBy(r => r.TreasuryCashAmount).ToList(),
                    "ReturnDate" => items.OrderBy(r => r.ReturnDate).ToList(),
                    _ => items.ToList()
                }
                : sortMemberPath switch
                {
                    "ReturnNumber" => items.OrderByDescending(r => r.ReturnNumber).ToList(),
                    "Supplier.Name" => items.OrderByDescending(r => r.Supplier?.Name).ToList(),
                    "TreasuryCashAmount" => items.OrderByDescending(r => r.TreasuryCashAmount).ToList(),
                    "ReturnDate" => items.OrderByDescending(r => r.ReturnDate).ToList(),
                    _ => items.ToList()
                };
            
            // Refilling the same instance lets the grid update through change notifications
            // without rebinding ItemsSource.
            items.Clear();
            foreach (var item in sortedItems)
            {
                items.Add(item);
            }
        }
        
        private void ResetToOriginalOrder()
        {
            var items = (ObservableCollection<PurchaseReturn>)ReturnsDataGrid.ItemsSource;
            items.Clear();
            foreach (var item in _originalItems)
            {
                items.Add(item);
            }
        }
    }
}
