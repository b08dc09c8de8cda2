/*
 * Drives the expenses screen: filter changes, commands and outside expense events all lead to one
 * reload. That reload posts due recurring expenses, queries the service and fetches the change
 * log, then on the UI thread hides manager-only rows before filling the collection, the changes
 * strip and the total. A single-slot semaphore serialises every service call, so reloads, drawer
 * previews, refusal checks and add, edit or delete saves never overlap. Add, edit and delete each
 * run their dialog, then a drawer-impact preview and an optional confirmation, then the save under
 * the lock, and rely on the ExpenseChanged event to refresh. A navigation guard records loads and
 * invalidations so EnsureLoadedAsync can skip a reload, and Dispose unhooks the static event
 * handlers and disposes the lock.
 */
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Shared.Services.Drawer;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
namespace pos_app.Screens.Expenses
{
    /// <summary>
    /// Holds the screen's filter state and list; it implements IDisposable because it subscribes to
    /// static events, which keep a reference to the instance until the handlers are removed.
    /// </summary>
    public class ExpensesScreenViewModel : BaseViewModel, IDisposable
    {
        private readonly IExpenseService _expenseService;
        /// <summary>
        /// Counts of 1 and 1 make this a mutual-exclusion lock that can be awaited; every service
        /// call in this class takes it and releases it in a finally block.
        /// </summary>
        private readonly SemaphoreSlim _dbLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set once by Dispose and read by the event handler and the load path, which then return
        /// early instead of touching the collection after teardown.
        /// </summary>
        private bool _isDisposed = false;
        private string _searchText = string.Empty;
        private DateTime? _fromDate;
        private DateTime? _toDate;
        private ObservableCollection<Expense> _expenses = new ObservableCollection<Expense>();
        private decimal _totalAmount;
        private Expense? _selectedExpense;
        /// <summary>
        /// Loads mark it, outside changes and the recurring dialog invalidate it, and
        /// EnsureLoadedAsync asks it whether a reload is due; the 30-second span is handed to the
        /// guard.
        /// </summary>
        private readonly Shared.Caching.NavigationGuard _expensesListGuard = new(TimeSpan.FromSeconds(30));
        /// <summary>
        /// It is never written in this class; OnExpenseChanged reads it to choose between reloading
        /// now and only invalidating the guard.
        /// </summary>
        public static volatile bool IsScreenVisible;

        // Debounce generation: only the latest reload request runs
        private int _reloadRequestGen;

        // Expense-changes strip (source: DocumentChangeLog).
        private async Task<System.Collections.Generic.List<pos_app.Shared.Services.DocumentChanges.DocumentChange>> LoadExpenseChangesAsync()
        {
            // Uses the test hook when one is set, otherwise the change-log gateway, and both get
            // only FromDate, while ToDate reaches the strip later through Changes.Apply. Any
            // failure yields an empty list, so a change-log error never stops the expense list
            // from loading.
            try
            {
                return ChangesLoaderForTest != null
                    ? await ChangesLoaderForTest(FromDate)
                    : await pos_app.Shared.Services.DocumentChanges.DocumentChangeLogGateway
                        .ExpenseChangesAsync(FromDate);
            }
            catch { return new System.Collections.Generic.List<pos_app.Shared.Services.DocumentChanges.DocumentChange>(); }
        }

        /// <summary>
        /// When non-null it replaces the gateway call with a delegate that takes FromDate, so tests
        /// can feed change lists without the log.
        /// </summary>
        internal System.Func<DateTime?, Task<System.Collections.Generic.List<pos_app.Shared.Services.DocumentChanges.DocumentChange>>>? ChangesLoaderForTest { get; set; }

        /// <summary>
        /// Created once and refilled on every load by Changes.Apply, using the visible rows and the
        /// change list.
        /// </summary>
        public ExpenseChangesStrip Changes { get; } = new ExpenseChangesStrip();

        // Public properties
        public string SearchText
        {
            get => _searchText;
            set
            {
                // SetProperty returns true only when the value actually changed, so setting the
                // same text again schedules no reload.
                if (SetProperty(ref _searchText, value))
                {
                    ScheduleReload();
                }
            }
        }

        public DateTime? FromDate
        {
            get => _fromDate;
            set
            {
                if (SetProperty(ref _fromDate, value))
                {
                    // دائماً جدولة إعادة تحميل عند تغيير من
                    ScheduleReload();
                }
            }
        }

