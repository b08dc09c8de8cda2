/*
 * Posts due fixed expenses in the background on a timer. Start creates a single timer that calls
 * RunOnceAsync. RunOnceAsync takes a non-blocking gate, gets IRecurringExpenseService from a fresh
 * DI scope and posts against the current local time. Disabled, the gate and LastResult are static
 * state shared by the timer and any other caller. Because of the gate, runs never overlap: an
 * overlapping call returns null instead of waiting. Failures are logged rather than thrown,
 * because the timer callback discards the returned task.
 */
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Services;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Shared.Services;

/// <summary>يُسجّل المصروفات الثابتة المستحقّة في الخلفية.</summary>
public static class RecurringExpensePoster
{
    /// <summary>يُوقف التسجيل: ما دام مضبوطاً لا يُسجَّل شيء.</summary>
    public static bool Disabled;

    private static System.Threading.Timer? _timer;

    /// <summary>آخر نتيجة تسجيل <b>حقيقية</b> (تسجّل فعلاً أم أخفقت) — للصفحة
    /// حتى تُعلم حين يكون الفشل من التسجيل التلقائي لا من حفظ مصروف.</summary>
    public static RecurringPostResult? LastResult { get; private set; }

    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>يكرّر كل 5 دقائق، وأوّل مرة بعد 20 ثانية من البدء.</summary>
    public static void Start()
    {
        // A second call keeps the existing timer, so ticks are never doubled.
        if (_timer != null) return;
        _timer = new System.Threading.Timer(_ => _ = RunOnceAsync(),
            null, TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(5));
    }

    /// <summary>آمن للاستدعاء المتكرّر: إن كان تسجيل آخر جارياً يُرجع null
    /// فوراً، فلا يتكرّر التسجيل.</summary>
    public static async Task<RecurringPostResult?> RunOnceAsync()
    {
        if (Disabled || App.ServiceProvider == null) return null;
        // WaitAsync(0) returns false at once when another run holds the gate, and this call then
        // returns null. The finally block is reached only after the gate was taken, so it releases
        // only what this call acquired.
        if (!await Gate.WaitAsync(0)) return null;
        try
        {
            using var scope = App.ServiceProvider.CreateScope();
            var result = await scope.ServiceProvider
                .GetRequiredService<IRecurringExpenseService>()
                .PostDueAsync(DateTime.Now);
            // A run that posted nothing and failed nothing leaves the earlier LastResult in place,
            // so an idle tick does not hide an earlier failure.
            if (result.Posted.Count > 0 || result.Errors.Count > 0) LastResult = result;
            foreach (var fail in result.Errors)
                AppLog.Warn("Expenses", "مصروفٌ ثابت لم يُسجَّل: " + fail, null);
            return result;
        }
        catch (Exception ex)
        {
            // لا يُسكت الفشل هنا — لا حوار على خيط الخلفية، فيُسجَّل في التشخيصات.
            AppLog.Warn("Expenses", "تعذّر تسجيل المصروفات الثابتة", ex);
            return null;
        }
        finally { Gate.Release(); }
    }
}
