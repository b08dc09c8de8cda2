/*
 * Shows a quick-pick menu whose view model switches between a category view and a five-column
 * product grid, and turns keyboard and mouse input into view-model calls. The constructor starts
 * the product load at once, or shows a supplied list instead. It keeps the window transparent
 * until the load ends or 600 ms pass. Enter and clicks on a card go to HandleProductCardClick.
 * Escape, and clicks away from a card, first cancel any pending product or category move. Arrow
 * keys change SelectedIndex, which the list box binds to.
 */
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using pos_app.Shared.Base;

namespace pos_app.Shared.Components;

/// <summary>
/// Quick Menu Dialog - 5 products per row.
/// </summary>
public partial class QuickMenuDialog : BaseResponsiveDialog
{
    private readonly QuickMenuDialogViewModel _viewModel;
    /// <summary>
    /// Kept so that OnDialogInitialized can wait on the same load the constructor started.
    /// </summary>
    private readonly Task _loadTask;

    public Models.Product? SelectedProduct { get; internal set; }

    public QuickMenuDialog() : this(null) { }

    internal QuickMenuDialog(IReadOnlyList<Models.Product>? preloaded)
    {
        InitializeComponent();
        _viewModel = new QuickMenuDialogViewModel(this);
        DataContext = _viewModel;
        _loadTask = preloaded == null
            ? _viewModel.LoadProductsAsync()
            : _viewModel.ShowPreloadedForTest(preloaded);
        // Stay hidden until the load finishes or 600ms elapse, whichever is
        // first, then fade in.
        Opacity = 0;
    }

