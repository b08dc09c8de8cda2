/*
 * Keeps the purchase-item grid in step with the screen view model. When rows are added, it scrolls
 * to the last new one and, once the grid has laid out, focuses that row's entry start. When the
 * view model asks to show a merged line, it scrolls to that line and selects it. Typing, or ending
 * a cell edit, clears the view model's duplicate alert. F9 in one column's text box moves focus to
 * a search box found inside an ancestor's "TopBar" element. One field holds the view model whose
 * scroll event is subscribed, so a new data context moves that subscription instead of adding
 * another.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Shared.Behaviors;

namespace pos_app.Screens.Purchases.Components;

public partial class PurchaseProductsTable : UserControl
{
    /// <summary>
    /// Holds the view model whose ScrollToItemRequested event is subscribed. It is also read for
    /// IsBulkLoading, so it must follow DataContext changes.
    /// </summary>
    private PurchaseInvoiceScreenViewModel? _scrollVm;

    public PurchaseProductsTable()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Only an ItemsSource that raises change notifications is watched; a plain list gets no
        // auto-scroll or auto-focus of new rows.
        if (PurchaseItemsDataGrid.ItemsSource is System.Collections.Specialized.INotifyCollectionChanged observableCollection)
        {
            observableCollection.CollectionChanged += OnItemsCollectionChanged;
        }
        
        // Handle F9 key to open product selector from total column
        PurchaseItemsDataGrid.PreviewKeyDown += OnDataGridPreviewKeyDown;

        // Smart duplicate alert: clear stale alert as soon as the user starts
        // typing a new code into the bottom-row product column.
        PurchaseItemsDataGrid.PreviewTextInput += (_, _) => ClearDuplicateAlert();
        PurchaseItemsDataGrid.CellEditEnding   += (_, _) => ClearDuplicateAlert();

        // Wire scroll-to-row request — raised by ViewModel after a merge so the
        // user immediately sees where added quantities were accumulated.
        HookScrollRequest(DataContext as PurchaseInvoiceScreenViewModel);
        // Removing before adding keeps a single handler when Loaded fires more than once, as it
        // does each time the control is reattached to the tree.
        DataContextChanged -= OnDataContextChangedForScroll;
        DataContextChanged += OnDataContextChangedForScroll;
    }

    private void ClearDuplicateAlert()
    {
        if (DataContext is PurchaseInvoiceScreenViewModel vm)
            vm.ClearDuplicateAlert();
    }

    private void HookScrollRequest(PurchaseInvoiceScreenViewModel? vm)
    {
        // Detaches from the previous view model first, so a replaced DataContext can no longer
        // scroll or select rows here.
        if (_scrollVm != null)
            _scrollVm.ScrollToItemRequested -= OnScrollToItemRequested;

        _scrollVm = vm;

        if (_scrollVm != null)
            _scrollVm.ScrollToItemRequested += OnScrollToItemRequested;
    }

    private void OnDataContextChangedForScroll(object sender, DependencyPropertyChangedEventArgs e)
    {
        HookScrollRequest(e.NewValue as PurchaseInvoiceScreenViewModel);
    }

    private void OnScrollToItemRequested(object? sender, PurchaseInvoiceItemViewModel item)
    {
        if (item == null) return;

        // Dispatch at Background so the DataGrid has finished rebinding after a
        // merge (which changes Count and totals) before we call ScrollIntoView.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            try
            {
                PurchaseItemsDataGrid.ScrollIntoView(item);
                PurchaseItemsDataGrid.SelectedItem = item;
            }
            catch { /* ignore if item is no longer in the grid */ }
        });
    }

    private void OnDataGridPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only F9 is handled; every other key passes to the grid unchanged.
        if (e.Key != Key.F9) return;

        if (e.OriginalSource is not TextBox txt) return;
        // Pushes the text box's typed value to its bound source before focus leaves the cell, so
        // the edit is not lost.
        txt.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        var cell = FindParent<DataGridCell>(txt);
        var header = cell?.Column?.Header?.ToString();
        // Matches the column by its header text, so changing that header string in the markup
        // stops this shortcut from firing.
        if (header != "الإجمالي") return;

        var searchBox = FindSearchBoxInTopBar();
        if (searchBox != null)
        {
            // Focus moves at Input priority, after the current key event has finished routing.
            // Marking the event handled stops the grid from also acting on F9. If no search box is
            // found, the key stays unhandled.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
            {
                searchBox.Focus();
                searchBox.SelectAll();
            });
            e.Handled = true;
        }
    }

    /// <summary>
    /// Finds the first ancestor of the given type in the visual tree.
    /// </summary>
    /// <returns>The ancestor, or <see langword="null"/> if none exists.</returns>
    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        // Starts from the parent, so the child itself is never returned even when it is already a
        // T.
        var parent = VisualTreeHelper.GetParent(child);
        while (parent != null)
        {
            if (parent is T typed) return typed;
            parent = VisualTreeHelper.GetParent(parent);
        }
        return null;
    }


    private TextBox? FindSearchBoxInTopBar()
    {
        // Walk up the visual tree to find the window
        var parent = VisualTreeHelper.GetParent(this);
        // Each ancestor is searched downward for a "TopBar" element. The nearest ancestor that
        // contains one wins, and the walk can climb to the root of the tree.
        while (parent != null)
        {
            if (parent is FrameworkElement fe)
            {
                // Find TopBar by name in the visual tree
                var topBar = FindChildByName(fe, "TopBar");
                if (topBar != null)
                {
                    // Try FindName which looks up names in the element tree
                    var searchBox = topBar.FindName("SearchBox") as TextBox;
                    if (searchBox != null) return searchBox;
                    
                    // Fallback: search visual tree
                    searchBox = FindVisualChild<TextBox>(topBar, "SearchBox");
                    if (searchBox != null) return searchBox;
                }
            }
            parent = VisualTreeHelper.GetParent(parent);
        }
        return null;
    }

    /// <summary>
    /// Depth-first pre-order search: each child is checked before its descendants, and an earlier
    /// sibling's whole subtree is searched before a later sibling.
    /// </summary>
    private static FrameworkElement? FindChildByName(DependencyObject parent, string name)
    {
        int childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement fe && fe.Name == name)
                return fe;
            var found = FindChildByName(child, name);
            if (found != null) return found;
        }
        return null;
    }

    private void OnItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Don't scroll during bulk operations (paste/undo)
        if (_scrollVm?.IsBulkLoading ?? false)
            return;

        // Only Add is acted on, so removes, resets and replacements leave the view where it is.
        // When several items arrive in one event, the last one is used.
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null)
        {
            var newItem = e.NewItems[e.NewItems.Count - 1];
            if (newItem != null)
            {
                PurchaseItemsDataGrid.ScrollIntoView(newItem);
                // Auto-focus the entry start of the new row for sequential entry
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
                {
                    FocusEntryStartInLastRow();
                });
            }
        }
    }

    private void FocusEntryStartInLastRow()
    {
        // Targets the last row index, which is the added row when items are appended at the end.
        DataGridKeyboardNavigationBehavior.FocusRowEntryStart(PurchaseItemsDataGrid, PurchaseItemsDataGrid.Items.Count -1);
    }

    private void SalePriceTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Rewrites a parseable value with two decimals, so "12.5" becomes "12.50". Text that does
        // not parse is left as typed.
        if (sender is TextBox textBox && decimal.TryParse(textBox.Text, out decimal val))
        {
            textBox.Text = val.ToString("F2");
        }
    }

    private void SalePriceTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox textBox && decimal.TryParse(textBox.Text, out decimal val))
        {
            textBox.Text = val.ToString("F2");
        }
    }

    // Finds the sale-price TextBox in the same panel as the button and focuses it directly.
    private void SaveSalePriceButton_Click(object sender, RoutedEventArgs e)
    {
        // Acts only when the button's direct parent is a Grid. The first TextBox among its
        // children gets focus and any later ones are ignored.
        if (sender is not Button btn || btn.Parent is not Grid panel) return;
        foreach (var child in panel.Children)
        {
            if (child is TextBox tb) { tb.Focus(); break; }
        }
    }

    private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent == null) return null;

        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T t)
                return t;
            var childResult = FindVisualChild<T>(child);
            if (childResult != null)
                return childResult;
        }

        return null;
    }

    /// <summary>
    /// Uses the same depth-first order as FindChildByName, but a match must also be of type T.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? parent, string name) where T : FrameworkElement
    {
        if (parent == null) return null;

        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T t && t.Name == name)
                return t;
            var childResult = FindVisualChild<T>(child, name);
            if (childResult != null)
                return childResult;
        }

        return null;
    }
}
