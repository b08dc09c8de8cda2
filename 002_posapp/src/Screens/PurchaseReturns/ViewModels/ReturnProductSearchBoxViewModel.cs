/*
 * Keeps a list of matching products in step with typed search text. Every change to SearchText
 * starts a background search through the product service and refills SearchResults with at most
 * the first ten matches. Blank text and a failing search both leave the list empty.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Services;

namespace pos_app.Screens.PurchaseReturns.ViewModels
{
    /// <summary>
    /// ViewModel for product search box in Purchase Returns screen.
    /// Handles search text, autocomplete, and filtered results.
    /// </summary>
     public class ReturnProductSearchBoxViewModel : BaseViewModel
    {
        #region Fields

        private readonly IProductService? _productService;
        private string _searchText = string.Empty;
        private ObservableCollection<Product> _searchResults = new ObservableCollection<Product>();
        private int _searchVersion;

        #endregion

        #region Properties

        /// <summary>
        /// Search text entered by user
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (SetProperty(ref _searchText, value))
                {
                    // The task is discarded, so the setter returns at once and results arrive
                    // later; exceptions are caught inside SearchProductsAsync.
                    _ = SearchProductsAsync();
                }
            }
        }

        /// <summary>
        /// Filtered results from search
        /// </summary>
        public ObservableCollection<Product> SearchResults
        {
            get => _searchResults;
            set => SetProperty(ref _searchResults, value);
        }

        #endregion

        #region Constructors

        public ReturnProductSearchBoxViewModel()
        {
            SearchResults = new ObservableCollection<Product>();
        }

        public ReturnProductSearchBoxViewModel(IProductService productService) : this()
        {
            _productService = productService;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Search products based on SearchText
        /// </summary>
        private async System.Threading.Tasks.Task SearchProductsAsync()
        {
            var version = ++_searchVersion;
            var query = SearchText?.Trim();

            if (string.IsNullOrWhiteSpace(query))
            {
                SearchResults.Clear();
                return;
            }

            // Without a service (parameterless constructor), non-blank text leaves the previous
            // results in place.
            if (_productService == null)
                return;

            try
            {
                var products = await _productService.SearchProductsAsync(query);

                // A newer search has started since this one; its results take precedence.
                if (version != _searchVersion)
                    return;

                // The collection is cleared and refilled in place rather than replaced, so
                // anything bound to it keeps the same instance.
                SearchResults.Clear();

                if (products != null)
                {
                    // Only the first ten products are shown, in the order the service returned
                    // them.
                    foreach (var product in products.Take(10))
                    {
                        SearchResults.Add(product);
                    }
                }
            }
            catch (Exception)
            {
                if (version == _searchVersion)
                    SearchResults.Clear();
            }
        }
        #endregion
    }
}
