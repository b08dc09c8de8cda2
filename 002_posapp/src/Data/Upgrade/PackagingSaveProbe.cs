/*
 * Times each step of saving a product's packagings, and of the product refreshes that follow,
 * against a throwaway copy of a SQLite shop database. It also collects per-command database
 * statistics through an Entity Framework Core interceptor. The probe copies the database, opens it
 * with the shop key when a valid one sits beside it, and runs the same save-and-refresh sequence
 * twice, logging every step and each round's total. RoundTripStats keeps per-command start state
 * in weak tables keyed by the DbCommand and shared counters behind one lock, and Reset marks the
 * start of a new measured step.
 */
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using pos_app.Models;
using pos_app.Shared.Services;

namespace pos_app.Data.Upgrade;

/// <summary>
/// تفكيك ما يمسك الواجهة من «حفظ تعبئات المنتج» على SQLite.
///
/// يأخذ قاعدة برنامج الإنتاج، ويقيس كل خطوة من خطوات الحفظ على حدة.
/// </summary>
public static class PackagingSaveProbe
{
    /// <summary>
    /// Returns the full log text; the same lines also go to the console. On any exception the log
    /// ends with the exception and "FAIL" instead of "OK".
    /// </summary>
    public static string Run(string dbPath, int? productId)
    {
        var sb = new System.Text.StringBuilder();
        // Every log line goes to both the builder that Run returns and the console, so a run is
        // readable live and afterwards.
        void Line(string s) { sb.AppendLine(s); Console.WriteLine(s); }
        // A fresh folder per run with a random eight-character suffix, so concurrent or leftover
        // runs never share a copy.
        var work = Path.Combine(Path.GetTempPath(),
            "ralvarex-save-probe-" + System.Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        try
        {
            var copy = Path.Combine(work, "pos.db");
            File.Copy(dbPath, copy);
            // The -wal and -shm companions are copied when present, so changes still held in the
            // write-ahead log are part of the copy.
            foreach (var ext in new[] { "-wal", "-shm" })
                if (File.Exists(dbPath + ext)) File.Copy(dbPath + ext, copy + ext);
            // Integer division truncates, so a database under 1 MB is reported as 0 MB.
            Line($"نسخة القاعدة: {new FileInfo(copy).Length / 1024 / 1024} MB");

            // Pooling is off so closing the connection releases the file, which lets the finally
            // block delete the work folder.
            using var conn = new SqliteConnection($"Data Source={copy};Pooling=False");
            conn.Open();
            // The key is read from db.key next to the original database, not next to the copy.
            var keyFile = Path.Combine(Path.GetDirectoryName(dbPath)!, "db.key");
            var key = File.Exists(keyFile) ? File.ReadAllText(keyFile).Trim() : null;
            // The key is applied only when it is non-blank and every character is a hex digit, so
            // it can be embedded in the x'…' literal without quoting problems; otherwise the copy
            // is opened as plain SQLite.
            if (!string.IsNullOrWhiteSpace(key) && key.All(Uri.IsHexDigit))
            {
                using var k = conn.CreateCommand();
                k.CommandText = $"PRAGMA cipher='sqlcipher'; PRAGMA legacy=4; PRAGMA key=\"x'{key}'\";";
                k.ExecuteNonQuery();
                Line("القاعدة مشفّرة — فُتحت بمفتاح المحل");
            }

            // The context uses the already open (and possibly keyed) connection, so every query
            // below runs against the copy.
            var options = new DbContextOptionsBuilder<AppDbContext>().UseSqlite(conn).Options;
            // Routes any context that AuditService creates to the same copy; the finally block
            // clears it so later callers get their normal factory back.
            AuditService.ContextFactoryOverride = () => new AppDbContext(options);
            using var ctx = new AppDbContext(options);

            var products = new ProductService(ctx);
            // Without a product id, the first product that has a packaging of more than one unit
            // is used; if there is none, First throws and the run ends in FAIL.
            var id = productId ?? ctx.ProductPackagings.Where(p => p.UnitsCount > 1).Select(p => p.ProductId).First();
            Line($"الصنف {id} · الأصناف {ctx.Products.Count()} · بنود البيع {ctx.SaleItems.Count()} · "
                 + $"التعبئات {ctx.ProductPackagings.Count()} · التنويعات {ctx.ProductVariants.Count()}");

            // Runs the async step to completion on the calling thread and returns wall-clock
            // milliseconds, the same blocking the screen experiences.
            static long Ms(Func<Task> f)
            {
                var sw = Stopwatch.StartNew();
                f().GetAwaiter().GetResult();
                return sw.ElapsedMilliseconds;
            }

            // Round 1 runs with cold caches and round 2 repeats the identical sequence warm, so
            // the two totals separate first-use cost from steady cost.
            for (int round = 1; round <= 2; round++)
            {
                Line($"— الجولة {round} ({(round == 1 ? "باردة" : "دافئة")}) —");
                long total = 0;
                // Each call adds to this round's total, which the closure captures, and logs the
                // step's time right-aligned in six columns.
                void Step(string name, Func<Task> f) { var ms = Ms(f); total += ms; Line($"  {ms,6} ms  {name}"); }

                // The packagings are loaded outside Step, so their load time is not counted; the
                // save writes back what was just read.
                var packs = products.GetProductPackagingsAsync(id, PackagingAudience.All).GetAwaiter().GetResult();
                Step($"SaveProductPackagingsAsync ({packs.Count} تعبئة) — الحفظ نفسه",
                    () => products.SaveProductPackagingsAsync(id, packs));
                Step("GetProductByIdAsync — تحديث الصفّ في مكانه", () => products.GetProductByIdAsync(id));
                Step("GetLargestPackagingUnitsAsync(id)", () => products.GetLargestPackagingUnitsAsync(id));
                Step("GetBarcodeCountsAsync(id) — F052", () => products.GetBarcodeCountsAsync(id));
                Step("GetPackagingSummaryAsync() — F052، الكتالوج كلّه", () => products.GetPackagingSummaryAsync());
                Step("GetBarcodeCountsAsync() — F052، الكتالوج كلّه", () => products.GetBarcodeCountsAsync());
                var pulseService = new ProductPulseService(ctx, null);
                Dictionary<int, ProductPulse> pulse = [];
                // The pulse is assigned inside the lambda because the two later steps consume it;
                // reordering these steps would pass them an empty dictionary.
                Step("GetPulseAsync — النبض كاملاً (يُعاد بعد كل تعديل)", async () => pulse = await pulseService.GetPulseAsync(90));
                Step("GetActiveShortageProductIdsAsync", () => new ShortageService(ctx).GetActiveShortageProductIdsAsync());
                Step("GetProfitRanksAsync", () => pulseService.GetProfitRanksAsync(pulse));
                Step("GetStatusCountsAsync — عدّادات التوزيع", () => pulseService.GetStatusCountsAsync(pulse, false));

                // The total is the sum of the timed steps only, not the untimed load of
                // packagings.
                Line($"  {total,6} ms  المجموع (= تجمّد الواجهة عند «حفظ» على SQLite)");
            }
            Line("OK");
        }
        catch (Exception ex)
        {
            Line("✗ " + ex);
            Line("FAIL");
        }
        finally
        {
            // Runs even after a failure, so the override never outlives the probe.
            AuditService.ContextFactoryOverride = null;
            SqliteConnection.ClearAllPools();
            // A failed delete is ignored so cleanup never replaces the real result.
            try { Directory.Delete(work, true); } catch { }
        }
        return sb.ToString();
    }
}

/// <summary>
/// عدّ رحلات القاعدة: كل أمر يُعدّ، مع توقيته وسياقه الأصلي — ويعني
/// سياق السجلات أنّ «من أبطأ سؤال» صار معرفةً لا حزراً.
/// </summary>
internal sealed class RoundTripStats : DbConnectionInterceptor, IDbCommandInterceptor
{
    /// <summary>
    /// A single lock guards the command list and the trip, command and byte counters when they are
    /// reset or read together.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Tuples are filled positionally in Finished: cleaned SQL, measured ms, SinceStepMs, kind label and
    /// context id.
    /// </summary>
    private readonly List<(string Sql, long Ms, long SinceStepMs, string Kind, Guid Context)> _commands = new();
    /// <summary>
    /// Weak tables attach per-command state without keeping disposed commands alive or needing
    /// explicit removal.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<DbCommand, object> _ctxs = new();
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<DbCommand, string> _stacks = new();
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<DbCommand, Stopwatch> _started = new();
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<DbCommand, string> _kinds = new();
    /// <summary>
    /// The reference point for the SinceStepMs value in Finished; only Reset moves it.
    /// </summary>
    private long _stepStart = Environment.TickCount64;

