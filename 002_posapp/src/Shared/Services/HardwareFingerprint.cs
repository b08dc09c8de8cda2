/*
 * Builds a per-session hardware fingerprint from hashed processor, motherboard and disk
 * identifiers. Each identifier comes from WMI queries tried in order, then a direct fallback.
 * GetHardwareInfo starts one background read under SyncRoot, and callers that arrive meanwhile
 * share it through _pendingRead. Each caller waits only until a limit counted from the read's
 * start. A read whose parts are mostly known is kept in _cachedInfo and returned from then on;
 * Reset drops both fields. Matches and CannotCompare relate a current fingerprint to a stored one,
 * ignoring parts that carry the UNKNOWN_ prefix.
 */
using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using pos_app.Licensing;

namespace pos_app.Shared.Services;

public static class HardwareFingerprint
{
    private const int WmiTimeoutSeconds = 5;

    /// <summary>
    /// Returns the first non-empty trimmed value of the property across the results. No result,
    /// only empty values or any exception give an empty string, which callers take as the cue to
    /// try their next source.
    /// </summary>
    private static string QueryWmi(string query, string property)
    {
        try
        {
            // مُهلةٌ وعودةٌ فورية كيلا يتعلّق الاستعلامُ طويلاً على WMI.
            var options = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(5), ReturnImmediately = true };
            using var searcher = new ManagementObjectSearcher(null, new ObjectQuery(query), options);
            foreach (ManagementObject item in searcher.Get())
            {
                var value = item[property]?.ToString()?.Trim() ?? string.Empty;
                if (!string.IsNullOrEmpty(value)) return value;
            }
        }
        catch (Exception)
        {
            // تجاهل الخطأ
        }
        return string.Empty;
    }

    public static string GetCpuId()
    {
        // Only a raw value that was found is hashed; the UNKNOWN_CPU marker stays readable so
        // IsKnown can recognise it.
        var cpuId = QueryWmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");
        if (string.IsNullOrEmpty(cpuId)) cpuId = QueryWmi("SELECT UniqueId FROM Win32_Processor", "UniqueId");
        if (string.IsNullOrEmpty(cpuId)) cpuId = ReadCpuIdDirect();

        if (!string.IsNullOrEmpty(cpuId)) return Hash(cpuId);
        return "UNKNOWN_CPU";
    }

    /// <summary>
    /// المعرِّف الخام للمعالج عبر تعليمة CPUID مباشرة — لا WMI ولا صلاحيات.
    /// يُستعمَل بديلاً حين يتعذّر WMI، وقيمةً أوليةً فورية للقراءة الخلفية.
    /// </summary>
    internal static string ReadCpuIdDirect()
    {
        try
        {
            if (!System.Runtime.Intrinsics.X86.X86Base.IsSupported) return string.Empty;
            var leaf = System.Runtime.Intrinsics.X86.X86Base.CpuId(1, 0);
            return FormatCpuId(leaf.Eax, leaf.Ecx, leaf.Edx);
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>دالة نقية: تُحوِّل سجلّات CPUID إلى معرِّف، وترفض القراءة حين يكون البتُّ الأعلى في ECX مرفوعاً.</summary>
    internal static string FormatCpuId(int eax, int ecx, int edx)
    {
        // ECX is signed here, so ecx >= 0 means its top bit is clear; EDX then EAX become 16
        // uppercase hex digits, e.g. edx 0x1F and eax 0x2A give 0000001F0000002A.
        return ecx >= 0 ? $"{edx:X8}{eax:X8}" : string.Empty;
    }

    /// <summary>
    /// Needs no WMI, so it can seed a new read's CPU part before the background task runs.
    /// </summary>
    private static string GetQuickCpuId()
    {
        var cpuId = ReadCpuIdDirect();
        return string.IsNullOrEmpty(cpuId) ? "UNKNOWN_CPU" : Hash(cpuId);
    }

    public static string GetMotherboardId()
    {
        var boardId = QueryWmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
        // A serial of "None" counts as missing, so the product name is used instead.
        if (string.IsNullOrEmpty(boardId) || boardId == "None") boardId = QueryWmi("SELECT Product FROM Win32_BaseBoard", "Product");
        if (string.IsNullOrEmpty(boardId)) boardId = vxezxenj.vwiolpgi(); // رقم مسلسل اللوحة الأم

        if (!string.IsNullOrEmpty(boardId)) return Hash(boardId);
        return "UNKNOWN_MB";
    }

    public static string GetDiskId()
    {
        // مصدرٌ ثابت (قرص 0) بدل «أول نتيجة»، وإلا تغيّرت البصمة مع ترتيب الأقراص بين الإقلاعات.
        var diskId = QueryWmi("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index=0", "SerialNumber");
        if (string.IsNullOrEmpty(diskId)) diskId = QueryWmi("SELECT SerialNumber FROM Win32_PhysicalMedia", "SerialNumber");
        if (string.IsNullOrEmpty(diskId)) diskId = vxezxenj.vnwcfwfg(); // مسلسل القرص 0 مباشرة
        if (!string.IsNullOrEmpty(diskId)) return Hash(diskId);
        return "UNKNOWN_DISK";
    }

    // ── معرِّفُ العتاد يُقرأ في الخلفية كيلا تتجمّد الواجهة بانتظار WMI. ──
    private static readonly object SyncRoot = new object();
    /// <summary>القراءةُ الخلفيةُ الجارية إن وُجِدَت.</summary>
    private static HardwareFingerprint.HardwareRead? _pendingRead;
    /// <summary>آخرُ بصمةٍ مكتملةٍ محفوظةٍ لهذه الجلسة.</summary>
    private static HardwareInfo? _cachedInfo;
    /// <summary>مهلةُ انتظار القراءة بالملّي ثانية.</summary>
    internal static int WaitTimeoutMs = 8000;

    /// <summary>نتيجةُ قراءةٍ واحدة؛ تبدأ بقيمٍ أوليةٍ وتُكمَّل في الخلفية.</summary>
    private sealed class HardwareRead
    {
        /// <summary>
        /// Starts with the quick CPU value and unknown markers, so a caller whose wait runs out
        /// still gets a CPU part.
        /// </summary>
        public readonly HardwareInfo Parts = new HardwareInfo { CpuId = GetQuickCpuId(), MotherboardId = "UNKNOWN_MB", DiskId = "UNKNOWN_DISK" };
        public Task? Finished;
        public readonly long StartedAt = Environment.TickCount64;
    }

    /// <summary>هل القيمةُ معروفة (غير فارغة ولا تبدأ بـ UNKNOWN_).</summary>
    internal static bool IsKnown(string value)
    {
        return !string.IsNullOrEmpty(value) && !value.StartsWith("UNKNOWN_", StringComparison.Ordinal);
    }

    // هل القرصان معروفان ومختلفان.
    internal static bool DiskDiffers(HardwareInfo current, HardwareInfo stored)
    {
        return IsKnown(current.DiskId) && IsKnown(stored.DiskId) && current.DiskId != stored.DiskId;
    }

    private static void RunRead(HardwareRead read)
    {
        try
        {
            // Each field is set as soon as its lookup ends, so a waiter that stops early sees the
            // parts finished so far.
            read.Parts.CpuId = GetCpuId();
            read.Parts.MotherboardId = GetMotherboardId();
            read.Parts.DiskId = GetDiskId();
        }
        catch (Exception)
        {
            // القيم الحاضرة تبقى الأفضل المتوفّرة.
        }

        // تُحفَظ البصمةُ للجلسة فقط إن لم يكن أكثرُ أجزائها مجهولاً.
        lock (SyncRoot)
        {
            // Only the read still registered as pending may publish, so a read detached by Reset
            // changes nothing. A mostly unknown result is not cached, and because _pendingRead is
            // cleared, the next call starts a fresh read.
            if (ReferenceEquals(_pendingRead, read))
            {
                _pendingRead = null;
                if (!IsMostlyUnknown(read.Parts)) _cachedInfo = read.Parts;
            }
        }
    }

    public static bool IsMostlyUnknown(HardwareInfo? info)
    {
        if (info == null) return true;
        int unknownCount = 0;
        if (!IsKnown(info.CpuId)) unknownCount++;
        if (!IsKnown(info.MotherboardId)) unknownCount++;
        if (!IsKnown(info.DiskId)) unknownCount++;
        // With three parts, two or more unknown leaves at most one usable part, e.g. a known CPU
        // with unknown board and disk.
        return unknownCount >= 2;
    }

    public static bool IsIncomplete(HardwareInfo? info)
    {
        return info == null || !IsKnown(info.CpuId) || !IsKnown(info.MotherboardId) || !IsKnown(info.DiskId);
    }

    /// <summary>
    /// The caller must hold SyncRoot, so two callers cannot both register a read.
    /// </summary>
    private static HardwareRead StartRead()
    {
        var read = new HardwareRead();
        _pendingRead = read; // قبل القراءة: المنتظرُ يتشاركُ المسحَ الجاري بدل أن يُشغِّلَ مسحاً ثانياً.
        read.Finished = Task.Run(() => RunRead(read));
        return read;
    }

    /// <summary>
    /// بصمةُ العتاد لهذه الجلسة؛ تُقرأ مرةً داخل مهمةٍ خلفية.
    /// <para>ينتظر النداءُ حتى المهلة ثم يُعيد ما اكتمل من الأجزاء.</para>
    /// </summary>
    public static HardwareInfo? GetHardwareInfo()
    {
        HardwareRead read;
        lock (SyncRoot)
        {
            if (_cachedInfo != null) return _cachedInfo;
            read = _pendingRead ?? StartRead();
        }

        // الحدّ يُحسَب من ساعةِ بداية المسح لا من النداء.
        var elapsed = Environment.TickCount64 - read.StartedAt;
        // Mathimum clamps the remaining time into 0..int.MaxValue. With 8000 ms allowed and 3000
        // ms gone, the wait is 5000 ms; after 9000 ms the value -1000 becomes 0 and Wait returns
        // at once.
        int waitMs = (int)Mathimum(0L, 2147483647L, WaitTimeoutMs - elapsed);
        try
        {
            read.Finished!.Wait(waitMs);
        }
        catch (Exception)
        {
            // المهلة/الخطأ: نُرجع ما اكتمل.
        }

        // Copies the parts so the caller holds a snapshot the task cannot change later; after a
        // timeout it may mix read values with the initial markers.
        return new HardwareInfo { CpuId = read.Parts.CpuId, MotherboardId = read.Parts.MotherboardId, DiskId = read.Parts.DiskId };

        static long Mathimum(long a, long b, long c) => Math.Min(b, Math.Max(a, c));
    }

    internal static void Reset()
    {
        lock (SyncRoot)
        {
            _cachedInfo = null;
            _pendingRead = null;
        }
    }

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 text as 64 lowercase hex characters; empty input gives
    /// empty.
    /// </summary>
    private static string Hash(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Counts only parts known on both sides, and two equal parts are enough even if the third
    /// differs. For example, an equal CPU with a differing board and unknown disk gives 1 of 2 and
    /// false. An equal CPU with board and disk unknown gives 1 of 1 and true.
    /// </summary>
    public static bool Matches(HardwareInfo? current, HardwareInfo? stored)
    {
        if (current == null || stored == null) return false;
        int matched = 0;
        int compared = 0;
        int differed = 0;
        if (IsKnown(current.CpuId) && IsKnown(stored.CpuId))
        {
            compared++;
            if (current.CpuId == stored.CpuId) matched++;
            else differed++;
        }

        if (IsKnown(current.MotherboardId) && IsKnown(stored.MotherboardId))
        {
            compared++;
            if (current.MotherboardId == stored.MotherboardId) matched++;
            else differed++;
        }

        if (IsKnown(current.DiskId) && IsKnown(stored.DiskId))
        {
            compared++;
            if (current.DiskId == stored.DiskId) matched++;
            else differed++;
        }

        if (matched >= 2) return true;

        // كلُّ الأجزاء القابلة للمقارنة متطابقة ولا اختلاف.
        if (compared >= 1 && matched == compared && differed == 0) return true;

        return false;
    }

    /// <summary>دالة نقية: صحيحٌ حين لا يوجد في البصمتين معاً جزءٌ معروفٌ يصلح للمقارنة.</summary>
    public static bool CannotCompare(HardwareInfo? current, HardwareInfo? stored)
    {
        // A null input, or a current fingerprint with two or more unknown parts, gives false
        // rather than true.
        if (current == null || stored == null || IsMostlyUnknown(current)) return false;

        if ((IsKnown(current.CpuId) && IsKnown(stored.CpuId)) || (IsKnown(current.MotherboardId) && IsKnown(stored.MotherboardId)) ||
            (IsKnown(current.DiskId) && IsKnown(stored.DiskId))) return false;

        // Reached when no part is known on both sides, e.g. current CPU and board are known but
        // the stored one holds only a disk.
        return true;
    }
}
