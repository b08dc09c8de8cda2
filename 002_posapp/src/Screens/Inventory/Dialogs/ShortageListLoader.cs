/*
 * Loads the shortage list, rebuilds single rows and registers shortages, each on a pool thread
 * with its own database context that is disposed when the work ends. Every public entry point
 * wraps its work in Task.Run and takes a context factory, so no context is ever shared with the UI
 * thread. The bulk load takes the registered shortage ids from ShortageService and reads those
 * products. It keeps only rows that pass IsListed, then adds pulse figures and purchase data. The
 * single-row paths reuse a cached pulse map when the caller passes one, and they return the map so
 * it can be cached.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs;

/// <summary>
/// تحميل قائمة النواقص وقراءتها خارج خيط الواجهة.
///
/// كلُّ استعلامٍ هنا يُنفَّذ داخل <c>Task.Run</c> بسياقٍ مخصّصٍ مستقلّ، فتُظهر الواجهة
/// شاشة التحميل فوراً ثمّ يُكمَل الملء.
///
/// معادلة القائمة واحدة: الصنف يُعرَض إن كان تحت حدّه الأدنى أو كانت كمّيّته سالبة.
/// </summary>
internal static class ShortageListLoader
{
    /// <summary>منفذٌ للاختبار فقط: مصنعٌ يُعيد سياقاً لمسار القراءة الحيّة بدل المصنع الممرَّر.
    /// <c>null</c> في الإنتاج.</summary>
    internal static Func<AppDbContext>? LiveContextOverrideForTest;

    /// <summary>
    /// A fixed message for callers to show when printing is refused. The two line breaks split it
    /// into a reason paragraph and an action paragraph.
    /// </summary>
    internal const string PrintBlockedOffline = "تعذّر التحقّق من قائمة النواقص على السيرفر الآن، فلم تُطبع الورقة كي لا تخرج قائمةٌ قديمة فيها أصنافٌ أُزيلت.\n\nتأكّد من الاتصال بالسيرفر وأعد المحاولة.";

    /// <summary>سياقُ قاعدةٍ جديدٍ لكلّ استعلام — لا يُشارَك سياقٌ بين خيوط (الواجهة وخيطُ العمل).</summary>
    internal static AppDbContext NewAppContext() =>
        App.ServiceProvider.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();

    /// <summary>تحميلٌ خارج خيط الواجهة بسياقٍ جديد يُتخلَّص منه بعد الانتهاء.</summary>
    internal static Task<Loaded> LoadOffUiAsync(Func<AppDbContext> makeContext, bool withRanks) =>
        Task.Run(async () =>
        {
            // The context is created inside the pool thread and lives until the awaited load
            // finishes. Disposing it earlier would break the queries that are still running.
            using var ctx = makeContext();
            return await LoadCoreAsync(ctx, withRanks);
        });

    /// <summary>يبني قائمة <see cref="LowStockProductItem"/> مع خريطة النبض وترتيب الفئات.
    /// <c>ProfitRank</c> تُكتب على المنتَج عند طلب الترتيب.</summary>
    internal static async Task<Loaded> LoadCoreAsync(AppDbContext ctx, bool withRanks)
    {
        // هويّةُ الخيط الذي حُمِّلت فيه القائمة.
        int threadId = Environment.CurrentManagedThreadId;
        // Only products already registered as shortages are candidates. A product that is below
        // its minimum but not registered never appears here.
        var shortageIds = await new ShortageService(ctx).GetActiveShortageProductIdsAsync();
        // When there are no ids, the Contains query is skipped and the result is an empty list.
        var products = shortageIds.Count == 0
            ? new List<Product>()
            : await ctx.Products.AsNoTracking()
                .Where(p => p.IsActive && shortageIds.Contains(p.Id))
                .ToListAsync();
        // تُستبقى فقط الأصناف التي تحقّق معادلة القائمة.
        products = products.Where(p => IsListed(p.Quantity, p.MinimumQuantity)).ToList();
        // Category order is read before the empty check, so even an empty result carries the
        // ordering.
        var categoryOrder = await ctx.Categories.AsNoTracking()
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name)
            .Select(c => c.Name)
            .ToListAsync();

        // This early return skips the pulse and rank queries. Items and Pulse keep their empty
        // defaults.
        if (products.Count == 0)
            return new Loaded { CategoryOrder = categoryOrder, LoadThreadId = threadId };

        // The pulse map is computed once and fed to GetProfitRanksAsync, so the ranks and the
        // per-row figures use the same data.
        var pulseService = new ProductPulseService(ctx);
        var pulse = await pulseService.GetPulseAsync();
        var ranks = withRanks
            ? await pulseService.GetProfitRanksAsync(pulse)
            : new Dictionary<int, int>();

        // The date is taken once, so every row is computed against the same day even if the load
        // crosses midnight.
        var today = DateTime.Now.Date;
        var items = products.Select(p =>
        {
            // The rank is written onto the untracked Product instance, so it is not saved through
            // this context. A product missing from the ranks gets 0.
            if (withRanks) p.ProfitRank = ranks.TryGetValue(p.Id, out var rank) ? rank : 0;
            var item = new LowStockProductItem(p);
            // A product with no pulse entry keeps the item's default sales figures and purchase
            // priority.
            if (pulse.TryGetValue(p.Id, out var prod))
            {
                item.DailyProfit = prod.DailyProfit(today, p.Quantity);
                item.DailyUnits = prod.DailyUnits(today, p.Quantity);
                item.CoverDays = prod.CoverDays(p.Quantity, today);
                // أولويّة الشراء: ما يُفقد في دورةٍ من ٧ أيّام.
                item.PurchasePriority = prod.LostPerCycle(p.Quantity, today, 7);
            }
            return item;
        }).ToList();

        // تجهيز بيانات الشراء خارج خيط الواجهة.
        await LowStockDialogViewModel.EnrichPurchaseDataAsync(ctx, items);

        // Pulse is returned so that BuildOneOffUiAsync and AddOneOffUiAsync can reuse it instead
        // of reloading it.
        return new Loaded
        {
            Items = items, Pulse = pulse, CategoryOrder = categoryOrder,
            LoadThreadId = threadId
        };
    }

    /// <summary>معادلة القائمة: الصنف يُعرَض إن كان تحت حدّه الأدنى أو كانت كمّيّته سالبة.</summary>
    internal static bool IsListed(double quantity, double? minimum) =>
        ProductStatusRule.IsStockLow(quantity, minimum) || quantity < 0d;

    /// <summary>الحقائق الحيّة للنواقص المسجَّلة غير المشتراة لأصنافٍ نشطة، مفهرسةً بمعرّف الصنف.</summary>
    internal static Task<Dictionary<int, LiveFact>> LiveListOffUiAsync(Func<AppDbContext> makeContext) =>
        Task.Run(async () =>
        {
            // When the test hook is set, it replaces the caller's factory for this path only.
            using var ctx = (LiveContextOverrideForTest ?? makeContext)();
            // The inner join drops unpurchased shortage rows whose product is inactive or missing.
            var quick = await ctx.CustomShortages.AsNoTracking().Where(s => !s.IsPurchased)
                .Join(ctx.Products.AsNoTracking().Where(p => p.IsActive),
                    s => s.ProductId, p => p.Id,
                    (s, p) => new { p.Id, p.Name, p.Barcode, p.Quantity, p.MinimumQuantity,
                        p.SalePrice, p.PurchasePrice, p.CategoryId })
                .ToListAsync();
            var set = new Dictionary<int, LiveFact>();
            // If a product has several unpurchased shortage rows, the indexer overwrites the entry
            // instead of throwing as Add would. Each row carries the same product values.
            foreach (var p in quick)
                set[p.Id] = new LiveFact(p.Name, p.Barcode, p.Quantity, p.MinimumQuantity,
                    p.SalePrice, p.PurchasePrice, p.CategoryId);
            return set;
        });

    /// <summary>يبني عرض صنفٍ واحد من القاعدة خارج خيط الواجهة. يُعيد النبض المستعمَل
    /// (المخزَّن إن وُجد وإلّا المحمَّل للتوّ)، والعرضُ <c>null</c> إن لم يعد الصنف نشطاً.</summary>
    internal static Task<(LowStockProductItem?, Dictionary<int, ProductPulse>)> BuildOneOffUiAsync(
        Func<AppDbContext> makeContext, int productId, Dictionary<int, ProductPulse>? cachedPulse) =>
        Task.Run(async () =>
        {
            using var ctx = makeContext();
            var fresh = await ctx.Products.AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == productId && p.IsActive);
            // The pulse is resolved before the null check, so the returned map is never null even
            // when the product is gone.
            var pulse = cachedPulse ?? await new ProductPulseService(ctx).GetPulseAsync();
            if (fresh == null)
                return (null, pulse);
            var item = await BuildItemAsync(ctx, fresh, pulse);
            return (item, pulse);
        });

    /// <summary>
    /// Only PurchasePriority is set here, using the same 7-day cycle as the bulk load. DailyProfit,
    /// DailyUnits, CoverDays and ProfitRank are not filled.
    /// </summary>
    private static async Task<LowStockProductItem> BuildItemAsync(
        AppDbContext ctx, Product fresh, Dictionary<int, ProductPulse> pulse)
    {
        var item = new LowStockProductItem(fresh);
        if (pulse.TryGetValue(fresh.Id, out var p))
            item.PurchasePriority = p.LostPerCycle(fresh.Quantity, DateTime.Now.Date, 7);
        // A one-item list is passed so the single row goes through the same enrichment as the bulk
        // list.
        await LowStockDialogViewModel.EnrichPurchaseDataAsync(ctx, new List<LowStockProductItem> { item });
        return item;
    }

    /// <summary>عددُ الأصناف المسجَّلة نواقصَ، ومعرّفاتُ الأصناف التي تحت الحدّ الأدنى ولم تُسجَّل.</summary>
    internal static Task<(int RegisteredShortageCount, List<int> UnregisteredBelowMinimumIds)>
        CountEmptyTruthOffUiAsync(Func<AppDbContext> makeContext) =>
        Task.Run(async () =>
        {
            using var ctx = makeContext();
            var svc = new ShortageService(ctx);
            // These are two separate reads on one context. The count is of registered product ids,
            // not of shortage rows.
            var registeredShortageCount = (await svc.GetActiveShortageProductIdsAsync()).Count;
            var unregisteredBelowMinimumIds = await svc.GetUnregisteredBelowMinimumIdsAsync();
            return (registeredShortageCount, unregisteredBelowMinimumIds);
        });

    /// <summary>تسجيل الأصناف المعروضة التي تحت الحدّ الأدنى نواقصَ، في الخيط الخلفيّ.</summary>
    internal static Task<List<int>> RegisterBelowMinimumOffUiAsync(
        Func<AppDbContext> makeContext, IReadOnlyCollection<int> shownIds) =>
        Task.Run(async () =>
        {
            using var ctx = makeContext();
            // The fixed text is stored as the note on each registration. The returned ids are
            // whatever the service reports back.
            return await new ShortageService(ctx).RegisterBelowMinimumAsync(shownIds, "تحت الحدّ الأدنى");
        });

    /// <summary>إضافةٌ يدويّة في الخيط الخلفيّ: يُقرأ الصنف طازجاً بمفتاحه، ويُسجَّل ناقصاً،
    /// ثمّ يُبنى عرضه. إن لم يعد الصنف نشطاً تُرمى <see cref="ProductGoneException"/>.</summary>
    internal static Task<LowStockProductItem> AddOneOffUiAsync(
        Func<AppDbContext> makeContext, Product product, Dictionary<int, ProductPulse>? cachedPulse, string note) =>
        Task.Run(async () =>
        {
            using var ctx = makeContext();
            // The product is re-read by id rather than trusting the passed instance. A product
            // that was deleted, merged or deactivated since it was selected raises
            // ProductGoneException here.
            var fresh = await ctx.Products.AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == product.Id && p.IsActive)
                ?? throw new ProductGoneException();
            // يكفي أن يكون الصنف مسجَّلاً ناقصاً بعد المحاولة، سواءٌ سجّلناه الآن أم كان مسجَّلاً.
            if (!await new ShortageService(ctx).AddAsync(fresh.Id, note) &&
                !await ctx.CustomShortages.AsNoTracking()
                    .AnyAsync(s => s.ProductId == fresh.Id && !s.IsPurchased))
                throw new InvalidOperationException("لم يُحفظ في القاعدة — أعد المحاولة");
            // The pulse is loaded after registration, on the same context, and only when the
            // caller has no cached map.
            var pulse = cachedPulse ?? await new ProductPulseService(ctx).GetPulseAsync();
            return await BuildItemAsync(ctx, fresh, pulse);
        });

    /// <summary>
    /// The result of one bulk load. The empty-collection defaults mean the early return never hands
    /// back null collections.
    /// </summary>
    internal sealed class Loaded
    {
        public List<LowStockProductItem> Items { init; get; } = new();
        public Dictionary<int, ProductPulse> Pulse { init; get; } = new();
        public List<string> CategoryOrder { init; get; } = new();

        /// <summary>هويّة الخيط العامل الذي جرت فيه هذه القراءة.</summary>
        public int LoadThreadId { init; get; }
    }

    /// <summary>الحقائق الحيّة لصنفٍ مسجَّلٍ ناقصاً.</summary>
    internal readonly record struct LiveFact(
        string Name, string Barcode, double Quantity, double? MinimumQuantity,
        decimal SalePrice, decimal PurchasePrice, int? CategoryId)
    {
        /// <summary>هل يحقّق الصنف معادلة القائمة.</summary>
        internal bool Listed => ShortageListLoader.IsListed(Quantity, MinimumQuantity);

        /// <summary>مطابقةُ كلّ الحقول مع الصنف المعطى.</summary>
        internal bool Matches(Product p) =>
            p.Name == Name && p.Barcode == Barcode && p.Quantity == Quantity
            && p.MinimumQuantity == MinimumQuantity
            && p.SalePrice == SalePrice && p.PurchasePrice == PurchasePrice
            && p.CategoryId == CategoryId;
    }

    /// <summary>الصنفُ اختفى (حُذف/دُمج) بين اختياره ووصول الطلب.</summary>
    internal sealed class ProductGoneException : Exception
    {
        /// <summary>
        /// The message is fixed, so callers can catch this type to tell a vanished product apart
        /// from a failed save.
        /// </summary>
        public ProductGoneException() : base("الصنف لم يعد في المخزون (حُذف أو دُمج)") { }
    }
}