    public bool CaptureStacks { get; set; }
    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while commands keep
    /// arriving.
    /// </summary>
    public IReadOnlyList<(string Sql, long Ms, long SinceStepMs, string Kind, Guid Context)> Commands()
    {
        lock (_gate) return _commands.ToList();
    }

    /// <summary>
    /// Skipping two frames drops Started and Touch. Only pos_app types are kept, excluding names
    /// containing VpnCensus or Interceptor, with MoveNext frames dropped, duplicates removed, at
    /// most five entries, joined with arrows.
    /// </summary>
    private void Started(DbCommand command, bool sync, Guid ctx)
    {
        _started.AddOrUpdate(command, Stopwatch.StartNew());
        _ctxs.AddOrUpdate(command, ctx);
        // A command counts as a UI-thread command when it starts on the thread recorded in
        // UiThreadId; sync and UI together give four labels.
        var ui = Environment.CurrentManagedThreadId == UiThreadId;
        _kinds.AddOrUpdate(command, sync ? (ui ? "متزامن على الواجهة" : "متزامن") : (ui ? "غير متزامن" : "خلفي"));
        if (CaptureStacks)
        {
            var frames = new System.Diagnostics.StackTrace(2, false).GetFrames()
                .Select(f => f.GetMethod()).Where(m => m?.DeclaringType?.FullName is { } n
                    && n.StartsWith("pos_app.") && !n.Contains("VpnCensus") && !n.Contains("Interceptor"))
                .Select(m => m!.DeclaringType!.Name + "." + m.Name)
                .Select(s => s.Replace("<", "").Replace(">d__", "·").Replace(">b__", "·"))
                .Where(s => !s.EndsWith("MoveNext")).Distinct().Take(5);
            _stacks.AddOrUpdate(command, string.Join(" ← ", frames));
        }
    }

