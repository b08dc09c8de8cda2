/*
 * Keeps one anchor row per device key (earliest first run, latest seen time, and a single trial id
 * with its expiry) in the database, and mirrors it in an in-memory cache guarded by _lockObj.
 * LoadAnchor has to run first: while the cache is null, every writer returns without doing
 * anything and GetEarliestTrialExpiry returns its input unchanged. Writers change the cached
 * object under the lock. PersistAnchor then copies a snapshot and saves it through WithContext.
 * RecordObservation waits up to three seconds for that save, while SetMaxSeen and AttachTrial
 * retry it in the background. GetDeviceKey picks the row key, which is either shared or derived
 * from hardware depending on deployment policy.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Licensing;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// Device anchor store: first run, latest seen time and the server-signed trial.
    /// Keyed by SHA256 of hardware id (CPU|motherboard|disk).
    /// </summary>
    internal static class DeviceAnchorService
    {
        /// <summary>
        /// Row key used when anchors are not per device, so every machine reads and writes the same
        /// row.
        /// </summary>
        private const string SharedDeviceKey = "local";
        /// <summary>
        /// Upper bound in milliseconds for both the anchor read in LoadAnchor and the synchronous
        /// save in RecordObservation.
        /// </summary>
        private const int AnchorTimeoutMs = 3000;
        /// <summary>
        /// Background saves are tried up to 4 times, 250 ms apart, so a failing database delays the
        /// last attempt by about 1 second in total.
        /// </summary>
        private const int PersistAttempts = 4;
        private const int PersistRetryDelayMs = 250;

        /// <summary>
        /// Guards _cached and every mutation of the object it points to. PersistAnchor always takes
        /// _persistGate before this lock and nothing takes them in the other order, so the two
        /// locks cannot deadlock.
        /// </summary>
        private readonly static object _lockObj = new object();

        /// <summary>
        /// Cached under the anchor lock so a reader never sees a half-assigned value.
        /// </summary>
        private static DeviceAnchorData? _cached;
        /// <summary>
        /// Returns the shared cached object itself. Writers therefore change its fields only inside
        /// lock (_lockObj).
        /// </summary>
        internal static DeviceAnchorData? Cached { get { lock (_lockObj) { return _cached; } } }

        /// <summary>
        /// Setting the cache to null makes all writers no-ops until the next successful LoadAnchor.
        /// </summary>
        internal static void ClearCache() { lock (_lockObj) { _cached = null; } }

        /// <summary>
        /// Stable per-install device key = SHA256 of hardware ID (CPU|motherboard|disk).
        /// </summary>
        private static string GetDeviceKey()
        {
            // A non-null UsePerDeviceKey delegate decides the key mode. Without one, per-device
            // keys are used unless the deployment mode is "single".
            if (!(DeviceKeyPolicy.UsePerDeviceKey?.Invoke() ?? pos_app.Configuration.DeploymentMode.Current() != "single"))
            {
                return SharedDeviceKey;
            }
            // A null hardware result is replaced by a default HardwareInfo, so the hash below
            // still gets a value.
            var current = HardwareFingerprint.GetHardwareInfo() ?? new HardwareInfo();
            // Hashes "cpu|motherboard|disk" as UTF-8 and keeps the first 32 of the 64 hex
            // characters, lowercased. The same hardware therefore always maps to the same
            // 32-character key.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{current.CpuId}|{current.MotherboardId}|{current.DiskId}"))).Substring(0, 32).ToLowerInvariant();
        }

        /// <summary>
        /// Test seam: when non-null, used instead of App.ServiceProvider.
        /// </summary>
        internal static Func<AppDbContext>? ContextFactoryOverride;

        /// <summary>
        /// Runs the action on a context that is disposed afterwards: either the override's context
        /// directly, or the AppDbContext of a new DI scope that is disposed when the scope ends.
        /// </summary>
        private static void WithContext(Action<AppDbContext> action)
        {
            if (ContextFactoryOverride != null)
            {
                using var context = ContextFactoryOverride();
                action(context);
                return;
            }
            using var scope = App.ServiceProvider.CreateScope();
            action(scope.ServiceProvider.GetRequiredService<AppDbContext>());
        }

        /// <summary>
        /// Loads this device's anchor row into the cache; gives up when the read does not finish in time.
        /// </summary>
        internal static void LoadAnchor()
        {
            // Drop the in-memory cache first so a timed-out read leaves no stale anchor behind.
            ClearCache();
            // Any exception here, from GetDeviceKey, from creating the context, or from the query
            // surfacing through Wait as an AggregateException, is logged, and the cache stays
            // null.
            try
            {
                var deviceKey = GetDeviceKey();
                var readTask = Task.Run(() =>
                {
                    DeviceAnchorData? loaded = null;
                    WithContext(db =>
                    {
                        var row = db.DeviceAnchors.AsNoTracking().FirstOrDefault(a => a.DeviceKey == deviceKey);
                        // A missing row yields an anchor with all fields null, not a null cache.
                        // Writers treat that as loaded and will create the row on their first
                        // save.
                        loaded = row == null
                            ? new DeviceAnchorData()
                            : new DeviceAnchorData
                            {
                                FirstRunUtc = AsUtc(row.FirstRunUtc),
                                MaxSeenUtc = AsUtc(row.MaxSeenUtc),
                                TrialId = row.TrialId,
                                TrialExpiresUtc = AsUtc(row.TrialExpiresUtc)
                            };
                    });
                    // The lambda above always assigns loaded unless WithContext throws, and a
                    // throw faults the task instead of reaching this line.
                    return loaded!;
                });
                // If the read takes longer than 3000 ms, Wait returns false and the result is
                // dropped. The cache stays null even if the query finishes later.
                if (readTask.Wait(AnchorTimeoutMs))
                {
                    lock (_lockObj) { _cached = readTask.Result; }
                }
            }
            catch (Exception ex)
            {
                // Logs the innermost exception message. A timeout throws nothing, so it is not
                // logged.
                Log("\u062a\u0639\u0630\u0651\u0631\u062a \u0642\u0631\u0627\u0621\u0629 \u0627\u0644\u062e\u062a\u0645: " + (ex.InnerException ?? ex).Message);
            }
        }

        /// <summary>Coalesce anchor writes so a busy validation loop cannot spawn unbounded scopes.</summary>
        private static readonly object _persistGate = new object();

        // ---------------------------------------------------------------
        // Writers
        // ---------------------------------------------------------------

        /// <summary>
        /// Moves FirstRunUtc back and MaxSeenUtc forward when the observation extends them,
        /// attaches the trial, and waits briefly for the write when anything changed.
        /// </summary>
        internal static void RecordObservation(DateTime firstRunUtc, DateTime nowUtc, TrialPayload? trial)
        {
            // Does nothing until LoadAnchor has filled the cache.
            var anchor = Cached;
            if (anchor == null)
            {
                return;
            }
            var changed = false;
            lock (_lockObj)
            {
                // FirstRunUtc only ever moves earlier. For example, an anchor at 10:00 that
                // observes 09:00 becomes 09:00, while an observation of 11:00 leaves it unchanged.
                if (!anchor.FirstRunUtc.HasValue || firstRunUtc < anchor.FirstRunUtc.Value)
                {
                    anchor.FirstRunUtc = firstRunUtc;
                    changed = true;
                }
                // MaxSeenUtc only ever moves later, so a clock set back does not lower it. Compare
                // SetMaxSeen, which overwrites the value in either direction.
                if (!anchor.MaxSeenUtc.HasValue || nowUtc > anchor.MaxSeenUtc.Value)
                {
                    anchor.MaxSeenUtc = nowUtc;
                    changed = true;
                }
                // ApplyTrial runs in the same locked section, so one save covers both the time and
                // the trial changes.
                changed |= ApplyTrial(anchor, trial);
            }
            // Skipping the save when nothing changed keeps repeated observations from touching the
            // database.
            if (!changed)
            {
                return;
            }
            try
            {
                // The save runs on the thread pool and the caller blocks for at most 3000 ms. On
                // timeout the save keeps running unobserved, and only its failures within the wait
                // reach the catch.
                Task.Run(PersistAnchor).Wait(AnchorTimeoutMs);
            }
            catch (Exception ex)
            {
                Log("تعذّر الختم: " + (ex.InnerException ?? ex).Message);
            }
        }

        /// <summary>
        /// Writes the cached anchor to this device's row, creating the row when missing.
        /// </summary>
        private static void PersistAnchor()
        {
            // The key is computed outside both locks because hardware lookup can be slow.
            var deviceKey = GetDeviceKey();
            // Serializes saves so that two concurrent writers cannot both find the row missing and
            // insert it twice.
            lock (_persistGate)
            {
                DeviceAnchorData? snapshot;
                // The snapshot is copied under the cache lock, so the database work below runs
                // without holding _lockObj and sees one consistent set of values.
                lock (_lockObj)
                {
                    var current = _cached;
                    // Both times must be known because the row's time columns are filled from
                    // their .Value below. An anchor that has only a trial attached is not saved
                    // yet.
                    if ((current == null || !current.FirstRunUtc.HasValue || !current.MaxSeenUtc.HasValue))
                    {
                        return;
                    }

                    snapshot = new DeviceAnchorData
                    {
                        FirstRunUtc = current.FirstRunUtc,
                        MaxSeenUtc = current.MaxSeenUtc,
                        TrialId = current.TrialId,
                        TrialExpiresUtc = current.TrialExpiresUtc
                    };
                }

                // Loads the row tracked, unlike LoadAnchor's AsNoTracking read, so SaveChanges can
                // update an existing row in place.
                WithContext(db =>
                {
                    var anchor = db.DeviceAnchors.FirstOrDefault(a => a.DeviceKey == deviceKey);
                    if (anchor == null)
                    {
                        anchor = new DeviceAnchor { DeviceKey = deviceKey };
                        db.DeviceAnchors.Add(anchor);
                    }
                    // The null-forgiving .Value calls are safe here only because of the HasValue
                    // check made before the snapshot was taken.
                    anchor.FirstRunUtc = snapshot.FirstRunUtc!.Value;
                    anchor.MaxSeenUtc = snapshot.MaxSeenUtc!.Value;
                    anchor.TrialId = snapshot.TrialId;
                    anchor.TrialExpiresUtc = snapshot.TrialExpiresUtc;
                    db.SaveChanges();
                });
            }
        }

        /// <summary>
        /// Overwrites the max-seen time on the cached anchor and persists it in the background.
        /// </summary>
        internal static void SetMaxSeen(DateTime maxSeenUtc)
        {
            // Unlike RecordObservation, this accepts an earlier time too and replaces MaxSeenUtc
            // whenever the value differs.
            MutateAndPersist(a =>
            {
                if (a.MaxSeenUtc == maxSeenUtc)
                {
                    return false;
                }
                a.MaxSeenUtc = maxSeenUtc;
                return true;
            });
        }

        /// <summary>Persist the server-signed trial id/expiry onto a cached anchor.</summary>
        internal static void AttachTrial(TrialPayload? trial)
        {
            // Saved only if ApplyTrial reports a change, and only after the anchor has a first-run
            // time.
            MutateAndPersist(a => ApplyTrial(a, trial));
        }

        // ---------------------------------------------------------------
        // Readers
        // ---------------------------------------------------------------

        /// <summary>
        /// When the anchor holds a different trial, caps the expiry at that trial's expiry.
        /// </summary>
        internal static DateTime GetEarliestTrialExpiry(string? trialId, DateTime expiresUtc)
        {
            // Reads the cached reference without the lock. A null cache leaves the caller's expiry
            // unchanged.
            var anchor = Cached;
            // Only an anchor holding a different trial id with a known expiry can lower the
            // result. The same id, a missing id or a missing expiry returns expiresUtc as given.
            if (anchor?.TrialId == null || !anchor.TrialExpiresUtc.HasValue || anchor.TrialId == trialId)
            {
                return expiresUtc;
            }
            // Takes the earlier expiry. For example, an anchored trial ending on day 10 and a
            // caller's trial ending on day 20 yield day 10.
            return anchor.TrialExpiresUtc.Value < expiresUtc ? anchor.TrialExpiresUtc.Value : expiresUtc;
        }

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------

        private static bool ApplyTrial(DeviceAnchorData anchor, TrialPayload? trial)
        {
            // A trial without an id or expiry is ignored and counts as no change.
            if (trial == null || !trial.ExpiresUtc.HasValue || string.IsNullOrEmpty(trial.TrialId))
            {
                return false;
            }
            // The first trial id recorded on an anchor is kept; a payload with any other id is
            // dropped without error.
            if (anchor.TrialId != null && anchor.TrialId != trial.TrialId)
            {
                // One trial id per install.
                return false;
            }
            // Same id and same expiry means nothing to save. The same id with a different expiry
            // falls through and replaces the expiry, whether it is earlier or later.
            if (anchor.TrialId == trial.TrialId && anchor.TrialExpiresUtc == trial.ExpiresUtc)
            {
                return false;
            }

            // Reached either for the first trial on this anchor or for an expiry update of the
            // same trial.
            anchor.TrialId = trial.TrialId;
            anchor.TrialExpiresUtc = trial.ExpiresUtc;
            return true;
        }

        /// <summary>
        /// Shared path for SetMaxSeen and AttachTrial. The mutate callback runs under _lockObj and
        /// returns whether it changed anything.
        /// </summary>
        private static void MutateAndPersist(Func<DeviceAnchorData, bool> mutate) // in-memory mutate; persist only on change
        {
            var anchor = Cached;
            if (anchor == null)
            {
                return;
            }
            bool changed;
            lock (_lockObj)
            {
                changed = mutate(anchor);
            }
            // Without a first-run time PersistAnchor would return without writing, so no
            // background task is started.
            if (!changed || anchor.FirstRunUtc == null)
            {
                return;
            }
            // Fire-and-forget: the caller returns at once, and the outcome of the save is never
            // reported or logged.
            _ = Task.Run(async () =>
            {
                // Each failure is swallowed and followed by a 250 ms pause. After the fourth
                // failure the task pauses once more and ends, leaving the change only in the
                // cache.
                for (var attempt = 0; attempt < PersistAttempts; attempt++)
                {
                    try
                    {
                        PersistAnchor();
                        return;
                    }
                    catch (Exception)
                    {
                    }
                    await Task.Delay(PersistRetryDelayMs).ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// Marks the stored value as UTC without shifting it. Database values are read as already
        /// being UTC times.
        /// </summary>
        private static DateTime AsUtc(DateTime value)
          => DateTime.SpecifyKind(value, DateTimeKind.Utc);

        private static DateTime? AsUtc(DateTime? value)
          => value.HasValue ? AsUtc(value.Value) : null;

        private static void Log(string message)
        {
            // Logging failures are swallowed so that logging cannot break anchor loading or
            // saving.
            try { StartupLog.Write("DeviceAnchor", message); } catch { }
        }
    }
}
