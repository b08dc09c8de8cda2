/*
 * Decides whether an electronic payment may start by running, in order, a positive-amount check, a
 * settings read, the chosen service's enabled flag and token check, a service-provider check and a
 * database ping limited to three seconds. The first check that fails returns a Result holding a
 * user-facing message, and Ok is returned only when all of them pass.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;

namespace pos_app.Shared.Services.DPay
{
    public static class DPayPreflightGate
    {
        /// <summary>
        /// The checks run cheapest first, so the database round trip happens only after the local
        /// settings are valid. isMobiCash picks both the enabled flag and the service label used in
        /// the messages.
        /// </summary>
        public static async Task<Result> CheckAsync(decimal amount, bool isMobiCash = false, CancellationToken ct = default)
        {
            string serviceName = isMobiCash ? "موبي كاش" : "ادفع لي";
            if (amount <= 0)
            {
                return Result.Fail($"أَدخِل مَبلَغ الخِدمة قَبل اختِيار '{serviceName}'.");
            }

            DPaySettings settings;
            try
            {
                settings = DPaySettingsStore.Get();
            }
            catch (Exception ex)
            {
                return Result.Fail($"تَعَذَّر قِراءة إعدادات الدَّفع الإلكتروني:\n{ex.Message}");
            }

            var enabled = isMobiCash ? settings.MobiCashEnabled : settings.EdfaliEnabled;
            if (!enabled)
            {
                return Result.Fail($"خِدمة '{serviceName}' غَير مُفَعَّلة في الإعدادات.");
            }

            // Both services share the single ActiveToken setting, so this check is the same
            // whichever service was chosen.
            if (string.IsNullOrWhiteSpace(settings.ActiveToken))
            {
                return Result.Fail("API Token لِـ DPay غَير مَضبوط.\nاذهَب: الإعدادات → الدَّفع الإلكتروني وَالصِق التَوكِن.");
            }

            if (App.ServiceProvider == null)
            {
                return Result.Fail("النِّظام لَم يَكتَمِل تَشغيله بَعد.");
            }

            try
            {
                // SqlQueryRaw forces a server round trip — a simple ping.
                // Timeout 3s: if the server doesn't respond quickly, refuse.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Because the source is linked to ct, a cancellation by the caller also lands in
                // the "not responding" branch below, not just the three-second timeout.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(3));

                // A fresh scope per check means the resolved AppDbContext is disposed when the
                // scope ends.
                using var scope = App.ServiceProvider!.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                _ = await db.Database.SqlQueryRaw<int>("SELECT 1 AS Value")
                          .FirstOrDefaultAsync(timeoutCts.Token)
                          .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return Result.Fail("قاعدة البَيانات لا تَستَجيب (3 ثَوانٍ).\nتَأَكَّد مِن اتِّصال الكاشير بِالسيرفر قَبل قَبول الدَّفع الإلكتروني.");
            }
            catch (Exception ex)
            {
                // The inner exception's message is shown when there is one; otherwise the outer
                // message is used.
                var inner = ex.InnerException?.Message ?? ex.Message;
                return Result.Fail($"قاعدة البَيانات غَير مُتاحة:\n{inner}\n\nلا يُمكِن إتمام الدَّفع الإلكتروني الآن.");
            }

            return Result.Ok();
        }

        /// <summary>
        /// Instances are created only through Ok and Fail because the setters are private init.
        /// FailMessage is null whenever Pass is true.
        /// </summary>
        public class Result
        {
            public bool Pass { get; private init; }
            public string? FailMessage { get; private init; }

            public static Result Ok() => new() { Pass = true };
            public static Result Fail(string msg) => new() { Pass = false, FailMessage = msg };
        }
    }
}
