/*
 * Self-test fixtures and checks for the remote-support tool. XferOperatorChecks runs push and pull
 * transfers against a local fake HTTP server and a runner that can kill the remote side once. It
 * then checks resume, cancel, token rejection, ticket renewal, dead tickets and ended sessions,
 * the progress lines, and that no secret appears in the output. IdleAfterBatch and HostRig drive a
 * ScreenHostCore with a fake clock, a fake two-monitor screen and a FeedStream for input. HostRig
 * steps the core and acknowledges frames the way a viewer would. The order of use is: construct
 * HostRig (this starts the core and its reader thread), Send frames, StepUntil a condition, then
 * End. LinkSink and FakeLinkRelay form a loopback WebSocket relay that records stream open and
 * close events.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Torromex.Screen;

namespace Torromex.RemoteSupport
{
    internal static partial class SelfTest
    {
        static readonly Paths P = Paths.For(@"C:\Program Files\TorromexRemoteSupport");
        // هندسة ثابتة لشاشتين متجاورتين.
        static readonly ScreenGeometry MonA = new ScreenGeometry {
            MonLeft = 0, MonTop = 0, MonWidth = 1920, MonHeight = 1080,
            VdLeft = -1920, VdTop = 0, VdWidth = 3840, VdHeight = 1080 };
        /// <summary>
        /// MonB lies at -1920 inside the same 3840-wide virtual desktop that starts at -1920, so
        /// MonA is the right-hand monitor at origin 0.
        /// </summary>
        static readonly ScreenGeometry MonB = new ScreenGeometry {
            MonLeft = -1920, MonTop = 0, MonWidth = 1920, MonHeight = 1080,
            VdLeft = -1920, VdTop = 0, VdWidth = 3840, VdHeight = 1080 };
        // شاشةٌ فوق الرئيسية بإحداثيّ علويّ سالب: -1080.
        static readonly ScreenGeometry MonTopNeg = new ScreenGeometry {
            MonLeft = 0, MonTop = -1080, MonWidth = 1920, MonHeight = 1080,
            VdLeft = 0, VdTop = -1080, VdWidth = 1920, VdHeight = 2160 };
        /// <summary>
        /// Expected sequence of teardown step names; the last entry carries its argument after the
        /// colon.
        /// </summary>
        static readonly string[] TeardownOrder = new[] {
            "KillScreenHost", "RemoveFirewall", "StopAndDeleteSshd", "KillSupportSessions", "DisableAccount", "SetOwnStartAuto:False"
        };
        /// <summary>
        /// Divides by 1048576 and formats with one decimal in the invariant culture, e.g. 4194304
        /// gives "4.0" and 3145733 gives "3.0"; the completed-transfer report regex below is built
        /// from this text.
        /// </summary>
        internal static string Mb(long b) { return (b / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Parses capture group g of the match held in a with the invariant culture, so '.' is
        /// always the decimal point; an empty or unmatched group throws FormatException.
        /// </summary>
        static double GroupValue(int g, ref MatchScope a) { return double.Parse(a.m.Groups[g].Value, CultureInfo.InvariantCulture); }
        static readonly int[][] BenchLines = new[] {
            new[] {100000, 2}, new[] {1000, 20}, new[] {100, 300}, new[] {20, 300}, new[] {5, 1500}
        };
        // جولة مستضيفٍ: حالة المشاهد ثم دفعة أحداث؛ تُعاد مهلة الخمول بعدها وأبعد موعد إيقاظٍ في خمس خطوات.
        static int IdleAfterBatch(bool control, Func<HostRig, bool> done, InputEvent[] evs, out int wake, int cost = 0)
        {
            // Starts at -1 so every early return leaves it -1, and Math.Max below keeps only the
            // largest Step result.
            wake = -1;
            var r = new HostRig();
            // The inner fake screen shares the same fake clock the core reads, together with the
            // cost value the caller passes (0 by default).
            r.Screen.Inner.Clock = r.Clock;
            r.Screen.Inner.CostMs = cost;
            // Viewer state goes first with the control flag, then a first batch numbered 4
            // carrying keys 66 and 48.
            r.Send(new ViewerStateMsg { Control = control }.Frame());
            r.Send(Batch(4, Keys(66, 48)).Frame());
            // Waits until a kind-75 frame acknowledges batch 4 and at least one chunk has gone
            // out; gives up with -3 after 3000 ms of real time.
            if (!r.StepUntil(() => r.HasK(4) && r.Core.Session.Chunks > 0, 3000)) return -3;
            // Jumps fake time by 6000 ms with no input; the session must then report an idle delay
            // of 250, otherwise -1 is returned.
            r.Clock.T += 6000;
            if (r.Core.Session.IdleDelayMs != 250) return -1;
            // Second batch, numbered 5, carries the caller's events; the done predicate decides
            // when their effect is visible, and -2 means it never became visible.
            r.Send(Batch(5, evs).Frame());
            if (!r.StepUntil(() => done(r), 3000)) return -2;
            // The idle delay is read right after done holds and before the extra steps, so it
            // reflects the state immediately after the batch.
            int idle = r.Core.Session.IdleDelayMs;
            // Five further steps, 1 ms of fake time apart, keep the largest value Step returns as
            // wake.
            for (int i = 0; i < 5; i++)
            {
                wake = Math.Max(wake, r.Core.Step());
                r.Clock.T++;
            }
            return idle;
        }
        internal static void XferOperatorChecks()
        {
            // The first and last arguments are fixed, so only the plain byte count and the on-wire
            // byte count vary between the cases below.
            Func<long, long, string> Ln = (plain, wire) => XferOperator.LineRate(2306867.2, plain, wire, 4194304.0);
            var c = new XferCase();
            // A lone 5-byte final piece sent as 85 bytes must give no line text, and so must a
            // half piece (2097152 plain, 2097237 on the wire).
            string stub = Ln(5L, 85L);
            Check("★ E198: ما خُتم هنا آخر قطعةٍ من 5 بايتات وحدها ⇐ لا «خطّ» (كان 17 ضعف «الأصل»)",
                stub == null, stub ?? "");
            string half = Ln(2097152L, 2097237L);
            Check("E198: نصف قطعةٍ مختومة ⇐ لا «خطّ» بعد", half == null, half ?? "");
            // القطعة الكاملة التي لا تنضغط ⇐ خطٌّ = الأصل
            string full = Ln(4194304L, 4194389L);
            Check("E198: قطعةٌ كاملة لا تنضغط ⇐ «الخطّ 2.2 م.ب/ث» مثل «الأصل»",
                full == "الخطّ 2.2 م.ب/ث", full ?? "null");
            // 12582917 plain bytes sent as 6291796, about half, must halve the figure from 2.2 to
            // 1.1.
            string pos = Ln(12582917L, 6291796L);
            Check("E198: ثلاث قطعٍ نصفها ضغطاً ومعها آخر قطعة ⇐ «الخطّ 1.1 م.ب/ث»",
                pos == "الخطّ 1.1 م.ب/ث", pos ?? "null");
            // If the listener cannot start, one failing check is recorded and the method returns
            // before any transfer runs.
            try { c.srv = new FakeXferHttp(); }
            catch (HttpListenerException e) { Check("HttpListener على 127.0.0.1 يبدأ", false, e.Message); return; }
            using (c.srv)
            {
                c.sid = NewXid();
                string custTicket = NewTicket();
                // Takes the first 8 characters of sid, so sid must be at least that long.
                c.alias = "alm-" + c.sid.Substring(0, 8);
                c.srv.Sid = c.sid;
                // Tickets is touched only under its own lock here, matching every other access in
                // this method.
                lock (c.srv.Tickets) c.srv.Tickets.Add(custTicket);
                c.srv.ChunkDelayMs = 15;                 // فترة تقدّم ظاهرة دون بطءٍ ملحوظ
                c.cfg = XPath("ssh-config");
                File.WriteAllText(c.cfg, BuildConfig(c.srv.Base, new[] { c.sid, custTicket }));
                // Collects every ticket handed out so the leak scan at the end can search the
                // output for each one.
                var issued = new List<string> { custTicket };
                c.lines = new List<string>();
                c.runner = new LocalRunner(SelfExe);
                c.stateDir = XPath("op-state");
                // --- الدفع: المستلم البعيد يُقتل في المنتصف عند أوّل «XF got » فيعيده المشغّل.
                string lpush = MakeFile("op-push.src", 4 * 1048576 + 123, 61), fpush = XPath("op-push.far");
                // The runner kills the remote process once, at the first output line with this
                // prefix; the checks below expect one kill and two launches of xfer-recv.
                c.runner.KillOnce = "XF got ";
                // العدّاد حول الدفع وحده.
                var pw = Stopwatch.StartNew();
                int codePush = c.Run("push", lpush, fpush, CancellationToken.None);
                double pushSec = pw.Elapsed.TotalSeconds;
                // The transfer id is kept to query the server's per-transfer counters.
                string pushOut = c.LastXid();
                Check("★ الدفع: الملف على الجهاز مطابق (SHA256Managed) والخروج 0",
                    codePush == 0 && ShaManaged(fpush) == ShaManaged(lpush), codePush + " " + c.Tail());
                Check("★ قُتل المستلم البعيد في المنتصف فأعاده المشغّل وأكمل (تشغيلان لـxfer-recv)",
                    c.runner.Killed == 1 && c.runner.Launches("xfer-recv") == 2,
                    c.runner.Killed + " " + c.runner.Launches("xfer-recv"));
                // لا أثر تحميلٍ بعد النجاح على الجانبين
                Check("بعد الدفع: المخزن فارغ لهذا النقل، ولا ملفّ حالة، ولا \u200E.almx/.almpart\u200E عند الجهاز",
                    c.srv.CountFor(pushOut) == 0 && c.OpenStates() == 0
                    && !File.Exists(fpush + ".almx") && !File.Exists(fpush + ".almpart"),
                    c.srv.CountFor(pushOut) + " " + c.OpenStates());
                // التقرير بالحجم الكامل والسرعة وآلية النقل والبصمة المزدوجة
                string rpush = c.Report("الدفع", lpush, c.srv.PutBytes(pushOut), pushSec);
                Check("★ تقرير الدفع: الحجم = الملف، و«مرّ على الخطّ» = ما خزّنه الخادم، والسرعة = الحجم ÷ الزمن، والبصمة = SHA256Managed",
                    rpush == null, rpush);
                // --- السحب: المرسِل البعيد يُقتل في المنتصف.
                string fpull = MakeFile("op-pull.far", 4 * 1048576 + 7, 62), lpull = XPath("op-pull.here");
                // Killed is cumulative across runs, so after the pull the check expects 2.
                c.runner.KillOnce = "XF up ";
                pw.Restart();
                int codePull = c.Run("pull", fpull, lpull, CancellationToken.None);
                double pullSec = pw.Elapsed.TotalSeconds;
                string pullOut = c.LastXid();
                Check("★ السحب: الملف هنا مطابق والخروج 0",
                    codePull == 0 && ShaManaged(lpull) == ShaManaged(fpull), codePull + " " + c.Tail());
                string rpull = c.Report("السحب", lpull, c.srv.GetBytes(pullOut), pullSec);
                Check("★ تقرير السحب: الحجم والخطّ (ما أرسله الخادم) والسرعة والبصمة",
                    rpull == null, rpull);
                Check("★ قُتل المرسِل البعيد في المنتصف فأعاده المشغّل لأن قطعاً لم تصل (تشغيلان لـxfer-send)",
                    c.runner.Killed == 2 && c.runner.Launches("xfer-send") == 2,
                    c.runner.Killed + " " + c.runner.Launches("xfer-send"));
                Check("بعد السحب: لا \u200E.almx\u200E ولا \u200E.almpart\u200E هنا، والمخزن فارغ",
                    !File.Exists(lpull + ".almx") && !File.Exists(lpull + ".almpart") && c.srv.CountFor(pullOut) == 0, null);
                // --- الإيقاف: يُلغى الأمر في منتصف النقل ⇒ الخروج 1 والحالة محفوظة، ثم يعود الأمر نفسه
                // فيكمل النقل نفسه.
                string lstop = MakeFile("op-stop.src", 3 * 1048576 + 5, 63), fstop = XPath("op-stop.far");
                int codeStop;
                // The callback cancels the token on the first "XF got " line. It is cleared before
                // the source is disposed so later runs cannot cancel a disposed source.
                using (var cts = new CancellationTokenSource())
                {
                    c.runner.OnLine = l => { if (l.StartsWith("XF got ", StringComparison.Ordinal)) cts.Cancel(); };
                    codeStop = c.Run("push", lstop, fstop, cts.Token);
                    c.runner.OnLine = null;
                }
                // The id is remembered so the rerun can be shown to reuse it with a single /start.
                string xfid = c.LastXid();
                Check("★ الإيقاف ⇒ الخروج 1 ورسالة «الحالة محفوظة»، وملفّ حالة الدفع باقٍ",
                    codeStop == 1 && c.LastLine() == "أُوقف بطلبك — الحالة محفوظة؛ أعد الأمر نفسه ليكمل من حيث توقّف" && c.OpenStates() == 1,
                    codeStop + " " + c.OpenStates() + " " + c.LastLine());
                // The same arguments and a fresh token must resume from the saved state rather
                // than start over.
                int codeStop2 = c.Run("push", lstop, fstop, CancellationToken.None);
                Check("★ الأمر نفسه بعد الإيقاف يكمل النقل نفسه (xid نفسه بلا /start جديد) ويطابق",
                    codeStop2 == 0 && ShaManaged(fstop) == ShaManaged(lstop) && c.LastXid() == xfid
                    && c.srv.StartsOf(xfid) == 1 && c.OpenStates() == 0,
                    codeStop2 + " " + c.srv.StartsOf(xfid) + " " + c.Tail());
                // Anchored with ^ and \z. The expected line holds the Mb size, the
                // resumed-transfer wording with this run's seconds, and the first 12 characters of
                // the hash, with no speed figure.
                Check("تقرير النقل المكمَّل: الحجم كلّه و«أكمل نقلاً بدأ من قبل» بزمن هذه المرّة، بلا سرعةٍ لا يغطّيها الزمن",
                    Regex.IsMatch(c.LastLine() ?? "", "^تمّ الدفع: " + Regex.Escape(Mb(new FileInfo(lstop).Length))
                        + " م\\.ب — أكمل نقلاً بدأ من قبل \\(هذه المرّة [0-9.]+ ثانية\\) · البصمة مطابقة في الطرفين: "
                        + ShaManaged(lstop).Substring(0, 12) + "\\z"), c.LastLine());
                // --- التوكن: يُرفض في منتصف النقل ⇒ توكنٌ جديد للنقل نفسه (/start مرّتين بـxid نفسه) ثم يكمل مطابقاً.
                string ltok = MakeFile("op-tok.src", 3 * 1048576 + 9, 64), ftok = XPath("op-tok.far");
                // The server begins rejecting tokens partway through (argument 10). The run must
                // obtain a new token for the same xid, so /start is counted twice.
                c.srv.InvalidateTokensAfter(10);
                int codeTok = c.Run("push", ltok, ftok, CancellationToken.None);
                string xfid3 = c.LastXid();
                Check("★ التوكن يُرفض في منتصف النقل ⇒ توكنٌ جديد للنقل نفسه (/start مرّتين بـxid نفسه) ويكمل مطابقاً",
                    codeTok == 0 && ShaManaged(ftok) == ShaManaged(ltok) && c.srv.StartsOf(xfid3) == 2,
                    codeTok + " " + c.srv.StartsOf(xfid3) + " " + c.Tail());
                // --- 401 من /start ⇒ إعادة قراءة إعدادات اللوحة مرّةً ثم تكرار الطلب بالتذكرة الجديدة.
                c.fresh = NewTicket(); issued.Add(c.fresh);
                // With no valid ticket /start answers 401, and the hook lets Renew run; the hook
                // is removed right after this run.
                lock (c.srv.Tickets) c.srv.Tickets.Clear();
                c.srv.OnStart401 = c.Renew;
                string lren = MakeFile("op-renew.src", 512 * 1024 + 1, 65), fren = XPath("op-renew.far");
                int codeRen = c.Run("push", lren, fren, CancellationToken.None);
                c.srv.OnStart401 = null;
                Check("★ 401 على /start ⇒ إعادة قراءة إعدادات اللوحة مرّةً، والتذكرة الجديدة تكمل",
                    codeRen == 0 && ShaManaged(fren) == ShaManaged(lren), codeRen + " " + c.Tail());
                // Tickets are cleared again with no hook, so the ticket stays dead and the run
                // must exit with 3.
                lock (c.srv.Tickets) c.srv.Tickets.Clear();
                int codeDead = c.Run("push", lren, XPath("op-dead.far"), CancellationToken.None);
                Check("★ تذكرةٌ ميّتة ⇒ الخروج 3 ورسالة «التذكرة انتهت…»",
                    codeDead == 3 && c.LastLine() == "التذكرة انتهت — حدّث «الدعم عن بعد» في اللوحة ثم أعد الأمر نفسه؛ يكمل من حيث توقّف",
                    codeDead + " " + c.LastLine());
                lock (c.srv.Tickets) c.srv.Tickets.Add(c.fresh);
                // Ended is set only around this pull and reset right after, so later runs see an
                // open session.
                c.srv.Ended = true;
                int codeEnd = c.Run("pull", fpull, XPath("op-ended.here"), CancellationToken.None);
                c.srv.Ended = false;
                Check("★ الجلسة انتهت ⇒ الخروج 3 ورسالة «جلسة الدعم انتهت…»",
                    codeEnd == 3 && c.LastLine() == "جلسة الدعم انتهت — افتح «الدعم عن بعد» من جديد ثم أعد الأمر نفسه؛ يكمل من حيث توقّف",
                    codeEnd + " " + c.LastLine());
                // --- أمن المخرَج: التذاكر والتوكنات ووسائط التشغيل البعيد ومفاتيحها لا تظهر حرفيّاً في المخرَج.
                c.secrets = new List<KeyValuePair<string, string>>();
                foreach (string tk in issued) c.AddSecret("ticket", tk);
                // Every token the server issued is added under the server's lock.
                lock (c.srv.Issued) foreach (string tok in c.srv.Issued) c.AddSecret("token", tok);
                lock (c.runner.Args)
                    foreach (string av in c.runner.Args)
                    {
                        // The text after the first space is the encoded argument; with no space
                        // IndexOf returns -1 and the whole string is taken.
                        string dec = av.Substring(av.IndexOf(' ') + 1);
                        c.AddSecret("arg", dec);
                        string serr;
                        XferArgs a = XferArgs.Decode(dec, out serr);
                        // When decoding succeeds, the key is also registered in its base64url and
                        // hex forms; when Decode returns null only the raw argument is registered.
                        if (a != null) { c.AddSecret("key-b64url", XferC.B64Url(a.Key)); c.AddSecret("key-hex", XferC.Hex(a.Key)); }
                    }
                // Snapshot of all output lines, taken under the lock the runner's line handler
                // also uses.
                lock (c.lines) c.all = string.Join("\n", c.lines);
                // سطور التقدّم موجودةٌ وعدّادها متغذٍّ
                List<string> prog = c.all.Split('\n').Where(l => l.StartsWith("التقدّم: ", StringComparison.Ordinal)).ToList();
                List<string> bad = prog.Where(l =>
                {
                    // Any " 0/0" pair counts as a bad line.
                    if (l.Contains(" 0/0")) return true;       // نِسَب قطعٍ صفرية = عدّادٌ غير متغذٍّ
                    // لا «وصل» أكثر من «رُفع» بالكلّ نفسه
                    Match us = Regex.Match(l, @"(?:رُفع|رفع الجهاز) ([0-9]+)/([0-9]+)"),
                          gt = Regex.Match(l, @"(?:وصل الجهاز|وصل) ([0-9]+)/([0-9]+)");
                    // When both counts share the same total, the received count must not exceed
                    // the uploaded count, e.g. 3/5 received against 2/5 uploaded fails.
                    if (us.Success && gt.Success && us.Groups[2].Value == gt.Groups[2].Value
                        && int.Parse(gt.Groups[1].Value) > int.Parse(us.Groups[1].Value)) return true;
                    // الخطّ ≤ الأصل بما يتجاوز التقريب
                    Match a0 = Regex.Match(l, @"الأصل ([0-9.]+) م\.ب/ث"), ln = Regex.Match(l, @"الخطّ ([0-9.]+) م\.ب/ث");
                    // A line rate needs an original rate beside it and may exceed it by at most
                    // 0.1; a line rate without an original counts as bad.
                    return ln.Success && (!a0.Success || double.Parse(ln.Groups[1].Value, CultureInfo.InvariantCulture) >
                        double.Parse(a0.Groups[1].Value, CultureInfo.InvariantCulture) + 0.1);
                }).ToList();
                // More than three progress lines are required so an empty or near-empty scan
                // cannot pass.
                Check("سطور التقدّم (" + prog.Count + "): لا «0/0»، ولا «وصل» أكثر من «رُفع» بالكلّ نفسه، والخطّ لا يزيد على الأصل (الضغط لا يكبّر)",
                    prog.Count > 3 && bad.Count == 0, string.Join(" ‖ ", bad));
                // Distinct keys name only the kinds that leaked, never the secret values
                // themselves.
                List<string> leaks = c.secrets.Where(c.Leaked).Select(s => s.Key).Distinct().ToList();
                // Requires more than 20 registered secrets, so the scan cannot pass vacuously.
                Check("★ المخرَج كلّه (" + c.lines.Count + " سطراً) بلا تذكرةٍ ولا توكنٍ ولا مفتاح (b64url وhex) ولا وسيطٍ بعيد — " + c.secrets.Count + " سرّاً",
                    leaks.Count == 0 && c.secrets.Count > 20, string.Join(",", leaks));
            }
        }
        /// <summary>
        /// Records each stream event as "n+" or "n-" in Trace; only stream 1 sets the Opened or
        /// Closed events, and the other callbacks are ignored.
        /// </summary>
        private sealed class LinkSink : ILinkSink
        {
            readonly List<string> _calls = new List<string>();
            public readonly ManualResetEventSlim Opened = new ManualResetEventSlim();
            public readonly ManualResetEventSlim Closed = new ManualResetEventSlim();
            public string Trace { get { lock (_calls) return string.Join(" ", _calls); } }
            public void OnInternet(string state) { }
            public void OnTtl(int seconds) { }
            public void OnServerClosed(string reason) { }
            public void OnStream(int n, bool opened)
            {
                lock (_calls) _calls.Add(n + (opened ? "+" : "-"));
                if (n == 1) (opened ? Opened : Closed).Set();
            }
        }
        /// <summary>
        /// Loopback HTTP relay that upgrades the control path and stream 1 to WebSockets, answers
        /// the status POST with fixed JSON, and returns 404 for everything else.
        /// </summary>
        private sealed class FakeLinkRelay : IDisposable
        {
            private int _controls;   // يُعدّ اتصالات التحكّم
            public readonly string Base;
            readonly HttpListener _l = new HttpListener();
            readonly List<System.Net.WebSockets.WebSocket> _all = new List<System.Net.WebSockets.WebSocket>();
            public readonly ManualResetEventSlim StreamUp = new ManualResetEventSlim();
            public volatile System.Net.WebSockets.WebSocket ControlWs, StreamWs;
            public FakeLinkRelay()
            {
                // Port 0 makes the OS choose a free port; the listener is stopped only to learn
                // the number, which HttpListener then binds.
                TcpListener f = new TcpListener(IPAddress.Loopback, 0);
                f.Start(); int port = ((IPEndPoint)f.LocalEndpoint).Port; f.Stop();
                Base = "http://127.0.0.1:" + port;
                _l.Prefixes.Add(Base + "/"); _l.Start();
                // A background thread, so it does not keep the process alive.
                new Thread(Loop) { IsBackground = true }.Start();
            }
            void Loop()
            {
                // GetContext throws once the listener stops, which ends the loop; each request is
                // served on the thread pool, and any failure aborts that response.
                while (_l.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _l.GetContext(); }
                    catch { break; }
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { Serve(ctx); } catch { try { ctx.Response.Abort(); } catch { } }
                    });
                }
            }
            void Serve(HttpListenerContext ctx)
            {
                HttpListenerRequest req = ctx.Request;
                string path = req.Url.AbsolutePath;
                // A stream request only qualifies for n=1; any other n falls through to the 404
                // path below.
                bool open = path == "/api/support/agent", stream = path == "/api/support/agent/stream" && req.QueryString["n"] == "1";
                if (req.IsWebSocketRequest && (open || stream))
                {
                    var ws = ctx.AcceptWebSocketAsync(null).GetAwaiter().GetResult().WebSocket;
                    lock (_all) _all.Add(ws);
                    if (stream) { StreamWs = ws; StreamUp.Set(); }
                    else
                    {
                        // Later control connections stay in _all but get no open message, and
                        // ControlWs keeps the first one.
                        if (Interlocked.Increment(ref _controls) != 1) return;   // الأوّل وحده يُبلَّغ بفتح القناة
                        ControlWs = ws;
                        ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("{\"t\":\"open\",\"n\":1}")),
                            System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
                    }
                    return;
                }
                // The request body is drained before answering.
                req.InputStream.CopyTo(Stream.Null);
                bool status = req.HttpMethod == "POST" && path == "/api/support/session/status";
                byte[] body = Encoding.UTF8.GetBytes(status ? "{\"open\":true,\"ttl_sec\":7000}" : "{\"error\":\"not_found\"}");
                ctx.Response.StatusCode = status ? 200 : 404;
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
            public void Dispose()
            {
                // Every accepted socket is aborted before the listener stops; each failure is
                // swallowed so Dispose always reaches the listener.
                lock (_all) foreach (var w in _all) { try { w.Abort(); w.Dispose(); } catch { } }
                try { _l.Stop(); _l.Close(); } catch { }
            }
        }
        // شاشتان مفبركتان للمستضيف: 128×64 و96×64 جنباً إلى جنب.
        private sealed class FakeHostScreen : IScreenSource, IFrameSource
        {
            /// <summary>
            /// G0 is 128 wide at x 0 and G1 is 96 wide at x 128, together filling a 224x64 virtual
            /// desktop.
            /// </summary>
            public static readonly ScreenGeometry G0 = new ScreenGeometry { MonLeft = 0, MonTop = 0, MonWidth = 128, MonHeight = 64, VdLeft = 0, VdTop = 0, VdWidth = 224, VdHeight = 64 };
            public static readonly ScreenGeometry G1 = new ScreenGeometry { MonLeft = 128, MonTop = 0, MonWidth = 96, MonHeight = 64, VdLeft = 0, VdTop = 0, VdWidth = 224, VdHeight = 64 };
            public readonly FakeScreen Inner = new FakeScreen { W = 128, H = 64 };
            public readonly List<int> Selected = new List<int>();
            public FakeHostScreen() { Fill(); }
            void Fill()
            {
                Inner.Img = new int[Inner.W * Inner.H];
                // Deterministic pixels from index and monitor. The multiply wraps in unchecked
                // int, the shift is arithmetic, and the mask keeps 24 bits, so each value lies in
                // 0..0xFFFFFF and the two monitors differ.
                for (int i = 0; i < Inner.Img.Length; i++) Inner.Img[i] = ((i + Inner.Monitor * 7919) * unchecked((int)2654435761) >> 8) & 0xFFFFFF;
            }
            public int MonitorCount { get { return 2; } }
            public int Current { get; private set; }
            /// <summary>
            /// Every selection is logged to Selected, then the width switches and the image is
            /// refilled; the height stays 64.
            /// </summary>
            public void Select(int m) { Current = m; Selected.Add(m); Inner.Monitor = m; Inner.W = m == 0 ? 128 : 96; Fill(); }
            public ScreenGeometry Geometry { get { return Current == 0 ? G0 : G1; } }
            public ScreenFrame Capture(ScreenFrame reuse) { return Inner.Capture(reuse); }
        }
        /// <summary>حلقة مستضيفٍ واحدة بزمنٍ قابل للفبركة: يُضخّ لها ثمّ يُقرأ خرجها + محاكاة تأكيد الإطار (Ack).</summary>
        private sealed class HostRig
        {
            public readonly FakeHostScreen Screen = new FakeHostScreen();
            public readonly FakeSink Sink = new FakeSink();
            public readonly FakeClock Clock = new FakeClock { T = 1000 };
            /// <summary>
            /// Collects all host output, and Frames reparses the whole buffer on each call.
            /// </summary>
            public readonly CollectStream Out = new CollectStream(long.MaxValue);
            public readonly FeedStream In = new FeedStream();
            public readonly ScreenHostCore Core;
            public readonly List<string> Log = new List<string>();
            readonly Thread _reader;
            /// <summary>
            /// Highest frame number already acknowledged, so each ack is sent once.
            /// </summary>
            uint _acked;
            public HostRig()
            {
                // Log lines are added under the Log lock because the core can call back from
                // another thread; the reader thread runs ReadLoop on In until End.
                Core = new ScreenHostCore(Out, Screen, Sink, Clock, l => { lock (Log) Log.Add(l); });
                Core.Start();
                _reader = new Thread(() => Core.ReadLoop(In)) { IsBackground = true, Name = "rig-read" };
                _reader.Start();
            }
            public void Send(byte[] frame) { In.Feed(frame); }
            public List<KeyValuePair<byte, byte[]>> Frames() { return FramesOf(Out.Bytes()); }
            /// <summary>
            /// True once a kind-75 frame decodes to the given input sequence number.
            /// </summary>
            public bool HasK(int seq) { return Frames().Any(f => f.Key == 75 && SmallMsg.DecodeInputAck(f.Value) == seq); }
            public byte? Error
            {
                // First byte of the first kind-69 frame; a default pair has a null Value, so no
                // such frame yields null.
                get { KeyValuePair<byte, byte[]> e = Frames().FirstOrDefault(f => f.Key == 69); return e.Value == null ? (byte?)null : e.Value[0]; }
            }
            public int LogCount { get { lock (Log) return Log.Count; } }
            public string LogText { get { lock (Log) return string.Join(" | ", Log); } }
            /// <summary>تقدّمٌ برفع الزمن المفبرك 10 مللي ثانية كلّ خطوة وتأكيد الإطارات حتى يتحقّق الشرط أو تنقضي المهلة.</summary>
            public bool StepUntil(Func<bool> cond, int ms = 3000)
            {
                // Bounded by real time, not fake time. Each round checks cond, steps the core,
                // advances fake time by 10 ms, acks the highest kind-85 number read as a uint from
                // the frame's first 4 bytes, and sleeps 1 ms so the reader thread can run.
                Stopwatch sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < ms)
                {
                    if (cond()) return true;
                    // A negative Step result stops the loop and returns cond's current value.
                    if (Core.Step() < 0) return cond();
                    Clock.T += 10;
                    long hi = Frames().Where(f => f.Key == 85).Select(f => (long)BitConverter.ToUInt32(f.Value, 0)).DefaultIfEmpty(0).Max();
                    if (hi > _acked) { _acked = (uint)hi; Send(SmallMsg.Ack(_acked)); }   // محاكاة تأكيد المشاهد
                    Thread.Sleep(1);
                }
                return cond();
            }
            /// <summary>
            /// Completing the queue makes Read return 0 so ReadLoop can end; the join waits at most
            /// 2 seconds.
            /// </summary>
            public void End() { In.End(); _reader.Join(2000); }
        }
        private sealed partial class FeedStream : Stream
        {
            /// <summary>
            /// Array being read and the offset within it; the rest of the array is kept for the
            /// next Read.
            /// </summary>
            byte[] _cur;
            int _pos;
            public void Feed(byte[] b) { _q.Add(b); }
            public void End() { _q.CompleteAdding(); }
            public override int Read(byte[] buffer, int offset, int count)
            {
                // TryTake with -1 blocks until an array arrives. It returns 0 only after End and
                // once the queue is empty, and empty arrays are skipped by the loop.
                while (_cur == null || _pos >= _cur.Length)
                {
                    if (!_q.TryTake(out _cur, -1)) return 0;
                    _pos = 0;
                }
                // Copies at most count bytes, so a 10-byte array read with count 4 yields 4, 4 and
                // then 2.
                int n = Math.Min(count, _cur.Length - _pos);
                Buffer.BlockCopy(_cur, _pos, buffer, offset, n);
                _pos += n;
                return n;
            }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            /// <summary>
            /// Always reports 0 because the stream cannot seek.
            /// </summary>
            public override long Position { get { return 0; } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
        }
    }
}
