/*
 * Drives a statistics screen whose view model does the loading, while this code-behind handles
 * view-only behaviour. It defers the first data load until the control is actually visible. It
 * keeps each product row's DisplayIndex in step with the grid's default view by re-numbering after
 * every change, coalesced onto the dispatcher. It gives both grids a three-state header sort
 * (ascending, descending, then back to the model's own order). It also prints a mirrored snapshot
 * of the visible accounting cards, and opens the product-editor and category-products dialogs
 * using services resolved from a fresh DI scope.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Collections.Specialized;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Converters;
using pos_app.Screens.Inventory.Dialogs;
using pos_app.Screens.Statistics.Dialogs;
using pos_app.Shared.Helpers;
using pos_app.Shared.Helpers.Printing;
using pos_app.Shared.Services;

namespace pos_app.Screens.Statistics
{
    public partial class StatisticsScreen : UserControl
    {
        /// <summary>
        /// The column key and direction last applied to the products grid, so the next click on the
        /// same column can tell whether it should clear the sort instead of flipping it.
        /// </summary>
        private string? _lastSortColumn = null;
        private ListSortDirection? _lastSortDirection = null;
        /// <summary>
        /// Same sort tracking as above, kept separately for the categories grid so the two grids
        /// cycle independently.
        /// </summary>
        private string? _lastCatSortColumn = null;
        private ListSortDirection? _lastCatSortDirection = null;

        // Subscription الـ CollectionChanged بتاعت الـ default view لجدول المنتجات — لتحديث أرقام الصفوف
        // (DisplayIndex) مع كل عملية ترتيب أو فلتر.
        private INotifyCollectionChanged? _hookedProductsView;

        /// <summary>
        /// Event wiring only; the view model is read from DataContext whenever needed, so it can be
        /// swapped after construction.
        /// </summary>
        public StatisticsScreen()
        {
            InitializeComponent();

            // ربط ترقيم الصفوف بالـ default view بتاع جدول المنتجات عند التحميل وعند تغيّر الـ DataContext.
            SalesStatsDataGrid.Loaded += (_, _) => HookProductsViewForRenumber();
            SalesStatsDataGrid.DataContextChanged += (_, _) => HookProductsViewForRenumber();

            // تسجيل ظهور الشاشة، وتحميل البيانات المؤجلة أول ما الشاشة تظهر.
            this.IsVisibleChanged += (_, _) =>
            {
                // Written on both show and hide, so the view model's static flag always mirrors
                // the current visibility of this control.
                StatisticsScreenViewModel.IsScreenVisible = this.IsVisible;
                if (this.IsVisible
                    && DataContext is StatisticsScreenViewModel vm
                    && vm.HasPendingEntryLoad)
                {
                    // Queued at Loaded priority so layout finishes first. The inner check repeats
                    // the condition because the screen may be hidden, or the load already started,
                    // before the callback runs.
                    Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                    {
                        if (this.IsVisible && vm.HasPendingEntryLoad)
                            vm.InitializeAsync();
                    }));
                }
            };
        }

        /// <summary>
        /// ربط <see cref="ProductSalesStatistics.DisplayIndex"/> برقم الصف فعلياً:
        /// بنعيد ترقيم الصفوف في كل مرة الـ ItemsSource يتغير أو الـ default view
        /// يعمل ترتيب/فلتر.
        /// </summary>
        private void HookProductsViewForRenumber()
        {
            // GetDefaultView returns null when ItemsSource is null, which is the usual case before
            // the first load.
            var view = CollectionViewSource.GetDefaultView(SalesStatsDataGrid.ItemsSource);
            if (view == null) return;
            // Loaded and DataContextChanged can both fire for the same view; subscribing only once
            // prevents each change from triggering duplicate handlers.
            if (ReferenceEquals(view, _hookedProductsView))
            {
                RenumberProductRows();
                return;
            }
            // Detach from the previous view first, so a replaced ItemsSource no longer re-numbers
            // rows through a stale subscription.
            if (_hookedProductsView != null)
                _hookedProductsView.CollectionChanged -= OnProductsViewChanged;
            _hookedProductsView = view;
            _hookedProductsView.CollectionChanged += OnProductsViewChanged;
            RenumberProductRows();
        }

        /// <summary>
        /// True while a re-number callback is waiting on the dispatcher; a burst of sort or filter
        /// notifications then costs a single pass.
        /// </summary>
        private bool _renumberQueued;

        private void OnProductsViewChanged(object? sender, NotifyCollectionChangedEventArgs e)
            => RenumberProductRows();

        /// <summary>ترقيم الصفوف بالأرقام الجديدة لكل ProductSalesStatistics في الـ default view.</summary>
        private void RenumberProductRows()
        {
            // النداء ده ممكن ييجي من جوه CollectionChanged handler، فالترقيم بيتأجل
            // للـ dispatcher (مرة واحدة لحد ما يتنفذ).
            if (_renumberQueued) return;
            // Background priority runs after the sort or refresh that raised the notification has
            // settled, so the enumeration sees the final order.
            _renumberQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // Cleared first, so a change that arrives during or after this pass queues a fresh
                // one.
                _renumberQueued = false;
                var view = CollectionViewSource.GetDefaultView(SalesStatsDataGrid.ItemsSource);
                if (view == null) return;
                // Numbers follow the view's current order, starting at 1. Items that are not
                // ProductSalesStatistics are skipped without using up a number; for example, three
                // products sorted descending become 1, 2, 3 from top to bottom.
                int i = 1;
                foreach (var obj in view)
                {
                    if (obj is ProductSalesStatistics s)
                        s.DisplayIndex = i++;
                }
            }));
        }

        private void PrintAccountingCards_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // البطاقات الظاهرة حالياً.
                FrameworkElement? source =
                    (AccountingCardsGrid?.IsVisible == true)
                        ? AccountingCardsGrid
                        : (AverageCardsPanel?.IsVisible == true ? AverageCardsPanel : null);

                // تحقق من أن الـ source موجود وله أبعاد صالحة
                if (source == null || source.ActualWidth < 1 || source.ActualHeight < 1)
                {
                    // The capture needs a panel that is shown and has a real size, otherwise there
                    // is nothing to render into a bitmap.
                    DialogHelper.ShowWarning("اعرض البطاقات المحاسبية أولاً ثم اطبع", "تحذير");
                    return;
                }

                // تحديث ثابت لقياسات الـ source قبل التقاط الصورة
                source.UpdateLayout();

                double contentW = source.ActualWidth;
                double contentH = source.ActualHeight;
                // هامش أبيض حول المحتوى
                const double padding = 22;
                // Worked sizes: for a 400×200 card area, the page is 444×244 and the drawn image
                // is 422×222, so only one padding width is added to the image.
                double pageW = contentW + (padding * 2);
                double pageH = contentH + (padding * 2);
                double imageW = contentW + padding;
                double imageH = contentH + padding;

                // التقاط صورة للبطاقات الحالية
                int imgW = (int)Math.Ceiling(imageW * 2);
                int imgH = (int)Math.Ceiling(imageH * 2);
                // Pixel counts are doubled and the DPI is set to 192 (twice 96), so the bitmap
                // still measures imageW×imageH units but at double resolution, giving sharper
                // print.
                var cardsImage = new RenderTargetBitmap(imgW, imgH, 192, 192, PixelFormats.Pbgra32);
                cardsImage.Render(source);

                // عكس أفقي للصورة (RTL للطباعة) فوق خلفية بيضاء
                var flippedVisual = new DrawingVisual();
                using (var dc = flippedVisual.RenderOpen())
                {
                    dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, pageW, pageH));
                    // A scale of -1 about the page's horizontal centre mirrors everything drawn
                    // until Pop; the white background is drawn beforehand and so is unaffected.
                    dc.PushTransform(new ScaleTransform(-1, 1, pageW / 2, 0));
                    dc.DrawImage(cardsImage, new Rect(padding, padding, imageW, imageH));
                    dc.Pop();
                }

                // The final page is rendered at the same 2× scale. Freezing makes it immutable, so
                // it can be handed safely to the report-building lambda.
                var snapshot = new RenderTargetBitmap((int)Math.Ceiling(pageW * 2), (int)Math.Ceiling(pageH * 2), 192, 192, PixelFormats.Pbgra32);
                snapshot.Render(flippedVisual);
                snapshot.Freeze();

                // معاينة الطباعة بالفترة اللي المستخدم حددها والعدد الفعلي للأيام
                var vm = DataContext as StatisticsScreenViewModel;
                // Without a view model, the report falls back to today for both ends of the period
                // and a one-day count.
                var (printFrom, printTo) = vm?.ReportPeriodForPrint() ?? (DateTime.Today, DateTime.Today);
                int printDays = vm?.DaysCount ?? 1;
                // The report is passed as a factory, with a title and a formatted caption showing
                // the period in yyyy-MM-dd form.
                PrintHelperExtensions.PreviewReport(
                    () => AnalyticsReportsBuilder.CreateAccountingCardsImageReport(snapshot, pageW, pageH, printFrom, printTo, printDays),
                    "بطاقات المحاسبة",
                    $"📊 *بَطاقات المُحاسبة*\n• الفَترة: {printFrom:yyyy-MM-dd} ⟶ {printTo:yyyy-MM-dd}");
            }
            catch (Exception ex)
            {
                // Any failure during capture, rendering or preview is reported to the user instead
                // of escaping the click handler.
                DialogHelper.ShowError("خطأ في الطباعة:\n" + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// تحويل عجلة الماوس لتمرير أفقي في شريط التصنيفات.
        /// </summary>
        private void CategoriesHost_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only a ScrollViewer sender is handled; any other sender leaves the wheel event
            // untouched.
            if (sender is not ScrollViewer viewer) return;
            // الشريط مش محتاج تمرير (محتواه أصغر من عرضه)
            if (viewer.ScrollableWidth <= 0.5) return;
            if (e.Delta == 0) return;

            // Half the wheel delta is used: a typical 120-unit notch moves 60 units, and scrolling
            // up (positive delta) moves toward a smaller offset. Marking the event handled stops
            // the outer vertical scroll.
            viewer.ScrollToHorizontalOffset(viewer.HorizontalOffset - e.Delta / 2.0);
            e.Handled = true;
        }

        private void SalesStatsDataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // SortMemberPath identifies the column, so clicks on the same header compare equal
            // across events.
            string sortingKey = e.Column.SortMemberPath;

            // Third click on the same column: the grid's own sort is cancelled, its arrow removed
            // and the view's sort descriptions cleared, so rows return to the order the view model
            // produces.
            if (sortingKey == _lastSortColumn && _lastSortDirection == ListSortDirection.Descending)
            {
                e.Handled = true;
                e.Column.SortDirection = null;
                var grid = SalesStatsDataGrid;
                var view = System.Windows.Data.CollectionViewSource.GetDefaultView(grid.ItemsSource);
                view?.SortDescriptions.Clear();
                _lastSortColumn = null;
                _lastSortDirection = null;

                // العمود رجع لوضعه الطبيعي → إعادة تطبيق الترتيب الافتراضي من الموديل.
                if (DataContext is StatisticsScreenViewModel vmHeader)
                    vmHeader.RefreshSalesStatistics();
                return;
            }

            // Records the direction the grid is about to apply. A column with no sort or a
            // descending sort goes ascending; an ascending one goes descending.
            _lastSortColumn = sortingKey;
            _lastSortDirection = e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;

            // بعد الـ UI sort، نعيد ترقيم المنتجات من 1 (الـ DisplayIndex
            // المرئي في العمود الأول يتغير حسب الترتيب الجديد).
            RenumberProductRows();
        }

        /// <summary>
        /// Same three-click cycle as the products grid, but no re-numbering, since category rows
        /// carry no display index here.
        /// </summary>
        private void CategoryStatsDataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            string sortingKey = e.Column.SortMemberPath;

            if (sortingKey == _lastCatSortColumn && _lastCatSortDirection == ListSortDirection.Descending)
            {
                e.Handled = true;
                e.Column.SortDirection = null;
                var grid = CategoryStatsDataGrid;
                var view = System.Windows.Data.CollectionViewSource.GetDefaultView(grid.ItemsSource);
                view?.SortDescriptions.Clear();
                _lastCatSortColumn = null;
                _lastCatSortDirection = null;

                // العمود رجع لوضعه الطبيعي → إعادة تطبيق الترتيب الافتراضي من الموديل.
                if (DataContext is StatisticsScreenViewModel vmHeader)
                    vmHeader.RefreshCategoryStatistics();
                return;
            }

            _lastCatSortColumn = sortingKey;
            _lastCatSortDirection = e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
        }

        // دبل كليك على صف منتج → فتح نافذة تعديل المنتج
        // (بنتأكد الأول إن الضغط كان على صف فعلاً عن طريق OriginalSource → DataGridRow).
        private async void ProductRow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Climbing from OriginalSource to a DataGridRow ignores double-clicks on headers,
            // scrollbars or empty grid space.
            var depObject = e.OriginalSource as DependencyObject;
            var row = depObject == null ? null : pos_app.Shared.Converters.VisualTreeHelpers.GetParent<DataGridRow>(depObject);
            if (row == null) return;
            // The row is taken from SelectedItem, which the first click of the double-click has
            // already set.
            if (SalesStatsDataGrid.SelectedItem is not ProductSalesStatistics product) return;
            await OpenProductEditorAsync(product.Barcode, product.ProductName);
        }

        /// <summary>جلب المنتج بالباركود المحفوظ في جلسة البيع ثم فتح نافذة تعديل المنتج.</summary>
        internal async System.Threading.Tasks.Task OpenProductEditorAsync(string barcode, string displayName)
        {
            // A blank barcode cannot be looked up, so the method returns quietly with no message.
            if (string.IsNullOrWhiteSpace(barcode)) return;
            try
            {
                Product? product;
                // The scope, and the service from it, is disposed once the lookup completes,
                // before the modal dialog opens.
                using (var scope = App.ServiceProvider.CreateScope())
                {
                    var productService = scope.ServiceProvider.GetRequiredService<IProductService>();
                    product = await productService.GetProductByBarcodeAsync(barcode);
                }
                if (product == null)
                {
                    DialogHelper.ShowWarning($"لم يُعثر على المنتج «{displayName}» في المخزون (قد يكون محذوفاً أو تغيّر باركوده)", "تحذير");
                    return;
                }

                var dialog = new ProductDialog(product)
                {
                    Owner = Window.GetWindow(this)
                };
                // Statistics are reloaded only when the dialog returns true; a cancelled edit
                // leaves the current figures unchanged.
                if (dialog.ShowDialog() == true && DataContext is StatisticsScreenViewModel vm)
                    await vm.LoadProductSalesStatisticsAsync();
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في فتح تعديل المنتج:\n" + ex.Message, "خطأ");
            }
        }

        /// <summary>الضغط على اسم التصنيف → نافذة منفصلة بمنتجات التصنيف في الفترة مع المخزون الحالي</summary>
        private async void CategoryName_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's DataContext is its category row; a click from any other
            // context is ignored.
            if ((sender as FrameworkElement)?.DataContext is not CategorySalesStatistics category) return;
            if (DataContext is not StatisticsScreenViewModel vm) return;
            try
            {
                // المخزون الحالي لكل منتج من منتجات التصنيف في الفترة
                var barcodes = new System.Collections.Generic.List<string>();
                // Null CategoryIds become -1, so those lines match only a category whose id is -1.
                // Lines without a barcode are skipped because stock is fetched by barcode.
                foreach (var line in vm.AllProductStatistics)
                {
                    if (line.CategoryId.GetValueOrDefault(-1) == category.CategoryId
                        && !string.IsNullOrWhiteSpace(line.Barcode))
                        barcodes.Add(line.Barcode!);
                }
                System.Collections.Generic.Dictionary<string, double> stocks;
                using (var scope = App.ServiceProvider.CreateScope())
                {
                    var productService = scope.ServiceProvider.GetRequiredService<IProductService>();
                    // Returns the stock quantity for each barcode in one call; this map and the
                    // period data go to the dialog together.
                    stocks = await productService.GetStockByBarcodesAsync(barcodes);
                }

                // The dialog receives the full product list, the current sort mode, the period and
                // the stock map, and is shown modally over this window.
                new CategoryProductsDialog(
                    category,
                    vm.AllProductStatistics,
                    vm.SelectedCategorySortMode,
                    vm.FromDate,
                    vm.ToDate,
                    stocks)
                {
                    Owner = Window.GetWindow(this)
                }.ShowDialog();
            }
            catch (Exception ex)
            {
                // Errors from the stock query or the dialog are reported in a message rather than
                // thrown out of the async void handler.
                DialogHelper.ShowError("خطأ في فتح منتجات التصنيف:\n" + ex.Message, "خطأ");
            }
        }
    }
}
