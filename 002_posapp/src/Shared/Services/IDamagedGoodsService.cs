/*
 * Declares the contract for recording damaged goods: generating a damage number, creating a record
 * with its items as a stock movement result, and reading display rows, a single record with items,
 * statistics for an optional date range, and user names for a set of ids.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    public interface IDamagedGoodsService
    {
        Task<string> GenerateDamageNumberAsync();
        Task<StockMovementResult<DamagedGoods>> CreateAsync(DamagedGoods damage, List<DamagedGoodsItem> items);
        Task<List<DamageDisplayModel>> GetDisplayModelsAsync(DateTime? fromDate, DateTime? toDate);
        Task<DamagedGoods> GetByIdWithItemsAsync(int id);
        Task<DamagedGoodsStatistics> GetStatisticsAsync(DateTime? fromDate, DateTime? toDate);
        Task<Dictionary<int, string>> GetUserNamesAsync(IReadOnlyCollection<int> userIds);
    }
}
