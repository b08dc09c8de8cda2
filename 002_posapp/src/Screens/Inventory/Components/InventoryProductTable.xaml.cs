/*
 * Drives the inventory product grid and builds its ViewModel itself. The constructor wires several
 * things: the quantity column width follows the ViewModel, changes to the collection view trigger
 * a deferred renumbering of each row's DisplayIndex, focus requests select a product, and
 * Loaded/Unloaded attach and detach the window-level popup handlers and the print handler. Sorting
 * replaces the grid's default with a descending, ascending, reset cycle, tracked in
 * _lastSortColumn/_lastSortDirection, with a custom comparer for barcodes. Filter popups open from
 * header buttons and close on an outside click, Escape, window deactivation or a ViewModel
 * request; a close timestamp stops the same click from reopening them. Printing snapshots the
 * displayed rows, the visible columns and the active sort.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Threading;
using pos_app.Models;
using pos_app.Screens.Inventory.ViewModels;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Inventory.Components
{
    /// <summary>
    /// InventoryProductTable.xaml 的交互逻辑
    /// </summary>
    public partial class InventoryProductTable : UserControl
    {
        /// <summary>
        /// Keeps PrintListRequested subscribed at most once, even though Loaded can fire again each
        /// time the control is shown.
        /// </summary>
        private bool _printHooked;

        // 追踪上一次排序状态（自定义排序无 SortDirection 信号可读）
        private string? _lastSortColumn;
        /// <summary>
        /// Null means the column is unsorted; together with _lastSortColumn this decides the next
        /// step of the three-state cycle in ProductsDataGrid_Sorting.
        /// </summary>
        private ListSortDirection? _lastSortDirection;
        

        // 弹窗开启时挂的宿主窗口（用于「点击弹窗之外即关闭」的点外关闭；解绑用）
        private Window? _hookedWindow;
        
        // 运行时修改「数量」列宽度（跟随 ViewModel 的 QuantityColumnWidth）
        private void HookQuantityWidth()
        {
            // The constructor assigns the ViewModel before calling this, so the early return only
            // applies if the DataContext is something else.
            var vm = DataContext as InventoryProductTableViewModel;
            if (vm == null)
            {
            return;
            }
            // The handler is anonymous and never detached, so it lives as long as the ViewModel
            // does.
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(InventoryProductTableViewModel.QuantityColumnWidth))
                {
                    ApplyQuantityWidth(vm);
                }
            };
            // Applies the current value once, because PropertyChanged only reports later changes.
            ApplyQuantityWidth(vm);
        }

        private void ApplyQuantityWidth(InventoryProductTableViewModel vm)
        {
            // The column is found by its filter key rather than its position, so reordering
            // columns does not matter; if no column has the key "Quantity", width changes are
            // ignored.
            var col = ProductsDataGrid.Columns.FirstOrDefault(c => ColumnFilterKey.GetKey(c) == "Quantity");
            if (col != null)
            {
                col.Width = new DataGridLength(vm.QuantityColumnWidth);
            }
        }

        // 当前筛选弹窗锚定的控件（列标题上的筛选按钮）
        private FrameworkElement? _lastFilterTarget;

        // ----- 点击列标题招出的筛选弹窗 -----

        // 行重编号所订阅的视图；见 HookViewForRenumber
        private System.Collections.Specialized.INotifyCollectionChanged? _hookedView;
        /// <summary>
        /// Set while a renumber pass is waiting on the dispatcher, so a burst of collection changes
        /// collapses into a single pass.
        /// </summary>
        private bool _renumberQueued;
        
        private void HookPrintRequests()
        {
            // Makes the hook idempotent across repeated Loaded events.
            if (_printHooked)
            {
                return;
            }
            InventoryEvents.PrintListRequested += OnPrintListRequested;
            _printHooked = true;
        }

        private void UnhookPrintRequests()
        {
            if (!_printHooked)
            {
                return;
            }
            InventoryEvents.PrintListRequested -= OnPrintListRequested;
            _printHooked = false;
        }

        private void OnPrintListRequested(object? sender, PrintListRequestedEventArgs e)
        {
            // 多个承载页只有一份可见，顶栏按钮对准它
            if (!IsVisible)
            {
                return;
            }

            // Null means either the grid shows no rows or there is no ViewModel; both cases end in
            // the warning dialog below.
            var printable = CapturePrint(e.CategoryLabel);
            if (printable == null)
            {
                DialogHelper.ShowWarning("لا أصناف في الجدول الآن — لا شيء يُطبع", "تحذير");
                return;
            }

            try
            {
                // A failure while previewing is shown as an error dialog with the exception
                // message instead of escaping from the event handler.
                printable.PreviewReport();
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("تعذّر فتح معاينة الطباعة:\n" + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// 抓取「当前可见的这张表」成一份 <see cref="InventoryListPrint"/>：本页当前行（即排序/筛选/搜索
        /// 之后的视图）× 可见列（DisplayIndex 序） × 当前排序列。
        /// 空表 / 找不到 ViewModel → null。<paramref name="now"/> 给测试固定时钟。
        /// </summary>
        internal InventoryListPrint? CapturePrint(string categoryLabel, DateTime? now = null)
        {
            // Items reflects the view's current filter and order, so the snapshot holds exactly
            // the on-screen rows in on-screen order.
            var rows = DisplayedRows();
            if (rows.Count == 0 || DataContext is not InventoryProductTableViewModel vm)
            {
                return null;
            }
            // The active sort is passed to the ViewModel so the printed description can state it;
            // without an injected time the current clock is used.
            return new InventoryListPrint(rows, VisibleColumnKeys(), vm.DescribeViewForPrint(categoryLabel, ColumnSort()),
                now ?? DateTime.Now);
        }

        /// <summary>只看「正在显示」的行（视图当前的筛选与顺序）。</summary>
        internal List<Product> DisplayedRows() => ProductsDataGrid.Items.OfType<Product>().ToList();

        /// <summary>当前可见列的键，按视图的显示顺序（用户拖过的列顺序也带上）。键取 ReportColumnKey。</summary>
        internal List<string> VisibleColumnKeys() =>
            ProductsDataGrid.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex)
                .Select(ReportColumnKey.GetKey).Where(k => !string.IsNullOrEmpty(k)).ToList();

        /// <summary>当前排序列 → 自描述的「排序」参数项。标题取目录，目录没有时取列标题文本；
        /// 数值感取自目录（IsText=false ⇒ 数值，条码与快捷标记除外）。多列同时排只认第一个。</summary>
        internal InventoryListSort? ColumnSort()
        {
            // The Sorting handler clears every other column's direction, so normally at most one
            // column matches.
            var col = ProductsDataGrid.Columns.FirstOrDefault(c => c.SortDirection.HasValue);
            if (col == null)
            {
                return null;
            }
            var info = InventoryListColumns.Of(ReportColumnKey.GetKey(col));
            // Line breaks in a header become spaces, so a two-line header prints on one line.
            var header = info?.Header ?? (col.Header as string ?? string.Empty).Replace('\n', ' ');
            // Barcode and IsQuick count as non-numeric even when the catalog marks them as not
            // text.
            var numeric = info is { IsText: false } && info.Key != nameof(Product.Barcode) && info.Key != "IsQuick";
            return new InventoryListSort(header, col.SortDirection == ListSortDirection.Descending, numeric);
        }
        
        // 关闭弹窗后立刻的命中测试会穿透打到触发按钮上 → 300ms 内同一按钮的点击视为关闭（再点=关闭弹窗）
        private DateTime _filterClosedAt = DateTime.MinValue;

        public InventoryProductTable()
        {
            InitializeComponent();
            // Must come before HookQuantityWidth and the CloseRequested subscription below,
            // because both read this DataContext.
            DataContext = new InventoryProductTableViewModel();
            HookQuantityWidth();

            // 焦点请求在构造时订阅；Loaded 每次显示该控件都会触发，故先退订再订阅，保证只挂一份
            ProductsDataGrid.Loaded += (_, _) => HookViewForRenumber();
            ProductsDataGrid.DataContextChanged += (_, _) => HookViewForRenumber();
            InventoryEvents.FocusProductRowRequested += OnFocusProductRow;
            Loaded += (_, _) =>
            {
                InventoryEvents.FocusProductRowRequested -= OnFocusProductRow;
                InventoryEvents.FocusProductRowRequested += OnFocusProductRow;
            };
            Unloaded += (_, _) => InventoryEvents.FocusProductRowRequested -= OnFocusProductRow;

            // VM 要求「选择」时关闭招出的筛选弹窗
            if (DataContext is InventoryProductTableViewModel vm)
            {
                // Lets the ViewModel close the popup itself, for example after a selection.
                vm.ColumnFilters.CloseRequested += CloseFilterPopup;
            }

            // Deferred to Loaded because Window.GetWindow only finds a window once the control is
            // in a window's tree.
            Loaded += (_, _) => HookWindowForFilterPopup();
            Unloaded += (_, _) => UnhookWindowForFilterPopup();

            Loaded += (_, _) => HookPrintRequests();
            Unloaded += (_, _) => UnhookPrintRequests();
        }

        /// <summary>
        /// 标题上的筛选按钮左键按下 = 招出/关闭该列的筛选弹窗。
        /// PreviewMouseLeftButtonDown + Handled：事件不再传给列标题。
        /// 同一按钮再点 = 关闭弹窗。
        /// </summary>
        private void FilterButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marked handled before any checks, so even an ignored click never reaches the column
            // header and never starts a sort.
            e.Handled = true;
            // The column key comes from the button's Tag; a missing, non-string or empty Tag does
            // nothing.
            if (sender is not FrameworkElement target || target.Tag is not string key ||
                key.Length == 0)
            {
            return;
            }

            if (DataContext is not InventoryProductTableViewModel vm)
            {
            return;
            }

            if (FilterPopup.IsOpen && ReferenceEquals(FilterPopup.PlacementTarget, target))
            {
                CloseFilterPopup(); // 再点=关闭（同一按钮的切换）
            }
            else if ((DateTime.Now - _filterClosedAt).TotalMilliseconds < 300 &&
                     ReferenceEquals(_lastFilterTarget, target))
            {
                // 本按钮刚被裸激活关闭（命中穿透而非第二次真点击）→ 保持关闭
            }
            else
            {
                OpenFilterFor(vm, key, target);
            }
        }

        /// <summary>
        /// 招出某列的筛选弹窗；该列带区间输入时把焦点放到「最小值」框。
        /// </summary>
        internal void OpenFilterFor(InventoryProductTableViewModel vm, string key, FrameworkElement target)
        {
            // Loads this column's candidates into the shared filter editor before the popup
            // becomes visible.
            vm.ColumnFilters.BeginEdit(key, vm.CandidatesFor(key));
            FilterPopup.PlacementTarget = target;
            // Remembered so the 300 ms suppression only applies to the button whose popup just
            // closed.
            _lastFilterTarget = target;
            FilterPopup.IsOpen = true;

            if (!vm.ColumnFilters.HasRange)
            {
                return;
            }

            // Deferred to Input priority so the popup's content exists before focus moves into the
            // minimum box.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                FilterAtLeastBox.Focus();
                FilterAtLeastBox.SelectAll();
            }));
        }

        internal void CloseFilterPopup()
        {
            if (!FilterPopup.IsOpen)
            {
                return;
            }
            FilterPopup.IsOpen = false;
            // Records the close time that FilterButton_PreviewMouseLeftButtonDown compares
            // against.
            _filterClosedAt = DateTime.Now;
        }

        /// <summary>
        /// 在数值框按 Enter = 立即应用区间（不等弹窗关闭）。
        /// </summary>
        private void FilterRangeBox_KeyDown(object sender, KeyEventArgs e)
        {
            // 只处理回车
            if (e.Key != Key.Enter || DataContext is not InventoryProductTableViewModel vm)
            {
            return;
            }
            e.Handled = true;
            // Applies the range while the popup stays open.
            vm.ColumnFilters.ApplyRange();
        }

        // ----- 点外关闭弹窗的宿主窗口钩子（WPF 默认不关 Popup）-----
        private void HookWindowForFilterPopup()
        {
            var w = Window.GetWindow(this);
            // The same window is not hooked twice; a different window first releases the old one's
            // handlers.
            if (w is null || ReferenceEquals(w, _hookedWindow))
            {
            return;
            }
            UnhookWindowForFilterPopup();
            _hookedWindow = w;
            w.PreviewMouseDown += OnWindowPreviewMouseDown;
            w.PreviewKeyDown += OnWindowPreviewKeyDown;
            w.Deactivated += OnWindowDeactivated;
        }

        private void UnhookWindowForFilterPopup()
        {
            if (_hookedWindow is null)
            {
            return;
            }
            _hookedWindow.PreviewMouseDown -= OnWindowPreviewMouseDown;
            _hookedWindow.PreviewKeyDown -= OnWindowPreviewKeyDown;
            _hookedWindow.Deactivated -= OnWindowDeactivated;
            _hookedWindow = null;
        }

        private void OnWindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!FilterPopup.IsOpen)
            {
                return;
            }
            if (e.OriginalSource is not DependencyObject src)
            {
            return;
            }
            // Popup content has its own PresentationSource, so a click source that differs from
            // the host window's lies inside the popup.
            var hostSource = PresentationSource.FromVisual(_hookedWindow!);
            var popupSource = PresentationSource.FromDependencyObject(src);
            // A click whose source cannot be resolved, or that lies in the host window, closes the
            // popup.
            if (popupSource != null && !ReferenceEquals(popupSource, hostSource))
            {
            return; // Popup 是另一棵可视树 = 点的是弹窗本身
            }
            CloseFilterPopup();
        }

        private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (FilterPopup.IsOpen && e.Key == Key.Escape)
            {
                CloseFilterPopup();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Switching to another window or application always closes the popup.
        /// </summary>
        private void OnWindowDeactivated(object? sender, EventArgs e)
        {
            CloseFilterPopup();
        }
        
        // 跳转到某商品：等视图更新后，若该行在视图中则选中并滚入视野
        private void OnFocusProductRow(object? sender, FocusProductRowEventArgs e)
        {
            // Background priority lets the view apply pending updates first; a product that is
            // filtered out of the view is not selected.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (!ProductsDataGrid.Items.Contains(e.Product))
                {
                return;
                }
                ProductsDataGrid.SelectedItem = e.Product;
                ProductsDataGrid.ScrollIntoView(e.Product);
            }));
        }

        // 订阅「视图」的集合变更（增/删/重排后重编号）
        private void HookViewForRenumber()
        {
            // The default view is the one the grid displays, so its filter and sort define the
            // numbering.
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(ProductsDataGrid.ItemsSource);
            if (view is null) return;

            if (ReferenceEquals(view, _hookedView))
            {
                // 同一视图已订阅：只把当前视图立刻编一次号
                RenumberRows();
                return;
            }
            if (_hookedView != null)
            {
                _hookedView.CollectionChanged -= OnViewChanged; // 先退掉上一份视图
            }
            _hookedView = view;
            _hookedView.CollectionChanged += OnViewChanged;

            RenumberRows(); // 立刻把当前视图编一次号
        }

        private void OnViewChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            RenumberRows();
        }

        // 增删/重排后总是编顺序号。调度到 Background 优先级，保证排在 WPF 内部
        // 更新完视图之后；用一个 _renumberQueued 防重入，避免编号回调触发集合
        // 变更后又自调导致的死循环
        private void RenumberRows()
        {
            if (_renumberQueued)
            {
            return;
            }
            _renumberQueued = true;

            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // The flag is cleared before numbering, so changes that arrive during the pass
                // schedule a new one.
                _renumberQueued = false;
                var view = System.Windows.Data.CollectionViewSource.GetDefaultView(ProductsDataGrid.ItemsSource);
                if (view is null)
                return;

                // Numbers follow view order starting at 1: three visible rows get 1, 2 and 3
                // wherever they sit in the source list. Non-Product items are skipped and use no
                // number.
                int i = 1;
                foreach (var item in view)
                {
                    if (item is Product p)
                        p.DisplayIndex = i++;
                }
            }));
        }
        
        // 行双击 → 与编辑按钮同一命令；编辑按钮不显示时无动作
        private void DataGridRow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row && row.Item is Product product)
            {
                // Double-click is disabled exactly when the edit button is hidden.
                if (DataContext is not InventoryProductTableViewModel vm || !vm.ShowEditProductButton)
                return;
                // A null command gives null, which is not true, so nothing runs.
                if (vm.EditCommand?.CanExecute(product) == true)
                    vm.EditCommand.Execute(product);
            }
        }
        
        // 列头单击顺序 = 降(▼) → 升(▲) → 还原；还原时清掉排序并让 ViewModel 重新载入
        private void ProductsDataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            var sortBy = e.Column.SortMemberPath;
            // Columns without a sort member path return before Handled is set, so they keep the
            // grid's default behaviour.
            if (string.IsNullOrEmpty(sortBy)) return;

            // 自处理排序：拦截系统默认行为（其下一次点击会翻转方向，致三态卡死）
            e.Handled = true;

            // For other view types the event is already handled, so the click does nothing.
            if (System.Windows.Data.CollectionViewSource.GetDefaultView(ProductsDataGrid.ItemsSource) is not ListCollectionView view)
                return;

            ListSortDirection? next;
            // Trace: first click on Name gives descending, the second ascending, the third reset;
            // clicking Price next starts again at descending.
            if (sortBy != _lastSortColumn)
                next = ListSortDirection.Descending;
            else if (_lastSortDirection == ListSortDirection.Descending)
                next = ListSortDirection.Ascending;
            else if (_lastSortDirection == ListSortDirection.Ascending)
                next = null;
            else
                next = ListSortDirection.Descending;

            // Clears every arrow so only the newly sorted column shows one.
            foreach (var c in ProductsDataGrid.Columns)
                c.SortDirection = null;

            if (next == null)
            {
                view.SortDescriptions.Clear();
                view.CustomSort = null;
                _lastSortColumn = null;
                _lastSortDirection = null;
                (DataContext as InventoryProductTableViewModel)?.RefreshData();
                RenumberRows();
                return;
            }

            e.Column.SortDirection = next;
            // Matches the SortMemberPath string, not the column header.
            if (sortBy == "Barcode")
            {
                // 条码按数值排（纯数字条码在前），不按字典序
                view.SortDescriptions.Clear();
                view.CustomSort = new BarcodeNumericComparer(next.Value);
            }
            else
            {
                view.CustomSort = null;
                view.SortDescriptions.Clear();
                // Only one sort key is ever active; an earlier column's key is replaced.
                view.SortDescriptions.Add(new SortDescription(sortBy, next.Value));
            }

            _lastSortColumn = sortBy;
            _lastSortDirection = next;
            RenumberRows();
        }

        // 条码比较器：分组行与非分组行分开；同组内纯数字条码按数值比较，排在非数字条码之前
        private class BarcodeNumericComparer : IComparer
        {
            private readonly ListSortDirection _direction;

            public BarcodeNumericComparer(ListSortDirection direction)
            {
                _direction = direction;
            }

            public int Compare(object? x, object? y)
            {
                if (x is not Product a || y is not Product b)
                {
                    return 0;
                }

                // Grouped and ungrouped rows never mix: grouped rows come last in ascending order
                // and first in descending order.
                if (a.IsGrouped != b.IsGrouped)
                {
                    if (_direction != ListSortDirection.Descending)
                    {
                        return a.IsGrouped ? 1 : -1;
                    }
                    return a.IsGrouped ? -1 : 1;
                }

                return CompareBarcodes(a.Barcode, b.Barcode, _direction);
            }

            private static int CompareBarcodes(string? first, string? second, ListSortDirection direction)
            {
                // TryParse fails for null, for non-digit text and for values beyond the range of
                // long, so such barcodes count as text.
                var firstIsNumber = long.TryParse(first, out var firstValue);
                var secondIsNumber = long.TryParse(second, out var secondValue);

                int result;
                if (firstIsNumber && secondIsNumber)
                {
                    result = firstValue.CompareTo(secondValue);
                }
                else if (firstIsNumber)
                {
                    // A numeric barcode sorts before a text barcode before the direction is
                    // applied.
                    result = -1;
                }
                else if (secondIsNumber)
                {
                    result = 1;
                }
                else
                {
                    // Text barcodes compare ordinally, with null treated as an empty string.
                    result = string.Compare(first ?? "", second ?? "", StringComparison.Ordinal);
                }

                // Descending negates the whole result. Example: ascending "12", "100", "A7" gives
                // 12, 100, A7, while descending gives A7, 100, 12.
                return direction != ListSortDirection.Ascending ? -result : result;
            }
        }

    }
}
