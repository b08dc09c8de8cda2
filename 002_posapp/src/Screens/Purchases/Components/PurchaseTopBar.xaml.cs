/*
 * Repeats the search bar's keyboard handling for this control's own SearchBox and
 * SearchResultsList. Enter selects the highlighted result, Escape closes the list, and Up and Down
 * move and scroll the selection. PurchaseProductsTable's F9 shortcut looks for an element named
 * SearchBox under one named TopBar, which is how focus can arrive here from the grid.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using pos_app.Screens.Purchases.ViewModels;

namespace pos_app.Screens.Purchases.Components;

public partial class PurchaseTopBar : UserControl
{
    public PurchaseTopBar()
    {
        InitializeComponent();
        SearchBox.PreviewKeyDown += SearchBox_PreviewKeyDown;
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Without results every key, including Enter and the arrows, goes to the TextBox as normal
        // editing input.
        if (DataContext is not PurchaseInvoiceScreenViewModel viewModel || !viewModel.HasSearchResults)
            return;

        switch (e.Key)
        {
            case Key.Enter:
                if (viewModel.SelectedSearchResult != null)
                {
                    viewModel.SelectSearchResultCommand?.Execute(viewModel.SelectedSearchResult);
                    e.Handled = true;
                }
                break;

            case Key.Escape:
                viewModel.HasSearchResults = false;
                // Clearing the selection as well means the next Down starts again from the first
                // result.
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

    private void NavigateSearchResults(PurchaseInvoiceScreenViewModel viewModel, int direction)
    {
        if (viewModel.SearchResults.Count == 0)
            return;

        // IndexOf gives -1 when the selected result is no longer in the list, so navigation
        // restarts from the top.
        int currentIndex = viewModel.SelectedSearchResult != null
            ? viewModel.SearchResults.IndexOf(viewModel.SelectedSearchResult)
            : -1;

        int newIndex = currentIndex + direction;

        // Clamping keeps the index in range: Up on item 0 gives -1, which is clamped back to 0.
        if (newIndex < 0)
            newIndex = 0;
        else if (newIndex >= viewModel.SearchResults.Count)
            newIndex = viewModel.SearchResults.Count - 1;

        viewModel.SelectedSearchResult = viewModel.SearchResults[newIndex];

        // Scrolling follows the selection change so the highlighted result is visible in a long
        // list.
        ScrollToSelectedItem();
    }

    private void ScrollToSelectedItem()
    {
        if (SearchResultsList is not null)
        {
            var viewModel = DataContext as PurchaseInvoiceScreenViewModel;
            if (viewModel?.SelectedSearchResult != null)
            {
                SearchResultsList.ScrollIntoView(viewModel.SelectedSearchResult);
            }
        }
    }
}
