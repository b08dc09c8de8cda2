/*
 * Runs one built-in self-check chosen from the command line. SelfTestRegistry scans this assembly
 * for static methods marked with SelfTestAttribute and matches an argument to a marked Flag. It
 * then invokes that method with a SelfTestContext, which collects every line and the pass and fail
 * counts and echoes lines to the console. The method's result and the failure count become the
 * exit code, and the collected text is written to a report file beside the executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using pos_app.Shared.Base;
using pos_app.Shared.Services.DocumentChanges;


namespace pos_app.Shared.Diagnostics;


/// <summary>
/// Marks a static method that takes one SelfTestContext and returns bool. SqlServerEnv names an
/// environment variable whose non-blank value switches the run to SQL Server. UiThread keeps the
/// call on the calling thread instead of the thread pool.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
public sealed class SelfTestAttribute : Attribute
{
    public SelfTestAttribute(string flag) => Flag = flag;
    public string Flag { get; }
    public string? SqlServerEnv { get; init; }
    public string? Title { get; init; }
    public bool UiThread { get; init; }
    public bool Tool { get; init; }
}

public sealed class SelfTestContext
{
    readonly StringBuilder _log = new();

    public string[] Args { get; init; } = Array.Empty<string>();

    /// <summary>`null` يعني SQLite، وأي نص اتصال يجعل الامتحان على SQL Server.</summary>
    public string? SqlServerConnection { get; init; }
    public bool IsSqlServer => !string.IsNullOrWhiteSpace(SqlServerConnection);
    public string EngineName => IsSqlServer ? "SQL Server" : "SQLite";

    /// <summary>
    /// Console failures are swallowed, so the in-memory log is always kept.
    /// </summary>
    public void Say(string line)
    {
        _log.AppendLine(line);
        try { Console.WriteLine(line); } catch { }
    }

    public int Passed { get; private set; }
    public int Failed { get; private set; }

    /// <summary>
    /// Counts the result and logs it, adding the detail only on failure. For example,
    /// Check("total", false, 5) logs "  ✗ total   → 5".
    /// </summary>
    public bool Check(string name, bool ok, object? detail = null)
    {
        if (ok) Passed++; else Failed++;
        Say((ok ? "  ✓ " : "  ✗ ") + name + (!ok && detail != null ? "   → " + detail : ""));
        return ok;
    }

    public string Text => _log.ToString();
}

/// <summary>
/// كاشف آلي بالصفات: كل دالة ثابتة بسمة [SelfTest] تُشغَّل حين يُمرَّر وسيطها في سطر الأوامر.
/// </summary>
public static class SelfTestRegistry
{
    internal static bool Running;

    public static IEnumerable<(SelfTestAttribute attr, MethodInfo method)> All() =>
        typeof(SelfTestRegistry).Assembly.GetTypes().SelectMany(t =>
        {
            // A type whose methods cannot be read is skipped instead of aborting the whole scan.
            try { return t.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static); }
            catch { return Enumerable.Empty<MethodInfo>(); }
        }).Select(m => (attr: m.GetCustomAttribute<SelfTestAttribute>(), method: m)).Where(x => x.attr != null)!;

    /// <summary>يحلل الوسائط. إن طُلب امتحان ينفّذه ويكتب تقريره ويعيد رمز الخروج.</summary>
    public static bool TryRun(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length == 0) return false;
        // The first test in scan order whose flag equals any argument, ignoring case, wins.
        // Returning false tells the caller that no test was requested.
        var test = All().FirstOrDefault(t => args.Any(a => string.Equals(a, t.attr.Flag, StringComparison.OrdinalIgnoreCase)));
        if (test.method == null) return false;
        Running = true;

        var env = string.IsNullOrWhiteSpace(test.attr.SqlServerEnv) ? null : Environment.GetEnvironmentVariable(test.attr.SqlServerEnv);
        var ctx = new SelfTestContext { SqlServerConnection = string.IsNullOrWhiteSpace(env) ? null : env, Args = args };
        ctx.Say($"{test.attr.Title ?? test.attr.Flag} — {DateTime.Now:yyyy-MM-dd HH:mm:ss} — المحرّك: {ctx.EngineName}");
        bool ok;
        if (BaseResponsiveDialog.SelfTestOffScreenSize is null) BaseResponsiveDialog.SelfTestOffScreenSize = new Size(1366, 768);
        try
        {
            // Without UiThread, the test runs on the thread pool and this thread blocks until it
            // ends. Either way, the run passes only if the method returns true and no Check
            // failed.
            ok = test.attr.UiThread
                ? (bool)test.method.Invoke(null, new object[] { ctx })!
                : Task.Run(() => (bool)test.method.Invoke(null, new object[] { ctx })!).GetAwaiter().GetResult();
            ok = ok && ctx.Failed == 0;
        }
        catch (Exception ex)
        {
            // Reflection wraps the test's own exception in TargetInvocationException, so the inner
            // one is logged as a failed check.
            var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            ctx.Check("الحارس نفسه انهار", false, inner.ToString());
            ok = false;
        }
        ctx.Say($"النتيجة ({ctx.EngineName}): {ctx.Passed} ✓  {ctx.Failed} ✗");
        ctx.Say(ok ? "OK" : "FAIL");
        ChangeReadStore.CleanSelfTestFolder();

        var pathPart = test.attr.Flag.TrimStart('-');
        // For flag "--demo" the report is demo.log, or demo-sqlserver.log when a connection string
        // was found. A failed write is ignored and does not change the exit code.
        var report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pathPart + (ctx.IsSqlServer ? "-sqlserver" : "") + ".log");
        try { File.WriteAllText(report, ctx.Text, Encoding.UTF8); } catch { }
        exitCode = ok ? 0 : 1;
        return true;
    }
}
