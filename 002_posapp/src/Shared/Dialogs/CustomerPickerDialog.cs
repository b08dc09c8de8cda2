/*
 * Lets the cashier pick a customer from a list filtered by search text, clear the current choice,
 * create a customer through QuickAddCustomerDialog, or add a phone number to a listed customer who
 * has none. The view model holds the rows, the search text and the selected row. The dialog
 * handles keys and focus, and saves phones through ICustomerService taken from a fresh service
 * scope. Every closing path that returns true first sets SelectedCustomerResult and
 * ClearRequested, so callers read those two after ShowDialog. Each path that adds or edits a
 * customer is gated by an AccessGate permission check.
 */
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Shared.Validators;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.RegularExpressions;

namespace pos_app.Shared.Dialogs
{
    /// <summary>
    /// نافذة اختيار الزبون — بحث بالاسم والرقم، واختيار أو مسح الزبون،
    /// وإضافة زبون جديد أو رقم لزبون قائم.
    /// </summary>
    public partial class CustomerPickerDialog : BaseResponsiveDialog
    {
        /// <summary>
        /// The view model is created once in the constructor and is also the DataContext behind
        /// every binding in the XAML.
        /// </summary>
        private readonly CustomerPickerViewModel _vm;

        /// <summary>
        /// وضع اختيار الزبون لتغيير الزيت.
        /// عند التفعيل: العنوان يتغير + بدون زر مسح.
        /// </summary>
        private bool _oilChangeMode;

        /// <summary>
        /// الزبون الذي اختاره المستخدم – يُسترجع بعد ShowDialog.
        /// </summary>
        public Customer? SelectedCustomerResult { get; private set; }

        /// <summary>
        /// True إذا ضغط المستخدم "مسح".
        /// </summary>
        public bool ClearRequested { get; private set; }

        /// <summary>
        /// الزبون المحدّد حالياً في القائمة.
        /// </summary>
        public Customer? SelectedCustomer => _vm.SelectedCustomer?.Customer;

        /// <summary>
        /// زبون يُحدَّد مسبقاً في القائمة بعد التحميل ويُمرَّر إليه العرض.
        /// </summary>
        public int? PreselectCustomerId { get; set; }

        /// <summary>
        /// تفعيل/تعطيل وضع اختيار تغيير الزيت.
        /// </summary>
        public bool OilChangeMode
        {
            get => _oilChangeMode;
            set
            {
                _oilChangeMode = value;
                // Setting this to false does not restore the default title, buttons or columns
                // once oil-change mode has been applied.
                if (value) ApplyOilChangeMode();
            }
        }

        /// <summary>
        /// تطبيق هوية "تغيير الزيت" على شاشة الاختيار.
        /// </summary>
        private void ApplyOilChangeMode()
        {
            Title = "تغيير الزيت — اختيار الزبون";
            HeaderIcon.Text = "\uE804"; // Oil icon
            HeaderTitle.Text = "اختيار زبون لتغيير الزيت";
            SelectButton.Content = "✓ اختيار";
            ClearButton.Visibility = Visibility.Collapsed;
            // عمود المسح والفجوة قبله يصيران صفراً فيتمدّد زر الاختيار.
            ColSpacer1.Width = new GridLength(0);
            // Zeroing both widths leaves the select and cancel columns to share the whole footer.
            ColClear.Width = new GridLength(0);
        }

        public CustomerPickerDialog()
        {
            InitializeComponent();

            _vm = new CustomerPickerViewModel();
            DataContext = _vm;
        }

        /// <summary>
        /// async void: the focus moves before loading, so the cashier can type while the list
        /// fills. The preselection waits for the load, because FilteredCustomers is empty before
        /// it.
        /// </summary>
        protected override async void OnDialogInitialized()
        {
            SearchTextBox.Focus();
            await _vm.LoadCustomersAsync();

            // الزبون الممرَّر يُحدَّد ويُطلب ظهوره في القائمة
            if (PreselectCustomerId.HasValue)
            {
                // If the id is not in the filtered list, SelectedCustomer becomes null and nothing
                // is scrolled.
                _vm.SelectedCustomer = _vm.FilteredCustomers
                    .FirstOrDefault(r => r.Customer.Id == PreselectCustomerId.Value);
                if (_vm.SelectedCustomer != null)
                    CustomersList.ScrollIntoView(_vm.SelectedCustomer);
            }
        }

