/*
 * Drives keyboard and focus behaviour for the purchase-return screen on top of its view model,
 * which it reaches only through DataContext. Scans pass through a gate object that writes the
 * barcode into the top bar's search box and may run the add-from-search command. A 1.5-second
 * timer pulls focus back to the search box after editing stops in another text box. A screen-wide
 * preview key handler sends keys first to whichever dialog is open, then to the quantity,
 * packaging and error shortcuts, while a key-up handler saves on a Ctrl tap. The view model calls
 * back through ForceUpdateBindings and a focus-request event, both wired whenever DataContext
 * changes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using pos_app.Screens.PurchaseReturns.Components;
using pos_app.Screens.PurchaseReturns.ViewModels;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.PurchaseReturns;

public partial class PurchaseReturnInvoiceScreen : UserControl
{
    /// <summary>
    /// Built once in the constructor from the screen, the search-box lookup, the suspension check
    /// and the scan callback; nothing else in this class touches it.
    /// </summary>
    private readonly FieldScanGateHost _scanGate;

    /// <summary>
    /// Created in InitializeSmartAutoFocusSystem. It is stopped whenever any control gains focus
    /// and restarted on typing or when a non-search TextBox loses focus, so it fires only after 1.5
    /// seconds with none of those events.
    /// </summary>
    private DispatcherTimer? _autoReturnFocusTimer;

    /// <summary>
    /// Its OnKeyUp result alone decides whether a key-up counts as the save tap.
    /// </summary>
    private readonly SoloCtrlTap _ctrlTap = new();

    public PurchaseReturnInvoiceScreen()
    {
        // Must run first: the gate, the handlers and every lookup below read the named TopBar and
        // ProductsTableContent elements.
        InitializeComponent();

        // The gate receives delegates rather than the box itself, because the search box sits
        // inside the top bar and is looked up again on each use.
        _scanGate = new FieldScanGateHost(this, FindSearchBox, ScanGateSuspended, OnGateScan);

        InitializeSmartAutoFocusSystem();
        InitializeSearchBoxDataGridNavigation();
        HookScreenKeys();

        IsVisibleChanged += PurchaseReturnInvoiceScreen_IsVisibleChanged;
        DataContextChanged += PurchaseReturnInvoiceScreen_DataContextChanged;
    }

    /// <summary>
    /// True only when a view model exists and one of its dialogs is shown; with no view model the
    /// gate is told it is not suspended.
    /// </summary>
    private bool ScanGateSuspended()
    {
        var vm = DataContext as PurchaseReturnInvoiceScreenViewModel;
        return vm is not null && (vm.ShowAddProductDialog || vm.ShowQuickPackagingDialog);
    }

    /// <summary>
    /// Writes the scan into the search box with the caret at its end. When submit is true it also
    /// runs AddProductFromSearchCommand if that command can execute, so no Enter press is needed.
    /// If the search box cannot be found, the scan is dropped.
    /// </summary>
    private void OnGateScan(string barcode, bool submit)
    {
        var searchBox = FindSearchBox();
        if (searchBox is null) return;

        searchBox.Text = barcode;
        searchBox.Focus();
        searchBox.CaretIndex = barcode.Length;

        if (submit && DataContext is PurchaseReturnInvoiceScreenViewModel vm)
        {
            if (vm.AddProductFromSearchCommand?.CanExecute(null) == true)
                vm.AddProductFromSearchCommand.Execute(null);
        }
    }

    private void PurchaseReturnInvoiceScreen_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        var viewModel = e.NewValue as PurchaseReturnInvoiceScreenViewModel;
        if (viewModel != null)
        {
            viewModel.ForceUpdateBindings = ForceUpdateAllBindings;
            // Removing the handler before adding it means that assigning the same view model twice
            // still calls the handler only once.
            viewModel.NewProductBarcodeFocusRequested -= OnNewProductBarcodeFocusRequested;
            viewModel.NewProductBarcodeFocusRequested += OnNewProductBarcodeFocusRequested;
            // When the quick packaging dialog opens, the return-focus timer is stopped. Focus then
            // moves to the name field at Input priority, so it runs after the queued work that
            // makes the overlay visible through its binding.
            viewModel.PropertyChanged += (s, args) =>
            {
                if (args.PropertyName == nameof(PurchaseReturnInvoiceScreenViewModel.ShowQuickPackagingDialog)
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

    private void OnNewProductBarcodeFocusRequested(object? sender, EventArgs e)
    {
        // Queued rather than run at once, so the focus lands after the add-product overlay has had
        // a chance to become visible.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            NewProductBarcodeTextBox?.Focus();
            NewProductBarcodeTextBox?.SelectAll();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void InitializeSmartAutoFocusSystem()
    {
        _autoReturnFocusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        // The timer is one-shot: the tick stops it before returning focus, so each start yields at
        // most one return.
        _autoReturnFocusTimer.Tick += (_, _) =>
        {
            _autoReturnFocusTimer.Stop();
            ReturnFocusToSearchBox();
        };

        PreviewTextInput += PurchaseReturnInvoiceScreen_PreviewTextInput;
        // Registered with handledEventsToo set, so focus changes are seen even when a child
        // control marks the event handled.
        AddHandler(GotFocusEvent, new RoutedEventHandler(OnAnyControlGotFocus), true);
        AddHandler(LostFocusEvent, new RoutedEventHandler(OnAnyControlLostFocus), true);
    }

    private void PurchaseReturnInvoiceScreen_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        //   •إدخال نصّي داخل TextBox قابل للكتابة → يُعاد تشغيل المؤقت.
        //   •إدخال من غيره → يُعاد التركيز إلى SearchBox.
        if (e.OriginalSource is TextBox textBox && !textBox.IsReadOnly)
        {
            // Stopping and then starting restarts the full 1.5-second interval rather than letting
            // an earlier countdown finish.
            _autoReturnFocusTimer?.Stop();
            _autoReturnFocusTimer?.Start();
        }
        else
        {
            var box = FindSearchBox();
            if (box != null && !box.IsFocused) box.Focus();
        }
    }

    /// <summary>
    /// Any focus gain cancels a pending return, including the search box itself gaining focus.
    /// </summary>
    private void OnAnyControlGotFocus(object sender, RoutedEventArgs e) => _autoReturnFocusTimer?.Stop();

    /// <summary>
    /// Only a TextBox other than the search box starts the countdown when it loses focus. If
    /// another control inside the screen then gains focus, OnAnyControlGotFocus stops the timer
    /// again, so the return happens only when no such focus gain follows within 1.5 seconds.
    /// </summary>
    private void OnAnyControlLostFocus(object sender, RoutedEventArgs e)
    {
        var searchBox = FindSearchBox();
        if (e.OriginalSource is TextBox tb && searchBox != null && tb != searchBox)
        {
            _autoReturnFocusTimer?.Stop();
            _autoReturnFocusTimer?.Start();
        }
    }

    /// <summary>
    /// No return while a dialog is open or while an editable TextBox has keyboard focus; read-only
    /// boxes and non-TextBox elements do not block it.
    /// </summary>
    private void ReturnFocusToSearchBox()
    {
        var viewModel = DataContext as PurchaseReturnInvoiceScreenViewModel;
        if (viewModel?.ShowQuickPackagingDialog == true || viewModel?.ShowAddProductDialog == true)
            return;

        var focusedElement = Keyboard.FocusedElement as TextBox;
        if (focusedElement != null && focusedElement.IsReadOnly == false)
            return;

        var searchBox = FindSearchBox();
        searchBox?.Focus();
    }

    private void PurchaseReturnInvoiceScreen_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // On becoming visible, the search box is focused with its text selected. This is queued at
        // Input priority so it runs after the visibility change has been processed.
        if (IsVisible && e.NewValue is bool visible && visible)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var searchBox = FindSearchBox();
                if (searchBox != null)
                {
                    searchBox.Focus();
                    searchBox.SelectAll();
                }
            }),
                System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private void HookScreenKeys()
    {
        // Wires the screen-wide preview key handler and the Ctrl-tap save.
        PreviewKeyDown += PurchaseReturnInvoiceScreen_PreviewKeyDown;
        InitializeCtrlSave();
    }

    private void InitializeCtrlSave()
    {
        _ctrlTap.Attach(this);
        PreviewKeyUp += PurchaseReturnInvoiceScreen_PreviewKeyUp;
    }

    private void PurchaseReturnInvoiceScreen_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        // Saves only when the tap tracker reports a tap, a view model exists, no dialog is open
        // and at least one item is non-empty. The key-up is marked handled only when the save
        // command actually runs.
        if (!_ctrlTap.OnKeyUp(e)) return;

        var viewModel = DataContext as PurchaseReturnInvoiceScreenViewModel;
        if (viewModel == null) return;
        // A Ctrl tap while a correction dialog is open must not save the bill.
        if (viewModel.ShowAddProductDialog || viewModel.ShowQuickPackagingDialog) return;
        // A bill with no items, or with only empty items, is never saved by the tap.
        if (!viewModel.Items.Any(i => !i.IsEmpty)) return;

        viewModel.SaveCommand.Execute(null);
        e.Handled = true;
    }

    private void PurchaseReturnInvoiceScreen_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Checks run in order: Escape, then dialog routing, then plus/minus quantity, Space
        // packaging and Enter error dismissal. Each branch returns, so a key reaches at most one
        // of them.
        var viewModel = DataContext as PurchaseReturnInvoiceScreenViewModel;
        var searchBox = FindSearchBox();
        if (e.Key == Key.Escape)
        {
            // The first Escape only clears a showing error message and consumes the key.
            if (viewModel != null && !string.IsNullOrEmpty(viewModel.ErrorMessage))
            {
                viewModel.ErrorMessage = string.Empty;
                e.Handled = true;
                return;
            }

            // With the add-product dialog open, Escape returns unhandled, skipping both
            // ConfirmLeave and the dialog key routing.
            if (viewModel?.ShowAddProductDialog == true)
            {
                return;
            }

            // When ConfirmLeave returns true, Escape is left unhandled and continues down this
            // method.
            if (viewModel != null && !viewModel.ConfirmLeave())
            {
                e.Handled = true;
                return;
            }
        }

        if (viewModel?.ShowAddProductDialog == true)
        {
            HandleAddProductDialogKeyDown(viewModel, e);
            return;
        }

        // While quick packaging is open, every key returns inside this block, so the quantity,
        // Space and Enter shortcuts below are all inactive.
        if (viewModel?.ShowQuickPackagingDialog == true)
        {
            var focusedElement = Keyboard.FocusedElement as TextBox;

            if (focusedElement != null)
            {
                // Left in the units box commits the text but is not marked handled, so the caret
                // moves as usual.
                if (e.Key == Key.Enter || e.Key == Key.Left)
                {
                    // TextBox Text bindings update on focus loss by default, so the focused box is
                    // pushed to its source now, before focus moves or the confirm command reads
                    // it.
                    BindingExpression binding = focusedElement.GetBindingExpression(TextBox.TextProperty);
                    binding?.UpdateSource();

                    if (focusedElement.Name == "QuickPackagingNameTextBox")
                    {
                        QuickPackagingUnitsTextBox?.Focus();
                        QuickPackagingUnitsTextBox?.SelectAll();
                        e.Handled = true;
                        return;
                    }
                    else if (focusedElement.Name == "QuickPackagingUnitsTextBox" && e.Key == Key.Enter)
                    {
                        viewModel.QuickPackagingDialogVM?.ConfirmCommand?.Execute(null);
                        e.Handled = true;
                        return;
                    }
                }
                else if (e.Key == Key.Right)
                {
                    if (focusedElement.Name == "QuickPackagingUnitsTextBox")
                    {
                        QuickPackagingNameTextBox?.Focus();
                        QuickPackagingNameTextBox?.SelectAll();
                        e.Handled = true;
                        return;
                    }
                }
            }

            return;
        }

        // Plus and minus keys are always swallowed, even inside the search box or a quantity box,
        // so those characters cannot be typed here outside the dialogs. With a selected item they
        // step its quantity up or down.
        if (e.Key == Key.Add 
            || e.Key == Key.OemPlus 
            || e.Key == Key.Subtract 
            || e.Key == Key.OemMinus)
        {
            e.Handled = true;
            
            if (viewModel?.SelectedItem != null)
            {
                if (e.Key == Key.Add || e.Key == Key.OemPlus)
                {
                    viewModel.IncreaseQuantityCommand?.Execute(viewModel.SelectedItem);
                }
                else
                {
                    viewModel.DecreaseQuantityCommand?.Execute(viewModel.SelectedItem);
                }
            }
            return;
        }

        if (e.Key == Key.Space)
        {
            // Space cycles packaging only when the trimmed search text is empty, packaging is
            // enabled and the selected item has several packagings. For a search reading "a",
            // Space is left unhandled and is typed into the box as normal.
            var searchText = searchBox?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(searchText) && viewModel != null && viewModel.IsPackagingEnabled)
            {
                if (viewModel.SelectedItem != null && viewModel.SelectedItem.HasMultiplePackagings)
                {
                    if (viewModel.CyclePackagingCommand?.CanExecute(null) == true)
                    {
                        viewModel.CyclePackagingCommand.Execute(null);
                        e.Handled = true;
                    }
                }
            }
            return;
        }

        if (e.Key == Key.Enter)
        {
            // Enter is consumed only when it dismisses this one message and the user was not
            // typing; other errors, or no error at all, leave Enter to the focused control.
            if (viewModel != null && !string.IsNullOrEmpty(viewModel.ErrorMessage))
            {
                // Matched by exact text, so any change in the wording of that message elsewhere
                // stops this branch from running.
                if (viewModel.ErrorMessage == PurchaseReturnInvoiceScreenViewModel.NotFoundMessage)
                {
                    var wasTyping = viewModel.TypedWhileErrorShown;
                    viewModel.ErrorMessage = string.Empty;
                    // لو كان المستخدم يكتب للتو (TypedWhileErrorShown = true) نُمرّر
                    // Enter للـ searchBox بدلاً من ابتلاعه.
                    e.Handled = !wasTyping;
                    return;
                }
            }
            return;
        }
    }

    // Left/Right move between the dialog's text fields; Enter confirms or advances.
    private void HandleAddProductDialogKeyDown(PurchaseReturnInvoiceScreenViewModel viewModel, KeyEventArgs e)
    {
        var focusedElement = Keyboard.FocusedElement as TextBox;
        if (focusedElement == null)
        {
            return;
        }

        // With packaging disabled the name box is the last field, so Enter there saves; with
        // packaging enabled the units box is last.
        var isPackaging = viewModel.IsPackagingEnabled;

        if (e.Key == Key.Enter || e.Key == Key.Left)
        {
            // Committed first so that the save command, or the field that takes focus next, sees
            // the value just typed.
            BindingExpression binding = focusedElement.GetBindingExpression(TextBox.TextProperty);
            binding?.UpdateSource();

            var unitsBoxName = isPackaging ? nameof(NewProductPackagingUnitsTextBox) : nameof(NewProductNameTextBox);
            if (e.Key == Key.Enter && focusedElement.Name == unitsBoxName)
            {
                viewModel.SaveNewProductCommand?.Execute(null);
                e.Handled = true;
                return;
            }

            if (focusedElement.Name == nameof(NewProductBarcodeTextBox))
            {
                FocusDialogField(NewProductNameTextBox);
                e.Handled = true;
                return;
            }

            if (focusedElement.Name == nameof(NewProductNameTextBox) && isPackaging)
            {
                FocusDialogField(NewProductPackagingNameTextBox);
                e.Handled = true;
                return;
            }

            if (focusedElement.Name == nameof(NewProductPackagingNameTextBox))
            {
                FocusDialogField(NewProductPackagingUnitsTextBox);
                e.Handled = true;
                return;
            }
        }
        else if (e.Key == Key.Right)
        {
            if (focusedElement.Name == nameof(NewProductNameTextBox))
            {
                FocusDialogField(NewProductBarcodeTextBox);
                e.Handled = true;
                return;
            }

            if (focusedElement.Name == nameof(NewProductPackagingNameTextBox))
            {
                FocusDialogField(NewProductNameTextBox);
                e.Handled = true;
                return;
            }

            if (focusedElement.Name == nameof(NewProductPackagingUnitsTextBox))
            {
                FocusDialogField(NewProductPackagingNameTextBox);
                e.Handled = true;
                return;
            }
        }
    }

    /// <summary>
    /// Focus is queued at Input priority so it moves after the current key event has finished
    /// routing.
    /// </summary>
    private void FocusDialogField(TextBox? textBox)
    {
        if (textBox == null)
        {
            return;
        }

        Dispatcher.BeginInvoke(new Action(() =>
        {
            textBox.Focus();
            textBox.SelectAll();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void InitializeSearchBoxDataGridNavigation()
    {
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Hooked at ContextIdle because the search box and grid live inside child controls and may not
    /// be built yet at Loaded. If either one is missing, no arrow navigation is wired.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var searchBox = FindSearchBox();
            var dataGrid = FindDataGrid();

            if (searchBox != null && dataGrid != null)
            {
                searchBox.PreviewKeyDown += OnSearchBoxKeyDown;
                dataGrid.PreviewKeyDown += OnDataGridKeyDown;
            }
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Down in the search box, when no search result list is showing, selects the first grid row
    /// and focuses the first TextBox inside it.
    /// </summary>
    private void OnSearchBoxKeyDown(object sender, KeyEventArgs e)
    {
        var viewModel = DataContext as PurchaseReturnInvoiceScreenViewModel;
        if (viewModel != null && viewModel.HasSearchResults)
        {
            return;
        }

        if (e.Key != Key.Down)
        {
            return;
        }

        var dataGrid = FindDataGrid();
        if (dataGrid == null || dataGrid.Items.Count == 0)
        {
            return;
        }

        dataGrid.SelectedIndex = 0;
        dataGrid.ScrollIntoView(dataGrid.Items[0]);
        // Forcing layout after scrolling helps the first row's container exist. The focus step is
        // still deferred to Background priority in case it has not been generated yet.
        dataGrid.UpdateLayout();

        Dispatcher.BeginInvoke(new Action(() =>
        {
            var row = dataGrid.ItemContainerGenerator.ContainerFromIndex(0) as DataGridRow;
            if (row != null)
            {
                var unitQuantityTextBox = FindVisualChild<TextBox>(row);
                if (unitQuantityTextBox != null)
                {
                    unitQuantityTextBox.Focus();
                    unitQuantityTextBox.SelectAll();
                }
            }
        }), System.Windows.Threading.DispatcherPriority.Background);

        e.Handled = true;
    }

    /// <summary>
    /// Up from the first row returns focus to the search box. On other rows, and with other keys,
    /// the grid keeps its normal movement.
    /// </summary>
    private void OnDataGridKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Up)
        {
            return;
        }

        var dataGrid = sender as DataGrid;
        if (dataGrid == null)
        {
            return;
        }

        var focusedElement = Keyboard.FocusedElement as DependencyObject;
        if (focusedElement == null)
        {
            return;
        }

        var focusedRow = FindVisualParent<DataGridRow>(focusedElement);
        if (focusedRow == null)
        {
            return;
        }

        // The row is found from the element holding keyboard focus, not from the grid's selection,
        // so it follows the cell actually being edited.
        int currentIndex = dataGrid.ItemContainerGenerator.IndexFromContainer(focusedRow);
        if (currentIndex != 0)
        {
            return;
        }

        var searchBox = FindSearchBox();
        if (searchBox != null)
        {
            searchBox.Focus();
            searchBox.SelectAll();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Commits the focused TextBox, then every dirty TextBox in the grid's visual tree. Only rows
    /// currently present in the visual tree are reached, and unchanged bindings are not pushed.
    /// </summary>
    public void ForceUpdateAllBindings()
    {
        var focusedElement = Keyboard.FocusedElement as TextBox;
        if (focusedElement != null)
        {
            var binding = focusedElement.GetBindingExpression(TextBox.TextProperty);
            if (binding != null && binding.IsDirty)
            {
                binding.UpdateSource();
            }
        }

        var tableContent = FindDataGrid();
        if (tableContent == null)
        {
            return;
        }

        UpdateBindingsInVisualTree(tableContent);
    }

    /// <summary>
    /// Depth-first walk that commits any TextBox whose binding is dirty, then descends into it.
    /// </summary>
    private void UpdateBindingsInVisualTree(DependencyObject parent)
    {
        if (parent == null)
        {
            return;
        }

        int childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childCount; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);

            if (child is TextBox textBox)
            {
                var binding = textBox.GetBindingExpression(TextBox.TextProperty);
                if (binding != null && binding.IsDirty)
                {
                    binding.UpdateSource();
                }
            }

            UpdateBindingsInVisualTree(child);
        }
    }

    /// <summary>
    /// ApplyTemplate and UpdateLayout run before FindName so the named box exists even if the top
    /// bar has not rendered yet. This cost is paid on every call, including every preview key down.
    /// </summary>
    private TextBox? FindSearchBox()
    {
        var topBar = TopBar;
        if (topBar == null)
        {
            return null;
        }

        topBar.ApplyTemplate();
        topBar.UpdateLayout();

        return topBar.FindName("SearchBox") as TextBox;
    }

    private DataGrid? FindDataGrid()
    {
        var tableContent = ProductsTableContent;
        if (tableContent == null)
        {
            return null;
        }

        tableContent.ApplyTemplate();
        tableContent.UpdateLayout();

        return tableContent.FindName("PurchaseItemsDataGrid") as DataGrid;
    }

    /// <summary>
    /// Starts at the element's parent, so the element itself is never returned.
    /// </summary>
    private T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        for (var parent = VisualTreeHelper.GetParent(child); parent != null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is T match)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first, in child order, returning the first match; in OnSearchBoxKeyDown that is the
    /// first TextBox found in the row.
    /// </summary>
    private T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        if (parent == null)
        {
            return null;
        }

        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
            {
                return match;
            }

            var descendant = FindVisualChild<T>(child);
            if (descendant != null)
            {
                return descendant;
            }
        }

        return null;
    }

    private void NewProductBarcode_KeyDown(object? sender, KeyEventArgs e)
    {
        // Enter is consumed here, the box's text is committed, and the barcode is looked up with
        // focus allowed to move.
        if (e.Key != Key.Enter || sender is not TextBox textBox) return;
        e.Handled = true;
        textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        LookupNewProductBarcode(textBox.Text, moveFocus: true);
    }

    /// <summary>
    /// Leaving the box also triggers a lookup, but without moving focus.
    /// </summary>
    private void NewProductBarcode_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
            LookupNewProductBarcode(textBox.Text, moveFocus: false);
    }

    /// <summary>
    /// Trimmed values shorter than three characters are ignored. For example, " 12 " becomes "12",
    /// of length 2, and is not looked up, while "123" is passed to the view model.
    /// </summary>
    private void LookupNewProductBarcode(string? barcode, bool moveFocus)
    {
        var value = (barcode ?? string.Empty).Trim();
        if (value.Length < 3) return;
        (DataContext as PurchaseReturnInvoiceScreenViewModel)?.LookupNewProductBarcode(value, moveFocus);
    }
}
