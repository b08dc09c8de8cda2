/*
 * Holds the local side of payments that were taken but whose sale record was not saved.
 * DPayEmergencyVault keeps each payment as one encrypted JSON file named after its reference. It
 * writes through a temp file and a rename, serializes file access with one lock and tracks
 * references being worked on in an in-memory set. DPayAttention waits for the recovery worker's
 * first pass or one minute, loads the vault, leaves out references still being processed, and
 * shows admins a warning whose text comes from DPayRecoveryRules. DPayDisplayHelper shortens long
 * references for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace pos_app.Shared.Services.DPay
{
    /// <summary>
    /// Startup attention-banner producer. Once the recovery worker has finished
    /// its first round (or after 60 seconds), an admin is shown the DPay
    /// payments still waiting in the emergency vault.
    /// </summary>
    public static class DPayAttention
    {
        /// <summary>
        /// Test seam: when set, ShowIfAny passes the notice text here instead of
        /// opening a modal (mirrors ApiService.OfflineWriteSinkForTest).
        /// </summary>
        internal static Action<string>? NoticeSinkForTest = null;

        /// <summary>
        /// Returns at once; the wait and the dialog run on a thread-pool task, and exceptions are
        /// logged there rather than reaching the caller.
        /// </summary>
        public static void ScheduleAdminNotice()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // WhenAny returns the first task to finish without throwing, so a faulted
                    // FirstDrainCompleted still leads to the notice.
                    await Task.WhenAny(
                        DPayRecoveryWorker.Instance.FirstDrainCompleted,
                        Task.Delay(TimeSpan.FromSeconds(60))).ConfigureAwait(false);
                    ShowIfAny();
                }
                catch (Exception ex)
                {
                    // The logging call is guarded as well, so nothing escapes the background task.
                    try { StartupLog.Write("[DPayAttention] notice failed: " + ex.Message); } catch { }
                }
            });
        }

        public static string? BuildNoticeForCurrentUser()
        {
            // Users that AccessGate does not treat as admin, or as running without login, get no
            // notice.
            if (!Helpers.AccessGate.IsAdminOrNoLogin(App.CurrentUser)) return null;
            // Skip references a worker is currently processing.
            var payloads = DPayEmergencyVault.LoadAll()
                .Where(f => !DPayEmergencyVault.IsProcessing(f.Payload.PaymentReference))
                .Select(f => f.Payload)
                .ToList();
            // Null when nothing is left, which ShowIfAny treats as nothing to show.
            return payloads.Count == 0 ? null : DPayRecoveryRules.BuildAdminNotice(payloads);
        }

        internal static void ShowIfAny()
        {
            var text = BuildNoticeForCurrentUser();
            // Null covers both a non-admin user and an empty vault.
            if (text == null) return;
            // Forced modal: every pending payment demands review. The dialog is
            // shown on the UI dispatcher because this runs on a worker thread.
            if (NoticeSinkForTest != null) { NoticeSinkForTest(text); return; }
            // BeginInvoke queues the dialog without waiting for it; with no current Application,
            // nothing is shown.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                (Action)(() => Helpers.DialogHelper.ShowWarning(text, "مدفوعات إلكترونية معلّقة")));
        }
    }
    /// <summary>
    /// Display helpers for DPay transaction identifiers.
    /// </summary>
    public static class DPayDisplayHelper
    {
        /// <summary>
        /// Wire refs (DPAY-…) are long and blow up receipt/UI layouts. Refs
        /// longer than 12 characters are shown as "#" plus their last 8.
        /// </summary>
        public static string FormatShortTxId(string? fullTxId)
        {
            // Null, empty or whitespace input shows a dash instead of an empty cell.
            if (string.IsNullOrWhiteSpace(fullTxId)) return "—";
            // A 12-character reference is shown whole; a 20-character one becomes "#" plus its
            // last 8 characters, 9 characters in all.
            return fullTxId.Length <= 12 ? fullTxId : "#" + fullTxId[^8..];
        }
    }
    /// <summary>
    /// Emergency vault for DPay TAKEN payments whose post-payment Sales write
    /// failed. Money-path design rules:
    ///   1. Payload = everything needed to register the sale WITHOUT contacting
    ///      DPay again (the verify succeeded — the money is gone).
    ///   2. Two-phase write: durable temp file → flush → atomic File.Move onto
    ///      the final path, so a crash mid-write can never leave a truncated
    ///      decoy that deserializes to nothing and silently loses the payment.
    ///   3. Files are encrypted (EncryptionService.Encrypt/Decrypt) because
    ///      the payload carries card and balance details.
    ///   4. Vault = a PendingPayments folder under %LocalAppData%, unless a
    ///      test pins DirectoryOverride.
    /// </summary>
    public static class DPayEmergencyVault
    {
        /// <summary>
        /// Set on the first call without an override and reused afterwards; DirectoryOverride
        /// bypasses it.
        /// </summary>
        private static string? _cachedDir;

        // Serializes every filesystem read/modify/write (Update/Remove race each
        // other). Processing reservations stay in ConcurrentDictionary and
        // intentionally avoid it.
        private static readonly object _ioLock = new();
        // References currently being recovered, so two callers never process
        // the same payment at once.
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _processing =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Case-insensitive reads let a file load whatever casing its property names were written
        /// in; nulls are not written.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };

        public static string GetVaultDirectory()
        {
            // The override directory is created on every call and never cached, so changing the
            // override takes effect at once.
            if (DirectoryOverride != null)
            {
                Directory.CreateDirectory(DirectoryOverride);
                return DirectoryOverride;
            }
            if (_cachedDir != null) return _cachedDir;
            // Resolved under the local application data folder, whose location depends on the
            // Windows user.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Torromex", "PendingPayments");
            Directory.CreateDirectory(dir);
            _cachedDir = dir;
            return dir;
        }
        /// <summary>
        /// Test seam: pins the vault directory, bypassing the %LocalAppData%
        /// cache. Null restores production resolution.
        /// </summary>
        internal static string? DirectoryOverride = null;

        public static string PathFor(string reference)
        {
            // Throws if the directory cannot be created. The reference is reduced to safe
            // characters, so "AB-12/34" maps to "AB-1234.json".
            return Path.Combine(GetVaultDirectory(), SafeFileName(reference) + ".json");
        }

        /// <summary>
        /// Claims a txId for in-flight processing. False when another holder
        /// already owns it. The reference is trimmed before use.
        /// </summary>
        public static bool TryBeginProcessing(string reference)
        {
            // Trimming makes " X " and "X" the same claim; comparison is ordinal, so case matters.
            // Blank references can never be claimed.
            return !string.IsNullOrWhiteSpace(reference)
                && _processing.TryAdd(reference.Trim(), 0);
        }

        public static void EndProcessing(string reference)
        {
            // Releasing a reference that is not held does nothing.
            if (!string.IsNullOrWhiteSpace(reference))
                _processing.TryRemove(reference.Trim(), out _);
        }

        /// <summary>
        /// Read-only check; BuildNoticeForCurrentUser uses it to hide payments a worker currently
        /// holds.
        /// </summary>
        public static bool IsProcessing(string reference)
            => !string.IsNullOrWhiteSpace(reference) && _processing.ContainsKey(reference.Trim());

        /// <summary>
        /// Stamps a FRESH local enqueue fact (QueuedAtUtc + retry state) and
        /// writes the file. TryWrite deliberately does NOT stamp — only this
        /// call site knows a write is a new local attempt.
        /// </summary>
        public static bool TryEnqueue(PendingSalePayload payload, out string? errorMessage)
        {
            // A null payload skips the stamping and reaches TryWrite, which rejects it.
            if (payload != null)
            {
                // Resetting the counters means a re-enqueued payment starts its retry history from
                // zero.
                payload.QueuedAtUtc = DateTime.UtcNow;
                payload.AttemptCount = 0;
                payload.LastAttemptAtUtc = null;
                payload.LastErrorMessage = null;
            }
            return TryWrite(payload, out errorMessage);
        }

        /// <summary>
        /// Pure two-phase persist of an already-stamped payload. Simulate's
        /// pre-drawer fail-closed gate calls this directly — a payment that was
        /// NOT taken must not look like one that was.
        /// </summary>
        public static bool TryWrite(PendingSalePayload payload, out string? errorMessage)
        {
            errorMessage = null;
            if (payload == null || string.IsNullOrWhiteSpace(payload.PaymentReference))
            {
                errorMessage = "بيانات غَير مُكتَمِلة";
                return false;
            }
            try
            {
                // Only fills a missing timestamp, so rewriting an existing payload keeps its
                // original queue time and its place in LoadAll's ordering.
                if (payload.QueuedAtUtc == default) payload.QueuedAtUtc = DateTime.UtcNow;
                var path = PathFor(payload.PaymentReference);
                // Serializing and encrypting happen outside the lock; only the file write is
                // serialized.
                var encrypted = EncryptionService.Encrypt(JsonSerializer.Serialize(payload, JsonOpts));
                lock (_ioLock) { WriteDurable(path, encrypted); }
                // The log line records reference, stage and amount (three decimals), not the rest
                // of the payload.
                StartupLog.Write($"[DPayVault] Wrote: tx={payload.PaymentReference}, stage={payload.Stage ?? "—"}, amount={payload.ChargedAmount:N3}");
                return true;
            }
            catch (Exception ex)
            {
                // The caller gets the exception text to show; the file may not exist at all in
                // this case.
                errorMessage = ex.Message;
                // Write-through the SAME crash log used for all vault activity —
                // this is the would-be trace of a lost payment.
                try { StartupLog.Write("[DPayVault] Write FAILED: " + ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Durable write: write-through temp file → flush → atomic rename.
        /// A crash before the rename leaves only a .tmp file (ignored by
        /// LoadAll's *.json filter), never a half-written decoy.
        /// </summary>
        private static void WriteDurable(string finalPath, string text)
        {
            // The temp file sits next to the final one so the move is a rename on the same volume.
            var tmp = finalPath + ".tmp";
            // FileMode.Create truncates a .tmp left over from an earlier crash. WriteThrough and
            // FileShare.None keep other readers off the half-written file.
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                // UTF-8 without a byte-order mark.
                var bytes = new System.Text.UTF8Encoding(false).GetBytes(text);
                fs.Write(bytes, 0, bytes.Length);
                // Flush(true) also asks the OS to flush its buffers to disk before the rename.
                fs.Flush(true);
            }
            // Overwrite lets a rewrite of the same reference replace its file, so each payment
            // keeps exactly one file.
            File.Move(tmp, finalPath, overwrite: true);
        }

        public static PendingSaleFile? Load(string reference)
        {
            try
            {
                // Runs outside _ioLock. A missing, unreadable or undecryptable file all come back
                // as null here.
                var path = PathFor(reference);
                if (!File.Exists(path)) return null;
                var payload = ReadPayload(path);
                return payload == null ? null : new PendingSaleFile { FilePath = path, Payload = payload };
            }
            catch { return null; }
        }

        /// <summary>Decrypts then deserializes.</summary>
        private static PendingSalePayload? ReadPayload(string path)
        {
            // Decryption or JSON errors throw to the caller; Load and LoadAll each catch them.
            var json = EncryptionService.Decrypt(File.ReadAllText(path));
            return JsonSerializer.Deserialize<PendingSalePayload>(json, JsonOpts);
        }

        public static List<PendingSaleFile> LoadAll()
        {
            var list = new List<PendingSaleFile>();
            string[] files;
            // The *.json filter leaves out .tmp files from interrupted writes.
            try { files = Directory.GetFiles(GetVaultDirectory(), "*.json"); }
            catch { return list; }
            foreach (var f in files)
            {
                try
                {
                    var payload = ReadPayload(f);
                    if (payload != null) list.Add(new PendingSaleFile { FilePath = f, Payload = payload });
                }
                catch (Exception ex)
                {
                    // Files that fail to load are only logged; they stay on disk and still count
                    // in CountPending.
                    try { StartupLog.Write("[DPayVault] Failed to load " + Path.GetFileName(f) + ": " + ex.Message); } catch { }
                }
            }
            // Oldest queue time first, so recovery works through payments in the order they were
            // queued.
            return list.OrderBy(f => f.Payload.QueuedAtUtc).ToList();
        }

        /// <summary>
        /// Serialized read-modify-write of one queue file: mutate the payload,
        /// rewrite it durably (+ encrypted) as a single lock scope so a
        /// concurrent Update/Remove can never tear it. False only when the file
        /// is gone, unreadable, or the write failed — the caller's signal that
        /// its verified evidence is unpersisted.
        /// </summary>
        public static bool Update(string filePath, Action<PendingSalePayload> mutate)
        {
            try
            {
                lock (_ioLock)
                {
                    // A file removed by another caller makes the update fail rather than recreate
                    // it.
                    if (!File.Exists(filePath)) return false;
                    var payload = ReadPayload(filePath);
                    if (payload == null) return false;
                    // The mutation runs inside the lock. If it throws, nothing is written and the
                    // method returns false with the file unchanged.
                    mutate(payload);
                    WriteDurable(filePath, EncryptionService.Encrypt(JsonSerializer.Serialize(payload, JsonOpts)));
                    return true;
                }
            }
            catch (Exception ex)
            {
                try { StartupLog.Write("[DPayVault] Update failed: " + ex.Message); } catch { }
                return false;
            }
        }

        public static void MarkAttempt(string filePath, string errorMessage)
        {
            // Update's result is dropped, so a failed attempt record shows up only in the log.
            Update(filePath, p =>
            {
                p.AttemptCount++;
                p.LastAttemptAtUtc = DateTime.UtcNow;
                // The message is capped at 500 characters; a null or empty message is stored as it
                // is.
                p.LastErrorMessage = Truncate(errorMessage, 500);
            });
        }

        /// <summary>
        /// Drops the queue file for a now-handled payment.
        /// </summary>
        public static void RemoveFor(string? reference)
        {
            if (string.IsNullOrWhiteSpace(reference)) return;
            // Cleanup-only path: if the vault directory can't be resolved, a
            // delete degrades to a log line instead of throwing at the caller.
            string path;
            // The same path rule as the writes, so a reference maps to the file TryWrite created
            // for it.
            try { path = PathFor(reference); }
            catch (Exception ex) { try { StartupLog.Write("[DPayVault] Remove skipped (vault unavailable): " + ex.Message); } catch { } return; }
            Remove(path);
        }

        public static void Remove(string filePath)
        {
            try
            {
                // Deleting under the lock keeps it from interleaving with Update's
                // read-modify-write; an already missing file is not an error.
                lock (_ioLock) { if (File.Exists(filePath)) File.Delete(filePath); }
                // Logged even when there was no file to delete.
                try { StartupLog.Write("[DPayVault] Removed completed: " + Path.GetFileName(filePath)); } catch { }
            }
            catch (Exception ex)
            {
                try { StartupLog.Write("[DPayVault] Remove failed: " + ex.Message); } catch { }
            }
        }

        public static int CountPending()
        {
            // Counts every .json file, including ones LoadAll could not read; 0 if the directory
            // cannot be resolved.
            try { return Directory.GetFiles(GetVaultDirectory(), "*.json").Length; }
            catch { return 0; }
        }

        private static string SafeFileName(string raw)
        {
            // Strip any path-hostile chars defensively.
            var s = new string((raw ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
            // When nothing survives the filter, a name of "tx_" plus 12 hex characters from a new
            // GUID is used.
            return string.IsNullOrEmpty(s) ? "tx_" + Guid.NewGuid().ToString("N")[..12] : s;
        }

        /// <summary>
        /// Unlike the client's Truncate, this one adds no ellipsis and returns null or empty input
        /// unchanged.
        /// </summary>
        internal static string? Truncate(string? s, int max) => string.IsNullOrEmpty(s) ? s : (s.Length <= max ? s : s[..max]);
    }
}
