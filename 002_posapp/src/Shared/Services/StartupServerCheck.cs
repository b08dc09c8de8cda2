/*
 * Decides at startup whether the configured SQL Server database answers, and what to tell the user
 * if it does not. Probe opens one unpooled connection, reads the current database's service broker
 * GUID, and turns any exception into a Verdict through Classify. WaitForServer and WaitForDatabase
 * repeat Probe under separate time budgets. Flow chains those two waits, logs the outcome, tries a
 * rediscovered address, and finally asks the user whether to retry. EnsureReachable connects all
 * of this to the saved config, the splash screen and real time, and may rewrite and save the
 * config's ServerIP or ShopDbGuid along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using pos_app.Configuration;
using pos_app.Data;
using pos_app.Setup;

namespace pos_app.Shared.Services;

/// <summary>
/// يتأكد أن سيرفر المحل يردّ <b>قبل</b> فتح النافذة الرئيسية.
/// التصنيف يعتمد على أرقام أخطاء SQL Server لا على مطابقة النص.
/// </summary>
internal static class StartupServerCheck
{
    /// <summary>
    /// These are the per-attempt connect timeout and the budgets and pauses for the two waits:
    /// about 15 s of server retries two seconds apart, then up to 60 s for a starting database,
    /// polled every five seconds.
    /// </summary>
    internal const int AttemptTimeoutSeconds = 8;
    internal const int BudgetMs = 15000;
    internal const int PauseMs = 2000;
    internal const int DatabaseBudgetMs = 60000;
    internal const int DatabasePauseMs = 5000;

    /// <summary>
    /// WaitForServer retries only on Unreachable, and WaitForDatabase retries on Unreachable and
    /// DatabaseStarting. Other covers every exception whose numbers are not recognised and that is
    /// not judged transient.
    /// </summary>
    internal enum Verdict { Ok, Unreachable, LoginRejected, DatabaseStarting, DatabaseMissing, Other }

    /// <summary>
    /// ShopDbGuid is filled only by an Ok probe and stays null on any failure. Technical is empty
    /// on success; on failure it holds the error number and the first message line.
    /// </summary>
    internal sealed record ProbeResult(
        Verdict Verdict,
        long Ms,
        string Technical,
        string? ShopDbGuid = null);

    internal const string UnreachableTitle = "تعذّر الاتصال بالسيرفر";
    internal const string UnreachableMessage =
        "لا يمكن الوصول إلى سيرفر المحل الآن.\n" +
        "تأكد من الشبكة أو الإنترنت وأن جهاز السيرفر يعمل، ثم أعد المحاولة.";

    internal const string LoginRejectedTitle = "السيرفر رفض الدخول";
    internal const string LoginRejectedMessage =
        "رفض السيرفر بيانات دخول هذا الجهاز.\n" +
        "لا تكرّر المحاولة، وتواصل مع الدعم الفني على واتساب 0910000000";

    internal const string DatabaseMissingTitle = "قاعدة البيانات غير جاهزة";
    internal const string DatabaseMissingMessage =
        "السيرفر يعمل لكن قاعدة بيانات المحل لم تجهز عليه.\n" +
        "أعد المحاولة بعد دقيقة، وإن تكرّر تواصل مع الدعم الفني على واتساب 0910000000";

    internal const string OtherTitle = "تعذّر فتح قاعدة البيانات";
    internal const string OtherMessage =
        "حدث خطأ غير متوقّع أثناء الاتصال بالسيرفر.\n" +
        "أعد المحاولة، وإن تكرّر تواصل مع الدعم الفني على واتساب 0910000000";

    internal const string RetryText = "إعادة المحاولة";
    internal const string CloseText = "إغلاق";
    internal const string ConnectingStatus = "جاري الاتصال بسيرفر المحل...";
    internal const string DatabaseStartingStatus = "قاعدة بيانات المحل تستعد للعمل، انتظر قليلا...";
    internal const string SearchingStatus = "جاري البحث عن سيرفر المحل على الشبكة...";

    /// <summary>
    /// A starting database and a missing database share one title and message, and every unlisted
    /// verdict falls to the generic text.
    /// </summary>
    internal static (string Title, string Message) TextFor(Verdict verdict) => verdict switch
    {
        Verdict.Unreachable => (UnreachableTitle, UnreachableMessage),
        Verdict.LoginRejected => (LoginRejectedTitle, LoginRejectedMessage),
        Verdict.DatabaseStarting or Verdict.DatabaseMissing => (DatabaseMissingTitle, DatabaseMissingMessage),
        _ => (OtherTitle, OtherMessage),
    };

    /// <summary>
    /// Login rejection is the only verdict the user may not retry; ShowAndAskRetry shows it as a
    /// plain fatal message instead of a retry question.
    /// </summary>
    internal static bool CanRetry(Verdict verdict) => verdict != Verdict.LoginRejected;

    /// <summary>الرمز يصف فحص السيرفر مباشرة (لا مسار التحميل).</summary>
    internal static StartupFailure KindFor(Verdict verdict) => verdict switch
    {
        Verdict.Unreachable => StartupFailure.ServerUnreachable,
        Verdict.LoginRejected => StartupFailure.ServerLogin,
        Verdict.DatabaseStarting => StartupFailure.ServerUnreachable,
        Verdict.DatabaseMissing => StartupFailure.MissingFile,
        _ => StartupFailure.Other,
    };

    /// <summary>
    /// Walks the exception and its inner exceptions. For each SqlException it checks every error in
    /// its Errors collection first and then the exception's own Number, and returns the first
    /// recognised verdict. If nothing in the chain is recognised, TransientSqlFailure decides
    /// between Unreachable, which is retried, and Other.
    /// </summary>
    internal static Verdict Classify(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is not SqlException sql)
            {
                continue;
            }
            foreach (SqlError error in sql.Errors)
            {
                if (ClassifyNumber(error.Number) is { } found)
                {
                    return found;
                }
            }
            if (ClassifyNumber(sql.Number) is { } top)
            {
                return top;
            }
        }
        return TransientSqlFailure.IsTransient(ex) ? Verdict.Unreachable : Verdict.Other;
    }

    /// <summary>
    /// Any number not listed gives null, so Classify keeps searching the chain instead of stopping.
    /// </summary>
    internal static Verdict? ClassifyNumber(int number) => number switch
    {
        18451 or 18452 or 18456 or 18470 or 18486 or 18487 or 18488
            => Verdict.LoginRejected,
        922 or 4060 => Verdict.DatabaseStarting,
        911 => Verdict.DatabaseMissing,
        _ => null,
    };

    /// <summary>
    /// Never throws: any failure while connecting or querying becomes a classified ProbeResult that
    /// carries the elapsed time.
    /// </summary>
    internal static ProbeResult Probe(string connectionString, int timeoutSeconds)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            // The connect timeout is at least one second even when the caller passes zero or less.
            // Internal reconnect retries are off and pooling is disabled, so each call makes its
            // own connection, and all retry timing stays with WaitForServer and WaitForDatabase.
            var builder = new SqlConnectionStringBuilder(connectionString)
            {
                ConnectTimeout = Math.Max(1, timeoutSeconds),
                ConnectRetryCount = 0,
                Pooling = false,
                MinPoolSize = 0,
                ApplicationName = "Torromex-StartupCheck",
            };

            using var connection = new SqlConnection(builder.ConnectionString);
            connection.Open();
            using var cmd = connection.CreateCommand();
            // Reads the service broker GUID of the database the connection opened in, which serves
            // as the shop database identity. ExecuteScalar gives null when no row matches, and the
            // as-cast also gives null for a non-string value.
            cmd.CommandText = "SELECT CONVERT(nvarchar(36), service_broker_guid) FROM sys.databases WHERE name = DB_NAME()";
            cmd.CommandTimeout = Math.Max(1, timeoutSeconds);
            return new ProbeResult(Verdict.Ok, clock.ElapsedMilliseconds, "", cmd.ExecuteScalar() as string);
        }
        catch (Exception ex)
        {
            // The elapsed time includes the time spent on the failed connect or query.
            return new ProbeResult(Classify(ex), clock.ElapsedMilliseconds, Describe(ex));
        }
    }

    /// <summary>
    /// Builds the short technical text. It takes the error number from the outer exception if that
    /// is a SqlException, otherwise from the innermost one if that is, then adds the first line of
    /// the innermost message cut to 200 characters.
    /// </summary>
    private static string Describe(Exception ex)
    {
        var root = ex;
        while (root.InnerException != null)
        {
            root = root.InnerException;
        }
        var number = ex is SqlException own ? $"رقم {own.Number} · "
            : root is SqlException deep ? $"رقم {deep.Number} · " : "";
        var firstLine = (root.Message ?? "").Split('\n')[0].Trim();
        return number + (firstLine.Length > 200 ? firstLine[..200] : firstLine);
    }

    /// <summary>
    /// يعيد الفحص ما دام السيرفر لا يردّ وضمن <paramref name="budgetMs"/>،
    /// مع انتظار <paramref name="pauseMs"/> بين المحاولات.
    /// </summary>
    internal static ProbeResult WaitForServer(
        Func<int, ProbeResult> probe,
        int budgetMs,
        int pauseMs,
        int attemptTimeoutSeconds,
        Func<long> nowMs,
        Action<int> sleepMs,
        out int attempts)
    {
        var started = nowMs();
        attempts = 0;
        while (true)
        {
            attempts++;
            // The attempt timeout is the remaining budget rounded up to whole seconds and clamped
            // to 1..attemptTimeoutSeconds. With a 15000 ms budget and an 8 s cap: at 0 ms it is
            // (15000+999)/1000 = 15, clamped to 8; at 10000 ms it is 5. Once the budget is spent
            // the value is zero or negative and is raised to 1.
            var timeout = (int)Math.Clamp((budgetMs - (nowMs() - started) + 999) / 1000, 1, attemptTimeoutSeconds);
            var result = probe(timeout);
            // Any verdict other than Unreachable, including Ok, a login rejection or a starting
            // database, ends the wait at once.
            if (result.Verdict != Verdict.Unreachable)
            {
                return result;
            }
            // Stops when the time left is no more than the pause plus one second. With the
            // defaults, an 8 s attempt fails at 8000 ms and 7000 ms remain, which is more than
            // 3000, so it sleeps until 10000. A 5 s attempt then fails at 15000 with nothing left,
            // and that Unreachable result is returned.
            if (budgetMs - (nowMs() - started) <= pauseMs + 1000)
            {
                return result;
            }
            sleepMs(pauseMs);
        }
    }

    /// <summary>
    /// السيرفر وصل لكن قاعدة البيانات ما زالت تقلع: يعيد الفحص دورياً حتى تجيب أو تنتهي المهلة.
    /// عند انتهاء المهلة وهي ما زالت تقلع يصبح الجواب <see cref="Verdict.DatabaseMissing"/>.
    /// </summary>
    internal static ProbeResult WaitForDatabase(
        Func<int, ProbeResult> probe,
        int budgetMs,
        int pauseMs,
        int attemptTimeoutSeconds,
        Func<long> nowMs,
        Action<int> sleepMs,
        out int attempts)
    {
        var started = nowMs();
        attempts = 0;
        while (true)
        {
            attempts++;
            // Unlike in WaitForServer, every attempt gets the full per-attempt timeout, so the
            // last attempt can run past budgetMs.
            var result = probe(attemptTimeoutSeconds);
            // Unreachable is retried here too, so a server that stops answering briefly while its
            // database starts does not end the wait.
            if (result.Verdict is not (Verdict.Unreachable or Verdict.DatabaseStarting))
            {
                return result;
            }
            // Gives up when another pause would reach the budget; with 60000 and 5000, that
            // happens once 55000 ms or more have passed after an attempt. A database still
            // starting at that point is reported as DatabaseMissing, while an Unreachable result
            // is returned unchanged.
            if (nowMs() - started + pauseMs >= budgetMs)
            {
                return result.Verdict == Verdict.DatabaseStarting ? result with { Verdict = Verdict.DatabaseMissing } : result;
            }
            sleepMs(pauseMs);
        }
    }

    /// <remarks>
    /// <paramref name="findServerAgain"/> يبحث عن السيرفر على عنوان جديد عندما لا يردّ
    /// على العنوان المحفوظ.
    /// </remarks>
    internal static bool Flow(
        Func<int, ProbeResult> probe,
        Func<ProbeResult, bool> showAndAskRetry,
        Action<string> setStatus,
        Func<long> nowMs,
        Action<int> sleepMs,
        Func<bool>? findServerAgain = null)
    {
        // Each pass restarts the full server wait and, if needed, the database wait. The loop ends
        // only on success, a successful rediscovery, or the user declining to retry.
        while (true)
        {
            setStatus(ConnectingStatus);
            var result = WaitForServer(probe, BudgetMs, PauseMs, AttemptTimeoutSeconds, nowMs, sleepMs, out var attempts);

            // السيرفر وصل لكن قاعدة البيانات ما زالت تستعد: ننتظرها قبل إظهار أي رسالة.
            if (result.Verdict == Verdict.DatabaseStarting)
            {
                setStatus(DatabaseStartingStatus);
                result = WaitForDatabase(probe, DatabaseBudgetMs, DatabasePauseMs, AttemptTimeoutSeconds, nowMs, sleepMs, out var more);
                // attempts adds the two waits together for the log line.
                attempts += more;
            }

            try
            {
                // Logging failures are swallowed so they cannot stop startup.
                StartupLog.Write($"فحص السيرفر: {result.Verdict} بعد {attempts} محاولة · {result.Ms}ms", result.Technical);
            }
            catch
            {
            }

            if (result.Verdict == Verdict.Ok)
            {
                return true;
            }

            // لا يرد على عنوانه المحفوظ: قبل إظهار الرسالة يُبحث عنه على الشبكة.
            if (result.Verdict == Verdict.Unreachable && findServerAgain != null)
            {
                setStatus(SearchingStatus);
                if (findServerAgain())
                {
                    return true;
                }
            }

            if (!showAndAskRetry(result))
            {
                return false;
            }
        }
    }

    /// <summary>
    /// يفحص سيرفر SQL Server قبل فتح النافذة الرئيسية.
    /// يعيد true إن لم يكن الإعداد على SQL Server أو إن ردّ السيرفر.
    /// </summary>
    internal static bool EnsureReachable()
    {
        // Returns true with no check whenever the config cannot be loaded, is null, is not
        // SqlServer, or has no server address, so those setups start without waiting on a server.
        DatabaseConfig config;
        try
        {
            config = DatabaseConfigManager.LoadConfig();
            if ((config?.DatabaseType ?? "SQLite") != "SqlServer")
            {
                return true;
            }
        }
        catch
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(config.ServerIP))
        {
            return true;
        }

        // جهاز السيرفر نفسه: يتحول إلى 127.0.0.1 إن لم يعد العنوان المحفوظ من عناوينه.
        UseLocalAddressIfMoved(
            config,
            DatabaseConfigManager.GetLocalLanIPs(),
            address => Probe(SqlServerDefaults.BuildConnectionString(address), AttemptTimeoutSeconds).Verdict == Verdict.Ok,
            DatabaseConfigManager.SaveConfig);

        // The address is read after UseLocalAddressIfMoved, so the probes use any loopback address
        // it saved.
        var serverIp = config.ServerIP;
        // Every probe the flow makes assigns this, so after Flow it holds the latest result, whose
        // ShopDbGuid goes to RememberShop.
        ProbeResult? last = null;
        // One stopwatch is the time source for both waits across all retry passes, and each wait
        // measures from its own start.
        var clock = Stopwatch.StartNew();
        var ok = Flow(
            timeout => last = Probe(SqlServerDefaults.BuildConnectionString(ServerRouteResolver.Resolve(serverIp)), timeout),
            ShowAndAskRetry,
            SplashHost.Instance.SetStatus,
            () => clock.ElapsedMilliseconds,
            ms => Thread.Sleep(ms),
            () => TryFollowServer(
                config,
                ServerDiscovery.FindAll,
                address =>
                {
                    // Rediscovery probes use the fixed per-attempt timeout; a candidate that fails
                    // to open gives a null GUID and therefore never matches.
                    var probe = Probe(SqlServerDefaults.BuildConnectionString(address), AttemptTimeoutSeconds);
                    return probe.ShopDbGuid;
                },
                DatabaseConfigManager.SaveConfig));

        if (ok)
        {
            // هوية قاعدة المحل تُحفظ بعد نجاح الاتصال فقط.
            RememberShop(config, last?.ShopDbGuid, DatabaseConfigManager.SaveConfig);
        }
        return ok;
    }

    /// <summary>
    /// The return value tells Flow whether to try again. After a confirmed retry the splash is
    /// shown again, because Confirm closed it before asking.
    /// </summary>
    private static bool ShowAndAskRetry(ProbeResult result)
    {
        var (title, message) = TextFor(result.Verdict);
        if (!CanRetry(result.Verdict))
        {
            StartupUi.ShowFatal(StartupStage.Server, KindFor(result.Verdict), message, title, result.Technical);
            return false;
        }

        var retry = StartupUi.ConfirmFatal(
            StartupStage.Server,
            KindFor(result.Verdict),
            message,
            title,
            RetryText,
            CloseText,
            result.Technical);
        if (retry)
        {
            try
            {
                SplashHost.Instance.Show();
            }
            catch
            {
                // مظهر فقط
            }
        }
        return retry;
    }

    /// <summary>
    /// جهاز السيرفر: إن لم يعد العنوان المحفوظ من عناوين هذا الجهاز والسيرفر يفتح على 127.0.0.1،
    /// يُحفظ 127.0.0.1 بدلاً منه.
    /// </summary>
    internal static bool UseLocalAddressIfMoved(
        DatabaseConfig config,
        IReadOnlyCollection<string> localIps,
        Func<string, bool> opensAt,
        Func<DatabaseConfig, bool> save)
    {
        var original = config.ServerIP;
        if (DatabaseConfigManager.DetectModeFromConfig(config) != "Server" ||
            string.IsNullOrWhiteSpace(original) ||
            original is "127.0.0.1" or "localhost" ||
            localIps.Contains(original) ||
            !opensAt("127.0.0.1"))
        {
            return false;
        }

        config.ServerIP = "127.0.0.1";
        if (save(config))
        {
            return true;
        }

        // When the save fails, the in-memory config gets its original address back and false is
        // returned.
        config.ServerIP = original;
        return false;
    }

    /// <summary>
    /// جهاز الكاشير: السيرفر صار على عنوان آخر على نفس الشبكة،
    /// فيُتبع العنوان الذي يردّ بهوية قاعدة المحل نفسها.
    /// </summary>
    internal static bool TryFollowServer(
        DatabaseConfig config,
        Func<IReadOnlyCollection<string>> discover,
        Func<string, string?> shopGuidAt,
        Func<DatabaseConfig, bool> save)
    {
        // Needs Cashier mode and a remembered shop GUID, because without a GUID no candidate could
        // be matched.
        if (DatabaseConfigManager.DetectModeFromConfig(config) != "Cashier" ||
            string.IsNullOrWhiteSpace(config.ShopDbGuid))
        {
            return false;
        }

        var original = config.ServerIP;
        // Candidates are checked in discovery order, and the saved address is skipped. The first
        // other address whose database GUID equals the remembered one, compared
        // case-insensitively, is taken.
        foreach (var candidate in discover())
        {
            if (candidate == original || !string.Equals(shopGuidAt(candidate), config.ShopDbGuid, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            config.ServerIP = candidate;
            if (save(config))
            {
                try { StartupLog.Write($"عنوان السيرفر تغيّر: {original} ← {candidate}", ""); } catch { }
                return true;
            }
            // A failed save restores the old address and ends the search without trying further
            // candidates.
            config.ServerIP = original;
            return false;
        }

        return false;
    }

    /// <summary>
    /// يحفظ لجهاز الكاشير هوية قاعدة المحل التي ردّ بها السيرفر.
    /// </summary>
    internal static void RememberShop(DatabaseConfig config, string? shopGuid, Func<DatabaseConfig, bool> save)
    {
        // Saves only in Cashier mode and only a non-empty GUID that differs from the stored one,
        // compared case-insensitively, so a repeated successful start writes nothing.
        if (string.IsNullOrWhiteSpace(shopGuid) ||
            DatabaseConfigManager.DetectModeFromConfig(config) != "Cashier" ||
            string.Equals(config.ShopDbGuid, shopGuid, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        config.ShopDbGuid = shopGuid;
        try
        {
            save(config);
        }
        catch
        {
            // فشل حفظ الهوية لا يوقف التشغيل.
        }
    }
}
