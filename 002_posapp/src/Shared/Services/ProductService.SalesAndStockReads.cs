/*
 * Reads product and sales data through the shared context using read-only, no-tracking queries.
 * Each method sends at most one database query and returns a new dictionary or list, so calls are
 * independent and need no set order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services;

public partial class ProductService : IProductService
{
    /// <summary>
    /// Mandado mermas: suma, por barcode, las unidades vendidas en los últimos <paramref name="days"/>
    /// días. Una venta puede tener varias líneas del mismo producto, así que se agrega el total.
    /// </summary>
    public async Task<Dictionary<string, double>> GetRecentSalesUnitsAsync(int days, CancellationToken ct = default)
    {
        // With days = 7 the window starts at midnight six days ago, so it covers today plus the
        // six previous days; days = 1 covers only today.
        var from = DateTime.Today.AddDays(-(days - 1));
        var rows = await _context.SaleItems
            .AsNoTracking()
            .Where(si => si.Sale.SaleDate >= from)
            .GroupBy(si => si.ProductBarcode)
            .Select(g => new { Barcode = g.Key, Units = g.Sum(si => si.Quantity * si.PackagingUnits) })
            .ToListAsync(ct);
        // Grouping already yields one row per barcode, so the dictionary receives no duplicate
        // keys.
        return rows.ToDictionary(r => r.Barcode, r => r.Units);
    }

    /// <summary>
    /// Lookup masivo de Stock por código de barras para las sugerencias de restock del POS.
    /// Una sola query (AsNoTracking) en vez de N consultas por sugerencia.
    /// </summary>
    public async Task<Dictionary<string, double>> GetStockByBarcodesAsync(IEnumerable<string>? barcodes, CancellationToken ct = default)
    {
        try
        {
            // A null input becomes an empty list. Blank codes and repeats are removed to keep the
            // IN list short.
            var list = barcodes?.Where(b => !string.IsNullOrWhiteSpace(b)).Distinct().ToList() ?? new List<string>();
            if (list.Count == 0)
                return new Dictionary<string, double>();

            // Inactive products are filtered out, so their codes are simply absent from the
            // result, the same as unknown codes.
            var rows = await _context.Products
                .AsNoTracking()
                .Where(p => list.Contains(p.Barcode) && p.IsActive)
                .Select(p => new { p.Barcode, p.Quantity })
                .ToListAsync();

            var result = new Dictionary<string, double>();
            foreach (var r in rows)
            {
                // If two rows share a barcode, the later row overwrites the earlier one.
                if (!string.IsNullOrEmpty(r.Barcode))
                    result[r.Barcode] = r.Quantity;
            }
            return result;
        }
        catch (Exception)
        {
            // Any failure returns an empty map, which callers cannot tell apart from "no stock
            // found".
            return new Dictionary<string, double>();
        }
    }

    /// <summary>
    /// Si hay conflicto en la categoría, resuelve los nombres de las categorías
    /// implicadas (vista, actual y propia) para mostrarlos en vez de los ids.
    /// </summary>
    public async Task<List<ProductEditConflict>> EnrichForeignKeyNamesAsync(Product seen, Product now, Product mine, List<ProductEditConflict> conflicts)
    {
        // Without a category conflict, the input list is returned as it is and no query runs.
        if (!conflicts.Any(c => c.Field == ProductField.CategoryId))
            return conflicts;

        var ids = new int?[] { seen.CategoryId, now.CategoryId, mine.CategoryId }
            .Where(i => i.HasValue)
            .Select(i => i.Value)
            .Distinct()
            .ToList();
        var names = await _context.Categories
            .AsNoTracking()
            .Where(c => ids.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name);
        // Every conflict, not only the category one, goes through WithForeignKeyNames with the
        // same name map, and the result is a new list.
        return conflicts.Select(c => WithForeignKeyNames(c, seen, now, mine, names)).ToList();
    }
}
