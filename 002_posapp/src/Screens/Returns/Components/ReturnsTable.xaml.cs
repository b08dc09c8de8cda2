/*
 * Drives the returns item grid. It follows the view model's SelectedItem and newly added lines,
 * scrolling each one near the middle of the viewport. It also manages focus for the Quantity and
 * Price cell text boxes: focusing one selects its row and its text, shows a dimming overlay with a
 * hole around the box, and Enter or Escape commits or reverts the entry and returns focus to the
 * grid. A keyboard quantity session opened by BeginKeyboardQuantityEdit ties a callback to the
 * selected row's Quantity box. The session ends on overflowing digits, Enter, Escape or loss of
 * focus.
 */
using System;
using System.Linq;
using pos_app.Models;
using pos_app.Shared.Behaviors;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;


namespace pos_app.Screens.Returns.Components
{
    public partial class ReturnsTable : System.Windows.Controls.UserControl
    {
    // كمية مدخلة بدون ماسح: لوحة مفاتيح الكامل أو خانة الكمية مفتوحة على الطاولة
    private bool _kbdQtyActive = false;
    /// <summary>
    /// Set together by BeginKeyboardQuantityEdit and cleared together by EndKeyboardQuantityEdit.
    /// While a session is active, _kbdQtyBox has KbdQtyBox_TextChanged attached and _kbdQtyClosed
    /// is the callback to run once when the session closes.
    /// </summary>
    private TextBox? _kbdQtyBox = null;
    private Action<string>? _kbdQtyClosed = null;

        public ReturnsTable()
        {
            InitializeComponent();
            Loaded += ReturnsTable_Loaded;
            
            // الاستماع لتغييرات DataContext لربط PropertyChanged
            DataContextChanged += ReturnsTable_DataContextChanged;
        }

        /// <summary>
        /// عند تحميل الجدول، احصل على الـ Collection
        /// </summary>
        private void ReturnsTable_Loaded(object sender, RoutedEventArgs e)
        {
            // Only an ObservableCollection<ReturnItem> is watched; any other ItemsSource leaves
            // new lines unselected and unscrolled by this control. The subscription is never
            // removed.
            if (DataContext != null)
            {
                // الـ Collection من ViewModel - الجدول يعرضها فقط
                if (ReturnsDataGrid.ItemsSource is System.Collections.ObjectModel.ObservableCollection<ReturnItem> items)
                {
                    // الاستماع لتغييرات الـ Collection
                    items.CollectionChanged += ReturnItems_CollectionChanged;
                }
            }
        }

        /// <summary>
        /// عند تغيير DataContext، ربط PropertyChanged من الـ ViewModel
        /// </summary>
        private void ReturnsTable_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The old view model is unhooked before the new one is hooked, so only the current
            // data context can trigger scrolling. Contexts that do not raise PropertyChanged are
            // ignored.
            if (e.OldValue is INotifyPropertyChanged oldViewModel)
            {
                oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }

            if (e.NewValue is INotifyPropertyChanged newViewModel)
            {
                newViewModel.PropertyChanged += ViewModel_PropertyChanged;
            }
        }

