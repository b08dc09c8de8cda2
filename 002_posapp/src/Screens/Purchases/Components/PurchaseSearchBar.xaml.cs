/*
 * Gives the search box keyboard control over the view model's result list. Enter runs the select
 * command on the highlighted result, and Escape hides the list and clears the selection. Up and
 * Down move the selection one step and scroll the list to it. Keys are intercepted only while the
 * view model reports results, so ordinary typing is otherwise untouched.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using pos_app.Screens.Purchases.ViewModels;

namespace pos_app.Screens.Purchases.Components;

public partial class PurchaseSearchBar : UserControl
{
    public PurchaseSearchBar()
    {
        InitializeComponent();
        // PreviewKeyDown catches arrows, Enter and Escape before the TextBox itself reacts to
        // them.
        SearchBox.PreviewKeyDown += SearchBox_PreviewKeyDown;
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not PurchaseInvoiceScreenViewModel viewModel || !viewModel.HasSearchResults)
            return;

        switch (e.Key)
        {
            case Key.Enter:
                // Enter with nothing selected is left unhandled and reaches the box normally.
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

    private void NavigateSearchResults(PurchaseInvoiceScreenViewModel viewModel, int direction)
    {
        if (viewModel.SearchResults.Count == 0)
            return;

        // With no selection, or a selection missing from the list, the index starts at -1. Down
        // then selects item 0, and Up is also clamped to 0.
        int currentIndex = viewModel.SelectedSearchResult != null
            ? viewModel.SearchResults.IndexOf(viewModel.SelectedSearchResult)
            : -1;

        int newIndex = currentIndex + direction;

        // Clamps rather than wraps: Down on the last of 5 results gives index 5, which is clamped
        // back to 4.
        if (newIndex < 0)
            newIndex = 0;
        else if (newIndex >= viewModel.SearchResults.Count)
            newIndex = viewModel.SearchResults.Count - 1;

        viewModel.SelectedSearchResult = viewModel.SearchResults[newIndex];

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
