/*
 * Wires keyboard and scroll behavior onto the purchase-return items grid once the control has
 * loaded. OnLoaded subscribes to the grid's item collection, its key and edit events, and the view
 * model's ScrollToItemRequested event, which is tracked in _scrollVm so it can move when
 * DataContext changes. Adding rows scrolls to the last added one and then, at Background priority,
 * focuses the text box in the fifth cell of the last row. Enter in the column whose header equals
 * the literal below commits the edit and walks up the visual tree to an element named TopBar,
 * whose SearchBox gets focus. The helper searches walk the visual tree depth-first and return the
 * first match.
 */
using pos_app.Screens.PurchaseReturns.ViewModels;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace pos_app.Screens.PurchaseReturns.Components;

public partial class PurchaseReturnProductsTable : UserControl
{
    /// <summary>
    /// View model whose ScrollToItemRequested currently holds this control's handler;
    /// HookScrollRequest uses it to unsubscribe before attaching to another one, and it is null
    /// when nothing is attached.
    /// </summary>
    private PurchaseReturnInvoiceScreenViewModel? _scrollVm;

    public PurchaseReturnProductsTable()
    {
        InitializeComponent();
        // Handlers are attached on Loaded rather than here, by which point the ItemsSource and
        // DataContext bindings have had a chance to resolve.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Only a source that raises collection notifications is watched, such as an
        // ObservableCollection; with any other source, added rows get no auto-scroll or focus.
        if (PurchaseItemsDataGrid.ItemsSource is System.Collections.Specialized.INotifyCollectionChanged collection)
        {
            collection.CollectionChanged += OnItemsCollectionChanged;
        }

        // Keyboard navigation: Enter in the total column moves to search bar
        PurchaseItemsDataGrid.PreviewKeyDown += OnDataGridPreviewKeyDown;

        // Clear duplicate alert when user edits a row
        PurchaseItemsDataGrid.CellEditEnding += (_, _) =>
        {
            (DataContext as PurchaseReturnInvoiceScreenViewModel)?.ClearDuplicateAlert();
        };

        // Hook scroll-to-item event from VM
        HookScrollRequest(DataContext as PurchaseReturnInvoiceScreenViewModel);
        // Removing before adding keeps a single DataContextChanged subscription even when Loaded
        // fires more than once.
        DataContextChanged -= OnDataContextChangedForScroll;
        DataContextChanged += OnDataContextChangedForScroll;
    }

    /// <summary>
    /// Moves the ScrollToItemRequested subscription from the previous view model to vm; passing
    /// null only detaches, so at most one view model drives scrolling.
    /// </summary>
    private void HookScrollRequest(PurchaseReturnInvoiceScreenViewModel? vm)
    {
        if (_scrollVm != null)
            _scrollVm.ScrollToItemRequested -= OnScrollToItemRequested;

        _scrollVm = vm;

        if (_scrollVm != null)
            _scrollVm.ScrollToItemRequested += OnScrollToItemRequested;
    }

    private void OnDataContextChangedForScroll(object sender, DependencyPropertyChangedEventArgs e)
    {
        HookScrollRequest(e.NewValue as PurchaseReturnInvoiceScreenViewModel);
    }

