/*
 * Decides at start up, before the main window, whether the local SQLite file can be used. When the
 * file is damaged, missing or encrypted without a usable key, it shows a recovery window.
 * PassAtStartup checks the mode and Classify probes the file. OfferAtStartup then gathers the
 * local candidates and the newest cloud backup, shows the window and turns its result into going
 * on or stopping. OfferIfDamaged enters the same path from a handler that already caught an
 * exception, and IsDamage decides whether that exception means damage. Two test hooks replace the
 * window and the relaunch, and any failure of the check itself is logged and lets start up go on.
 */
using System;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Setup;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// <para>باب الاسترجاع الذي يُفتح قبل أن تُعرَض الواجهة. على جهازٍ واحد يفحص التطبيق ملف قاعدة بياناته في الإقلاع. إن وجد القاعدة تالفةً أو مفقودةً عرض على العامل النسخ الاحتياطية التي في الجهاز وفي السحابة لاستعادتها، أو تشغيل القاعدة فارغةً.</para>
    /// <para>In any other mode the file may be shared, so no check runs and the start up goes on as before; the same if the probe cannot tell.</para>
    /// </summary>
    public static class DatabaseRecovery
    {
        // SQLite primary result codes that mean a damaged file.
        private const int SqliteCorrupt = 11;
        private const int SqliteNotADatabase = 26;

        /// <summary>
        /// Limits how long the probe query may wait, in seconds, so a busy or locked file cannot
        /// hold up the start up for long.
        /// </summary>
        private const int ProbeTimeoutSeconds = 3;

        /// <summary>
        /// Upper bound on the cloud listing in NewestInCloud; when it runs out, the token is
        /// cancelled and the window is offered without a cloud entry.
        /// </summary>
        private static readonly TimeSpan CloudListLimit = TimeSpan.FromSeconds(8);

        /// <summary>
        /// Result of Classify and input to OfferAtStartup. None lets start up go on, while every
        /// other value leads to the recovery window (Missing only when some backup exists). KindOf
        /// maps each value to a startup failure kind for the log code.
        /// </summary>
        public enum Trouble
        {
            None = 0,
            Missing = 1,
            Corrupt = 2,
            NoKey = 3,
        }

        /// <summary>
        /// Test only. When set, the hook takes the place of showing the window, so a unit test can drive the outcomes without a UI.
        /// </summary>
        internal static Action<DatabaseRecoveryViewModel> ShowWindowOverride;

        /// <summary>Test only. Takes the place of the relaunch.</summary>
        internal static Action RelaunchOverride;

        /// <summary>Finds out whether an existing file can still be opened. An encrypted file whose key is not configured or cannot be read is reported as NoKey without opening a connection.</summary>
        internal static Trouble Classify(string dbPath)
        {
            try
            {
                var info = new FileInfo(dbPath);
                // A zero-length file counts as missing, since there is nothing in it to open or
                // restore over.
                if (!info.Exists || info.Length == 0) return Trouble.Missing;

                // Null means the header could not be read, and that is not treated as damage, so
                // the check gives up and start up goes on.
                var plainHeader = PosDeviceKey.TryIsPlaintext(dbPath);
                if (plainHeader == null)
                {
                    Log("تعذّرت قراءة رأس القاعدة، والإقلاع يتابع");
                    return Trouble.None;
                }

                // A non-plain header means an encrypted file. Without a usable key any open would
                // fail for the wrong reason, so it is reported as NoKey before a connection
                // exists, instead of being mistaken for corruption.
                if (!plainHeader.Value && (!PosDeviceKey.HasKey || PosDeviceKey.EnvelopeUnreadable))
                    return Trouble.NoKey;

                // Pooling is off so that disposing the probe connection closes the file instead of
                // leaving it held open in the pool.
                using var connection = new SqliteConnection($"Data Source={dbPath};Pooling=False");
                connection.Open();
                // The key is applied only after Open and before any query, and only for an
                // encrypted file; a plain file is read as it is.
                if (!plainHeader.Value) PosDeviceKey.ApplyKey(connection);

                using var command = connection.CreateCommand();
                // Opening a connection does not yet read the file in SQLite. This query reads the
                // schema, so a damaged header or schema page raises its error here.
                command.CommandText = "SELECT COUNT(*) FROM sqlite_master";
                command.CommandTimeout = ProbeTimeoutSeconds;
                command.ExecuteScalar();
                return Trouble.None;
            }
            catch (Exception ex) when (IsDamage(ex))
            {
                return Trouble.Corrupt;
            }
            catch (Exception ex)
            {
                // Not damage of the file (a lock, a wrong key, a permission). The normal start up reports these itself.
                Log("تعذّر فحص القاعدة، والإقلاع يتابع: " + ex.Message);
                return Trouble.None;
            }
        }

        /// <summary>Is this exception a damaged file: it or one of its inner exceptions is an SQLite corruption or not-a-database error.</summary>
        internal static bool IsDamage(Exception ex)
        {
            // Walks the InnerException chain and also checks each inner exception of an
            // AggregateException recursively, so a damage error wrapped by another layer or by a
            // task is still found.
            for (var e = ex; e != null; e = e.InnerException)
            {
                // The low byte of an extended result code is its primary code: extended code 267
                // gives 267 & 0xFF = 11, which is SqliteCorrupt.
                if (e is SqliteException sqlite
                    && (sqlite.SqliteErrorCode & 0xFF) is SqliteCorrupt or SqliteNotADatabase)
                    return true;
                if (e is AggregateException aggregate && aggregate.InnerExceptions.Any(IsDamage))
                    return true;
            }
            return false;
        }

        /// <summary>Runs the check at start up in single PC mode. Returns true when the start up should go on, false when it has to stop. Any fault in the check itself lets the start up go on.</summary>
        public static bool PassAtStartup()
        {
            try
            {
                // Only the exact mode string SinglePc runs the check; any other mode returns true
                // at once without touching the file.
                if (CloudBackupService.CurrentMode() != "SinglePc") return true;

                // Classify catches its own exceptions, and OfferAtStartup returns true for None,
                // so a healthy file passes straight through.
                return OfferAtStartup(Classify(CloudBackupService.DbPath));
            }
            catch (Exception ex)
            {
                // A fault in this code must not stop the application.
                Log("تعذّر باب الاسترجاع، والإقلاع يتابع: " + ex.Message);
                return true;
            }
        }

        /// <summary>For handlers that already catch a startup exception: offers the recovery window when the cause is file damage in single PC mode, and returns whether it did.</summary>
        public static bool OfferIfDamaged(Exception ex)
        {
            // Returns false without showing anything when the exception is not damage or the mode
            // is not single PC. It reports only that the window was offered, not the outcome
            // chosen in it.
            if (!IsDamage(ex) || CloudBackupService.CurrentMode() != "SinglePc") return false;

            OfferAtStartup(Trouble.Corrupt);
            return true;
        }

        /// <summary>The startup failure kind reported for a trouble.</summary>
        internal static StartupFailure KindOf(Trouble trouble) => trouble switch
        {
            Trouble.Corrupt => StartupFailure.DamagedDatabase,
            Trouble.NoKey => StartupFailure.WrongKey,
            Trouble.Missing => StartupFailure.MissingFile,
            _ => StartupFailure.Other,
        };

        /// <summary>Shows the recovery window for a trouble. Returns false if the start up has to stop. A missing file with no backup anywhere just goes on.</summary>
        internal static bool OfferAtStartup(Trouble trouble)
        {
            if (trouble == Trouble.None) return true;

            // NewestInCloud can block for up to CloudListLimit, so this step may delay start up by
            // several seconds when the cloud is slow.
            var local = LocalBackupService.AllCandidates();
            var cloud = NewestInCloud();
            // A missing file with no local candidate and no cloud backup leaves nothing to offer,
            // so start up goes on without a window. A corrupt or keyless file always gets the
            // window, even with no backups.
            if (trouble == Trouble.Missing && local.Count == 0 && cloud == null) return true;

            Log($"رمز العطل {StartupCodes.Code(StartupStage.DatabaseRecovery, KindOf(trouble))}: نافذة الاسترجاع: {trouble}، نسخ الجهاز {local.Count}، السحابة {(cloud == null ? "لا" : "نعم")}");
            var model = new DatabaseRecoveryViewModel(trouble, local, cloud);
            // The splash is closed first so it does not sit over the modal window; failures while
            // closing it are ignored.
            try { SplashHost.Instance.Close(); } catch { }
            StartupLog.MarkStartupCompleted();
            // With the test hook set, the hook receives the model in place of the window, and the
            // result is read from the model in the same way.
            if (ShowWindowOverride != null) ShowWindowOverride.Invoke(model);
            else new DatabaseRecoveryWindow(model).ShowDialog();

            // Only ContinueEmpty lets start up go on, with the splash shown again. Relaunch starts
            // a new process and stops this start up, and every other result stops it too.
            switch (model.Result)
            {
                case DatabaseRecoveryViewModel.Outcome.ContinueEmpty:
                    try { SplashHost.Instance.Show(); } catch { }
                    return true;
                case DatabaseRecoveryViewModel.Outcome.Relaunch:
                    (RelaunchOverride ?? Relaunch)();
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>Reads the cloud listing with a time limit and returns the newest backup, or null when the cloud is not set up or cannot be read.</summary>
        private static CloudBackupService.BackupItem NewestInCloud()
        {
            // Without configuration or readable credentials the cloud is skipped and the listing
            // is never called.
            if (!CloudBackupService.IsConfigured || CloudBackupService.CredentialsUnreadable) return null;

            try
            {
                using var limit = new CancellationTokenSource(CloudListLimit);
                // The async call runs on the thread pool so the blocking wait below does not
                // depend on the calling thread's synchronization context; the token cancels it
                // after CloudListLimit.
                var listing = Task.Run(() => CloudBackupService.ListBackupsAsync(limit.Token))
                    .GetAwaiter().GetResult().Item1;
                // Item1 is the listing. A null or empty listing yields null; otherwise the item
                // with the latest Uploaded value is returned.
                return listing?.OrderByDescending(i => i.Uploaded).FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Any exception, including one raised when the token cancels the call, only
                // removes the cloud option.
                Log("تعذّرت قراءة قائمة السحابة: " + ex.Message);
                return null;
            }
        }

        /// <summary>Starts a new process of the same executable; the caller then stops its own start up.</summary>
        private static void Relaunch()
        {
            try
            {
                // ProcessPath can be null or empty, and then nothing is started while the caller
                // still returns false.
                var exe = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exe))
                    Process.Start(new ProcessStartInfo(exe, "--after-license-stop")
                    {
                        UseShellExecute = false,
                        WorkingDirectory = AppContext.BaseDirectory,
                    });
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed; OfferAtStartup returns false either way.
                Log("تعذّرت إعادة التشغيل: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes to the startup log and ignores any failure of the log itself, so logging can
        /// never break the check.
        /// </summary>
        private static void Log(string line)
        {
            try { StartupLog.Write(nameof(DatabaseRecovery), line); } catch { }
        }
    }
}
