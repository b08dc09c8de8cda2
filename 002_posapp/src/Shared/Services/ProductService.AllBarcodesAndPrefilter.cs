/*
 * Builds the list of barcodes already taken and narrows product search candidates with raw SQL
 * before the in-memory match. GetAllBarcodesAsync reads products, variants and packagings from the
 * database context and adds the internal-label barcodes from CatalogStore.
 * PrefilterSearchCandidatesAsync picks a WHERE clause from the search type and provider, binds the
 * parameters and loads the matching active products with their variants. A null from the prefilter
 * means no narrowing was done, and LastSearchCandidateCountForTest is then left at -1.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using pos_app.Models;
using System.Data.Common;
using pos_app.Shared.Helpers;
using pos_app.Shared.Catalog;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// Service responsible for all product-related database operations — CRUD, search, and stock management.
    /// </summary>
    public partial class ProductService : IProductService
    {
        /// <summary>
        /// Retrieves every barcode that is already taken — product barcodes (inactive products
        /// only while their serial is still held), variant barcodes, packaging barcodes and the
        /// internal-label barcodes.
        /// </summary>
        /// <returns>Every taken barcode across products, variants, packagings and internal labels.</returns>
        public async Task<List<string>> GetAllBarcodesAsync()
        {
            // Projects only Id, Barcode and IsActive; the DeadBarcode mapping below runs on the
            // loaded list.
            var products = await _context.Products
                .AsNoTracking()
                .Select(p => new { p.Id, p.Barcode, p.IsActive })
                .ToListAsync();
            // Active products keep their own barcode, inactive ones go through
            // DeadBarcode.SerialHeld, and null or empty results are dropped; the b! only tells the
            // compiler the value is non-null.
            var productBarcodes = products
                .Select(p => p.IsActive ? p.Barcode : DeadBarcode.SerialHeld(p.Barcode, p.Id))
                .Where(b => !string.IsNullOrEmpty(b))
                .Select(b => b!);

            var variants = await _context.ProductVariants
                .AsNoTracking()
                .Select(v => new { v.ProductId, v.Barcode })
                .ToListAsync();
            // Every variant goes through SerialHeld with its ProductId, whether or not the parent
            // product is active.
            var variantBarcodes = variants
                .Select(v => DeadBarcode.SerialHeld(v.Barcode, v.ProductId))
                .Where(b => !string.IsNullOrEmpty(b))
                .Select(b => b!);

            // Unlike the other sources, empty packaging barcodes are filtered inside the query.
            var packagingBarcodes = await _context.ProductPackagings
                .AsNoTracking()
                .Where(k => k.Barcode != null && k.Barcode != "")
                .Select(k => k.Barcode)
                .ToListAsync();

            // Starts empty so that a failing CatalogStore call adds nothing instead of failing the
            // whole method.
            var internalBarcodes = new List<string>();
            try
            {
                internalBarcodes = await CatalogStore.InternalBarcodesAsync();
            }
            catch (Exception)
            {
                // Internal-label barcodes are optional; the other sources are still returned.
            }

            // Sources are appended in order without de-duplication, so a barcode found in two
            // sources appears twice.
            var list = new List<string>();
            list.AddRange(productBarcodes);
            list.AddRange(variantBarcodes);
            list.AddRange(packagingBarcodes);
            list.AddRange(internalBarcodes);
            return list;
        }

        /// <summary>
        /// Narrows the search candidates inside the database (barcode match and/or name words)
        /// before the in-memory match runs. Returns null when the prefilter is disabled, the
        /// provider or query is not supported, or the query fails.
        /// </summary>
        private async Task<List<Product>?> PrefilterSearchCandidatesAsync(
            List<string> searchWords,
            int? categoryId,
            string originalQuery,
            ArabicTextHelper.SearchType searchType,
            bool numberInNames)
        {
            // Reset first so every early null return also leaves -1 behind.
            LastSearchCandidateCountForTest = -1;
            if (SearchPrefilterDisabledForTest)
                return null;

            // Any provider other than SQL Server or SQLite gets no prefilter.
            bool isSqlServer = _context.Database.IsSqlServer();
            if (!isSqlServer && !_context.Database.IsSqlite())
                return null;

            // SQLite's NOCASE collation only folds ASCII letters.
            if (!isSqlServer && (HasNonAsciiCasedChar(originalQuery) || searchWords.Any(HasNonAsciiCasedChar)))
                return null;

            try
            {
                var parameters = new List<DbParameter>();
                // In SQLite, COLLATE NOCASE makes a query of abc equal a stored ABC.
                string equals = isSqlServer ? "= @q" : "= @q COLLATE NOCASE";
                string barcodeClause = $"(p.Barcode {equals} OR EXISTS (SELECT 1 FROM ProductVariants v " +
                                       $"WHERE v.ProductId = p.Id AND v.Barcode {equals}))";
                string whereClause;

                switch (searchType)
                {
                    case ArabicTextHelper.SearchType.NumericOnly:
                        // With numberInNames, the digits may sit in a name word or at the end of a
                        // barcode; for example, 123 matches the barcode 4500123.
                        if (numberInNames)
                        {
                            if (searchWords.Count == 0)
                                return null;
                            // SQL Server joins strings with + and marks the literal N for Unicode;
                            // SQLite uses ||.
                            string endsWith = isSqlServer ? "LIKE N'%' + @q" : "LIKE '%' || @q";
                            whereClause = "(" + BuildNameWordsClause(searchWords, isSqlServer) +
                                          " OR p.Barcode " + endsWith +
                                          " OR EXISTS (SELECT 1 FROM ProductVariants v WHERE v.ProductId = p.Id AND v.Barcode " +
                                          endsWith + "))";
                        }
                        else
                        {
                            whereClause = barcodeClause;
                        }
                        // @q is bound only in the branches whose clause references it; the Arabic
                        // branch uses name words alone.
                        parameters.Add(CreateSearchParameter(isSqlServer, "@q", originalQuery));
                        break;

                    case ArabicTextHelper.SearchType.Arabic:
                        if (searchWords.Count == 0)
                            return null;
                        whereClause = BuildNameWordsClause(searchWords, isSqlServer);
                        break;

                    case ArabicTextHelper.SearchType.NumericWithEnglish:
                        if (searchWords.Count == 0)
                            return null;
                        // Either an exact product or variant barcode match, or the words found in
                        // p.Name.
                        whereClause = "(" + barcodeClause + " OR " + BuildWordsClause(searchWords, isSqlServer, "p.Name") + ")";
                        parameters.Add(CreateSearchParameter(isSqlServer, "@q", originalQuery));
                        break;

                    default:
                        return null;
                }

                // Each search word is bound as @w0, @w1 and so on, in list order, after the clause
                // has been built from the same list.
                for (int i = 0; i < searchWords.Count; i++)
                    parameters.Add(CreateSearchParameter(isSqlServer, $"@w{i}", searchWords[i]));

                // Inactive products are never candidates, whatever the search type.
                string sql = "SELECT * FROM Products p WHERE p.IsActive = 1 AND " + whereClause;
                IQueryable<Product> query = _context.Products
                    .FromSqlRaw(sql, parameters.ToArray())
                    .AsNoTracking()
                    .Include(p => p.Variants);

                // A categoryId of -1 selects products with no category, any other value selects
                // that category, and null applies no category filter.
                if (categoryId.HasValue)
                {
                    query = categoryId.Value != -1
                        ? query.Where(p => p.CategoryId == categoryId.Value)
                        : query.Where(p => p.CategoryId == null);
                }

                // Only a successful load records a real count.
                var candidates = await query.ToListAsync();
                LastSearchCandidateCountForTest = candidates.Count;
                return candidates;
            }
            catch (Exception)
            {
                // A failing query is treated like an unsupported one, so the caller gets null
                // instead of an exception.
                return null;
            }
        }
    }
}
