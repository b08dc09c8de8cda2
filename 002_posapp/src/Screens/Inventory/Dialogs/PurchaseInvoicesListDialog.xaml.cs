/*
 * Loads purchase invoices on a background thread into an observable list that the grid binds to.
 * Staff tick several rows, or use a select-all box. On confirm, the ticked invoices are turned
 * into a list of active products, kept in the order the purchase service returns their ids, and
 * the dialog closes. IsLoading and IsBusy block each other, so a load and a selection never
 * overlap, and both feed CanSelect. Each row's IsSelected feeds back into IsAllSelected through
 * handlers attached as rows are added. Failures become status or inline error text built by
 * FailureText.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Base;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Collections.Generic;
using System.Windows;

namespace pos_app.Screens.Inventory.Dialogs
{
    /// <summary>
    /// الطلب 180 — نافذة منبثقة لقائمة فواتير الشراء: عرض جميع الفواتير
    /// المسجّلة مع تحديد أكثر من فاتورة بمربّع صح (CheckBox)، ثم إرجاع
    /// أصناف الفواتير المختارة.
    /// </summary>
    public partial class PurchaseInvoicesListDialog : BaseResponsiveDialog, INotifyPropertyChanged
    {
        /// <summary>
        /// Also the starting value of _statusMessage, so this text is already showing before the
        /// constructor's first load runs.
        /// </summary>
        internal const string LoadingText = "جارٍ تحميل فواتير الشراء…";

        internal const string EmptyText = "لا توجد فواتير شراء بعد";

        /// <summary>
        /// Returned by FailureText instead of the exception text when the failure is transient. The
        /// load path shows it next to the retry button.
        /// </summary>
        internal const string NetworkFailureText =
            "تعذّر الاتصال بالسيرفر — الشبكة ضعيفة أو منقطعة.\n" +
            "تأكّد من الاتصال ثم اضغط «إعادة المحاولة».";

        /// <summary>
        /// The selection path shows this inline as SelectError with no retry button, so it asks the
        /// user to press the select button again.
        /// </summary>
        internal const string SelectNetworkFailureText =
            "تعذّر الاتصال بالسيرفر — الشبكة ضعيفة أو منقطعة.\n" +
            "اضغط «اختيار» مرّةً أخرى بعد عودتها.";

        internal const string SelectText = "اختيار";

        internal const string SelectingText = "جارٍ تحميل أصناف الفواتير…";

        public ObservableCollection<PurchaseInvoiceItem> Invoices { get; } = new();

        /// <summary>
        /// Replaced, not appended to, by each successful SelectInvoicesAsync. It stays empty when
        /// the dialog closes any other way.
        /// </summary>
        public List<Product> SelectedProducts { get; private set; } = new();

        private bool _isAllSelected = false;
        /// <summary>
        /// True only while UpdateIsAllSelectedState derives the header value from the rows, so that
        /// value is not written back to every row. Without it, unticking one row of a fully ticked
        /// list would untick them all.
        /// </summary>
        private bool _isUpdatingAllSelected = false;
        public bool IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                // Setting the value it already holds does nothing, so re-ticking an already ticked
                // header does not touch the rows.
                if (_isAllSelected == value) return;
                _isAllSelected = value;
                OnPropertyChanged();
                if (!_isUpdatingAllSelected)
                {
                    foreach (var invoice in Invoices)
                    {
                        invoice.IsSelected = value;
                    }
                }
            }
        }

        /// <summary>True if the program completed a new invoice selection.</summary>
        internal bool SelectionConfirmed { get; private set; }

        private bool _isLoading;
        private bool _isBusy;
        private string _statusMessage = LoadingText;
        /// <summary>
        /// Starts true together with LoadingText, so the status panel is visible from the first
        /// frame.
        /// </summary>
        private bool _isStatusVisible = true;
        private bool _canRetry;
        private string _selectError = string.Empty;

        /// <summary>
        /// آخر تحميل للفواتير (الطلب 186). مُهيّأ بمهمّة مكتملة حتى لا تُقرأ
        /// قيمة null قبل أول تحميل.
        /// </summary>
        internal Task LastLoad { get; private set; } = Task.CompletedTask;

        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                if (_isLoading == value) return;
                _isLoading = value;
                OnPropertyChanged();
                // CanSelect reads IsLoading, so it is raised whenever IsLoading changes.
                OnPropertyChanged(nameof(CanSelect));
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (_isBusy == value) return;
                _isBusy = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanSelect));
                // The button caption switches to the loading text while a selection request runs.
                OnPropertyChanged(nameof(SelectButtonText));
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set
            {
                if (_statusMessage == value) return;
                _statusMessage = value;
                OnPropertyChanged();
            }
        }

        public bool IsStatusVisible
        {
            get => _isStatusVisible;
            private set
            {
                if (_isStatusVisible == value) return;
                _isStatusVisible = value;
                OnPropertyChanged();
            }
        }

        public bool CanRetry
        {
            get => _canRetry;
            private set
            {
                if (_canRetry == value) return;
                _canRetry = value;
                OnPropertyChanged();
            }
        }

        public string SelectError
        {
            get => _selectError;
            private set
            {
                if (_selectError == value) return;
                _selectError = value;
                OnPropertyChanged();
                // HasSelectError is computed from _selectError and has no setter, so it is raised
                // here.
                OnPropertyChanged(nameof(HasSelectError));
            }
        }

        public bool HasSelectError => !string.IsNullOrEmpty(_selectError);

        /// <summary>
        /// hasInvoices الأصلية: زر «اختيار» قابل للضغط فقط بعد وصول قائمة
        /// فواتير فعلاً وعدم انشغاله بتحميل آخر أو إرسال.
        /// </summary>
        public bool CanSelect => !IsLoading && !IsBusy && Invoices.Count > 0;

        public string SelectButtonText => IsBusy ? SelectingText : SelectText;

        public PurchaseInvoicesListDialog()
        {
            InitializeComponent();
            // The XAML binds directly to this dialog's own properties.
            DataContext = this;

            // Subscribing before the first load means every row that LoadInvoicesAsync adds gets
            // its PropertyChanged handler.
            SubscribeToInvoiceSelectionChanges();

            // The load starts without being awaited; the task is kept in LastLoad so it can be
            // awaited later. Service errors are caught inside and shown as status text.
            LastLoad = LoadInvoicesAsync();
        }

        /// <summary>
        /// يشترك في CollectionChanged والـ PropertyChanged لكل عنصر فواتير،
        /// ويُعيد حساب «تحديد الكل» عند Reset.
        /// </summary>
        private void SubscribeToInvoiceSelectionChanges()
        {
            Invoices.CollectionChanged += (s, e) =>
            {
                // Add and Remove carry the affected rows, so handlers follow rows in and out.
                // Reset, raised by Clear, carries no items, so the select-all state is recomputed
                // instead.
                if (e.OldItems != null)
                {
                    foreach (PurchaseInvoiceItem item in e.OldItems)
                    {
                        item.PropertyChanged -= OnInvoiceItemPropertyChanged;
                    }
                }
                if (e.NewItems != null)
                {
                    foreach (PurchaseInvoiceItem item in e.NewItems)
                    {
                        item.PropertyChanged += OnInvoiceItemPropertyChanged;
                    }
                }
                if (e.Action == NotifyCollectionChangedAction.Reset)
                {
                    UpdateIsAllSelectedState();
                }
                // CanSelect depends on Invoices.Count, so it is raised for every kind of
                // collection change.
                OnPropertyChanged(nameof(CanSelect));
            };
        }

        private void OnInvoiceItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PurchaseInvoiceItem.IsSelected))
            {
                UpdateIsAllSelectedState();
            }
        }

        private void UpdateIsAllSelectedState()
        {
            _isUpdatingAllSelected = true;
            // An empty list gives false rather than the vacuous true of All. Example: 3 rows with
            // 2 ticked gives false; ticking the third gives true.
            IsAllSelected = Invoices.Count > 0 && Invoices.All(i => i.IsSelected);
            _isUpdatingAllSelected = false;
        }

        /// <summary>
        /// تحميل قائمة فواتير الشراء عبر GetPurchaseListAsync في خيط خلفي.
        /// </summary>
        private async Task LoadInvoicesAsync()
        {
            // A retry click during a running load returns at once with an already completed task.
            if (IsLoading) return;

            IsLoading = true;
            // retry: false hides the retry button while the load runs.
            ShowStatus(LoadingText, retry: false);

            try
            {
                // The service call runs on a thread-pool thread inside its own DI scope, which is
                // disposed when the lambda finishes. After the await, execution is back on the UI
                // thread, where Invoices may be changed.
                var rows = await Task.Run(async () =>
                {
                    using var scope = App.ServiceProvider.CreateScope();
                    var purchaseService = scope.ServiceProvider.GetRequiredService<IPurchaseService>();

                    return await purchaseService.GetPurchaseListAsync();
                });

                // Clearing only after a successful fetch keeps the previous rows if the fetch
                // throws.
                Invoices.Clear();

                foreach (var row in rows)
                {
                    // hh is the 12-hour clock, so tt supplies the day-half designator in the
                    // current culture. Blank supplier names are shown as "-".
                    Invoices.Add(new PurchaseInvoiceItem
                    {
                        Id = row.Id,
                        PurchaseNumber = row.PurchaseNumber,
                        Date = row.PurchaseDate.ToString("yyyy/MM/dd"),
                        Time = row.PurchaseDate.ToString("hh:mm tt"),
                        SupplierName = string.IsNullOrWhiteSpace(row.SupplierName) ? "-" : row.SupplierName,
                        ItemsCount = row.ItemsCount,
                        TotalAmount = row.TotalAmount
                    });
                }

                // Adding rows raises Add events, not Reset, so the header state is recomputed once
                // after the loop.
                UpdateIsAllSelectedState();

                if (Invoices.Count == 0)
                {
                    ShowStatus(EmptyText, retry: false);
                }
                else
                {
                    HideStatus();
                }
            }
            catch (Exception ex)
            {
                // الطلب 186: التوضيح حسب النوع — خطأ عابر فقط يُعرض كانقطاع شبكة،
                // وما سواه يُعرض نصّه.
                ShowStatus(FailureText("تعذّر تحميل الفواتير", ex, NetworkFailureText), retry: true);
            }
            finally
            {
                // Runs on failure too, so retry and CanSelect work again after an error.
                IsLoading = false;
            }
        }

        /// <summary>نصّ الفشل حسب النوع (طلب 186، إطار 185).</summary>
        internal static string FailureText(string what, Exception ex, string networkText)
        {
            // Non-transient errors use the innermost exception's message, first line only.
            // Example: "Bad column\r\nat …" cuts at index 10 and becomes "what: Bad column". cut >
            // 0 keeps a message that starts with a line break whole. A blank message returns just
            // `what`.
            if (TransientSqlFailure.IsTransient(ex)) return networkText;
            var text = ex.GetBaseException().Message ?? string.Empty;
            var cut = text.IndexOfAny(new[] { '\r', '\n' });
            if (cut > 0) text = text[..cut];
            return !string.IsNullOrWhiteSpace(text) ? $"{what}: {text}" : what;
        }

        private void ShowStatus(string message, bool retry)
        {
            StatusMessage = message;
            CanRetry = retry;
            IsStatusVisible = true;
        }

        private void HideStatus()
        {
            // StatusMessage is left as it is; only the panel and the retry button are hidden.
            IsStatusVisible = false;
            CanRetry = false;
        }

        private void OnRetryClick(object sender, RoutedEventArgs e)
        {
            // Each retry replaces LastLoad with the new load's task.
            LastLoad = LoadInvoicesAsync();
        }

        private async void OnInvoiceDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (InvoicesGrid.SelectedItem is PurchaseInvoiceItem selected)
            {
                // A double-click confirms only the highlighted row and ignores any ticks.
                await SelectInvoicesAsync(new List<int> { selected.Id });
            }
        }

        private async void OnSelectClick(object sender, RoutedEventArgs e)
        {
            // Ticked rows take priority. With none ticked, the highlighted grid row is used; with
            // neither, only an info message is shown.
            var selectedIds = Invoices.Where(i => i.IsSelected).Select(i => i.Id).ToList();

            if (selectedIds.Count == 0)
            {
                if (InvoicesGrid.SelectedItem is PurchaseInvoiceItem selected)
                {
                    selectedIds.Add(selected.Id);
                }
            }

            if (selectedIds.Count == 0)
            {
                DialogHelper.ShowInfo("اختر فاتورة واحدة على الأقل", "تنبيه");
                return;
            }

            await SelectInvoicesAsync(selectedIds);
        }

        internal async Task SelectInvoicesAsync(List<int> purchaseIds)
        {
            // Blocks a double submit and blocks selection while the list is still loading.
            if (IsBusy || IsLoading) return;

            IsBusy = true;
            // Each attempt starts by clearing the previous inline error.
            SelectError = string.Empty;

            try
            {
                SelectedProducts = await Task.Run(async () =>
                {
                    using var scope = App.ServiceProvider.CreateScope();
                    var purchaseService = scope.ServiceProvider.GetRequiredService<IPurchaseService>();
                    var productService = scope.ServiceProvider.GetRequiredService<IProductService>();

                    // Active products are fetched, then rebuilt in orderedIds order through a
                    // dictionary, dropping ids with no active product. Example: ids [7,3,9] with
                    // active {3,7} gives [7,3]. A repeated id gives the same Product twice.
                    var orderedIds = await purchaseService.GetProductIdsInPurchasesAsync(purchaseIds);
                    var products = await productService.GetActiveProductsByIdsAsync(orderedIds);

                    var byId = products.ToDictionary(p => p.Id);
                    return orderedIds
                        .Where(byId.ContainsKey)
                        .Select(id => byId[id])
                        .ToList();
                });

                // Set before closing, so the caller can tell a confirmed selection apart from any
                // other close.
                SelectionConfirmed = true;
                // DialogResult can only be set on a window shown with ShowDialog. Close covers the
                // non-modal case.
                if (ComponentDispatcher.IsThreadModal)
                {
                    DialogResult = true;
                }
                Close();
            }
            catch (Exception ex)
            {
                // SelectedProducts is assigned only after the task succeeds, so on failure it
                // keeps its earlier value and the dialog stays open.
                SelectError = FailureText("تعذّر تحميل أصناف الفواتير المختارة", ex, SelectNetworkFailureText);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            if (ComponentDispatcher.IsThreadModal)
            {
                DialogResult = false;
            }
            Close();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// عنصر واحد في قائمة فواتير الشراء (الطلب 180) — لقطة سطح مكتب ثابتة
    /// من سطر PurchaseListRow: الحقول لا تتغير بعد الجلب فلا يلزم
    /// INotifyPropertyChanged سوى لعلم IsSelected۔
    /// </summary>
    public class PurchaseInvoiceItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        public int Id { get; set; }
        public string PurchaseNumber { get; set; } = string.Empty;
        public string Date { get; set; } = string.Empty;
        public string Time { get; set; } = string.Empty;
        public string SupplierName { get; set; } = string.Empty;
        public int ItemsCount { get; set; }
        public decimal TotalAmount { get; set; }

        /// <summary>true عند تحديد المستخدم لهذه الفاتورة بمربّع الصح.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Skipping unchanged values matters because each event makes the dialog scan every
                // row again.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
