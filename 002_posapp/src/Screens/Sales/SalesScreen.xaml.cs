/*
 * Steers keyboard input on the sales screen. It keeps focus returning to the product search box,
 * maps keys to view-model commands and turns digits typed into an empty search box into quantity
 * edits on the selected line. The screen's tunnelling PreviewKeyDown and PreviewTextInput handlers
 * see each key first. The search box's own quantity handlers then buffer digits in a
 * QuantityKeyRouter and carry out the RouterAction it returns, either at once or when the short
 * verdict timer ticks. A second timer hands focus back to the search box after an editor text box
 * is left. Global shortcuts come from the shared shortcuts service, and view-model wiring needs
 * the DataContext to be a SalesScreenViewModel when Loaded fires.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Screens.Sales.Components;
using pos_app.Shared.Behaviors;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.KeyboardShortcuts;
using KeyboardShortcuts = pos_app.Shared.Services.KeyboardShortcuts;

namespace pos_app.Screens.Sales;

public partial class SalesScreen : UserControl
{
    /// <summary>
    /// Restarted when an editable text box receives text or a non-search text box loses focus; on
    /// tick it stops itself and returns focus to the search box unless an editable text box holds
    /// it.
    /// </summary>
    private DispatcherTimer? _autoReturnFocusTimer;
    /// <summary>
    /// Holds the buffered digit state between key presses; every decision it returns is carried out
    /// by ApplyQtyRouterAction.
    /// </summary>
    private readonly QuantityKeyRouter _qtyRouter = new();
    /// <summary>
    /// Its tick asks the router for a final verdict on the buffered press; it is created in
    /// InitializeQuantityKeyRouting.
    /// </summary>
    private DispatcherTimer? _qtyVerdictTimer;
    /// <summary>
    /// Each SwallowAndArmTimer action restarts this window, so the verdict comes 45 ms after the
    /// last buffered press.
    /// </summary>
    private static readonly TimeSpan QtyVerdictDelay = TimeSpan.FromMilliseconds(45);
    /// <summary>
    /// The view model whose events are already wired, so a later Loaded does not wire them again.
    /// </summary>
    private SalesScreenViewModel? _wiredViewModel;

    public SalesScreen()
    {
        // Must run first, because every later call reaches named parts such as TopBar and
        // TotalBar.
        InitializeComponent();
        InitializeSmartAutoFocusSystem();
        HookScreenKeys();
        Loaded += SalesScreen_Loaded;
        IsVisibleChanged += SalesScreen_IsVisibleChanged;
        // The service comes from the app-wide provider, so App.ServiceProvider must already be
        // built when the screen is constructed.
        SubscribeToKeyboardShortcuts();
        
        // Wire discount field completion to return focus to search box
        TotalBar.DiscountFieldCompleted += () => FocusAndSelectSearchBox();
        InitializeQuantityKeyRouting();
    }

    /// <summary>
    /// Type-anywhere quantity wiring: digits typed into the search box are held for a short
    /// pairing window and then either flushed to the search text or opened as a quantity edit.
    /// </summary>
    private void InitializeQuantityKeyRouting()
    {
        // Input priority keeps the tick alongside keyboard processing rather than behind
        // lower-priority dispatcher work.
        _qtyVerdictTimer = new DispatcherTimer(DispatcherPriority.Input) { Interval = QtyVerdictDelay };
        _qtyVerdictTimer.Tick += (_, _) =>
        {
            _qtyVerdictTimer.Stop();
            ApplyQtyRouterAction(_qtyRouter.OnTimerElapsed());
        };

        // These handlers sit on the search box itself, so they run after the screen's tunnelling
        // Preview handlers have seen the same input.
        TopBar.SearchBox.PreviewTextInput += SearchBox_QtyPreviewTextInput;
        TopBar.SearchBox.PreviewKeyDown += SearchBox_QtyPreviewKeyDown;
        // Leaving the search box stops the timer and calls OnCancel, so no verdict is applied
        // after focus has moved elsewhere.
        TopBar.SearchBox.LostKeyboardFocus += (_, _) => CancelQtyPending();
    }

    private void SearchBox_QtyPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        // Only one ASCII character from '0' to '9' counts; longer compositions and other
        // characters never start a pending press.
        bool isSingleDigit = e.Text.Length == 1 && e.Text[0] >= '0' && e.Text[0] <= '9';

        if (_qtyRouter.IsPending)
        {
            // A press is already buffered: every further text input belongs to the router.
            e.Handled = true;
            // Further digits pass allow as true because the opening digit already passed the gate
            // below; anything else goes to OnNonDigitText for the router to decide.
            ApplyQtyRouterAction(isSingleDigit ? _qtyRouter.OnDigit(e.Text[0], true) : _qtyRouter.OnNonDigitText(e.Text));
            return;
        }

        if (!isSingleDigit)
        {
            return;
        }

        // The first digit may become a quantity only when the search box is empty, typed quantity
        // is enabled and a sale line is selected. For example, typing 3 with a selected line and
        // an empty box is offered with allow true, while the same 3 after "AB" is passed with
        // allow false.
        bool allow = TopBar.SearchBox.Text.Length == 0 && DataContext is SalesScreenViewModel vm && vm.IsTypedQuantityEnabled && vm.SelectedItem != null;
        QuantityKeyRouter.RouterAction action = _qtyRouter.OnDigit(e.Text[0], allow);
        // Any answer other than None means the router took the digit, so it is kept out of the
        // search text.
        if (action.Kind != QuantityKeyRouter.ActionKind.None)
        {
            e.Handled = true;
        }
        ApplyQtyRouterAction(action);
    }

    private void SearchBox_QtyPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter and Escape keep their normal meaning unless a press is buffered.
        if (!_qtyRouter.IsPending)
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Enter settles the buffered press at once instead of waiting for the timer.
            ApplyQtyRouterAction(_qtyRouter.OnEnter());
            return;
        }

        // Escape cancels the pending press.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CancelQtyPending();
        }
    }

    /// <summary>
    /// Shared by Escape and by focus leaving the search box; stopping the timer first means no tick
    /// can call OnTimerElapsed after OnCancel.
    /// </summary>
    private void CancelQtyPending()
    {
        _qtyVerdictTimer?.Stop();
        _qtyRouter.OnCancel();
    }

    /// <summary>
    /// The only place where router decisions reach the UI; every case except None stops the timer
    /// first, so an old window cannot fire after a decision.
    /// </summary>
    private void ApplyQtyRouterAction(QuantityKeyRouter.RouterAction action)
    {
        switch (action.Kind)
        {
            case QuantityKeyRouter.ActionKind.None:
                return;
            case QuantityKeyRouter.ActionKind.SwallowAndArmTimer:
                // Refresh the window: each press restarts the pairing timer.
                _qtyVerdictTimer.Stop();
                _qtyVerdictTimer.Start();
                return;
            case QuantityKeyRouter.ActionKind.FlushToSearch:
                // Plain search text: the whole pending text lands in one replacement.
                _qtyVerdictTimer.Stop();
                // Setting Text replaces the box contents, and the caret goes to the end so further
                // typing appends.
                TopBar.SearchBox.Text = action.Text;
                TopBar.SearchBox.CaretIndex = action.Text.Length;
                return;
            case QuantityKeyRouter.ActionKind.OpenEditor:
                _qtyVerdictTimer.Stop();
                // The editor gets the buffered digits as its starting text; its callback always
                // returns focus to the search box, and a null redirect leaves the search text
                // untouched.
                SalesTableContent.BeginKeyboardQuantityEdit(action.Text, redirectText =>
                {
                    // Text handed back by the editor goes to the search box in one replacement.
                    if (redirectText != null)
                    {
                        TopBar.SearchBox.Text = redirectText;
                        TopBar.SearchBox.CaretIndex = redirectText.Length;
                    }
                    TopBar.SearchBox.Focus();
                });
                return;
        }
    }

    private void SubscribeToKeyboardShortcuts()
    {
        // GetRequiredService throws if the shortcuts service is not registered.
        var shortcutsService = App.ServiceProvider!.GetRequiredService<IKeyboardShortcutsService>();
        shortcutsService.ActionRequested += OnShortcutActionRequested;
    }

    /// <summary>
    /// The service is shared, so every live screen receives each action; the IsVisible check keeps
    /// hidden screens from reacting.
    /// </summary>
    private void OnShortcutActionRequested(object? sender, ShortcutActionEventArgs e)
    {
        // Only handle shortcuts if this screen is visible
        if (!IsVisible)
        {
            return;
        }

        // Get the view model
        if (DataContext is not SalesScreenViewModel viewModel)
        {
            return;
        }

        switch (e.Action)
        {
            case KeyboardShortcuts.ShortcutAction.FocusSearch:
                // Deferred at Input priority so the focus change runs after the current input has
                // been processed.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TopBar.SearchBox.Focus();
                    TopBar.SearchBox.SelectAll();
                }), DispatcherPriority.Input);
                break;

            case KeyboardShortcuts.ShortcutAction.OpenPendingInvoices:
                // Create a new invoice
                viewModel.CreateNewInvoiceCommand?.Execute(null);
                break;

            case KeyboardShortcuts.ShortcutAction.ToggleQuickMenu:
                // Cycle through invoices
                CycleToNextInvoice(viewModel);
                break;

            case KeyboardShortcuts.ShortcutAction.Refresh:
                // Open quick menu
                viewModel.OpenQuickMenuCommand?.Execute(null);
                break;

            case KeyboardShortcuts.ShortcutAction.Pay:
                // Commit any open inline edit so the latest typed quantity/price is captured
                // before the payment dialog opens.
                if (viewModel.SaleItems.Any())
                {
                    // Payment never starts for an empty sale.
                    CommitPendingEdit();
                    viewModel.PaymentCommand?.Execute(null);
                }
                break;

            case KeyboardShortcuts.ShortcutAction.OpenCustomer:
                break;

            case KeyboardShortcuts.ShortcutAction.OpenDiscount:
                break;

            case KeyboardShortcuts.ShortcutAction.HoldInvoice:
                break;
        }
    }

    /// <summary>
    /// Commit a cell that is still in edit mode through <see cref="PriceBoxCommit.Commit"/>, then hand
    /// focus back to the search box. Does nothing unless the focused element is a text box inside this
    /// screen other than the search box.
    /// </summary>
    private void CommitPendingEdit()
    {
        // Only editor cells inside this screen are committed; a focused search box or text outside
        // the screen has no pending cell edit here.
        if (Keyboard.FocusedElement is not TextBox focused
            || !focused.IsDescendantOf(this)
            || focused == TopBar.SearchBox)
        {
            return;
        }

        PriceBoxCommit.Commit(focused);
        TopBar.SearchBox.Focus();
    }

    private void CycleToNextInvoice(SalesScreenViewModel viewModel)
    {
        // With zero or one invoice there is nothing to switch to.
        if (viewModel.Invoices.Count <= 1)
        {
            return;
        }

        int currentIndex = viewModel.Invoices.IndexOf(viewModel.SelectedInvoice!);
        // Wraps past the end: with three invoices and the third selected, (2 + 1) % 3 = 0 selects
        // the first. If the selected invoice is not found, IndexOf gives -1 and the first is
        // chosen.
        int nextIndex = (currentIndex + 1) % viewModel.Invoices.Count;
        viewModel.SwitchInvoiceCommand?.Execute(viewModel.Invoices[nextIndex]);
    }

    private void InitializeSmartAutoFocusSystem()
    {
        _autoReturnFocusTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1.5)
        };
        _autoReturnFocusTimer.Tick += (s, e) =>
        {
            _autoReturnFocusTimer.Stop();
            ReturnFocusToSearchBox();
        };

        // Tunnelling handler, so it sees text input before any child control.
        this.PreviewTextInput += SalesScreen_PreviewTextInput;
        // Passing true makes these handlers run even when a child marked the focus event handled,
        // so the timer reacts to every focus change in the screen.
        this.AddHandler(UIElement.GotFocusEvent, new RoutedEventHandler(OnAnyControlGotFocus), true);
        this.AddHandler(UIElement.LostFocusEvent, new RoutedEventHandler(OnAnyControlLostFocus), true);
    }

    private void SalesScreen_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Typing in an editable box counts as activity and pushes the auto-return back by another
        // 1.5 s.
        if (e.OriginalSource is TextBox tb && !tb.IsReadOnly)
        {
            _autoReturnFocusTimer?.Stop();
            _autoReturnFocusTimer?.Start();
            return;
        }

        // Text typed while a non-text control has focus moves focus to the search box.
        if (!TopBar.SearchBox!.IsFocused)
        {
            TopBar.SearchBox.Focus();
        }
    }

    private void OnAnyControlGotFocus(object sender, RoutedEventArgs e)
    {
        // Any focus change that reaches the screen cancels a pending return, so the return fires
        // only if focus settles nowhere else for 1.5 s.
        _autoReturnFocusTimer?.Stop();
    }

    private void OnAnyControlLostFocus(object sender, RoutedEventArgs e)
    {
        // Leaving an editor text box starts the 1.5 s countdown; leaving the search box does not.
        if (e.OriginalSource is TextBox tb && tb != TopBar.SearchBox)
        {
            _autoReturnFocusTimer?.Stop();
            _autoReturnFocusTimer?.Start();
        }
    }

    private void ReturnFocusToSearchBox()
    {
        var focusedElement = Keyboard.FocusedElement;
        // An editable text box that holds focus when the timer fires keeps it, so the return never
        // interrupts an editor the cashier moved into.
        if (focusedElement is TextBox tb && !tb.IsReadOnly)
        {
            return;
        }

        TopBar.SearchBox.Focus();
    }

    /// <summary>
    /// Selecting all means the next typed or scanned text replaces what was there.
    /// </summary>
    private void FocusAndSelectSearchBox()
    {
        TopBar.SearchBox.Focus();
        TopBar.SearchBox.SelectAll();
    }

    private void SalesScreen_Loaded(object sender, RoutedEventArgs e)
    {
        // Wiring happens only if the DataContext is already a SalesScreenViewModel when Loaded
        // fires; the lambdas capture that view model instance.
        if (DataContext is SalesScreenViewModel viewModel && !ReferenceEquals(viewModel, _wiredViewModel))
        {
            _wiredViewModel = viewModel;
            // Subscribe to property changes on the view model
            viewModel.PropertyChanged += ViewModel_PropertyChanged;

            // Wire up TopBar events
            TopBar.NewInvoiceRequested += (s, args) => viewModel.CreateNewInvoiceCommand?.Execute(null);
            TopBar.InvoiceSelected += (s, args) =>
            {
                // Events that carry no invoice are ignored; the same holds for delete and link
                // below.
                if (args.Invoice != null)
                    viewModel.SwitchInvoiceCommand?.Execute(args.Invoice);
            };
            TopBar.InvoiceDeleted += (s, args) =>
            {
                if (args.Invoice != null)
                    viewModel.DeleteInvoiceCommand?.Execute(args.Invoice);
            };
            TopBar.LinkCustomerRequested += (s, args) =>
            {
                if (args.Invoice != null)
                    viewModel.LinkCustomerCommand?.Execute(args.Invoice);
            };
        }
    }

    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Automatically re-focus search box when error message is cleared
        if (e.PropertyName == nameof(SalesScreenViewModel.ErrorMessage))
        {
            if (DataContext is SalesScreenViewModel viewModel && string.IsNullOrEmpty(viewModel.ErrorMessage))
            {
                // Error dialog was closed (ErrorMessage cleared), re-focus search box
                viewModel.RefocusSearchBox();
            }
        }
        // Handle search box text selection request
        else if (e.PropertyName == nameof(SalesScreenViewModel.ShouldSelectSearchText))
        {
            // Only a true value acts; a reset to false does nothing here.
            if (DataContext is SalesScreenViewModel viewModel && viewModel.ShouldSelectSearchText)
            {
                // Focus search box and select all text
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TopBar.SearchBox.Focus();
                    TopBar.SearchBox.SelectAll();
                }), DispatcherPriority.Input);
            }
        }
    }

    private void SalesScreen_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // When screen becomes visible, focus search box and select all text
        if (IsVisible && e.NewValue is bool && (bool)e.NewValue)
        {
            // Requires both IsVisible and a true new value; the focus is deferred at Input
            // priority so it runs after the visibility change has been processed.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                TopBar.SearchBox.Focus();
                TopBar.SearchBox.SelectAll();
            }), DispatcherPriority.Input);
        }
    }

    private void HookScreenKeys()
    {
        this.PreviewKeyDown += SalesScreen_PreviewKeyDown;
    }

    /// <summary>
    /// Tunnelling handler for the whole screen, so it sees each key before the search box, the
    /// table or a cell editor. The checks run in order and the first one that returns wins.
    /// </summary>
    private void SalesScreen_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var viewModel = this.DataContext as SalesScreenViewModel;

        // Ctrl: commit any open edit and open payment — intercepted before search-box
        // typing or table editing can swallow the key.
        if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
        {
            // With an empty sale, Ctrl is left unhandled and passes on.
            if (viewModel is { SaleItems.Count: > 0 })
            {
                CommitPendingEdit();
                viewModel.PaymentCommand?.Execute(null);
                e.Handled = true;
            }
            return;
        }

        // F1: open the pending-invoice quick menu.
        if (e.Key == Key.F1)
        {
            // F1 stays unhandled when the quick menu button is hidden.
            if (viewModel?.ShowQuickMenuButton == true)
            {
                viewModel.OpenQuickMenuCommand?.Execute(null);
                e.Handled = true;
            }
            return;
        }

        // Escape with no search results, no error and no live editor cell focuses the
        // search box and selects its text.
        if (e.Key == Key.Escape)
        {
            bool hasSearchResults = viewModel?.HasSearchResults ?? false;
            bool hasError = !string.IsNullOrEmpty(viewModel?.ErrorMessage);
            bool editorCellHasFocus = Keyboard.FocusedElement is TextBox focused
                && focused != TopBar.SearchBox
                && !focused.IsReadOnly;

            // If any of the three conditions holds, Escape is not handled here and falls through
            // to the later checks and then to the focused control.
            if (!hasSearchResults && !hasError && !editorCellHasFocus)
            {
                if (_qtyRouter.IsPending)
                {
                    CancelQtyPending();
                }
                TopBar.SearchBox.Focus();
                TopBar.SearchBox.SelectAll();
                e.Handled = true;
                return;
            }
        }

        // Delete removes the selected line where LineDeleteKeyRule allows it.
        if (e.Key == Key.Delete && viewModel != null)
        {
            bool searchFocused = TopBar.SearchBox.IsFocused;
            bool searchEmpty = string.IsNullOrEmpty(viewModel.SearchBarcode);
            var focusedElement = LineDeleteKeyRule.FocusedElement(this);
            bool focusedIsTextBox = focusedElement is TextBox;
            bool hasSelection = viewModel.SelectedItem != null;

            // LineDeleteKeyRule decides from focus, search text and selection. When it agrees, the
            // key is consumed even if the remove command cannot execute, so Delete does not pass
            // on in that case.
            if (LineDeleteKeyRule.ShouldRemoveLine(searchFocused, searchEmpty, focusedIsTextBox, hasSelection))
            {
                if (viewModel.RemoveSelectedItemCommand?.CanExecute(null) == true)
                {
                    viewModel.RemoveSelectedItemCommand.Execute(null);
                }
                e.Handled = true;
                return;
            }
        }

        // Enter while an error is shown dismisses it.
        if (e.Key == Key.Enter && viewModel != null)
        {
            if (!string.IsNullOrEmpty(viewModel.ErrorMessage))
            {
                // Cashier kept typing behind the dialog — clear the stale error
                // and let their Enter do a normal search instead of dismissing.
                if (viewModel.TypedWhileErrorShown)
                {
                    // Clearing the error without setting Handled lets this Enter continue to the
                    // search box as a normal search.
                    viewModel.ErrorMessage = string.Empty;
                    return;
                }
                viewModel.CloseErrorCommand?.Execute(null);
                e.Handled = true;
                return;
            }
        }

        // Alt: jump to the header discount field when discount is enabled.
        if ((e.Key == Key.LeftAlt || e.Key == Key.RightAlt || e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt)
            && viewModel is { IsDiscountEnabled: true })
        {
            // Alt arrives as Key.System with the real key in SystemKey, so both properties are
            // checked above.
            TotalBar.FocusDiscountField();
            e.Handled = true;
            return;
        }

        // Check if any text box has focus (except search box) - if so, let the text box handle the input
        if (Keyboard.FocusedElement is TextBox focusedTextBox && !focusedTextBox.IsReadOnly && focusedTextBox != TopBar.SearchBox!)
        {
            return;
        }

        // Both the numpad keys and the main-keyboard plus and minus keys count.
        bool isIncreaseKey = e.Key == Key.Add || e.Key == Key.OemPlus;
        bool isDecreaseKey = e.Key == Key.Subtract || e.Key == Key.OemMinus;
        bool isPackagingKey = e.Key == Key.Space;

        // Plus = Increase quantity (always swallowed, does nothing while the sale is empty)
        if (isIncreaseKey)
        {
            e.Handled = true;
            if (viewModel != null && viewModel.SaleItems != null && viewModel.SaleItems.Count > 0)
            {
                IncreaseSelectedItemQuantity(viewModel);
            }
            return;
        }

        // Minus = Decrease quantity (swallowed only when the search box is empty)
        if (isDecreaseKey)
        {
            // When the search box has text, minus is left alone so it can be typed as part of a
            // search.
            if (string.IsNullOrEmpty(this.TopBar.SearchBox?.Text?.Trim() ?? "") == true)
            {
                e.Handled = true;
                if (viewModel != null && viewModel.SaleItems != null && viewModel.SaleItems.Count > 0)
                {
                    DecreaseSelectedItemQuantity(viewModel);
                }
            }
            return;
        }

        // Space = Cycle packaging when the search box is empty and the selected item has several packagings.
        if (isPackagingKey)
        {
            // Space is consumed only when the packaging command actually runs; otherwise it
            // reaches the search box or the focused control.
            if (string.IsNullOrEmpty(this.TopBar.SearchBox?.Text?.Trim() ?? "") == true)
            {
                if (viewModel != null && viewModel.IsPackagingEnabled
                    && viewModel.SelectedItem != null && viewModel.SelectedItem.HasMultiplePackagings)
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

        // Only handle Arrow keys for table navigation if there are items in the table
        if (viewModel == null || viewModel.SaleItems == null || viewModel.SaleItems.Count == 0)
        {
            return;
        }

        // Let Up/Down keys pass through to the search results list for navigation
        if (viewModel.HasSearchResults)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                return;
            }
        }

        // When search box has focus and Arrow Up/Down is pressed, move focus to table
        if ((e.Key == Key.Up || e.Key == Key.Down) && Keyboard.FocusedElement == TopBar.SearchBox)
        {
            // Move focus to the table panel
            this.Focus();
            // If no item is selected, select the first item
            if (viewModel.SelectedItem == null && viewModel.SaleItems.Count > 0)
            {
                // Makes sure a row is selected for the Up/Down handling below to move from.
                viewModel.SelectedItem = viewModel.SaleItems[0];
            }
        }

        switch (e.Key)
        {
            case Key.Up:
                NavigateToPreviousRow(viewModel);
                e.Handled = true;
                break;

            case Key.Down:
                NavigateToNextRow(viewModel);
                e.Handled = true;
                break;

            // Left raises and Right lowers the selected line's quantity; with no selection the key
            // passes on.
            case Key.Left:
                if (viewModel.SelectedItem != null)
                {
                    IncreaseSelectedItemQuantity(viewModel);
                    e.Handled = true;
                }
                break;

            case Key.Right:
                if (viewModel.SelectedItem != null)
                {
                    DecreaseSelectedItemQuantity(viewModel);
                    e.Handled = true;
                }
                break;
        }
    }

    private void NavigateToPreviousRow(SalesScreenViewModel viewModel)
    {
        if (viewModel.SelectedItem == null)
            return;

        int currentIndex = viewModel.SaleItems.IndexOf(viewModel.SelectedItem);
        // Stops at the first row, with no wrap-around.
        if (currentIndex > 0)
        {
            viewModel.SelectedItem = viewModel.SaleItems[currentIndex - 1];
        }
    }

    private void NavigateToNextRow(SalesScreenViewModel viewModel)
    {
        if (viewModel.SelectedItem == null)
            return;

        int currentIndex = viewModel.SaleItems.IndexOf(viewModel.SelectedItem);
        // Stops at the last row, with no wrap-around.
        if (currentIndex < viewModel.SaleItems.Count - 1)
        {
            viewModel.SelectedItem = viewModel.SaleItems[currentIndex + 1];
        }
    }

    private void IncreaseSelectedItemQuantity(SalesScreenViewModel viewModel)
    {
        if (viewModel.SelectedItem != null)
        {
            // The selected line is passed as the command parameter, and the command runs only when
            // CanExecute allows it.
            if (viewModel.IncreaseQuantityCommand?.CanExecute(viewModel.SelectedItem) == true)
            {
                viewModel.IncreaseQuantityCommand.Execute(viewModel.SelectedItem);
            }
        }
    }

    private void DecreaseSelectedItemQuantity(SalesScreenViewModel viewModel)
    {
        if (viewModel.SelectedItem != null)
        {
            // Same pattern as the increase path, using the decrease command.
            if (viewModel.DecreaseQuantityCommand?.CanExecute(viewModel.SelectedItem) == true)
            {
                viewModel.DecreaseQuantityCommand.Execute(viewModel.SelectedItem);
            }
        }
    }
}
