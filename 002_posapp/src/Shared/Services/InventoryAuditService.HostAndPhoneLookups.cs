/*
 * Answers two read-only stocktake lookups: which live product inherited a merged product's
 * barcode, and a counting device's details found by its token hash. Both queries use AsNoTracking,
 * so nothing they read is attached to the shared _context.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services;

public partial class InventoryAuditService : IInventoryAuditService
{
    #region Inventory Audit (Stocktake)

    /// <summary>
    /// For a product that was merged away (inactive, soft-deleted, with a
    /// "_MERGED_" barcode), the live product that now owns its original
    /// barcode. Null when the product isn't such a merged row, when its
    /// original barcode can't be recovered, when no other live product
    /// owns it, or when the lookup fails.
    /// </summary>
    public async Task<(int HostId, string HostName)?> FindAbsorbHostAsync(int productId)
    {
        try
        {
            // Only Id and Barcode are projected, because the original barcode is recovered from
            // the stored barcode together with the row's own Id.
            var dead = await _context.Products.AsNoTracking()
                .Where(p => p.Id == productId && !p.IsActive && p.DeletedAt != null)
                .Select(p => new { p.Id, p.Barcode })
                .FirstOrDefaultAsync();
            // The prefix check is ordinal, so culture settings cannot change whether it matches.
            if (dead == null || dead.Barcode == null || !dead.Barcode.StartsWith("_MERGED_", StringComparison.Ordinal))
                return null;

            var original = DeadBarcode.Original(dead.Barcode, dead.Id);
            if (string.IsNullOrWhiteSpace(original))
                return null;

            var owners = await LiveOwnersOfAsync(new List<string> { original });
            // An owner whose Id equals productId is rejected, so a product is never reported as
            // merged into itself.
            if (!owners.TryGetValue(original, out var owner) || owner.Item1 == productId)
                return null;
            return (owner.Item1, owner.Item2);
        }
        catch (Exception)
        {
            // Every exception ends here, so callers cannot tell a failed lookup from a product
            // that simply wasn't merged.
            return null;
        }
    }

    /// <summary>
    /// One device's details by its token hash, with whether its audit is
    /// currently open and that audit's name. Revoked devices are returned
    /// too (IsRevoked tells them apart). Null for a blank hash or no match.
    /// </summary>
    public async Task<PhoneDeviceInfo?> FindPhoneByTokenHashAsync(string tokenHash)
    {
        if (string.IsNullOrWhiteSpace(tokenHash))
            return null;

        // The audit is read by a subquery inside the same projection, so one query returns both; a
        // missing audit row leaves Audit null.
        var d = await _context.StocktakeDevices.AsNoTracking()
            .Where(d => d.TokenHash == tokenHash)
            .Select(d => new
            {
                d.Id,
                d.InventoryAuditId,
                d.Name,
                d.IsRevoked,
                d.CountsSaved,
                d.IsSupervisor,
                Audit = _context.InventoryAudits
                    .Where(a => a.Id == d.InventoryAuditId)
                    .Select(a => new { a.Status, a.AuditName })
                    .FirstOrDefault()
            })
            .FirstOrDefaultAsync();

        // A missing audit counts as not open with an empty name; open requires Status to equal the
        // literal exactly.
        return d == null ? null : new PhoneDeviceInfo(
            d.Id, d.InventoryAuditId, d.Name, d.IsRevoked,
            d.Audit != null && d.Audit.Status == "مفتوح",
            d.Audit?.AuditName ?? string.Empty, d.CountsSaved, d.IsSupervisor);
    }
    #endregion
}
