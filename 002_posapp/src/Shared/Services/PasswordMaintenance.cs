/*
 * Runs start-up password upkeep in two guarded steps: first the seed-account check, then hashing
 * of stored passwords. SeedCheckDone completes between the two steps, even when the first step
 * threw, so anything waiting on it learns that step has finished. PrepareForStorageAsync gives
 * writers one of three results: it keeps a stored value that already matches, hashes a new
 * password, or keeps plain text when CanStoreHashAsync forbids hashing. The seed account is
 * recognised by a SHA-256 of the lowercased username plus password verification against a stored
 * hash. The lookup helpers read the shared, settable ActiveSeed.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;

namespace pos_app.Shared.Services;

/// <summary>
/// صيانة كلمات المرور عند إقلاع الحاسوب: إيقاف حسابات الهاتف التي ما زالت تحمل قيمة
/// الحساب المزروع، ثم تجزئة كلمات المرور المخزَّنة.
/// </summary>
public static partial class PasswordMaintenance
{
    private const int DesktopTokenBase = 1000000;
    private const int DesktopAdminTokenId = 999999;

    // نصوص ملاحظات تُخزَّن على حساب الهاتف كما هي.
    internal const string StopNote = "أُوقف حساب الهاتف القديم حتى تتغيّر كلمة مروره";
    internal const string PhoneSeenNote = "وقد دخل به هاتف";

    /// <summary>تكتمل بعد انتهاء خطوة فحص الحساب المزروع.</summary>
    public static Task SeedCheckDone => SeedCheck.Task;

    /// <summary>
    /// RunContinuationsAsynchronously stops awaiters of SeedCheckDone from running inline on the
    /// thread that calls TrySetResult. Being static, the source completes once per process.
    /// </summary>
    private static readonly TaskCompletionSource SeedCheck =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// الحساب المزروع: بصمة SHA-256 لاسمه بأحرف صغيرة، ومجزّأ كلمة مروره.
    /// </summary>
    internal sealed record SeedAccount(string UsernameSha256, string PasswordHash);

    internal static readonly SeedAccount RealSeed = new(
        "0f5713054bb99732d7dcc34c974356f0f772d3f58af0d8171278d88d01f09c85",
        "pbkdf2$600000$C9Oqv8XDOBTpwLntq0xp1w$3kiCIbsvA4UdzIfg1c3kncyCOK22bMBgjHPaCF8UszI");

    /// <summary>
    /// RunAsync uses the seed it is passed, while IsStoppedSeedAsync, IsSeedValueForAsync and
    /// FindStoppedSeedIdAsync read this property instead.
    /// </summary>
    internal static SeedAccount ActiveSeed { get; set; } = RealSeed;

    /// <summary>نقطة الإقلاع لهذا الملف.</summary>
    public static Task RunAsync(AppDbContext ctx) =>
        RunAsync(ctx, AppContext.BaseDirectory, RealSeed);

    internal static async Task RunAsync(AppDbContext ctx, string appDir, SeedAccount seed)
    {
        // تُتجاهل أخطاء هذه الخطوة.
        try
        {
            await DisableSeedAccountAsync(ctx, seed);
        }
        catch (Exception)
        {
        }

        // TrySetResult does nothing on a second RunAsync instead of throwing. It runs before
        // hashing starts, so waiters are not held up by the slower step.
        SeedCheck.TrySetResult();

        try
        {
            await HashDesktopPasswordsAsync(ctx, appDir);
        }
        catch (Exception)
        {
            // كالتي قبلها.
        }
    }

    /// <summary>
    /// تجهيز كلمة مرور للكتابة: إن طابقت القيمة المخزَّنة تبقى هذه كما هي، وإلا تُجزَّأ
    /// إن أمكن تخزين المجزّأ، وإلا تُرجع كلمة المرور كما هي.
    /// </summary>
    public static async Task<string?> PrepareForStorageAsync(
        AppDbContext ctx, string? password, string? current, string? appDir = null)
    {
        // Null or empty passwords are returned unchanged and never hashed.
        if (string.IsNullOrEmpty(password)) return password;
        // When the new password verifies against the stored value, that value is kept, so an
        // existing hash is not replaced by a fresh one.
        if (await PasswordHash.VerifyAsync(password, current)) return current;
        if (!await CanStoreHashAsync(ctx, appDir ?? AppContext.BaseDirectory)) return password;
        // Task.Run keeps the hashing work off the calling thread. The null second argument means
        // no session binding.
        return await Task.Run(() => PasswordHash.Hash(password, null));
    }

    // لا تجزئة على SQL Server ولا مع واجهة هاتف قديمة.
    private static async Task<bool> CanStoreHashAsync(AppDbContext ctx, string appDir)
    {
        if (ctx.Database.IsSqlServer()) return false;
        // Only an Old phone API blocks hashing; Absent and Aware both allow it.
        return await DetectPhoneApiAsync(ctx, appDir) != PhoneApi.Old;
    }

    // واجهة الهاتف: يُحسم بمجلّد mobile-runtime/lanviro-api، وإلا بجدول
    // `knex_migrations` في القاعدة نفسها.
    internal enum PhoneApi { Absent, Aware, Old }

    internal static async Task<PhoneApi> DetectPhoneApiAsync(AppDbContext ctx, string appDir)
    {
        var runtime = Path.Combine(appDir, "mobile-runtime", "lanviro-api");
        // The file check comes first, so a runtime folder holding lib/password-hash.js is Aware,
        // and a folder without it is Old.
        if (File.Exists(Path.Combine(runtime, "lib", "password-hash.js"))) return PhoneApi.Aware;
        if (Directory.Exists(runtime)) return PhoneApi.Old;

        // This query is reached only when the runtime folder is absent. It reads sqlite_master,
        // and the column alias Value is the name SqlQueryRaw<int> maps.
        var legacy = await ctx.Database
            .SqlQueryRaw<int>(
                "SELECT COUNT(*) AS \"Value\" FROM sqlite_master WHERE type = 'table' AND name = 'knex_migrations'")
            .ToListAsync();
        // An empty result gives 0 through FirstOrDefault, so the phone API counts as Absent.
        return legacy.FirstOrDefault() > 0 ? PhoneApi.Old : PhoneApi.Absent;
    }

    /// <summary>
    /// Blank values and values already in hash form are skipped.
    /// </summary>
    private static bool NeedsHash(string? stored) =>
        !string.IsNullOrWhiteSpace(stored) && !PasswordHash.IsHash(stored);

    private static Task<string> HashKeepingSessionAsync(string plain, string? jwt, int tokenId) =>
        Task.Run(() => PasswordHash.Hash(plain,
            jwt == null
                ? null
                : PasswordHash.SessionBinding(jwt, tokenId, plain)));

    /// <summary>
    /// قيمة JWT_SECRET من ملف .env لواجهة الهاتف، أو null إن لم تُوجد أو كانت فارغة.
    /// </summary>
    private static string ReadJwtSecret(string appDir)
    {
        const string key = "JWT_SECRET=";
        try
        {
            foreach (var line in File.ReadAllLines(Path.Combine(appDir, "mobile-runtime", "lanviro-api", ".env")))
            {
                // Matching is case-sensitive and must start at the line's first character. The
                // first matching line decides the result, even when its value is blank.
                if (!line.StartsWith(key, StringComparison.Ordinal)) continue;
                var v = line[key.Length..].Trim();
                return v.Length > 0 ? v : null!;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return null!;
    }

    /// <summary>
    /// Lowercasing happens before hashing, so "Admin" and "admin" give the same digest.
    /// Convert.ToHexString yields uppercase hex, hence the case-insensitive compare.
    /// </summary>
    private static bool IsSeedUsername(string? username, SeedAccount seed) =>
        // مقارنة بلا تمييز حالة الأحرف.
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes((username ?? string.Empty).ToLowerInvariant())))
            .Equals(seed.UsernameSha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A stored value already in hash form never counts as the seed value; only plain text that
    /// verifies against the seed hash does.
    /// </summary>
    private static async Task<bool> HoldsSeedValueAsync(string? username, string? password, SeedAccount seed) =>
        IsSeedUsername(username, seed)
        && !PasswordHash.IsHash(password)
        && await PasswordHash.VerifyAsync(password, seed.PasswordHash);

    internal static Task<bool> IsStoppedSeedAsync(Models.MobileUser user)
    {
        // حساب موقوف يحمل قيمة الحساب المزروع.
        if (user.IsActive) return Task.FromResult(false);
        // Active accounts return false earlier without any verification.
        return HoldsSeedValueAsync(user.Username, user.Password, ActiveSeed);
    }

    /// <summary>هل يحمل هذا الاسم وكلمة المرور قيمة الحساب المزروع؟</summary>
    internal static async Task<bool> IsSeedValueForAsync(string? username, string? password) =>
        IsSeedUsername(username, ActiveSeed) &&
        await PasswordHash.VerifyAsync(password, ActiveSeed.PasswordHash);

    /// <summary>
    /// رقم أول حساب هاتف موقوف يحمل قيمة الحساب المزروع، أو null.
    /// </summary>
    internal static async Task<int?> FindStoppedSeedIdAsync(AppDbContext ctx)
    {
        // الشرط الأوّل في SQL: الحسابات الموقوفة فقط.
        var active = ctx.MobileUsers.AsNoTracking().Where(u => !u.IsActive);
        // Only Id, Username and Password are loaded, because SHA-256 and password verification run
        // in memory, not in SQL.
        var candidates = await active
            .Select(u => new { u.Id, u.Username, u.Password }).ToListAsync();
        // The first match in query order wins; no ordering is applied.
        foreach (var u in candidates)
            if (await HoldsSeedValueAsync(u.Username, u.Password, ActiveSeed))
                return u.Id;
        return null;
    }
}
