/*
 * Measures how long each screen's data queries take, by running the same service calls the screens
 * use against either a SQL Server connection string or a temporary, upgraded copy of a SQLite
 * file. Run builds one set of context options; the local function make creates a fresh
 * AppDbContext from them, and each Step calls make. Steps are iterated lazily in order. The first
 * step fills sample values that later steps capture, so the order matters. Each step runs twice,
 * cold then warm, and the report text is both printed and returned.
 */
using Microsoft.EntityFrameworkCore;

namespace pos_app.Data.Upgrade;

/// <summary>
/// يَقيس زَمن فَتح كُل شاشة على قاعدة البِيانات الحَقيقية، باردًا ودافِئًا.
/// كُل استعلام شاشة هُنا يَستَدعي الخِدمة نَفسها التي تَستَدعيها الشاشة.
/// </summary>
public static partial class ScreenPerfProbe
{
    /// <param name="target">
    /// مَسار ملف SQLite أو <c>sqlserver:&lt;connection-string&gt;</c>.
    /// ملف SQLite الأصلي لا يُلمَس: يُنسَخ مع مفتاحه المحليّ إلى مَكان مُؤَقَّت، ويُرقّى ويُقاس هُناك.
    /// </param>
    public static string Run(string target)
    {
        var sb = new System.Text.StringBuilder();
        // Every report line goes to both the console and the buffer, so the returned string
        // matches what was printed.
        void Say(string s) { sb.AppendLine(s); System.Console.WriteLine(s); }

        // Both stay null on the SQL Server path, so the finally block deletes no directory there
        // and disposes nothing.
        string? workDir = null;
        Microsoft.Data.Sqlite.SqliteConnection? keepAlive = null;
        try
        {
            Microsoft.EntityFrameworkCore.DbContextOptions<AppDbContext> options;
            // The prefix match ignores case, and everything after the colon is passed unchanged as
            // the connection string, so "SQLSERVER:abc" uses "abc".
            if (target.StartsWith("sqlserver:", StringComparison.OrdinalIgnoreCase))
            {
                var connStr = target["sqlserver:".Length..];
                options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<AppDbContext>()
                    .UseSqlServer(connStr)
                    .Options;
                Say("المحرّك: SQL Server");
            }
            else
            {
                // القياس على نُسخَة مُؤَقَّتة: الترقية تُعَدِّل المخطَّط، والمَلف الأصلي يَبقى كما هو
                workDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "screen-perf-" + Guid.NewGuid().ToString("N"));
                // A fresh GUID folder under the temp path means repeated runs never collide and
                // the whole folder can be deleted recursively at the end.
                System.IO.Directory.CreateDirectory(workDir);
                var local = System.IO.Path.Combine(workDir, "pos.db");
                System.IO.File.Copy(target, local);
                // The -wal and -shm sidecar files are copied too, so changes still held in the
                // write-ahead log and not yet checkpointed come along with the copy.
                foreach (var ext in new[] { "-wal", "-shm" })
                    if (System.IO.File.Exists(target + ext)) System.IO.File.Copy(target + ext, local + ext);

                // المفتاح يُقرَأ من db.key بجانب المَلف ويُفَعَّل عبر TestShopKey أثناء الترقية
                var keyFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(target)!, "db.key");
                // The key text is trimmed, and a missing or blank key file leads to UseNone, so an
                // unencrypted database is upgraded without a key.
                var key = System.IO.File.Exists(keyFile) ? System.IO.File.ReadAllText(keyFile).Trim() : null;

                // The using scope ends right after the upgrade, so this key setting only covers
                // UpgradeDatabase; the measuring connection applies the key itself further down.
                using (string.IsNullOrWhiteSpace(key) ? TestShopKey.UseNone() : TestShopKey.Use(key))
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var upgrader = new DatabaseUpgradeService("Data Source=" + local + ";Pooling=False", false);
                    upgrader.UpgradeDatabase();
                    // The stopwatch is started inside the key scope and read right after
                    // UpgradeDatabase, so the printed time covers the upgrade only, not the file
                    // copy.
                    Say($"ترقية النسخة إلى مخطط هذا الإصدار (أوّل إقلاعٍ بعد التحديث): {sw.ElapsedMilliseconds} ms");
                }

