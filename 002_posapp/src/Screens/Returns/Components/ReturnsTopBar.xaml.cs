/*
 * Forwards the invoice queue's four events as the top bar's own and gives the search box keyboard
 * control over the results list bound to ReturnsScreenViewModel. Down and Up move the view model's
 * SelectedSearchResult one step, stopping at the list ends, and scroll the list to it. Enter runs
 * SelectSearchResultCommand on the selection, and Escape clears HasSearchResults and the
 * selection. Keys pass through untouched when the DataContext is not that view model or no results
 * are showing.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace pos_app.Screens.Returns.Components;

public partial class ReturnsTopBar : UserControl
{
    public event EventHandler? NewInvoiceRequested;
    public event EventHandler<ReturnInvoiceEventArgs>? InvoiceSelected;
    public event EventHandler<ReturnInvoiceEventArgs>? InvoiceDeleted;
    public event EventHandler<ReturnInvoiceEventArgs>? LinkCustomerRequested;

    public ReturnsTopBar()
    {
        InitializeComponent();
        // Each handler re-raises with this as sender, so listeners see the top bar rather than the
        // inner queue; the event args pass through unchanged.
        InvoiceQueueControl.NewInvoiceRequested += (s, e) => NewInvoiceRequested?.Invoke(this, e);
        InvoiceQueueControl.InvoiceSelected += (s, e) => InvoiceSelected?.Invoke(this, e);
        InvoiceQueueControl.InvoiceDeleted += (s, e) => InvoiceDeleted?.Invoke(this, e);
        InvoiceQueueControl.LinkCustomerRequested += (s, e) => LinkCustomerRequested?.Invoke(this, e);
        // PreviewKeyDown tunnels, so this runs before the TextBox handles the key, and setting
        // Handled keeps arrows from moving the caret.
        SearchBox.PreviewKeyDown += SearchBox_PreviewKeyDown;
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not ReturnsScreenViewModel viewModel || !viewModel.HasSearchResults)
        {
            return;
        }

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
            case Key.Enter:
                // Enter with no selection is left unhandled, so it still reaches the text box.
                if (viewModel.SelectedSearchResult is not null)
                {
                    viewModel.SelectSearchResultCommand?.Execute(viewModel.SelectedSearchResult);
                    e.Handled = true;
                }
                break;
            case Key.Escape:
                // Clearing HasSearchResults closes the popup, whose IsOpen is bound to it.
                viewModel.HasSearchResults = false;
                viewModel.SelectedSearchResult = null;
                e.Handled = true;
                break;
        }
    }

    private void NavigateSearchResults(ReturnsScreenViewModel viewModel, int direction)
    {
        if (viewModel.SearchResults.Count == 0)
        {
            return;
        }

        // With no selection the index is -1, so Down lands on 0 and Up is clamped to 0; a
        // selection missing from the list also gives -1.
        var currentIndex = viewModel.SelectedSearchResult != null 
            ? viewModel.SearchResults.IndexOf(viewModel.SelectedSearchResult) 
            : -1;

        var newIndex = currentIndex + direction;
        // With 3 results and index 2 selected, Down gives 3, which is clamped back to 2, so there
        // is no wrap-around.
        if (newIndex < 0)
        {
            newIndex = 0;
        }
        else if (newIndex >= viewModel.SearchResults.Count)
        {
            newIndex = viewModel.SearchResults.Count - 1;
        }

        viewModel.SelectedSearchResult = viewModel.SearchResults[newIndex];
        // Keeps the highlighted row visible in the popup list.
        ScrollToSelectedItem();
    }

    private void ScrollToSelectedItem()
    {
        if (SearchResultsList != null && DataContext is ReturnsScreenViewModel vm && vm.SelectedSearchResult != null)
        {
            SearchResultsList.ScrollIntoView(vm.SelectedSearchResult);
        }
    }
}