    /// <summary>
    /// Waiting for whichever finishes first limits the blank time to 600 ms. The second await then
    /// selects and focuses the first product only once the list is filled and the products view is
    /// showing.
    /// </summary>
    protected override async void OnDialogInitialized()
    {
        base.OnDialogInitialized();
        await Task.WhenAny(_loadTask, Task.Delay(600));
        BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(110)));
        await _loadTask;
        if (_viewModel.IsProductsLevel && _viewModel.Products.Count > 0)
        {
            _viewModel.SelectedIndex = 0;
            ProductsListBox.Focus();
        }
    }

    internal void FocusProductsList()
    {
        // Posted at Input priority so it runs after queued binding, layout and render work, when
        // the list box can take focus.
        Dispatcher.BeginInvoke(() =>
        {
            if (_viewModel.Products.Count > 0)
            {
                _viewModel.SelectedIndex = 0;
            }
            ProductsListBox.Focus();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    protected override void OnEscapePressed()
    {
        // An active move takes Escape first, so one press cancels the move and a second press
        // reaches the base dialog's handling.
        if (_viewModel.IsMoveModeActive)
        {
            _viewModel.CancelMove();
            return;
        }
        base.OnEscapePressed();
    }

    private void ProductsListBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ignore navigation while the user is typing in a search box.
        if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox) return;

        var currentIndex = ProductsListBox.SelectedIndex;
        var totalItems = _viewModel.Products.Count;

        // With no products, no key is handled here, and the list box keeps its own key handling.
        if (totalItems == 0) return;

        var columnsPerRow = CalculateColumnsPerRow();
        var nextIndex = currentIndex;
        bool handled = false;

        switch (e.Key)
        {
            case Key.Enter:
                if (currentIndex >= 0 && currentIndex < totalItems)
                {
                    SelectCurrentProduct();
                    handled = true;
                }
                break;
            case Key.Right:
                nextIndex = Math.Max(0, currentIndex - 1);
                handled = true;
                break;
            case Key.Left:
                nextIndex = Math.Min(totalItems - 1, currentIndex + 1);
                handled = true;
                break;
            case Key.Up:
                nextIndex = currentIndex - columnsPerRow;
                if (nextIndex < 0)
                {
                    nextIndex = currentIndex; // Stay at top
                }
                handled = true;
                break;
            case Key.Down:
                // If there is no item straight below, Down jumps to the last item when a later,
                // shorter row exists, and otherwise stays put. With 12 items in rows of 5, index 8
                // goes to 11 and index 11 stays.
                nextIndex = currentIndex + columnsPerRow;
                if (nextIndex >= totalItems)
                {
                    var currentRow = currentIndex / columnsPerRow;
                    var lastRow = (totalItems - 1) / columnsPerRow;
                    nextIndex = currentRow < lastRow ? totalItems - 1 : currentIndex;
                }
                handled = true;
                break;
            case Key.Home:
                nextIndex = 0;
                handled = true;
                break;
            case Key.End:
                nextIndex = totalItems - 1;
                handled = true;
                break;
            case Key.Back:
                // Backspace returns to the categories when a back step exists.
                if (_viewModel.ShowBackButton)
                {
                    _viewModel.BackToCategories();
                    handled = true;
                }
                break;
        }

        // Recognised keys are always marked handled. The index only changes when it actually moves
        // and stays within 0 to Count - 1, so Up on the top row, or Home at index 0, does nothing.
        if (handled)
        {
            e.Handled = true;
            if (nextIndex != currentIndex && nextIndex >= 0 && nextIndex < totalItems)
            {
                _viewModel.SelectedIndex = nextIndex;
                ScrollToSelectedItem();
            }
        }
    }

    /// <summary>
    /// This must match the Columns value of the products grid, or Up and Down will land on the
    /// wrong item.
    /// </summary>
    private int CalculateColumnsPerRow() => 5;

    private void ScrollToSelectedItem()
    {
        if (ProductsListBox.SelectedItem != null)
        {
            ProductsListBox.ScrollIntoView(ProductsListBox.SelectedItem);
        }
    }

    private void SelectCurrentProduct()
    {
        if (_viewModel.SelectedIndex >= 0 && _viewModel.SelectedIndex < _viewModel.Products.Count)
        {
            var product = _viewModel.Products[_viewModel.SelectedIndex];
            _viewModel.HandleProductCardClick(product);
        }
    }

    private void ProductCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border border && border.DataContext is Models.Product product)
        {
            _viewModel.HandleProductCardClick(product);
            e.Handled = true;
        }
    }

    private void ProductsListBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // While a product move is in progress, a click that does not land on a
        // product item cancels the move.
        if (_viewModel.MovingProduct == null) return;
        // Card clicks set Handled and do not reach this handler. The ancestor walk treats item
        // space outside a card border as still on a product, while padding or the scroll bar finds
        // no item.
        if (e.OriginalSource is not DependencyObject hit || FindAncestor<ListBoxItem>(hit) == null)
        {
            _viewModel.CancelMove();
        }
    }

    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T match) return match;
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }

    private void ProductsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ScrollToSelectedItem();
    }

    private static QuickMenuCategoryCard? CategoryCardFrom(object source)
    {
        // Walks up the visual tree to the first element whose data context is a category card.
        // Clicks in the gaps between cards find none and return null.
        while (source is DependencyObject visual)
        {
            if (source is FrameworkElement fe && fe.DataContext is QuickMenuCategoryCard card)
                return card;
            source = VisualTreeHelper.GetParent(visual);
        }
        return null;
    }

    // While a category move is in progress, a click in the categories area
    // that does not land on a category card cancels the move.
    private void CategoriesScroll_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel.MovingCategory == null) return;
        if (CategoryCardFrom(e.OriginalSource) == null)
        {
            _viewModel.CancelMove();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        OnCloseButtonClick();
    }
}

/// <summary>
/// Display data for one category tile, bound by the category template for its name, accent strip
/// and product count.
/// </summary>
public class QuickMenuCategoryCard
{
    public string Name { get; set; } = string.Empty;
    public int? Id { get; set; }
    public string AccentColor { get; set; } = "#4F46E5";
    public int ProductCount { get; set; }
    public int SortOrder { get; set; }
    public double SalesRank { get; set; }
    /// <summary>
    /// Both a null Id and the -1 marker count as pinned.
    /// </summary>
    public bool IsPinned => Id is null or -1;
}