    private void Finished(DbCommand command)
    {
        // ms is -1 when no start was recorded for this command.
        var ms = _started.TryGetValue(command, out var sw) ? sw.ElapsedMilliseconds : -1;
        // Time since the step start minus the command's own duration. For example, a step started
        // 1000 ms ago and a 30 ms command gives 970; when ms is -1, Math.Max uses 0, so the full
        // 1000 is kept.
        var sinceStep = Environment.TickCount64 - _stepStart - Math.Max(0, ms);
        var kind = "?";
        if (_kinds.TryGetValue(command, out var k)) kind = k;
        // Collapses runs of whitespace and trims, then cuts to 140 characters plus an ellipsis so
        // one command stays on one log line.
        var sql = System.Text.RegularExpressions.Regex.Replace(command.CommandText ?? "", @"\s+", " ").Trim();
        if (sql.Length > 140) sql = sql[..140] + "…";
        if (_stacks.TryGetValue(command, out var st) && st!.Length > 0) kind += " [" + st + "]";
        // Guid.Empty when no context id was stored.
        var ctx = _ctxs.TryGetValue(command, out var c) && c is Guid g ? g : Guid.Empty;
        lock (_gate) _commands.Add((sql, ms, sinceStep, kind, ctx));
    }

    public long LastActivityAgoMs => Environment.TickCount64 - Volatile.Read(ref _lastActivity);
    /// <summary>
    /// Clamped at zero, so an extra decrement never shows as a negative count.
    /// </summary>
    public long InFlight => Math.Max(0, Interlocked.Read(ref _inFlight));

