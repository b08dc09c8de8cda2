/*
 * Keeps a per-product shortage list in the CustomShortages table, where a row counts as open until
 * IsPurchased is set, and every read and write filters on that flag. Manual adds and bulk
 * registration both stamp rows through ResolveAdderAsync and NewRow. Toggling removes first and
 * adds only when nothing was removed. Below-minimum discovery loads active unlisted products,
 * applies the stock rule in memory and then the sales-pulse status, and registration re-checks
 * candidates before inserting. Most methods catch exceptions and return empty or false, while
 * RemoveAsync and RegisterBelowMinimumAsync let them reach the caller.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// إدارة قائمة النواقص اليدوية.
    /// </summary>
    public class ShortageService : IShortageService
    {
        /// <summary>
        /// One context serves every method, so tracked entities and pending changes persist between
        /// calls; EF Core contexts do not support overlapping operations, so calls on one instance
        /// must be awaited one at a time.
        /// </summary>
        private readonly AppDbContext _context;

        public ShortageService(AppDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// مجموعة معرّفات الأصناف المدرجة حالياً في قائمة النواقص.
        /// </summary>
        /// <remarks>
        /// غير مشترى + صنف نشط، مع INNER JOIN على Product لئلا يبقى سجل يتيم في المجموعة.
        /// عند الخطأ تعود مجموعة فارغة.
        /// </remarks>
        public async Task<HashSet<int>> GetActiveShortageProductIdsAsync()
        {
            try
            {
                // Distinct is needed because a product can have several open rows, which is also
                // why RemoveAsync deletes every open row. The set is built in memory after the
                // query runs.
                return (await _context.CustomShortages.AsNoTracking()
                    .Where(s => !s.IsPurchased)
                    .Join(_context.Products.AsNoTracking().Where(p => p.IsActive),
                          s => s.ProductId,
                          p => p.Id,
                          (s, p) => s.ProductId)
                    .Distinct()
                    .ToListAsync()).ToHashSet();
            }
            catch (Exception)
            {
                return new HashSet<int>();
            }
        }

        /// <summary>
        /// أصناف قائمة النواقص مع بياناتها، غير المشتراة، الأحدث أولاً.
        /// </summary>
        /// <remarks>
        /// عند الخطأ تعود قائمة فارغة.
        /// </remarks>
        public async Task<List<CustomShortage>> GetActiveShortagesAsync()
        {
            try
            {
                // Unlike the id set, this has no IsActive filter, so open rows for deactivated
                // products still appear here. Id breaks ties between rows with the same AddedAt.
                return await _context.CustomShortages.AsNoTracking()
                    .Include(s => s.Product)
                    .Where(s => !s.IsPurchased)
                    .OrderByDescending(s => s.AddedAt)
                    .ThenByDescending(s => s.Id)
                    .ToListAsync();
            }
            catch (Exception)
            {
                return new List<CustomShortage>();
            }
        }

        /// <summary>
        /// إدراج صنف في قائمة النواقص يدوياً.
        /// </summary>
        /// <remarks>
        /// False إن كان الصنف مدرجاً أصلاً (غير مشترى) أو حصل خطأ — المستدعي يُخبر المستخدم.
        /// </remarks>
        public async Task<bool> AddAsync(int productId, string? note = null, string? requestedVariants = null)
        {
            if (productId <= 0) return false;
            try
            {
                // A product with an already open row is rejected rather than duplicated, so this
                // path adds at most one open row per call.
                if (await _context.CustomShortages.AnyAsync(s => s.ProductId == productId && !s.IsPurchased))
                    return false;

                var adder = await ResolveAdderAsync();

                _context.CustomShortages.Add(NewRow(productId, adder.UserId, adder.UserName, note, requestedVariants));

                await _context.SaveChangesAsync();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>إزالة كل إدخالات الصنف غير المشتراة من قائمة النواقص. عدد المحذوف.</summary>
        public async Task<int> RemoveAsync(int productId)
        {
            // No try/catch here: a failed query or save throws to the caller, and ToggleAsync
            // passes that on.
            if (productId <= 0) return 0;

            var rows = await _context.CustomShortages.Where(s => s.ProductId == productId && !s.IsPurchased).ToListAsync();
            if (rows.Count == 0) return 0;
            _context.CustomShortages.RemoveRange(rows);
            await _context.SaveChangesAsync();
            return rows.Count;
        }

        /// <summary>
        /// إضافة أو إزالة في عملية واحدة — يرجع الحالة الجديدة (true = مُدرج)، وfalse إن فشلت الإضافة.
        /// </summary>
        /// <remarks>
        /// الحالة تُقرأ من قاعدة البيانات لحظة الضغط: إن أزالت RemoveAsync شيئاً فالصنف لم يعد مدرجاً،
        /// وإلا فالضغطة طلب إضافة.
        /// </remarks>
        public async Task<bool> ToggleAsync(int productId, string? note = null, string? requestedVariants = null)
        {
            // A count of 2 still means the product was listed, so any positive count ends as not
            // listed. An add that fails also returns false, so callers cannot tell removal from
            // failure by the result alone.
            if (await RemoveAsync(productId) > 0)
            {
                return false;
            }

            return await AddAsync(productId, note, requestedVariants);
        }

        /// <summary>
        /// هوية من يُدرج في قائمة النواقص.
        /// الرقم يرجع فقط إن كان لمستخدم موجود في جدول Users؛ الاسم يُكتب دائماً.
        /// </summary>
        private async Task<(int? UserId, string UserName)> ResolveAdderAsync()
        {
            // With no current user both parts fall back: the id is null and the name is the fixed
            // default text.
            int? userId = App.CurrentUser?.Id;
            string userName = string.IsNullOrWhiteSpace(App.CurrentUser?.Username) ? "المدير" : App.CurrentUser!.Username;

            // Only an id that exists in Users is kept, so a row never points at a user id the
            // table lacks; the name is recorded either way.
            if (userId != null && !await _context.Users.AsNoTracking().AnyAsync(u => u.Id == userId.Value))
            {
                userId = null;
            }

            return (userId, userName);
        }

        /// <summary>إدخال نقص جديد غير مشترى.</summary>
        private static CustomShortage NewRow(int productId, int? userId, string userName, string? note, string? requestedVariants)
        {
            // Whitespace-only variants are stored as null, matching UpdateRequestedVariantsAsync,
            // while the note is kept exactly as passed. AddedAt uses local time.
            return new CustomShortage
            {
                ProductId = productId,
                AddedByUserId = userId,
                AddedByUserName = userName,
                Note = note,
                RequestedVariants = string.IsNullOrWhiteSpace(requestedVariants) ? null : requestedVariants,
                AddedAt = DateTime.Now,
                IsPurchased = false,
                IsDeferred = false
            };
        }

        /// <summary>
        /// الأصناف النشطة تحت الحد الأدنى وغير المدرجة في قائمة النواقص، وحالتها "ناقص".
        /// </summary>
        /// <remarks>
        /// إن لم تُمرَّر حركة الأصناف تُحسب لآخر 90 يوماً. عند الخطأ تعود قائمة فارغة.
        /// </remarks>
        public async Task<List<int>> GetUnregisteredBelowMinimumIdsAsync(Dictionary<int, ProductPulse>? pulse = null)
        {
            try
            {
                // open is not executed on its own; it is composed into the product query below, so
                // the exclusion runs as a subquery in a single database call.
                var open = _context.CustomShortages.Where(s => !s.IsPurchased).Select(s => s.ProductId);
                var rows = await _context.Products.AsNoTracking()
                    .Where(p => p.IsActive && !open.Contains(p.Id))
                    .Select(p => new { p.Id, p.Quantity, p.MinimumQuantity, p.CreatedAt, p.SalePrice, p.PurchasePrice })
                    .ToListAsync();
                // IsStockLow runs in memory on the loaded rows, so it does not need to translate
                // to SQL.
                rows = rows.Where(r => ProductStatusRule.IsStockLow(r.Quantity, r.MinimumQuantity)).ToList();
                if (rows.Count == 0) return new List<int>();

                // A supplied pulse is reused as is; otherwise it is computed here for a 90-day
                // window.
                pulse ??= await new ProductPulseService(_context, null).GetPulseAsync(90);
                var today = DateTime.Now.Date;
                // A product with no pulse entry is dropped, and one with an entry is kept only if
                // the resolved status equals that exact string; ids come back sorted ascending.
                return rows
                    .Where(r => pulse.TryGetValue(r.Id, out var rowPulse)
                                && ProductStatusRule.Resolve(
                                       rowPulse.Facts(r.Quantity, r.MinimumQuantity, r.CreatedAt, r.SalePrice, r.PurchasePrice, today),
                                       today) == "ناقص")
                    .Select(r => r.Id)
                    .OrderBy(id => id)
                    .ToList();
            }
            catch (Exception)
            {
                return new List<int>();
            }
        }

        /// <summary>
        /// إدراج المرشّحين النشطين تحت الحد الأدنى وغير المدرجين بعد في قائمة النواقص. يرجع ما أُدرج.
        /// </summary>
        public async Task<List<int>> RegisterBelowMinimumAsync(IReadOnlyCollection<int> candidateIds, string? note = null)
        {
            // For example, candidates 5, 3, 5, -1, 0 become 5 and 3; if 3 already has an open row
            // or is not low on stock, only 5 is registered.
            var wanted = candidateIds.Where(id => id > 0).Distinct().ToList();
            if (wanted.Count == 0) return new List<int>();

            var open = _context.CustomShortages.Where(s => !s.IsPurchased).Select(s => s.ProductId);
            // This re-checks the candidates against current data but applies only IsStockLow, not
            // the pulse status used by GetUnregisteredBelowMinimumIdsAsync.
            var rows = await _context.Products.AsNoTracking()
                .Where(p => wanted.Contains(p.Id) && p.IsActive && !open.Contains(p.Id))
                .Select(p => new { p.Id, p.Quantity, p.MinimumQuantity })
                .ToListAsync();
            var registered = rows
                .Where(r => ProductStatusRule.IsStockLow(r.Quantity, r.MinimumQuantity))
                .Select(r => r.Id)
                .OrderBy(id => id)
                .ToList();
            if (registered.Count == 0) return registered;

            var adder = await ResolveAdderAsync();
            // Every new row gets the same adder and note and no requested variants. All rows are
            // saved in one SaveChangesAsync, so they are written together or not at all.
            foreach (var productId in registered)
                _context.CustomShortages.Add(NewRow(productId, adder.UserId, adder.UserName, note, null));

            await _context.SaveChangesAsync();
            return registered;
        }

        /// <summary>
        /// عدد الصناديق المطلوب شراؤها للصنف، محصوراً بين 1 و MaxReorderBoxes. false إن لم يوجد الصنف.
        /// </summary>
        public async Task<bool> SetReorderBoxesAsync(int productId, int boxes)
        {
            if (productId <= 0) return false;
            var value = Math.Clamp(boxes, 1, IShortageService.MaxReorderBoxes);
            var updated = await _context.Products.Where(p => p.Id == productId)
                .ExecuteUpdateAsync(s => s.SetProperty(p => p.ReorderBoxes, value));
            return updated > 0;
        }

        /// <summary>تحديث المتغيرات المطلوبة لكل إدخالات الصنف غير المشتراة.</summary>
        public async Task<bool> UpdateRequestedVariantsAsync(int productId, string? requestedVariants)
        {
            if (productId <= 0) return false;
            try
            {
                // All open rows for the product get the same value. Empty or whitespace input sets
                // them to null, which clears the variants.
                var rows = await _context.CustomShortages.Where(s => s.ProductId == productId && !s.IsPurchased).ToListAsync();
                if (rows.Count == 0) return false;

                var value = string.IsNullOrWhiteSpace(requestedVariants) ? null : requestedVariants;
                foreach (var row in rows)
                    row.RequestedVariants = value;

                await _context.SaveChangesAsync();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// المتغيرات المطلوبة لكل صنف مدرج غير مشترى؛ عند تعدد الإدخالات يُؤخذ الأحدث.
        /// </summary>
        /// <remarks>
        /// عند الخطأ يعود قاموس فارغ.
        /// </remarks>
        public async Task<Dictionary<int, string>> GetRequestedVariantsAsync()
        {
            try
            {
                // Rows are read newest id first, and the loop below keeps only the first value
                // seen per product. For example, product 7 with row 10 set to red and row 12 set
                // to blue maps to blue.
                var rows = await _context.CustomShortages.AsNoTracking()
                    .Where(s => !s.IsPurchased && s.RequestedVariants != null && s.RequestedVariants != "")
                    .OrderByDescending(s => s.Id)
                    .Select(s => new { s.ProductId, s.RequestedVariants })
                    .ToListAsync();
                var byProduct = new Dictionary<int, string>();
                foreach (var row in rows)
                {
                    if (!byProduct.ContainsKey(row.ProductId))
                        byProduct[row.ProductId] = row.RequestedVariants!;
                }
                return byProduct;
            }
            catch (Exception)
            {
                return new Dictionary<int, string>();
            }
        }
    }
}
