/*
 * Records, numbers, lists and summarises stock write-offs through one shared AppDbContext.
 * CreateAsync hands a plan to StockMovementSaver, which calls GenerateDamageNumberAsync for the
 * number and BuildDocument for the header and lines. The listing and statistics methods both
 * filter through BuildPeriodQuery, so they apply the same whole-day period rule. Every read uses
 * AsNoTracking, so the loaded rows are never tracked by the shared context.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Shared.Services
{
    public class DamagedGoodsService : IDamagedGoodsService
    {
        private readonly AppDbContext _context;

        public DamagedGoodsService(AppDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Builds "DG-yyyyMM-nnnnn" from the current month. It takes the highest stored number with
        /// that prefix and adds one. Text ordering gives the right maximum because the sequence is
        /// always padded to five digits.
        /// </summary>
        public async Task<string> GenerateDamageNumberAsync()
        {
            var monthKey = System.DateTime.Now.ToString("yyyyMM");
            var prefix = $"DG-{monthKey}-";

            var last = await _context.DamagedGoods
                .AsNoTracking()
                .Where(d => d.DamageNumber.StartsWith(prefix))
                .OrderByDescending(d => d.DamageNumber)
                .FirstOrDefaultAsync();

            var nextNumber = 1;
            // If there is no row this month, or the suffix does not parse as an integer, counting
            // restarts at 1.
            if (last != null && int.TryParse(last.DamageNumber.Substring(prefix.Length), out var lastNumber))
                nextNumber = lastNumber + 1;

            // نتخطّى الأرقام المحذوفة نهائياً حتى لا يُعاد استخدامها.
            var hardDeleted = await DeletedDocumentNumbers.HighestSequenceAsync(_context, prefix);
            // Example: the last stored number ends in 00041, so the candidate is 42. If the
            // deleted-number lookup returns 45, the result is 46, formatted as 00046.
            if (hardDeleted >= nextNumber)
                nextNumber = hardDeleted + 1;

            return $"{prefix}{nextNumber:D5}";
        }

        /// <summary>
        /// حفظ عملية تالف عبر <see cref="StockMovementSaver"/>.
        /// </summary>
        public Task<StockMovementResult<DamagedGoods>> CreateAsync(DamagedGoods damage, List<DamagedGoodsItem> items)
        {
            // A null item list becomes an empty one. A null damage, or blank notes, leaves notes
            // null. Non-blank notes are trimmed.
            items ??= new List<DamagedGoodsItem>();
            string? notes = string.IsNullOrWhiteSpace(damage?.Notes) ? null : damage.Notes.Trim();

            // Direction -1 tells the saver to subtract quantities. Lines keep the order of items,
            // which matters because BuildDocument reads targets[k] against items[k].
            var plan = new StockMovementPlan<DamagedGoods>
            {
                DocumentName = "عملية التوالف",
                NotWritten = "لا مخزون ولا سجلّ توالف",
                NumberColumn = "DamageNumber",
                // التالف يخرج من المخزون.
                Direction = -1,
                Lines = items.Select(i => new StockMovementLine(
                        i.ProductId, i.ProductBarcode ?? string.Empty, i.ProductName ?? string.Empty,
                        i.Quantity, i.PackagingUnits))
                    .ToList(),
                NextNumber = GenerateDamageNumberAsync,
                BuildDocument = (number, userId, targets) =>
                {
                    var now = System.DateTime.Now;
                    var dg = new DamagedGoods
                    {
                        DamageNumber = number,
                        DamageDate = now,
                        CreatedAt = now,
                        UpdatedAt = now,
                        Notes = notes,
                        UserId = userId,
                        TotalAmount = items.Sum(i => (decimal)i.Quantity * i.Price)
                    };
                    // Each target supplies the stored product id and barcode. The target's name is
                    // used unless it is blank, in which case the name typed on the item is kept.
                    // PackagingUnits is stored as at least 1.
                    for (int k = 0; k < items.Count; k++)
                    {
                        var i = items[k];
                        dg.Items.Add(new DamagedGoodsItem
                        {
                            ProductId = targets[k].ProductId,
                            ProductBarcode = targets[k].Barcode,
                            ProductName = string.IsNullOrWhiteSpace(targets[k].Name) ? i.ProductName : targets[k].Name,
                            Reason = DamageReasons.Normalize(i.Reason),
                            Quantity = i.Quantity,
                            Price = i.Price,
                            SalePrice = i.SalePrice,
                            PackagingId = i.PackagingId,
                            PackagingName = i.PackagingName,
                            PackagingUnits = System.Math.Max(1, i.PackagingUnits),
                            CreatedAt = now
                        });
                    }
                    return dg;
                },
                LogAfterCommit = saved => AuditService.Log("DamagedGoods", "DamagedGoods", saved.Id,
                    saved.DamageNumber, new { saved.Items.Count, saved.TotalAmount })
            };

            return StockMovementSaver.SaveAsync(_context, plan);
        }

        /// <summary>نماذج العرض لشاشة سجل التوالف.</summary>
        public async Task<List<DamageDisplayModel>> GetDisplayModelsAsync(System.DateTime? fromDate, System.DateTime? toDate)
        {
            // Projects every column in the query, so the item counts, unit sums and name lists
            // come back in one round trip. Results are newest first. A missing user falls back to
            // a fixed label.
            var rows = await (from d in BuildPeriodQuery(fromDate, toDate)
                              orderby d.DamageDate descending
                              select new
                              {
                                  d.Id,
                                  d.DamageNumber,
                                  DamageDate = d.DamageDate,
                                  ItemsCount = d.Items.Count,
                                  TotalUnits = d.Items.Sum(i => i.Quantity * i.PackagingUnits),
                                  d.TotalAmount,
                                  UserName = d.User != null ? d.User.Username : "المدير",
                                  d.Notes,
                                  Names = d.Items.Select(i => i.ProductName).ToList(),
                                  Barcodes = d.Items.Select(i => i.ProductBarcode).ToList()
                              }).ToListAsync();

            // Blank product names and barcodes are dropped. The names are joined with spaces into
            // a single string for display.
            return rows.Select(r => new DamageDisplayModel
            {
                Id = r.Id,
                DamageNumber = r.DamageNumber,
                DateTime = r.DamageDate,
                ItemsCount = r.ItemsCount,
                TotalUnits = r.TotalUnits,
                TotalAmount = r.TotalAmount,
                UserName = r.UserName,
                Notes = r.Notes ?? "",
                ProductNames = string.Join(" ", r.Names.Where(n => !string.IsNullOrWhiteSpace(n))),
                ItemBarcodes = r.Barcodes.Where(b => !string.IsNullOrWhiteSpace(b)).ToArray()
            }).ToList();
        }

        /// <summary>
        /// Returns null when no row has this id. The items are loaded together with the header.
        /// </summary>
        public async Task<DamagedGoods?> GetByIdWithItemsAsync(int id)
        {
            return await _context.DamagedGoods.AsNoTracking()
                .Include(d => d.Items)
                .FirstOrDefaultAsync(d => d.Id == id);
        }

        public async Task<DamagedGoodsStatistics> GetStatisticsAsync(System.DateTime? fromDate, System.DateTime? toDate)
        {
            // The header query is reused below as a subquery, so the item totals cover exactly the
            // operations that were counted here.
            var headerQuery = BuildPeriodQuery(fromDate, toDate);
            var stats = new DamagedGoodsStatistics
            {
                OperationsCount = await headerQuery.CountAsync()
            };

            var itemsQuery = _context.DamagedGoodsItems.AsNoTracking()
                .Where(i => headerQuery.Any(d => d.Id == i.DamagedGoodsId));

            // Groups by the stored reason text in the database. Sums are taken as double and
            // converted back to rounded decimals later.
            var byReason = await itemsQuery
                .GroupBy(i => i.Reason)
                .Select(g => new
                {
                    Reason = g.Key,
                    ItemsCount = g.Count(),
                    Units = g.Sum(i => (double)i.Quantity * i.PackagingUnits),
                    Amount = g.Sum(i => (double)i.Quantity * (double)i.Price)
                })
                .ToListAsync();

            // Normalises each raw reason in memory and groups again, so raw spellings that
            // normalise to the same reason merge into one row. Rows are sorted by amount, highest
            // first.
            stats.ByReason = byReason
                .Select(r => new
                {
                    Reason = DamageReasons.Normalize(r.Reason),
                    r.ItemsCount,
                    r.Units,
                    r.Amount
                })
                .GroupBy(r => r.Reason)
                .Select(g => new DamageReasonStat
                {
                    Reason = g.Key,
                    ItemsCount = g.Sum(x => x.ItemsCount),
                    Units = g.Sum(x => x.Units),
                    Amount = System.Math.Round((decimal)g.Sum(x => x.Amount), 3)
                })
                .OrderByDescending(r => r.Amount)
                .ToList();

            // The total is the sum of the per-reason amounts, which were already rounded to three
            // places.
            stats.TotalLoss = System.Math.Round(stats.ByReason.Sum(r => r.Amount), 3);
            stats.TotalUnits = stats.ByReason.Sum(r => r.Units);
            // Because ByReason is sorted by amount, the first entry is the largest loss. An empty
            // period gives "—".
            stats.TopReason = stats.ByReason.FirstOrDefault()?.Reason ?? "—";

            var totalLossD = (double)stats.TotalLoss;
            // Example: amounts of 30 and 10 give a total of 40 and shares of 75.0% and 25.0%. A
            // zero total sets every share to 0, which avoids dividing by zero.
            foreach (var r in stats.ByReason)
                r.Percentage = totalLossD > 0 ? System.Math.Round((double)r.Amount / totalLossD * 100, 1) : 0;

            // Groups by barcode and name together, so one barcode stored under two names appears
            // as two rows. The sort and the ten-row limit both run in the database.
            var topProducts = await itemsQuery
                .GroupBy(i => new { i.ProductBarcode, i.ProductName })
                .Select(g => new
                {
                    g.Key.ProductBarcode,
                    g.Key.ProductName,
                    Units = g.Sum(i => (double)i.Quantity * i.PackagingUnits),
                    Amount = g.Sum(i => (double)i.Quantity * (double)i.Price)
                })
                .OrderByDescending(p => p.Amount)
                .Take(10)
                .ToListAsync();

            stats.TopProducts = topProducts
                .Select(p => new DamagedProductStat
                {
                    ProductBarcode = p.ProductBarcode,
                    ProductName = p.ProductName,
                    Units = p.Units,
                    Amount = System.Math.Round((decimal)p.Amount, 3)
                })
                .ToList();

            return stats;
        }

        /// <summary>أسماء المستخدمين (Id→اسم).</summary>
        public async Task<Dictionary<int, string>> GetUserNamesAsync(IReadOnlyCollection<int> userIds)
        {
            // Drops null input, non-positive ids and duplicates. When nothing is left, it returns
            // an empty dictionary without querying. Ids with no matching user are simply absent
            // from the result.
            var ids = (userIds ?? System.Array.Empty<int>()).Where(i => i > 0).Distinct().ToList();
            if (ids.Count == 0) return new Dictionary<int, string>();
            return await _context.Users.AsNoTracking()
                .Where(u => ids.Contains(u.Id))
                .ToDictionaryAsync(u => u.Id, u => u.Username);
        }

        /// <summary>
        /// فلتر الفترة الزمنية مُطبَّقاً على رأس العملية.
        /// </summary>
        private IQueryable<DamagedGoods> BuildPeriodQuery(System.DateTime? fromDate, System.DateTime? toDate)
        {
            // Both bounds are optional, and either one may be omitted on its own.
            var q = _context.DamagedGoods.AsNoTracking().AsQueryable();

            if (fromDate.HasValue)
            {
                // The time of day is discarded, so the period starts at midnight of fromDate.
                var from = fromDate.Value.Date;
                q = q.Where(d => d.DamageDate >= from);
            }

            if (toDate.HasValue)
            {
                // The upper bound is exclusive at the next midnight, so the whole of toDate is
                // included. When fromDate and toDate are the same day, the query covers that full
                // day.
                var to = toDate.Value.Date.AddDays(1);
                q = q.Where(d => d.DamageDate < to);
            }

            return q;
        }
    }
}
