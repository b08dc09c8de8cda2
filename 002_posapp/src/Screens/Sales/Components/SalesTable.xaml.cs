/*
 * Drives the sales cart grid's two editable cells and its key shortcuts. Focusing a quantity or
 * price box selects its row, shows the dimming overlay and cuts a glowing hole around the box, and
 * losing focus undoes all three. In either box, Enter commits or Esc reverts through the binding,
 * then the row is reselected and focus goes back to the grid. A keyboard quantity edit started by
 * BeginKeyboardQuantityEdit lives in three shared fields. Reaching seven digits, Enter, Esc or
 * losing focus clears them through EndKeyboardQuantityEdit. Added lines and view-model selection
 * changes both queue a deferred scroll that centers the row.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using pos_app.Models;
using pos_app.Shared.Behaviors;

namespace pos_app.Screens.Sales.Components
{
    /// <summary>
    /// Sales screen datagrid with a modal focus effect.
    /// Only the focused quantity or unit price box is interactive (highlight + overlay cutout);
    /// the rest of the datagrid stays visible behind the overlay.
    ///
    ///  - Qty box: Enter commits, Esc reverts; the row stays selected and focus returns to the grid.
    ///  - Price box: Enter commits through PriceBoxCommit.Commit, Esc reverts; the row stays
    ///    selected and focus returns to the grid.
    /// </summary>
    public partial class SalesTable : UserControl
    {
        // Keyboard-locked quantity editing (numeric input only).
        private bool _kbdQtyActive;
        /// <summary>
        /// The quantity box whose TextChanged is subscribed during a keyboard edit; TextChanged,
        /// LostKeyboardFocus and PreviewKeyDown compare against it by reference, and it is null
        /// whenever no edit is running.
        /// </summary>
        private TextBox? _kbdQtyBox;
        /// <summary>
        /// Caller's callback for the running keyboard edit; every closing path copies it to a local
        /// before EndKeyboardQuantityEdit clears it, so it is still invoked after the state is
        /// reset.
        /// </summary>
        private Action<string?>? _kbdQtyClosed;

        public SalesTable()
        {
            InitializeComponent();
            // Loaded hooks the cart collection for auto-select; DataContextChanged hooks the view
            // model for selection-driven scrolling.
            Loaded += SalesTable_Loaded;
            DataContextChanged += SalesTable_DataContextChanged;
        }

        /// <summary>
        /// Only the collection that ItemsSource holds when the control loads is watched, and only
        /// when it is an ObservableCollection&lt;SaleItem&gt;; with no DataContext at load, nothing
        /// is subscribed.
        /// </summary>
        private void SalesTable_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribe to sale item changes for smart scroll
            if (DataContext != null)
            {
                // Subscribe to collection changes for auto-select and scroll
                if (SalesDataGrid.ItemsSource is System.Collections.ObjectModel.ObservableCollection<SaleItem> saleItems)
                {
                    saleItems.CollectionChanged += SaleItems_CollectionChanged;
                }
            }
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old view model to the new one, so only
        /// the current view model can trigger scrolling.
        /// </summary>
        private void SalesTable_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Old view model leaving.
            if (e.OldValue is INotifyPropertyChanged oldVm)
                oldVm.PropertyChanged -= ViewModel_PropertyChanged;

            // New view model arriving.
            if (e.NewValue is INotifyPropertyChanged newVm)
                newVm.PropertyChanged += ViewModel_PropertyChanged;
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Reacts only to SelectedItem changes that leave a non-null selection; clearing the
            // selection does not scroll.
            if (e.PropertyName == nameof(SalesScreenViewModel.SelectedItem) &&
                sender is SalesScreenViewModel viewModel &&
                viewModel.SelectedItem != null)
            {
                // Selection changed: re-run the smart scroll math
                // so the selected row ends centered in the view port.
                Dispatcher.InvokeAsync(() =>
                {
                    // Runs at Background priority, after pending layout, and reads SelectedItem
                    // when it runs, so a selection changed again in between is the one scrolled
                    // to.
                    SmartScrollToItem(viewModel.SelectedItem);
                }, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Auto-selects and scrolls to a newly added sale item
        /// </summary>
        private void SaleItems_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Auto-select the last added item and scroll to it
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add &&
                e.NewItems != null && e.NewItems.Count > 0)
            {
                // Only the first item of an Add batch is selected and scrolled to; other actions
                // such as Remove or Reset are ignored.
                var newItem = e.NewItems[0];
                if (newItem == null) {
                    return;
                }

                // Auto-select the newly added item
                SalesDataGrid.SelectedItem = newItem;

                // Scroll to the newly added item
                Dispatcher.InvokeAsync(() =>
                {
                    SmartScrollToItem(newItem);
                }, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Smart scroll: Brings the item to the middle of the view
        /// </summary>
        public void SmartScrollToItem(object item)
        {
            // Any exception after ScrollIntoView is swallowed, leaving the row wherever
            // ScrollIntoView put it.
            try
            {
                // Scroll the selected item into view first
                SalesDataGrid.ScrollIntoView(item);

                // Get the ScrollViewer from the DataGrid
                var scrollViewer = GetScrollViewer(SalesDataGrid);
                // Both early returns happen after ScrollIntoView, so the row is at least brought
                // into view even when centering cannot be computed.
                if (scrollViewer == null) return;

                // Get the index of the current item
                int currentIndex = SalesDataGrid.Items.IndexOf(item);
                if (currentIndex < 0) return;

                // Calculate the target scroll position
                double itemHeight = SalesDataGrid.RowHeight > 0 ? SalesDataGrid.RowHeight : 50;
                // RowHeight is NaN when unset, and NaN > 0 is false, so 50 is used. Example:
                // viewport 500 and row height 50 give 10 visible rows, so an item at index 12
                // targets 12 - 5 = 7, while index 3 gives -2 and is clamped to 0.
                double viewportHeight = scrollViewer.ViewportHeight;
                double visibleItems = viewportHeight / itemHeight;

                // Offset by half the visible rows so the item lands around the
                // middle of the viewport.
                double targetScrollPosition = Math.Max(0, currentIndex - (visibleItems / 2));

                // Scroll to target position
                scrollViewer.ScrollToVerticalOffset(targetScrollPosition);
            }
            catch
            {
                // If smart scroll fails, keep the standard scroll
            }
        }

        /// <summary>
        /// Helper method to find ScrollViewer in visual tree
        /// </summary>
        private ScrollViewer? GetScrollViewer(DependencyObject depObj)
        {
            // Depth-first search that also accepts the starting element itself.
            if (depObj is ScrollViewer scrollViewer)
                return scrollViewer;

            // Children are visited in order, and the first ScrollViewer found in any subtree is
            // returned, so an outer viewer wins over nested ones.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);
                var result = GetScrollViewer(child);
                if (result != null)
                    return result;
            }

            // Null when the subtree holds no ScrollViewer, as happens before the template is
            // applied; SmartScrollToItem then stops after ScrollIntoView.
            return null;
        }

        /// <summary>
        /// Keyboard entry point for the quantity cell (numeric keyboard mode).
        /// Seeds the selected row's quantity TextBox with `seed` as if the user had
        /// typed it, puts WPF keyboard focus there and starts watching the text:
        /// once the text has grown past 6 characters and is all digits the edit
        /// closes and the typed text is handed to `onClosed`.
        /// </summary>
        public bool BeginKeyboardQuantityEdit(string? seed, Action<string?> onClosed)
        {
            // Returns false without changing any state when there is no sales view model or no
            // selected line, so the caller knows no edit was started.
            if (DataContext is not SalesScreenViewModel vm || vm.SelectedItem is null)
                return false;

            var item = vm.SelectedItem;
            // Ensure the row container exists (DataGrid virtualizes rows).
            if (SalesDataGrid.ItemContainerGenerator.ContainerFromItem(item) is not DataGridRow row)
            {
                // The selected row may be virtualized away; scrolling to it and forcing a layout
                // pass makes the row container exist, and if it is still missing the call gives
                // up.
                SalesDataGrid.ScrollIntoView(item);
                SalesDataGrid.UpdateLayout();
                if (SalesDataGrid.ItemContainerGenerator.ContainerFromItem(item) is not DataGridRow r2)
                    return false;
                row = r2;
            }

            // The box is found by its binding path, not by name; see FindQuantityTextBox.
            var qtyBox = FindQuantityTextBox(row);
            if (qtyBox == null)
                return false;

            // State is set and TextChanged is hooked before Text is assigned, so the seed itself
            // goes through the watcher; a seed of seven or more digits closes the edit at once.
            _kbdQtyActive = true;
            _kbdQtyBox    = qtyBox;
            _kbdQtyClosed = onClosed;
            qtyBox.TextChanged += KbdQtyBox_TextChanged;

            // Focusing first runs QuantityTextBox_GotKeyboardFocus, which selects the row, shows
            // the overlay and highlights the box; assigning Text afterwards replaces the whole
            // content.
            qtyBox.Focus();
            qtyBox.Text      = seed ?? string.Empty;
            // Putting the caret after the seed makes the next typed digits append to it.
            qtyBox.CaretIndex = qtyBox.Text.Length;
            return true;
        }

        /// <summary>Locates the qty-bound TextBox inside a row's visual tree.</summary>
        private static TextBox? FindQuantityTextBox(DependencyObject root)
        {
            // Depth-first walk; each child is tested before its own descendants, and the first
            // TextBox whose Text binding path is exactly "Quantity" is returned.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is TextBox tb &&
                    tb.GetBindingExpression(TextBox.TextProperty)?.ParentBinding?.Path?.Path == nameof(SaleItem.Quantity))
                    return tb;

                if (FindQuantityTextBox(child) is { } deeper) return deeper;
            }
            return null;
        }

        /// <summary>
        /// Commit-on-length watcher. Once more than 6 digits have been typed
        /// the box is refreshed from its binding, the edit is closed and the
        /// typed text is handed to the callback.
        /// </summary>
        private void KbdQtyBox_TextChanged(object? sender, TextChangedEventArgs e)
        {
            // Ignores text changes that arrive after the keyboard edit has ended.
            if (!_kbdQtyActive || _kbdQtyBox is null) return;
            string t = _kbdQtyBox.Text;
            // Example: "123456" (6 characters) keeps waiting, "1234567" closes the edit, and
            // "12a4567" is long enough but not all digits, so the edit stays open.
            if (t.Length <= 6) return;                  // still accumulating - keep going
            if (!t.All(char.IsDigit)) return;
            // Refresh the box from the binding, then close the edit.
            _kbdQtyBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
            // Copied before EndKeyboardQuantityEdit clears the field.
            var cb = _kbdQtyClosed;
            EndKeyboardQuantityEdit();
            // Moving focus to the grid fires the box's LostKeyboardFocus, which hides the overlay;
            // the edit has already ended, so that handler skips its own end call.
            SalesDataGrid.Focus();
            cb?.Invoke(t);
        }

        /// <summary>
        /// Unhooks the watcher and clears all three fields; a second call only resets fields that
        /// are already cleared.
        /// </summary>
        private void EndKeyboardQuantityEdit()
        {
            if (_kbdQtyBox is not null)
                _kbdQtyBox.TextChanged -= KbdQtyBox_TextChanged;
            _kbdQtyActive = false;
            _kbdQtyBox    = null;
            _kbdQtyClosed = null;
        }

        /// <summary>
        /// Focus on a quantity box selects its text and row, then dims the grid around it.
        /// </summary>
        private void QuantityTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // Auto-select all text when focused
                textBox.SelectAll();

                // Ensure the row is selected
                SelectRowForTextBox(textBox);

                ShowModalOverlay();
                HighlightActiveTextBox(textBox);

                // Update view model focus info (for quantity field at top)
                if (DataContext is SalesScreenViewModel viewModel)
                {
                    // Passes the field name "Quantity" to the view model.
                    viewModel.UpdateFocusedFieldInfo("Quantity");
                }
            }
        }

        /// <summary>
        /// Undoes the focus effects, ends a keyboard edit if this box owned it (the callback is not
        /// invoked on this path), and hides the view model's focused-field display.
        /// </summary>
        private void QuantityTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                HideModalOverlay();
                RemoveHighlightFromTextBox(textBox);

                // Losing focus ends a keyboard quantity edit on this box.
                if (_kbdQtyActive && ReferenceEquals(textBox, _kbdQtyBox))
                    EndKeyboardQuantityEdit();

                // Clear focused field visibility when focus is lost
                if (DataContext is SalesScreenViewModel viewModel)
                {
                    // The price box's lost-focus handler clears the same flag.
                    viewModel.IsFocusedFieldVisible = false;
                }
            }
        }

        private void QuantityTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // kbdLocked is computed before any step changes the edit state.
            if (sender is not TextBox textBox) return;

            // Keyboard-locked edit on this box: it is closed and its caller notified.
            bool kbdLocked = _kbdQtyActive && ReferenceEquals(textBox, _kbdQtyBox);

            // Enter commits the typed quantity, Esc reverts it; both keep the
            // row selected and hand focus back to the DataGrid.
            if (e.Key == Key.Enter)
            {
                // The row's item is captured so the same line can be reselected after focus leaves
                // the box.
                object? rowCtx = textBox.DataContext;

                // Pushes the typed text to Quantity now, so the line already holds the new value
                // when it is reselected and the callback runs.
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                SalesDataGrid.SelectedItem = rowCtx;

                // Enter and Esc hand the callback null, unlike the seven-digit close, which hands
                // it the typed text.
                var cb = kbdLocked ? _kbdQtyClosed : null;
                if (kbdLocked) EndKeyboardQuantityEdit();
                // Moving focus fires LostKeyboardFocus on the box, which removes the overlay and
                // highlight; the edit has already ended, so that handler does not end it again.
                SalesDataGrid.Focus();   // release focus from the row TextBox
                cb?.Invoke(null);

                // Marking the key handled keeps the DataGrid's own Enter handling from also
                // running.
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                object? rowCtx = textBox.DataContext;
                // Esc reloads the box from the bound Quantity, discarding what was typed.
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                SalesDataGrid.SelectedItem = rowCtx;

                var cb = kbdLocked ? _kbdQtyClosed : null;
                if (kbdLocked) EndKeyboardQuantityEdit();
                SalesDataGrid.Focus();
                cb?.Invoke(null);
                e.Handled = true;
            }
        }

        /// <summary>
        /// While the box lacks focus, a click only focuses it and is marked handled, so the grid
        /// does not process it; later clicks pass through and place the caret.
        /// </summary>
        private void QuantityTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBox textBox && !textBox.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                textBox.Focus();
            }
        }

        /// <summary>
        /// Price focus follows the quantity flow, but first reformats the shown number.
        /// </summary>
        private void PriceTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // Normalize the displayed unit price when focused
                if (decimal.TryParse(textBox.Text, out decimal price))
                {
                    // Example: "12.5" becomes "12.50". Text that TryParse cannot read under the
                    // current culture is left as typed. Reformatting before SelectAll makes the
                    // whole new text selected.
                    textBox.Text = price.ToString("F2");
                }

                // Auto-select all text when focused
                textBox.SelectAll();

                // Ensure the row is selected
                SelectRowForTextBox(textBox);

                ShowModalOverlay();
                HighlightActiveTextBox(textBox);

                // Update view model focus info (for price field at top)
                if (DataContext is SalesScreenViewModel viewModel)
                {
                    // Passes the field name "SalePrice" to the view model.
                    viewModel.UpdateFocusedFieldInfo("SalePrice");
                }
            }
        }

        private void PriceTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // Unedited → refresh the text from the binding;
                // otherwise normalize the displayed text.
                if (PriceBoxCommit.Unedited(textBox))
                {
                    // When PriceBoxCommit.Unedited reports true, the box is reloaded from the
                    // bound SalePrice instead of being reformatted.
                    textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                }
                else
                {
                    if (decimal.TryParse(textBox.Text, out decimal price))
                    {
                        // Example: "7" becomes "7.00"; unparsable text stays as typed.
                        textBox.Text = price.ToString("F2");
                    }
                }

                // Overlay, highlight and focused-field flag are cleared the same way as for the
                // quantity box.
                HideModalOverlay();
                RemoveHighlightFromTextBox(textBox);
                if (DataContext is SalesScreenViewModel viewModel)
                {
                    viewModel.IsFocusedFieldVisible = false;
                }
            }
        }

        private void PriceTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // Enter commits the typed price, Esc reverts it; both keep the
                // row selected and hand focus back to the DataGrid.
                if (e.Key == Key.Enter)
                {
                    // Capture the row context before the commit touches anything.
                    object? rowCtx = textBox.DataContext;
                    // The commit is delegated to PriceBoxCommit.Commit; the row context was
                    // captured before this call so the same line can be reselected afterwards.
                    PriceBoxCommit.Commit(textBox);
                    SalesDataGrid.SelectedItem = rowCtx;
                    SalesDataGrid.Focus();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    object? rowCtx = textBox.DataContext;
                    // Esc reloads the box from the bound SalePrice, discarding what was typed.
                    textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                    SalesDataGrid.SelectedItem = rowCtx;
                    SalesDataGrid.Focus();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Same first-click behavior as the quantity box.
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
        /// The single overlay is shared by the quantity and price boxes; the Got/Lost focus
        /// handlers toggle it.
        /// </summary>
        private void ShowModalOverlay()
        {
            ModalOverlay.Visibility = Visibility.Visible;
        }

        private void HideModalOverlay()
        {
            ModalOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Tag stores the box's current Background and is overwritten on each highlight;
        /// RemoveHighlightFromTextBox restores it only when Tag holds a Brush.
        /// </summary>
        private void HighlightActiveTextBox(TextBox textBox)
        {
            // Store original background for restoration
            textBox.Tag = textBox.Background;

            // Highlight the focused TextBox with a white background and a green glow.
            textBox.Background = new SolidColorBrush(Colors.White);
            // Zero ShadowDepth centers the shadow, so it shows as an even glow on all sides.
            var glowEffect = new DropShadowEffect
            {
                Color = Color.FromRgb(34, 197, 94),  // green #22C55E
                BlurRadius = 20,
                ShadowDepth = 0,
                Opacity = 0.8
            };
            textBox.Effect = glowEffect;

            // Keep the overlay active; cut a transparent hole around the active TextBox.
            CreateOverlayCutout(textBox);
        }

        /// <summary>
        /// Restores the background and clears the effect and the overlay clip, leaving the overlay
        /// fully dim until it is hidden.
        /// </summary>
        private void RemoveHighlightFromTextBox(TextBox textBox)
        {
            // Restore original background
            if (textBox.Tag is System.Windows.Media.Brush originalBackground)
            {
                textBox.Background = originalBackground;
            }

            // Remove glow effect
            textBox.Effect = null;

            // Clear cutout holes and restore global overlay dim
            ModalOverlay.Clip = null;
        }

        /// <summary>
        /// The box position is measured relative to the overlay's parent, the grid that also holds
        /// the overlay. A 5000 by 5000 rectangle is clipped with a hole padded 10 px on each side.
        /// Example: a box at (100, 40) sized 80 by 30 gets a hole at (90, 30) sized 100 by 50.
        /// </summary>
        private void CreateOverlayCutout(TextBox textBox)
        {
            try
            {
                // TransformToAncestor throws when the box is not under that parent; the catch then
                // leaves the overlay without a hole.
                var textBoxBounds = textBox.TransformToAncestor((Visual)ModalOverlay.Parent)
                    .Transform(new Point(0, 0));

                // Create a transparent clip area for the focused TextBox
                // The clip hides the overlay for that area, showing the highlighted TextBox
                var clipGeometry = new RectangleGeometry(
                    new Rect(0, 0, 5000, 5000)); // Large area to cover everything

                var cutoutArea = new RectangleGeometry(
                    new Rect(
                        textBoxBounds.X - 10,
                        textBoxBounds.Y - 10,
                        textBox.ActualWidth + 20,
                        textBox.ActualHeight + 20
                    ));

                // Exclude the cutout area from the overlay clip
                var combinedClip = new CombinedGeometry(
                    GeometryCombineMode.Exclude,
                    clipGeometry,
                    cutoutArea);

                // Only one hole exists at a time; setting Clip replaces any earlier one.
                ModalOverlay.Clip = combinedClip;
            }
            catch
            {
                // If cutout fails, continue with regular overlay
            }
        }

        /// <summary>
        /// Select the row containing the TextBox for quantity/price columns
        /// This provides immediate visual feedback that a specific row is being edited
        /// </summary>
        private void SelectRowForTextBox(TextBox textBox)
        {
            // Selects the line bound to the box; a null DataContext leaves the selection as it is,
            // and exceptions are swallowed.
            try
            {
                // Get the sale item from the TextBox's DataContext
                var saleItem = textBox.DataContext;
                if (saleItem != null)
                {
                    // Select this item in the DataGrid
                    SalesDataGrid.SelectedItem = saleItem;
                }
            }
            catch
            {
                // If selection fails, continue without selection
            }
        }

        /// <summary>
        /// Keyboard shortcuts for sales management
        ///  - Delete: Remove selected item from DataGrid
        ///  - Space: Switch between packaging options (when multiple)
        /// </summary>
        private void SalesDataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Delete and Space work only with a sales view model; other keys pass through
            // untouched.
            var viewModel = DataContext as SalesScreenViewModel;
            if (viewModel == null) return;

            // Remove selected item with Delete key
            if (e.Key == Key.Delete)
            {
                // Delete is marked handled only when a line is selected, the key was not typed in a
                // cell box and the command can run; otherwise the key goes on as usual.
                if (viewModel.SelectedItem != null && e.OriginalSource is not TextBox && viewModel.RemoveSelectedItemCommand.CanExecute(null))
                {
                    viewModel.RemoveSelectedItemCommand.Execute(null);
                    e.Handled = true;
                }
            }
            // Switch packaging options with Space key
            else if (e.Key == Key.Space)
            {
                // Space cycles packaging only when packaging is enabled, the selected line has
                // more than one packaging and the command can run; otherwise the key passes on.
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
    }
}