        public DateTime? ToDate
        {
            get => _toDate;
            set
            {
                if (SetProperty(ref _toDate, value))
                {
                    // دائماً جدولة إعادة تحميل عند تغيير إلى
                    ScheduleReload();
                }
            }
        }

        /// <summary>
        /// Being async void, it returns to the setter at its first await, so setters never wait for
        /// a load. Each call bumps the generation, waits 140 ms and loads only if no newer call has
        /// bumped it since. Example: typing three letters 50 ms apart gives generations 1, 2 and 3;
        /// when calls 1 and 2 wake, the counter reads 3, so only call 3 loads.
        /// </summary>
        private async void ScheduleReload()
        {
            // Debounce: wait 140ms, apply only the latest request (avoids lag + too many DB calls on fast typing).
            var gen = Interlocked.Increment(ref _reloadRequestGen);
            // Earlier waits are not cancelled; whether a wake-up is stale is decided only by the
            // generation check that follows.
            try { await Task.Delay(140); } catch { }
            // Volatile.Read pairs with Interlocked.Increment so a wake-up on any thread sees the
            // newest generation.
            if (gen != Volatile.Read(ref _reloadRequestGen)) return;
            await LoadExpensesAsync();
        }


        /// <summary>
        /// The setter can swap the whole collection, but loads only Clear and Add into the existing
        /// one, so bound views keep the same instance.
        /// </summary>
        public ObservableCollection<Expense> Expenses
        {
            get => _expenses;
            set => SetProperty(ref _expenses, value);
        }

        public decimal TotalAmount
        {
            get => _totalAmount;
            set => SetProperty(ref _totalAmount, value);
        }

        public Expense? SelectedExpense
        {
            get => _selectedExpense;
            set => SetProperty(ref _selectedExpense, value);
        }

        private bool _shouldFocusSearchBox = false;
        public bool ShouldFocusSearchBox
        {
            get => _shouldFocusSearchBox;
            set => SetProperty(ref _shouldFocusSearchBox, value);
        }

        private bool _showAddExpenseButton = true;
        public bool ShowAddExpenseButton
        {
            get => _showAddExpenseButton;
            set
            {
                // ShowRecurringExpensesButton is computed from this flag, so its change is raised
                // here by hand; otherwise its binding would keep the old value.
                if (SetProperty(ref _showAddExpenseButton, value))
                {
                    OnPropertyChanged(nameof(ShowRecurringExpensesButton));
                }
            }
        }

        /// <summary>
        /// Re-read from App.CurrentUser on every access, so a change of user shows up at the next
        /// reload or command check.
        /// </summary>
        private static bool IsManager =>
            pos_app.Shared.Helpers.AccessGate.IsAdminOrNoLogin(App.CurrentUser);

        /// <summary>Administrative surface: manager (or no login) + Add button enabled only.</summary>
        public bool ShowRecurringExpensesButton => ShowAddExpenseButton && IsManager;

        private bool _showEditColumn = true;
        public bool ShowEditColumn
        {
            get => _showEditColumn;
            set => SetProperty(ref _showEditColumn, value);
        }

        private bool _showDeleteColumn = true;
        public bool ShowDeleteColumn
        {
            get => _showDeleteColumn;
            set => SetProperty(ref _showDeleteColumn, value);
        }

        private bool _showTotalAmount = true;
        public bool ShowTotalAmount
        {
            get => _showTotalAmount;
            set => SetProperty(ref _showTotalAmount, value);
        }

        // Commands
        public ICommand AddExpenseCommand { get; }
        public ICommand OpenRecurringExpensesCommand { get; }
        public ICommand EditExpenseCommand { get; }
        public ICommand DeleteExpenseCommand { get; }
        public ICommand PrintExpenseCommand { get; }
        public ICommand SearchCommand { get; }
        public ICommand RefreshCommand { get; }

