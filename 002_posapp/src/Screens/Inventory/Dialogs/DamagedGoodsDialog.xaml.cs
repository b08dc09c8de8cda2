/*
 * Code-behind for the damaged-goods control that links a view model to keyboard shortcuts and a
 * focus-return mechanism. Initialize creates the view model, attaches the control-wide focus, text
 * and key handlers once, subscribes to error and item-removal notifications, and queues focus to
 * the search box. Preview key events tunnel from this control down to SearchBox, so
 * OnPreviewKeyDown runs first and leaves Escape, Up and Down unhandled while search results are
 * shown, letting SearchBox_PreviewKeyDown drive the results list. The _isFieldEditing flag, on
 * while a quantity box has keyboard focus, suspends the shortcuts and deferred search-box
 * focusing. A one-shot 1.5 second timer returns focus to the search box after idle pauses.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace pos_app.Screens.Inventory.Dialogs
{
    public partial class DamagedGoodsDialog : UserControl
    {
        /// <summary>
        /// Replaced on every Initialize by OnContentLoaded, restarted by ResetAutoFocusTimer and
        /// stopped whenever any element inside gets focus; its tick stops it, so it fires once per
        /// start.
        /// </summary>
        private DispatcherTimer _autoFocusTimer;
        /// <summary>
        /// Set only by the quantity box handlers; cleared on their LostKeyboardFocus or on
        /// Enter/Escape inside them.
        /// </summary>
        private bool _isFieldEditing = false;
        /// <summary>
        /// Keeps control-wide handlers from being added again when Initialize is called more than
        /// once; a second copy would run every shortcut twice, so plus would add 2.
        /// </summary>
        private bool _handlersAttached = false;

        public DamagedGoodsDialog()
        {
            InitializeComponent();
            // Attached once here rather than in Initialize; it reads DataContext on each key, so
            // it follows whichever view model is current.
            SearchBox.PreviewKeyDown += SearchBox_PreviewKeyDown;
        }

        /// <summary>
        /// Each call installs a new view model built with closeAction; the control does nothing
        /// useful before the first call.
        /// </summary>
        public void Initialize(Action closeAction)
        {
            this.DataContext = new DamagedGoodsDialogViewModel(closeAction);
            
            if (!_handlersAttached)
            {
                InitializeSmartAutoFocusSystem();
                InitializeKeyboardNavigationSystem();
                _handlersAttached = true;
            }

            // Runs after DataContext is set because it reads it to subscribe to the view model.
            OnContentLoaded();
            FocusSearchBox();
        }

        private void OnContentLoaded()
        {
            // A new timer each time, so ResetAutoFocusTimer always works on the latest one.
            _autoFocusTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            _autoFocusTimer.Tick += (s, args) =>
            {
                ((DispatcherTimer)s).Stop();
                ReturnFocusToSearchBox();
            };

            // Subscribe to events using direct approach
            var vm = DataContext as DamagedGoodsDialogViewModel;
            if (vm != null)
            {
                vm.PropertyChanged += ViewModel_PropertyChanged;
                vm.Items.CollectionChanged += Items_CollectionChanged;
            }
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the change to an empty message, meaning the error popup was cleared, brings
            // focus back; setting a new message does nothing here.
            if (e.PropertyName == "ErrorMessage")
            {
                var vm = DataContext as DamagedGoodsDialogViewModel;
                if (vm != null && string.IsNullOrEmpty(vm.ErrorMessage))
                {
                    FocusSearchBox();
                }
            }
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Adds, replacements and resets are ignored; only removed rows send focus to the
            // search box.
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                FocusSearchBox();
            }
        }

        private void InitializeSmartAutoFocusSystem()
        {
            this.PreviewTextInput += OnPreviewTextInput;
            // handledEventsToo is true so focus changes already marked handled by inner controls
            // still stop or arm the timer.
            this.AddHandler(UIElement.GotFocusEvent, new RoutedEventHandler(OnAnyControlGotFocus), true);
            this.AddHandler(UIElement.LostFocusEvent, new RoutedEventHandler(OnAnyControlLostFocus), true);
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typing in an editable text box restarts the idle timer; text typed while anything
            // else has focus moves focus to the search box.
            var textBox = e.OriginalSource as TextBox;
            if (textBox != null && !textBox.IsReadOnly)
            {
                ResetAutoFocusTimer();
                return;
            }

            if (SearchBox != null && !SearchBox.IsFocused)
            {
                SearchBox.Focus();
            }
        }

        private void OnAnyControlGotFocus(object sender, RoutedEventArgs e)
        {
            // Because the next element's focus arrives right after the old one's loss, moving
            // focus within the control cancels the timer the loss just armed.
            _autoFocusTimer?.Stop();
        }

        private void OnAnyControlLostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = e.OriginalSource as TextBox;
            // Leaving the search box itself never arms the timer.
            if (textBox != null && textBox != SearchBox)
            {
                ResetAutoFocusTimer();
            }
        }

        private void InitializeKeyboardNavigationSystem()
        {
            this.PreviewKeyDown += OnPreviewKeyDown;
        }

        // ✅ Method to handle keyboard from parent window
        public void HandleKeyDown(KeyEventArgs e)
        {
            OnPreviewKeyDown(this, e);
        }

        /// <summary>
        /// Escape, Enter, Ctrl and F1 are checked before the editing, text-box and combo-box
        /// guards, so they work wherever focus is inside the control; the remaining shortcuts apply
        /// only to the search box, grid and non-editable elements.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var vm = this.DataContext as DamagedGoodsDialogViewModel;
            if (vm == null) return;

            bool isSearchBoxFocused = SearchBox?.IsFocused ?? false;
            // Trimmed, so whitespace-only text counts as empty; minus, space and delete act as
            // shortcuts only then and otherwise reach the search text, while plus is always
            // consumed.
            bool isSearchBoxEmpty = string.IsNullOrEmpty(SearchBox?.Text?.Trim() ?? "");

            // ✅ ESCAPE - Advanced handling
            if (e.Key == Key.Escape)
            {
                // Returning without Handled lets the key keep tunneling to SearchBox, which closes
                // the results list.
                if (vm.HasSearchResults) return; // Let SearchBox_PreviewKeyDown handle this

                // If there's an error popup, close it first
                if (!string.IsNullOrEmpty(vm.ErrorMessage))
                {
                    vm.ErrorMessage = string.Empty;
                    FocusSearchBox();
                }
                else
                {
                    FocusSearchBox();
                }
                e.Handled = true;
                return;
            }

            // ✅ ENTER: Close the error popup if shown
            if (e.Key == Key.Enter)
            {
                // Enter with no error falls through; with results shown it reaches
                // SearchBox_PreviewKeyDown and picks the highlighted result.
                if (!string.IsNullOrEmpty(vm.ErrorMessage))
                {
                    vm.ErrorMessage = string.Empty;
                    FocusSearchBox();
                    e.Handled = true;
                    return;
                }
            }

            // ✅ Ctrl - Save works ALWAYS  
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                // Triggered by the Ctrl key-down itself, which arrives before any key pressed with
                // it, and marked handled even when the command cannot run.
                if (vm.ConfirmDamageCommand.CanExecute(null))
                    vm.ConfirmDamageCommand.Execute(null);
                e.Handled = true;
                return;
            }

            // ✅ F1 (Quick Menu) - Enable even if focused on DataGrid
            if (e.Key == Key.F1)
            {
                // When the quick menu is not available F1 is left unhandled.
                if (vm.ShowQuickMenu)
                {
                    vm.OpenQuickMenuCommand?.Execute(null);
                    e.Handled = true;
                }
                return;
            }

            // ❌ If IsFieldEditing is active (user is typing in a field), skip custom shortcuts
            if (_isFieldEditing) return;

            // 🔥 Special handling when focused on TextBox
            var focusedTextBox = Keyboard.FocusedElement as TextBox;
            // Editable text boxes other than the search box keep their keys, so plus or minus
            // typed into a quantity box stays text.
            if (focusedTextBox != null && !focusedTextBox.IsReadOnly && focusedTextBox != SearchBox) return;

            if (Keyboard.FocusedElement is ComboBox || Keyboard.FocusedElement is ComboBoxItem) return;

            // Shortcut keys
            if (e.Key == Key.Add || e.Key == Key.OemPlus)
            {
                if (vm.SelectedItem != null)
                    vm.SelectedItem.Quantity += 1;
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Subtract || e.Key == Key.OemMinus)
            {
                if (isSearchBoxEmpty)
                {
                    // Keys never take quantity below 1: 2 becomes 1, and 1 stays 1.
                    if (vm.SelectedItem != null && vm.SelectedItem.Quantity > 1)
                        vm.SelectedItem.Quantity -= 1;
                    e.Handled = true;
                }
                return;
            }

            if (e.Key == Key.Space)
            {
                // Otherwise the space is left unhandled and reaches the search text or the focused
                // control.
                if (isSearchBoxEmpty && vm.IsPackagingEnabled && vm.SelectedItem != null && vm.SelectedItem.HasMultiplePackagings)
                {
                    vm.SelectedItem.CycleToNextPackaging();
                    e.Handled = true;
                }
                return;
            }

            if (e.Key == Key.Delete && isSearchBoxEmpty)
            {
                if (vm.SelectedItem != null)
                    vm.RemoveItemCommand.Execute(vm.SelectedItem);
                e.Handled = true;
                return;
            }

            // Up/Down keys: Only allow focusing to grid if no search results
            if (vm.HasSearchResults)
            {
                if (e.Key == Key.Up || e.Key == Key.Down)
                {
                    return; // Let SearchBox_PreviewKeyDown handle this
                }
            }

            // Up/Down for grid only: Need to check focus
            if ((e.Key == Key.Up || e.Key == Key.Down) && isSearchBoxFocused)
            {
                // Moves focus off the search box so later Left/Right presses count as quantity
                // keys. With three items and none selected, Down selects the first here and the
                // switch below then moves to the second.
                this.Focus();
                if (vm.SelectedItem == null && vm.Items.Count > 0)
                    vm.SelectedItem = vm.Items[0];
            }

            // Grid navigation (only when there are items)
            if (vm.Items == null || vm.Items.Count == 0) return;

            switch (e.Key)
            {
                case Key.Up:
                    NavigateToPreviousRow(vm);
                    e.Handled = true;
                    break;

                case Key.Down:
                    NavigateToNextRow(vm);
                    e.Handled = true;
                    break;

                // ✅ Quantity keys only when NOT focused on SearchBox
                case Key.Left:
                    if (!isSearchBoxFocused && vm.SelectedItem != null)
                    {
                        vm.SelectedItem.Quantity += 1;
                        e.Handled = true;
                    }
                    break;

                case Key.Right:
                    if (!isSearchBoxFocused && vm.SelectedItem != null && vm.SelectedItem.Quantity > 1)
                    {
                        vm.SelectedItem.Quantity -= 1;
                        e.Handled = true;
                    }
                    break;
            }
        }

        // ✅ QUANTITY TEXTBOX HANDLERS
        private void QuantityTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            _isFieldEditing = true;
            
            // Select all text of TextBox that just received focus
            if (sender is TextBox textBox)
            {
                // Selecting everything lets the first typed digit replace the old quantity.
                textBox.SelectAll();
            }
        }

        private void QuantityTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            _isFieldEditing = false;
            // After leaving the quantity field the idle timer starts, returning focus to the
            // search box 1.5 seconds later unless another element takes focus.
            ResetAutoFocusTimer();
        }

        private void QuantityTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape || e.Key == Key.Enter)
            {
                // Cleared before FocusSearchBox because its queued action checks the flag and
                // would otherwise do nothing.
                _isFieldEditing = false;
                FocusSearchBox();
                e.Handled = true;
            }
        }

        private void QuantityTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The first click on an unfocused box only focuses it and swallows the click, so the
            // caret placement does not undo the SelectAll from GotKeyboardFocus.
            if (sender is TextBox textBox && !textBox.IsKeyboardFocusWithin)
            {
                textBox.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// No wrapping: the first row stays selected on Up, and with no selection nothing moves.
        /// </summary>
        private void NavigateToPreviousRow(DamagedGoodsDialogViewModel vm)
        {
            if (vm.SelectedItem == null) return;
            int currentIndex = vm.Items.IndexOf(vm.SelectedItem);
            if (currentIndex > 0)
                vm.SelectedItem = vm.Items[currentIndex - 1];
        }

        private void NavigateToNextRow(DamagedGoodsDialogViewModel vm)
        {
            if (vm.SelectedItem == null) return;
            int currentIndex = vm.Items.IndexOf(vm.SelectedItem);
            if (currentIndex < vm.Items.Count - 1)
                vm.SelectedItem = vm.Items[currentIndex + 1];
        }

        /// <summary>
        /// Acts only while the results list is shown; otherwise every key goes to the search text.
        /// </summary>
        private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var viewModel = DataContext as DamagedGoodsDialogViewModel;
            if (viewModel == null || !viewModel.HasSearchResults)
            {
                return;
            }

            switch (e.Key)
            {
                case Key.Down:
                    NavigateSearchResults(viewModel, 1);
                    e.Handled = true;
                    break;

                case Key.Up:
                    NavigateSearchResults(viewModel, -1);
                    e.Handled = true;
                    break;

                case Key.Enter:
                    if (viewModel.SelectedSearchResult != null)
                    {
                        viewModel.SelectSearchResultCommand?.Execute(viewModel.SelectedSearchResult);
                        e.Handled = true;
                    }
                    break;

                case Key.Escape:
                    // Hides the list and drops the highlight; the typed search text is kept.
                    viewModel.HasSearchResults = false;
                    viewModel.SelectedSearchResult = null;
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Clamps instead of wrapping. With five results and none highlighted, Down gives 0 and Up
        /// gives -2, clamped to 0; Down at index 4 stays at 4. A highlight missing from the list
        /// gives IndexOf -1 and counts as none.
        /// </summary>
        private void NavigateSearchResults(DamagedGoodsDialogViewModel viewModel, int direction)
        {
            var results = viewModel.SearchResults;
            if (results.Count == 0) return;

            int currentIndex = viewModel.SelectedSearchResult != null 
                ? results.IndexOf(viewModel.SelectedSearchResult) 
                : -1;

            int newIndex = currentIndex + direction;
            if (newIndex < 0) newIndex = 0;
            if (newIndex >= results.Count) newIndex = results.Count - 1;

            viewModel.SelectedSearchResult = results[newIndex];
            ScrollToSelectedItem();
        }

        private void ScrollToSelectedItem()
        {
            if (SearchResultsList != null)
            {
                var viewModel = DataContext as DamagedGoodsDialogViewModel;
                if (viewModel?.SelectedSearchResult != null)
                {
                    SearchResultsList.ScrollIntoView(viewModel.SelectedSearchResult);
                }
            }
        }

        /// <summary>
        /// Queued at Input priority so it runs after the current key or focus handling finishes;
        /// _isFieldEditing is checked when it runs, not when it is called.
        /// </summary>
        public void FocusSearchBox()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_isFieldEditing)
                {
                    return;
                }

                SearchBox?.Focus();
                SearchBox?.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Tick target: focus stays in any editable text box, the quantity boxes included;
        /// read-only boxes and other elements lose it. Unlike FocusSearchBox it runs at once and
        /// does not select the text.
        /// </summary>
        private void ReturnFocusToSearchBox()
        {
            var focusedTextBox = Keyboard.FocusedElement as TextBox;
            if (focusedTextBox != null && !focusedTextBox.IsReadOnly)
            {
                return;
            }

            SearchBox?.Focus();
        }

        private void ResetAutoFocusTimer()
        {
            // Stop then Start restarts the full 1.5 seconds; before the first Initialize the timer
            // is null and nothing happens.
            _autoFocusTimer?.Stop();
            _autoFocusTimer?.Start();
        }
    }
}
