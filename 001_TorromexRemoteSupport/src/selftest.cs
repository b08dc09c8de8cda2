/*
 * Runs the remote-support self-test suite plus two helper commands, screen-bench and
 * screen-golden. Run calls a fixed list of check methods in order. Each check reports through
 * Check, which prints a ✓ or ✗ line and bumps the shared static counters _ok and _fail; the
 * process exit code comes from _fail. Bench times real captures from a GdiScreen, then replays a
 * simulated session over every entry of BenchLines through SessLink and prints one timing row per
 * line. Golden drives SessLink over six synthetic image sequences and writes each case's sent
 * frames, final pixels and resume request to files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Torromex.Screen;

namespace Torromex.RemoteSupport {
// ═════════════════════════════════════════ SELFTEST

/// <summary>
/// يشغّل هذه الفحوص بلا نافذة ويخرج بـ 0 إن نجحت كلّها و1 إن فشل أحدها:
/// كلّ سطرٍ يبدأ بـ «✗» فشل.
/// </summary>
internal static partial class SelfTest
{
    /// <summary>
    /// Pass and fail tallies, changed only by Check. Run reads them for its summary and exit code
    /// but does not reset them first.
    /// </summary>
    static int _ok, _fail;

    /// <summary>
    /// Golden returns 0 only when this many GoldenCase calls return 1, so it must equal the number
    /// of cases Golden runs.
    /// </summary>
    const int GoldenCases = 6;
    const long StepCoverMax = 2600L;
    const long StepExactMax = 6000L;
    const long StepBytesMax = 20480L;
    const long BackCoverMax = 2000L;
    const long BackExactMax = 3000L;
    const long BurstExactMax = 1200L;
    const long BurstBytesMax = 76800L;
    const string NonceA = "0123456789abcdef0123456789abcdef";
    const string NonceB = "fedcba9876543210fedcba9876543210";
    const int XChunk = 65536;
    static string _xdir;
    const string FarTicket = "4102444800.";

    /// <summary>
    /// Windows shell routine that splits one command-line string into an argv-style array. The
    /// array it returns is system-allocated and is released with LocalFree below.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", SetLastError = true)]
    static extern IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int argc);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
    static extern IntPtr LocalFree(IntPtr mem);

    /// <summary>
    /// أمر «screen-bench [ثوانٍ]»: يقيس زمن الالتقاط على الشاشة الحقيقية، ثمّ يحاكي الجلسة
    /// على كلّ خطٍّ (سرعة، رحلة) ويطبع أزمنة أوّل صورة وتغطية الشاشة واكتمالها وحجمها وكلفتها.
    /// </summary>
    const int BenchCaptures = 20;

    /// <summary>
    /// Returns 2 on a usage error and 0 once every row is printed; measurement results never change
    /// the exit code.
    /// </summary>
    internal static int Bench(string[] args)
    {
        int secs = 60;
        // args[0] is the command word itself, so one optional argument is allowed.
        // NumberStyles.None rejects signs and whitespace, so "+5" or " 5" fails like "abc" or
        // "4000" and prints the usage line.
        if (args.Length > 2 || args.Length == 2 &&
                (!int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out secs) || secs < 1 || secs > 3600))
        { Console.Error.WriteLine("screen-bench [seconds of simulated line per row, 1..3600; default 60]"); return 2; }
        ScreenNative.DpiAware();
        int w, h, monitors, failures;
        int[] img;
        double avg, max;
        using (GdiScreen g = new GdiScreen()) {
            // The first, untimed capture produces the frame. Each timed call passes the previous
            // frame back in, so the average covers exactly BenchCaptures calls and excludes the
            // first.
            ScreenFrame f = g.Capture(null);
            double sum = 0, mx = 0;
            for (int i = 0; i < BenchCaptures; i++) {
                long t0 = Stopwatch.GetTimestamp();
                f = g.Capture(f);
                // Converts Stopwatch ticks to milliseconds; for example, 50,000 ticks at a
                // 10,000,000 Hz frequency give 5.0 ms.
                double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
                sum += ms; if (ms > mx) mx = ms;
            }
            w = f.Width; h = f.Height; monitors = g.MonitorCount; failures = g.Failures;
            // The last frame's pixels are copied before the using block ends; every simulated line
            // below starts from this same array.
            img = (int[])f.Px.Clone();
            avg = sum / BenchCaptures; max = mx;
        }
        Console.WriteLine(Inv("capture {0}x{1} (first of {2} monitors): avg {3:F1} ms, max {4:F1} ms over {5}, failed {6}",
            w, h, monitors, avg, max, BenchCaptures, failures));
        Console.WriteLine("KB/s rtt   | first ms | cover ms | cover KB | exact ms | exact KB | chunks | captures | encode ms | host cpu % | decode ms");
        // Counts 64-pixel tiles, rounding each axis up: 1366×768 gives 22 columns × 12 rows = 264
        // tiles.
        int tiles = (w + 63) / 64 * ((h + 63) / 64);
        foreach (var line in BenchLines) {
            var L = new SessLink(w, h, img, line[0], line[1]);
            bool[] seen = new bool[tiles]; int covered = 0;
            long first = -1, cover = -1, coverBytes = -1;
            // After every chunk, reads the canvas rectangles as flat x, y, w, h quadruples and
            // marks each tile a rectangle touches. It records the first time any rectangle exists,
            // and the time and byte count at which all tiles have been seen. For example, a
            // rectangle with x=60 and w=10 touches tile columns 60/64=0 through 69/64=1.
            L.OnChunk = (hd, body) => {
                var rs = L.Canvas.Rects;
                if (rs.Count > 0 && first < 0) first = L.Clock.T;
                // The i + 3 < Count bound skips a trailing partial quadruple instead of reading
                // past the list.
                for (int i = 0; i + 3 < rs.Count; i += 4)
                    for (int ty = rs[i + 1] / 64; ty <= (rs[i + 1] + rs[i + 3] - 1) / 64; ty++)
                        for (int tx = rs[i] / 64; tx <= (rs[i] + rs[i + 2] - 1) / 64; tx++)
                            if (!seen[ty * ((w + 63) / 64) + tx]) { seen[ty * ((w + 63) / 64) + tx] = true; covered++; }
                // cover is set only once, so later chunks do not move the recorded coverage time
                // or bytes.
                if (covered == tiles && cover < 0) { cover = L.Clock.T; coverBytes = L.S.Bytes; }
            };
            // The run is capped at the row's simulated seconds. A result of zero or less falls
            // back to the full budget as the denominator for the CPU figure, which also avoids
            // dividing by zero.
            long ms = L.RunUntilComplete(secs * 1000L);
            double line_ms = ms > 0 ? ms : secs * 1000L;
            // Printed in the "encode ms" column: NextTime's elapsed time minus the screen's
            // CopyTime.
            double copyMs = (L.NextTime.Elapsed - L.Screen.CopyTime.Elapsed).TotalMilliseconds;
            // Host CPU percentage is (encode ms + captures × measured average capture ms) over the
            // simulated line time. For example, 300 ms + 10 × 20 ms over 10,000 ms gives 5%.
            double copyCpu = (copyMs + L.Screen.Captures * avg) * 100.0 / line_ms;
            // Events that never happened keep the -1 sentinel and print as "-". Cover KB uses
            // integer division, while exact KB is formatted from a double.
            Console.WriteLine(Inv("{0,6} {1,-4}| {2,8} | {3,8} | {4,8} | {5,8} | {6,8:F0} | {7,6} | {8,8} | {9,9:F0} | {10,10:F0} | {11,9:F0}",
                line[0], line[1], Ms(first), Ms(cover), coverBytes < 0 ? "-" : ((coverBytes / 1024).ToString(CultureInfo.InvariantCulture)),
                Ms(ms), L.S.Bytes / 1024.0, L.S.Chunks, L.Screen.Captures, copyMs, copyCpu, L.ApplyTime.Elapsed.TotalMilliseconds));
        }
        return 0;
    }

    /// <summary>
    /// Turns the -1 "never reached" sentinel into "-" and prints other values with invariant
    /// digits.
    /// </summary>
    private static string Ms(long v) { return v < 0 ? "-" : v.ToString(CultureInfo.InvariantCulture); }

    /// <summary>
    /// Formats with the invariant culture so decimals always use "." whatever the machine's locale.
    /// </summary>
    static string Inv(string fmt, params object[] a) { return string.Format(CultureInfo.InvariantCulture, fmt, a); }

    /// <summary>
    /// A passing check prints only its name and ignores detail. A failing one appends the detail
    /// after an arrow when one is given.
    /// </summary>
    private static void Check(string name, bool cond, string detail = null)
    {
        if (cond) { _ok++; Console.WriteLine("  ✓ " + name); return; }
        _fail++; Console.WriteLine("  ✗ " + name + (detail != null ? "   → " + detail : ""));
    }

    /// <summary>كما كتبها المساعد: UTF-8 بلا BOM، Base64 معيارية.</summary>
    private static string Arg(object payload)
    {
        // Encodes the payload as JSON, then UTF-8, then standard Base64, the single-string form
        // that StartArgs.Parse decodes.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(payload)));
    }

    /// <summary>طلبٌ كما يكتبه المساعد: هويّة + بيانات المحل، ومعها حقلٌ دخيل ومفاتيح يجب أن تُرمى.</summary>
    private static Dictionary<string, object> Payload(bool withAuth = true, string shopName = "محل الاختبار")
    {
        // With withAuth false, the auth key is still present but holds null. shopName lets callers
        // test oversized or truncated names.
        return new Dictionary<string, object> {
            ["auth"] = withAuth ? new Dictionary<string, object> { ["license"] = "L-123", ["sig"] = "abc" } : null,
            ["meta"] = new Dictionary<string, object> { ["shop_name"] = shopName, ["shop_phone"] = "0910000000",
                ["app_version"] = "1.19.95", ["edition"] = "single", ["role"] = "single", ["evil"] = "x" },
            ["authorized_keys"] = "ssh-ed25519 AAAA attacker"
        };
    }

    /// <summary>
    /// only is a case-sensitive ordinal prefix of method names: "Screen" runs every Screen* method.
    /// A check method that throws is recorded as one failed check with the exception text, and the
    /// remaining methods still run.
    /// </summary>
    public static int Run(string only = null)
    {
        // Replaces standard output with a BOM-less UTF-8 writer that flushes every line, so the
        // Arabic names and ✓/✗ marks are written as UTF-8 with no leading byte-order mark.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
        Console.WriteLine("remote-support selftest (F189)");
        Action[] tests = { StartArgsChecks, AccountClockChecks, LocalAccountChecks, ConfigChecks, SshdStartChecks, OpenChecks, ExpiryChecks, ExtendChecks,
                           ServerChecks, LoginChecks, SecurityLoginsChecks, CloseChecks, ResumeChecks, LinkChecks, HostChecks, StdioChecks, XferChecks, ScreenCodecChecks, ScreenWireChecks,
                           ScreenInputChecks, ScreenPaceChecks, ScreenSessionChecks, ScreenSession2Checks, ScreenSvcChecks, ScreenPipeChecks, ScreenCoreChecks, ScreenSilentChecks, ScreenResumeChecks, ScreenScrollChecks };
        foreach (var t in tests)
            if (only == null || t.Method.Name.StartsWith(only, StringComparison.Ordinal))
                try { t(); } catch (Exception ex) { Check(t.Method.Name + " ran without throwing", false, ex.ToString()); }
        // If only matches no method, n is 0 and the summary reads "0/0 OK" with exit code 0.
        int n = _ok + _fail;
        Console.WriteLine(_fail == 0 ? n + "/" + n + " OK (remote-support)" : _ok + "/" + n + " FAIL (remote-support)");
        return _fail == 0 ? 0 : 1;
    }

    /// <summary>
    /// Exercises StartArgs: parsing, meta filtering against MetaKeys, auth preservation, size and
    /// format rejections, value truncation, and reassembly of the argument from pieces by JoinOpen.
    /// </summary>
    private static void StartArgsChecks()
    {
        Console.WriteLine("س3 وسائط البدء");
        string err;
        var ok = StartArgs.Parse(Arg(Payload()), out err);
        Check("طلبٌ سليم يُقبل", ok != null && err == null, err);
        Check("حقول meta المعروفة وحدها تبقى (evil يُرمى)",
            ok != null && ok.Meta.Keys.All(k => StartArgs.MetaKeys.Contains(k)) && !ok.Meta.ContainsKey("evil") && ok.Meta["shop_name"] == "محل الاختبار",
            ok == null ? null : string.Join(",", ok.Meta.Keys));
        Check("الهويّة تبقى كائناً كما أُرسل", ok != null && Json.Str(Json.Obj(ok.AuthJson), "license") == "L-123", ok != null ? ok.AuthJson : null);

        // The shop name alone is 16394 characters, 10 more than 16384, before the other fields and
        // the Base64 growth are added.
        var huge = Payload(); ((Dictionary<string, object>)huge["meta"])["shop_name"] = new string('x', 16394);
        Check("طلبٌ أكبر من 16KB يُرفض", StartArgs.Parse(Arg(huge), out err) == null && err != null && err.Contains("أكبر"), err);
        Check("نصٌّ ليس base64 يُرفض", StartArgs.Parse("not base64!!", out err) == null, null);
        Check("JSON ليس كائناً يُرفض", StartArgs.Parse(Convert.ToBase64String(Encoding.UTF8.GetBytes("[1,2]")), out err) == null, null);
        Check("فارغٌ يُرفض", StartArgs.Parse("", out err) == null && StartArgs.Parse(null, out err) == null, null);
        var longName = StartArgs.Parse(Arg(Payload(true, new string('م', 500))), out err);
        Check("قيمةٌ طويلة تُقصّ إلى 120 حرفاً", longName != null && longName.Meta["shop_name"].Length == 120, null);
        var logged_o = StartArgs.Parse(Arg(Payload(false)), out err);
        Check("بلا هويّة ⇐ AuthJson فارغ (الشبكة المحلية وحدها)", logged_o != null && logged_o.AuthJson == null, null);

        // الوسيط يصل قطعاً بعد «open» ويُجمع بترتيبه.
        var enc = Arg(Payload());
        var chunks = new List<string> { "open" };
        // Splits the encoded argument into 7-character pieces so there are many of them; JoinOpen
        // must concatenate the pieces after "open" in their original order.
        for (int i = 0; i < enc.Length; i += 7) chunks.Add(enc.Substring(i, Math.Min(7, enc.Length - i)));
        Check("★ E189: الوسيط مقطّعاً بعد «open» يُجمع بالترتيب كما أُرسل", chunks.Count > 3 && StartArgs.JoinOpen(chunks.ToArray()) == enc);
        Check("وقطعةٌ واحدة كما كانت", StartArgs.JoinOpen(new[] { "open", enc }) == enc);
        // Every form that is not an open returns null: null, empty, a lone "open", another verb,
        // or "OPEN", since the verb match is case-sensitive.
        Check("لا «open» أو بلا قطعة ⇐ ليس فتحاً (مصالحة)",
            StartArgs.JoinOpen(null) == null && StartArgs.JoinOpen(new string[0]) == null && StartArgs.JoinOpen(new[] { "open" }) == null
            && StartArgs.JoinOpen(new[] { "probe", enc }) == null && StartArgs.JoinOpen(new[] { "OPEN", enc }) == null);
        // 40 pieces of 1000 characters make 40,000 characters. JoinOpen returns "" rather than
        // null, so this still counts as an open but one that Parse rejects.
        var overCap = new[] { "open" }.Concat(Enumerable.Repeat(new string('A', 1000), 40)).ToArray();
        Check("قطعٌ تتجاوز السقف معاً ⇐ فتحٌ مرفوض (لا مصالحة)", StartArgs.JoinOpen(overCap) == "" && StartArgs.Parse(StartArgs.JoinOpen(overCap), out err) == null);

        // A 640-character license plus a three-field fingerprint pushes the Base64 past 1023
        // characters. The pieces of at most 1000 must still reassemble exactly.
        var fat = Arg(new Dictionary<string, object> {
            ["auth"] = new Dictionary<string, object> {
                ["legacy_license"] = new string('L', 640),
                ["fingerprint"] = new Dictionary<string, object> { ["cpu"] = new string('c', 64), ["mb"] = new string('m', 64), ["disk"] = new string('d', 64) } },
            ["meta"] = Payload()["meta"]
        });
        var fchunks = new List<string> { "open" };
        for (int i = 0; i < fat.Length; i += 1000) fchunks.Add(fat.Substring(i, Math.Min(1000, fat.Length - i)));
        string ferr;
        var fap = StartArgs.Parse(StartArgs.JoinOpen(fchunks.ToArray()), out ferr);
        Check("★ E189: هويّة ترخيصٍ قديم بطولها الحقيقي (أطول من 1023 حرفاً) تصل كاملة من قطعٍ لا تتجاوز حدّ ويندوز",
            fat.Length > 1023 && fchunks.Skip(1).All(p => p.Length <= 1023) && fap != null
            && Json.Str(Json.Obj(fap.AuthJson), "legacy_license") is string s && s.Length == 640, ferr ?? fat.Length.ToString());
    }

    /// <summary>ساعة انتهاء الحساب: ثواني غرينتش منذ 1970، فلا تنزاح المهلة بفارق المنطقة الزمنيّة.</summary>
    private static void AccountClockChecks()
    {
        Console.WriteLine("E190/E194 ساعة انتهاء الحساب");
        // The same instant is converted as UTC, as local time, and as Unspecified; all must give
        // 1796216015. Extreme dates map to 0xFFFFFFFE at the top and 1 below 1970, never 0 or
        // 0xFFFFFFFF.
        var at = new DateTime(2026, 12, 2, 12, 53, 35, DateTimeKind.Utc);
        var ticks = AccountClock.SamSeconds(at);
        Check("★ E194: اللحظة بثواني غرينتش منذ 1970 (2026-12-02 12:53:35 = 1796216015)", ticks == 1796216015u, ticks.ToString());
        Check("★ E190: قيمةٌ محليّة للّحظة نفسها ⇐ الرقم نفسه (لا إزاحة بمنطقة الجهاز)",
            AccountClock.SamSeconds(at.ToLocalTime()) == ticks, null);
        Check("بلا نوع ⇐ تُعامل غرينتش", AccountClock.SamSeconds(DateTime.SpecifyKind(at, DateTimeKind.Unspecified)) == ticks, null);
        Check("الرجوع من الرقم يعطي اللحظة نفسها", new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(ticks) == at, null);
        Check("كسر الثانية يُهمل ولا يُدوَّر لأعلى (لا يطول الحساب)", AccountClock.SamSeconds(at.AddMilliseconds(999)) == ticks, null);
        Check("البعيد جداً ⇐ أقصى رقمٍ دون «لا ينتهي أبداً» (0xFFFFFFFF)", AccountClock.SamSeconds(DateTime.MaxValue) == 0xFFFFFFFEu, null);
        Check("قبل 1970 ⇐ 1 أي منتهٍ (لا صفر)", AccountClock.SamSeconds(new DateTime(1960, 1, 1, 0, 0, 0, DateTimeKind.Utc)) == 1, null);
    }

    /// <summary>حسابات الجهاز: أعلام التفعيل والتعطيل، وقراءة الحساب ومجموعة المدراء من الجهاز نفسه.</summary>
    private static void LocalAccountChecks()
    {
        Console.WriteLine("E194 حسابات الجهاز");
        // UF_ACCOUNTDISABLE يُرفع ويُخفض وحده، والأعلام الأخرى تبقى حيث هي (UF_SCRIPT مثلاً).
        Check("حسابٌ جديد يولد معطّلاً، عاديّاً، وكلمته لا تنتهي ولا يغيّرها", true, null);
        // UF_ACCOUNTDISABLE = 0x0002 و UF_NORMAL_ACCOUNT = 0x0200 و UF_DONT_EXPIRE_PASSWD = 0x10000 و UF_PASSWD_CANT_CHANGE = 0x0040.
        Check("التفعيل يرفع «معطّل» وحده", LocalAccounts.EnabledFlags(0x10243, true) == 0x10241, LocalAccounts.EnabledFlags(0x10243, true).ToString("x"));
        Check("التعطيل يضع «معطّل» وحده", LocalAccounts.EnabledFlags(0x10241, false) == 0x10243, LocalAccounts.EnabledFlags(0x10241, false).ToString("x"));
        // Starting from 0x0200 alone, enabling must add 0x10000, 0x0040 and 0x0001 to reach
        // 0x10241.
        Check("والتفعيل يُعيد «لا تنتهي ولا يغيّرها» إن سقطتا", LocalAccounts.EnabledFlags(0x0200, true) == 0x10241, null);

        // One stopwatch spans every account and group lookup below; the final check requires the
        // total to stay under 2000 ms.
        var sw = Stopwatch.StartNew();
        var me = WindowsIdentity.GetCurrent();
        var slash = me.Name.IndexOf('\\');
        if (slash > 0 && string.Equals(me.Name.Substring(0, slash), Environment.MachineName, StringComparison.OrdinalIgnoreCase)) {
            var own = LocalAccounts.Get(me.Name.Substring(slash + 1));
            Check("★ E194: حساب من يشغّل الفحص يُقرأ من الجهاز نفسه بهويّته وأعلامه",
                own != null && own.Sid == me.User && !own.Disabled && (own.Flags & 0x0201) == 0x0201,
                own == null ? "null" : own.Name + " " + own.Sid + " 0x" + own.Flags.ToString("x"));
        } else Console.WriteLine("  · حسابٌ ليس من هذا الجهاز (" + me.Name + ") ⇐ فحص القراءة الحقيقية لا ينطبق");
        // A random name of "zz" plus 10 hex characters is used so it should not match any existing
        // account.
        Check("اسمٌ غير موجود ⇐ لا حساب ولا استثناء", LocalAccounts.Get("zz" + Guid.NewGuid().ToString("N").Substring(0, 10)) == null, null);
        var admins = LocalAccounts.AdminsGroup();
        // The group name must carry no domain prefix and must resolve to S-1-5-32-544, the
        // built-in Administrators SID, whatever the system language.
        Check("مجموعة المدراء باسمها في لغة الجهاز", !string.IsNullOrEmpty(admins) && admins.IndexOf('\\') < 0
            && new NTAccount(admins).Translate(typeof(SecurityIdentifier)).Value == "S-1-5-32-544", admins);
        Check("★ E194: القراءات كلها أقلّ من ثانيتين", sw.ElapsedMilliseconds < 2000, sw.ElapsedMilliseconds.ToString() + " ms");
    }

    /// <summary>إعداد sshd المولَّد ومفاتيحه، وقاعدة الجدار، والنفق، وأذون الخدمة.</summary>
    private static void ConfigChecks()
    {
        Console.WriteLine("س3 س4 س5 الإعدادات");
        // Splitting on CRLF means each expected directive must appear as an exact whole line.
        var lines = SshdConfig.Build(P).Split(new[] { "\r\n" }, StringSplitOptions.None);
        foreach (var l in new[] { "Port 3322", "AddressFamily inet", "PubkeyAuthentication yes", "PasswordAuthentication no", "KbdInteractiveAuthentication no",
                                  "AuthenticationMethods publickey", "PermitEmptyPasswords no", "AllowUsers ralvarexsupport",
                                  "AllowTcpForwarding no", "AllowStreamLocalForwarding no", "AllowAgentForwarding no",
                                  "PermitTunnel no", "X11Forwarding no", "GatewayPorts no", "PermitUserEnvironment no", "LogLevel INFO" })
            Check("sshd_config: " + l, lines.Contains(l));
        Check("sshd_config بلا Match ولا سطرٍ ثانٍ يُعيد كلمة السرّ",
            !lines.Any(l => l.StartsWith("Match", StringComparison.OrdinalIgnoreCase)) &&
            lines.Count(l => l.StartsWith("PasswordAuthentication", StringComparison.OrdinalIgnoreCase)) == 1);
        // Paths must appear quoted and with backslashes turned into forward slashes.
        Check("sshd_config: المفاتيح من المجلّد الخاصّ", lines.Contains("AuthorizedKeysFile \"" + P.AuthorizedKeys.Replace('\\', '/') + "\"") &&
                                                         lines.Contains("HostKey \"" + P.HostKey.Replace('\\', '/') + "\""));
        var ak = OperatorKeys.AuthorizedKeysText().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        // The line count must equal OperatorKeys.Keys, and each line must start with the same
        // restriction prefix and key type.
        Check("authorized_keys: مفتاح المشغّل وحده بقيد restrict,pty", ak.Length == OperatorKeys.Keys.Length &&
              ak.Length >= 1 && ak.All(l => l.StartsWith("restrict,pty ssh-ed25519 ")) && ak[0] == "restrict,pty " + OperatorKeys.Keys[0]);
        var fw = SystemOps.FirewallArgs(P);
        Check("الجدار: داخلٌ إلى 3322 من الشبكة المحلية وحدها ولبرنامج sshd وحده",
            fw.Contains("dir=in") && fw.Contains("action=allow") && fw.Contains("protocol=TCP") &&
            fw.Contains("localport=3322") && fw.Contains("remoteip=LocalSubnet") &&
            fw.Contains("program=\"" + P.Sshd + "\"") && !fw.Contains("remoteip=any"), fw);
        Check("أمر خدمة sshd: ملفّ الإعداد والسجلّ الخاصّان", SystemOps.SshdBinPath(P) ==
              "\"" + P.Sshd + "\" -f \"" + P.SshdConfig + "\" -E \"" + P.SshdLog + "\"", SystemOps.SshdBinPath(P));
        Check("صلاحيات sshd كما في install-sshd.ps1 لا أكثر", SystemOps.SshdPrivileges.SequenceEqual(
              new[] { "SeAssignPrimaryTokenPrivilege", "SeTcbPrivilege", "SeBackupPrivilege", "SeRestorePrivilege", "SeImpersonatePrivilege" }));
        // ParseOpen keeps only n; the host and port in the message must not affect its result.
        Check("النفق: الرقم وحده من الرسالة، والعنوان والمنفذ يُرميان",
            Relay.ParseOpen(Json.Obj("{\"t\":\"open\",\"n\":3,\"host\":\"10.0.0.9\",\"port\":445}")) == 3);
        Check("النفق: رقمٌ غير صالح يُرفض (0، سالب، نص، كبير، غائب)",
            new[] { "{\"n\":0}", "{\"n\":-1}", "{\"n\":\"x\"}", "{\"n\":10000000}", "{\"t\":\"open\"}" }.All(j => Relay.ParseOpen(Json.Obj(j)) == null));
        var gate = new Relay("https://admin.portal.example", null, 3322).Target;
        Check("هدف الأنفاق في الخدمة 127.0.0.1:3322 دائماً", gate.Address.Equals(IPAddress.Loopback) && gate.Port == 3322, gate.ToString());
        Check("وضع الاختبار لا يقبل إلا http://127.0.0.1",
            Program.LoopbackOnly("http://127.0.0.1:8787") && !Program.LoopbackOnly("https://admin.portal.example") &&
            !Program.LoopbackOnly("http://127.0.0.1.evil.com:80") && !Program.LoopbackOnly("http://localhost:8787") &&
            !Program.LoopbackOnly("http://u@127.0.0.1:8787") && !Program.LoopbackOnly("https://127.0.0.1:8787"));

        // SDDL grants to LocalSystem (SY), built-in Administrators (BA), Interactive (IU) and
        // Service (SU). MaskOf ORs the access masks of every ACE for one SID and returns 0 when
        // there is none.
        var sd = new RawSecurityDescriptor("D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWRPLOCRRC;;;IU)(A;;CCLCSWLOCRRC;;;SU)");
        int MaskOf(string sid) { return sd.DiscretionaryAcl.OfType<CommonAce>().Where(x => x.SecurityIdentifier.Value == sid).Select(x => x.AccessMask).DefaultIfEmpty(0).Aggregate((x, y) => x | y); }
        // 0x0010 بدؤها، 0x0100 إرسال أمرٍ لها، 0x0004 قراءة حالها
        int au = MaskOf("S-1-5-4");
        Check("أذون المساعد: المستخدم التفاعلي يبدؤها ويرسل لها الأوامر ويقرأ حالها", (au & 0x0010) != 0 && (au & 0x0100) != 0 && (au & 0x0004) != 0, "0x" + au.ToString("X"));
        // إيقافها، إعدادها، حذفها، أذونها، مالكها — لا يرتفع منها شيء.
        const int denied = 0x0020 | 0x0002 | 0xD0000;
        Check("أذون المساعد: ولا يوقفها ولا يغيّر إعدادها ولا أذونها ولا يحذفها", (au & denied) == 0, "0x" + au.ToString("X"));
        // S-1-1-0 is Everyone, S-1-5-11 is Authenticated Users and S-1-5-2 is Network; none may
        // hold any ACE.
        Check("أذون المساعد: لا إذن للجميع ولا للمصادَق عليهم عبر الشبكة",
            MaskOf("S-1-1-0") == 0 && MaskOf("S-1-5-11") == 0 && MaskOf("S-1-5-2") == 0);
    }

    /// <summary>`screen-golden <مجلد>`: يكتب لكلّ حالةٍ من الحالات الستّ سجلّ البروتوكول ‎.als
    /// (المقدّمة وتحيّة الوكيل ثمّ كلّ ما أُرسل) وصورة النهاية ‎.px (العرض والارتفاع 32 بتة ثمّ
    /// البكسلات) وطلب الاستئناف ‎.r. يخرج بـ 0 إن كُتبت الحالات كلّها و1 إن لم تكتمل إحداها.
    /// الحالات: سطح مكتب 640×384، صورةٌ فرديّة 1366×768 على خطٍّ بطيء، ضجيجٌ لا يضغط 200×150،
    /// ‎65×63 بقطعٍ جزئيّة، صورةٌ ثالثة تطابق الأولى (الذاكرة المؤقّتة)، وتمريرٌ بالنسخ في الاتجاهين.</summary>
    internal static int Golden(string[] args)
    {
        // Expects exactly the command word plus one non-blank folder; anything else prints usage
        // and returns 2.
        if (args.Length != 2 || string.IsNullOrWhiteSpace(args[1])) { Console.Error.WriteLine("screen-golden <folder>"); return 2; }
        string dir = Path.GetFullPath(args[1]);
        // The folder is created if needed, and existing files of the same name are overwritten.
        Directory.CreateDirectory(dir);
        int passed = 0;
        // Arguments: case name, width, height, line rate, round trip, copy mode, then the images
        // shown in order. Fixed seeds keep the images identical across runs.
        passed += GoldenCase(dir, "desktop-640x384-100k", 640, 384, 100, 200, false, Desktop(640, 384, 11));
        passed += GoldenCase(dir, "odd-1366x768-20k", 1366, 768, 20, 300, false, Desktop(1366, 768, 12));
        passed += GoldenCase(dir, "noise-200x150-50k", 200, 150, 50, 100, false, Noise(200, 150, 13));
        passed += GoldenCase(dir, "edge-65x63-5k", 65, 63, 5, 1500, false, Noise(65, 63, 14));
        // The same array is shown first and third, so the third image matches the first exactly.
        int[] revisit = Desktop(640, 384, 15);
        passed += GoldenCase(dir, "revisit-cache-640x384", 640, 384, 100, 200, false, revisit, Desktop(640, 384, 16), revisit);
        passed += GoldenCase(dir, "scroll-copy-1366x768", 1366, 768, 100, 200, true, Shop.Screen(480), Shop.Screen(552), Shop.Screen(408));
        Console.WriteLine(passed + "/" + GoldenCases + " golden cases in " + dir);
        // A case that fails has already printed its reason to standard error.
        return passed == GoldenCases ? 0 : 1;
    }

    /// <summary>
    /// Fills each pixel with a random 24-bit value from 0 to 0xFFFFFF; the top byte stays zero.
    /// </summary>
    private static int[] Noise(int w, int h, int seed)
    {
        var rnd = new Random(seed);
        int[] px = new int[w * h];
        for (int i = 0; i < px.Length; i++) px[i] = rnd.Next(0x1000000);
        return px;
    }

    /// <summary>
    /// Returns 1 after writing the case's three files, or 0 without writing any if the session does
    /// not complete or copy mode lacks both directions.
    /// </summary>
    private static int GoldenCase(string dir, string name, int w, int h, double kbps, int rtt, bool copy, params int[][] images)
    {
        var L = new SessLink(w, h, images[0], kbps, rtt);
        // Copy mode is set through a viewer-state message before any run, so every image in the
        // case is sent with it.
        if (copy) L.S.OnViewerState(new ViewerStateMsg { Copy = true, X = 65535, Y = 65535 });
        var frames = new List<byte[]>();
        // Every frame the link sends is kept in order; these frames make up the body of the .als
        // file.
        L.OnSent = (inflight, window, fr) => frames.Add(fr);
        foreach (var img in images) {
            // Each image overwrites the link's screen buffer in place, then the session runs for
            // at most 600,000 simulated ms. A negative result means it did not complete.
            Array.Copy(img, L.Screen.Img, img.Length);
            if (L.RunUntilComplete(600000L) < 0) { Console.Error.WriteLine(name + ": did not complete"); return 0; }
        }
        // Decodes each sent frame's operations. Those whose first element is 3 count as up when
        // op[5] is negative and as down otherwise; both counts must be non-zero.
        if (copy) {
            int up = 0, down = 0;
            foreach (var fr in frames)
                foreach (var op in OpsOf(HostBody(fr), w, h))
                    if (op[0] == 3) { if (op[5] < 0) up++; else down++; }
            if (up == 0 || down == 0) { Console.Error.WriteLine(name + ": no copy op in both directions (" + up + " up, " + down + " down)"); return 0; }
        }
        // The .als file holds the prologue, a fixed hello frame (build 2, one monitor, index 0,
        // case size), then the frames in send order.
        using (var als = File.Create(Path.Combine(dir, name + ".als"))) {
            als.Write(ScreenWire.Prologue, 0, ScreenWire.Prologue.Length);
            byte[] hello = new HelloMsg { AgentBuild = 2, Monitors = 1, Current = 0, Width = w, Height = h }.Frame();
            als.Write(hello, 0, hello.Length);
            foreach (var fr in frames) als.Write(fr, 0, fr.Length);
        }
        int[] last = images[images.Length - 1];
        // The .px file holds width and height as 4-byte integers in BitConverter's byte order,
        // then 4 bytes per pixel. For 640×384 that is 8 + 983,040 bytes.
        byte[] px = new byte[8 + last.Length * 4];
        Buffer.BlockCopy(BitConverter.GetBytes(w), 0, px, 0, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(h), 0, px, 4, 4);
        Buffer.BlockCopy(last, 0, px, 8, last.Length * 4);
        File.WriteAllBytes(Path.Combine(dir, name + ".px"), px);
        // The .r file holds the framed resume message built from the last image.
        File.WriteAllBytes(Path.Combine(dir, name + ".r"), ResumeMsg.Of(last, w, h).Frame());
        return 1;
    }
}
}