        public ExpensesScreenViewModel(IExpenseService expenseService)
        {
            _expenseService = expenseService;
            // Assigned through the property even though the field already held an empty
            // collection, so the list starts empty either way.
            Expenses = new ObservableCollection<Expense>();
            
            // Initialize dates (regardless of settings)
            _fromDate = new DateTime(
                DateTime.Today.Year, 
                DateTime.Today.Month, 
                1);
            // The fields are written directly, not the properties, so the constructor schedules no
            // reload. The default range runs from the first of the current month to today; on day
            // 17 it covers days 1 to 17.
            _toDate = DateTime.Today;
            
            // Load settings
            LoadExpensesSettings();

            // Command handlers
            AddExpenseCommand = new RelayCommand(async _ => await ExecuteAddExpenseAsync());
            // The can-execute predicate calls IsManager each time it is evaluated, so the command
            // follows the current user rather than a value captured at construction.
            OpenRecurringExpensesCommand = new RelayCommand(async _ => await ExecuteOpenRecurringExpensesAsync(),
                _ => IsManager);
            // Edit and delete are enabled only with a selection; the execute methods check
            // SelectedExpense again because it can change before they run.
            EditExpenseCommand = new RelayCommand(async _ => await ExecuteEditExpenseAsync(), _ => SelectedExpense != null);
            DeleteExpenseCommand = new RelayCommand(async _ => await ExecuteDeleteExpenseAsync(), _ => SelectedExpense != null);
            // Print takes the row from the command parameter, not from SelectedExpense, so a row
            // can be printed without being selected; a parameter of any other type does nothing.
            PrintExpenseCommand = new RelayCommand(param =>
            {
                if (param is Expense expense)
                {
                    OpenExpensePreview(expense);
                }
            });
            // Search and Refresh skip both the debounce and the guard and load at once.
            SearchCommand = new RelayCommand(async _ => await LoadExpensesAsync());
            RefreshCommand = new RelayCommand(async _ => await LoadExpensesAsync());

            // Subscribe to settings changes
            SettingsEvents.SettingsChanged += OnSettingsChanged;

            // Refresh when an expense is created/changed elsewhere in the app
            // (cashier auto-expense, shift summary) while this screen is cached.
            ExpenseEvents.ExpenseChanged += OnExpenseChanged;
        }

        /// <summary>
        /// Posting the reload through the dispatcher lets this handler be raised from any thread.
        /// </summary>
        private void OnExpenseChanged(object? sender, EventArgs e)
        {
            // Always invalidate so the next navigation back reloads from the DB;
            // reload right away only while the screen is visible, never while
            // it is merely cached.
            if (_isDisposed)
                return;

            _expensesListGuard.Invalidate();
            if (!IsScreenVisible)
                return;

            // InvokeAsync queues the reload without waiting, and the null-conditional calls skip
            // it when there is no application or dispatcher; the handler returns before the load
            // runs.
            System.Windows.Application.Current?.Dispatcher?.InvokeAsync(async () =>
            {
                try
                {
                    // Checked again because Dispose can run between queuing and execution.
                    if (_isDisposed)
                        return;

                    await LoadExpensesAsync();
                }
                catch (Exception)
                {
                    // UI refresh timing is non-critical.
                }
            });
        }

        /// <summary>
        /// تنظيف الموارد
        /// </summary>
        public void Dispose()
        {
            // Later calls return early, so unsubscribing and disposing the lock happen only once.
            if (_isDisposed)
                return;

            _isDisposed = true;
            // Removing the static-event handlers drops the events' references to this instance and
            // stops it reacting after teardown.
            ExpenseEvents.ExpenseChanged -= OnExpenseChanged;
            SettingsEvents.SettingsChanged -= OnSettingsChanged;
            _dbLock?.Dispose();
        }

        /// <summary>
        /// تحميل إعدادات شاشة المصروفات
        /// </summary>
        private void LoadExpensesSettings()
        {
            // Reads the stored settings once, at construction; later changes arrive through
            // OnSettingsChanged. Setting ShowAddExpenseButton through its property also refreshes
            // the recurring button.
            var settings = SettingsService.Load();
            ShowAddExpenseButton = settings.Expenses.ShowAddExpenseButton;
            ShowEditColumn = settings.Expenses.ShowEditColumn;
            ShowDeleteColumn = settings.Expenses.ShowDeleteColumn;
            ShowTotalAmount = settings.Expenses.ShowTotalAmount;
        }