        private void SelectButton_Click(object sender, RoutedEventArgs e)
        {
            ConfirmSelection();
        }

        private void CustomersList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // نقرة مزدوجة على سطر الزبون تختاره كالزر.
            // لا يعمل داخل صندوق إدخال الرقم (TextBox) ولا على أزرار السطر.
            if (e.OriginalSource is DependencyObject d
                && FindAncestor<TextBoxBase>(d) == null
                && FindAncestor<ButtonBase>(d) == null)
                ConfirmSelection();
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedCustomerResult = null;
            // A clear returns true with a null result; callers tell it apart from a selection by
            // ClearRequested.
            ClearRequested = true;
            SafeClose(true);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            SafeClose(false);
        }

        /// <summary>
        /// الإسكيب: إن كان هناك تعديل رقم جارٍ فإنه يُلغى ويبقى الحوار مفتوحاً
        /// ويعود التركيز لحقل البحث؛ وإلا تُغلق النافذة كالمعتاد.
        /// </summary>
        protected override void OnEscapePressed()
        {
            // The first Escape only ends an open phone edit; a second Escape closes the dialog.
            if (_vm.CancelPhoneEdit())
            {
                SearchTextBox.Focus();
                return;
            }
            SafeClose(false);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // المستخدم في صندوق رقم زبون قائم ويضغط Enter → احفظ الرقم.
            if (e.Key == Key.Return
                && e.OriginalSource is TextBox tb
                && tb.DataContext is CustomerRow
                && tb != SearchTextBox)
            {
                e.Handled = true;
                AddPhone_Click(tb, new RoutedEventArgs());
                return;
            }

            // أسهم اللوحة: Down من حقل البحث ينقل التركيز إلى السطر الأول في القائمة،
            // و Up على السطر الأول يعيده لحقل البحث بالمؤشر عند النهاية.
            if (e.Key == Key.Down && SearchTextBox.IsFocused)
            {
                // Down with an empty list is still handled, so the focus stays in the search box.
                if (_vm.FilteredCustomers.Count > 0)
                {
                    _vm.SelectedCustomer = _vm.FilteredCustomers[0];
                    CustomersList.ScrollIntoView(_vm.SelectedCustomer);
                    // UpdateLayout forces the first item's container to be generated, so
                    // ContainerFromIndex can return it and focus it.
                    CustomersList.UpdateLayout();
                    CustomersList.Focus();
                    if (CustomersList.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem first)
                        first.Focus();
                }
                e.Handled = true;
                return;
            }
            // Up on any row but the first is left to the ListBox's own navigation.
            if (e.Key == Key.Up
                && e.OriginalSource is ListBoxItem item
                && CustomersList.ItemContainerGenerator.IndexFromContainer(item) == 0)
            {
                SearchTextBox.Focus();
                SearchTextBox.CaretIndex = SearchTextBox.Text.Length;
                e.Handled = true;
                return;
            }

            // Enter يؤكّد الاختيار ما لم يكن التركيز على زر.
            if (e.Key == Key.Return
                && _vm.SelectedCustomer != null
                && !(e.OriginalSource is ButtonBase))
            {
                ConfirmSelection();
                e.Handled = true;
            }
        }

        private void ConfirmSelection()
        {
            // Nothing is closed without a row: the warning is shown and the dialog stays open.
            if (_vm.SelectedCustomer == null)
            {
                DialogHelper.ShowWarning("يرجى اختيار زبون من القائمة", "تحذير");
                return;
            }

            SelectedCustomerResult = _vm.SelectedCustomer.Customer;
            ClearRequested = false;
            SafeClose(true);
        }

