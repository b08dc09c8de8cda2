/*
 * Zeroes the stocktake count for a batch of products, reprices a counted product, and defines the
 * row shapes used when applying, comparing and looking up counts. ZeroProductsAsync saves each
 * product one after another through SaveOneCountAsync, inside one bulk security context, and sorts
 * each product into a zeroed, skipped or failed list. RepriceCountAsync runs RepriceCountCoreAsync
 * only while holding a static gate, so only one repricing write can run at a time across all
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services;

/// <summary>
/// Desktop-side implementation of the real-time counting contract.
/// </summary>
public partial class InventoryAuditService : IInventoryAuditService
{
    /// <summary>
    /// Shared by every instance because it is static; its count of one admits a single holder.
    /// </summary>
    private static readonly SemaphoreSlim StocktakeWriteGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Callers wait at most 15 seconds for the gate and then get an error result instead of
    /// blocking.
    /// </summary>
    private static readonly TimeSpan GateWait = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan NameActiveWindow = TimeSpan.FromSeconds(90);

    public async Task<ZeroRemainingOutcome> ZeroProductsAsync(
        int auditId,
        IReadOnlyList<int> productIds,
        IProgress<int> progress = null,
        CancellationToken cancellation = default)
    {
        var outcome = new ZeroRemainingOutcome();
        string who = CurrentCounterName();

        // The using block disposes the context on every exit, including the early return after a
        // lost connection.
        using (WhatsAppService.Instance.BeginBulkSecurityContext(
                   $"جرد — اعتبار {productIds.Count} منتجاً صفراً (Audit#{auditId})", who, null))
        {
            for (int k = 0; k < productIds.Count; k++)
            {
                // If cancelled, the products not yet reached go into no list, and the partial
                // outcome is still returned.
                if (cancellation.IsCancellationRequested)
                    break;

                int productId = productIds[k];
                CountOutcome result;
                try
                {
                    // Each write gets a fresh line UUID and records a quantity of 0.
                    result = await SaveOneCountAsync(new CountWrite(
                        auditId,
                        productId,
                        0d,
                        StocktakeRules.NewLineUuid(),
                        who,
                        App.CurrentUser?.Id,
                        SourceDesktop,
                        false,
                        false,
                        null,
                        null,
                        false,
                        "الكمبيوتر — اعتبار الباقي صفراً",
                        who,
                        null,
                        false));
                }
                catch (Exception ex)
                {
                    // Turning the exception into a Failed result lets the loop go on with the
                    // remaining products.
                    result = new CountOutcome
                    {
                        Kind = CountKind.Failed,
                        Message = DescribeSaveFailure(ex, "التصفير")
                    };
                }

                switch (result.Kind)
                {
                    case CountKind.Saved:
                    // A count that was already saved is reported as zeroed, so repeating a batch
                    // does not list those products as failures.
                    case CountKind.AlreadySaved:
                        outcome.ZeroedIds.Add(productId);
                        break;

                    case CountKind.NeedsConfirm:
                    case CountKind.Stale:
                    case CountKind.Gone:
                        outcome.SkippedIds.Add(productId);
                        break;

                    default:
                        outcome.Failed.Add((productId, result.Message));
                        // On a lost connection the remaining products are marked failed without
                        // being tried; with 10 ids and a failure at k=3, ids 4 through 9 are
                        // added, and progress jumps to 10.
                        if (result.ConnectionLost)
                        {
                            outcome.ConnectionLost = true;
                            for (int rest = k + 1; rest < productIds.Count; rest++)
                                outcome.Failed.Add((productIds[rest], "لم يُحاوَل — انقطع الاتصال بقاعدة البيانات"));
                            progress?.Report(productIds.Count);
                            return outcome;
                        }
                        break;
                }

                // Reports the number of products handled so far, so the first product reports 1.
                progress?.Report(k + 1);
            }

            return outcome;
        }
    }

    public async Task<AuditRepriceResult> RepriceCountAsync(int auditId, int productId, bool purchase, bool sale)
    {
        // With neither flag set, an empty result comes back without taking the gate.
        if (!purchase && !sale)
            return new AuditRepriceResult();

        if (!await StocktakeWriteGate.WaitAsync(GateWait))
            return new AuditRepriceResult { Error = "الخادم مشغول بعدّات الهواتف" };

        try
        {
            return await RepriceCountCoreAsync(auditId, productId, purchase, sale);
        }
        finally
        {
            // Releasing in finally means an exception from the core call still frees the gate for
            // the next caller.
            StocktakeWriteGate.Release();
        }
    }

    private sealed record ApplySource(
        int Id,
        int AuditId,
        int ProductId,
        string ProductName,
        double Actual,
        double Current,
        double? StockAtCount)
    {
        /// <summary>
        /// Computed on each read from the counted quantity, the stock recorded at count time and
        /// the current stock.
        /// </summary>
        public double Delta => StocktakeRules.ApplyDelta(Actual, StockAtCount, Current);
    }

    private sealed record LegacyRow(
        int Id,
        string ProductName,
        double? StockAtCount,
        double Current,
        double Live);

    private readonly record struct CountedStamp(int ProductId, DateTime At);

    private sealed record MergedProduct(
        int AbsorbedId,
        string AbsorbedName,
        string AbsorbedBarcode,
        DateTime MergedAt,
        int HostId,
        string HostName);

    private sealed partial record LookupCount(
        double ActualQuantity,
        string CountedByName,
        int? CountedById,
        string CountedBySource,
        DateTime? CountedAt,
        bool IsApplied,
        double? StockAtCount,
        double CurrentQuantity);
}
