/*
 * Adds keyboard navigation and error frames to WPF controls through attached properties.
 * DataGridKeyboardNavigationBehavior hooks a grid's PreviewKeyDown when IsEnabled is set, and
 * works out which columns are navigable, caching them per grid. Each key press reads the focused
 * cell's column and finds its place in that list. It then moves selection and keyboard focus to
 * the TextBox inside the target cell, after forcing layout so the row and cell containers exist.
 * FieldErrorBehavior shows or removes a red adorner frame on any FrameworkElement whenever its
 * attached Message becomes non-empty or empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace pos_app.Shared.Behaviors;

/// <summary>
/// Keyboard navigation for a DataGrid, switched on per grid through IsEnabled. The navigable
/// columns are marked with IsNavigable and IsEntryStart.
/// </summary>
public static class DataGridKeyboardNavigationBehavior
{
    /// <summary>
    /// Setting this to true on a DataGrid subscribes the key, Loaded and Unloaded handlers, and
    /// false unsubscribes them. The change callback fires only when the value actually changes, so
    /// handlers are never added twice.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(DataGridKeyboardNavigationBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Set on DataGridColumn objects. If any column of a grid carries it, only the visible columns
    /// so marked are navigable. Otherwise a header-based fallback decides.
    /// </summary>
    public static readonly DependencyProperty IsNavigableProperty =
        DependencyProperty.RegisterAttached(
            "IsNavigable",
            typeof(bool),
            typeof(DataGridKeyboardNavigationBehavior),
            new PropertyMetadata(false));

    // The column an entry row begins on. When a visible column carries it,
    // Up/Down moves and the entry-start focus land there instead of on the
    // first navigable column.
    public static readonly DependencyProperty IsEntryStartProperty =
        DependencyProperty.RegisterAttached(
            "IsEntryStart",
            typeof(bool),
            typeof(DataGridKeyboardNavigationBehavior),
            new PropertyMetadata(false));

    // Navigable column indices per DataGrid. Entries are dropped when the
    // grid unloads or the behavior is switched off.
    private static readonly Dictionary<DataGrid, List<int>> EditableColumnsCache = new();

    public static bool GetIsEnabled(DependencyObject obj)
        => (bool)obj.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject obj, bool value)
        => obj.SetValue(IsEnabledProperty, value);

    public static bool GetIsNavigable(DependencyObject obj)
        => (bool)obj.GetValue(IsNavigableProperty);

    public static void SetIsNavigable(DependencyObject obj, bool value)
        => obj.SetValue(IsNavigableProperty, value);

    public static bool GetIsEntryStart(DependencyObject obj)
        => (bool)obj.GetValue(IsEntryStartProperty);

    public static void SetIsEntryStart(DependencyObject obj, bool value)
        => obj.SetValue(IsEntryStartProperty, value);

    /// <summary>
    /// The ordered navigable columns for a grid, so callers can tell which
    /// cells the arrow/Tab keys may land on.
    /// </summary>
    public static List<int> GetNavigationOrder(DataGrid dataGrid)
    {
        // Always read the live declaration, so a page that changes its
        // columns after load is picked up.
        EditableColumnsCache.Remove(dataGrid);
        // This replaces the cached list the key handlers use, so key handling after this call also
        // sees the current columns.
        return GetEditableColumns(dataGrid);
    }

    /// <summary>
    /// The preferred entry column: the one marked via
    /// <see cref="IsEntryStartProperty"/>, otherwise the first navigable
    /// column, or -1 when there is none.
    /// </summary>
    public static int GetEntryStartColumn(DataGrid dataGrid)
    {
        // An explicit IsEntryStart marker wins over the navigation order, even when that column is
        // not marked IsNavigable.
        int declared = DeclaredEntryStartColumn(dataGrid);
        if (declared >= 0)
            return declared;

        var order = GetNavigationOrder(dataGrid);
        // For example, navigable columns [1, 3, 4] with no marker give 1, and an empty list gives
        // -1.
        return order.Count > 0 ? order[0] : -1;
    }

    /// <summary>
    /// Returns the index in Columns of the first visible column marked IsEntryStart, or -1. Hidden
    /// marked columns are skipped, so the lookup falls through to a later marked one.
    /// </summary>
    private static int DeclaredEntryStartColumn(DataGrid dataGrid)
    {
        for (int i = 0; i < dataGrid.Columns.Count; i++)
        {
            if (GetIsEntryStart(dataGrid.Columns[i]) &&
                dataGrid.Columns[i].Visibility == Visibility.Visible)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Where a move to another row lands: the declared entry start when a
    /// column is marked IsEntryStart, otherwise <paramref name="currentColumn"/>.
    /// </summary>
    public static int RowLandingColumn(DataGrid dataGrid, int currentColumn)
    {
        int declared = DeclaredEntryStartColumn(dataGrid);
        // With no marker, the row move keeps the current column index as is. It is not checked
        // against the navigable list.
        return declared >= 0 ? declared : currentColumn;
    }

    /// <summary>
    /// Puts keyboard focus on a row's entry start, taken from the declared
    /// entry column or the grid's own navigation order.
    /// </summary>
    public static void FocusRowEntryStart(DataGrid dataGrid, int rowIndex)
    {
        if (dataGrid == null) return;
        int start = GetEntryStartColumn(dataGrid);
        // A grid with no entry start and no navigable columns leaves focus where it is.
        if (start < 0) return;
        FocusCell(dataGrid, rowIndex, start);
    }

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid dataGrid) return;

        if ((bool)e.NewValue)
        {
            dataGrid.PreviewKeyDown += OnDataGridKeyDown;
            dataGrid.Loaded += OnDataGridLoaded;
            dataGrid.Unloaded += OnDataGridUnloaded;
        }
        else
        {
            dataGrid.PreviewKeyDown -= OnDataGridKeyDown;
            dataGrid.Loaded -= OnDataGridLoaded;
            dataGrid.Unloaded -= OnDataGridUnloaded;
            // The cached list is dropped here too, so re-enabling rebuilds it from the columns as
            // they are then.
            EditableColumnsCache.Remove(dataGrid);
        }
    }

    private static void OnDataGridLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is DataGrid dataGrid)
        {
            // Loaded can fire again after an unload. Rebuilding each time refills the cache that
            // Unloaded removed.
            BuildEditableColumnsCache(dataGrid);
        }
    }

    private static void OnDataGridUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is DataGrid dataGrid)
        {
            EditableColumnsCache.Remove(dataGrid);
        }
    }

    /// <summary>
    /// PreviewKeyDown tunnels, so this runs before the cell's TextBox and the grid's own key
    /// handling. Setting Handled stops their default caret movement, commit and selection behavior.
    /// </summary>
    private static void OnDataGridKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not DataGrid dataGrid) return;

        var editableColumns = GetEditableColumns(dataGrid);
        // Grids with no navigable columns keep all default key behavior.
        if (editableColumns.Count == 0) return;

        switch (e.Key)
        {
            case Key.Tab:
                // The comparison is exact, so Ctrl+Shift+Tab counts as a forward Tab.
                var shiftPressed = Keyboard.Modifiers == ModifierKeys.Shift;
                HandleTabKey(dataGrid, shiftPressed);
                e.Handled = true;
                break;

            case Key.Enter:
                HandleEnterKey(dataGrid);
                e.Handled = true;
                break;

            // Left moves to the next column in the navigation order and Right to the previous one.
            // This matches columns laid out right to left.
            case Key.Left:
                NavigateToNextCell(dataGrid);
                e.Handled = true;
                break;

            case Key.Right:
                NavigateToPreviousCell(dataGrid);
                e.Handled = true;
                break;

            case Key.Up:
                // On the first row the key is left unhandled, so the grid's default Up behavior
                // runs.
                if (dataGrid.SelectedIndex > 0)
                {
                    NavigateToPreviousRow(dataGrid);
                    e.Handled = true;
                }
                break;

            case Key.Down:
                // Down is always marked handled, even on the last row where no move happens.
                NavigateToNextRow(dataGrid);
                e.Handled = true;
                break;
        }
    }

    private static void HandleTabKey(DataGrid dataGrid, bool shiftPressed)
    {
        if (shiftPressed)
        {
            NavigateToPreviousCell(dataGrid);
        }
        else
        {
            NavigateToNextCell(dataGrid);
        }
    }

    private static void HandleEnterKey(DataGrid dataGrid)
    {
        var editableColumns = GetEditableColumns(dataGrid);
        if (editableColumns.Count == 0) return;

        var lastEditableIndex = editableColumns.Count - 1;
        // If focus is outside any cell, the first navigable column is used as the current one.
        var currentColumn = GetCurrentColumnIndex(dataGrid, editableColumns);
        // A column outside the navigable list gives -1, which never equals the last index, so
        // Enter then moves within the row.
        var currentEditableIndex = editableColumns.IndexOf(currentColumn);

        if (currentEditableIndex == lastEditableIndex)
        {
            var searchBox = FindSearchBox(dataGrid);
            if (searchBox != null)
            {
                searchBox.Focus();
                searchBox.SelectAll();
                return;
            }
        }

        // Reached on any column but the last, or on the last when no search box exists. In that
        // second case it wraps to the next row's first navigable column.
        NavigateToNextCell(dataGrid);
    }

    /// <summary>
    /// Walks up from the grid through its visual ancestors. At each level it searches that
    /// ancestor's whole subtree for a TopBar and then a PurchaseSearchBar holding a TextBox named
    /// SearchBox. The nearest ancestor that yields one wins, and null means none was found up to
    /// the root.
    /// </summary>
    private static TextBox FindSearchBox(DataGrid dataGrid)
    {
        var parent = VisualTreeHelper.GetParent(dataGrid);
        int depth = 0;

        while (parent != null)
        {
            depth++;
            var frameworkElement = parent as FrameworkElement;
            System.Diagnostics.Debug.WriteLine($"[SearchBox] depth={depth}, type={parent.GetType().Name}, name={frameworkElement?.Name}");

            if (parent is FrameworkElement element)
            {
                var topBar = FindChildByName(element, "TopBar");
                if (topBar != null)
                {
                    System.Diagnostics.Debug.WriteLine($"[SearchBox] found TopBar");

                    // FindName looks in the name scope of the bar. The visual search covers a
                    // SearchBox declared in a different name scope, such as inside the bar's own
                    // template.
                    var searchBox = topBar.FindName("SearchBox") as TextBox
                        ?? FindVisualChildByName<TextBox>(topBar, "SearchBox");

                    if (searchBox != null)
                    {
                        System.Diagnostics.Debug.WriteLine($"[SearchBox] found SearchBox via TopBar");
                        return searchBox;
                    }
                }

                var purchaseBar = FindChildByName(element, "PurchaseSearchBar");
                if (purchaseBar != null)
                {
                    var searchBox = purchaseBar.FindName("SearchBox") as TextBox
                        ?? FindVisualChildByName<TextBox>(purchaseBar, "SearchBox");

                    if (searchBox != null)
                    {
                        System.Diagnostics.Debug.WriteLine($"[SearchBox] found SearchBox via PurchaseSearchBar");
                        return searchBox;
                    }
                }
            }

            parent = VisualTreeHelper.GetParent(parent);
        }

        System.Diagnostics.Debug.WriteLine($"[SearchBox] NOT FOUND after {depth} levels");
        return null;
    }

    /// <summary>
    /// Depth-first search in child order, returning the first FrameworkElement of type T with the
    /// given Name, or null.
    /// </summary>
    private static T FindVisualChildByName<T>(DependencyObject parent, string name) where T : FrameworkElement
    {
        var childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T element && element.Name == name)
                return element;

            var result = FindVisualChildByName<T>(child, name);
            if (result != null) return result;
        }
        return null;
    }

    /// <summary>
    /// Same depth-first search as FindVisualChildByName but for any FrameworkElement. The first
    /// match in child order is returned, even when several share the name.
    /// </summary>
    private static FrameworkElement FindChildByName(DependencyObject parent, string name)
    {
        var childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement element && element.Name == name)
                return element;
            var result = FindChildByName(child, name);
            if (result != null) return result;
        }
        return null;
    }

    /// <summary>
    /// Worked example with navigable columns [1, 3, 4]: focus in column 3 is index 1, so it moves
    /// to column 4. From column 4, index 3 equals Count, so it goes to column 1 of the next row. On
    /// the last row nothing moves.
    /// </summary>
    private static void NavigateToNextCell(DataGrid dataGrid)
    {
        var editableColumns = GetEditableColumns(dataGrid);
        if (editableColumns.Count == 0) return;

        // The row comes from SelectedIndex, not from the focused cell. FocusCell keeps the two in
        // step by setting SelectedIndex on every move.
        int currentRow = dataGrid.SelectedIndex;
        var currentColumn = GetCurrentColumnIndex(dataGrid, editableColumns);

        int currentIndex = editableColumns.IndexOf(currentColumn);

        if (currentIndex == -1)
        {
            // When the current column isn't navigable, focus snaps to the first navigable column
            // of the same row instead of moving.
            FocusCell(dataGrid, currentRow, editableColumns[0]);
            return;
        }

        int nextIndex = currentIndex + 1;

        if (nextIndex < editableColumns.Count)
        {
            FocusCell(dataGrid, currentRow, editableColumns[nextIndex]);
        }
        else
        {
            if (currentRow + 1 < dataGrid.Items.Count)
            {
                FocusCell(dataGrid, currentRow + 1, editableColumns[0]);
            }
        }
    }

    /// <summary>
    /// Mirror of NavigateToNextCell. With [1, 3, 4], leaving column 1 goes to column 4 of the row
    /// above, and on row 0 nothing moves.
    /// </summary>
    private static void NavigateToPreviousCell(DataGrid dataGrid)
    {
        var editableColumns = GetEditableColumns(dataGrid);
        if (editableColumns.Count == 0) return;

        int currentRow = dataGrid.SelectedIndex;
        var currentColumn = GetCurrentColumnIndex(dataGrid, editableColumns);

        int currentIndex = editableColumns.IndexOf(currentColumn);

        if (currentIndex == -1)
        {
            // Snapping goes to the first navigable column here too, not the last.
            FocusCell(dataGrid, currentRow, editableColumns[0]);
            return;
        }

        int prevIndex = currentIndex - 1;

        if (prevIndex >= 0)
        {
            FocusCell(dataGrid, currentRow, editableColumns[prevIndex]);
        }
        else
        {
            if (currentRow - 1 >= 0)
            {
                FocusCell(dataGrid, currentRow - 1, editableColumns[editableColumns.Count - 1]);
            }
        }
    }

    /// <summary>
    /// Keeps the column, or jumps to the IsEntryStart column when one is declared. The last row is
    /// a no-op.
    /// </summary>
    private static void NavigateToNextRow(DataGrid dataGrid)
    {
        var editableColumns = GetEditableColumns(dataGrid);
        if (editableColumns.Count == 0) return;

        int currentRow = dataGrid.SelectedIndex;
        var currentColumn = GetCurrentColumnIndex(dataGrid, editableColumns);

        if (currentRow + 1 < dataGrid.Items.Count)
        {
            FocusCell(dataGrid, currentRow + 1, RowLandingColumn(dataGrid, currentColumn));
        }
    }

    private static void NavigateToPreviousRow(DataGrid dataGrid)
    {
        var editableColumns = GetEditableColumns(dataGrid);
        if (editableColumns.Count == 0) return;

        int currentRow = dataGrid.SelectedIndex;
        var currentColumn = GetCurrentColumnIndex(dataGrid, editableColumns);

        if (currentRow - 1 >= 0)
        {
            FocusCell(dataGrid, currentRow - 1, RowLandingColumn(dataGrid, currentColumn));
        }
    }

    /// <summary>
    /// Out-of-range row or column indices are ignored silently.
    /// </summary>
    private static void FocusCell(DataGrid dataGrid, int rowIndex, int columnIndex)
    {
        if (rowIndex < 0 || rowIndex >= dataGrid.Items.Count) return;
        if (columnIndex < 0 || columnIndex >= dataGrid.Columns.Count) return;

        // Selection is set before focus is attempted, so a cell without a TextBox still changes
        // the selected row while keyboard focus stays put.
        dataGrid.SelectedIndex = rowIndex;
        dataGrid.ScrollIntoView(dataGrid.Items[rowIndex]);
        // Forces the scrolled-in row to be generated now. Under row virtualization
        // ContainerFromIndex would return null until the next layout pass.
        dataGrid.UpdateLayout();

        var row = dataGrid.ItemContainerGenerator.ContainerFromIndex(rowIndex) as DataGridRow;
        if (row == null) return;

        var cell = GetCell(dataGrid, row, columnIndex);
        if (cell == null) return;

        // Only the first TextBox found depth-first inside the cell receives focus. SelectAll makes
        // typing replace the old value.
        var textBox = FindVisualChild<TextBox>(cell);
        if (textBox != null)
        {
            textBox.Focus();
            textBox.SelectAll();
        }
    }

    /// <summary>
    /// Returns the index in Columns of the cell that holds keyboard focus, the same kind of
    /// index callers compare it with. Focus outside any cell falls back to
    /// the first navigable column.
    /// </summary>
    private static int GetCurrentColumnIndex(DataGrid dataGrid, List<int> editableColumns)
    {
        var focusedElement = Keyboard.FocusedElement as DependencyObject;

        if (focusedElement == null)
        {
            return editableColumns.FirstOrDefault();
        }

        var cell = FindParent<DataGridCell>(focusedElement);
        if (cell?.Column != null)
        {
            var headerDebug = cell.Column.Header?.ToString();
            System.Diagnostics.Debug.WriteLine($"[GetCurrentColumnIndex] header='{headerDebug}', index={dataGrid.Columns.IndexOf(cell.Column)}");
            return dataGrid.Columns.IndexOf(cell.Column);
        }

        return editableColumns.FirstOrDefault();
    }

    /// <summary>
    /// Collects indices into Columns. A marked column that is hidden still counts toward
    /// anyNavigable, so hiding every marked column yields an empty list rather than the fallback.
    /// </summary>
    private static void BuildEditableColumnsCache(DataGrid dataGrid)
    {
        var editableIndices = new List<int>();
        bool anyNavigable = false;

        for (int i = 0; i < dataGrid.Columns.Count; i++)
        {
            if (GetIsNavigable(dataGrid.Columns[i]))
            {
                anyNavigable = true;
                if (dataGrid.Columns[i].Visibility == Visibility.Visible)
                {
                    editableIndices.Add(i);
                }
            }
        }

        if (anyNavigable)
        {
            EditableColumnsCache[dataGrid] = editableIndices;
            return;
        }

        // Fallback for pages that don't set IsNavigable:
        // include template columns, exclude known non-navigable headers
        var nonEditableHeaders = new[] { "#", "الترقيم", "الباركود", "اسم المنتج", "الربح", "حذف", "" };
        for (int i = 0; i < dataGrid.Columns.Count; i++)
        {
            var col = dataGrid.Columns[i];
            // A null header becomes an empty string and is then matched like any other text in the
            // list.
            var header = col.Header?.ToString() ?? "";
            // In fallback mode only DataGridTemplateColumn instances qualify, and column
            // visibility is not checked.
            if (!nonEditableHeaders.Contains(header) &&
                col is DataGridTemplateColumn)
            {
                editableIndices.Add(i);
            }
        }

        EditableColumnsCache[dataGrid] = editableIndices;
    }

    private static List<int> GetEditableColumns(DataGrid dataGrid)
    {
        if (!EditableColumnsCache.TryGetValue(dataGrid, out var list))
        {
            BuildEditableColumnsCache(dataGrid);
            // BuildEditableColumnsCache always stores an entry, so the default here only covers an
            // unexpected miss.
            list = EditableColumnsCache.GetValueOrDefault(dataGrid, new List<int>());
        }

        return list;
    }

    private static DataGridCell GetCell(DataGrid dataGrid, DataGridRow row, int columnIndex)
    {
        if (row == null) return null;

        // The cells presenter lives in the row template, which may not be applied yet on a freshly
        // generated row. Hence the retry after UpdateLayout.
        var presenter = FindVisualChild<DataGridCellsPresenter>(row);

        if (presenter == null)
        {
            dataGrid.UpdateLayout();
            presenter = FindVisualChild<DataGridCellsPresenter>(row);
        }

        if (presenter != null)
        {
            if (presenter.ItemContainerGenerator.ContainerFromIndex(columnIndex) is DataGridCell cell)
                return cell;

            // Column virtualization can leave the target cell unrealized. Scrolling the column
            // into view and updating layout generates it before the second lookup.
            dataGrid.ScrollIntoView(row, dataGrid.Columns[columnIndex]);
            dataGrid.UpdateLayout();

            if (presenter.ItemContainerGenerator.ContainerFromIndex(columnIndex) is DataGridCell cell2)
                return cell2;
        }

        return null;
    }

    /// <summary>
    /// Depth-first, returning the first descendant of type T. Children are searched before later
    /// siblings, so a nested match can come first.
    /// </summary>
    private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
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
    /// Walks only visual parents, starting above the given element.
    /// </summary>
    private static T FindParent<T>(DependencyObject child) where T : DependencyObject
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
}

/// <summary>
/// Draws a red frame over a field while its attached Message is non-empty. The frame is an adorner
/// kept in a private attached property, whose presence is what IsFramed reports.
/// </summary>
public static class FieldErrorBehavior
{
    // Red. Change here to restyle all.
    public static readonly System.Windows.Media.Color ErrorColor = System.Windows.Media.Color.FromRgb(220, 38, 38);
    /// <summary>
    /// Initialized after ErrorColor because static field initializers run in textual order, so
    /// MakePen reads the color already set.
    /// </summary>
    private static readonly System.Windows.Media.Pen FramePen = MakePen();

    /// <summary>
    /// Set on any FrameworkElement. A null or empty string clears the frame and any other text
    /// shows it; the text itself is not displayed.
    /// </summary>
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.RegisterAttached(
            "Message",
            typeof(string),
            typeof(FieldErrorBehavior),
            new PropertyMetadata(string.Empty, OnMessageChanged));

    // The adorner is stored in an attached property on the field rather than
    // in a static table, so it lives and dies with the field.
    private static readonly DependencyProperty FrameProperty =
        DependencyProperty.RegisterAttached(
            "Frame",
            typeof(FrameAdorner),
            typeof(FieldErrorBehavior),
            new PropertyMetadata(null));

    public static string GetMessage(DependencyObject element)
        => (string)element.GetValue(MessageProperty);

    public static void SetMessage(DependencyObject element, string value)
        => element.SetValue(MessageProperty, value);

    internal static bool IsFramed(DependencyObject element)
        => element.GetValue(FrameProperty) is FrameAdorner;

    private static void OnMessageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
            return;

        var show = !string.IsNullOrEmpty(e.NewValue as string);
        // Only a switch between empty and non-empty does any work. Changing one error message to
        // another leaves the existing frame alone.
        if (show == IsFramed(element))
            return; // no alloc, no adorner churn, no red→red flicker.

        if (show)
            Attach(element);
        else
            Detach(element);
    }

    private static void Attach(FrameworkElement field)
    {
        // GetAdornerLayer searches the field's visual ancestors, so it is null until the field is
        // in a tree that has an adorner layer.
        var layer = AdornerLayer.GetAdornerLayer(field);
        if (layer is null)
        {
            // A field validated before it has entered the visual tree
            // (for example before its page is shown) has no layer yet; retry
            // once it loads.
            field.Loaded -= OnFieldLoaded;
            // Removing first keeps repeated attempts before load from stacking several Loaded
            // handlers.
            field.Loaded += OnFieldLoaded;
            return;
        }

        // The adorner starts with the field's current visibility, so a field attached while hidden
        // gets no frame until it appears.
        var adorner = new FrameAdorner(field)
        {
            Visibility = field.IsVisible ? Visibility.Visible : Visibility.Collapsed
        };

        // The frame property is stored before the layer add, so IsFramed already reports true by
        // then.
        field.SetValue(FrameProperty, adorner);
        field.IsVisibleChanged += OnFieldVisibleChanged;
        layer.Add(adorner);
    }

    private static void Detach(FrameworkElement field)
    {
        // Removing a pending Loaded retry means a message cleared before the field loads never
        // produces a frame.
        field.Loaded -= OnFieldLoaded;

        if (field.GetValue(FrameProperty) is not FrameAdorner adorner)
            return;

        field.IsVisibleChanged -= OnFieldVisibleChanged;
        field.ClearValue(FrameProperty);

        // Removal goes through the adorner's actual parent layer instead of calling
        // GetAdornerLayer again, which could return a different layer or null after the field has
        // moved or left the tree.
        if (VisualTreeHelper.GetParent(adorner) is AdornerLayer layer)
            layer.Remove(adorner);
    }

    private static void OnFieldLoaded(object sender, RoutedEventArgs e)
    {
        var field = (FrameworkElement)sender;
        field.Loaded -= OnFieldLoaded;
        // The message is re-read because it may have changed since the retry was scheduled, and
        // IsFramed avoids adding a second adorner.
        if (!string.IsNullOrEmpty(GetMessage(field)) && !IsFramed(field))
            Attach(field);
    }

    /// <summary>
    /// Keeps the frame collapsed while the field is hidden, for example on an inactive tab.
    /// </summary>
    private static void OnFieldVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (((DependencyObject)sender).GetValue(FrameProperty) is FrameAdorner adorner)
            adorner.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
    }

    private static Pen MakePen()
    {
        var brush = new SolidColorBrush(ErrorColor);
        // Frozen brushes and pens are immutable and can be shared by every adorner and across
        // threads without change tracking.
        brush.Freeze();
        var pen = new Pen(brush, 2);
        pen.Freeze();
        return pen;
    }

    // RenderSize of the adorned element is the same box the adorner layer is
    // sized to, so the stroke lands exactly on its outline.
    private sealed class FrameAdorner : Adorner
    {
        /// <summary>
        /// The adorner ignores hit testing and focus, so clicks and keyboard focus still reach the
        /// field under the frame.
        /// </summary>
        public FrameAdorner(UIElement adorned) : base(adorned)
        {
            IsHitTestVisible = false;
            Focusable = false;
            SnapsToDevicePixels = true;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // The rectangle is inset by half the 2-pixel pen width, so the stroke covers the outer
            // edge exactly. A 100 by 30 field gives Rect(1, 1, 98, 28), with the stroke spanning 0
            // to 100 and 0 to 30. Math.Max keeps sizes below 2 from producing a negative width,
            // which Rect rejects.
            var size = AdornedElement.RenderSize;

            drawingContext.DrawRectangle(
                null,
                FramePen,
                new Rect(
                    1,
                    1,
                    Math.Max(0, size.Width - 2),
                    Math.Max(0, size.Height - 2)));
        }
    }
}
