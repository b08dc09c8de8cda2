/*
 * The heal run behind AfterSaleSaved. A "SaleStamp" row (see Marker) holds the last sale's place
 * (number and creation time) after that sale was deleted. Once a sale created at or after the
 * stamp's time exists, that sale carries the place and the stamp is dropped. The pending flag is
 * cleared before reading, so a MarkPending made while this runs is kept; it is set again while any
 * stamp still waits for a later sale.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services.DocumentDelete;

public static partial class SaleStampKeeper
{
    private static async Task HealAsync(AppDbContext context)
    {
        Volatile.Write(ref _mayBePending, 0);
        var stamps = await context.DeletedDocuments
            .Where(d => d.DocumentType == DeletedDocumentKinds.SaleStamp).ToListAsync();
        if (stamps.Count == 0) return;

        var lastSale = await context.Sales.AsNoTracking().MaxAsync(s => (DateTime?)s.CreatedAt);
        var carried = stamps.Where(d => lastSale >= d.DocumentDate).ToList();
        if (carried.Count > 0)
        {
            context.DeletedDocuments.RemoveRange(carried);
            await context.SaveChangesAsync();
        }
        if (carried.Count < stamps.Count) MarkPending();
    }
}
