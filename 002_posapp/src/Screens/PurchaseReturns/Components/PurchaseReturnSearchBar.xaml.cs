/*
 * Adds keyboard control to the search box that acts only while the bound
 * PurchaseReturnInvoiceScreenViewModel reports search results. Enter runs
 * SelectSearchResultCommand on the highlighted result, Escape hides the results and clears the
 * highlight, and Up/Down move the highlight through SearchResults, after which the list scrolls to
 * it. The highlight lives in the view model's SelectedSearchResult, which is what the list scrolls
 * to.
 */
using pos_app.Screens.PurchaseReturns.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace pos_app.Screens.PurchaseReturns.Components;

public partial class PurchaseReturnSearchBar : UserControl
{
    public PurchaseReturnSearchBar()
    {
        InitializeComponent();
        SearchBox.PreviewKeyDown += SearchBox_PreviewKeyDown;
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With no matching view model, or with no results, every key reaches the TextBox
        // unchanged.
        if (DataContext is not PurchaseReturnInvoiceScreenViewModel viewModel || !viewModel.HasSearchResults) return;

        switch (e.Key)
        {
            case Key.Enter:
                // Enter with nothing highlighted is not handled, so it falls through to the
                // TextBox.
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

        // No highlight, or one that IndexOf cannot find, starts from -1, so Down lands on index 0.
        var currentIndex = viewModel.SelectedSearchResult != null
            ? viewModel.SearchResults.IndexOf(viewModel.SelectedSearchResult)
            : -1;

        var newIndex = currentIndex + direction;
        // The index is clamped, not wrapped: with 3 results, Up at 0 stays at 0 and Down at 2
        // stays at 2.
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
