/*
 * Code-behind for the stock transfer dialog that keeps keyboard focus anchored on the product
 * search box while staff edit transfer rows from the keyboard. Initialize or ReInitialize installs
 * a fresh view model as DataContext. OnContentLoaded then builds a 1.5-second focus timer and
 * subscribes to the view model's error and item-removal notifications, each of which routes back
 * to FocusSearchBox. A shared _isFieldEditing flag, set by the branch-name and quantity boxes,
 * blocks both the deferred refocus and most shortcuts while those boxes are being edited.
 * OnPreviewKeyDown, also reachable from a host through HandleKeyDown, maps keys to view-model
 * actions in a fixed priority order. ProductSearchResult wraps a Product for search listings and
 * adds a change-notifying available quantity.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using pos_app.Services;
using System.ComponentModel;
using pos_app.Models;
using pos_app.Screens.Inventory;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Interop;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace pos_app.Screens.Inventory.Dialogs
{
    public partial class StockTransferDialog : UserControl
    {
        // تایمر برای فوکوس هوشمند
        private DispatcherTimer? _autoFocusTimer;

        // وضعیت ویرایش فیلدها
        private bool _isFieldEditing = false;

        /// <summary>
        /// Keeps the control-wide handlers from being added again on every open, as in
        /// DamagedGoodsDialog; a second copy would run every shortcut twice.
        /// </summary>
        private bool _handlersAttached = false;

        public StockTransferDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Order matters here: DataContext must hold the new view model before OnContentLoaded
        /// runs, because that method subscribes only to whatever view model DataContext holds at
        /// that moment.
        /// </summary>
        public void Initialize(Action closeAction, string transferType = "خروج")
        {
            // ایجاد ViewModel جدید هر بار که دیالوگ باز می‌شود
            DataContext = new StockTransferDialogViewModel(closeAction, transferType);
            
            // راه‌اندازی سیستم‌های حرفه‌ای
            // Only the first Initialize registers the text-input, focus and key handlers;
            // ReInitialize skips both of these calls.
            if (!_handlersAttached)
            {
                InitializeSmartAutoFocusSystem();
                InitializeKeyboardNavigationSystem();
                _handlersAttached = true;
            }
            
            // راه‌اندازی تایمر و رویدادها
            OnContentLoaded();
            
            // فوکوس روی باکس جستجو
            FocusSearchBox();
        }

        /// <summary>
        /// راه‌اندازی مجدد پس از پایان انیمیشن‌ها
        /// </summary>
        public void ReInitialize(Action closeAction, string transferType = "خروج")
        {
            // ایجاد ViewModel جدید
            DataContext = new StockTransferDialogViewModel(closeAction, transferType);
            
            // راه‌اندازی تایمر و رویدادها
            OnContentLoaded();
            
            // فوکوس روی باکس جستجو
            FocusSearchBox();
        }

        /// <summary>
        /// راه‌اندازی تایمر و رویدادها پس از بارگذاری
        /// </summary>
        private void OnContentLoaded()
        {
            // راه‌اندازی تایمر فوکوس هوشمند
            _autoFocusTimer?.Stop();
            _autoFocusTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            // The handler stops the timer before doing anything else, so each Start yields at most
            // one tick, 1.5 seconds after the last restart.
            _autoFocusTimer.Tick += (s, args) =>
            {
                ((DispatcherTimer)s!).Stop();
                // فقط اگر فیلدی در حال ویرایش نباشد، برگرد به باکس جستجو
                if (!_isFieldEditing)
                {
                    FocusSearchBox();
                }
            };

            // مدیریت رویدادهای ViewModel برای حفظ فوکوس
            if (DataContext is StockTransferDialogViewModel vm)
            {
                // These subscriptions bind to this particular view model instance, so a view model
                // installed later gets its own subscriptions only when OnContentLoaded runs again.
                vm.PropertyChanged += ViewModel_PropertyChanged;
                vm.Items.CollectionChanged += Items_CollectionChanged;
            }
        }

        /// <summary>
        /// تغییرات ViewModel
        /// </summary>
        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a cleared message (null or empty) sends focus back to search; setting a new
            // error message leaves focus where it is.
            if (e.PropertyName == nameof(StockTransferDialogViewModel.ErrorMessage))
            {
                var vm = DataContext as StockTransferDialogViewModel;
                if (vm != null && string.IsNullOrEmpty(vm.ErrorMessage))
                {
                    FocusSearchBox();
                }
            }
        }

        /// <summary>
        /// تغییرات مجموعه آیتم‌ها
        /// </summary>
        private void Items_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // وقتی آیتم حذف می‌شود، فوکوس به باکس جستجو برگرد
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                // Only removals move focus; adds, replaces, moves and resets are ignored here.
                FocusSearchBox();
            }
        }

        #region مدیریت فوکوس هوشمند (Smart Auto-Focus System)

        /// <summary>
        /// راه‌اندازی سیستم حرفه‌ای فوکوس هوشمند
        /// </summary>
        private void InitializeSmartAutoFocusSystem()
        {
            // رویداد ورود کلیدهای متنی (Typing)
            this.PreviewTextInput += OnPreviewTextInput;

            // مشاهده فوکوس تمام کنترل‌های داخلی برای کنترل تایمر
            this.AddHandler(UIElement.GotFocusEvent, new RoutedEventHandler(OnAnyControlGotFocus), true);
            // Passing true for handledEventsToo makes both handlers run even when a child control
            // has already marked GotFocus or LostFocus as handled.
            this.AddHandler(UIElement.LostFocusEvent, new RoutedEventHandler(OnAnyControlLostFocus), true);
        }

        /// <summary>
        /// PreviewTextInput tunnels from this control down to the target, so this runs before the
        /// focused child receives the character. Typing inside any editable TextBox only postpones
        /// the refocus, while text arriving anywhere else pulls focus into SearchBox at once.
        /// </summary>
        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // اگر کاربر در حال تایپ در یک TextBox قابل ویرایش است (مثل NotesBox یا خود SearchBox)، اجازه بده تایپ کند
            if (e.OriginalSource is TextBox tb && !tb.IsReadOnly)
            {
                ResetAutoFocusTimer();
                return;
            }

            // در غیر این صورت (کلید داغ یا حرف تایپ شده خارج از فیلدهای مجاز)
            // فوری تمرکز را به SearchBox می‌اندازیم
            if (SearchBox != null && !SearchBox.IsFocused)
            {
                SearchBox.Focus();
            }
            ResetAutoFocusTimer();
        }

        /// <summary>
        /// Any focus arrival inside the control cancels a pending refocus, including focus landing
        /// on SearchBox itself.
        /// </summary>
        private void OnAnyControlGotFocus(object sender, RoutedEventArgs e)
        {
            // وقتی کاربر کنترلی را فعال می‌کند (مثلاً روی کمبوباکس کلیک می‌کند)، تایمر باید متوقف شود
            _autoFocusTimer?.Stop();
        }

        private void OnAnyControlLostFocus(object sender, RoutedEventArgs e)
        {
            // مثلاً فیلد تعداد پس از تایپ عددها فوکوسش را از دست داده و تایمر راه‌اندازی می‌شود
            // فقط برای TextBoxهایی غیر از SearchBox تایمر را فعال می‌کنیم
            if (e.OriginalSource is TextBox tb && tb != SearchBox)
            {
                // LostFocus on one element is followed by GotFocus on the next, so when focus
                // moves to another element inside this control, OnAnyControlGotFocus stops the
                // timer that was just started here.
                ResetAutoFocusTimer();
            }
        }

        #endregion

        #region مدیریت کلیدهای میانبر (Keyboard Shortcuts)

        /// <summary>
        /// راه‌اندازی سیستم حرفه‌ای مدیریت کلیدهای میانبر
        /// </summary>
        private void InitializeKeyboardNavigationSystem()
        {
            this.PreviewKeyDown += OnPreviewKeyDown;
        }

        /// <summary>
        /// هندل‌کردن کلیدهای کاربر برای این دیالوگ (استفاده از سوی Host برای PreviewKeyDown تونل)
        /// </summary>
        public void HandleKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // The host passes its tunnelling key event straight in, so the same priority rules
            // apply whether the key was routed here or forwarded.
            OnPreviewKeyDown(this, e);
        }

        /// <summary>
        /// مدیریت کلیدهای داغ در سطح هاست
        /// </summary>
        private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Before Initialize has installed a view model, every key is ignored and left
            // unhandled.
            var vm = this.DataContext as StockTransferDialogViewModel;
            if (vm == null) return;

            bool isSearchBoxFocused = SearchBox?.IsFocused ?? false;
            // The search text is trimmed first, so whitespace-only text such as "  " counts as
            // empty, and Minus, Space and Delete then act on rows instead of typing.
            bool isSearchBoxEmpty = string.IsNullOrEmpty(SearchBox?.Text?.Trim() ?? "");

            // ۱. مدیریت کلید ESC یا Enter برای بستن هشدار خطا و بازگرداندن فوکوس به کاربر
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Escape is consumed and focus is sent back to search whether or not an error is
                // showing.
                if (!string.IsNullOrEmpty(vm.ErrorMessage))
                {
                    vm.ErrorMessage = string.Empty;
                }
                FocusSearchBox();
                e.Handled = true;
                return;
            }

            // Enter is intercepted only while an error is shown; otherwise it passes on to the
            // focused control.
            if (e.Key == System.Windows.Input.Key.Enter && !string.IsNullOrEmpty(vm.ErrorMessage))
            {
                vm.ErrorMessage = string.Empty;
                FocusSearchBox();
                e.Handled = true;
                return;
            }

            // ۲. مدیریت کلید Ctrl برای تأیید و ثبت نهایی انتقال موجودی
            if (e.Key == System.Windows.Input.Key.LeftCtrl || e.Key == System.Windows.Input.Key.RightCtrl)
            {
                // Any press of LeftCtrl or RightCtrl runs the confirm command when CanExecute
                // allows it, and the key is consumed either way.
                if (vm.ConfirmTransferCommand.CanExecute(null))
                {
                    vm.ConfirmTransferCommand.Execute(null);
                }
                e.Handled = true;
                return;
            }

            // ۴. مدیریت کلید F1 برای منوی سریع (Quick Menu) وقتی نمایش داده می‌شود
            if (e.Key == System.Windows.Input.Key.F1)
            {
                // F1 is consumed only while the quick menu is offered; otherwise it continues to
                // other handlers unhandled.
                if (vm.ShowQuickMenu)
                {
                    vm.OpenQuickMenuCommand?.Execute(null);
                    e.Handled = true;
                }
                return;
            }

            // ۹. بررسی اینکه آیا کاربر در حال ویرایش فیلدهای داخلی (مثل نام شعبه یا تعداد) است
            if (_isFieldEditing)
            {
                // در این حالت سایر کلیدهای میانبر پردازش نمی‌شوند
                return;
            }

            // Everything above runs even while a field is being edited. Everything below runs only
            // when no editable TextBox other than SearchBox has focus, so +, -, Space and arrows
            // typed into a notes box reach that box normally.
            var focusedElement = System.Windows.Input.Keyboard.FocusedElement;
            if (focusedElement is TextBox tb && !tb.IsReadOnly && tb != SearchBox)
            {
                return;
            }

            // ۳. مدیریت افزایش و کاهش تعداد (جمع و تفریق) در هر زمان
            // کلید Add یا OemPlus تعداد ردیف انتخاب‌شده را افزایش می‌دهد
            if (e.Key == System.Windows.Input.Key.Add || e.Key == System.Windows.Input.Key.OemPlus)
            {
                if (vm.SelectedItem != null)
                {
                    // Unlike Minus, Plus does not depend on the search text and is always
                    // consumed, so a plus sign never reaches SearchBox as text.
                    vm.SelectedItem.Quantity += 1.0;
                }
                e.Handled = true;
                return;
            }

            // کلید Subtract یا OemMinus وقتی باکس جستجو خالی است تعداد را کاهش می‌دهد
            if (e.Key == System.Windows.Input.Key.Subtract || e.Key == System.Windows.Input.Key.OemMinus)
            {
                // With text in the search box, Minus is left unhandled so it types into the search
                // text.
                if (isSearchBoxEmpty)
                {
                    // The decrement applies only above 1: 3 becomes 2, then 1, and then stays at
                    // 1; a value of 1.5 becomes 0.5 and then stops.
                    if (vm.SelectedItem != null && vm.SelectedItem.Quantity > 1.0)
                    {
                        vm.SelectedItem.Quantity -= 1.0;
                    }
                    e.Handled = true;
                }
                return;
            }

            // ۵. مدیریت کلید Space برای تغییر واحد شمارش (Packaging) ردیف انتخاب شده
            if (e.Key == System.Windows.Input.Key.Space)
            {
                // All four conditions must hold before the key is consumed; otherwise Space types
                // a space into the focused box.
                if (isSearchBoxEmpty && vm.IsPackagingEnabled && vm.SelectedItem != null && vm.SelectedItem.HasMultiplePackagings)
                {
                    vm.SelectedItem.CycleToNextPackaging();
                    e.Handled = true;
                }
                return;
            }

            // ۶. مدیریت حذف ردیف انتخاب شده با کلید Delete وقتی باکس جستجو خالی است
            if (e.Key == System.Windows.Input.Key.Delete && isSearchBoxEmpty)
            {
                // With search text present, Delete skips this block and is left to edit that text.
                if (vm.SelectedItem != null)
                {
                    // If the command removes the row from Items, the resulting Remove notification
                    // reaches Items_CollectionChanged, which sends focus back to search.
                    vm.RemoveItemCommand.Execute(vm.SelectedItem);
                }
                e.Handled = true;
                return;
            }

            // بررسی اینکه آیا کاربر در حال جستجو (باکس جستجو باز است و نتایجی وجود دارد) است یا خیر
            if (vm.HasSearchResults)
            {
                // ۸. اجازه بده ListBox آیتم‌های نتایج جستجو را بالا و پایین کند و از تداخل کلید جهت‌نما با فوکوس‌دهی جلوگیری کن
                if (e.Key == System.Windows.Input.Key.Up || e.Key == System.Windows.Input.Key.Down)
                {
                    // Returning without setting Handled lets the search results list receive the
                    // arrow and move its own selection.
                    return;
                }
            }

            // ۷. مدیریت کلید جهت‌نمای بالا و پایین (فقط در مواقع عادی یعنی وقتی لیست آیتم‌ها فوکوس دارند یا کاربر در حال جستجو و نتایج محصولات نیست)
            if ((e.Key == System.Windows.Input.Key.Up || e.Key == System.Windows.Input.Key.Down) && isSearchBoxFocused)
            {
                // Moving focus off SearchBox lets later arrow presses reach the Left/Right cases.
                // Tracing Down with no selection and three rows: Items[0] is selected here, then
                // the switch below moves the selection on to Items[1].
                this.Focus();
                if (vm.SelectedItem == null && vm.Items.Count > 0)
                {
                    vm.SelectedItem = vm.Items[0];
                }
            }

            if (vm.Items == null || vm.Items.Count == 0)
            {
                return;
            }

            // isSearchBoxFocused was captured before the focus change above, so Left and Right
            // still treat this key press as coming from the search box.
            switch (e.Key)
            {
                case System.Windows.Input.Key.Up:
                    NavigateToPreviousRow(vm);
                    e.Handled = true;
                    break;

                case System.Windows.Input.Key.Down:
                    NavigateToNextRow(vm);
                    e.Handled = true;
                    break;

                case System.Windows.Input.Key.Left:
                    // Left raises and Right lowers the selected row's quantity, but only when
                    // search is not focused, so the arrows move the caret inside search text.
                    if (!isSearchBoxFocused && vm.SelectedItem != null)
                    {
                        vm.SelectedItem.Quantity += 1.0;
                        e.Handled = true;
                    }
                    break;

                case System.Windows.Input.Key.Right:
                    if (!isSearchBoxFocused && vm.SelectedItem != null && vm.SelectedItem.Quantity > 1.0)
                    {
                        vm.SelectedItem.Quantity -= 1.0;
                        e.Handled = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// مدیریت کلیدها در DataGrid
        /// </summary>
        private void TransferDataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// شروع ویرایش فیلد نام شعبه جدید
        /// </summary>
        private void NewBranchNameBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // While this flag is set, FocusSearchBox does nothing, the timer tick skips its
            // refocus, and OnPreviewKeyDown stops after the F1 check.
            _isFieldEditing = true;
        }

        /// <summary>
        /// پایان ویرایش فیلد نام شعبه جدید
        /// </summary>
        private void NewBranchNameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            _isFieldEditing = false;
            ResetAutoFocusTimer();
        }

        /// <summary>
        /// مدیریت میانبرهای تایپ در فیلد نام شعبه جدید (Enter برای افزودن شعبه و ESC برای بازگشت به جستجو)
        /// </summary>
        private void NewBranchNameBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter runs AddBranchCommand and leaves focus in the box, so the editing flag stays
            // set for further typing.
            if (e.Key == Key.Enter)
            {
                (DataContext as StockTransferDialogViewModel)?.AddBranchCommand.Execute(null);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                // The flag must be cleared before FocusSearchBox is called, because the queued
                // focus action checks it and would return without moving focus.
                _isFieldEditing = false;
                FocusSearchBox();
                e.Handled = true;
            }
        }

        /// <summary>
        /// شروع ویرایش فیلد تعداد ردیف
        /// </summary>
        private void QuantityTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            _isFieldEditing = true;
            if (sender is TextBox tb)
            {
                // Selecting the whole value means the first digit typed replaces it; with "3"
                // selected, typing 5 leaves "5".
                tb.SelectAll();
            }
        }

        /// <summary>
        /// پایان ویرایش فیلد تعداد ردیف
        /// </summary>
        private void QuantityTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            _isFieldEditing = false;
            ResetAutoFocusTimer();
        }

        /// <summary>
        /// مدیریت میانبرهای تایپ در فیلد تعداد (ESC برای لغو و Enter برای بستن)
        /// </summary>
        private void QuantityTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter and Escape both leave the field the same way; neither runs a command.
            if (e.Key == Key.Escape || e.Key == Key.Enter)
            {
                _isFieldEditing = false;
                FocusSearchBox();
                e.Handled = true;
            }
        }

        /// <summary>
        /// مدیریت کلیک موس برای فیلد تعداد (جلوگیری از رفتار پیش‌فرض اینپوت و انتخاب کامل یک‌جا)
        /// </summary>
        private void QuantityTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBox tb)
            {
                // اگر فیلد تعداد هنوز فوکوس نگرفته بود (یعنی بار اول بود)، فوکوس را فعال می‌کنیم
                // و رویداد را Handled می‌کنیم تا انتخاب کامل اعداد (از طریق GotKeyboardFocus) با کلیک موس از بین نرود.
                // اگر فیلد از قبل فوکوس داشت، کلیک عادی عمل می‌کند و می‌توان در بین اعداد کلیک کرد.
                if (!tb.IsKeyboardFocusWithin)
                {
                    tb.Focus();
                    e.Handled = true;
                }
            }
        }

        #endregion

        #region Keyboard Navigation and Helper Methods

        private void NavigateToPreviousRow(StockTransferDialogViewModel vm)
        {
            if (vm.SelectedItem == null) return;
            
            // IndexOf returns -1 when the selection is not in Items; here that fails the > 0 test,
            // so nothing moves.
            int currentIndex = vm.Items.IndexOf(vm.SelectedItem);
            if (currentIndex > 0)
            {
                vm.SelectedItem = vm.Items[currentIndex - 1];
            }
        }

        private void NavigateToNextRow(StockTransferDialogViewModel vm)
        {
            if (vm.SelectedItem == null) return;
            
            int currentIndex = vm.Items.IndexOf(vm.SelectedItem);
            // With a stale selection (index -1) this test passes whenever Items is non-empty, so
            // the selection jumps to Items[0].
            if (currentIndex < vm.Items.Count - 1)
            {
                vm.SelectedItem = vm.Items[currentIndex + 1];
            }
        }

        public void FocusSearchBox()
        {
            // The focus change is queued at Input priority, below Loaded, Render and Normal, so it
            // runs after such pending work. _isFieldEditing is read when the queued action runs,
            // not when FocusSearchBox is called.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // اگر کاربر در حال ویرایش یک فیلد است، فوکوس باکس جستجو را تغییر نده
                if (_isFieldEditing)
                {
                    return;
                }

                SearchBox?.Focus();
                // SelectAll lets the next scan or typed search replace the previous query instead
                // of appending to it.
                SearchBox?.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void ResetAutoFocusTimer()
        {
            // Stop before Start restarts the countdown from zero, so steady typing keeps
            // postponing the refocus until 1.5 seconds after the last reset.
            _autoFocusTimer?.Stop();
            _autoFocusTimer?.Start();
        }

        #endregion
    }

    /// <summary>
    /// Search-result row for binding. Only AvailableQuantity raises change notifications; the other
    /// values are read through Product on each access, and they give empty strings or zero when
    /// Product is null.
    /// </summary>
    public class ProductSearchResult : INotifyPropertyChanged
    {
        private double _availableQuantity;

        public Product? Product { get; set; }

        public double AvailableQuantity
        {
            get => _availableQuantity;
            set
            {
                _availableQuantity = value;
                // The notification is raised on every set, even when the new value equals the old
                // one.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AvailableQuantity)));
            }
        }

        public string Name => Product?.Name ?? string.Empty;
        public string Barcode => Product?.Barcode ?? string.Empty;
        public decimal SalePrice => Product?.SalePrice ?? 0;
        public decimal PurchasePrice => Product?.PurchasePrice ?? 0;
        public double Quantity => Product?.Quantity ?? 0;

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