                // Any pooled connections to the copy are released before the single measuring
                // connection is opened.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

                // This one open connection is handed to UseSqlite, so every context from make
                // shares it and does not open or close it itself; it stays open until the finally
                // block.
                keepAlive = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + local + ";Pooling=False");
                keepAlive.Open();
                using (var pragma = keepAlive.CreateCommand())
                {
                    // The key is set first, because an encrypted file cannot be read until it is
                    // keyed. Double quotes in the key are doubled so that they cannot end the
                    // quoted literal early.
                    if (!string.IsNullOrWhiteSpace(key)) { pragma.CommandText = "PRAGMA cipher='sqlcipher'; PRAGMA legacy=4; PRAGMA key=\"x'" + key.Replace("\"", "\"\"") + "'\";"; pragma.ExecuteNonQuery(); }
                    pragma.CommandText = @"
                PRAGMA journal_mode = WAL;          -- قِراءة/كِتابة مُتَوازِيَة
                PRAGMA synchronous = FULL;           -- لا تضيع فاتورةٌ حُفظت مع انقطاع الكهرباء (الفحص الجنائي 2026-09-25)
                PRAGMA busy_timeout = 30000;         -- 30 ثانية انتِظار لَو مَقفول
                PRAGMA cache_size = -8000;           -- 8MB كاش صفحات لكل اتصال (كان 50MB × كل اتصالٍ مجمَّع)
                PRAGMA temp_store = MEMORY;          -- جَداوِل مُؤَقَّتة في RAM
                PRAGMA mmap_size = 0;                -- لا حجز 256MB من فضاء عناوين 32-بت لكل اتصال
                PRAGMA wal_autocheckpoint = 1000;    -- checkpoint كُل 1000 صَفحة (4MB) — يَمنَع نُمو WAL
                PRAGMA threads = 2;                  -- worker threads لِلفَهارِس + ORDER BY
            ";
                    // These settings apply only to the keepAlive connection, before any context
                    // uses it, so every measured query runs under them.
                    pragma.ExecuteNonQuery();
                }
                options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<AppDbContext>()
                    .UseSqlite(keepAlive)
                    .Options;
                // Integer division by 1048576 (bytes per MB) rounds down, so a copy of 5,500,000
                // bytes prints as 5 MB.
                Say($"المحرّك: SQLite — نسخة {new System.IO.FileInfo(local).Length / 1048576} MB{(string.IsNullOrWhiteSpace(key) ? "" : " (مشفّرة)")}");
            }

            // A new context on each call keeps steps from sharing tracked entities, while all of
            // them still use the same options and, for SQLite, the same connection.
            AppDbContext make() => new(options);

            // سِجِلّ التدقيق يَكتُب في القاعدة المُقاسة نَفسها
            pos_app.Shared.Services.AuditService.ContextFactoryOverride = make;

            // Each Count is a separate query. The table sizes give scale for the timings that
            // follow.
            using (var probe = new AppDbContext(options))
                Say($"الأصناف {probe.Products.Count()} · المبيعات {probe.Sales.Count()} · بنود البيع {probe.SaleItems.Count()} · الزبائن {probe.Customers.Count()} · " +
                    $"حركات الزبائن {probe.CustomerTransactions.Count()} · الموردون {probe.Suppliers.Count()} · بنود الشراء {probe.PurchaseItems.Count()}");

            Say("");
            // The widths match the rows printed below: -14 and -46 pad the text columns to the
            // left, and 8 and 9 pad the numbers to the right.
            Say($"{"الشاشة",-14} {"الفعل",-46} {"بارد ms",8} {"دافئ ms",8} {"صفوف",8} {"ذاكرة MB",9}");
            var results = new List<(Step Step, long Cold, long Warm, int Rows, double AllocMB, string? Error)>();
            // Steps is lazy, so each step is created only when reached. The first step's lambda
            // fills the sample variables that later lambdas read; if it fails they stay null, and
            // the later steps that depend on them may fail and be recorded as errors.
            foreach (var step in Steps())
            {
                // The -1 values remain if the step throws before that timing is read; a failed
                // step is printed with its error instead of its numbers.
                long cold = -1, warm = -1;
                int rows = 0;
                double allocMB = 0;
                string? err = null;
                try
                {
                    // Only allocations made on this thread are counted, and only for the cold run,
                    // so work that resumes on other threads is not included in the MB figure.
                    var a0 = GC.GetAllocatedBytesForCurrentThread();
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // The row count comes from the cold run. The warm run repeats the same lambda
                    // with the same factory, so any one-time cost is paid only by the first call.
                    rows = step.Run(make).GetAwaiter().GetResult();
                    cold = sw.ElapsedMilliseconds;
                    allocMB = (GC.GetAllocatedBytesForCurrentThread() - a0) / 1048576.0;
                    sw.Restart();
                    step.Run(make).GetAwaiter().GetResult();
                    warm = sw.ElapsedMilliseconds;
                }
                catch (Exception ex) { err = ex.GetType().Name + ": " + ex.Message.Split('\n')[0]; }
                results.Add((step, cold, warm, rows, allocMB, err));
                if (err != null) Say($"{step.Screen,-14} {step.Action,-46} ✗ {err}");
                else Say($"{step.Screen,-14} {step.Action,-46} {cold,8} {warm,8} {rows,8} {allocMB,9:0.0}");
            }

            Say("");
            // Only successful steps whose warm time is at least 300 ms are listed, slowest first;
            // warm times of 450 and 320 appear in that order, and 299 is left out.
            var hot = results.Where(r => r.Error == null && r.Warm >= 300).OrderByDescending(r => r.Warm).ToList();
            Say(hot.Count == 0
                ? "لا خطوة دافئة ≥ 300ms"
                : "الأبطأ (دافئ ≥ 300ms): " + string.Join(" · ", hot.Select(r => $"{r.Step.Screen}/{r.Step.Action} {r.Warm}ms")));
            var fails = results.Count(r => r.Error != null);
            // The final line reads OK only when no step recorded an error.
            Say(fails == 0 ? "OK" : $"FAIL ({fails} خطوة فشلت)");

            return sb.ToString();
        }
        finally
        {
            // Cleanup runs even if the probe throws, and errors during dispose or delete are
            // swallowed so the first exception is not hidden.
            pos_app.Shared.Services.AuditService.ContextFactoryOverride = null;
            try { keepAlive?.Dispose(); } catch { }
            // تَفريغ المُجَمَّع قَبل حَذف النُسخة المُؤَقَّتة حتى لا يَبقى المَلف مَقفولاً
            if (workDir != null)
                try { Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); System.IO.Directory.Delete(workDir, true); } catch { }
        }
    }

    /// <summary>
    /// The iterator body runs on the first MoveNext, so today and the period starts are fixed when
    /// the step loop begins. The sample fields are shared by all the lambdas below.
    /// </summary>
    private static IEnumerable<Step> Steps()
    {
        // عَيِّنات حَقيقية من قاعدة العَمَل
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        var yearStart = new DateTime(today.Year, 1, 1);
        string? sampleBarcode = null, sampleName = null;
        int? heaviestCustomer = null, busiestUser = null;

        // This step also runs twice, and its warm run recomputes the same samples. It always
        // reports 1 row.
        yield return new Step("تهيئة", "اختيار عيّنات حقيقية (باركود/اسم/زبون/موظف)", async make =>
        {
            using var ctx = make();
            // الصنف الأكثر مَبيعًا يُعطي عَيِّنة باركود واسم واقعية
            var top = await ctx.SaleItems.AsNoTracking().Where(i => i.ProductId != null)
                .GroupBy(i => i.ProductId).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefaultAsync();
            // If no sale item has a product, top is null and matches nothing, so the first product
            // is used instead; with no products at all FirstAsync throws and this step is recorded
            // as failed.
            var p = await ctx.Products.AsNoTracking().Where(x => x.Id == top)
                .Select(x => new { x.Barcode, x.Name }).FirstOrDefaultAsync()
                 ?? await ctx.Products.AsNoTracking()
                    .Select(x => new { x.Barcode, x.Name }).FirstAsync();
            sampleBarcode = p.Barcode;
            // Only the first word of the name is used as the search term, and "a" is used when the
            // name is null or blank.
            sampleName = (p.Name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "a";
            // أثقلُ زبونٍ وموظف بعَدَدِ الحركات
            heaviestCustomer = await ctx.CustomerTransactions.AsNoTracking().GroupBy(t => t.CustomerId)
                .OrderByDescending(g => g.Count()).Select(g => (int?)g.Key).FirstOrDefaultAsync();
            busiestUser = await ctx.Sales.AsNoTracking().Where(s => s.UserId != null)
                .GroupBy(s => s.UserId).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefaultAsync();
            return 1;
        });

        // ── المبيعات ──
        yield return new Step("المبيعات", "مسح باركود (GetProductByBarcodeAsync)", async make => { using var ctx = make(); var ss = new pos_app.Shared.Services.SalesService(ctx, new pos_app.Shared.Services.ProductService(ctx)); return await ss.GetProductByBarcodeAsync(sampleBarcode!) != null ? 1 : 0; });
        yield return new Step("المبيعات", "بحث بالاسم (SearchProductsAsync)", async make => { using var ctx = make(); var ss = new pos_app.Shared.Services.SalesService(ctx, new pos_app.Shared.Services.ProductService(ctx)); return (await ss.SearchProductsAsync(sampleName!)).Count; });
        // The row count is the sum of customers, suppliers and services.
        yield return new Step("نافذة الدفع", "الزبائن + الموردون + الخدمات", async make => { using var ctx = make(); int n = (await new pos_app.Shared.Services.CustomerService(ctx).GetAllCustomersAsync()).Count; n += (await new pos_app.Shared.Services.SupplierService(ctx).GetAllSuppliersAsync()).Count; n += (await new pos_app.Shared.Services.ServiceManagementService(ctx).GetAllAsync()).Count; return n; });
        yield return new Step("المخزون", "الكتالوج (GetAllProductsAsync)", async make => { using var ctx = make(); return (await new pos_app.Shared.Services.ProductService(ctx).GetAllProductsAsync()).Count; });
        yield return new Step("المخزون", "نبض الأصناف (GetPulseAsync 90)", async make => { using var ctx = make(); return (await new pos_app.Shared.Services.ProductPulseService(ctx, null).GetPulseAsync(90)).Count; });

        // ── الزبائن ──
        yield return new Step("الزبائن", "القائمة (GetAllCustomersAsync)", async make => { using var ctx = make(); return (await new pos_app.Shared.Services.CustomerService(ctx).GetAllCustomersAsync()).Count; });
        // A null sample gives 0 rows without calling the service.
        yield return new Step("الزبائن", "حركات أثقل زبون (GetCustomerTransactionsAsync)", async make => { using var ctx = make(); return heaviestCustomer == null ? 0 : (await new pos_app.Shared.Services.CustomerService(ctx).GetCustomerTransactionsAsync(heaviestCustomer.Value)).Count; });

        // ── الموردون ──
        yield return new Step("الموردون", "القائمة (GetAllSuppliersAsync)", async make => { using var ctx = make(); return (await new pos_app.Shared.Services.SupplierService(ctx).GetAllSuppliersAsync()).Count; });

        // ── الخزينة ──
        yield return new Step("الخزينة", "ملخّص وردية أنشط موظف", async make => { using var ctx = make(); var t = new pos_app.Shared.Services.TreasuryService(ctx, null); await t.GetSessionSummaryAsync(busiestUser, null); return 1; });
        // Up to 501 rows are requested, but the reported count is capped at 500, so a result of
        // 501 prints as 500.
        yield return new Step("الخزينة", "نافذة مبيعات الوردية النقدية (أحدث صفحة)", async make => { using var ctx = make(); var t = new pos_app.Shared.Services.TreasuryService(ctx, null); return Math.Min((await t.GetSessionCashSalesAsync(busiestUser, null, 501, null)).Count, 500); });
        yield return new Step("الخزينة", "ورديات أنشط موظف المغلقة (0 = لم تُغلق قطّ)", async make => { using var ctx = make(); return await ctx.CashRegisterSessions.AsNoTracking().CountAsync(x => x.UserId == busiestUser); });
        // Counts days from the last session close, or from this user's earliest sale if none is
        // found; the cast truncates, so 2.7 days gives 2, and no date at all gives 0.
        yield return new Step("الخزينة", "عمر ورديته المفتوحة بالأيام", async make => { using var ctx = make(); var t = new pos_app.Shared.Services.TreasuryService(ctx, null); var from = await t.GetLastCloseDateAsync(busiestUser) ?? await ctx.Sales.AsNoTracking().Where(x => x.UserId == busiestUser).OrderBy(x => x.SaleDate).Select(x => (DateTime?)x.SaleDate).FirstOrDefaultAsync(); return from == null ? 0 : (int)(DateTime.Now - from.Value).TotalDays; });

        // ── الفواتير ──
        yield return new Step("الفواتير", "تبويب المبيعات — الشهر", async make => { using var ctx = make(); return (await new pos_app.Shared.Services.SalesService(ctx, new pos_app.Shared.Services.ProductService(ctx)).GetSalesDisplayModelsAsync(null, monthStart, today.AddDays(1))).Count; });
        yield return new Step("الفواتير", "تبويب المنتجات المباعة — الشهر", async make => { using var ctx = make(); return (await new pos_app.Shared.Services.SalesService(ctx, new pos_app.Shared.Services.ProductService(ctx)).GetSaleItemsDisplayModelsAsync(null, monthStart, today.AddDays(1))).Count; });
        yield return new Step("الفواتير", "مجاميع الرأس الأربعة — السنة", async make =>
        {
            // The four totals are awaited one after another through the same make, and the step
            // reports a fixed 4 rather than a row count.
            var totals = new pos_app.Shared.Services.InvoiceTotalsService(new Factory(make));
            await totals.GetSalesNetTotalAsync(yearStart, today.AddDays(1), null);
            await totals.GetPurchasesNetTotalAsync(yearStart, today.AddDays(1), null);
            await totals.GetDebtsNetTotalAsync(yearStart, today.AddDays(1), null);
            await totals.GetSoldProductsNetTotalAsync(yearStart, today.AddDays(1), null);
            return 4;
        });
        // Opens the sale with the highest Id; FirstAsync throws when there are no sales, which
        // records this step as failed.
        yield return new Step("الفواتير", "فتح فاتورة (GetSaleByIdAsync)", async make => { using var ctx = make(); var id = await ctx.Sales.AsNoTracking().OrderByDescending(s => s.Id).Select(s => s.Id).FirstAsync(); var ss = new pos_app.Shared.Services.SalesService(ctx, new pos_app.Shared.Services.ProductService(ctx)); return await ss.GetSaleByIdAsync(id) != null ? 1 : 0; });
        // Unlike sales, a database with no purchases returns 0 instead of failing.
        yield return new Step("الفواتير", "فتح فاتورة شراء (GetPurchaseByIdAsync)", async make => { using var ctx = make(); var id = await ctx.Purchases.AsNoTracking().OrderByDescending(p => p.Id).Select(p => (int?)p.Id).FirstOrDefaultAsync(); if (id == null) return 0; var ps = new pos_app.Shared.Services.PurchaseService(ctx, new pos_app.Shared.Services.ProductService(ctx)); return await ps.GetPurchaseByIdAsync(id.Value) != null ? 1 : 0; });

        // ── الحسابات ──
        yield return new Step("المحاسب", "إحصاء الأصناف — السنة", async make => { using var ctx = make(); var svc = new pos_app.Shared.Services.SalesService(ctx, new pos_app.Shared.Services.ProductService(ctx)); return (await svc.GetProductSalesStatisticsAsync(yearStart, today.AddDays(1))).Count; });
        // Each service gets its own context, and all three are disposed when the lambda ends; the
        // result is a fixed 3.
        yield return new Step("المحاسب", "مجموع المبيعات + المرتجعات + المصروفات — السنة", async make => {
            using var c1 = make(); var s = new pos_app.Shared.Services.SalesService(c1, new pos_app.Shared.Services.ProductService(c1)); await s.GetTotalSalesAmountAsync(yearStart, today.AddDays(1));
            using var c2 = make(); var r = new pos_app.Shared.Services.ReturnService(c2, new pos_app.Shared.Services.ProductService(c2)); await r.GetTotalReturnsAmountAsync(yearStart, today.AddDays(1));
            using var c3 = make(); var e = new pos_app.Shared.Services.ExpenseService(c3); await e.GetTotalExpensesAmountAsync(yearStart, today.AddDays(1));
            return 3;
        });
        yield return new Step("المحاسب", "الرسم البياني — السنة", async make => { using var ctx = make(); var svc = new pos_app.Shared.Services.SalesService(ctx, new pos_app.Shared.Services.ProductService(ctx)); return (await svc.GetSalesChartDataAsync(yearStart, today.AddDays(1))).Count; });

        // ── المصروفات ──
        yield return new Step("المصروفات", "الشهر (GetExpensesByDateRangeAsync)", async make => { using var ctx = make(); return (await new pos_app.Shared.Services.ExpenseService(ctx).GetExpensesByDateRangeAsync(monthStart, today.AddDays(1))).Count; });

        // ── أوّل تشغيل ──
        yield return new Step("أوّل تشغيل", "Ensure أعمدة التعبئة (البيع + المرتجع)", async make =>
        {
            // تَصفير عَلَم الفَحص الثابت لِيُقاس أوّل تشغيلٍ فِعلاً
            var sFlag = typeof(pos_app.Shared.Services.SalesService).GetField("_packagingColumnsChecked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            // The flags are reset on every run, so the warm run also takes the first-run path. If
            // a field is not found, ?. skips the reset and the check is not forced.
            var rFlag = typeof(pos_app.Shared.Services.ReturnService).GetField("_packagingColumnsChecked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            sFlag?.SetValue(null, false);
            rFlag?.SetValue(null, false);
            using var c1 = make(); var s = new pos_app.Shared.Services.SalesService(c1, new pos_app.Shared.Services.ProductService(c1)); await s.EnsureSaleItemPackagingColumnsAsync();
            using var c2 = make(); var r = new pos_app.Shared.Services.ReturnService(c2, new pos_app.Shared.Services.ProductService(c2)); await r.EnsureReturnItemPackagingColumnsAsync();
            return 2;
        });

    }

    /// <summary>
    /// Screen and Action are report labels only; Run receives the context factory and returns the
    /// row count shown in the report.
    /// </summary>
    public sealed record Step(string Screen, string Action, Func<Func<AppDbContext>, Task<int>> Run);
}
