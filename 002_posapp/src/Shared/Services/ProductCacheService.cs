/*
 * Keeps an in-memory list of active products, sorted by name, and finds a product in it by barcode
 * or name. The list and its load time are static, so every instance shares one cache. The list is
 * reloaded from a fresh context when it is older than five minutes, when a refresh is forced, or
 * after InvalidateCache has cleared it.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    public class ProductCacheService : IProductCacheService
    {
        private readonly IDbContextFactory<AppDbContext> _contextFactory;
        private static List<Product>? _cachedProducts;
        private static DateTime _lastCacheTime = DateTime.MinValue;
        private static readonly TimeSpan CacheValidityDuration = TimeSpan.FromMinutes(5);
        private static readonly object _cacheLock = new object();
        private static int _cacheVersion;

        public ProductCacheService(IDbContextFactory<AppDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        public async Task<List<Product>> GetAllProductsAsync(bool forceRefresh = false)
        {
            // Prüfe Cache-Validität
            if (_cachedProducts != null &&
                DateTime.Now - _lastCacheTime < CacheValidityDuration &&
                !forceRefresh)
            {
                // Callers receive this same list object, so changes they make to it show up for
                // every later caller until the next reload.
                return _cachedProducts;
            }

            var version = Volatile.Read(ref _cacheVersion);
            using var context = await _contextFactory.CreateDbContextAsync();
            var products = await context.Products
                .AsNoTracking()
                .Where(p => p.IsActive)
                .OrderBy(p => p.Name)
                .ToListAsync();
            lock (_cacheLock)
            {
                if (version == _cacheVersion)
                {
                    _cachedProducts = products;
                    _lastCacheTime = DateTime.Now;
                }
            }

            return products;
        }

        public async Task<Product?> SearchProductByBarcodeOrNameAsync(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return null;

            var allProducts = await GetAllProductsAsync();
            var searchTerm = query.Trim().ToLower();

            // Erst exakte Barcode-Suche (häufigster Fall bei Scanner)
            var product = allProducts.FirstOrDefault(p =>
                string.Equals(p.Barcode, searchTerm, StringComparison.OrdinalIgnoreCase));

            if (product != null)
                return product;

            // Dann Namens-Suche
            product = allProducts.FirstOrDefault(p =>
                p.Name.ToLower().Contains(searchTerm));

            return product;
        }

        public void InvalidateCache()
        {
            lock (_cacheLock)
            {
                _cacheVersion++;
                _cachedProducts = null;
                _lastCacheTime = DateTime.MinValue;
            }
        }
    }
}
