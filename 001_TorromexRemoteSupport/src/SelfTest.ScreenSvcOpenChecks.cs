/*
 * Self-tests for the screen request path and the session open path. Each case builds a Rig or
 * FakeOps, drives the controller, host or helper directly, then checks the recorded call list,
 * fake file table, log lines and status through Check. ScreenSvcChecks ends by calling
 * ScreenSvcHostChecks, which is followed by ScreenLaunchChecks, which in turn ends with
 * SubsystemShellChecks, so one call runs all four. OpenChecks stands apart, and TornDown is shared
 * by both paths to compare the tail of the call list with TeardownOrder. A few cases use the real
 * disk, the current process command line and real cmd and PowerShell processes, and they remove
 * their temporary files in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Torromex.RemoteSupport
{
    internal static partial class SelfTest
    {
        /// <summary>
        /// Each scenario uses its own Rig unless it deliberately reuses `rig`. The reused rig
        /// carries state forward: first start with NonceA, then duplicate commands, then a new
        /// NonceB request. Reordering those blocks changes what the later checks expect.
        /// </summary>
        private static void ScreenSvcChecks()
        {
            Console.WriteLine("F193 شب الخدمة: الأمر 131 وملفّ الطلب");
            // لا جلسة مفتوحة ⇒ لا لاقطٌ ولا قتل
            Rig f1 = new Rig();
            // f1 has a valid request file but was never opened, so only the missing-session guard
            // is under test. Neither a start nor a kill may be recorded.
            f1.Ops.Files[P.ScreenReq] = ReqText(f1, SelfTest.NonceA, 0, 1, null);
            f1.Ctl.ScreenRequest();
            Check("★ ث1: لا جلسة دعمٍ مفتوحة ⇒ لا لاقط ولا قتل", f1.Count("StartScreenHost") == 0 && f1.Count("KillScreenHost") == 0, f1.Ops.Trace);
            Rig f2 = new Rig().Opened(true);
            // The call count is snapshotted after opening, so the next check proves that
            // ScreenRequest added no calls at all when the request file is absent.
            int n2 = f2.Ops.Calls.Count;
            f2.Ctl.ScreenRequest();
            Check("جلسةٌ مفتوحة بلا ملفّ طلب ⇒ لا شيء", f2.Ops.Calls.Count == n2, f2.Ops.Trace);
            // طلبٌ سليم ⇒ لاقطٌ واحد بالرمز نفسه
            Rig rig = SelfTest.ScreenRig((Rig r) => SelfTest.ReqText(r, SelfTest.NonceA, 0, 1, null));
            rig.Ctl.ScreenRequest();
            // ScreenStarts must be exactly [NonceA], one start carrying the same nonce, and
            // exactly one host may be running.
            Check("★ طلبٌ سليم ⇒ لاقطٌ واحد بالرمز نفسه", rig.Ops.ScreenStarts.SequenceEqual(new string[] { SelfTest.NonceA }) && rig.Ops.ScreenHosts == 1, rig.Ops.Trace);
            // الطلب يُحذف قبل التشغيل
            Check("★ ث2: الطلب يُحذف قبل التشغيل (لا يُستعمل مرّتين)", !rig.Ops.ReqPresentAtStart && !rig.Ops.FileExists(P.ScreenReq), null);
            // القتل قبل التشغيل
            List<string> calls = rig.Ops.Calls;
            // Both positions use LastIndexOf, so a kill recorded earlier (for example during
            // opening) cannot satisfy the order. The final kill must precede the final start.
            Check("القتل قبل التشغيل — مشاهدٌ واحد في المرّة", calls.LastIndexOf("KillScreenHost") >= 0 && calls.LastIndexOf("KillScreenHost") < calls.LastIndexOf("StartScreenHost"), rig.Ops.Trace);
            // الرمز لا يُكتب في السجلّ
            Check("★ ث7: الرمز لا يُكتب في السجلّ", !rig.Ops.LogLines.Any((string l) => l.Contains(SelfTest.NonceA)), string.Join(" | ", rig.Ops.LogLines));
            // The request file must be gone after every case, whether it was accepted or rejected.
            // Accepted means exactly one StartScreenHost call.
            void Case(string name, Func<Rig, string> text, bool accept)
            {
                // A fresh rig per case keeps cases independent of each other and of `rig`.
                Rig a = SelfTest.ScreenRig(text);
                a.Ctl.ScreenRequest();
                bool started = a.Count("StartScreenHost") == 1;
                Check(name, started == accept && !a.Ops.FileExists(P.ScreenReq), a.Ops.Trace + " | " + string.Join(" | ", a.Ops.LogLines));
            }
            // التكرار يُهمل: 131 ثانٍ بلا ملفّ جديد لا يُشغّل ثانياً
            rig.Ctl.ScreenRequest();
            // `rig` already consumed and deleted its request, so this second command must find
            // nothing and leave the single host untouched.
            Check("131 ثانٍ بلا طلبٍ جديد ⇒ لا لاقط ثانٍ", rig.Count("StartScreenHost") == 1 && rig.Ops.ScreenHosts == 1, null);
            // Baseline for log growth. After 100 empty commands the log may grow by at most one
            // line, so repeated commands cannot flood it.
            int n3 = rig.Ops.LogLines.Count;
            for (int i = 0; i < 100; i++)
            {
                rig.Ctl.ScreenRequest();
            }
            Check("★ مئة أمرٍ بلا طلب ⇒ سطرٌ واحد في السجلّ على الأكثر (أذون الخدمة تسمح لأي مستخدمٍ بإرسال 131)", rig.Ops.LogLines.Count - n3 <= 1, (rig.Ops.LogLines.Count - n3).ToString());
            // طلبٌ جديد ⇒ القديم يُقتل ثم الجديد
            rig.Ops.Files[P.ScreenReq] = SelfTest.ReqText(rig, SelfTest.NonceB, 0, 1, null);
            rig.Ctl.ScreenRequest();
            Check("طلبٌ جديد ⇒ القديم يُقتل ثم الجديد (واحدٌ يعمل)", rig.Ops.ScreenStarts.SequenceEqual(new string[] { SelfTest.NonceA, SelfTest.NonceB }) && rig.Ops.ScreenHosts == 1, null);
            // The third ReqText argument is the age in seconds. 30 passes and 31 fails, which pins
            // the past limit at exactly 30 seconds.
            Case("عمره 30 ثانية ⇒ يُقبل", (Rig r) => SelfTest.ReqText(r, SelfTest.NonceA, 30, 1, null), true);
            Case("★ عمره 31 ثانية ⇒ يُرفض ويُحذف", (Rig r) => SelfTest.ReqText(r, SelfTest.NonceA, 31, 1, null), false);
            // Negative age means a timestamp in the future. -4 passes and -6 fails, so clock skew
            // of 4 seconds is tolerated and 6 is not; 5 is left unpinned by these cases.
            Case("من المستقبل 4 ثوانٍ (فرق ساعات) ⇒ يُقبل", (Rig r) => SelfTest.ReqText(r, SelfTest.NonceA, -4, 1, null), true);
            Case("★ من المستقبل 6 ثوانٍ ⇒ يُرفض", (Rig r) => SelfTest.ReqText(r, SelfTest.NonceA, -6, 1, null), false);
            // Dropping the first character gives a 31-character nonce, which must fail on length
            // alone.
            Case("★ رمزٌ من 31 حرفاً ⇒ يُرفض", (Rig r) => SelfTest.ReqText(r, SelfTest.NonceA.Substring(1), 0, 1, null), false);
            Case("★ رمزٌ بحروفٍ كبيرة ⇒ يُرفض", (Rig r) => SelfTest.ReqText(r, SelfTest.NonceA.ToUpperInvariant(), 0, 1, null), false);
            // The first 28 characters plus " --x" keep the length at 32, so only the character
            // rule can reject the space and the dashes.
            Case("★ رمزٌ فيه فراغٌ أو وسيط ⇒ يُرفض", (Rig r) => SelfTest.ReqText(r, SelfTest.NonceA.Substring(0, 28) + " --x", 0, 1, null), false);
            // Substring(1) plus "g" is again 32 characters, and every one except the final g is a
            // hex digit.
            Case("رمزٌ بحرفٍ ليس ستّ عشرياً ⇒ يُرفض", (Rig r) => SelfTest.ReqText(r, SelfTest.NonceA.Substring(1) + "g", 0, 1, null), false);
            Case("الإصدار 2 ⇒ يُرفض", (Rig r) => SelfTest.ReqText(r, SelfTest.NonceA, 0, 2, null), false);
            Case("ليس JSON ⇒ يُرفض", (Rig r) => "screen please", false);
            // Valid JSON with a version and a nonce but no time field must still be refused.
            Case("بلا وقت ⇒ يُرفض", (Rig r) => "{\"v\":1,\"nonce\":\"" + SelfTest.NonceA + "\"}", false);
            // Padding of 1100 characters pushes the file over 1 KB, and the request file must
            // still be deleted.
            Case("★ أكبر من 1 ك.ب ⇒ يُرفض بلا قراءةٍ ويُحذف", (Rig r) => SelfTest.ReqText(r, SelfTest.NonceA, 0, 1, new string('x', 1100)), false);
            // القراءة الحقيقية في القرص 1 ك.ب: 1024 تُقرأ و1025 تُرفض
            string reqPath = Path.Combine(Path.GetTempPath(), "alm-screen-req-" + Guid.NewGuid().ToString("N") + ".req");
            try
            {
                // The real SystemOps replaces the fake here, so the size limit and encoding are
                // tested against actual file I/O.
                SystemOps ops = new SystemOps(P);
                AtomicFile.Write(reqPath, ScreenRequestFile.Build(SelfTest.NonceA, DateTime.UtcNow));
                // ما يكتبه الجسر تقرؤه الخدمة كما هو: بلا علامة ترميز
                string back = ScreenRequestFile.Parse(ops.ReadSmallFile(reqPath, 1024), DateTime.UtcNow, out string why);
                Check("★ ما يكتبه الجسر تقرؤه الخدمة كما هو (بلا علامة ترميز) ⇒ الرمز نفسه", back == SelfTest.NonceA, why);
                // 1024 bytes of 0x61 must come back at full length, so the 1024 limit is
                // inclusive. At 1025 the read must return null.
                File.WriteAllBytes(reqPath, Enumerable.Repeat((byte)0x61, 1024).ToArray());
                bool ok1024 = ops.ReadSmallFile(reqPath, 1024)?.Length == 1024;
                File.WriteAllBytes(reqPath, Enumerable.Repeat((byte)0x61, 1025).ToArray());
                bool nul1025 = ops.ReadSmallFile(reqPath, 1024) == null;
                // Deleting first lets the final condition check that reading a missing file also
                // yields null.
                File.Delete(reqPath);
                Check("★ القراءة الحقيقية: 1024 بايتاً تُقرأ و1025 تُرفض، والغائب ⇒ لا شيء", ok1024 & nul1025 && (ops.ReadSmallFile(reqPath, 1024) == null), null);
            }
            finally
            {
                // Cleanup errors are swallowed so that a failed delete cannot hide the check
                // results already printed.
                try
                {
                    if (File.Exists(reqPath))
                    {
                        File.Delete(reqPath);
                    }
                }
                catch { }
            }
            // قتل السابق متعذّر ⇒ لا تشغيل
            Rig fk = SelfTest.ScreenRig((Rig r) => SelfTest.ReqText(r, SelfTest.NonceA, 0, 1, null));
            // FailOnce makes the next KillScreenHost fail. Without a successful kill no start is
            // allowed, yet the request must still be removed.
            fk.Ops.FailOnce.Add("KillScreenHost");
            fk.Ctl.ScreenRequest();
            Check("★ تعذّر قتل السابق ⇒ لا تشغيل (لا لاقطان معاً)", fk.Count("StartScreenHost") == 0 && !fk.Ops.FileExists(P.ScreenReq), fk.Ops.Trace);
            // حذف الطلب متعذّر ⇒ لا تشغيل
            Rig fd = SelfTest.ScreenRig((Rig r) => SelfTest.ReqText(r, SelfTest.NonceA, 0, 1, null));
            // If the request cannot be deleted no host may start, so the same request cannot be
            // used twice.
            fd.Ops.FailDelete.Add(P.ScreenReq);
            fd.Ctl.ScreenRequest();
            Check("★ ث2: تعذّر حذف الطلب ⇒ لا تشغيل", fd.Count("StartScreenHost") == 0, fd.Ops.Trace);
            // لا جلسة على الشاشة: لا لاقط والجلسة باقية
            Rig knosess = SelfTest.ScreenRig((Rig r) => SelfTest.ReqText(r, SelfTest.NonceA, 0, 1, null));
            // NoConsole simulates no interactive session. A log line containing "no console
            // session" is expected, no host starts and the support session stays open.
            knosess.Ops.NoConsole = true;
            knosess.Ctl.ScreenRequest();
            Check("لا أحد على الشاشة ⇒ سطرٌ في السجلّ ولا لاقط والجلسة باقية", knosess.Ops.ScreenHosts == 0 && knosess.Ops.LogLines.Any((string l) => l.Contains("no console session")) && knosess.Status == "open", string.Join(" | ", knosess.Ops.LogLines));
            // الإغلاق يقتل اللاقط أولاً ويحذف الطلب المعلّق
            Rig fx = SelfTest.ScreenRig((Rig r) => SelfTest.ReqText(r, SelfTest.NonceA, 0, 1, null));
            fx.Ctl.ScreenRequest();
            // A second request is left pending after the first host starts, so Close must both
            // kill the host and delete this leftover file.
            fx.Ops.Files[P.ScreenReq] = SelfTest.ReqText(fx, SelfTest.NonceB, 0, 1, null);
            fx.Ctl.Close("user", false);
            Check("★ ث5: الإغلاق يقتل اللاقط أوّلاً ويحذف طلباً معلّقاً", SelfTest.TornDown(fx) && fx.Ops.ScreenHosts == 0 && !fx.Ops.FileExists(P.ScreenReq), fx.Ops.Trace);
            // الإزالة تقتله أوّلاً ثم الباقي
            List<string> xsteps = new List<string>();
            FakeOps xz = new FakeOps();
            // The callback records each step name and then runs the step. The order must be
            // screen, firewall, sshd, sessions, account, and the very first ops call must be
            // KillScreenHost.
            Registrar.Cleanup(xz, P, (n, a) => { xsteps.Add(n); a(); });
            Check("★ ث5: إزالة البرنامج تقتل اللاقط أوّلاً ثم الباقي", xsteps.SequenceEqual(new string[] { "screen", "firewall", "sshd", "sessions", "account" }) && xz.Calls.FirstOrDefault() == "KillScreenHost", string.Join(",", xsteps) + " | " + xz.Trace);
            SelfTest.ScreenSvcHostChecks();
            SelfTest.ScreenLaunchChecks();
        }

        // ── الأمر 131 عبر المضيف الحقيقي بعملياتٍ زائفة ──────────
        private static void ScreenSvcHostChecks()
        {
            Console.WriteLine("F193 شب الأمر 131 عبر المضيف");
            FakeOps sops = new FakeOps();
            FakeRelay srelay = new FakeRelay();
            // Signalled by the host's stop callback, so the test can wait for the service to end.
            ManualResetEventSlim sstopped = new ManualResetEventSlim();
            // The request is stamped with sops.Now, giving an age of zero when command 131
            // arrives.
            sops.Files[P.ScreenReq] = ScreenRequestFile.Build(SelfTest.NonceA, sops.Now);
            AgentHost shost = new AgentHost(sops, srelay, P, delegate { sstopped.Set(); });
            shost.Start(new string[] { "open", Arg(Payload(true, "محل الاختبار")) });
            // Waiting up to 5 seconds for the relay link ensures the session is open before 131 is
            // queued; otherwise the command would hit the no-session guard.
            bool sl = srelay.Linked.Wait(5000);
            shost.Command(131);
            bool sls = sops.ScreenStarted.Wait(5000);
            Check("★ الأمر 131 يصل المتحكّم من طابور المضيف ⇒ لاقطٌ بالرمز", sl & sls && (sops.ScreenStarts.FirstOrDefault() == SelfTest.NonceA), null);
            // Command 128 must stop the host. The kill has to come after the start, and the fake
            // ops must report no leftovers.
            shost.Command(128);
            bool sstop = sstopped.Wait(5000);
            // If the stop never happens within 5 seconds, the detail reads "timeout" instead of a
            // partial trace.
            Check("★ ثم 128 ⇒ اللاقط يُقتل وتنتهي الخدمة بلا أثر", sstop && sops.Clean && sops.Calls.LastIndexOf("KillScreenHost") > sops.Calls.IndexOf("StartScreenHost"), sstop ? sops.Trace : "timeout");
        }

        // ── سطرا النظام الفرعي وسطر اللاقط وإطفاء «ناغل» ────────────────────
        private static void ScreenLaunchChecks()
        {
            Console.WriteLine("F193 شب سطرا النظام الفرعي وسطر اللاقط");
            string text = SshdConfig.Build(P);
            // Splitting only on "\r\n" means these checks rely on Build emitting CRLF line ends.
            string[] lines = text.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            string[] sub = (lines.Where((string l) => l.StartsWith("Subsystem", StringComparison.OrdinalIgnoreCase))).ToArray();
            // موجّه الأوامر بمساره الكامل + ملفّ المساعد بمساره الكامل بين تنصيص
            Func<string, string> cmd = (string path) => Environment.SystemDirectory + "\\cmd.exe /c \"" + path.Replace('\\', '/') + "\"";
            // Counts as rejected only when an ArgumentException whose message starts with "bad "
            // is thrown. No exception gives false, and any other exception type propagates.
            Func<Action, bool> throws = (Action a) => { try { a(); return false; } catch (ArgumentException ex) { return ex.Message.StartsWith("bad ", StringComparison.Ordinal); } };
            Check("★ ش0 · شه: sftp بمسارٍ مطلق بين تنصيص عبر موجّه الأوامر بمساره الكامل (يعمل مهما كانت الصدفة الافتراضية)", sub.Contains("Subsystem sftp " + cmd(P.SftpServer)), string.Join(" | ", sub));
            Check("★ almscreen: موجّه الأوامر بمساره الكامل ثم ملفّ المساعد نفسه ثم screen-bridge لا غير", sub.Contains("Subsystem almscreen " + cmd(P.AgentExe) + " screen-bridge"), string.Join(" | ", sub));
            // These characters would break cmd quoting, and the system directory must also contain
            // no space because it is left unquoted.
            Check("شه: مسار موجّه الأوامر بلا مسافة ولا رمز، وملفّا السطرين بلا رمزٍ يكسر قاعدة التنصيص في موجّه الأوامر", Environment.SystemDirectory.IndexOfAny(" &<>()@^|%!\"".ToCharArray()) < 0 && P.AgentExe.IndexOfAny("&<>()@^|%!\"".ToCharArray()) < 0 && P.SftpServer.IndexOfAny("&<>()@^|%!\"".ToCharArray()) < 0, Environment.SystemDirectory);
            // Exactly two Subsystem lines may exist, and both targets must sit under P.Install
            // followed by a backslash.
            Check("سطران فقط، وكلا الملفّين داخل مجلّد البرنامج", sub.Length == 2 && Path.IsPathRooted(P.AgentExe) && P.SftpServer.StartsWith(P.Install + "\\", StringComparison.OrdinalIgnoreCase) && P.AgentExe.StartsWith(P.Install + "\\", StringComparison.OrdinalIgnoreCase), null);
            Check("والتحويل والأنفاق ما زالت ممنوعة", lines.Contains("AllowTcpForwarding no") && lines.Contains("AllowStreamLocalForwarding no") && lines.Contains("PermitTunnel no") && lines.Contains("X11Forwarding no"), null);
            // سطر اللاقط حرفياً: الملفّ بين تنصيص ثم screen-host ثم الرمز ثم رقم الخدمة
            string exe = P.AgentExe;
            // For example, exe C:\X\a.exe, NonceA and 1234 must give "C:\X\a.exe" in quotes, then
            // " screen-host ", the nonce and " 1234", with no other characters.
            Check("★ ث3: سطر اللاقط حرفياً — الملفّ بين تنصيص ثم screen-host ثم الرمز ثم رقم الخدمة", ScreenLaunch.CommandLine(exe, NonceA, 1234) == "\"" + exe + "\" screen-host " + NonceA + " 1234", ScreenLaunch.CommandLine(exe, NonceA, 1234));
            // رمزٌ بحروفٍ كبيرة أو فيه وسيط/رقمٌ صفري/ملفٌّ نسبيّ/بتنصيص: يُرفض بفحصنا نحن
            Check("★ رمزٌ غير صالح أو رقمٌ صفري أو ملفٌّ نسبي أو بتنصيص ⇒ رفضٌ بفحصنا نحن", throws(() => ScreenLaunch.CommandLine(exe, SelfTest.NonceA.ToUpperInvariant(), 1)) && throws(() => ScreenLaunch.CommandLine(exe, SelfTest.NonceA + " --x", 1)) && throws(() => ScreenLaunch.CommandLine(exe, SelfTest.NonceA, 0)) && throws(() => ScreenLaunch.CommandLine("Torromex.RemoteSupport.exe", SelfTest.NonceA, 1)) && throws(() => ScreenLaunch.CommandLine("C:\\a\" --x \"b.exe", SelfTest.NonceA, 1)), null);
            // القراءة بقاعدة ويندوز: الوسيط الأوّل تحت تنصيص أو بدونه
            Check("الوسيط الأوّل بقاعدة ويندوز (به يُعرف اللاقط بين عمليات ملفّنا)", ScreenLaunch.FirstArg("\"C:\\Program Files\\A\\x.exe\" screen-host 0123456789abcdef0123456789abcdef 1") == "screen-host" && ScreenLaunch.FirstArg("C:\\A\\x.exe \t screen-host") == "screen-host" && ScreenLaunch.FirstArg("\"C:\\A b\\x.exe\"screen-host") == "screen-host" && ScreenLaunch.FirstArg("\"C:\\A b\\x.exe\"") == null && ScreenLaunch.FirstArg("C:\\A\\x.exe") == null && ScreenLaunch.FirstArg("\"C:\\A b\\x.exe screen-host") == null && ScreenLaunch.FirstArg(null) == null, null);
            // سطر أمر عمليةٍ حقيقية يُقرأ من ويندوز كما هو
            int selfPid = Process.GetCurrentProcess().Id;
            // Reads this process's own command line back from Windows. It must equal
            // Environment.CommandLine, and its first argument must be "--selftest".
            string read = ScreenLaunch.CommandLineOfPid(selfPid);
            Check("★ سطر أمر عمليةٍ يُقرأ من ويندوز كما هو", read == Environment.CommandLine && ScreenLaunch.FirstArg(read) == "--selftest", read);
            // «ناغل» يُطفأ قبل أي اتصال — في المساعد وفي أنبوب المشغّل معاً
            Console.WriteLine("F193 شب إطفاء «ناغل»");
            // Nagle is forced on first, so the next check proves that constructing Relay turned it
            // off. The Relay object itself is discarded.
            System.Net.ServicePointManager.UseNagleAlgorithm = true;
            new Relay("https://admin.example", null, 3322);
            Check("★ المساعد يطفئ «ناغل» قبل أي اتّصال (النقرة تخرج فوراً)", !System.Net.ServicePointManager.UseNagleAlgorithm, null);
            System.Net.ServicePointManager.UseNagleAlgorithm = true;
            // Null arguments make Run return 1, yet Nagle must already be off, so disabling it
            // happens before any argument handling.
            int sp = OperatorPipe.Run(null, null, null, TextWriter.Null);
            Check("★ وأنبوب المشغّل على لابتوب الدعم كذلك — أوّل ما يفعل", !System.Net.ServicePointManager.UseNagleAlgorithm && sp == 1, sp.ToString());
            SubsystemShellChecks();
        }

        // ── سطر النظام الفرعي في صدفتَي الدخول على الجهاز الحقيقي ──
        private static void SubsystemShellChecks()
        {
            // cmdrun passes the line after "/c" unchanged. psrun quotes it with ArgQuote after
            // "-NoProfile -c".
            Func<string, SelfTest.SelfRun> cmdrun = (string at) => SelfTest.RunSelf(CmdExe, "/c " + at);
            Func<string, SelfTest.SelfRun> psrun = delegate (string bg) { return SelfTest.RunSelf(PsExe, "-NoProfile -c " + XferOperator.ArgQuote(bg)); };
            Console.WriteLine("F193 شه سطر النظام الفرعي في الصدفتين");
            // The directory name contains spaces, so the subsystem line's quoting is exercised for
            // real.
            string dir = Path.Combine(Path.GetTempPath(), "alm sub q " + SelfTest.NewXid().Substring(0, 8));
            Directory.CreateDirectory(dir);
            try
            {
                string exe = Path.Combine(dir, Path.GetFileName(SelfTest.SelfExe));
                // The config file is copied alongside when present so that the copy runs like the
                // original.
                File.Copy(SelfTest.SelfExe, exe);
                if (File.Exists(SelfTest.SelfExe + ".config"))
                {
                    File.Copy(SelfTest.SelfExe + ".config", exe + ".config");
                }
                string nonce = SelfTest.NewXid();
                // Success needs exit code 0 and the output line carrying this run's nonce, which
                // proves the helper received its argument intact.
                Func<SelfTest.SelfRun, bool> ran = (SelfTest.SelfRun z) => z.Code == 0 && z.Lines.Contains("XF probe 1 " + nonce);
                string line = SshdConfig.Subsystem(exe, "xfer-probe " + XferArgs.EncodeProbe(nonce));
                // ما يحفظه sshd من السطر: كلّ \ مضاعفة. نبنيه من السطر ذاته — تحويلٌ حتميّ.
                string storedForm = line.Replace("\\", "\\\\");
                // صدفة الدخول cmd: السطر كما يُكتب وكما يحفظه sshd
                string label = "★ موجّه الأوامر (الصدفة الافتراضية عند أغلب الزبائن): السطر كما يُكتب وكما يحفظه sshd ⇒ المساعد بوسيطه";
                SelfTest.SelfRun cmdLine = cmdrun(line);
                SelfTest.SelfRun cmdStored = cmdrun(storedForm);
                Check(label, ran(cmdLine) && ran(cmdStored), cmdLine + " / " + cmdStored);
                // The early return still runs the finally block, so the temporary directory is
                // removed even when PowerShell is skipped.
                if (!File.Exists(PsExe))
                {
                    Console.WriteLine("  (لا powershell.exe على هذا الجهاز — تخطّي ساق PowerShell)");
                    return;
                }
                // صدفة الدخول PowerShell (جهاز المكتب): السطر كما يُكتب وكما يحفظه sshd
                string label2 = "★ PowerShell صدفةً افتراضية (جهاز المكتب) كما يهرّب له OpenSSH: السطر كما يُكتب وكما يحفظه sshd ⇒ المساعد بوسيطه";
                SelfTest.SelfRun psLine = psrun(line);
                SelfTest.SelfRun psStored = psrun(storedForm);
                Check(label2, ran(psLine) && ran(psStored), psLine + " / " + psStored);
                // Only the file is quoted here, with forward slashes. The check requires this form
                // to fail under PowerShell.
                SelfTest.SelfRun psOld = psrun("\"" + exe.Replace('\\', '/') + "\" xfer-probe " + XferArgs.EncodeProbe(nonce));
                Check("الشاهد: الصيغة القديمة (الملفّ بين تنصيص وحده) لا تعمل في PowerShell — هذا ما كسر جهاز المكتب", !ran(psOld), psOld.ToString());
            }
            finally
            {
                try
                {
                    Directory.Delete(dir, true);
                }
                catch { }
            }
        }

        // آخر الخطوات بترتيب النزع، بلا أثر، والحالة مغلقة وملفّ الجلسة محذوف
        private static bool TornDown(Rig r)
        {
            // The last TeardownOrder.Length calls must match that order exactly. Math.Max stops
            // Skip from receiving a negative count when fewer calls exist, in which case the whole
            // list is compared. The rig must also be clean, finished and closed, with the session
            // file deleted.
            return r.Ops.Calls.Skip(Math.Max(0, r.Ops.Calls.Count - SelfTest.TeardownOrder.Length)).ToArray().SequenceEqual(SelfTest.TeardownOrder) && r.Ops.Clean && r.Ctl.Finished && r.Status == "closed" && !r.Ops.FileExists(P.Session);
        }

        private static void OpenChecks()
        {
            // الفتح بالترتيب
            Console.WriteLine("س1 الفتح");
            Rig o1 = new Rig().Opened(true);
            List<string> oc = o1.Ops.Calls;
            // PrepareDirs must be the very first call (index 0), and each later step's first
            // occurrence must follow the previous one.
            Check("الفتح: المجلّدات ثم المفتاح ثم الحساب ثم sshd ثم الجدار ثم البدء التلقائي", oc.IndexOf("PrepareDirs") == 0 && oc.IndexOf("EnsureHostKey") > 0 && oc.IndexOf("EnableAccount") > oc.IndexOf("EnsureHostKey") && oc.IndexOf("InstallAndStartSshd") > oc.IndexOf("EnableAccount") && oc.IndexOf("AddFirewall") > oc.IndexOf("InstallAndStartSshd") && oc.IndexOf("SetOwnStartAuto:True") > oc.IndexOf("AddFirewall"), o1.Ops.Trace);
            // ttlSec 7200 is two hours, and the account expiry in the next check is Now plus the
            // same 7200 seconds.
            Check("الحالة مفتوحة، والإنترنت جارٍ الاتصال، والمتبقّي ساعتان", o1.Status == "open" && o1.Internet == "connecting" && Json.Num(o1.State, "ttlSec") == 7200, Json.Write(o1.State));
            Check("الحساب ينتهي في وقت الإغلاق نفسه", o1.Ops.AccountExpiry == o1.Ops.Now.AddSeconds(7200.0), o1.Ops.AccountExpiry?.ToString("o"));
            Check("authorized_keys وsshd_config من ثوابت البرنامج وحدها (لا من الطلب)", o1.Ops.Files[P.AuthorizedKeys] == OperatorKeys.AuthorizedKeysText() && o1.Ops.Files[P.SshdConfig] == SshdConfig.Build(P) && !o1.Ops.Files[P.AuthorizedKeys].Contains("attacker"), null);
            // The relay must receive exactly Open then StartLink, and the link must use the
            // session id and key that the fake relay returned.
            Check("الخادم يُبلَّغ ثم القناة تبدأ بالجلسة التي ردّها", o1.Relay.Calls.SequenceEqual(new string[] { "Open", "StartLink" }) && o1.Relay.LinkSid == SelfTest.NonceA && o1.Relay.LinkKey == "k3y-k3y-k3y-k3y-k3y-k3y-k3y-k3y-k3y-k3y-k3y", string.Join(" ", o1.Relay.Calls));
            Dictionary<string, object> meta = o1.Relay.LastMeta;
            Check("ما يُرسل للخادم: الجهاز وويندوز والعنوان ومفتاح المضيف واسم المحل — بلا evil", (string)meta["machine"] == "SHOP-PC" && ((string[])meta["lan"]).SequenceEqual(new string[] { "192.168.1.5" }) && ((string)meta["host_key"]).StartsWith("ssh-ed25519 ") && (string)meta["shop_name"] == "محل الاختبار" && meta.ContainsKey("windows") && !meta.ContainsKey("evil"), Json.Write(meta));
            Check("الهويّة تصل للخادم كما هي", Json.Str(Json.Obj(o1.Relay.LastAuth), "license") == "L-123", o1.Relay.LastAuth);
            string state = o1.Ops.Files[P.State];
            // The user-readable state must contain neither the session key nor the license, and
            // must not even have a "key" field. The private session file must hold both for
            // resuming.
            Check("state.json (يقرؤه المستخدم) بلا مفتاح الجلسة ولا الهويّة", !state.Contains("k3y-k3y-k3y-k3y-k3y-k3y-k3y-k3y-k3y-k3y-k3y") && !state.Contains("L-123") && !state.Contains("\"key\""), state);
            Check("session.json (الخاصّ) فيه المفتاح والهويّة للاستئناف", o1.Ops.Files[P.Session].Contains("k3y-k3y-k3y-k3y-k3y-k3y-k3y-k3y-k3y-k3y-k3y") && o1.Ops.Files[P.Session].Contains("L-123"), null);
            // بدءٌ بـ«open» ثم الطلب مقطّعاً قطعاً من 50 حرفاً
            string blob = SelfTest.Arg(SelfTest.Payload(true, "محل الاختبار"));
            List<string> eargs = new List<string> { "open" };
            // The blob is split into 50-character chunks. For example, 130 characters give 50, 50
            // and 30, with Math.Min trimming the last chunk.
            for (int ci = 0; ci < blob.Length; ci += 50)
            {
                eargs.Add(blob.Substring(ci, Math.Min(50, blob.Length - ci)));
            }
            Rig eo = new Rig();
            eo.Ctl.Begin(eargs.ToArray());
            // eargs.Count above 3 guarantees that at least three chunks were sent, so reassembly
            // is really exercised.
            Check("★ E189: بدءٌ بـ«open» وقطعٍ كثيرة ⇐ يُفتح كاملاً والهويّة تصل للخادم كما هي", eargs.Count > 3 && eo.Status == "open" && Json.Str(Json.Obj(eo.Relay.LastAuth), "license") == "L-123", eo.Ops.Trace + " | " + eo.Error);
            // وبدءٌ بلا أيّ وسيط: مصالحة لا فتح
            Rig ei = new Rig();
            // With no arguments Begin must reconcile instead of opening: no account or sshd calls,
            // and the run finishes.
            ei.Ctl.Begin(new string[0]);
            Check("وبدءٌ بلا وسيط ⇐ مصالحة لا فتح (لا حساب ولا خدمة دخول)", ei.Count("EnableAccount") == 0 && ei.Count("InstallAndStartSshd") == 0 && ei.Ctl.Finished, ei.Ops.Trace);
            // طلبٌ تالف: لا شيء يُمسّ، ومغلقة بسببٍ عربي
            Rig o2 = new Rig();
            // Input that is not valid base64 must be refused before any ops call, leaving the call
            // list empty.
            o2.Ctl.Open("@@not-base64@@");
            Check("طلبٌ تالف ⇐ لا شيء يُمسّ، والحالة مغلقة بسببٍ عربي", o2.Ops.Calls.Count == 0 && o2.Status == "closed" && o2.Error == "طلب الفتح غير صالح" && o2.Ctl.Finished, o2.Ops.Trace + " | " + o2.Error);
            // المنفذ مشغول: لا حساب ولا خدمة، والسبب في الحالة
            Rig o3 = new Rig();
            // With the port marked busy, opening must stop before the account and sshd steps, name
            // 3322 in the error and still tear down fully.
            o3.Ops.PortIsFree = false;
            o3.Opened(true);
            Check("المنفذ مشغول ⇐ لا حساب ولا خدمة، والسبب يُعرض", o3.Count("EnableAccount") == 0 && o3.Count("InstallAndStartSshd") == 0 && o3.Error.Contains("3322") && TornDown(o3), o3.Ops.Trace + " | " + o3.Error);
            // خطوةٌ تتعثّر وسط الفتح ⇒ يُمحى ما انفتح ويُعرض السبب
            Rig o4 = new Rig();
            // sshd install fails once after the account was enabled. Teardown must undo the
            // account, and the relay must never be contacted.
            o4.Ops.FailOnce.Add("InstallAndStartSshd");
            o4.Opened(true);
            Check("فشلٌ وسط الفتح ⇐ يُمحى ما فُتح (الحساب يُعطَّل) ويُعرض السبب", o4.Count("EnableAccount") == 1 && TornDown(o4) && o4.Error.StartsWith("تعذّر فتح الدخول") && o4.Relay.Calls.Count == 0, o4.Ops.Trace + " | " + o4.Error);
            // بلا هويّة: يبقى محلّيّاً، ولا اتصال بالخادم
            Rig o5 = new Rig().Opened(false);
            Check("بلا هويّة ⇐ الشبكة المحلية وحدها، ولا اتصال بالخادم", o5.Status == "open" && o5.Internet == "no_identity" && o5.Relay.Calls.Count == 0, null);
        }
    }
}