    private long _lastActivity = Environment.TickCount64;
    /// <summary>
    /// Clears the counters and the command list and restarts the step clock; the in-flight count is
    /// left alone, because commands may still be running.
    /// </summary>
    public void Reset()
    {
        lock (_gate)
        {
            _trips = 0; _cmds = 0; _bytes = 0;
            _commands.Clear();
        }
        _stepStart = Environment.TickCount64;
        Volatile.Write(ref _lastActivity, Environment.TickCount64);
    }
    public (long Trips, long Cmds, long Bytes) Snapshot() { lock (_gate) return (_trips, _cmds, _bytes); }

    private long _trips, _cmds, _bytes;
    private long _inFlight;

    /// <summary>
    /// Only SqlClient connections expose these statistics; for SQLite, trips and bytes stay zero
    /// while commands are still counted. The reset after reading keeps the next harvest from
    /// counting the same traffic twice. Any failure is swallowed.
    /// </summary>
    private void Harvest(DbConnection connection)
    {
        if (connection is not SqlConnection sql) return;
        try
        {
            var stats = sql.RetrieveStatistics();
            var trips = Convert.ToInt64(stats["ServerRoundtrips"]);
            var bytesIn = Convert.ToInt64(stats["BytesReceived"]);
            lock (_gate) { _trips += trips; _bytes += bytesIn; }
            sql.ResetStatistics();
        }
        catch { }
    }

    /// <summary>
    /// Statistics are switched on and zeroed at every open, so each harvest at close covers exactly
    /// one open-to-close span.
    /// </summary>
    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        if (connection is SqlConnection sql)
        { try { sql.StatisticsEnabled = true; sql.ResetStatistics(); } catch { } }
        Volatile.Write(ref _lastActivity, Environment.TickCount64);
    }
    public override Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    { ConnectionOpened(connection, eventData); return Task.CompletedTask; }

    public override InterceptionResult ConnectionClosing(DbConnection connection, ConnectionEventData eventData, InterceptionResult result)
    { Harvest(connection); return result; }
    public override ValueTask<InterceptionResult> ConnectionClosingAsync(DbConnection connection, ConnectionEventData eventData, InterceptionResult result)
    { Harvest(connection); return ValueTask.FromResult(result); }

    /// <summary>
    /// Every executing hook passes through here. It bumps the command and in-flight counters, marks
    /// activity and records start state under the context's instance id.
    /// </summary>
    private void Touch(DbCommand command, bool sync, CommandEventData e)
    {
        Interlocked.Increment(ref _cmds);
        Interlocked.Increment(ref _inFlight);
        Volatile.Write(ref _lastActivity, Environment.TickCount64);
        Started(command, sync, e.Context?.ContextId.InstanceId ?? Guid.Empty);
    }
    /// <summary>
    /// The success path: it decrements the in-flight count and records the finished command with
    /// its timing.
    /// </summary>
    private void Done(DbCommand command)
    { Interlocked.Decrement(ref _inFlight); Volatile.Write(ref _lastActivity, Environment.TickCount64); Finished(command); }
    /// <summary>
    /// Failed and canceled commands only leave the in-flight count, so they never appear in the
    /// command list.
    /// </summary>
    private void Gone()
    { Interlocked.Decrement(ref _inFlight); Volatile.Write(ref _lastActivity, Environment.TickCount64); }

