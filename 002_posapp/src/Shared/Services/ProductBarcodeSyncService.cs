/*
 * Brings the ProductBarcodes table in line with the barcodes on active products and on variants of
 * active products. SyncAsync first builds the wanted set of (product id, barcode) keys in memory.
 * It then loads every stored row into a dictionary under the same key. Matching rows are updated,
 * new ones are queued and rows no longer wanted are deactivated, all on the one injected context
 * before a single save. Counts and any error message go into the returned BarcodeSyncResult.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    // Derives ProductBarcode rows from the barcodes on active products and their variants.
    public class ProductBarcodeSyncService
    {
        private readonly AppDbContext _context;

        public ProductBarcodeSyncService(AppDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Returns counts rather than throwing: any exception in the read, compare or save steps is
        /// caught and its message stored in Error, and then this method does not set Ran to true.
        /// </summary>
        public async Task<BarcodeSyncResult> SyncAsync()
        {
            var result = new BarcodeSyncResult();

            try
            {
                // Desired state: (productId, barcode) -> label, source, sort order.
                var desired = new Dictionary<Key, (string? Label, int Source, int SortOrder)>();

                // Products: the base barcode maps to the product itself (source 1, no label).
                var activeProducts = await _context.Products.AsNoTracking()
                    .Where(p => p.IsActive && p.Barcode != null && p.Barcode != "")
                    .Select(p => new { p.Id, p.Barcode })
                    .ToListAsync();
                // Keys compare by product id and by ordinal, case-sensitive barcode text, so "ab1"
                // and "AB1" become two separate keys.
                foreach (var p in activeProducts)
                    desired[new Key(p.Id, p.Barcode)] = (null, 1, 0);

                // Variants of active products (source 2): a variant barcode takes over a key
                // only when no label has been set for it yet.
                var variants = await _context.ProductVariants.AsNoTracking()
                    .Include(v => v.Product)
                    .Where(v => v.Product.IsActive && v.Barcode != null && v.Barcode != "")
                    .Select(v => new { v.ProductId, v.Barcode, v.VariantName, v.Id })
                    .ToListAsync();
                // The counter only advances when a variant is stored, so stored orders run 1, 2, 3
                // in query order; an overwritten variant key leaves a gap.
                var sortOrder = 1;
                foreach (var v in variants)
                {
                    var key = new Key(v.ProductId, v.Barcode);
                    // Product entries always carry a null label, so a variant sharing its
                    // product's base barcode replaces that entry. A later variant with the same
                    // key replaces an earlier one only if the earlier VariantName was blank.
                    // Example: base barcode 111 plus variant "Red" on 111 gives one key, labelled
                    // Red, with source 2.
                    if (!desired.TryGetValue(key, out var current) || string.IsNullOrWhiteSpace(current.Label))
                    {
                        desired[key] = (v.VariantName, 2, sortOrder++);
                    }
                }

                // Counts distinct keys, not source rows.
                result.Total = desired.Count;
                // Loads every stored row, active or not, as tracked entities so the edits below
                // are saved. Two stored rows with the same product id and barcode make
                // ToDictionaryAsync throw, and that ends up in Error.
                var existing = await _context.ProductBarcodes.ToDictionaryAsync(
                    b => new Key(b.ProductId, b.Barcode), b => b);

                var now = DateTime.Now;
                var toAdd = new List<ProductBarcode>();

                foreach (var (key, want) in desired)
                {
                    if (existing.TryGetValue(key, out var row))
                    {
                        if (!row.IsActive) { row.IsActive = true; row.UpdatedAt = now; result.Reactivated++; }
                        // An existing row's SortOrder is never changed here, and a relabel is not
                        // counted in the result.
                        if (row.Label != want.Label || row.Source != want.Source)
                        {
                            row.Label = want.Label;
                            row.Source = want.Source;
                            row.UpdatedAt = now;
                        }
                    }
                    else
                    {
                        toAdd.Add(new ProductBarcode
                        {
                            ProductId = key.ProductId,
                            Barcode = key.Barcode,
                            Label = want.Label,
                            Source = want.Source,
                            SortOrder = want.SortOrder,
                            IsActive = true,
                            CreatedAt = now,
                            UpdatedAt = now
                        });
                    }
                }

                if (toAdd.Count > 0)
                {
                    await _context.ProductBarcodes.AddRangeAsync(toAdd);
                    result.Inserted = toAdd.Count;
                }

                // Retire any previously-synced barcode that is no longer in the output.
                foreach (var (key, row) in existing)
                {
                    // Rows that are already inactive are left alone, so repeated runs do not keep
                    // bumping UpdatedAt or the Deactivated count.
                    if (row.IsActive && !desired.ContainsKey(key))
                    {
                        row.IsActive = false;
                        row.UpdatedAt = now;
                        result.Deactivated++;
                    }
                }

                // Only write when something actually changed.
                if (_context.ChangeTracker.HasChanges())
                    await _context.SaveChangesAsync();

                result.Ran = true;

                _ = result.Changed;
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }

            return result;
        }

        private readonly record struct Key(int ProductId, string Barcode);
    }
}