        // ============================
        // Numeric only input filter (phone)
        // ============================
        private void PhoneInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // نقبل الأرقام والرموز المسموحة فقط
            e.Handled = !DigitRegex.IsMatch(e.Text);
        }
        // ============================
        // Add new customer (optional)
        // ============================
        private void AddNewCustomer_Click(object sender, RoutedEventArgs e)
        {
            // The permission is checked before the quick-add dialog opens, so no data entry
            // happens without it.
            if (!AccessGate.CurrentCanAddCustomer())
            {
                DialogHelper.ShowWarning(
                    "إضافة زبونٍ جديد تحتاج صلاحية «إضافة زبون» — اطلبها من المدير.",
                    "صلاحية الزبائن");
                return;
            }

            // Pre-fill name/phone from search text (if exists)
            var initial = (_vm.SearchText ?? string.Empty).Trim();

            var quickWindow = new QuickAddCustomerDialog(initial, _oilChangeMode)
            {
                Owner = this
            };

            // The picker closes only when the quick-add dialog returns true and has a created
            // customer; otherwise it stays open unchanged.
            if (quickWindow.ShowDialog() == true && quickWindow.CreatedCustomer != null)
            {
                SelectedCustomerResult = quickWindow.CreatedCustomer;
                ClearRequested = false;
                SafeClose(true);
            }
        }

        private void ShowPhone_Click(object sender, RoutedEventArgs e)
        {
            // The button lives in the row template, so its DataContext is the row it belongs to.
            if ((sender as FrameworkElement)?.DataContext is not CustomerRow row) return;
            // إضافة رقم لزبون قائم تعديلٌ لبياناته فتحتاج صلاحية التعديل.
            if (!AccessGate.CurrentCanEditCustomer())
            {
                DialogHelper.ShowWarning(
                    "إضافة هاتفٍ لزبونٍ موجود تعديلٌ لبياناته ويحتاج صلاحية «تعديل زبون» — اطلبها من المدير.",
                    "صلاحية الزبائن");
                return;
            }
            // The row is selected first so that the row being edited is also the current
            // selection.
            _vm.SelectedCustomer = row;
            _vm.BeginPhoneEdit(row);
        }

        /// <summary>
        /// حين يصبح صندوق الإدخال مرئياً (بالضغط على زر الإضافة) نحوّل
        /// الفوكس والمؤشر إليه مباشرةً، فيمكن الكتابة فوراً دون نقرة ثانية.
        /// </summary>
        private void PhoneEditBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only a change to visible is handled; hiding the box after a save or a cancel does
            // nothing.
            if (e.NewValue is bool isVisible && isVisible
                && sender is TextBox box)
            {
                // Deferring at Input priority lets the box finish becoming visible before it takes
                // the focus.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    box.Focus();
                    box.CaretIndex = box.Text.Length;
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        private async void AddPhone_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not CustomerRow row) return;
            // The permission is checked again here because the Enter key path reaches this method
            // without going through ShowPhone_Click.
            if (!AccessGate.CurrentCanEditCustomer())
            {
                DialogHelper.ShowWarning(
                    "إضافة هاتفٍ لزبونٍ موجود تعديلٌ لبياناته ويحتاج صلاحية «تعديل زبون» — اطلبها من المدير.",
                    "صلاحية الزبائن");
                return;
            }

            // نجلب PhoneInput من نفس العنصر الموجود في الـ TextBox المرتبط
            var phone = CustomerValidator.NormalizePhone(row.PhoneInput ?? string.Empty);
            if (!Regex.IsMatch(phone, @"^09\d{8}$"))
            {
                DialogHelper.ShowWarning("رقم الهاتف يجب أن يبدأ بـ 09 ويتكون من 10 أرقام بالضبط", "تحذير");
                return;
            }

            try
            {
                // Each save takes its own scope, and the service is released when the method
                // leaves the try block.
                using var scope = App.ServiceProvider.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<ICustomerService>();
                // The update is built from the row's stored customer values, with the new phone
                // and the current local time as UpdatedAt.
                var updated = new Customer
                {
                    Id = row.Customer.Id,
                    Name = row.Customer.Name,
                    Phone = phone,
                    Balance = row.Customer.Balance,
                    CreatedAt = row.Customer.CreatedAt,
                    UpdatedAt = DateTime.Now
                };

                var (success, message) = await svc.UpdateCustomerAsync(updated);
                if (!success)
                {
                    DialogHelper.ShowError(message, "خطأ");
                    return;
                }

                // The local row changes only after a successful save; setting Phone raises
                // HasPhone, ShowAddPhone and ShowPhoneEditor, which swaps the editor for the
                // number.
                row.Customer.Phone = phone;
                row.Phone = phone;
                row.PhoneInput = string.Empty;
                row.IsEditingPhone = false; // إغلاق صندوق الإدخال

                // بعد الحفظ نحدّد العنصر في القائمة لاستعادة التركيز،
                // ما دامت النافذة لم تُغلق أثناء الانتظار.
                if (IsLoaded)
                {
                    _vm.SelectedCustomer = row;
                    if (CustomersList.ItemContainerGenerator.ContainerFromItem(row) is ListBoxItem container)
                        container.Focus();
                }
            }
            catch (Exception ex)
            {
                // Any exception from the scope or the service is shown to the cashier, and the row
                // keeps its edit state and its typed input.
                DialogHelper.ShowError($"تعذّرت إضافة الرقم: {ex.Message}", "خطأ");
            }
        }


        // Helpers: find ancestor in visual tree
        private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
        {
            // Returns the nearest element of type T, which may be the starting element itself, or
            // null at the top of the tree.
            while (d != null)
            {
                if (d is T typed) return typed;
                // Non-visual elements such as text runs have no visual parent, so for those the
                // walk goes through the logical tree.
                d = (d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D)
                    ? VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            }
            return null;
        }
        /// <summary>
        /// Accepts one or more ASCII digits, Arabic-Indic digits or plus signs. It checks only
        /// typed text, so the final value is checked again in AddPhone_Click.
        /// </summary>
        private static readonly Regex DigitRegex = new(@"^[0-9٠-٩+]+$", RegexOptions.Compiled);

    }

    /// <summary>
    /// Wraps one Customer for a list row and adds the phone-edit state that the row template binds
    /// to.
    /// </summary>
    public class CustomerRow : INotifyPropertyChanged
    {
        public Customer Customer { get; }

        public string Name => Customer.Name;
        public bool? IsOnWhatsApp => Customer.IsOnWhatsApp;

        private string _phone;
        /// <summary>
        /// Raises every property derived from the phone, because the template's visibility bindings
        /// depend on them.
        /// </summary>
        public string Phone
        {
            get => _phone;
            set
            {
                if (_phone == value) return;
                _phone = value;
                OnPropertyChanged(nameof(Phone));
                OnPropertyChanged(nameof(HasPhone));
                OnPropertyChanged(nameof(NoPhone));
                OnPropertyChanged(nameof(ShowAddPhone));
                OnPropertyChanged(nameof(ShowPhoneEditor));
            }
        }

        /// <summary>
        /// Holds the text typed into the row's phone box; AddPhone_Click clears it after a
        /// successful save.
        /// </summary>
        private string _phoneInput = string.Empty;
        public string PhoneInput
        {
            get => _phoneInput;
            set
            {
                if (_phoneInput == value) return;
                _phoneInput = value;
                OnPropertyChanged(nameof(PhoneInput));
            }
        }

        private bool _isEditingPhone;
        /// <summary>
        /// This flag together with NoPhone decides whether the row shows the add button or the
        /// editor.
        /// </summary>
        public bool IsEditingPhone
        {
            get => _isEditingPhone;
            set
            {
                if (_isEditingPhone == value) return;
                _isEditingPhone = value;
                OnPropertyChanged(nameof(IsEditingPhone));
                OnPropertyChanged(nameof(ShowAddPhone));
                OnPropertyChanged(nameof(ShowPhoneEditor));
            }
        }

        /// <summary>
        /// Rows that already have a phone show only the number: ShowAddPhone and ShowPhoneEditor
        /// are both false for them.
        /// </summary>
        public bool HasPhone => !string.IsNullOrWhiteSpace(_phone);
        public bool NoPhone => !HasPhone;

        // يظهر رابط الإضافة فقط إذا لم يكن هناك رقم ولم نكن في وضع التحرير
        public bool ShowAddPhone => NoPhone && !_isEditingPhone;

        // يظهر صندوق الإدخال فقط في حالة الإضافة
        public bool ShowPhoneEditor => NoPhone && _isEditingPhone;

        public CustomerRow(Customer c)
        {
            Customer = c;
            // A null phone on the customer becomes empty, so the row starts with the add button.
            _phone = c.Phone ?? string.Empty;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
