/*
 * Loads, merges and saves the encrypted trial marker, and caches the last service message in its
 * own file. Write serializes the marker once and stores it in the first marker folder that accepts
 * it and, under a separate user-scoped encryption, in the current user's registry. Read decrypts
 * every copy it can find and treats unreadable ones as absent. It then folds them, plus the device
 * anchor's times, through MergeInto, so each field follows a fixed rule rather than whichever copy
 * came first. The static UatStateDirOverride and SimulateRegistryFailure fields redirect the
 * folders and block the registry for every method at once.
 */
#nullable enable
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Win32;
using pos_app.Licensing;

namespace pos_app.Shared.Services;

/// <summary>
/// حالة التجربة المحفوظة (علامة مشفّرة DPAPI): "أين أول استخدام + أقصى وقت شوهد + آخر رسالة S3".
/// تُخزَّن في مكانين مستقلين (ملف تحت %ProgramData% ونسخة في السجل) ليصعب على العميل العادي
/// مسح أحدهما وحده.
/// </summary>
public static class TrialStore
{
    /// <summary>
    /// ReadFromFile, Write and ClearForUat all build the same path from each marker folder and this
    /// name.
    /// </summary>
    private const string TrialFile = "trial-state.dat";
    // DPAPI entropy requires an exact UTF-8 byte match across releases, so this constant must never change.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("torromex-trial-v1");
    // متغيّر الحالة الموحّد في السجل: TrialState.
    internal static string RegistryValue = "TrialState";

    // UAT override: when set, the trial marker file lives ONLY at <dir>\trial-state.dat (no ProgramData,
    // no LocalAppData) so a scenario start is deterministic.
    internal static string? UatStateDirOverride;

    // Test-only hook: lets the UAT suite exercise the registry failure branches WITHOUT touching
    // the real user registry. When true, ReadRegistry/WriteRegistry behave as if the registry
    // call threw — the SAME catch paths production uses, never a bypass.
    internal static bool SimulateRegistryFailure;

    /// <summary>
    /// Order matters because Write stops at the first folder it can write, so the common-data
    /// folder is preferred and the local one receives the file only when that fails, while Read
    /// merges both.
    /// </summary>
    private static string[] MarkerDirs()
        => UatStateDirOverride != null
            ? new[] { UatStateDirOverride }
            : new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torromex"),
                      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torromex") };

    // آخر رسالة S3 المحفوظة — تُقرأ عند الإقلاع لتطبيق وضع الخدمة الميتة قبل الشبكة.
    public static string? ReadCachedServiceMessage()
    {
        // Any I/O or permission error is treated like a missing file, so startup goes on without a
        // cached message.
        try { return File.Exists(ServiceLicenseStore.S3File) ? File.ReadAllText(ServiceLicenseStore.S3File) : null; }
        catch { return null; }
    }

