/*
 * Declares a product cache: the full list can be forced to reload, a single product can be found
 * by barcode or name, and the whole cache can be invalidated.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    public interface IProductCacheService
    {
        Task<List<Product>> GetAllProductsAsync(bool forceRefresh = false);
        Task<Product?> SearchProductByBarcodeOrNameAsync(string query);
        void InvalidateCache();
    }
}
