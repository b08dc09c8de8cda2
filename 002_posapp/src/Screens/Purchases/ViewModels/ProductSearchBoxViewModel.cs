/*
 * Backs a product search box. Each change to SearchText starts a search through IProductService,
 * and the search refills SearchResults with at most ten products.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Services;

namespace pos_app.Screens.Purchases.ViewModels;

public class ProductSearchBoxViewModel : BaseViewModel
{
    private string _searchText = string.Empty;
    private ObservableCollection<Product> _searchResults = new ObservableCollection<Product>();
    private readonly IProductService _productService;
    private int _searchVersion;

    public string SearchText
    {
        get => _searchText;
        set
        {
            // The search runs only when SetProperty returns true. The task is discarded, so the
            // setter does not wait for it.
            if (SetProperty(ref _searchText, value, nameof(SearchText)))
                _ = SearchProductsAsync();
        }
    }

    public ObservableCollection<Product> SearchResults
    {
        get => _searchResults;
        set => SetProperty(ref _searchResults, value, nameof(SearchResults));
    }

    /// <summary>
    /// This constructor leaves _productService null. Searches then only clear the list on blank
    /// text and do nothing otherwise.
    /// </summary>
    public ProductSearchBoxViewModel()
    {
        SearchResults = new ObservableCollection<Product>();
    }

    public ProductSearchBoxViewModel(IProductService productService) : this()
    {
        _productService = productService;
    }

    private async Task SearchProductsAsync()
    {
        var version = ++_searchVersion;
        var query = SearchText?.Trim();
        // Blank or whitespace-only text empties the results without calling the service.
        if (string.IsNullOrWhiteSpace(query))
        {
            SearchResults.Clear();
            return;
        }

        if (_productService == null)
            return;

        try
        {
            var results = await _productService.SearchProductsAsync(query);
            if (version != _searchVersion)
                return;
            SearchResults.Clear();
            if (results != null)
            {
                // The existing collection is cleared and refilled in place rather than replaced,
                // and only the first ten results are kept.
                foreach (var product in results.Take(10))
                {
                    SearchResults.Add(product);
                }
            }
        }
        catch
        {
            // Any exception from the service leaves the list empty instead of propagating.
            if (version == _searchVersion)
                SearchResults.Clear();
        }
    }
}