        /// <summary>
        /// معالج تغيير الإعدادات
        /// </summary>
        private void OnSettingsChanged(object? sender, SettingsChangedEventArgs e)
        {
            // Applies the same four flags as LoadExpensesSettings, taken from the event's settings
            // instead of reading storage again.
            ShowAddExpenseButton = e.Settings.Expenses.ShowAddExpenseButton;
            ShowEditColumn = e.Settings.Expenses.ShowEditColumn;
            ShowDeleteColumn = e.Settings.Expenses.ShowDeleteColumn;
            ShowTotalAmount = e.Settings.Expenses.ShowTotalAmount;
        }

        /// <summary>
        /// Loads expense data with guard against concurrent operations. Ticks due
        /// recurring expenses first so posts land before the list is read.
        /// </summary>
        public async Task LoadExpensesAsync()
        {
            // Post due recurring expenses first so today's postings land before we read the list.
            try { await pos_app.Shared.Services.RecurringExpensePoster.RunOnceAsync(); } catch { }

            // Wait for lock then load (prevents parallel execution from SearchCommand and Query event)
            if (_isDisposed)
                return;
            await _dbLock.WaitAsync();
            // The recurring poster runs outside the lock and its failures are ignored; only the
            // list read runs under the lock.
            try
            {
                await LoadExpensesInternalAsync();
                // Marked only after a successful load; a failed load leaves the guard untouched.
                _expensesListGuard.MarkLoaded();
            }
            catch (Exception ex)
            {
                // Load errors are shown to the user instead of being rethrown to callers such as
                // ScheduleReload and the commands.
                DialogHelper.ShowError($"خطأ في تحميل المصروفات: {ex.Message}", "خطأ");
            }
            finally
            {
                // Released in finally so a failed load never leaves later loads, previews or saves
                // waiting.
                _dbLock.Release();
            }
        }

        public async Task EnsureLoadedAsync()
        {
            // The guard is given the full LoadExpensesAsync, so any reload it triggers also posts
            // recurring expenses and marks the guard.
            await _expensesListGuard.EnsureLoadedAsync(LoadExpensesAsync);
        }

