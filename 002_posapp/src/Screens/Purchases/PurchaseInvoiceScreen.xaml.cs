/*
 * Connects the purchase screen's keyboard and focus handling to its view model. The constructor
 * builds a scan gate around the search box and wires a one-shot focus timer, arrow-key movement
 * between the search box and the items grid, and the main key handlers. DataContextChanged
 * subscribes to the view model's events and gives it a callback that pushes pending text edits
 * into their bindings. PreviewKeyDown checks keys in a fixed order: Escape, the add-product
 * dialog, F1 and F4, the quick packaging dialog, then the quantity keys, Space and Enter. Most
 * focus moves are queued on the dispatcher so they run after the current input and layout pass.
 * Typing and focus loss start the shared timer, and any focus gain stops it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using pos_app.Models;
using pos_app.Screens.Purchases.Components;
using pos_app.Screens.Purchases.ViewModels;

namespace pos_app.Screens.Purchases
{
    public partial class PurchaseInvoiceScreen : UserControl
    {
        /// <summary>
        /// Restarted by typing in an editable text box or by leaving a text box other than the
        /// search box. Any focus gain stops it. If it runs its full 1.5 seconds, it fires once and
        /// tries to move focus back to the search box.
        /// </summary>
        private DispatcherTimer? _autoReturnFocusTimer;
        /// <summary>
        /// Attached to this control in InitializeCtrlSave; its OnKeyUp result decides whether a key
        /// release counts as the save trigger.
        /// </summary>
        private readonly pos_app.Shared.Helpers.SoloCtrlTap _ctrlTap = new pos_app.Shared.Helpers.SoloCtrlTap();
        /// <summary>
        /// Built in the constructor from this control, the search-box lookup, the suspension check
        /// and the scan callback. The gate consults ScanGateSuspended and passes scans to
        /// OnGateScan.
        /// </summary>
        private readonly pos_app.Shared.Helpers.FieldScanGateHost _scanGate;
        public PurchaseInvoiceScreen()
        {
            // Runs first so TopBar, ProductsTableContent and the dialog fields exist before the
            // scan gate and the setup methods use them.
            InitializeComponent();
            _scanGate = new pos_app.Shared.Helpers.FieldScanGateHost(
                this,
                FindSearchBox,
                ScanGateSuspended,
                OnGateScan);
            InitializeSmartAutoFocusSystem();
            InitializeSearchBoxDataGridNavigation();
            HookScreenKeys();
            IsVisibleChanged += PurchaseInvoiceScreen_IsVisibleChanged;
            DataContextChanged += PurchaseInvoiceScreen_DataContextChanged;
        }

        /// <summary>
        /// True while any of the three overlays is open, so a scan is not written into the search
        /// box behind a dialog. With no view model attached it returns false.
        /// </summary>
        private bool ScanGateSuspended()
        {
            var vm = DataContext as PurchaseInvoiceScreenViewModel;
            return vm != null
                   && (vm.ShowAddProductDialog
                       || vm.ShowQuickPackagingDialog
                       || vm.ShowVersionsDialog);
        }

        /// <summary>
        /// Puts the scanned code in the search box and moves the caret to its end; for "12345" the
        /// caret lands at index 5. The item is added only when submit is true and the add command
        /// can run.
        /// </summary>
        private void OnGateScan(string barcode, bool submit)
        {
            var box = FindSearchBox();
            if (box == null) return;
            box.Text = barcode;
            box.Focus();
            box.CaretIndex = barcode.Length;
            if (submit && DataContext is PurchaseInvoiceScreenViewModel viewModel
                       && (viewModel.AddProductFromSearchCommand?.CanExecute(null) ?? false))
            {
                viewModel.AddProductFromSearchCommand.Execute(null);
            }
        }

        /// <summary>
        /// Detaches the old view model's DraftLoaded handler. Removing before adding on the new one
        /// keeps a single subscription when the same view model is assigned again.
        /// </summary>
        private void PurchaseInvoiceScreen_DataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is PurchaseInvoiceScreenViewModel oldViewModel)
                oldViewModel.DraftLoaded -= OnDraftLoaded;

            if (e.NewValue is PurchaseInvoiceScreenViewModel viewModel)
            {
                // Lets the view model flush half-typed text box values into their bindings before
                // it acts.
                viewModel.ForceUpdateBindings = ForceUpdateAllBindings;
                viewModel.DraftLoaded -= OnDraftLoaded;
                viewModel.DraftLoaded += OnDraftLoaded;
                HookFlavorSearch();
                viewModel.FlavorSearchFocusRequested -= OnFlavorSearchFocusRequested;
                viewModel.FlavorSearchFocusRequested += OnFlavorSearchFocusRequested;
                viewModel.NewProductBarcodeFocusRequested -= OnNewProductBarcodeFocusRequested;
                viewModel.NewProductBarcodeFocusRequested += OnNewProductBarcodeFocusRequested;
                // When the quick packaging dialog opens, the timer is stopped so it cannot pull
                // focus away. Focus then goes to the name box at Input priority, after the overlay
                // has become visible.
                viewModel.PropertyChanged += (s, args) =>
                {
                    if (args.PropertyName == nameof(PurchaseInvoiceScreenViewModel.ShowQuickPackagingDialog)
                        && viewModel.ShowQuickPackagingDialog)
                    {
                        _autoReturnFocusTimer?.Stop();
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            QuickPackagingNameTextBox?.Focus();
                            QuickPackagingNameTextBox?.SelectAll();
                        }), System.Windows.Threading.DispatcherPriority.Input);
                    }
                };
            }
        }

        /// <summary>
        /// Queued at Background priority so it runs after the grid has rebuilt its rows for the
        /// loaded draft.
        /// </summary>
        private void OnDraftLoaded(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Start a loaded draft clean: no leftover search text or error,
                // nothing selected, focus on the search box.
                var viewModel = DataContext as PurchaseInvoiceScreenViewModel;
                if (viewModel != null)
                    viewModel.SearchBarcode = string.Empty;

                if (viewModel != null)
                {
                    viewModel.ErrorMessage = string.Empty;
                }

                var dataGrid = FindDataGrid();
                // Skipped when the draft has no rows, since Items[0] would not exist.
                if (dataGrid != null && dataGrid.Items.Count > 0)
                {
                    dataGrid.SelectedIndex = -1;
                    dataGrid.ScrollIntoView(dataGrid.Items[0]);
                }

                var searchBox = FindSearchBox();
                searchBox?.Focus();
                if (searchBox != null)
                {
                    // Caret at 0, then select all, so the next keystroke replaces any text left in
                    // the box.
                    searchBox.CaretIndex = 0;
                    searchBox.SelectAll();
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
        /// <summary>
        /// Passing true to AddHandler makes focus events that child controls already marked handled
        /// still reach these handlers.
        /// </summary>
        private void InitializeSmartAutoFocusSystem()
        {
            _autoReturnFocusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            // Stopping inside Tick makes each Start produce at most one focus return.
            _autoReturnFocusTimer.Tick += (s, e) => { _autoReturnFocusTimer.Stop(); ReturnFocusToSearchBox(); };
            PreviewTextInput += PurchaseInvoiceScreen_PreviewTextInput;
            AddHandler(GotFocusEvent, new RoutedEventHandler(OnAnyControlGotFocus), true);
            AddHandler(LostFocusEvent, new RoutedEventHandler(OnAnyControlLostFocus), true);
        }
        /// <summary>
        /// Typing in an editable text box restarts the countdown, because Stop then Start resets
        /// the interval. Typing anywhere else, such as a grid cell or a read-only box, moves focus
        /// to the search box. The event is not marked handled.
        /// </summary>
        private void PurchaseInvoiceScreen_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (e.OriginalSource is TextBox textBox && !textBox.IsReadOnly) { _autoReturnFocusTimer?.Stop(); _autoReturnFocusTimer?.Start(); return; }
            var searchBox = FindSearchBox();
            if (searchBox != null && !searchBox.IsFocused) searchBox.Focus();
        }
        private void OnAnyControlGotFocus(object sender, RoutedEventArgs e) => _autoReturnFocusTimer?.Stop();
        /// <summary>
        /// Only leaving a text box other than the search box starts the countdown; leaving the
        /// search box itself does not.
        /// </summary>
        private void OnAnyControlLostFocus(object sender, RoutedEventArgs e)
        {
            var searchBox = FindSearchBox();
            if (e.OriginalSource is TextBox lostFocusTextBox && searchBox != null && lostFocusTextBox != searchBox) { _autoReturnFocusTimer?.Stop(); _autoReturnFocusTimer?.Start(); }
        }
        private void ReturnFocusToSearchBox()
        {
            // do not steal focus while a dialog is open or an editable text box has focus
            var vm = DataContext as PurchaseInvoiceScreenViewModel;
            if (vm?.ShowQuickPackagingDialog == true
                || vm?.ShowAddProductDialog == true
                || vm?.ShowVersionsDialog == true) return;
            // Also holds back if the user has moved into another editable text box by the time the
            // timer fires.
            if (Keyboard.FocusedElement is TextBox focusedTextBox && !focusedTextBox.IsReadOnly) return;
            var searchBox = FindSearchBox();
            if (searchBox != null) searchBox.Focus();
        }
        /// <summary>
        /// Refocuses the search box each time the screen becomes visible, queued at Background so
        /// the top bar has finished layout.
        /// </summary>
        private void PurchaseInvoiceScreen_IsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible && e.NewValue is bool isVisible && isVisible)
                Dispatcher.BeginInvoke(new Action(() => { var searchBox = FindSearchBox(); if (searchBox != null) { searchBox.Focus(); searchBox.SelectAll(); } }), System.Windows.Threading.DispatcherPriority.Background);
        }
        /// <summary>
        /// Besides the error-message handling in PreviewKeyDown, this also sets up the Ctrl save
        /// path.
        /// </summary>
        private void HookScreenKeys()
        {
            PreviewKeyDown += PurchaseInvoiceScreen_PreviewKeyDown;
            InitializeCtrlSave();
        }

        private void InitializeCtrlSave()
        {
            _ctrlTap.Attach(this);
            PreviewKeyUp += PurchaseInvoiceScreen_PreviewKeyUp;
        }

        /// <summary>
        /// Saves only when the tap helper reports a trigger, a view model is attached, no dialog is
        /// open, and at least one row is not empty.
        /// </summary>
        private void PurchaseInvoiceScreen_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (!_ctrlTap.OnKeyUp(e)) return;
            if (!(DataContext is PurchaseInvoiceScreenViewModel viewModel)) return;
            // quick path: dialog open -> ignore.
            if (viewModel.ShowAddProductDialog || viewModel.ShowQuickPackagingDialog || viewModel.ShowVersionsDialog) return;
            // empty invoice -> ignore
            if (!viewModel.Items.Any(i => !i.IsEmpty)) return;
            // route through viewModel.SaveCommand so the usual save checks apply.
            viewModel.SaveCommand.Execute(null);
            // Marked handled only after a save was attempted; releases that return early pass on
            // unchanged.
            e.Handled = true;
        }

        /// <summary>
        /// When Escape gets past its checks (no error, no versions dialog, no add dialog, leave
        /// confirmed or no view model), none of the later branches matches Escape. It then stays
        /// unhandled so outer handlers can act on it.
        /// </summary>
        private void PurchaseInvoiceScreen_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var viewModel = DataContext as PurchaseInvoiceScreenViewModel;
            var searchBox = FindSearchBox();
            // Escape backs out one step at a time: error, versions dialog, then leaving the screen.
            if (e.Key == Key.Escape)
            {
                // an error message is dismissed first.
                if (viewModel != null && !string.IsNullOrEmpty(viewModel.ErrorMessage))
                {
                    viewModel.ErrorMessage = string.Empty;
                    e.Handled = true;
                    return;
                }
                // Versions dialog closes next
                if (viewModel?.ShowVersionsDialog == true)
                {
                    viewModel.ShowVersionsDialog = false;
                    e.Handled = true;
                    return;
                }
                // dialog dismisses itself
                if (viewModel?.ShowAddProductDialog == true)
                    return;
                // nothing open: ask before leaving the screen
                if (viewModel != null && !viewModel.ConfirmLeave())
                {
                    e.Handled = true;
                    return;
                }
            }

            // Add-product dialog: Enter/Left move to the next field (Enter on the last field saves),
            // Right moves back
            if (viewModel?.ShowAddProductDialog == true)
            {
                // Returning here keeps F1, F4, the quantity keys and Space from firing while the
                // user types in the add-product dialog.
                HandleAddProductDialogKeyDown(viewModel, e);
                return;
            }

            // F1 opens the quick menu
            if (e.Key == Key.F1)
            {
                // Marked handled even without a view model, so F1 never reaches the focused
                // control.
                viewModel?.OpenQuickMenuCommand?.Execute(null);
                e.Handled = true;
            }
            // F4 opens bulk profit editing
            else if (e.Key == Key.F4)
            {
                // Handled even when the command cannot run, so F4 is swallowed in every case.
                if (viewModel?.BulkEditProfitCommand?.CanExecute(null) == true)
                    viewModel.BulkEditProfitCommand.Execute(null);
                e.Handled = true;
            }
            // Quick packaging dialog: Enter/Left move from name to units, Enter on units confirms,
            // Right moves back from units to name
            else if (viewModel?.ShowQuickPackagingDialog == true)
            {
                // Only text boxes are handled; other keys in this dialog pass through untouched.
                if (Keyboard.FocusedElement is TextBox qaTextBox)
                {
                    if (e.Key == Key.Enter || e.Key == Key.Left)
                    {
                        // Pushes the typed value to the view model before focus moves or confirm
                        // reads it, which matters if the binding only updates on focus loss.
                        qaTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                        if (qaTextBox.Name == nameof(QuickPackagingNameTextBox))
                        {
                            QuickPackagingUnitsTextBox?.Focus();
                            QuickPackagingUnitsTextBox?.SelectAll();
                            e.Handled = true;
                        }
                        else if (qaTextBox.Name == nameof(QuickPackagingUnitsTextBox)
                                 && e.Key == Key.Enter)
                        {
                            viewModel.QuickPackagingDialogVM?.ConfirmCommand?.Execute(null);
                            e.Handled = true;
                        }
                    }
                    else if (e.Key == Key.Right
                             && qaTextBox.Name == nameof(QuickPackagingUnitsTextBox))
                    {
                        QuickPackagingNameTextBox?.Focus();
                        QuickPackagingNameTextBox?.SelectAll();
                        e.Handled = true;
                    }
                }
            }
            else if (e.Key == Key.Add || e.Key == Key.OemPlus || e.Key == Key.Subtract || e.Key == Key.OemMinus)
            {
                // Handled before the selection check, so plus and minus never type characters
                // anywhere outside the two dialogs, even when no row is selected.
                e.Handled = true;
                if (viewModel?.SelectedItem == null) return;
                if (e.Key == Key.Add || e.Key == Key.OemPlus)
                    viewModel.IncreaseQuantityCommand?.Execute(viewModel.SelectedItem);
                else
                    viewModel.DecreaseQuantityCommand?.Execute(viewModel.SelectedItem);
            }
            else if (e.Key == Key.Space)
            {
                // Space cycles packaging only when the search box is empty or whitespace,
                // packaging is enabled, and the selected row has more than one packaging. In every
                // other case it stays unhandled and types a normal space.
                if (string.IsNullOrEmpty(searchBox?.Text?.Trim() ?? ""))
                {
                    if (viewModel != null && viewModel.IsPackagingEnabled &&
                        viewModel.SelectedItem != null &&
                        viewModel.SelectedItem.HasMultiplePackagings)
                    {
                        if (viewModel.CyclePackagingCommand?.CanExecute(null) == true)
                        {
                            viewModel.CyclePackagingCommand.Execute(null);
                            e.Handled = true;
                        }
                    }
                }
            }
            else if (e.Key == Key.Enter && viewModel != null && !string.IsNullOrEmpty(viewModel.ErrorMessage) && viewModel.ErrorMessage == PurchaseInvoiceScreenViewModel.NotFoundMessage)
            {
                // Typing while the error is shown clears it; Enter then acts normally
                if (viewModel.TypedWhileErrorShown)
                {
                    // Not marked handled, so after the stale error is cleared the same Enter still
                    // reaches the search box and runs a normal search.
                    viewModel.ErrorMessage = string.Empty;
                    return;
                }

                // plain Enter on the error: add the missing product or dismiss the error
                if (viewModel.IsMissingProductPanel)
                    viewModel.AddNewProductCommand.Execute(null);
                else
                    viewModel.ErrorMessage = string.Empty;

                // Consumes Enter whether it added the missing product or only dismissed the error.
                e.Handled = true;
            }
        }

        // dialog: Enter/Left move to the next field (Enter on the last field saves), Right moves back
        private void HandleAddProductDialogKeyDown(PurchaseInvoiceScreenViewModel viewModel, KeyEventArgs e)
        {
            // With packaging on, the fields go barcode, name, packaging name, packaging units;
            // with it off, barcode then name. Enter on the last one saves. For example, with
            // packaging off, Enter on the name saves and Left on the name does nothing. Keys on
            // any other text box, such as the flavor search, are left unhandled.
            if (Keyboard.FocusedElement is not TextBox focusedTextBox) return;

            bool packaging = viewModel.IsPackagingEnabled;

            if (e.Key == Key.Enter || e.Key == Key.Left)
            {
                // Flushes the focused field first so the save command and the barcode lookup see
                // what was typed.
                focusedTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

                string lastField = packaging ? nameof(NewProductPackagingUnitsTextBox) : nameof(NewProductNameTextBox);

                if (e.Key == Key.Enter && focusedTextBox.Name == lastField)
                {
                    viewModel.SaveNewProductCommand?.Execute(null);
                    e.Handled = true;
                    return;
                }

                // Moving on from the barcode box makes it lose focus, which runs the barcode
                // lookup in NewProductBarcode_LostFocus.
                if (focusedTextBox.Name == nameof(NewProductBarcodeTextBox))
                {
                    FocusDialogField(NewProductNameTextBox);
                    e.Handled = true;
                    return;
                }
                if (focusedTextBox.Name == nameof(NewProductNameTextBox) && packaging)
                {
                    FocusDialogField(NewProductPackagingNameTextBox);
                    e.Handled = true;
                    return;
                }
                if (focusedTextBox.Name == nameof(NewProductPackagingNameTextBox))
                {
                    FocusDialogField(NewProductPackagingUnitsTextBox);
                    e.Handled = true;
                    return;
                }
            }
            else if (e.Key == Key.Right)
            {
                if (focusedTextBox.Name == nameof(NewProductNameTextBox))
                {
                    FocusDialogField(NewProductBarcodeTextBox);
                    e.Handled = true;
                    return;
                }
                if (focusedTextBox.Name == nameof(NewProductPackagingNameTextBox))
                {
                    FocusDialogField(NewProductNameTextBox);
                    e.Handled = true;
                    return;
                }
                if (focusedTextBox.Name == nameof(NewProductPackagingUnitsTextBox))
                {
                    FocusDialogField(NewProductPackagingNameTextBox);
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Focus is queued at Input priority so it changes only after the current key event has
        /// finished routing.
        /// </summary>
        private void FocusDialogField(TextBox? textBox)
        {
            if (textBox == null) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                textBox.Focus();
                textBox.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Waits for Loaded and then ContextIdle so the top bar and table templates are applied and
        /// their named parts can be found. If either part is missing, neither handler is attached.
        /// </summary>
        private void InitializeSearchBoxDataGridNavigation()
        { Loaded += (s, e) => Dispatcher.BeginInvoke(new Action(() => { var searchBox = FindSearchBox(); var dataGrid = FindDataGrid(); if (searchBox != null && dataGrid != null) { searchBox.PreviewKeyDown += OnSearchBoxKeyDown; dataGrid.PreviewKeyDown += OnDataGridKeyDown; } }), System.Windows.Threading.DispatcherPriority.ContextIdle); }
        /// <summary>
        /// PurchaseGridNavigation maps the key, the search state and the grid state to a row index.
        /// -1 means the key stays with the search box.
        /// </summary>
        private void OnSearchBoxKeyDown(object sender, KeyEventArgs e)
        {
            var viewModel = DataContext as PurchaseInvoiceScreenViewModel;
            var dataGrid = FindDataGrid();
            if (dataGrid == null) return;
            int target = PurchaseGridNavigation.RowFromSearchBox(
                e.Key,
                viewModel?.HasSearchResults ?? false,
                string.IsNullOrWhiteSpace((sender as TextBox)?.Text),
                dataGrid.SelectedIndex,
                dataGrid.Items.Count);
            if (target == -1) return;
            FocusGridRow(dataGrid, target);
            e.Handled = true;
        }
        /// <summary>
        /// Ignores indexes outside the grid. UpdateLayout creates the row container before the
        /// queued focus call looks it up.
        /// </summary>
        private void FocusGridRow(DataGrid dataGrid, int index)
        {
            if (index < 0 || index >= dataGrid.Items.Count) return;

            dataGrid.SelectedIndex = index;
            dataGrid.ScrollIntoView(dataGrid.Items[index]);
            dataGrid.UpdateLayout();

            Dispatcher.BeginInvoke(new Action(() =>
            {
                // First cell provides row entry target
                pos_app.Shared.Behaviors.DataGridKeyboardNavigationBehavior.FocusRowEntryStart(dataGrid, index);
                // Fall back to focusing the row itself if focus did not land inside it
                if (dataGrid.ItemContainerGenerator.ContainerFromIndex(index) is DataGridRow row && !row.IsKeyboardFocusWithin)
                    row.Focus();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
        /// <summary>
        /// rowIndex comes from the row that actually holds keyboard focus. It is -1 when focus is
        /// not inside any row.
        /// </summary>
        private void OnDataGridKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not DataGrid dataGrid) return;

            // Walk up from the focused element to the row the cursor actually sits in
            var focused = Keyboard.FocusedElement as DependencyObject;
            var row = focused != null ? FindVisualParent<DataGridRow>(focused) : null;
            int rowIndex = row != null ? dataGrid.ItemContainerGenerator.IndexFromContainer(row) : -1;

            // UP only bounces to search when the cursor is on the first row
            if (!PurchaseGridNavigation.LeavesGridUpward(e.Key, rowIndex))
            {
                // Up on a lower row with nothing selected selects that row first and leaves the
                // key unhandled, so the grid's own Up moves from the right place.
                if (e.Key == Key.Up && rowIndex > 0 && dataGrid.SelectedIndex < 0)
                    dataGrid.SelectedIndex = rowIndex;
                return;
            }

            var searchBox = FindSearchBox();
            if (searchBox == null) return;
            searchBox.Focus();
            searchBox.SelectAll();
            e.Handled = true;
        }
        /// <summary>
        /// Public because the view model calls it through ForceUpdateBindings. Only dirty bindings
        /// are pushed, so unchanged values do not re-run their setters.
        /// </summary>
        public void ForceUpdateAllBindings()
        {
            if (Keyboard.FocusedElement is TextBox focusedTextBox)
            {
                var bindingExpression = focusedTextBox.GetBindingExpression(TextBox.TextProperty);
                if (bindingExpression != null && bindingExpression.IsDirty)
                    bindingExpression.UpdateSource();
            }
            var dataGrid = FindDataGrid();
            if (dataGrid == null) return;
            UpdateBindingsInVisualTree(dataGrid);
        }
        /// <summary>
        /// Depth-first over every visual descendant, flushing each dirty text box binding it finds.
        /// </summary>
        private void UpdateBindingsInVisualTree(DependencyObject? parent)
        {
            if (parent == null) return;
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is TextBox textBox)
                {
                    var bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                    if (bindingExpression != null && bindingExpression.IsDirty)
                        bindingExpression.UpdateSource();
                }
                UpdateBindingsInVisualTree(child);
            }
        }
        /// <summary>
        /// Remove-then-add keeps a single handler however many times the DataContext changes.
        /// </summary>
        private void HookFlavorSearch()
        {
            if (FlavorSearchBox == null) return;
            FlavorSearchBox.PreviewKeyDown -= FlavorSearchBox_PreviewKeyDown;
            FlavorSearchBox.PreviewKeyDown += FlavorSearchBox_PreviewKeyDown;
        }

        /// <summary>
        /// Input priority lets the add-product overlay become visible before focus is set.
        /// </summary>
        private void OnFlavorSearchFocusRequested(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                FlavorSearchBox?.Focus();
                FlavorSearchBox?.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Same deferral as the flavor search request, targeting the barcode field instead.
        /// </summary>
        private void OnNewProductBarcodeFocusRequested(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                NewProductBarcodeTextBox?.Focus();
                NewProductBarcodeTextBox?.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Runs after the screen-level PreviewKeyDown, which leaves Enter, Up, Down and Escape
        /// unhandled for this box. Up and Down act only when results are shown. Enter picks the
        /// highlighted result, or the only result when there is exactly one. Escape hides the list.
        /// </summary>
        private void FlavorSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var viewModel = DataContext as PurchaseInvoiceScreenViewModel;
            if (viewModel == null) return;

            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                if (!viewModel.HasFlavorResults) return;
                MoveFlavorSelection(viewModel, e.Key == Key.Down ? 1 : -1);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                Product? picked = viewModel.SelectedFlavorResult
                                  ?? (viewModel.FlavorResults.Count == 1
                                      ? viewModel.FlavorResults[0]
                                      : null);
                if (picked == null) return;
                e.Handled = true;
                viewModel.PickFlavorProductCommand?.Execute(picked);
            }
            else if (e.Key == Key.Escape)
            {
                if (!viewModel.HasFlavorResults) return;
                viewModel.HasFlavorResults = false;
                viewModel.SelectedFlavorResult = null;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Steps the highlight and clamps it to the list. With three results and nothing selected,
        /// Down picks index 0 and Up also clamps to 0; Down at index 2 stays on 2.
        /// </summary>
        private void MoveFlavorSelection(PurchaseInvoiceScreenViewModel vm, int direction)
        {
            if (vm.FlavorResults.Count == 0) return;
            int current = vm.SelectedFlavorResult != null
                ? vm.FlavorResults.IndexOf(vm.SelectedFlavorResult)
                : -1;
            int next = current + direction;
            if (next < 0) next = 0;
            if (next >= vm.FlavorResults.Count) next = vm.FlavorResults.Count - 1;
            vm.SelectedFlavorResult = vm.FlavorResults[next];
            FlavorResultsList?.ScrollIntoView(vm.SelectedFlavorResult);
        }

        /// <summary>
        /// Pushes the text, then looks it up and asks the view model to move focus afterwards.
        /// </summary>
        private void NewProductBarcode_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || sender is not TextBox box) return;
            e.Handled = true;
            box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            LookupNewProductBarcode(box.Text, moveFocus: true);
        }

        /// <summary>
        /// Lets tabbing or clicking away from the barcode still trigger a lookup, without moving
        /// focus.
        /// </summary>
        private void NewProductBarcode_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox box) return;
            LookupNewProductBarcode(box.Text, moveFocus: false);
        }

        /// <summary>
        /// Trims before checking length, so "  12 " becomes "12" and is ignored as shorter than
        /// three characters.
        /// </summary>
        private void LookupNewProductBarcode(string? barcode, bool moveFocus)
        {
            string normalized = (barcode ?? string.Empty).Trim();
            if (normalized.Length < 3) return;
            if (DataContext is PurchaseInvoiceScreenViewModel viewModel)
                viewModel.LookupNewProductBarcode(normalized, moveFocus);
        }
        /// <summary>
        /// Called on almost every key. ApplyTemplate and UpdateLayout make sure the named part
        /// exists before FindName; it returns null while TopBar is not yet built.
        /// </summary>
        private TextBox? FindSearchBox()
        { if (TopBar == null) return null; TopBar.ApplyTemplate(); TopBar.UpdateLayout(); return TopBar.FindName("SearchBox") as TextBox; }
        private DataGrid? FindDataGrid()
        { if (ProductsTableContent == null) return null; ProductsTableContent.ApplyTemplate(); ProductsTableContent.UpdateLayout(); return ProductsTableContent.FindName("PurchaseItemsDataGrid") as DataGrid; }
        /// <summary>
        /// Starts from the parent, so the child itself is never returned; gives null if no ancestor
        /// matches.
        /// </summary>
        private T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        { var parent = VisualTreeHelper.GetParent(child); while (parent != null) { if (parent is T typedParent) return typedParent; parent = VisualTreeHelper.GetParent(parent); } return null; }
        /// <summary>
        /// Depth-first search that returns the first descendant of type T, or null.
        /// </summary>
        private T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
        { if (parent == null) return null; for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++) { var child = VisualTreeHelper.GetChild(parent, i); if (child is T typedChild) return typedChild; var result = FindVisualChild<T>(child); if (result != null) return result; } return null; }
    }
}
