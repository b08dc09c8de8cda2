/*
 * Gives the top bar's search box keyboard control over the view model's results while
 * HasSearchResults is true. Enter executes SelectSearchResultCommand for the highlighted result,
 * Escape hides the results and drops the highlight, and Up/Down step SelectedSearchResult through
 * SearchResults and scroll the list to it. The TextBox is named SearchBox, the name the products
 * table looks for when Enter leaves its last editable column.
 */
using pos_app.Screens.PurchaseReturns.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace pos_app.Screens.PurchaseReturns.Components;

public partial class PurchaseReturnTopBar : UserControl
{
    public PurchaseReturnTopBar()
    {
        InitializeComponent();
        SearchBox.PreviewKeyDown += SearchBox_PreviewKeyDown;
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys pass through untouched unless the DataContext is the invoice view model and results
        // are showing.
        if (DataContext is not PurchaseReturnInvoiceScreenViewModel viewModel || !viewModel.HasSearchResults) return;

        switch (e.Key)
        {
            case Key.Enter:
                // Without a highlighted result, Enter stays unhandled and reaches the TextBox.
                if (viewModel.SelectedSearchResult != null)
                {
                    viewModel.SelectSearchResultCommand?.Execute(viewModel.SelectedSearchResult);
                    e.Handled = true;
                }
                break;

            case Key.Escape:
                viewModel.HasSearchResults = false;
                viewModel.SelectedSearchResult = null;
                e.Handled = true;
                break;

            case Key.Down:
                NavigateSearchResults(viewModel, 1);
                e.Handled = true;
                break;

            case Key.Up:
                NavigateSearchResults(viewModel, -1);
                e.Handled = true;
                break;
        }
    }

    private void NavigateSearchResults(PurchaseReturnInvoiceScreenViewModel viewModel, int direction)
    {
        if (viewModel.SearchResults.Count == 0) return;

        // A missing highlight counts as index -1, so the first Down selects item 0 and the first
        // Up also clamps to 0.
        var currentIndex = viewModel.SelectedSearchResult != null
            ? viewModel.SearchResults.IndexOf(viewModel.SelectedSearchResult)
            : -1;

        var newIndex = currentIndex + direction;
        // The ends clamp instead of wrapping: with 5 results, Down from index 4 stays at 4.
        if (newIndex < 0) newIndex = 0;
        if (newIndex >= viewModel.SearchResults.Count) newIndex = viewModel.SearchResults.Count - 1;

        viewModel.SelectedSearchResult = viewModel.SearchResults[newIndex];
        ScrollToSelectedItem();
    }

    private void ScrollToSelectedItem()
    {
        if (SearchResultsList != null && DataContext is PurchaseReturnInvoiceScreenViewModel viewModel)
        {
            if (viewModel.SelectedSearchResult != null)
            {
                SearchResultsList.ScrollIntoView(viewModel.SelectedSearchResult);
            }
        }
    }
}