        /// <summary>
        /// عند تغيير العنصر المحدد (SelectedItem) في الـ ViewModel، انتقل إليه
        /// </summary>
        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ReturnsScreenViewModel.SelectedItem))
            {
                var viewModel = sender as ReturnsScreenViewModel;
                // Queued at Background priority so it runs after pending layout. The lambda reads
                // SelectedItem when it runs, not when it is queued, so any change made in between
                // wins.
                if (viewModel?.SelectedItem != null)
                {
                    // استخدام Dispatcher لضمان تنفيذ السحب بعد تحديث الواجهة بالكامل
                    Dispatcher.InvokeAsync(() => SmartScrollToItem(viewModel.SelectedItem), DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// عند إضافة عنصر جديد إلى الجدول، قم باختياره وانتقل إليه
        /// </summary>
        private void ReturnItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add actions are handled, and only the first of several added items is selected
            // and scrolled to. Removals, moves and resets are ignored.
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null && e.NewItems.Count > 0)
            {
                // أول عنصر من العناصر المضافة
                var newItem = e.NewItems[0];

                if (newItem != null)
                {
                    // تحديده: هذا سيحول الصف إلى لون مميز
                    ReturnsDataGrid.SelectedItem = newItem;

                    // نمرر إلى العنصر الجديد بعد انتهاء الفريم الحالي
                    Dispatcher.InvokeAsync(() => SmartScrollToItem(newItem), DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// سحب ذكي للسطر المحدد - يسحب إلى منتصف الشاشة أو أقرب جزء مرئي
        /// </summary>
        public void SmartScrollToItem(object item)
        {
            // ScrollIntoView brings the row on screen first, and the offset step then tries to
            // centre it. Any exception from either step is swallowed, keeping whatever scrolling
            // already happened.
            try
            {
                // 1. محاولة السحب العادي للسطر أولاً
                ReturnsDataGrid.ScrollIntoView(item);

                // 2. حساب موقع السطر وتعديل السحب ليكون في منتصف الشاشة
                var scrollViewer = GetScrollViewer(ReturnsDataGrid);
                if (scrollViewer != null)
                {
                    int index = ReturnsDataGrid.Items.IndexOf(item);
                    // All rows are assumed to share one height: RowHeight when it is set,
                    // otherwise 50.
                    if (index >= 0)
                    {
                        // نفترض ارتفاع الصف ثابت (يمكن تعديله إذا كان متغيراً)
                        // هنا سنستخدم حساب بسيط بناءً على الـ Index ونسبة العرض
                        double rowHeight = ReturnsDataGrid.RowHeight > 0 ? ReturnsDataGrid.RowHeight : 50;
                        // Example: a viewport of 500 with row height 50 gives 10 visible rows, so
                        // index 20 targets offset 15, while index 3 clamps to 0.
                        double viewportHeight = scrollViewer.ViewportHeight;
                        
                        // عدد الصفوف التي يمكن أن تظهر في الشاشة
                        double visibleRows = viewportHeight / rowHeight;
                        
                        // الموضع المستهدف (ليكون في المنتصف تقريباً)
                        double targetOffset = Math.Max(0, index - (visibleRows / 2.0));
                        
                        // تنفيذ السحب الذكي
                        scrollViewer.ScrollToVerticalOffset(targetOffset);
                    }
                }
            }
            catch
            {
                // في حال فشل أي محاولة، يكتفي النظام بالسحب العادي الذي تم تنفيذه في المحاولة الأولى
            }
        }

        /// <summary>
        /// الحصول على الـ ScrollViewer داخل الـ DataGrid
        /// </summary>
        private ScrollViewer GetScrollViewer(DependencyObject depObj)
        {
            // Depth-first search that checks the element itself first. When no ScrollViewer exists
            // it returns null despite the non-nullable return type, which is why SmartScrollToItem
            // checks for null.
            if (depObj is ScrollViewer) return (ScrollViewer)depObj;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);
                var result = GetScrollViewer(child);
                if (result != null) return result;
            }
            return null!;
        }

        #region دوال المساعدة - Helper Methods

        /// <summary>
        /// البدء في تحرير خانة "الكمية" من لوحة المفاتيح: يضع التركيز في خانة الكمية داخل الصف المحدد
        /// ويملؤها بالقيمة الأولية، ثم يُغلق التحرير تلقائياً عند اكتمال الإدخال.
        /// </summary>
        public bool BeginKeyboardQuantityEdit(string seed, Action<string> onClosed)
        {
            // Returns false without touching any state when there is no ReturnsScreenViewModel, no
            // selected line, no realised row or no Quantity box. True means a session is now open.
            if (DataContext is not ReturnsScreenViewModel vm || vm.SelectedItem == null)
                return false;

            var target = vm.SelectedItem;
            var row = ReturnsDataGrid.ItemContainerGenerator.ContainerFromItem(target) as DataGridRow;
            // A virtualised row may have no container yet. The synchronous UpdateLayout after
            // ScrollIntoView lets the generator create one before the second lookup.
            if (row == null)
            {
                // الصف غير منشأ بعد: انتقل إليه ثم أعد المحاولة
                ReturnsDataGrid.ScrollIntoView(target);
                ReturnsDataGrid.UpdateLayout();
                row = ReturnsDataGrid.ItemContainerGenerator.ContainerFromItem(target) as DataGridRow;
                if (row == null) return false;
            }

            TextBox? tb = FindQuantityTextBox(row);

            if (tb is null) return false;

            // The handler is attached before Text is set, so a seed longer than six digits closes
            // the session at once. Focus comes first so the select-all and highlight from
            // GotKeyboardFocus run before the seed replaces the text. Placing the caret after the
            // seed makes further typing extend it.
            _kbdQtyActive = true;
            _kbdQtyBox = tb;
            _kbdQtyClosed = onClosed;
            tb.TextChanged += KbdQtyBox_TextChanged;
            tb.Focus();
            tb.Text = seed;
            tb.CaretIndex = seed.Length;
            return true;
        }

        /// <summary>
        /// Identifies the box by its Text binding path being exactly Quantity, searching the row
        /// depth-first, so the result does not depend on column order.
        /// </summary>
        private static TextBox? FindQuantityTextBox(DependencyObject root)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is TextBox tb)
                {
                    var path = tb.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.ParentBinding?.Path?.Path;
                    if (path == "Quantity") return tb;
                }
                var found = FindQuantityTextBox(child);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// امتلاء الخانة بالحد الأقصى يغلق لوحة المفاتيح تلقائيا (السلوك المطلوب)
        /// </summary>
        private void KbdQtyBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Closes only when the text is all digits and longer than six characters: 1234567
            // closes the session, while 123456 and 12345.6 do not.
            if (!_kbdQtyActive || _kbdQtyBox == null) return;
            var text = _kbdQtyBox.Text;
            if (text.Length <= 6 || !text.All(char.IsDigit)) return;
            // The text was captured before UpdateTarget reloads the box from the bound Quantity,
            // so the typed digits reach the caller through the callback rather than through the
            // binding.
            _kbdQtyBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateTarget();
            // The callback is copied before EndKeyboardQuantityEdit clears it. Ending the session
            // before focusing the grid means the LostKeyboardFocus that follows finds no active
            // session.
            var closed = _kbdQtyClosed;
            EndKeyboardQuantityEdit();
            ReturnsDataGrid.Focus();
            closed?.Invoke(text);
        }

        /// <summary>
        /// إغلاق تحرير الخانة من لوحة المفاتيح وإزالة الربط
        /// </summary>
        private void EndKeyboardQuantityEdit()
        {
            if (_kbdQtyBox != null)
                _kbdQtyBox.TextChanged -= KbdQtyBox_TextChanged;
            _kbdQtyActive = false;
            _kbdQtyBox = null;
            _kbdQtyClosed = null;
        }

        /// <summary>
        /// التركيز الذكي على خانة الكمية
        /// </summary>
        private void QuantityTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // Selecting the row keeps SelectedItem matched to the box being edited.
                // BeginKeyboardQuantityEdit and the grid's Delete and Space keys act on that item.
                textBox.SelectAll();
                SelectRowForTextBox(textBox);
                ShowModalOverlay();
                HighlightActiveTextBox(textBox);
            }
        }

        /// <summary>
        /// إزالة التركيز من خانة الكمية
        /// </summary>
        private void QuantityTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                HideModalOverlay();
                RemoveHighlightFromTextBox(textBox);
                // إنهاء تحرير لوحة المفاتيح إذا كانت هذه هي الخانة المفتوحة منها
                if (_kbdQtyActive && textBox == _kbdQtyBox)
                    EndKeyboardQuantityEdit();
            }
        }

        /// <summary>
        /// عند الضغط على Enter: تثبيت الكمية | عند الضغط على Escape: التراجع عن التعديل
        /// </summary>
        private void QuantityTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // إذا كانت هذه خانة اللوحة: اكتمال الكمية يغلق اللوحة
                bool closeKbd = _kbdQtyActive && textBox == _kbdQtyBox;
                // ضمان كتابة الكمية قبل الخروج من الخانة
                if (e.Key == Key.Enter)
                {
                    // The binding normally writes back only when focus is lost, so Enter pushes
                    // the text explicitly. The row is reselected from the DataContext captured
                    // beforehand. Focusing the grid then fires LostKeyboardFocus, which hides the
                    // overlay and removes the highlight.
                    var dc = textBox.DataContext;
                    textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
                    ReturnsDataGrid.SelectedItem = dc;
                    // Enter and Escape close a keyboard session with a null argument, whereas the
                    // overflow path passes the typed digits, so the callback can tell the two
                    // cases apart.
                    if (closeKbd) { var c = _kbdQtyClosed; EndKeyboardQuantityEdit(); ReturnsDataGrid.Focus(); c?.Invoke(null!); }
                    else ReturnsDataGrid.Focus();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    var dc = textBox.DataContext;
                    // Reloads the text from the bound Quantity, discarding any typing that has not
                    // been pushed to the item.
                    textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateTarget();
                    ReturnsDataGrid.SelectedItem = dc;
                    if (closeKbd) { var c = _kbdQtyClosed; EndKeyboardQuantityEdit(); ReturnsDataGrid.Focus(); c?.Invoke(null!); }
                    else ReturnsDataGrid.Focus();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// التركيز التلقائي عند النقر
        /// </summary>
        private void QuantityTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // While the box lacks focus, the first click only focuses it and is consumed, so
            // placing the caret does not undo the select-all from GotKeyboardFocus. Later clicks
            // reach the box as usual.
            if (sender is TextBox textBox && !textBox.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                textBox.Focus();
            }
        }

        /// <summary>
        /// التركيز الذكي على خانة السعر
        /// </summary>
        private void PriceTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                textBox.SelectAll();
                SelectRowForTextBox(textBox);
                ShowModalOverlay();
                HighlightActiveTextBox(textBox);
            }
        }

        /// <summary>
        /// إزالة التركيز من خانة السعر
        /// </summary>
        private void PriceTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                HideModalOverlay();
                RemoveHighlightFromTextBox(textBox);
            }
        }

        /// <summary>
        /// عند الضغط على Enter: تثبيت السعر | عند الضغط على Escape: التراجع عن التعديل
        /// </summary>
        private void PriceTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // عند Enter: تثبيت السعر قبل العودة إلى الجدول
                if (e.Key == Key.Enter)
                {
                    var dc = textBox.DataContext;
                    // Enter hands the box to PriceBoxCommit.Commit instead of calling UpdateSource
                    // directly. Everything else matches the quantity box, except that no keyboard
                    // session is involved.
                    PriceBoxCommit.Commit(textBox);
                    ReturnsDataGrid.SelectedItem = dc;
                    ReturnsDataGrid.Focus();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    var dc = textBox.DataContext;
                    textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateTarget();
                    ReturnsDataGrid.SelectedItem = dc;
                    ReturnsDataGrid.Focus();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// التركيز التلقائي عند النقر
        /// </summary>
        private void PriceTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBox textBox && !textBox.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                textBox.Focus();
            }
        }

        /// <summary>
        /// إظهار الـ Modal Overlay
        /// </summary>
        private void ShowModalOverlay()
        {
            ModalOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// إخفاء الـ Modal Overlay
        /// </summary>
        private void HideModalOverlay()
        {
            ModalOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// تلوين خانة النص النشطة
        /// </summary>
        private void HighlightActiveTextBox(TextBox textBox)
        {
            // The background from before focus is kept in Tag for RemoveHighlightFromTextBox to
            // restore, so Tag on these boxes cannot serve any other purpose. The glow colour has
            // the same value as the checked invoice card's border.
            textBox.Tag = textBox.Background;
            textBox.Background = new SolidColorBrush(Colors.White);

            // إضافة تأثير التوهج
            var effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Color.FromRgb(34, 197, 94),
                BlurRadius = 20,
                ShadowDepth = 0,
                Opacity = 0.8
            };
            textBox.Effect = effect;

            // إنشاء فتحة في الـ Overlay
            CreateOverlayCutout(textBox);
        }

        /// <summary>
        /// إزالة التلوين
        /// </summary>
        private void RemoveHighlightFromTextBox(TextBox textBox)
        {
            // If Tag holds no brush, the background is left unchanged; the effect and the overlay
            // clip are cleared either way.
            if (textBox.Tag is System.Windows.Media.Brush originalBackground)
            {
                textBox.Background = originalBackground;
            }
            textBox.Effect = null;

            // إزالة الفتحة من الـ Overlay
            ModalOverlay.Clip = null;
        }

        /// <summary>
        /// إنشاء فتحة في الـ Overlay حول الخانة النشطة
        /// </summary>
        private void CreateOverlayCutout(TextBox textBox)
{
        // If the transform throws, for example because the box is not inside the overlay's parent,
        // the exception is swallowed and the overlay dims everything with no hole.
        try
        {
                // The position is taken relative to the overlay's parent grid, which the overlay
                // fills from the same origin. The clip covers up to 5000 units each way minus a
                // hole padded by 10 on every side. Example: an 80 by 30 box at (100, 40) leaves a
                // hole from (90, 30) sized 100 by 50.
                var position = textBox.TransformToAncestor((Visual)ModalOverlay.Parent).Transform(new Point(0, 0));
                var fullRect = new RectangleGeometry(new Rect(0, 0, 5000, 5000));
                var cutoutRect = new RectangleGeometry(new Rect(
                  position.X - 10,
                position.Y - 10,
               textBox.ActualWidth + 20,
                 textBox.ActualHeight + 20));

                var finalGeometry = new CombinedGeometry(GeometryCombineMode.Exclude, fullRect, cutoutRect);
                ModalOverlay.Clip = finalGeometry;
            }
            catch
            {

            }
        }

        /// <summary>
        /// تحديد الصف الموافق للخانة الحالية
        /// </summary>
        private void SelectRowForTextBox(TextBox textBox)
        {
            try
            {
                if (textBox.DataContext is object rowData)
                {
                    ReturnsDataGrid.SelectedItem = rowData;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// عند الضغط على Delete لحذف السطر الحالي | عند الضغط على Space لتبديل التغليف
        /// </summary>
        private void ReturnsDataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // This is a Preview handler on the grid, so it runs before the handlers of a focused
            // cell TextBox. Delete or Space typed inside a box reaches these checks first.
            if (DataContext is not ReturnsScreenViewModel viewModel)
                return;

            // الضغط على Delete لحذف السطر الحالي
            if (e.Key == Key.Delete)
            {
                var selectedItem = viewModel.SelectedItem;
                if (selectedItem != null && e.OriginalSource is not TextBox && viewModel.RemoveSelectedItemCommand.CanExecute(null))
                {
                    viewModel.RemoveSelectedItemCommand.Execute(null);
                    e.Handled = true;
                }
            }
            // الضغط على Space لتبديل التغليف
            else if (e.Key == Key.Space)
            {
                // Space is consumed only when packaging is enabled, the selected line's
                // HasMultiplePackagings is true and the command can run. Otherwise the key, like a
                // Delete that fails its check, is left unhandled and continues as usual.
                if (viewModel.IsPackagingEnabled && 
                    viewModel.SelectedItem != null && 
                    viewModel.SelectedItem.HasMultiplePackagings &&
                    viewModel.CyclePackagingCommand.CanExecute(null))
                {
                    viewModel.CyclePackagingCommand.Execute(null);
                    e.Handled = true;
                }
            }
        }

        #endregion
    }
}
