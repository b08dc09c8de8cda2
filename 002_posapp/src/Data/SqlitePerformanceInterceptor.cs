using System.Data.Common;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace pos_app.Data;

/// <summary>
/// Interceptor إضافي يَضبُط PRAGMA تحسينات أداء SQLite على كُل اتصال.
///
///   • WAL mode            — قِراءة/كِتابة متوازية (بدون أقفال DB)
///   • synchronous FULL     — كُل commit يكتُب لِلقرص قبل الإقرار (لا فقدان فاتورةٍ عند انقطاع الكهرباء)
///   • busy_timeout 30s     — انتظار عند قفل مؤقت بدل الفشل
///   • cache_size 8MB       — يسرِّع القراءات المتكررة (لكل اتصال)
///   • temp_store MEMORY    — جداول مؤقتة في RAM بدل القرص
///   • mmap_size OFF        — لا تَحجز الذاكرة الافتراضية (32-بت) لكل اتصال
///   • wal_autocheckpoint   — يُفرَغ WAL تلقائياً (يَحدّ حجمه)
///   • threads              — workers للفهارس
/// </summary>
public class SqlitePerformanceInterceptor : DbConnectionInterceptor
{
    internal const int Synchronous = 2;    // FULL — لا تضيع فاتورةٌ حُفظت مع انقطاع كهرباء
    /// <summary>
    /// A negative cache_size is a size in KiB, so -8000 means about 8 MB per connection, not 8000
    /// pages.
    /// </summary>
    internal const int CacheSize = -8000;
    internal const long MmapSize = 0;
    internal const int BusyTimeoutMs = 30000; // 30s

    internal const string PragmaSql = @"
                PRAGMA journal_mode = WAL;          -- قِراءة/كِتابة مُتَوازِيَة
                PRAGMA synchronous = FULL;           -- لا تضيع فاتورةٌ حُفظت مع انقطاع الكهرباء (الفحص الجنائي 2026-09-25)
                PRAGMA busy_timeout = 30000;         -- 30 ثانية انتِظار لَو مَقفول
                PRAGMA cache_size = -8000;           -- 8MB كاش صفحات لكل اتصال (كان 50MB × كل اتصالٍ مجمَّع)
                PRAGMA temp_store = MEMORY;          -- جَداوِل مُؤَقَّتة في RAM
                PRAGMA mmap_size = 0;                -- لا حجز 256MB من فضاء عناوين 32-بت لكل اتصال
                PRAGMA wal_autocheckpoint = 1000;    -- checkpoint كُل 1000 صَفحة (4MB) — يَمنَع نُمو WAL
                PRAGMA threads = 2;                  -- worker threads لِلفَهارِس + ORDER BY
            ";

    /// <summary>
    /// Updated with Interlocked and read with Volatile, so any thread can read how many handles
    /// were configured.
    /// </summary>
    private static int _pragmaRuns;
    internal static int PragmaRuns => Volatile.Read(ref _pragmaRuns);

    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData) =>
        EnsureConfigured(connection);

    public override Task ConnectionOpenedAsync(
        DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        EnsureConfigured(connection);
        return Task.CompletedTask;
    }

    // الاتصالات المُجمَّعة تُفتَح مراراً: نُعلِّم مقبض SQLite فتُضبَط PRAGMA مرّةً لكل مقبض.
    private static void EnsureConfigured(DbConnection connection)
    {
        // The native handle outlives pooled reopenings, so it serves as the key. A connection
        // without a handle, or one that is not SQLite, is keyed on the object itself.
        object key = connection is SqliteConnection sqlite
            ? sqlite.Handle ?? (object)connection
            : connection;
        if (Configured.TryGetValue(key, out _)) return;

        SetPragmas(connection);
        Configured.AddOrUpdate(key, Marker);
        Interlocked.Increment(ref _pragmaRuns);
    }

    /// <summary>
    /// Weak keys let an entry go away once its handle is collected, so the table keeps no handles
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<object, object> Configured = new();
    private static readonly object Marker = new();

    private static void SetPragmas(DbConnection connection)
    {
        // PRAGMA key أولاً — مفتاح هذا الجهاز، قبل أي استعلام على القاعدة المشفّرة.
        pos_app.Shared.Services.PosDeviceKey.ApplyKey(connection);

        using var cmd = connection.CreateCommand();
        cmd.CommandText = PragmaSql;
        cmd.ExecuteNonQuery();
    }
}