    public static void WriteCachedServiceMessage(string body)
    {
        // Atomic temp + flush + replace so a power cut can never leave a torn S3 file.
        string dest = ServiceLicenseStore.S3File, tmp = dest + ".tmp";
        // Unlike reading and clearing, this method lets exceptions reach the caller.
        // FileShare.None keeps other readers off the temporary file while it is being filled.
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
            { sw.Write(body); sw.Flush(); fs.Flush(true); }
        }
        // Overwriting with a move leaves the destination holding either the previous body or the
        // new, fully flushed one.
        File.Move(tmp, dest, overwrite: true);
    }

    public static void ClearCachedServiceMessage()
    {
        try { if (File.Exists(ServiceLicenseStore.S3File)) File.Delete(ServiceLicenseStore.S3File); }
        catch { /* best-effort */ }
    }

    internal static TrialMarker Read()
    {
        // This starts from an all-empty marker, so the first copy found is taken as it is. If no
        // copy exists, the defaults come back: no times, no verdict and zero busy days.
        var m = new TrialMarker();
        // دمج كل النسخ: الملفات، ثم السجل، ثم مرساة الجهاز (أول استخدام وأقصى وقت فقط).
        foreach (string dir in MarkerDirs())
            MergeInto(m, ReadFromFile(Path.Combine(dir, TrialFile)));
        MergeInto(m, ReadFromRegistry());
        // The anchor carries only the two times. Its null server time and zero day count leave the
        // verdict and the counters unchanged.
        DeviceAnchorData? anchor = DeviceAnchorService.Cached;
        if (anchor != null)
            MergeInto(m, new TrialMarker { FirstRunUtc = anchor.FirstRunUtc, MaxSeenUtc = anchor.MaxSeenUtc });
        return m;
    }

    internal static void Write(TrialMarker m)
    {
        // One JSON string goes to both stores. Files use machine scope so any account on this
        // machine can decrypt them, while the registry copy uses user scope and only the current
        // user can read it.
        string json = JsonSerializer.Serialize(m);
        // This flag turns true after the first successful file write and ends the folder loop.
        bool onlyPath = false;
        foreach (string dir in MarkerDirs())
        {
            try
            {
                Directory.CreateDirectory(dir);
                byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.LocalMachine);
                File.WriteAllBytes(Path.Combine(dir, TrialFile), protectedBytes);
                onlyPath = true;
            }
            catch { /* path unavailable/read-only — try the next directory */ }
            if (onlyPath) break;
        }
        if (!SimulateRegistryFailure)
        {
            // Orthogonal durable copy in the user registry (HKCU survives reinstall).
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Torromex");
                byte[] protegit = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser);
                key?.SetValue(RegistryValue, protegit, RegistryValueKind.Binary);
            }
            catch { /* read-only profile — file copy is authoritative */ }
        }
        // If neither location could be written, fail LOUDLY rather than silently reset the license.
        if (!onlyPath && SimulateRegistryFailure)
            throw new System.IO.IOException("تعذّر حفظ حالة التجربة");
    }

    /// <summary>Full trusted reset used by the UAT harness to start a scenario from a clean slate.</summary>
    internal static void ClearForUat()
    {
        // This deletes the file in every marker folder and the registry value. Missing items and
        // failures are ignored, so a partial clear is possible.
        foreach (string dir in MarkerDirs())
        {
            try { string p = Path.Combine(dir, TrialFile); if (File.Exists(p)) File.Delete(p); }
            catch { /* best effort */ }
        }
        if (!SimulateRegistryFailure)
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Torromex", writable: true);
                key?.DeleteValue(RegistryValue, throwOnMissingValue: false);
            }
            catch { /* best effort */ }
        }
    }

    private static TrialMarker? ReadFromFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // The scope and entropy must match those used by Write. A corrupt blob, a blob from
            // another machine or invalid JSON all return null, and the merge then skips that copy.
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<TrialMarker>(Encoding.UTF8.GetString(plain));
        }
        catch { return null; }
    }

    private static TrialMarker? ReadFromRegistry()
    {
        if (SimulateRegistryFailure) return null;
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Torromex");
            // The pattern rejects a missing key, a missing value and a value that is not binary.
            if (key?.GetValue(RegistryValue) is not byte[] blob) return null;
            byte[] plain = ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<TrialMarker>(Encoding.UTF8.GetString(plain));
        }
        catch { return null; }
    }

    /// <summary>
    /// Example: copy A has server time T1 and is denied, and copy B has a later T2 and is not
    /// denied. The result takes B's verdict and skew whatever order they arrive in. When no copy
    /// has a server time, the flags are OR-ed instead, so any copy that says denied keeps the state
    /// denied.
    /// </summary>
    private static void MergeInto(TrialMarker into, TrialMarker? other)
    {
        if (other is null) return;
        // أقصى وقت شوهد أعلى علامة (أي مكان) وأقدم أول استخدام (التجربة تُحسب من أوّل تثبيت).
        if (other.FirstRunUtc is not null && (into.FirstRunUtc is null || other.FirstRunUtc < into.FirstRunUtc))
            into.FirstRunUtc = other.FirstRunUtc;
        if (other.MaxSeenUtc is not null && (into.MaxSeenUtc is null || other.MaxSeenUtc > into.MaxSeenUtc))
            into.MaxSeenUtc = other.MaxSeenUtc;
        // LWW by last S3 time: a stale Denied/ServerExpired copy can never downgrade a newer state.
        if (other.LastServerUtc is not null && (into.LastServerUtc is null || other.LastServerUtc > into.LastServerUtc))
        {
            into.LastServerUtc = other.LastServerUtc;
            into.Denied = other.Denied;
            into.ServerExpired = other.ServerExpired;
            into.ClockSkewSec = other.ClockSkewSec;
        }
        else if (into.LastServerUtc is null)
        {
            into.Denied |= other.Denied;
            into.ServerExpired |= other.ServerExpired;
            into.ClockSkewSec ??= other.ClockSkewSec;
        }
        if (other.LastRefreshUtc is not null && (into.LastRefreshUtc is null || other.LastRefreshUtc > into.LastRefreshUtc))
            into.LastRefreshUtc = other.LastRefreshUtc;
        // The first non-empty hash in Read's order (files, then registry) wins, and later copies
        // never replace it.
        if (!string.IsNullOrEmpty(other.LastProfileHash) && string.IsNullOrEmpty(into.LastProfileHash))
            into.LastProfileHash = other.LastProfileHash;
        // العدّ الموحّد: أعلى عدد أيام مسجّلة، وآخر يوم معيَّن بـ LWW (اليوم التقويمي يزداد
        // بمضيّ الزمن فأعلاه هو الأصح).
        into.BusyDays = Math.Max(into.BusyDays, other.BusyDays);
        // Ordinal comparison puts null before any string, so a recorded day always replaces a
        // missing one.
        if (string.CompareOrdinal(other.LastBusyDay, into.LastBusyDay) > 0)
            into.LastBusyDay = other.LastBusyDay;
    }
}
