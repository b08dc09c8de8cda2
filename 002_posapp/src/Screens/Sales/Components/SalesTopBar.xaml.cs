/*
 * Wires the sales top bar: it re-raises the invoice queue's four events with itself as sender and
 * focuses the search box once loaded. While results are showing, Up, Down, Enter and Escape on the
 * search box are routed to the view model's result list. Each width change of the bar refits the
 * buttons box into the space left after the search column and the queue's minimum width.
 */
using System;
using pos_app.Models;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TextBox = System.Windows.Controls.TextBox;
using Point = System.Windows.Point;

namespace pos_app.Screens.Sales.Components
{
    /// <summary>
    /// Code-behind for SalesTopBar. Search box with a results dropdown.
    /// - Arrow keys navigate the dropdown; Enter selects the highlighted result; Escape dismisses.
    /// - Invoice queue events are forwarded through this control.
    /// - The buttons box is fitted to the space left beside the invoice queue.
    /// - On initial screen load, SearchBox receives focus automatically (AutoFocus).
    /// </summary>
    public partial class SalesTopBar : UserControl
    {
        /// <summary>
        /// Minimum width (px) guaranteed to the invoice-queue column.
        /// </summary>
        internal const double QueueColumnMinWidth = 338.0;
        /// <summary>
        /// Subscribers receive the top bar as sender; the event arguments pass through from the
        /// invoice queue unchanged.
        /// </summary>
        public event EventHandler? NewInvoiceRequested;
        public event EventHandler<InvoiceEventArgs>? InvoiceSelected;
        public event EventHandler<InvoiceEventArgs>? InvoiceDeleted;
        public event EventHandler<InvoiceEventArgs>? LinkCustomerRequested;

        public SalesTopBar()
        {
            InitializeComponent();

            // AutoFocus: When screen loads, focus SearchBox instantly
            Loaded += SalesTopBar_Loaded;

            // Forward InvoiceQueue events through this control's event system
            InvoiceQueueControl.NewInvoiceRequested += (s, e) => NewInvoiceRequested?.Invoke(this, e);
            // Each handler replaces only the sender, so listeners on the top bar need no reference
            // to the queue.
            InvoiceQueueControl.InvoiceSelected += (s, e) => InvoiceSelected?.Invoke(this, e);
            InvoiceQueueControl.InvoiceDeleted += (s, e) => InvoiceDeleted?.Invoke(this, e);
            InvoiceQueueControl.LinkCustomerRequested += (s, e) => LinkCustomerRequested?.Invoke(this, e);

            // Handle keyboard navigation on SearchBox
            SearchBox.PreviewKeyDown += SearchBox_PreviewKeyDown;

            // Refit the buttons whenever the bar width changes.
            BarGrid.SizeChanged += delegate(object? _, SizeChangedEventArgs e)
            {
                // Height-only size changes skip the refit.
                if (e.WidthChanged)
                {
                    FitButtons();
                }
            };
        }

        private void FitButtons()
        {
            // Space left after the search column and the queue's minimum width. Example: a bar
            // 1200 wide with a 320 search column gives 1200 - 320 - 338 = 542.
            double avail = BarGrid.ActualWidth - BarGrid.ColumnDefinitions[0].ActualWidth - QueueColumnMinWidth;

            // A 700-wide bar gives 42, which is raised to the 169 floor. With StretchDirection
            // DownOnly, the Viewbox only shrinks the buttons to fit and never enlarges them.
            ButtonsBox.MaxWidth = System.Math.Max(169.0, avail);
        }

        private void SalesTopBar_Loaded(object sender, RoutedEventArgs e)
        {
            // AutoFocus: SearchBox gets keyboard focus when screen initializes
            SearchBox.Focus();
        }

        /// <summary>
        /// Keyboard navigation for the search results popup.
        /// Up/Down navigate results, Enter selects the highlighted item (if any), Esc dismisses only.
        /// </summary>
        private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Without a sales view model or visible results, arrow keys, Enter and Escape act on
            // the text box as usual.
            if (DataContext is not SalesScreenViewModel viewModel) return;
            if (!viewModel.HasSearchResults) return;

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

                // Enter with nothing highlighted is left unhandled and falls through to the text
                // box.
                case Key.Enter:
                    // Enter selects the highlighted result
                    if (viewModel.SelectedSearchResult != null)
                    {
                        viewModel.SelectSearchResultCommand?.Execute(viewModel.SelectedSearchResult);
                        e.Handled = true;
                    }
                    break;

                case Key.Escape:
                    // Clearing HasSearchResults closes the popup through its IsOpen binding; the
                    // search text itself is kept.
                    viewModel.HasSearchResults = false;
                    viewModel.SelectedSearchResult = null;
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Navigate search results, clamped at both ends, scroll selection into view
        /// </summary>
        private void NavigateSearchResults(SalesScreenViewModel viewModel, int direction)
        {
            if (viewModel.SearchResults.Count == 0) return;

            // With no highlighted result the index starts at -1, so Down picks the first result
            // and Up is clamped to the first.
            int currentIndex = viewModel.SelectedSearchResult != null
                ? viewModel.SearchResults.IndexOf(viewModel.SelectedSearchResult)
                : -1;

            // Clamped at both ends, with no wrap. Example: 5 results, index 4 and Down give 5,
            // clamped to 4.
            int newIndex = currentIndex + direction;
            if (newIndex < 0) newIndex = 0;
            if (newIndex >= viewModel.SearchResults.Count) newIndex = viewModel.SearchResults.Count - 1;

            viewModel.SelectedSearchResult = viewModel.SearchResults[newIndex];
            ScrollToSelectedItem();
        }

        /// <summary>
        /// Scroll the results ListBox to make selected item visible
        /// </summary>
        private void ScrollToSelectedItem()
        {
            // ScrollIntoView brings the highlighted entry into view within the list's 300 px
            // height.
            if (SearchResultsList != null)
            {
                if (DataContext is SalesScreenViewModel viewModel && viewModel.SelectedSearchResult != null)
                {
                    SearchResultsList.ScrollIntoView(viewModel.SelectedSearchResult);
                }
            }
        }
    }
}
