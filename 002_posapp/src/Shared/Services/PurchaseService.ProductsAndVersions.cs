/*
 * Two read-only lookups on purchases, both using no-tracking queries. One gathers the distinct
 * products bought across a set of purchases, ordered by the earliest purchase line naming each,
 * and swaps each for its merge heir through MergedHeirs. The other loads a purchase's header and
 * creator name, then reads its audit entries with a raw parameterized command on the context's own
 * connection. It hands those rows to PurchaseEditPlanner.BuildVersions. A failed audit read is
 * swallowed, so the planner may receive an empty or partial row list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Shared.Services.PurchaseEdit;

namespace pos_app.Shared.Services;

public partial class PurchaseService : IPurchaseService
{
    public async Task<List<int>> GetProductIdsInPurchasesAsync(IReadOnlyCollection<int> purchaseIds)
    {
        // A null collection, non-positive ids and duplicates are dropped, so [3, 0, 3, -1] becomes
        // [3].
        var ids = purchaseIds?.Where(id => id > 0).Distinct().ToList() ?? new List<int>();
        if (ids.Count == 0)
        {
            return new List<int>();
        }

        var productIds = await _context.PurchaseItems
            .AsNoTracking()
            .Where(i => ids.Contains(i.PurchaseId))
            .GroupBy(i => i.ProductId)
            .Select(g => new { ProductId = g.Key, FirstLine = g.Min(i => i.Id) })
            .OrderBy(x => x.FirstLine)
            .Select(x => x.ProductId)
            .ToListAsync();

        var heirs = await MergedHeirs.LoadAsync(_context);
        // Two products merged into the same heir would appear twice, so Distinct runs again after
        // mapping, keeping each heir at its first position.
        return productIds.Select(heirs.HeirOf).Distinct().ToList();
    }

    public async Task<List<PurchaseVersionInfo>> GetPurchaseVersionsAsync(int purchaseId)
    {
        var head = await _context.Purchases
            .AsNoTracking()
            .Where(p => p.Id == purchaseId)
            .Select(p => new { p.CreatedAt, p.TotalAmount, p.UserId })
            .FirstOrDefaultAsync();

        if (head == null)
        {
            return new List<PurchaseVersionInfo>();
        }

        string? creatorName = null;
        // Without a positive user id no lookup is made, and a failing lookup also leaves the name
        // null.
        if (head.UserId > 0)
        {
            try
            {
                creatorName = await _context.Users
                    .AsNoTracking()
                    .Where(u => u.Id == head.UserId)
                    .Select(u => u.Username)
                    .FirstOrDefaultAsync();
            }
            catch
            {
            }
        }

        var rows = new List<PurchaseAuditRow>();
        var connection = _context.Database.GetDbConnection();
        var shouldCloseConnection = false;

        try
        {
            try
            {
                // The connection is opened here only if it is not already open, and only then
                // closed afterwards, so a connection the context opened itself is left open.
                if (connection.State != ConnectionState.Open)
                {
                    await connection.OpenAsync();
                    shouldCloseConnection = true;
                }

                using var command = connection.CreateCommand();
                // Sorting on Id after CreatedAt gives entries with equal timestamps a fixed order.
                command.CommandText = $@"
                    SELECT Id, Action, Details, UserName, CreatedAt
                    FROM AuditLog
                    WHERE EntityType = @entityType AND EntityId = @entityId
                      AND Action IN ('Purchase', 'PurchaseEdit')
                    ORDER BY CreatedAt, Id";

                var pEntityType = command.CreateParameter();
                pEntityType.ParameterName = "@entityType";
                pEntityType.Value = "Purchase";
                command.Parameters.Add(pEntityType);

                var pEntityId = command.CreateParameter();
                pEntityId.ParameterName = "@entityId";
                pEntityId.Value = purchaseId;
                command.Parameters.Add(pEntityId);

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // A null timestamp, or text that cannot be parsed, stays DateTime.MinValue.
                    // GetDateTime throws when the column comes back as text, so the fallback
                    // parses its string form.
                    DateTime createdAtParsed = DateTime.MinValue;
                    if (!reader.IsDBNull(4))
                    {
                        try
                        {
                            createdAtParsed = reader.GetDateTime(4);
                        }
                        catch
                        {
                            var raw = reader.GetValue(4)?.ToString();
                            if (DateTime.TryParse(raw, out var parsed))
                            {
                                createdAtParsed = parsed;
                            }
                        }
                    }

                    var ret = new PurchaseAuditRow
                    {
                        Id = reader.IsDBNull(0) ? 0 : System.Convert.ToInt64(reader.GetValue(0)),
                        Action = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                        Details = reader.IsDBNull(2) ? null : reader.GetString(2),
                        UserName = reader.IsDBNull(3) ? null : reader.GetString(3),
                        CreatedAt = createdAtParsed
                    };

                    rows.Add(ret);
                }
            }
            catch (Exception ex)
            {
                // The error is written only to debug output, and rows read before the failure stay
                // in the list.
                System.Diagnostics.Debug.WriteLine($"[PurchaseService] GetPurchaseVersionsAsync raw SQL failed: {ex.Message}");
            }
        }
        finally
        {
            if (shouldCloseConnection)
            {
                try
                {
                    await connection.CloseAsync();
                }
                catch
                {
                }
            }
        }

        // The header's creation time, total and creator name go to the planner alongside the audit
        // rows.
        return PurchaseEditPlanner.BuildVersions(rows, head.CreatedAt, head.TotalAmount, creatorName);
    }
}