        private async Task LoadExpensesInternalAsync()
        {
            // Checked before querying because a debounced or dispatched reload can fire after
            // Dispose.
            if (_isDisposed)
                return;

            // Search only when there is search text or a date filter.
            var hasSearchText = !string.IsNullOrWhiteSpace(SearchText);
            // Both dates are set at construction, so the date-filtered search is the usual path,
            // and it is called with empty text when only dates apply. GetAllExpensesAsync runs
            // only when both dates were cleared and the text is blank.
            var hasDateFilter = FromDate.HasValue || ToDate.HasValue;
            var rows = hasSearchText || hasDateFilter
                ? await _expenseService.SearchExpensesWithDateFilterAsync(SearchText, FromDate, ToDate)
                : await _expenseService.GetAllExpensesAsync();

            // Fetched after the rows and before the UI update, so the strip and the list come from
            // the same load.
            var changes = await LoadExpenseChangesAsync();

            // The collection, the strip and the total are updated on the dispatcher thread, after
            // the service and gateway calls have finished.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (_isDisposed)
                    return;

                // Manager-only rows are hidden from non-managers, before both the
                // collection fill and the changes strip.
                bool manager = IsManager;
                // The manager flag is read once, so the filter and the strip agree about the user;
                // managers see every row, and others lose the rows
                // RecurringExpenseRule.IsManagerRow marks.
                var visible = rows.Where(e =>
                    manager || !pos_app.Shared.Services.RecurringExpenseRule.IsManagerRow(e)).ToList();
                Changes.Apply(visible, changes, FromDate, ToDate, manager, hasSearchText);

                // Cleared and refilled in place rather than replaced, so views bound to Expenses
                // keep their binding and receive reset and add notifications.
                Expenses.Clear();
                foreach (var expense in visible)
                {
                    Expenses.Add(expense);
                }

                // Recompute the manager-only button whenever the list reloads.
                OnPropertyChanged(nameof(ShowRecurringExpensesButton));

                // حساب الإجمالي
                TotalAmount = _expenseService.CalculateTotal(Expenses);
            });
        }

        /// <summary>
        /// فتح شاشة المصروفات الثابتة (الأجور/الإيجار) للمدير فقط. يرجع المودال
        /// `Changed` عند أي نشر/حذف/تعديل — فنُعيد تحميل السجل فوراً.
        /// </summary>
        private async Task ExecuteOpenRecurringExpensesAsync()
        {
            // ShowDialog is modal and blocks until the dialog closes; the list is invalidated and
            // reloaded only when the dialog reports a change, and that reload runs the recurring
            // poster too.
            try
            {
                var dialog = new pos_app.Screens.Expenses.Dialogs.RecurringExpensesDialog();
                dialog.Owner = System.Windows.Application.Current?.MainWindow;
                dialog.ShowDialog();

                if (dialog.ViewModel.Changed)
                {
                    _expensesListGuard.Invalidate();
                    await LoadExpensesAsync();
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"خطأ في المصروفات الثابتة: {ex.Message}", "خطأ");
            }
        }

        /// <summary>
        /// تنفيذ إضافة مصروف جديد
        /// </summary>
        private async Task ExecuteAddExpenseAsync()
        {
            try
            {
                var dialog = new Screens.Expenses.Dialogs.ExpenseDialog();
                dialog.Owner = System.Windows.Application.Current?.MainWindow;

                // Only an accepted dialog goes on; closing or cancelling it saves nothing.
                if (dialog.ShowDialog() == true)
                {
                    // The drawer preview uses the dialog's values after the form closes; when no
                    // choice is needed, addDrawer is null.
                    var (approved, addDrawer) = await ConfirmAddInClosedShiftAsync(dialog);
                    if (!approved)
                    {
                        // Cancelled the decision dialog: nothing was saved.
                        return;
                    }

                    // The lock is held only for the save itself, not while dialogs are open, so a
                    // reload can run while the user decides.
                    await _dbLock.WaitAsync();
                    (bool Success, string Message) result;
                    try
                    {
                        // drawerChoice is whatever the confirmation returned, and it is null when
                        // the preview needed no choice.
                        result = await _expenseService.AddExpenseAsync(
                            dialog.Amount,
                            dialog.Description,
                            dialog.ExpenseDate,
                            dialog.PaymentMethod,
                            dialog.CashAmount,
                            dialog.ServiceAmount,
                            serviceId: dialog.ServiceId,
                            drawer: addDrawer);
                    }
                    finally
                    {
                        _dbLock.Release();
                    }

                    // Messages are shown after the lock is released, so a modal message box never
                    // holds it.
                    if (result.Success)
                    {
                        DialogHelper.ShowSuccess(result.Message, "نجح");
                        // The ExpenseChanged event invalidates the list and reloads it.
                    }
                    else
                    {
                        DialogHelper.ShowError(result.Message, "خطأ");
                    }
                }
            }
            catch (Exception ex)
            {
                // Unexpected errors from the confirmation flow or the save end here with a message
                // and are not rethrown.
                DialogHelper.ShowError($"خطأ غير متوقع عند إضافة المصروف:\n{ex.Message}", "خطأ");
            }
        }

        /// <summary>
        /// Edit an expense. The original expense is captured before the dialog
        /// opens so the closed-shift decision is previewed against the original.
        /// </summary>
        private async Task ExecuteEditExpenseAsync()
        {
            try
            {
                // Checked again because the command's can-execute may have been evaluated before
                // the selection changed.
                if (SelectedExpense == null)
                {
                    return;
                }

                // Captured in a local so a selection change while the dialog is open, such as one
                // caused by a reload, cannot change which row is edited or which original the
                // preview compares against.
                var editing = SelectedExpense;
                var dialog = new Screens.Expenses.Dialogs.ExpenseDialog(editing);
                dialog.Owner = System.Windows.Application.Current?.MainWindow;

                if (dialog.ShowDialog() == true)
                {
                    var (approved, editDrawer) = await ConfirmEditInClosedShiftAsync(editing, dialog);
                    if (!approved)
                    {
                        // Cancelled the decision dialog: nothing was saved.
                        return;
                    }

                    await _dbLock.WaitAsync();
                    (bool Success, string Message) result;
                    try
                    {
                        // Updates by the captured row's Id, not the current selection.
                        result = await _expenseService.UpdateExpenseAsync(
                            editing.Id,
                            dialog.Amount,
                            dialog.Description,
                            dialog.ExpenseDate,
                            dialog.PaymentMethod,
                            dialog.CashAmount,
                            dialog.ServiceAmount,
                            dialog.ServiceId,
                            editDrawer);
                    }
                    finally
                    {
                        _dbLock.Release();
                    }

                    if (result.Success)
                    {
                        DialogHelper.ShowSuccess(result.Message, "نجح");
                        // The ExpenseChanged event invalidates the list and reloads it.
                    }
                    else
                    {
                        DialogHelper.ShowError(result.Message, "خطأ");
                    }
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"خطأ غير متوقع عند تعديل المصروف:\n{ex.Message}", "خطأ");
            }
        }

        /// <summary>
        /// تنفيذ حذف مصروف
        /// </summary>
        private async Task ExecuteDeleteExpenseAsync()
        {
            try
            {
                if (SelectedExpense == null)
                {
                    return;
                }

                // Captured once, so the refusal check, the confirmation and the delete all act on
                // the same row.
                var targetExpense = SelectedExpense;

                // Some expenses cannot be deleted here (the service says why).
                // Refuse before confirmation.
                var refusal = await DeleteRefusalAsync(targetExpense);
                // A non-null refusal is shown as a warning and stops before any drawer preview or
                // confirmation.
                if (refusal != null)
                {
                    DialogHelper.ShowWarning(refusal, "لا يُحذف هذا المصروف الآن");
                    return;
                }

                // Expense local day vs currently open shift/drawer (one preview call).
                var message =
                    $"حذف المصروف {targetExpense.ExpenseNumber}\n\n" +
                    $"{targetExpense.Description}\n" +
                    $"المبلغ: {NumberHelper.FormatCurrency(targetExpense.Amount, "د.ل")}\n" +
                    $"التاريخ: {targetExpense.ExpenseDate:yyyy/MM/dd}\n\n" +
                    "لا يمكن التراجع عن الحذف.";
                // The message is built before the preview so the confirmation shows what will be
                // removed; confirmed is false when the user cancels.
                var (confirmed, deleteDrawer) = await ConfirmDeleteAsync(targetExpense, message);

                if (confirmed)
                {
                    await _dbLock.WaitAsync();
                    (bool Success, string Message) result;
                    try
                    {
                        // deleteDrawer is whatever the confirmation flow returned for this row.
                        result = await _expenseService.DeleteExpenseAsync(targetExpense.Id, deleteDrawer);
                    }
                    finally
                    {
                        _dbLock.Release();
                    }

                    if (result.Success)
                    {
                        DialogHelper.ShowSuccess(result.Message, "نجح");
                        // The ExpenseChanged event invalidates the list and reloads it.
                    }
                    else
                    {
                        DialogHelper.ShowError(result.Message, "خطأ");
                    }
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"خطأ غير متوقع عند حذف المصروف:\n{ex.Message}", "خطأ");
            }
        }

        /// <summary>
        /// فتح معاينة إيصال المصروف
        /// </summary>
        private void OpenExpensePreview(Expense expense)
        {
            try
            {
                // Opens the shared invoice print preview loaded with an expense receipt; it is
                // modal, and errors in loading or showing it end in a message.
                var dialog = new Screens.Invoices.Dialogs.InvoicePrintPreviewDialog();
                dialog.Owner = System.Windows.Application.Current.MainWindow;
                dialog.LoadExpenseReceipt(expense);
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"خطأ في فتح معاينة الإيصال:\n{ex.Message}", "خطأ");
            }
        }

        /// <summary>
        /// Refocus search box
        /// </summary>
        public void RefocusSearchBox()
        {
            // Pulses the flag true, then false after about 100 ms, so every call raises a fresh
            // change the view can react to, even two calls in a row.
            ShouldFocusSearchBox = true;
            Task.Delay(100).ContinueWith(_ =>
            {
                // The continuation may run off the UI thread, so the flag is reset through the
                // dispatcher.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    ShouldFocusSearchBox = false);
            });
        }

        /// <summary>Asks the service, under the DB lock, why the expense cannot
        /// be deleted; null when it can.</summary>
        private async Task<string?> DeleteRefusalAsync(Expense target)
        {
            // Uses the same lock as loads and saves; unlike the previews, its exceptions propagate
            // to the catch in ExecuteDeleteExpenseAsync.
            await _dbLock.WaitAsync();
            try { return await _expenseService.DeleteRefusalAsync(target.Id); }
            finally { _dbLock.Release(); }
        }

        /// <summary>
        /// Reads a drawer impact from the service under the DB lock, tolerating
        /// failures: a failed preview returns the fallback, so the warning
        /// preview never blocks a save.
        /// </summary>
        private async Task<T> PreviewDrawerAsync<T>(Func<IExpenseService, Task<T>> read, T none)
        {
            // Generic over the preview type so the add, edit and delete previews share one locked
            // read; any exception returns the fallback, and the caller goes on with it.
            await _dbLock.WaitAsync();
            try { return await read(_expenseService); }
            catch { return none; }
            finally { _dbLock.Release(); }
        }

        /// <summary>
        /// Preview a deletion against the "expense" drawer and ask the user to
        /// confirm (and pick a drawer where needed). Cancel aborts with no data change.
        /// </summary>
        private async Task<(bool Confirmed, DrawerChoice? DrawerChoice)> ConfirmDeleteAsync(
            Expense target, string message)
        {
            // Delete always goes through the confirmation flow, even with no drawer impact,
            // because that dialog also confirms the delete itself; a failed preview passes
            // DrawerImpact.None.
            var impact = await PreviewDrawerAsync(
                s => s.PreviewDeleteDrawerAsync(target.Id), DrawerImpact.None);
            return await DrawerChoiceFlow.ConfirmAsync(
                message, "تأكيد حذف المصروف", "حذف", impact, "Expense");
        }

        /// <summary>
        /// Preview a new expense against the receiving drawer and ask the user
        /// only when the add needs a choice. Cancel aborts with no data change.
        /// </summary>
        private async Task<(bool Confirmed, DrawerChoice? DrawerChoice)>
            ConfirmAddInClosedShiftAsync(Screens.Expenses.Dialogs.ExpenseDialog dialog)
        {
            // Previewed with the dialog's date, payment method, amount and cash amount;
            // DrawerImpact.None is the fallback on failure.
            var impact = await PreviewDrawerAsync(
                s => s.PreviewAddDrawerAsync(dialog.ExpenseDate, dialog.PaymentMethod,
                    dialog.Amount, dialog.CashAmount),
                DrawerImpact.None);
            // Unlike delete, an add that needs no drawer choice asks nothing and goes on with no
            // choice.
            if (!impact.NeedsChoice)
                return (true, null);

            // The warning text comes from ExpenseClosedShiftRule, built from the description and
            // the impact.
            var message = ExpenseClosedShiftRule.AddText(dialog.Description, impact);
            return await DrawerChoiceFlow.ConfirmAsync(
                message, "مصروف في وردية مغلقة", "حفظ المصروف", impact, "Expense");
        }

        /// <summary>
        /// Preview an edit against the original expense and ask the user when it
        /// needs a drawer choice, or warn when it moves the amount to another
        /// shift. Cancel aborts with no data change.
        /// </summary>
        private async Task<(bool Confirmed, DrawerChoice? DrawerChoice)>
            ConfirmEditInClosedShiftAsync(
                Expense editing, Screens.Expenses.Dialogs.ExpenseDialog dialog)
        {
            // One preview answers two questions: Same, which is checked for NeedsChoice, and
            // Moves, the flag for an amount moving to another shift; ExpenseEditDrawer.None is the
            // fallback on failure.
            var preview = await PreviewDrawerAsync(
                s => s.PreviewEditDrawerAsync(editing.Id, dialog.ExpenseDate,
                    dialog.PaymentMethod, dialog.Amount, dialog.CashAmount),
                ExpenseEditDrawer.None);
            // A needed choice comes first: when both cases apply, only the choice dialog is shown
            // and no move warning follows.
            if (preview.Same.NeedsChoice)
            {
                var message = ExpenseClosedShiftRule.EditText(editing, preview.Same);
                return await DrawerChoiceFlow.ConfirmAsync(
                    message, "مصروف في وردية مغلقة", "حفظ التعديل", preview.Same,
                    "Expense");
            }
            if (preview.Moves)
            {
                // A move gets a plain confirmation with no drawer choice; if MovedText returns
                // null, Confirmed approves without asking.
                return (Confirmed(ExpenseClosedShiftRule.MovedText(preview), "حفظ التعديل"), null);
            }
            return (true, null);
        }

        /// <summary>
        /// Returns true without a dialog when there is no warning; otherwise it returns true only
        /// if the user accepts the destructive prompt.
        /// </summary>
        private static bool Confirmed(string? warning, string confirmText)
        {
            return warning == null
                || DialogHelper.ConfirmDestructive(warning, "مصروف في وردية مغلقة", confirmText);
        }
    }
}