    public InterceptionResult<DbDataReader> ReaderExecuting(
        DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result)
    { Touch(command, sync: true, eventData); return result; }

    public ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(
        DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result,
        CancellationToken cancellationToken = default)
    { Touch(command, sync: false, eventData); return ValueTask.FromResult(result); }

    public InterceptionResult<int> NonQueryExecuting(
        DbCommand command, CommandEventData eventData, InterceptionResult<int> result)
    { Touch(command, sync: true, eventData); return result; }

    public ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(
        DbCommand command, CommandEventData eventData, InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    { Touch(command, sync: false, eventData); return ValueTask.FromResult(result); }

    public InterceptionResult<object> ScalarExecuting(
        DbCommand command, CommandEventData eventData, InterceptionResult<object> result)
    { Touch(command, sync: true, eventData); return result; }

    public ValueTask<InterceptionResult<object>> ScalarExecutingAsync(
        DbCommand command, CommandEventData eventData, InterceptionResult<object> result,
        CancellationToken cancellationToken = default)
    { Touch(command, sync: false, eventData); return ValueTask.FromResult(result); }

    public DbDataReader ReaderExecuted(
        DbCommand command, CommandExecutedEventData eventData, DbDataReader result)
    { Done(command); return result; }

    public ValueTask<DbDataReader> ReaderExecutedAsync(
        DbCommand command, CommandExecutedEventData eventData, DbDataReader result,
        CancellationToken cancellationToken = default)
    { Done(command); return ValueTask.FromResult(result); }

    public int NonQueryExecuted(
        DbCommand command, CommandExecutedEventData eventData, int result)
    { Done(command); return result; }

    public ValueTask<int> NonQueryExecutedAsync(
        DbCommand command, CommandExecutedEventData eventData, int result,
        CancellationToken cancellationToken = default)
    { Done(command); return ValueTask.FromResult(result); }

    public object ScalarExecuted(
        DbCommand command, CommandExecutedEventData eventData, object result)
    { Done(command); return result; }

    public ValueTask<object> ScalarExecutedAsync(
        DbCommand command, CommandExecutedEventData eventData, object result,
        CancellationToken cancellationToken = default)
    { Done(command); return ValueTask.FromResult(result); }

    public void CommandFailed(DbCommand command, CommandErrorEventData eventData) => Gone();
    public Task CommandFailedAsync(DbCommand command, CommandErrorEventData eventData, CancellationToken cancellationToken = default)
    { Gone(); return Task.CompletedTask; }

    /// <summary>
    /// Pass-through hooks that return the result unchanged and record nothing.
    /// </summary>
    public InterceptionResult DataReaderDisposing(DbCommand command, DataReaderDisposingEventData eventData, InterceptionResult result) => result;
    public InterceptionResult DataReaderClosing(DbCommand command, DataReaderClosingEventData eventData, InterceptionResult result) => result;
    public InterceptionResult<DbCommand> CommandCreated(CommandEndEventData eventData, InterceptionResult<DbCommand> result) => result;
    public InterceptionResult<DbCommand> CommandInitialized(CommandEndEventData eventData, InterceptionResult<DbCommand> result) => result;
    public InterceptionResult<DbCommand> CommandCreating(CommandCorrelatedEventData eventData, InterceptionResult<DbCommand> result) => result;
    public void CommandCanceled(DbCommand command, CommandEndEventData eventData) => Gone();
    public Task CommandCanceledAsync(DbCommand command, CommandEndEventData eventData, CancellationToken cancellationToken = default)
    { Gone(); return Task.CompletedTask; }
    /// <summary>
    /// Set during static initialization, so it holds the id of the thread that first touched this
    /// class; UI labels are meaningful only if that was the UI thread.
    /// </summary>
    private static readonly int UiThreadId = Environment.CurrentManagedThreadId;
}
