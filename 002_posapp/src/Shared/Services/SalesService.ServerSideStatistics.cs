/*
 * Builds per-product sales statistics, splits invoice discounts across sale items, lists sales,
 * and upgrades older SaleItems tables, all through the shared `_context`. The statistics method
 * sends one raw SQL batch that maps every sold barcode to a product key, sums the items per key,
 * and reads the rows into ProductSalesStatistics sorted by profit. DistributeDiscount writes the
 * DiscountShare values that the statistics query later sums as Disc. The statistics query
 * multiplies by PackagingUnits, so it relies on the columns that
 * EnsureSaleItemPackagingColumnsAsync adds and backfills.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    public partial class SalesService : ISalesService
    {
        /// <summary>
        /// إحصائيات مبيعات الأصناف محسوبة بـSQL خالص (2026-09-25).
        /// <para>١. الباركود المعروض دائماً الأصلي: الصنف المحذوف حذفاً ناعماً يحمل باركوداً مشوّهاً
        /// (<c>_DELETED_id_أصلي</c> أو <c>_MERGED_id_أصلي</c>) فتُحذف البادئة منه.</para>
        /// <para>٢. الهوية تُرفع إلى الصنف: الصنف الحيّ ← الصنف الحيّ الأب للنوع ← المحذوف (صنفاً ثم نوعاً)؛
        /// وما لا يطابق شيئاً يُجمَّع بباركوده.</para>
        /// </summary>
        /// <param name="from">الشمولي؛ null = من أول عملية بيع.</param>
        /// <param name="toExclusive">الاستثنائي؛ null = حتى اليوم.</param>
        /// <param name="slice">شريحةٌ اختياريةٌ للصنف الواحد — لا تغيّر تعريف الهوية، تقيّد ما يدخل المجموع فقط.</param>
        internal async Task<List<ProductSalesStatistics>> GetProductSalesStatisticsServerSideAsync(
            DateTime? from, DateTime? toExclusive, SalesSlice? slice = null)
        {
            // Each non-null slice member appends one AND clause to the Keyed filter, so a null
            // slice yields the unsliced query. The weekday test counts days from a fixed anchor
            // and takes the remainder mod 7: a sale 9 days after the anchor gives 9 % 7 = 2, which
            // is Wednesday in the Monday-zero numbering.
            var sliceFilter =
                (slice?.Hour is not null ? "\n      AND DATEPART(hour, s.SaleDate) = @hour" : string.Empty) +
                (slice?.DayOfMonth is not null ? "\n      AND DAY(s.SaleDate) = @dom" : string.Empty) +
                // مؤشّرٌ أسبوعيٌّ ثابتٌ (0=الإثنين…6=الأحد) عبر يوم 1 يناير 1900 — بلا تعلّقٍ بإعدادات الخادم
                (slice?.Weekday is not null ? "\n      AND DATEDIFF(day, '19000101', s.SaleDate) % 7 = @weekday" : string.Empty);

            // Barcodes are resolved in priority order. ByProduct keeps the highest live Id per
            // barcode. ByVariant maps a variant barcode to its live parent. ByRenamed strips
            // soft-delete prefixes from inactive products (Pri 0) and their variants (Pri 1),
            // keeping one row per original barcode. Keyed keys matched items as 'P:'+id and
            // unmatched ones as 'B:'+barcode, so all barcodes of one product fold into a single
            // row. Stripping example: for id 42, '_DELETED_42_123' is cut from position 11+2=13,
            // giving '123'; '_MERGED_' is one character shorter, hence 10.
            var sql = $@"
WITH ByProduct AS (
    -- باركود صنفٍ حيّ ← معرّفه
    SELECT Barcode, Id FROM (
        SELECT p.Barcode, p.Id,
               ROW_NUMBER() OVER (PARTITION BY p.Barcode ORDER BY p.Id DESC) AS rn
        FROM Products p WHERE p.IsActive = 1
    ) q WHERE rn = 1
),
ByVariant AS (
    -- باركود نوعٍ في صنفٍ حيّ ← معرّف الصنف الأب
    SELECT Barcode, ProductId FROM (
        SELECT v.Barcode, v.ProductId,
               ROW_NUMBER() OVER (PARTITION BY v.Barcode ORDER BY v.Id DESC) AS rn
        FROM ProductVariants v
        INNER JOIN Products vp ON vp.Id = v.ProductId AND vp.IsActive = 1
    ) q WHERE rn = 1
),
ByRenamed AS (
    -- المحذوف بباركوده الأصلي: الصنف نفسه ثم نوعٌ تحته؛ والأحدث يفوز عند تكرار الأصلي
    SELECT Barcode, Id FROM (
        SELECT Id, Barcode, rn = ROW_NUMBER() OVER (PARTITION BY Barcode ORDER BY Pri, Id DESC) FROM (
            SELECT p.Id, Pri = 0,
                   Barcode = CASE
                       WHEN LEFT(p.Barcode, 9) = N'_DELETED_' THEN SUBSTRING(p.Barcode, 11 + LEN(CAST(p.Id AS nvarchar(20))), 200)
                       WHEN LEFT(p.Barcode, 8) = N'_MERGED_'  THEN SUBSTRING(p.Barcode, 10 + LEN(CAST(p.Id AS nvarchar(20))), 200)
                       ELSE p.Barcode END
            FROM Products p WHERE p.IsActive = 0
            UNION ALL
            SELECT v.ProductId, Pri = 1,
                   Barcode = CASE
                       WHEN LEFT(v.Barcode, 9) = N'_DELETED_' THEN SUBSTRING(v.Barcode, 11 + LEN(CAST(v.ProductId AS nvarchar(20))), 200)
                       ELSE v.Barcode END
            FROM ProductVariants v
            INNER JOIN Products vp ON vp.Id = v.ProductId AND vp.IsActive = 0
        ) r WHERE r.Barcode IS NOT NULL AND r.Barcode <> N''
    ) q WHERE rn = 1
),
Keyed AS (
    -- الهوية بالأولوية: الصنف الحيّ ← الصنف الحيّ الأب للنوع ← المحذوف (صنفاً ثم نوعاً)
    SELECT GroupKey = CASE WHEN COALESCE(bp.Id, bv.ProductId, br.Id) IS NULL
                           THEN N'B:' + si.ProductBarcode
                           ELSE N'P:' + CAST(COALESCE(bp.Id, bv.ProductId, br.Id) AS nvarchar(20)) END,
           MasterId = COALESCE(bp.Id, bv.ProductId, br.Id),
           si.ProductBarcode, si.ProductName, si.Id AS ItemId, s.SaleDate,
           si.Quantity, si.PackagingUnits, si.Price, si.PurchasePrice, si.DiscountShare
    FROM SaleItems si
    INNER JOIN Sales s ON s.Id = si.SaleId
    LEFT JOIN ByProduct bp ON bp.Barcode = si.ProductBarcode
    LEFT JOIN ByVariant bv ON bv.Barcode = si.ProductBarcode
    LEFT JOIN ByRenamed br ON br.Barcode = si.ProductBarcode
    WHERE (@from IS NULL OR s.SaleDate >= @from)
      AND (@to   IS NULL OR s.SaleDate <  @to){sliceFilter}
),
-- الفحص الجنائي 2026-09-25 (P2-8): مرورٌ واحد على Keyed — كانت تُذكر ثلاث مرّات (Agg وLatest وBcs) فيُعاد
--   ربط كل بنود الفترة بالهويات الثلاث ثلاث مرّات (الـCTE لا تُخزَّن في SQL Server). «آخر اسمٍ بيع به» = الصفّ ذو
--   rn = 1، وكل باركودٍ مرّةً واحدة = bn = 1؛ النتيجة مطابقةٌ صفّاً بصفّ على نسخة متجر تجريبي (سنةً وكلّ الفترة) وأسرع ~40%.
Ranked AS (
    SELECT GroupKey, MasterId, ProductName, ProductBarcode,
           Quantity, PackagingUnits, Price, PurchasePrice, DiscountShare,
           rn = ROW_NUMBER() OVER (PARTITION BY GroupKey ORDER BY SaleDate DESC, ItemId DESC),
           bn = ROW_NUMBER() OVER (PARTITION BY GroupKey, ProductBarcode ORDER BY ItemId)
    FROM Keyed
),
Agg AS (
    SELECT GroupKey, MAX(MasterId) AS MasterId,
           SUM(Quantity * PackagingUnits) AS Units,
           SUM(Price * CAST(Quantity AS decimal(18,3))) AS Sales,
           SUM(PurchasePrice * CAST(Quantity * PackagingUnits AS decimal(18,3))) AS Cost,
           SUM(DiscountShare) AS Disc,
           MAX(CASE WHEN rn = 1 THEN ProductName END) AS LatestName,
           MAX(CASE WHEN rn = 1 THEN ProductBarcode END) AS LatestBc,
           STRING_AGG(CASE WHEN bn = 1 THEN ProductBarcode END, N'|') AS AllBc
    FROM Ranked GROUP BY GroupKey
)
SELECT Bc = CASE
         -- الباركود المعروض دائماً الأصلي، لا صيغة الحذف الناعم المشوّهة
         WHEN LEFT(ISNULL(p.Barcode, N''), 9) = N'_DELETED_'
              THEN SUBSTRING(p.Barcode, 11 + LEN(CAST(p.Id AS nvarchar(20))), 200)
         WHEN LEFT(ISNULL(p.Barcode, N''), 8) = N'_MERGED_'
              THEN SUBSTRING(p.Barcode, 10 + LEN(CAST(p.Id AS nvarchar(20))), 200)
         ELSE ISNULL(p.Barcode, a.LatestBc) END,
       ProductName = ISNULL(p.Name, a.LatestName),
       -- كروت الشحن تُباع من زر الكروت بلا سجل منتج، فتُسند لتصنيفها الافتراضي
       CategoryId = CASE WHEN p.Id IS NULL AND LEFT(a.LatestBc, 5) = N'CARD-'
                         THEN @cardsCat ELSE p.CategoryId END,
       a.Units, a.Sales, a.Cost, a.Disc,
       a.AllBc
FROM Agg a
LEFT JOIN Products p ON p.Id = a.MasterId";

            // The command runs on the context's own connection. The opened flag makes the finally
            // block close only a connection this method opened itself, so a connection the caller
            // already had open stays open.
            var conn = _context.Database.GetDbConnection();
            var opened = false;
            var result = new List<ProductSalesStatistics>();
            try
            {
                if (conn.State != System.Data.ConnectionState.Open)
                {
                    await _context.Database.OpenConnectionAsync();
                    opened = true;
                }

                // The command is built on the raw ADO.NET connection, so parameters are created
                // through CreateParameter. The timeout is raised to 120 seconds for the
                // whole-history aggregate.
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.CommandTimeout = 120;
                // A null bound is sent as DBNull, which makes the SQL 'IS NULL OR' test switch
                // that side of the range off. @to is compared with <, so callers pass the day
                // after the last wanted day.
                var p1 = cmd.CreateParameter(); p1.ParameterName = "@from"; p1.Value = from.HasValue ? (object)from.Value : DBNull.Value; cmd.Parameters.Add(p1);
                var p2 = cmd.CreateParameter(); p2.ParameterName = "@to"; p2.Value = toExclusive.HasValue ? (object)toExclusive.Value : DBNull.Value; cmd.Parameters.Add(p2);
                // The local helper captures cmd and binds each slice parameter even when its
                // clause was not appended; a parameter with no matching clause is simply never
                // referenced.
                void P(string n, object? v) { var p = cmd.CreateParameter(); p.ParameterName = n; p.Value = v ?? DBNull.Value; cmd.Parameters.Add(p); }
                P("@hour", slice?.Hour);
                P("@dom", slice?.DayOfMonth);
                P("@weekday", slice?.MondayBasedWeekday); // 0=الإثنين…6=الأحد (تعريف قاعدة البيانات)
                // A product-less row whose latest barcode starts with 'CARD-' receives this fixed
                // category value instead of a null CategoryId.
                var p5 = cmd.CreateParameter(); p5.ParameterName = "@cardsCat"; p5.Value = -2; cmd.Parameters.Add(p5);

                // Ranked numbers each key's items twice. rn = 1 marks the newest item (by
                // SaleDate, then ItemId), whose name and barcode serve as fallbacks. bn = 1 keeps
                // each distinct barcode once, so STRING_AGG lists it a single time. The final
                // select prefers the master product's own name and stripped barcode over those
                // fallbacks.
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Ordinals follow the final SELECT: 0 Bc, 1 ProductName, 2 CategoryId, 3
                    // Units, 4 Sales, 5 Cost, 6 Disc, 7 AllBc. Convert accepts whichever numeric
                    // type SUM returned, and an empty sum arrives as NULL and becomes zero.
                    var qty = reader.IsDBNull(3) ? 0d : Convert.ToDouble(reader.GetValue(3));
                    var sales = reader.IsDBNull(4) ? 0m : Convert.ToDecimal(reader.GetValue(4));
                    var cost = reader.IsDBNull(5) ? 0m : Convert.ToDecimal(reader.GetValue(5));
                    var disc = reader.IsDBNull(6) ? 0m : Convert.ToDecimal(reader.GetValue(6));
                    // Bc is NULL only when the key has no product row and no latest barcode, and
                    // then it becomes an empty string.
                    var bc = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                    // AllBc is the '|'-joined list of distinct sold barcodes. For Bc '123' and
                    // AllBc '456|123', BuildBarcodeList returns ['123','456'].
                    var allBc = reader.IsDBNull(7) ? string.Empty : reader.GetString(7);
                    // QuantitySold counts base units (Quantity times PackagingUnits) while Sales
                    // uses the package Price. For example, 2 boxes of 12 at 60 give qty 24 and
                    // sales 120, so SalePrice is 5 per unit; PurchasePrice is already per unit in
                    // the Cost sum.
                    result.Add(new ProductSalesStatistics
                    {
                        Barcode = bc,
                        AllBarcodes = BuildBarcodeList(bc, allBc.Split('|', StringSplitOptions.RemoveEmptyEntries)),
                        ProductName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                        CategoryId = reader.IsDBNull(2) ? (int?)null : reader.GetInt32(2),
                        QuantitySold = qty,
                        TotalSales = sales,
                        TotalCost = cost,
                        TotalDiscountShare = disc,
                        // متوسط السعر يُحسب من المجموع: الكمية فيها كسور (الكيلو وسط القطع)
                        SalePrice = qty > 0 ? sales / (decimal)qty : 0,
                        PurchasePrice = qty > 0 ? cost / (decimal)qty : 0,
                    });
                }
            }
            finally
            {
                // This runs after the reader and command are disposed, because their using scopes
                // end inside the try.
                if (opened) await _context.Database.CloseConnectionAsync();
            }

            // Sorting happens in memory after every row has been read, highest TotalProfit first.
            return result.OrderByDescending(ps => ps.TotalProfit).ToList();
        }

        /// <summary>
        /// توزيع إجمالي الخصم على بنود الفاتورة حصةً حصةً تناسبياً إلى قيمة كل بند.
        /// بندُ الكرت لا يحمل حصة خصم، فالوزن للأصناف مباشرةً؛ وإن لم يبقَ صنفٌ بقيمةٍ وُزِّع على البنود كلّها.
        /// تُقرَّب الحصص إلى ثلاث خانات ويأخذ البند الأخير الباقي كي يساوي المجموعُ الخصمَ تماماً.
        /// </summary>
        internal static void DistributeDiscount(List<SaleItem> allItems, decimal discount, decimal totalBeforeDiscount)
        {
            // Returns without changes for null, empty or non-positive discounts, so any existing
            // DiscountShare values are left as they are.
            if (allItems == null || allItems.Count == 0 || discount <= 0) return;
            // بنود الكروت لا تحمل حصة خصمٍ (يُحاسَب بقيمتها كما هي).
            var priced = allItems.Where(si => !si.IsCard).ToList();
            // The weight is the sum of the non-card item totals, so card items receive no share in
            // the normal path.
            var weight = priced.Sum(si => si.Total);
            // Falls back to weighting over all items, cards included, using totalBeforeDiscount
            // when positive and otherwise the sum of all totals.
            if (priced.Count == 0 || weight <= 0)
            {
                priced = allItems;
                weight = totalBeforeDiscount > 0 ? totalBeforeDiscount : allItems.Sum(si => si.Total);
            }
            // A weight that is still zero or negative assigns nothing, which also prevents the
            // division by zero below.
            if (weight <= 0) return;
            decimal assigned = 0;
            // Example: a discount of 10 over three items of 30 each gives 3.333 twice and 10 -
            // 6.666 = 3.334 for the last, so the shares sum to exactly 10.
            for (int i = 0; i < priced.Count; i++)
            {
                if (i == priced.Count - 1)
                {
                    priced[i].DiscountShare = discount - assigned;
                }
                else
                {
                    // Only the non-last shares are rounded to three places; their running sum
                    // feeds the last item's remainder.
                    priced[i].DiscountShare = Math.Round(discount * (priced[i].Total / weight), 3);
                    assigned += priced[i].DiscountShare;
                }
            }
        }

        // الباركود المعروض في تقرير مبيعات الأصناف دائماً هو الباركود الأصلي.
        // الصنف المحذوف أو المدموج يحمل باركوداً بصيغة «_DELETED_id_الباركود الأصلي» أو «_MERGED_id_الباركود الأصلي»،
        // فتُحذف هذه البادئة ويُعاد الباركود الأصلي.
        private static string CleanBarcode(int productId, string barcode)
        {
            // A null or empty barcode is returned unchanged.
            if (string.IsNullOrEmpty(barcode)) return barcode;
            foreach (var prefix in new[] { "_DELETED_", "_MERGED_" })
            {
                // The marker embeds this product's own id, so a prefix naming another id is left
                // intact. For id 7, '_MERGED_7_999' becomes '999', but '_MERGED_8_999' stays as it
                // is.
                var marker = prefix + productId + "_";
                // The length test returns a barcode that is exactly the marker unchanged, instead
                // of an empty string.
                if (barcode.StartsWith(marker) && barcode.Length > marker.Length)
                    return barcode.Substring(marker.Length);
            }
            return barcode;
        }

        /// <summary>
        /// قائمة باركودات الصنف: الباركود الأصلي أولاً ثم الباركودات المجمّعة تحته بلا تكرار.
        /// </summary>
        private static string[] BuildBarcodeList(string? master, IEnumerable<string> merged)
        {
            // The list keeps first-seen order, so the master barcode, when present, is always
            // first. Duplicates are removed with a linear Contains check.
            var list = new List<string>();
            if (!string.IsNullOrEmpty(master)) list.Add(master);
            foreach (var m in merged)
                if (!string.IsNullOrEmpty(m) && !list.Contains(m)) list.Add(m);
            return list.ToArray();
        }

        /// <summary>
        /// Runs a no-tracking query with Customer, Service, User and Items eager-loaded; a null
        /// userId returns every user's sales, newest first.
        /// </summary>
        public async Task<List<Sale>> GetSalesByUserAsync(int? userId)
        {
            var query = _context.Sales
                .AsNoTracking()
                .Include(s => s.Customer)
                .Include(s => s.Service)
                .Include(s => s.User)
                .Include(s => s.Items).AsQueryable();

            if (userId.HasValue)
                query = query.Where(s => s.UserId == userId.Value);

            return await query.OrderByDescending(s => s.SaleDate).ToListAsync();
        }

        /// <summary>
        /// Like GetSalesByUserAsync, but with optional day bounds where both dates count as whole
        /// days.
        /// </summary>
        public async Task<List<Sale>> GetSalesByUserAndDateRangeAsync(int? userId, DateTime? fromDate, DateTime? toDate)
        {
            var query = _context.Sales
                .AsNoTracking()
                .Include(s => s.Customer)
                .Include(s => s.Service)
                .Include(s => s.User)
                .Include(s => s.Items).AsQueryable();

            if (userId.HasValue)
                query = query.Where(s => s.UserId == userId.Value);

            if (fromDate.HasValue)
            {
                // The from bound is truncated to midnight, so any time of day on fromDate includes
                // that entire day.
                var from = fromDate.Value.Date;
                query = query.Where(s => s.SaleDate >= from);
            }

            if (toDate.HasValue)
            {
                // toDate is inclusive: 15:30 on the 5th becomes midnight on the 6th, and the <
                // comparison keeps the whole of the 5th.
                var toExclusive = toDate.Value.Date.AddDays(1);
                query = query.Where(s => s.SaleDate < toExclusive);
            }

            return await query.OrderByDescending(s => s.SaleDate).ToListAsync();
        }

        // Shared by every instance: the columns are checked once per process.
        private static bool _packagingColumnsChecked;
        private static readonly object _checkLock = new();

        // دالة لإضافة الأعمدة المفقودة إلى جدول SaleItems
        public async Task EnsureSaleItemPackagingColumnsAsync()
        {
            // This is an unlocked fast path. The flag is set inside the lock before any SQL runs,
            // so only the first caller does the work, a concurrent caller returns at once without
            // waiting for it, and the flag is cleared again if adding the columns fails.
            if (_packagingColumnsChecked) return;
            lock (_checkLock) { if (_packagingColumnsChecked) return; _packagingColumnsChecked = true; }

            // The provider name picks between T-SQL and SQLite syntax, including the N'' Unicode
            // literal prefix used on SQL Server.
            var isSqlServer = _context.Database.ProviderName?.Contains("SqlServer") ?? false;
            // The probe selects no rows because of WHERE 1=0; it only throws when PackagingId is
            // missing, which sends control to the add-columns catch.
            try
            {
                // يفشل هذا الاستعلام إن كان العمود غائباً فيُنتقل إلى إضافته
                await _context.Database.ExecuteSqlRawAsync("SELECT PackagingId FROM SaleItems WHERE 1=0");
                // تحصين: تملأ القيم المفقودة في البنود القديمة
                var defaultLabel = isSqlServer ? "N'قطعة'" : "'قطعة'";
                // The backfill sets missing names to a label and zero or null units to 1. A
                // failure here is swallowed on SQLite only. On SQL Server it reaches the outer
                // catch, whose guarded batch then runs harmlessly.
                try
                {
                    await _context.Database.ExecuteSqlRawAsync(
                        "UPDATE SaleItems SET PackagingName = COALESCE(PackagingName, " + defaultLabel + "), " +
                        "PackagingUnits = CASE WHEN PackagingUnits IS NULL OR PackagingUnits = 0 THEN 1 ELSE PackagingUnits END " +
                        "WHERE PackagingName IS NULL OR PackagingUnits IS NULL OR PackagingUnits = 0");
                }
                catch when (!isSqlServer)
                {
                }
            }
            catch
            {
                // إضافة الأعمدة المفقودة
                try
                {
                    // On SQL Server, each ALTER is guarded by a sys.columns lookup, so rerunning
                    // the batch skips existing columns before the null backfill runs.
                    if (isSqlServer)
                    {
                        await _context.Database.ExecuteSqlRawAsync(@"
                            IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID(N'SaleItems') AND name = 'PackagingId')
                            BEGIN
                                ALTER TABLE SaleItems ADD PackagingId INT NULL;
                            END

                            IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID(N'SaleItems') AND name = 'PackagingName')
                            BEGIN
                                ALTER TABLE SaleItems ADD PackagingName NVARCHAR(50) DEFAULT N'وحدة';
                            END

                            IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID(N'SaleItems') AND name = 'PackagingUnits')
                            BEGIN
                                ALTER TABLE SaleItems ADD PackagingUnits INT DEFAULT 1;
                            END

                        ");
                        await _context.Database.ExecuteSqlRawAsync(@"
                            -- ✅ تحديث السجلات القديمة التي لديها قيم NULL
                            UPDATE SaleItems SET PackagingName = N'وحدة' WHERE PackagingName IS NULL;
                            UPDATE SaleItems SET PackagingUnits = 1 WHERE PackagingUnits IS NULL;
                        ");
                    }
                    else
                    {
                        // SQLite: إضافة الأعمدة واحداً تلو الآخر مع معالجة الأخطاء
                        try { await _context.Database.ExecuteSqlRawAsync("ALTER TABLE SaleItems ADD COLUMN PackagingId INTEGER NULL"); } catch { }
                        // Each SQLite statement runs in its own try, so an error such as the
                        // column already existing is ignored and the following statements still
                        // run.
                        try { await _context.Database.ExecuteSqlRawAsync("ALTER TABLE SaleItems ADD COLUMN PackagingName TEXT DEFAULT 'قطعة'"); } catch { }
                        try { await _context.Database.ExecuteSqlRawAsync("ALTER TABLE SaleItems ADD COLUMN PackagingUnits INTEGER DEFAULT 1"); } catch { }

                        // ✅ تحديث السجلات القديمة التي لديها قيم NULL
                        try { await _context.Database.ExecuteSqlRawAsync("UPDATE SaleItems SET PackagingName = 'قطعة' WHERE PackagingName IS NULL"); } catch { }
                        // Rows added before these columns existed are filled last, after all three
                        // ALTER attempts.
                        try { await _context.Database.ExecuteSqlRawAsync("UPDATE SaleItems SET PackagingUnits = 1 WHERE PackagingUnits IS NULL"); } catch { }
                    }
                }
                catch (Exception)
                {
                    lock (_checkLock) { _packagingColumnsChecked = false; }
                }
            }
        }
        
        /// <summary>
        /// Maps a nullable user id to a filter mode and value: null gives (0, DBNull), 0 gives (1,
        /// DBNull), and any other id, such as 5, gives (2, 5).
        /// </summary>
        private static (int UserFilter, object UserId) UserFilterParams(int? userId) => userId switch
        {
            null => (0, DBNull.Value),
            0 => (1, DBNull.Value),
            _ => (2, userId.Value),
        };

        /// <summary>
        /// A null value becomes DBNull. Otherwise the value is truncated to its date: 15:30 on the
        /// 5th yields midnight on the 5th, or midnight on the 6th when exclusiveNextDay is true.
        /// </summary>
        private static Microsoft.Data.SqlClient.SqlParameter DateParam(DateTime? value, bool exclusiveNextDay)
        {
            // النوع المُعلَن DateTime2 صراحةً؛ والحدّ المغلق يُحوَّل إلى بداية اليوم التالي.
            return new Microsoft.Data.SqlClient.SqlParameter("?", System.Data.SqlDbType.DateTime2)
            {
                Value = value is null ? DBNull.Value : (exclusiveNextDay ? value.Value.Date.AddDays(1) : value.Value.Date),
            };
        }
    }
}
