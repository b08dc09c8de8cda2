/*
 * Builds product lookups for the till in two ways: a per-product count of sellable variants, and a
 * set of facts an import checks new rows against. The count comes from one grouped query. The
 * facts come from reading products, variants, packagings and categories once each, then filling
 * dictionaries in memory in that order, so earlier sources win barcode and name clashes.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Helpers.ProductImport;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace pos_app.Shared.Services
{
    public partial class ProductService : IProductService
    {
        public async Task<Dictionary<int, int>> GetBarcodeCountsAsync(int? productId = null)
        {
            try
            {
                // AsNoTracking keeps these read-only rows out of the context's change tracker; an
                // optional productId narrows the count to one product.
                var q = _context.ProductVariants.AsNoTracking();
                if (productId.HasValue) q = q.Where(v => v.ProductId == productId.Value);
                // Joining to the product lets each variant's barcode be compared with its
                // product's own barcode.
                var rows = await q
                    .Join(_context.Products.AsNoTracking(), v => v.ProductId, p => p.Id, (v, p) => new { v, p })
                    .GroupBy(h => h.v.ProductId)
                    .Select(g => new
                    {
                        ProductId = g.Key,
                        Count = g.Count(),
                        Own = g.Sum(x => x.v.Barcode == x.p.Barcode ? 1 : 0),
                    })
                    .ToListAsync();
                // If no variant carries the product's own barcode, the product itself counts as
                // one more item: three variants with none matching give 4, with one matching give
                // 3. Products without variants get no entry.
                return rows.ToDictionary(r => r.ProductId, r => r.Count + (r.Own > 0 ? 0 : 1));
            }
            catch (Exception) { throw; }
        }

        public async Task<ImportFacts> GetImportFactsAsync()
        {
            // Runs first because the packagings table is queried further down.
            await EnsurePackagingsTableExistsAsync();

            var products = await _context.Products.AsNoTracking()
                .Select(p => new { p.Id, p.Barcode, p.Name, p.IsActive }).ToListAsync();

            var activeNames = products.Where(p => p.IsActive)
                .ToDictionary(p => p.Id, p => p.Name ?? string.Empty);
            // Barcodes are keyed case-insensitively. A barcode may appear both here and in dead
            // when an inactive product shares it with an active one.
            var live = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var dead = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in products)
            {
                string bc = (p.Barcode ?? string.Empty).Trim();
                if (bc.Length == 0) continue;
                // TryAdd keeps the first owner's name. Inactive barcodes that DeadBarcode.IsDead
                // accepts are left out of dead.
                if (p.IsActive) live.TryAdd(bc, p.Name ?? string.Empty);
                else if (!DeadBarcode.IsDead(bc)) dead.Add(bc); // historic/retired raw barcode
            }

            var variants = await _context.ProductVariants.AsNoTracking()
                .Select(v => new { v.ProductId, v.Barcode }).ToListAsync();
            foreach (var v in variants)
            {
                string bc = (v.Barcode ?? string.Empty).Trim();
                if (bc.Length == 0) continue;
                // A variant barcode is live only if its product is active. Product barcodes were
                // added first, so they win any clash.
                if (activeNames.TryGetValue(v.ProductId, out string owner)) live.TryAdd(bc, owner);
                else if (!DeadBarcode.IsDead(bc)) dead.Add(bc);
            }

            // Packaging barcodes of active products are live too.
            var packagings = await _context.ProductPackagings.AsNoTracking()
                .Where(k => k.Barcode != null && k.Barcode != "")
                .Select(k => new { k.ProductId, k.Barcode }).ToListAsync();
            foreach (var k in packagings)
            {
                // Packagings of inactive products are skipped here, not recorded as dead.
                if (activeNames.TryGetValue(k.ProductId, out string owner)) live.TryAdd(k.Barcode.Trim(), owner);
            }

            var byName = new Dictionary<string, string>(StringComparer.Ordinal);
            // Ordering by Id makes the lowest-Id product win when two names give the same key;
            // empty keys are dropped.
            foreach (var p in products.Where(p => p.IsActive).OrderBy(p => p.Id))
            {
                string key = ProductImportRules.NameKey(p.Name);
                if (key.Length > 0) byName.TryAdd(key, p.Name ?? string.Empty);
            }
            var cats = new Dictionary<string, (int Id, string Name)>(StringComparer.Ordinal);
            // Categories follow the same rule: the lowest Id keeps a shared name key.
            foreach (var c in (await _context.Categories.AsNoTracking()
                .Select(c => new { c.Id, c.Name }).ToListAsync())
                .OrderBy(c => c.Id))
            {
                string key = ProductImportRules.NameKey(c.Name);
                if (key.Length > 0) cats.TryAdd(key, (c.Id, c.Name));
            }

            return new ImportFacts
            {
                LiveBarcodes = live,
                LiveNames = byName,
                Categories = cats,
                DeadRawBarcodes = dead,
            };
        }
    }
}
