/*
 * The parts of WhatsAppService that rest on the shop's database: the central WhatsApp settings
 * (WhatsAppCentralSettings, the JSON in CompanySettings), today's message count kept in them, and
 * the daily report built by DailyReportBuilder, sent now on request or at the time the settings
 * name.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    public sealed partial class WhatsAppService
    {
        static partial void ReadCentralSettings(ref WhatsAppSettings? settings)
            => settings = WhatsAppCentralSettings.Get();

        // ─── today's count ───

        partial void CountSent()
        {
            _ = Task.Run(() =>
            {
                try
                {
                    // Under the save's lock and from the stored copy, so every other setting stays
                    // as the last save left it.
                    lock (WhatsAppCentralSettings.SaveLock)
                    {
                        var s = WhatsAppCentralSettings.LoadFromDb() ?? WhatsAppCentralSettings.Get();
                        var c = s.DailyCounter;
                        if (c.DateLocal.Date != DateTime.Today) { c.DateLocal = DateTime.Today; c.Count = 0; }
                        c.Count++;
                        WhatsAppCentralSettings.Save(s);
                    }
                }
                catch { /* the count is informative only */ }
            });
        }

        // ─── daily report ───

        private readonly object _reportLock = new();
        private Timer? _reportTimer;

        /// <summary>Builds today's report (DailyReportBuilder) and has the bridge send it to every
        /// admin taking the daily report. Returns the line to show either way.</summary>
        public Task<(bool ok, string? error)> SendDailyReportNowAsync() => SendDailyReportAsync(null);

        private async Task<(bool ok, string? error)> SendDailyReportAsync(DateTime? day)
        {
            var phones = Recipients(Settings(), r => r.ReceiveDailyReport)
                .Select(WhatsAppSendRules.NormalizePhone).Where(p => p != null).Distinct().ToList();
            string text;
            try { text = await DailyReportBuilder.BuildForTodayAsync(day).ConfigureAwait(false); }
            catch (Exception ex)
            {
                LogExternal("daily report: build failed: " + ex.Message);
                // Same line the bridge's own build_failed answer gets.
                var (_, why) = WhatsAppSendNowResult.Interpret("{\"error\":\"build_failed\"}");
                return (false, why);
            }
            var reply = await CallAsync(Endpoint(), HttpMethod.Post, "/daily-report",
                new { text, phones }, DocumentTimeout).ConfigureAwait(false);
            // No answer, or the key refused: the service's own reason, not the report's.
            if (reply.Code == null || reply.Error == "INVALID_API_KEY")
                return (false, DescribeError(reply.Error, null));
            var (ok, line) = WhatsAppSendNowResult.Interpret(reply.Body);
            LogExternal("daily report: " + line);
            return (ok, line);
        }

        /// <summary>Arms (or disarms) the daily report for the time in the settings. Only the
        /// bridge's own machine sends it, so a shop with several cashiers gets it once.</summary>
        public void RescheduleDailyReport()
        {
            lock (_reportLock)
            {
                _reportTimer?.Dispose();
                _reportTimer = null;
                var s = Settings();
                if (!s.DailyReportEnabled || Endpoint().Remote) return;
                var due = NextDailyReport(s.DailyReportHour12, s.DailyReportMinute, s.DailyReportPeriod, DateTime.Now);
                var wait = due - DateTime.Now;
                _reportTimer = new Timer(_ => _ = OnDailyReportDueAsync(due), null,
                    wait > TimeSpan.Zero ? wait : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
                LogExternal($"daily report at {due:yyyy-MM-dd HH:mm}");
            }
        }

        private async Task OnDailyReportDueAsync(DateTime due)
        {
            try
            {
                // A run in the morning (the default is 12:05 AM) closes the day before.
                var day = due.Hour < 12 ? due.Date.AddDays(-1) : due.Date;
                await SendDailyReportAsync(day).ConfigureAwait(false);
            }
            catch (Exception ex) { LogExternal("daily report: " + ex.Message); }
            finally { RescheduleDailyReport(); }
        }

        /// <summary>The next time after now at hour12:minute AM/PM (12 AM is midnight).</summary>
        internal static DateTime NextDailyReport(int hour12, int minute, string period, DateTime now)
        {
            int hour = hour12 % 12 + (string.Equals(period, "PM", StringComparison.OrdinalIgnoreCase) ? 12 : 0);
            var at = now.Date.AddHours(hour).AddMinutes(minute);
            return at > now ? at : at.AddDays(1);
        }
    }
}