    private void OnScrollToItemRequested(object? sender, PurchaseReturnInvoiceItemViewModel item)
    {
        if (item == null) return;
        // Deferred to Background priority so the row container exists before scrolling and
        // selecting; any exception from these two calls is ignored.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            try
            {
                PurchaseItemsDataGrid.ScrollIntoView(item);
                PurchaseItemsDataGrid.SelectedItem = item;
            }
            catch { }
        });
    }

    private void OnDataGridPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;

        // Enter is acted on only when it comes from a TextBox inside the grid; Enter from other
        // sources passes through untouched.
        if (e.OriginalSource is not TextBox txt) return;

        // Commits the typed text to the bound source; this runs for Enter in every cell text box,
        // not only in the column checked next.
        var be = txt.GetBindingExpression(TextBox.TextProperty);
        be?.UpdateSource();

        var cell = FindParent<DataGridCell>(txt);
        // Only the cell whose column header text equals this literal continues; in any other
        // column the grid keeps its default Enter behavior after the source update above.
        if (cell?.Column?.Header?.ToString() != "الإجمالي") return;

        var searchBox = FindSearchBoxInTopBar();
        if (searchBox == null) return;

        // Queued at Input priority so the focus change runs after the current key event has been
        // processed.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            searchBox.Focus();
            searchBox.SelectAll();
        });

        // Marked handled so the grid does not also act on this Enter.
        e.Handled = true;
    }

    /// <summary>
    /// Walks visual parents upward from child and returns the nearest one of type T, or null once
    /// the root is passed.
    /// </summary>
    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        var parent = VisualTreeHelper.GetParent(child);
        while (parent != null)
        {
            if (parent is T result)
                return result;
            parent = VisualTreeHelper.GetParent(parent);
        }
        return null;
    }

    /// <summary>
    /// At each ancestor, searches that ancestor's whole subtree for an element named TopBar, so the
    /// bar may sit in a sibling branch rather than above this control. The first ancestor whose
    /// subtree holds a TopBar with a SearchBox wins.
    /// </summary>
    private TextBox? FindSearchBoxInTopBar()
    {
        var parent = VisualTreeHelper.GetParent(this);
        while (parent != null)
        {
            if (parent is FrameworkElement fe)
            {
                // Look for named TopBar, then its SearchBox
                var topBar = FindChildByName(fe, "TopBar");
                if (topBar != null)
                {
                    // FindName looks in TopBar's own namescope; the search of the visual tree by
                    // name is the fallback.
                    var searchBox = topBar.FindName("SearchBox") as TextBox
                                 ?? FindVisualChild<TextBox>(topBar, "SearchBox");
                    if (searchBox != null)
                        return searchBox;
                }
            }
            parent = VisualTreeHelper.GetParent(parent);
        }
        return null;
    }

    /// <summary>
    /// Depth-first, pre-order search below parent; parent itself is never tested.
    /// </summary>
    private static FrameworkElement? FindChildByName(DependencyObject parent, string name)
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement fe && fe.Name == name)
                return fe;

            var found = FindChildByName(child, name);
            if (found != null)
                return found;
        }
        return null;
    }

    private void OnItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null)
        {
            // For Add, the last of the added items is used, so a batch add scrolls to its final
            // item.
            var newItem = e.NewItems[e.NewItems.Count - 1];
            if (newItem != null)
            {
                // Scroll the new row into view
                PurchaseItemsDataGrid.ScrollIntoView(newItem);

                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    () => FocusQuantityInLastRow());
            }
        }
    }

    /// <summary>
    /// Always targets the grid's last row rather than the added item's index, so an insert in the
    /// middle still focuses the last row.
    /// </summary>
    private void FocusQuantityInLastRow()
    {
        int lastRowIndex = PurchaseItemsDataGrid.Items.Count - 1;
        if (lastRowIndex < 0) return;

        // Forces layout so ContainerFromIndex can return a generated row instead of null.
        PurchaseItemsDataGrid.UpdateLayout();

        var row = PurchaseItemsDataGrid.ItemContainerGenerator.ContainerFromIndex(lastRowIndex) as DataGridRow;
        if (row == null) return;

        var cellsPresenter = FindVisualChild<DataGridCellsPresenter>(row);
        if (cellsPresenter == null) return;

        // Column 4 = Quantity
        var cell = cellsPresenter.ItemContainerGenerator.ContainerFromIndex(4) as DataGridCell;

        // A null cell means the column has not been generated yet; scrolling to the row and column
        // and then re-running layout gives a second attempt.
        if (cell == null)
        {
            // Scroll horizontally so the Quantity column is visible
            PurchaseItemsDataGrid.ScrollIntoView(PurchaseItemsDataGrid.Items[lastRowIndex],
                PurchaseItemsDataGrid.Columns[4]);
            PurchaseItemsDataGrid.UpdateLayout();
            cell = cellsPresenter.ItemContainerGenerator.ContainerFromIndex(4) as DataGridCell;
        }

        if (cell != null)
        {
            var textBox = FindVisualChild<TextBox>(cell);
            if (textBox != null)
            {
                textBox.Focus();
                textBox.SelectAll();
            }
        }
    }

    private void SalePriceTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Reformats parseable text to two decimals, e.g. 12.5 becomes 12.50; text that does not
        // parse is left as typed. Parsing uses the current culture.
        if (sender is TextBox tb &&
            decimal.TryParse(tb.Text, out decimal val))
            tb.Text = val.ToString("F2");
    }

    /// <summary>
    /// Applies the same reformatting on exit, so the shown value stays at two decimals after
    /// editing.
    /// </summary>
    private void SalePriceTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox tb &&
            decimal.TryParse(tb.Text, out decimal val))
            tb.Text = val.ToString("F2");
    }

    /// <summary>
    /// Depth-first search returning the first descendant of type T, or null for a null parent or
    /// when nothing matches.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent == null) return null;

        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T result)
                return result;

            var found = FindVisualChild<T>(child);
            if (found != null)
                return found;
        }
        return null;
    }

    /// <summary>
    /// يجد عنصر بالاسم المحدد داخل الشجرة المرئية
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? parent, string name) where T : FrameworkElement
    {
        // Same depth-first order as the unnamed overload, but a node counts only when both its
        // type and its Name match.
        if (parent == null) return null;

        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T fe && fe.Name == name)
                return fe;

            var found = FindVisualChild<T>(child, name);
            if (found != null)
                return found;
        }
        return null;
    }
}
