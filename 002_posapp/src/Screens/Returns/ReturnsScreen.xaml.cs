/*
 * Routes the returns screen's keyboard input to the ReturnsScreenViewModel and keeps focus on the
 * top bar's search box. A digit typed into the empty search box goes to QuantityKeyRouter, and its
 * actions either hold the digit and arm a short timer, write the held text into the search box, or
 * open the table's quantity editor. A screen-wide PreviewKeyDown handler handles Ctrl, F1, Delete,
 * Enter, Alt, plus, minus, Space and the arrow keys. A 1.5 second idle timer and the visibility,
 * error and select-text notifications send focus back to the search box. Shortcuts from the
 * app-wide service and the TopBar's invoice events are forwarded to view model commands.
 */
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Behaviors;
using pos_app.Models;
using pos_app.Screens.Returns.Components;
using pos_app.Screens.Sales;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.KeyboardShortcuts;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace pos_app.Screens.Returns
{
    public partial class ReturnsScreen : UserControl
    {
        /// <summary>
        /// Restarted by typing into an editable text box and by a non-search text box losing focus,
        /// and stopped when any control in the screen gets focus. When it fires it moves focus to
        /// search only if no editable text box holds focus.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _autoReturnFocusTimer;
        /// <summary>
        /// Created at Input priority and started only by a SwallowAndArmTimer action. Its tick asks
        /// the router for its verdict on the digits it is holding.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _qtyVerdictTimer;
        /// <summary>
        /// Waiting time after the most recent held digit before OnTimerElapsed is consulted. Each
        /// new held digit restarts it.
        /// </summary>
        private static readonly TimeSpan QtyVerdictDelay = TimeSpan.FromMilliseconds(45);

        /// <summary>
        /// Keeps held-digit state between events. IsPending tells the search box handlers to send
        /// keys to the router instead of letting them through.
        /// </summary>
        private readonly QuantityKeyRouter _qtyRouter = new();

        /// <summary>
        /// The view model whose handlers are already attached, so a repeated Loaded does not
        /// attach them again.
        /// </summary>
        private ReturnsScreenViewModel? _wiredViewModel;

        /// <summary>
        /// InitializeComponent must run first because every later step uses the named TopBar,
        /// TotalBar and ReturnsTableContent elements.
        /// </summary>
        public ReturnsScreen()
        {
            InitializeComponent();
            InitializeSmartAutoFocusSystem();
            HookScreenKeys();

            Loaded += ReturnsScreen_Loaded;
            this.IsVisibleChanged += ReturnsScreen_IsVisibleChanged;
            SubscribeToKeyboardShortcuts();

            // Selecting the search text after a discount means the next scan or typed text
            // replaces it.
            TotalBar.DiscountFieldCompleted += () =>
            {
                TopBar.SearchBox.Focus();
                TopBar.SearchBox.SelectAll();
            };

            InitializeQuantityKeyRouting();
        }

        /// <summary>
        /// Depends on TopBar existing, so it can only run after InitializeComponent.
        /// </summary>
        private void InitializeQuantityKeyRouting()
        {
            _qtyVerdictTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Input)
            { Interval = QtyVerdictDelay };
            _qtyVerdictTimer.Tick += (_, _) =>
            {
                // Stopping first makes one arming produce exactly one verdict.
                _qtyVerdictTimer!.Stop();
                ApplyQtyRouterAction(_qtyRouter.OnTimerElapsed());
            };

            TopBar.SearchBox.PreviewTextInput += SearchBox_QtyPreviewTextInput;
            TopBar.SearchBox.PreviewKeyDown += SearchBox_QtyPreviewKeyDown;
            // Leaving the search box drops any held digits, so they are never applied after focus
            // has moved elsewhere.
            TopBar.SearchBox.LostKeyboardFocus += (_, _) => CancelQtyPending();
        }

        private void SearchBox_QtyPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Text))
            {
                return;
            }

            bool singleDigit = e.Text.Length == 1 && e.Text[0] >= '0' && e.Text[0] <= '9';

            // While digits are held every text input is swallowed. A further digit continues the
            // capture (passing true because capture has already begun), and any other text goes to
            // OnNonDigitText.
            if (_qtyRouter.IsPending)
            {
                e.Handled = true;
                ApplyQtyRouterAction(singleDigit
                    ? _qtyRouter.OnDigit(e.Text[0], gateOpen: true)
                    : _qtyRouter.OnNonDigitText(e.Text));
                return;
            }

            // Non-digit text with nothing held reaches the search box unchanged.
            if (!singleDigit)
            {
                return;
            }

            // Capture can start only when the search box is empty, typed quantities are enabled
            // and a line is selected. For example, typing "3" while the box holds "12" passes
            // false to the router.
            bool shouldQuantityCapture = TopBar.SearchBox.Text.Length == 0 &&
                                          DataContext is ReturnsScreenViewModel vm &&
                                          vm.IsTypedQuantityEnabled &&
                                          vm.SelectedItem != null;

            var action = _qtyRouter.OnDigit(e.Text[0], shouldQuantityCapture);
            // Only NotHandled lets the digit through to the TextBox.
            if (action.Kind != QuantityKeyRouter.ActionKind.None)
            {
                e.Handled = true;
            }
            ApplyQtyRouterAction(action);
        }

        /// <summary>
        /// Enter and Escape are intercepted only while digits are held. Otherwise they reach the
        /// search box as usual.
        /// </summary>
        private void SearchBox_QtyPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!_qtyRouter.IsPending)
            {
                return;
            }

            if (e.Key == Key.Return)
            {
                e.Handled = true;
                // Enter gets the verdict at once instead of waiting for the timer.
                ApplyQtyRouterAction(_qtyRouter.OnEnter());
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CancelQtyPending();
            }
        }

        /// <summary>
        /// The timer is stopped before the router is cleared, so a late tick cannot ask for a
        /// verdict after cancellation.
        /// </summary>
        private void CancelQtyPending()
        {
            _qtyVerdictTimer?.Stop();
            _qtyRouter.OnCancel();
        }

        /// <summary>
        /// Each handled kind stops the timer first. SwallowAndArmTimer then restarts it, so the
        /// delay always counts from the latest digit. NotHandled and any other kind change nothing.
        /// </summary>
        private void ApplyQtyRouterAction(QuantityKeyRouter.RouterAction action)
        {
            switch (action.Kind)
            {
                case QuantityKeyRouter.ActionKind.SwallowAndArmTimer:
                    _qtyVerdictTimer!.Stop();
                    _qtyVerdictTimer.Start();
                    break;

                case QuantityKeyRouter.ActionKind.FlushToSearch:
                    _qtyVerdictTimer!.Stop();
                    // The caret is placed at the end of the written text, so further typing
                    // appends to it.
                    TopBar.SearchBox.Text = action.Text;
                    TopBar.SearchBox.CaretIndex = action.Text.Length;
                    break;

                case QuantityKeyRouter.ActionKind.OpenEditor:
                    _qtyVerdictTimer!.Stop();
                    // The callback runs when the table's editor finishes. A non-null redirectText
                    // is written into the search box instead, and focus returns to search in both
                    // cases.
                    ReturnsTableContent.BeginKeyboardQuantityEdit(action.Text, redirectText =>
                    {
                        if (redirectText != null)
                        {
                            TopBar.SearchBox.Text = redirectText;
                            TopBar.SearchBox.CaretIndex = redirectText.Length;
                        }
                        TopBar.SearchBox.Focus();
                    });
                    break;
            }
        }

        private void SubscribeToKeyboardShortcuts()
        {
            // GetRequiredService throws if the service is not registered.
            var svc = App.ServiceProvider.GetRequiredService<IKeyboardShortcutsService>();
            svc.ActionRequested += OnShortcutActionRequested;
        }

        private void OnShortcutActionRequested(object? sender, ShortcutActionEventArgs e)
        {
            // The service is app-wide, so this handler ignores its events while the screen is
            // hidden.
            if (!IsVisible)
                return;

            if (DataContext is not ReturnsScreenViewModel vm)
                return;

            switch (e.Action)
            {
                case ShortcutAction.FocusSearch:
                    // Deferred to Input priority so the focus change happens after the current
                    // input has been processed.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TopBar.SearchBox.Focus();
                        TopBar.SearchBox.SelectAll();
                    }), System.Windows.Threading.DispatcherPriority.Input);
                    break;

                case ShortcutAction.Refresh:
                    // Here the Refresh shortcut opens the quick menu.
                    vm.OpenQuickMenuCommand?.Execute(null);
                    break;

                case ShortcutAction.Pay:
                    // Pay does nothing with no lines. Before the return runs, any open edit box is
                    // committed so its value is included.
                    if (vm.ReturnItems.Any())
                    {
                        CommitPendingEdit();
                        vm.ProcessReturnCommand?.Execute(null);
                    }
                    break;
            }
        }

        /// <summary>
        /// Commits only a text box inside this screen other than the search box, through
        /// PriceBoxCommit, and then moves focus to search. If focus is elsewhere, it does nothing.
        /// </summary>
        private void CommitPendingEdit()
        {
            if (Keyboard.FocusedElement is not TextBox edit) return;
            if (!edit.IsDescendantOf(this) || edit == TopBar.SearchBox) return;

            PriceBoxCommit.Commit(edit);
            TopBar.SearchBox.Focus();
        }

        private void InitializeSmartAutoFocusSystem()
        {
            _autoReturnFocusTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };

            _autoReturnFocusTimer.Tick += (s, e) =>
            {
                _autoReturnFocusTimer.Stop();
                ReturnFocusToSearchBox();
            };

            // GotFocus and LostFocus are registered with handledEventsToo set to true, so they
            // fire even when a child control has already handled the event.
            this.PreviewTextInput += ReturnsScreen_PreviewTextInput;
            this.AddHandler(UIElement.GotFocusEvent, new RoutedEventHandler(OnAnyControlGotFocus), true);
            this.AddHandler(UIElement.LostFocusEvent, new RoutedEventHandler(OnAnyControlLostFocus), true);
        }

        private void ReturnsScreen_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typing into an editable box restarts the idle countdown. A read-only TextBox counts
            // as being outside an edit field.
            if (e.OriginalSource is TextBox tb && !tb.IsReadOnly)
            {
                _autoReturnFocusTimer?.Stop();
                _autoReturnFocusTimer?.Start();
                return;
            }

            if (!TopBar.SearchBox.IsFocused)
            {
                TopBar.SearchBox.Focus();
            }
        }

        private void OnAnyControlGotFocus(object sender, RoutedEventArgs e)
        {
            // Any focus arriving inside the screen cancels a pending return to search.
            _autoReturnFocusTimer?.Stop();
        }

        private void OnAnyControlLostFocus(object sender, RoutedEventArgs e)
        {
            // Only a text box other than the search box arms the return when it loses focus.
            if (e.OriginalSource is TextBox tb && tb != TopBar.SearchBox)
            {
                _autoReturnFocusTimer?.Stop();
                _autoReturnFocusTimer?.Start();
            }
        }

        private void ReturnFocusToSearchBox()
        {
            // An editable TextBox that still has focus when the timer fires, such as a quantity
            // field, keeps it.
            var focused = Keyboard.FocusedElement;
            if (focused is TextBox tb && !tb.IsReadOnly)
            {
                return;
            }
            TopBar.SearchBox.Focus();
        }

        private void ReturnsScreen_Loaded(object sender, RoutedEventArgs e)
        {
            // Nothing is wired if DataContext is not a ReturnsScreenViewModel when Loaded fires.
            var viewModel = DataContext as ReturnsScreenViewModel;
            if (viewModel != null && viewModel != _wiredViewModel)
            {
                _wiredViewModel = viewModel;
                viewModel.PropertyChanged += ViewModel_PropertyChanged;

                // The invoice events do nothing when args.Invoice is null.
                TopBar.NewInvoiceRequested += (s, args) => viewModel.CreateNewInvoiceCommand?.Execute(null);
                TopBar.InvoiceSelected += (s, args) =>
                {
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
            // Clearing the error hands focus back through the view model's own RefocusSearchBox.
            if (e.PropertyName == nameof(ReturnsScreenViewModel.ErrorMessage))
            {
                if (DataContext is ReturnsScreenViewModel viewModel &&
                    string.IsNullOrEmpty(viewModel.ErrorMessage))
                {
                    viewModel.RefocusSearchBox();
                }
            }
            else if (e.PropertyName == nameof(ReturnsScreenViewModel.ShouldSelectSearchText))
            {
                // Reacts only when the flag becomes true. Focus and selection are deferred so that
                // pending input is handled first.
                if (DataContext is ReturnsScreenViewModel viewModel &&
                    viewModel.ShouldSelectSearchText)
                {
                    Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            TopBar.SearchBox.Focus();
                            TopBar.SearchBox.SelectAll();
                        }),
                        System.Windows.Threading.DispatcherPriority.Input);
                }
            }
        }

        private void ReturnsScreen_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs only on the change to visible, and is deferred so the search box can take focus
            // once it is shown.
            if (IsVisible && e.NewValue is bool isVisible && isVisible)
            {
                Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        TopBar.SearchBox.Focus();
                        TopBar.SearchBox.SelectAll();
                    }),
                    System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        private void HookScreenKeys()
        {
            this.PreviewKeyDown += ReturnsScreen_PreviewKeyDown;
        }

        /// <summary>
        /// Order matters: Ctrl, F1, Delete, Enter-with-error and Alt are checked before the
        /// editable-box test, so they work inside edit fields too. The keys after that test act
        /// only when focus is on search or on a non-editable element.
        /// </summary>
        private void ReturnsScreen_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var viewModel = DataContext as ReturnsScreenViewModel;

            // Pressing Ctrl completes the refund whenever there are lines. With no lines the key
            // is left unhandled.
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                if (viewModel != null &&
                    viewModel.ReturnItems != null &&
                    viewModel.ReturnItems.Any())
                {
                    CommitPendingEdit();
                    viewModel.ProcessReturnCommand?.Execute(null);
                    e.Handled = true;
                }
                return;
            }
            if (e.Key == Key.F1)
            {
                // F1 is handled only when the view model shows the quick menu.
                if (viewModel?.ShowQuickMenu == true)
                {
                    viewModel.OpenQuickMenuCommand?.Execute(null);
                    e.Handled = true;
                }
                return;
            }

            // LineDeleteKeyRule decides from four facts. When it says to remove, the key is
            // handled even if the command cannot execute.
            if (e.Key == Key.Delete && viewModel != null &&
                pos_app.Shared.Helpers.LineDeleteKeyRule.ShouldRemoveLine(
                    TopBar.SearchBox.IsFocused,
                    string.IsNullOrEmpty(viewModel.SearchBarcode),
                    pos_app.Shared.Helpers.LineDeleteKeyRule.FocusedElement(this) is TextBox,
                    viewModel.SelectedItem != null))
            {
                if (viewModel.RemoveSelectedItemCommand?.CanExecute(null) == true)
                {
                    viewModel.RemoveSelectedItemCommand.Execute(null);
                }
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter && viewModel != null &&
                !string.IsNullOrEmpty(viewModel.ErrorMessage))
            {
                // Enter dismisses the error. If TypedWhileErrorShown is set, Enter stays unhandled
                // so the focused field also receives it.
                bool pinnedField = viewModel.TypedWhileErrorShown;
                viewModel.ErrorMessage = string.Empty;
                e.Handled = !pinnedField;
                return;
            }

            // Alt arrives as a system key with SystemKey set, so both Key and SystemKey are
            // checked.
            if ((e.Key == Key.LeftAlt || e.Key == Key.RightAlt ||
                 e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt) &&
                viewModel?.IsDiscountEnabled == true)
            {
                TotalBar.FocusDiscountField();
                e.Handled = true;
                return;
            }
            // Editable boxes other than search get all the remaining keys untouched.
            if (Keyboard.FocusedElement is TextBox focusedTextBox &&
                !focusedTextBox.IsReadOnly && focusedTextBox != TopBar.SearchBox)
            {
                return;
            }

            bool isIncreaseKey = (e.Key == Key.Add) || (e.Key == Key.OemPlus);
            bool isDecreaseKey = (e.Key == Key.Subtract) || (e.Key == Key.OemMinus);
            bool isPackagingKey = (e.Key == Key.Space);

            // Plus is always swallowed, even with no lines, so it is never typed into search.
            if (isIncreaseKey)
            {
                e.Handled = true;
                if (viewModel != null && viewModel.ReturnItems != null && viewModel.ReturnItems.Count > 0)
                {
                    IncreaseSelectedItemQuantity(viewModel);
                }
                return;
            }

            // Minus and Space act only when the search text, trimmed, is empty. Otherwise they
            // pass through as typed characters.
            if (isDecreaseKey)
            {
                if (string.IsNullOrEmpty(TopBar.SearchBox?.Text?.Trim() ?? ""))
                {
                    e.Handled = true;
                    if (viewModel != null && viewModel.ReturnItems != null && viewModel.ReturnItems.Count > 0)
                    {
                        DecreaseSelectedItemQuantity(viewModel);
                    }
                    return;
                }
                return;
            }

            if (isPackagingKey)
            {
                if (string.IsNullOrEmpty(TopBar.SearchBox?.Text?.Trim() ?? ""))
                {
                    // Space cycles packaging only when packaging is enabled and the item has
                    // several packagings. It is handled only if the command runs; otherwise the
                    // space reaches the search box.
                    if (viewModel != null && viewModel.IsPackagingEnabled &&
                        viewModel.SelectedItem != null && viewModel.SelectedItem.HasMultiplePackagings)
                    {
                        if (viewModel.CyclePackagingCommand?.CanExecute(null) == true)
                        {
                            viewModel.CyclePackagingCommand.Execute(null);
                            e.Handled = true;
                        }
                    }
                    return;
                }
                return;
            }

            // With no lines, the arrow keys are left to the focused control.
            if (viewModel == null || viewModel.ReturnItems == null || viewModel.ReturnItems.Count == 0)
                return;

            // While there are search results, Up and Down are left for the results list.
            if (viewModel.HasSearchResults)
            {
                if (e.Key == Key.Up || e.Key == Key.Down)
                    return;
            }

            // Up or Down from search calls this.Focus and selects row 0 if nothing is selected,
            // and then the switch still moves. For example, Down with no selection selects row 0
            // and then moves to row 1 when there are at least two lines.
            if ((e.Key == Key.Up || e.Key == Key.Down) && Keyboard.FocusedElement == TopBar.SearchBox)
            {
                this.Focus();
                if (viewModel.SelectedItem == null && viewModel.ReturnItems.Count > 0)
                {
                    viewModel.SelectedItem = viewModel.ReturnItems[0];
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

                // Left and Right go through the same quantity helpers as plus and minus.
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

        /// <summary>
        /// Stays put at the ends: Up on row 0 keeps row 0. If the selected item is not in
        /// ReturnItems, IndexOf returns -1 and nothing changes.
        /// </summary>
        private void NavigateToPreviousRow(ReturnsScreenViewModel viewModel)
        {
            if (viewModel.SelectedItem == null)
                return;

            int currentIndex = viewModel.ReturnItems.IndexOf(viewModel.SelectedItem);
            if (currentIndex > 0)
            {
                viewModel.SelectedItem = viewModel.ReturnItems[currentIndex - 1];
            }
        }

        /// <summary>
        /// If IndexOf returns -1, the -1 &lt; Count - 1 test passes, so row 0 is selected.
        /// </summary>
        private void NavigateToNextRow(ReturnsScreenViewModel viewModel)
        {
            if (viewModel.SelectedItem == null)
                return;

            int currentIndex = viewModel.ReturnItems.IndexOf(viewModel.SelectedItem);
            if (currentIndex < viewModel.ReturnItems.Count - 1)
            {
                viewModel.SelectedItem = viewModel.ReturnItems[currentIndex + 1];
            }
        }

        /// <summary>
        /// The selected item is passed to both CanExecute and Execute, and the command runs only
        /// when CanExecute returns true.
        /// </summary>
        private void IncreaseSelectedItemQuantity(ReturnsScreenViewModel viewModel)
        {
            if (viewModel.SelectedItem != null)
            {
                if (viewModel.IncreaseQuantityCommand?.CanExecute(viewModel.SelectedItem) == true)
                {
                    viewModel.IncreaseQuantityCommand.Execute(viewModel.SelectedItem);
                }
            }
        }

        /// <summary>
        /// Mirrors IncreaseSelectedItemQuantity and is guarded by
        /// DecreaseQuantityCommand.CanExecute in the same way.
        /// </summary>
        private void DecreaseSelectedItemQuantity(ReturnsScreenViewModel viewModel)
        {
            if (viewModel.SelectedItem != null)
            {
                if (viewModel.DecreaseQuantityCommand?.CanExecute(viewModel.SelectedItem) == true)
                {
                    viewModel.DecreaseQuantityCommand.Execute(viewModel.SelectedItem);
                }
            }
        }
    }
}
