/*
 * Decides at startup whether a trial needs a fresh server-signed file, refreshes it in the
 * background one call at a time, folds each server reply into the saved marker, and sends the shop
 * profile when its hash changes. Start and EnsureRefreshAsync both load the marker, call
 * LicenseProofService.FetchAsync and pass the result to Apply. Apply is the only place that writes
 * the trial file and updates the refresh and clock fields. TrialLicenseFileService.Verify (Licensing/TrialLicenseFile.cs) checks
 * the cached file and every fresh reply in the same way before either is used. Each entry point
 * logs its exceptions instead of throwing them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Licensing;

namespace pos_app.Shared.Services
{
    public static class TrialSessionService
    {
        /// <summary>
        /// When set, EarliestSaleUtc returns this value instead of querying sales. An exception
        /// from it yields null.
        /// </summary>
        internal static Func<DateTime?> TimeOverride;
        /// <summary>
        /// When set, its result replaces the edition check. True means multi-edition, which skips
        /// backdating from the oldest sale.
        /// </summary>
        internal static Func<bool> MultiEditionOverride;
        /// <summary>
        /// When set, ReadCompany returns its pair without touching the database.
        /// </summary>
        internal static Func<(string, string)> CompanyOverride;
        /// <summary>
        /// The default logger prefixes each message and swallows its own errors, so logging can
        /// never break a licensing path.
        /// </summary>
        internal static Action<string> LogOverride = msg => { try { StartupLog.Write($"Trial {msg}"); } catch { } };
        /// <summary>
        /// Has a single permit. EnsureRefreshAsync tries it without waiting, so a concurrent
        /// refresh returns at once instead of queuing.
        /// </summary>
        private static readonly SemaphoreSlim RefreshGate = new(1, 1);

        public static void Start(Action<string> onProgress = null, int startupMs = 8000)
        {
            try
            {
                if (LicenseFileService.Verify().IsValid)
                {
                    LicenseStateService.InvalidateCache();
                    return;
                }

                // One trusted time reading is used for the whole pass, so the first-run stamp, the
                // seeding and the rollback check all agree.
                var trusted = LicenseStateService.TrustedNow;
                DeviceAnchorService.LoadAnchor();
                var marker = TrialClockStoreService.Load();
                var markerChanged = false;

                if (marker.FirstRunUtc == null)
                {
                    marker.FirstRunUtc = trusted;
                    markerChanged = true;
                }
                // Only single-edition installs use the oldest sale as evidence. If a sale is 9
                // days older than the recorded first run, the first run moves back those 9 days.
                var backup = (MultiEditionOverride?.Invoke() ?? LicenseProofService.GetEdition() != "single") ? (DateTime?)null : EarliestSaleUtc();
                if (backup.HasValue && backup.Value < marker.FirstRunUtc.Value)
                {
                    marker.FirstRunUtc = backup;
                    markerChanged = true;
                }
                // Saves only when something changed. A failed save is logged, and startup
                // continues with the marker in memory.
                if (markerChanged)
                {
                    try { TrialClockStoreService.Save(marker); }
                    catch (Exception ex) { LogOverride("save marker: " + ex.Message); }
                }

                // The stored file is re-verified on every start, including the hardware match, so
                // a file from another machine counts as invalid here.
                var cached = TrialLicenseFileService.Verify(TrialClockStoreService.Read());
                DeviceAnchorService.RecordObservation(marker.FirstRunUtc.Value, trusted, cached.IsValid ? cached.Payload : null);

                var effectiveNow = trusted - LicenseStateService.ClockOffset(marker);
                // A rollback means trusted time has fallen behind the highest time ever seen by
                // more than RebootTolerance. Smaller backward drift does not count.
                var rollback = marker.MaxSeenUtc.HasValue && trusted < marker.MaxSeenUtc.Value - LicenseStateService.RebootTolerance;

                // A fetch is forced when the cache is invalid, expires within a day of
                // effectiveNow, was denied or expired by the server, or a rollback was seen.
                // Example: expiry at 10:00 tomorrow with effectiveNow at 11:00 today is within the
                // day, so a fetch runs.
                if (!cached.IsValid || cached.Payload.ExpiresUtc <= effectiveNow.AddDays(1) || marker.Denied || marker.ServerExpired || rollback)
                {
                    onProgress?.Invoke("جارٍ تجهيز النظام…");
                    using var cts = new CancellationTokenSource(startupMs);
                    TrialFetchResult result;
                    try
                    {
                        var task = LicenseProofService.FetchAsync(cts.Token);
                        // There are two limits. The token cancels the fetch at startupMs, and Wait
                        // gives up half a second later, turning a hung task into an offline
                        // result.
                        result = task.Wait(startupMs + 500)
                            ? task.Result
                            : new TrialFetchResult { Offline = true, Error = "مهلة الإقلاع" };
                    }
                    catch (Exception ex) { result = new TrialFetchResult { Offline = true, Error = ex.Message }; }
                    Apply(result, marker);
                }
            }
            catch (Exception ex) { LogOverride("start: " + ex.Message); }
            finally { LicenseStateService.InvalidateCache(); }
        }

        /// <summary>
        /// RuntimeModeOverride forces trial mode whatever m is. Otherwise only the three
        /// trial-related modes count.
        /// </summary>
        public static bool IsTrialMode(LicenseMode m) => LicenseStateService.RuntimeModeOverride || m == LicenseMode.Trial || m == LicenseMode.TrialExpired || m == LicenseMode.Provisional;

        public static async Task EnsureRefreshAsync(bool force = false)
        {
            // WaitAsync(0) is a non-blocking try. When a refresh is already running, this return
            // happens before the try, so the finally does not release a permit this call never
            // took.
            if (!await RefreshGate.WaitAsync(0).ConfigureAwait(false))
                return;
            try
            {
                // L1 instances never refresh the trial here.
                if (LicenseStateService.IsL1Instance)
                    return;
                var marker = TrialClockStoreService.Load();
                var t = LicenseStateService.TrustedNow;
                if (!force)
                {
                    // Trial and LicensedElsewhere modes always fetch. Other modes fetch at most
                    // every 12 hours: a refresh 5 hours ago skips, one 13 hours ago fetches. A
                    // last refresh stamped later than now also fetches.
                    if (marker.LastRefreshUtc != null && t >= marker.LastRefreshUtc.Value &&
                        t - marker.LastRefreshUtc.Value < TimeSpan.FromHours(12) &&
                        !IsTrialMode(LicenseStateService.Mode) && LicenseStateService.Mode != LicenseMode.LicensedElsewhere)
                    {
                        if (LicenseStateService.Mode != LicenseMode.TrialExpired ||
                            (marker.LastRefreshUtc != null && t - marker.LastRefreshUtc.Value < TimeSpan.FromHours(1)))
                            return;
                    }
                }
                CancellationTokenSource cts = new(TimeSpan.FromSeconds(20));
                try
                {
                    Apply(await LicenseProofService.FetchAsync(cts.Token).ConfigureAwait(false), marker);
                }
                finally { cts.Dispose(); }
            }
            catch (Exception ex) { LogOverride("refresh: " + ex.Message); }
            finally
            {
                RefreshGate.Release();
                // The cache is cleared after every attempt that took the permit, whether it
                // succeeded or failed, so the next state read re-derives the mode.
                try { LicenseStateService.InvalidateCache(); } catch { }
            }
        }

        internal static void Apply(TrialFetchResult r, TrialMarker marker)
        {
            // Branches are tried in order: Success, Licensed, Revoked, ServerBusy. Anything else
            // is only logged and changes nothing persistent.
            var now = LicenseStateService.TrustedNow;
            LicenseStateService.ReportReach(r.WrongDate ? ServerReach.WrongDate : r.ServerBusy ? ServerReach.Busy : ServerReach.Normal);
            if (r.Success)
            {
                // Payload and signature are rewrapped in the on-disk envelope, so the reply faces
                // exactly the check a stored file will face later, including the hardware match.
                var json = JsonSerializer.Serialize(new SignedEnvelope { Payload = r.Payload, Sig = r.Sig });
                var v = TrialLicenseFileService.Verify(json);
                if (!v.IsValid) { LogOverride("ردّ الخادم مرفوض محلياً: " + v.ErrorMessage); return; }
                // The reply must echo this request's nonce. An empty or mismatched nonce is
                // rejected before anything is written.
                if (string.IsNullOrEmpty(r.Nonce) || v.Payload.Nonce != r.Nonce)
                { LogOverride("ردٌّ بلا رقم هذا الطلب: لم يُقبل"); return; }
                var issued = v.Payload.IssuedUtc;
                // The file is written before the marker. If writing fails, the method returns with
                // the marker untouched.
                try { TrialClockStoreService.Write(json); }
                catch (Exception ex) { LogOverride("write trial.lic: " + ex.Message); return; }
                marker.Denied = false;
                // A DaysLeft that is not positive marks the trial as server-expired even when the
                // status is not "expired".
                marker.ServerExpired = r.Status == "expired" || !(r.DaysLeft > 0);
                marker.LastServerUtc = issued ?? now;
                marker.LastRefreshUtc = now;
                // A zero OfflineDays keeps the current setting.
                if (v.Payload.OfflineDays > 0) LicenseStateService.OfflineDays = v.Payload.OfflineDays;
                // Skew is local minus server time in seconds: local 10:05 against an issue time of
                // 10:00 gives 300. Without an issue time it resets to 0.
                marker.ClockSkewSec = issued.HasValue ? (now - issued.Value).TotalSeconds : 0;
                // The ceiling is the later of server time and local time, so a fast local clock
                // raises it too.
                if (issued.HasValue) { marker.MaxSeenUtc = issued.Value > now ? issued.Value : now; DeviceAnchorService.SetMaxSeen(marker.MaxSeenUtc.Value); }
                DeviceAnchorService.AttachTrial(v.Payload);
                // This check only logs: a gap of more than a day between local and server time is
                // reported but changes nothing.
                if (issued.HasValue && Math.Abs((issued.Value - now).TotalDays) > 1)
                    LogOverride($"ساعة الجهاز تخالف الخادم: محلي {now:u} خادم {issued:u}");
                try { TrialClockStoreService.Save(marker); }
                catch (Exception ex) { LogOverride("save marker: " + ex.Message); }
                LogOverride($"تجربة: {r.Status} باقٍ {r.DaysLeft}");
            }
            else if (r.Licensed)
            {
                // The trial file is removed, and Denied makes the next Start fetch again.
                marker.Denied = true; marker.LastServerUtc = now; marker.LastRefreshUtc = now;
                TrialClockStoreService.Remove();
                try { TrialClockStoreService.Save(marker); }
                catch (Exception ex) { LogOverride("save marker: " + ex.Message); }
                LogOverride("الخادم: الجهاز مُفعَّل سابقاً — " + r.Error);
            }
            else if (r.Revoked)
            {
                // The trial file is kept, but ServerExpired makes the next Start fetch again.
                marker.ServerExpired = true; marker.LastServerUtc = now; marker.LastRefreshUtc = now;
                try { TrialClockStoreService.Save(marker); }
                catch (Exception ex) { LogOverride("save marker: " + ex.Message); }
                LogOverride("الخادم: أُوقفت التجربة — " + r.Error);
            }
            else if (r.ServerBusy)
            {
                // Busy replies leave LastRefreshUtc unchanged, so the 12-hour throttle still
                // measures from the last successful refresh.
                CountBusyDayAtMostOnce(marker, now);
                LogOverride("الخادم مشغول: " + r.Error);
            }
            else LogOverride((r.WrongDate ? "تاريخ الجهاز خارج صلاحية شهادة الخادم: " : r.Offline ? "بلا اتصال: " : "خطأ: ") + r.Error);
        }

        // اليوم الذي يداهمه انقطاع متكرّر لا يُعدّ أياماً؛ مرة واحدة في اليوم فقط.
        private static void CountBusyDayAtMostOnce(TrialMarker markerArg, DateTime nowArg)
        {
            // The invariant culture keeps the day key the same across locales.
            var day = nowArg.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            if (markerArg.LastBusyDay == day) return;
            markerArg.LastBusyDay = day;
            // Grows once per distinct date: three busy replies on one date and one on the next
            // give 2.
            markerArg.BusyDays++;
            try { TrialClockStoreService.Save(markerArg); }
            catch (Exception ex) { LogOverride("save marker: " + ex.Message); }
        }

        public static async Task SyncProfileAsync()
        {
            try
            {
                var (name, rawPhones) = ReadCompany();
                name = (name ?? "").Trim();
                var phone = NormalizePhone(rawPhones);
                // A name and phone that are both empty mean there is nothing to send.
                if (name.Length == 0 && phone.Length == 0) return;
                string pfx = null, lic = null;
                // L1 instances identify by shop token and others by license. Without the relevant
                // credential, nothing is sent.
                if (LicenseStateService.IsL1Instance)
                {
                    pfx = CloudBackupService.GetShopToken();
                    if (string.IsNullOrWhiteSpace(pfx)) return;
                }
                else
                {
                    lic = LicenseStateService.License;
                    if (string.IsNullOrWhiteSpace(lic)) return;
                }
                // The hash covers identity kind, credential, name and phone. Changing any of them,
                // or switching between token and license, triggers a resend.
                var hash = Fingerprint($"{(pfx != null ? "L" : "T")}|{pfx ?? lic}|{name}|{phone}");
                var m = TrialClockStoreService.Load();
                if (m.LastProfileHash == hash) return;
                CancellationTokenSource cts = new(TimeSpan.FromSeconds(20));
                try
                {
                    // The hash is stored only after the server accepts, so a failure or timeout is
                    // retried on the next call.
                    if (await LicenseProofService.SendProfileAsync(pfx, lic, name, phone, cts.Token).ConfigureAwait(false))
                    {
                        m.LastProfileHash = hash;
                        // A failed save is ignored. The only effect is that the same profile may
                        // be sent again.
                        try { TrialClockStoreService.Save(m); } catch { }
                        LogOverride("أُرسل اسم النشاط والهاتف");
                    }
                }
                finally { cts.Dispose(); }
            }
            catch (Exception ex) { LogOverride("sync: " + ex.Message); }
        }

        internal static (string name, string rawPhones) ReadCompany()
        {
            if (CompanyOverride != null)
                return CompanyOverride();

            try
            {
                // Runs the query on a pool thread and waits up to 10 seconds. A timeout or error
                // yields two empty strings, and SyncProfileAsync then sends nothing.
                var task = Task.Run(() =>
                {
                    using var sp = App.ServiceProvider.CreateScope();
                    var cs = sp.ServiceProvider.GetRequiredService<AppDbContext>()
                        .CompanySettings.AsNoTracking().FirstOrDefault();
                    return (cs?.CompanyName ?? "", cs?.Phones ?? "");
                });
                return task.Wait(10000) ? task.Result : ("", "");
            }
            catch { return ("", ""); }
        }

        internal static string NormalizePhone(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // Only the first entry is kept from a list split on comma, Arabic comma, slash,
            // semicolon or newline.
            var first = (raw.Split(new[] { ',', '،', '/', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "");
            // Non-digits are stripped: "+20 100-123-4567" becomes 201001234567, which is 12
            // digits. char.IsDigit also keeps other Unicode decimal digits.
            var digits = new string(first.Where(char.IsDigit).ToArray());
            // A length outside 8 to 15 digits gives an empty string rather than an error.
            if (digits.Length < 8 || digits.Length > 15) return "";
            return digits;
        }

        private static DateTime? EarliestSaleUtc()
        {
            if (TimeOverride != null) { try { return TimeOverride(); } catch { return null; } }
            try
            {
                var task = Task.Run(() =>
                {
                    using var sp = App.ServiceProvider.CreateScope();
                    var db = sp.ServiceProvider.GetRequiredService<AppDbContext>();
                    var d = db.Sales.AsNoTracking().OrderBy(s => s.CreatedAt).Select(s => (DateTime?)s.CreatedAt).FirstOrDefault();
                    // CreatedAt is read as local time and converted to UTC.
                    return d == null ? (DateTime?)null : DateTime.SpecifyKind(d.Value, DateTimeKind.Local).ToUniversalTime();
                });
                // Waits at most 3 seconds. A timeout gives null, which means no backdating.
                return task.Wait(3000) ? task.Result : null;
            }
            catch { return null; }
        }

        private static string Fingerprint(string s)
        {
            // Uppercase hex of SHA-256 over the UTF-8 text. Here it is only compared with the
            // stored hash.
            using var sha = SHA256.Create();
            return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(s)));
        }
    }
}

