/*
 * Self-test scenarios for the file-transfer sender and receiver, run against an in-memory
 * FakeXferStore and reported through Check with a label and a diagnostic string. They cover an
 * existing destination file (matching, different, overwritten, locked), corrupted chunks in the
 * store or on disk, the lock files that make a second run wait, empty files, and fatal Auth or
 * Ended errors. They also cover how the helper's remote command and the ssh argument line are
 * quoted. Most scenarios build their own store, key and transfer id and drive Send/Receive or
 * Pair. The quoting checks run a copy of the current executable from a temporary folder whose name
 * has a space, and delete that folder in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Torromex.RemoteSupport
{
    internal static partial class SelfTest
    {
        /// <summary>
        /// Each destination case gets its own store filled by SendAll with the same key, xid and
        /// source, so only the destination file and the overwrite flag differ between cases.
        /// </summary>
        private static void XferTargetChecks()
        {
            string src = MakeFile("target.bin", 3145731, 71);
            // The manifest entry count is used only to list the chunk names whose GET counters are
            // summed in the checks below.
            int count = XferManifest.Scan(src, XChunk, CancellationToken.None, null).Count;
            byte[] key = NewKey();
            string xid = NewXid();
            var st = new FakeXferStore();
            SendAll(st, key, xid, src);
            string same = XPath("target-same.out");
            // The destination is a byte-exact copy of the source, so success means the receiver
            // fetched no chunk at all (gets == 0) and still wrote "done" to the store.
            File.Copy(src, same);
            XferResult r = Receive(st, key, xid, same, false, null);
            int gets = ChunkNames(count).Sum(n => st.GetsOf(n));
            Check("★ الهدف موجودٌ ومطابق ⇒ done بلا GET لأي قطعة",
                r.Outcome == XferOutcome.Done && gets == 0 && st.Has("done"), r?.ToString() + " gets=" + gets);

            string diff = XPath("target-diff.out");
            // A three-byte file differs from the source; without overwrite the receiver must fail
            // with code "exists", post "err" and leave the file at length 3.
            File.WriteAllBytes(diff, new byte[] { 1, 2, 3 });
            var st2 = new FakeXferStore();
            SendAll(st2, key, xid, src);
            XferResult r2 = Receive(st2, key, xid, diff, false, null);
            Check("★ موجودٌ ومختلف بلا استبدال ⇒ err exists، والهدف كما هو",
                r2.Outcome == XferOutcome.Failed && r2.Code == "exists" && st2.Has("err") && new FileInfo(diff).Length == 3, r2.ToString());

            var st3 = new FakeXferStore();
            SendAll(st3, key, xid, src);
            // With overwrite set, the same differing file must end up hash-equal to the source,
            // and neither the PartOf nor the StateOf side file may remain.
            XferResult r3 = Receive(st3, key, xid, diff, true, null);
            Check("★ مع الاستبدال ⇒ يُستبدل ويطابق",
                r3.Outcome == XferOutcome.Done && ShaManaged(diff) == ShaManaged(src) &&
                !File.Exists(XferReceiver.PartOf(diff)) && !File.Exists(XferReceiver.StateOf(diff)), r3.ToString());

            string locked = XPath("target-locked.out");
            File.WriteAllBytes(locked, new byte[] { 9 });
            var st4 = new FakeXferStore();
            SendAll(st4, key, xid, src);
            XferResult r4;
            // An open read handle that allows only FileShare.Read stops the receiver from
            // replacing the target during this Receive; the handle is closed when the using ends,
            // before the retry.
            using (new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.Read))
                r4 = Receive(st4, key, xid, locked, true, null);
            // The state file left by the locked run must show every chunk bit set, meaning the
            // download finished and only the final replace failed.
            XferState state = XferState.Load(XferReceiver.StateOf(locked));
            int getsBefore = ChunkNames(count).Sum(n => st4.GetsOf(n));
            // The "err" object posted by the failed run is removed before retrying. The retry must
            // then finish as Done without raising the total GET count, completing from the data
            // already on disk.
            st4.Objects.Remove("err");
            XferResult r5 = Receive(st4, key, xid, locked, true, null);
            Check("الهدف المقفل ⇒ err locked و\u200E.almx\u200E مكتمل، والإعادة تُنهي بلا تنزيل",
                r4.Outcome == XferOutcome.Failed && r4.Code == "locked" && state != null && XferBits.All(state.Bits, state.Count) &&
                r5.Outcome == XferOutcome.Done && ChunkNames(count).Sum(n => st4.GetsOf(n)) == getsBefore &&
                ShaManaged(locked) == ShaManaged(src),
                r4?.ToString() + " / " + r5?.ToString());
        }

        /// <summary>
        /// Injects two kinds of store corruption and then one on-disk corruption, and checks that
        /// the transfer still ends hash-equal to the source.
        /// </summary>
        private static void XferCorruptChecks()
        {
            string src = MakeFile("corrupt.bin", 3145739, 81);
            byte[] key = NewKey();
            string xid = NewXid();
            var st = new FakeXferStore();
            var junk = new byte[XChunk];
            new Random(3).NextBytes(junk);
            // Chunk "3" is swapped for a blob sealed with the right key, xid and name but random
            // content; chunk "5" keeps its blob with one byte of the middle flipped (XOR 64).
            st.CorruptOnPut["3"] = _ => XferBlob.Seal(key, xid, "3", junk);
            st.CorruptOnPut["5"] = b => { b[b.Length / 2] ^= 64; return b; };
            string dest = XPath("corrupt.out");
            XferOptions sendOpts = XOpts(null);
            // With UntilDone the sender keeps running alongside the receiver. The check expects
            // each corrupted chunk to be put exactly twice, and the receiver's final pass to
            // refetch nothing, so the bad chunks must be caught when first fetched.
            sendOpts.UntilDone = true;
            XferResult[] r = Pair(st, key, xid, src, dest, sendOpts, XOpts(null), false, null, null);
            Check("★ ث6: قطعةٌ فاسدة في المخزن تُحذف ويعيد المرسِل رفعها، والنتيجة مطابقة بلا إعادة جلبٍ في المرور الأخير",
                r[0].Outcome == XferOutcome.Done && r[1].Outcome == XferOutcome.Done && ShaManaged(dest) == ShaManaged(src) &&
                st.PutsOf("3") == 2 && st.PutsOf("5") == 2 && r[1].Refetched == 0,
                r[0]?.ToString() + " / " + r[1]?.ToString() + " puts3=" + st.PutsOf("3") + " puts5=" + st.PutsOf("5") +
                " refetched=" + r[1].Refetched);

            var st2 = new FakeXferStore();
            string dest2 = XPath("corrupt-disk.out");
            XferOptions recvOpts = XOpts(null);
            bool once = false;
            // The once flag makes the hook corrupt the part file only on the first final pass.
            // After ReadByte, Position-- steps back so the inverted byte (a ^ 255) overwrites the
            // same offset, and Flush(true) pushes it to disk before verification.
            recvOpts.BeforeFinalPass = fs =>
            {
                if (once) return;
                once = true;
                fs.Position = 458852;
                int a = fs.ReadByte();
                fs.Position--;
                fs.WriteByte((byte)(a ^ 255));
                fs.Flush(true);
            };
            // This run uses a fresh xid and store. The check expects one refetch and chunk "7"
            // fetched twice: once normally, once after the final pass detects the bad byte.
            XferResult[] r2 = Pair(st2, key, NewXid(), src, dest2, XOpts(null), recvOpts, false, null, null);
            Check("★ ث6: بايتٌ فاسد في \u200E.almpart\u200E بعد التعليم يكشفه المرور الأخير فتُجلب القطعة ثانيةً، والنتيجة مطابقة",
                r2[1].Outcome == XferOutcome.Done && r2[1].Refetched == 1 && st2.GetsOf("7") == 2 && ShaManaged(dest2) == ShaManaged(src),
                r2[1]?.ToString() + " refetched=" + r2[1].Refetched + " gets7=" + st2.GetsOf("7"));
        }

        /// <summary>
        /// The list is locked because the log callback appends from the worker task while the test
        /// thread polls it.
        /// </summary>
        private static bool HasLine(List<string> lines, string l)
        {
            lock (lines) return lines.Contains(l);
        }

        /// <summary>
        /// Takes the lock file itself with XferIo.TryLock, then starts the run on a pool task. It
        /// polls up to 5 s for the "XF wait-lock" log line and sets during to the number of store
        /// requests made while the lock was held. Leaving the inner using releases the lock so the
        /// run can go on.
        /// </summary>
        private static XferResult UnderHeldLock(string lockPath, FakeXferStore st, List<string> lines,
            Func<CancellationToken, XferResult> run, out int during)
        {
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
            {
                Task<XferResult> task;
                using (XferIo.TryLock(lockPath))
                {
                    int before = st.Requests;
                    task = Task.Run(() => run(cts.Token));
                    var sw = Stopwatch.StartNew();
                    while (sw.ElapsedMilliseconds < 5000 && !HasLine(lines, "XF wait-lock")) Thread.Sleep(5);
                    // The extra 150 ms gives a run that ignored the lock time to reach the store,
                    // so during == 0 means it really waited.
                    Thread.Sleep(150);
                    during = st.Requests - before;
                }
                // Result blocks until the run finishes after the lock is released; the 60 s token
                // bounds a run that never finishes.
                return task.Result;
            }
        }

        private static void XferLockChecks()
        {
            string src = MakeFile("lock.bin", 307200, 111);
            byte[] key = NewKey();
            string xid = NewXid();
            var st = new FakeXferStore();
            // The default path must be alm-xfer-<xid>.lock directly in the temp folder. The
            // directory gets one trailing backslash appended because Path.GetTempPath returns the
            // folder with a backslash at the end.
            string defaultLock = XferOptions.DefaultSenderLock(xid);
            Check("قفل المرسِل الافتراضي \u200E%TEMP%\\alm-xfer-<xid>.lock\u200E",
                Path.GetFileName(defaultLock) == "alm-xfer-" + xid + ".lock" &&
                string.Equals(Path.GetDirectoryName(defaultLock).TrimEnd('\\') + "\\", Path.GetTempPath(), StringComparison.OrdinalIgnoreCase),
                defaultLock);

            var slines = new List<string>();
            XferOptions so = XOpts(slines);
            // The sender lock is moved into the test folder so UnderHeldLock can hold exactly the
            // path the sender will try.
            so.SenderLock = XPath("alm-xfer-" + xid + ".lock");
            int sduring;
            XferResult sr = UnderHeldLock(so.SenderLock, st, slines,
                c => new XferSender(st, key, xid, src, so, null).Run(c), out sduring);
            Check("★ قفل المرسِل: الثانية تنتظر (XF wait-lock) بلا طلبٍ للمخزن، ثم تُكمل ويزول القفل",
                HasLine(slines, "XF wait-lock") && sduring == 0 && sr.Outcome == XferOutcome.Sent && !File.Exists(so.SenderLock),
                sr?.ToString() + " during=" + sduring);

            string dest = XPath("lock.out");
            var rlines = new List<string>();
            int rduring;
            // The receiver reads from the store the sender above just filled, so it can complete
            // and match the source once the .almlock file is released.
            XferResult rr = UnderHeldLock(XferReceiver.LockOf(dest), st, rlines,
                c => new XferReceiver(st, key, xid, dest, false, XOpts(rlines)).Run(c), out rduring);
            Check("★ قفل \u200E.almlock\u200E: المستلم الثاني ينتظر بلا طلبٍ للمخزن، ثم يُكمل مطابقاً ويزول القفل",
                HasLine(rlines, "XF wait-lock") && rduring == 0 && rr.Outcome == XferOutcome.Done &&
                ShaManaged(dest) == ShaManaged(src) && !File.Exists(XferReceiver.LockOf(dest)),
                rr?.ToString() + " during=" + rduring);
        }

        private static void XferEmptyAndStopChecks()
        {
            string empty = XPath("empty.bin");
            // A zero-length source must produce a zero-length destination and a "done" object.
            File.WriteAllBytes(empty, new byte[0]);
            byte[] key = NewKey();
            string xid = NewXid();
            var st = new FakeXferStore();
            string emptyOut = XPath("empty.out");
            XferResult[] r = Pair(st, key, xid, empty, emptyOut, XOpts(null), XOpts(null), false, null, null);
            Check("★ الملف الفارغ ⇒ هدفٌ بطول صفر وdone",
                r[0].Ok && r[1].Outcome == XferOutcome.Done && File.Exists(emptyOut) && new FileInfo(emptyOut).Length == 0 && st.Has("done"),
                r[0]?.ToString() + " / " + r[1]?.ToString());

            string src = MakeFile("stop.bin", 2097152, 91);
            var lines = new List<string>();
            var sw = Stopwatch.StartNew();
            // The store fails every call with Auth. The sender must return Auth within 5 s after
            // at most two requests and log "XF end"; the 30 s token bounds a run that keeps
            // retrying.
            var authStore = new FakeXferStore { Fatal = XferErrKind.Auth };
            XferResult auth;
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                auth = new XferSender(authStore, key, xid, src, XOpts(lines), null).Run(cts.Token);
            Check("★ Auth ⇒ المرسِل يتوقّف فوراً (XF end) بلا دوران",
                auth.Outcome == XferOutcome.Auth && authStore.Requests <= 2 && sw.ElapsedMilliseconds < 5000 && lines.Contains("XF end"),
                auth?.ToString() + " requests=" + authStore.Requests + " ms=" + sw.ElapsedMilliseconds);

            sw.Restart();
            var endedStore = new FakeXferStore { Fatal = XferErrKind.Ended };
            // An Ended error from the first request must stop the receiver the same way, with at
            // most two requests.
            XferResult ended = Receive(endedStore, key, xid, XPath("stop-recv.out"), false, null);
            Check("★ Ended ⇒ المستلم يتوقّف فوراً",
                ended.Outcome == XferOutcome.Ended && endedStore.Requests <= 2 && sw.ElapsedMilliseconds < 5000,
                ended?.ToString() + " requests=" + endedStore.Requests);

            sw.Restart();
            // FatalAfter = 25 lets the transfer start before Ended hits. Both sides must report
            // Ended in under 10 s, with fewer than 65 requests in total.
            var midStore = new FakeXferStore { Fatal = XferErrKind.Ended, FatalAfter = 25 };
            XferResult[] mid = Pair(midStore, key, NewXid(), src, XPath("stop-mid.out"), XOpts(null), XOpts(null), false, null, null);
            Check("★ الجلسة تنتهي وسط النقل ⇒ الطرفان Ended خلال ثوانٍ، والطلبات بعدها محدودة",
                mid[0].Outcome == XferOutcome.Ended && mid[1].Outcome == XferOutcome.Ended && sw.ElapsedMilliseconds < 10000 && midStore.Requests < 65,
                mid[0]?.ToString() + " / " + mid[1]?.ToString() + " requests=" + midStore.Requests + " ms=" + sw.ElapsedMilliseconds);

            // Only the Auth run above logged into lines; each logged character must be printable
            // ASCII, from space to 126.
            Check("سطور XF لاتينية فقط", lines.All(l => l.All(ch => ch >= ' ' && ch < 127)), null);
        }

        /// <summary>
        /// CommandLineToArgvW returns one block holding n string pointers, read here at offset i *
        /// IntPtr.Size and freed once with LocalFree. A null result yields an empty array.
        /// </summary>
        private static string[] Argv(string commandLine)
        {
            IntPtr pa = CommandLineToArgvW(commandLine, out int n);
            if (pa == IntPtr.Zero) return new string[0];
            try
            {
                var r = new string[n];
                for (int i = 0; i < n; i++) r[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(pa, i * IntPtr.Size));
                return r;
            }
            finally { LocalFree(pa); }
        }
        private static string SelfExe
        {
            get
            {
                // The Process object is disposed once the main module path has been read.
                using (var p = Process.GetCurrentProcess())
                    return p.MainModule.FileName;
            }
        }
        // cmd.exe عَلَمٌ مطلق حيث ما كان الويندوز — لا مفتاح PATH وقيمته اسمٌ مجرّدٌ يُخمَّن فيه
        private static string CmdExe { get { return Path.Combine(Environment.SystemDirectory, "cmd.exe"); } }
        /// <summary>
        /// Built from the system directory; the PowerShell checks below are skipped when this file
        /// does not exist.
        /// </summary>
        private static string PsExe
        {
            get { return Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"); }
        }
        /// <summary>
        /// sidTicket is read as (sid, ticket) pairs; a lone trailing element is ignored because the
        /// loop needs i + 1 &lt; Length. Each host alias takes the first 8 characters of the sid,
        /// so a shorter sid throws.
        /// </summary>
        private static string BuildConfig(string url, params string[] sidTicket)
        {
            // Strict entries use known_hosts with StrictHostKeyChecking yes; the LAN entry uses
            // known_hosts_lan with accept-new.
            string Common(bool strict) =>
                "  User ralvarexsupport\r\n  Port 3322\r\n" +
                "  IdentityFile \"C:/Users/x/.ssh/ralvarex_support_ed25519\"\r\n  IdentitiesOnly yes\r\n" +
                "  UserKnownHostsFile \"C:/Users/x/.ssh/ralvarex-support/" +
                    (strict ? "known_hosts" : "known_hosts_lan") + "\"\r\n" +
                "  StrictHostKeyChecking " + (strict ? "yes" : "accept-new") +
                "\r\n  ServerAliveInterval 30\r\n  ServerAliveCountMax 4\r\n\r\n";
            string c = "# Torromex remote support (F189) - written by the KeyGen panel on every refresh; edits are overwritten.\r\n" +
                       "# Enter: ssh -F \"C:\\Users\\x\\.ssh\\ralvarex-support\\config\" <host>\r\n\r\n";
            for (int i = 0; i + 1 < sidTicket.Length; i += 2)
                c += "Host alm-" + sidTicket[i].Substring(0, 8) + "\r\n  HostName alm-" + sidTicket[i].Substring(0, 8) +
                     "\r\n  HostKeyAlias alm-" + sidTicket[i].Substring(0, 8) + "\r\n" +
                     "  ProxyCommand \"C:/Program Files/TorromexRemoteSupport/Torromex.RemoteSupport.exe\" pipe --sid " +
                     sidTicket[i] + " --ticket " + sidTicket[i + 1] + " --url " + url.TrimEnd('/') + "\r\n" + Common(true);
            return c + "Host lan-192-168-1-20\r\n  HostName 192.168.1.20\r\n" + Common(false);
        }

        /// <summary>
        /// The ticket is FarTicket followed by the first 43 characters of the base64url form of a
        /// fresh key.
        /// </summary>
        private static string NewTicket() { return FarTicket + XferC.B64Url(NewKey()).Substring(0, 43); }

        /// <summary>
        /// Stdout and stderr lines, the latter prefixed "err: ", are added under a lock because
        /// they arrive through callbacks. A process still running after 60 s is reported with code
        /// -1.
        /// </summary>
        private static SelfRun RunSelf(string exe, string args)
        {
            var lines = new List<string>();
            using (var pr = RemoteProc.Start(exe, args,
                l => { lock (lines) lines.Add(l); }, l => { lock (lines) lines.Add("err: " + l); }))
            {
                bool exited = pr.Wait(TimeSpan.FromSeconds(60));
                lock (lines) return new SelfRun { Code = exited ? pr.ExitCode : -1, Lines = lines.ToList() };
            }
        }

        private static void XferQuoteChecks()
        {
            // Only the first two error lines are shown, to keep failure messages short.
            string Show(XferOperator.ProbeResult v) =>
                "exit=" + v.Exit + " out=[" + string.Join(" | ", v.Out) + "] err=[" + string.Join(" | ", v.Err.Take(2)) + "]";

            // The space in the folder name forces every path to the helper copy to need quoting.
            string dir = Path.Combine(Path.GetTempPath(), "alm xfer q " + NewXid().Substring(0, 8));
            Directory.CreateDirectory(dir);
            try
            {
                string exe = SelfExe;
                string copy = Path.Combine(dir, Path.GetFileName(exe));
                File.Copy(exe, copy);
                // The .config file is copied next to the executable when present, so the copy
                // starts with the same settings.
                if (File.Exists(exe + ".config")) File.Copy(exe + ".config", copy + ".config");
                Check("مسار النسخة (بمسافة) مقبولٌ مساراً للمساعد هناك (\u200E--exe\u200E)", XferOperator.ExeOk(copy), copy);

                TimeSpan t = TimeSpan.FromSeconds(60);
                CancellationToken ct = CancellationToken.None;
                // Form 0 must answer the probe whether cmd receives the command as it is or
                // wrapped in quotes.
                XferOperator.ProbeResult verbatim = XferOperator.ProbeOnce(new ShellRunner(Shell.CmdVerbatim), copy, 0, t, ct);
                XferOperator.ProbeResult wrapped = XferOperator.ProbeOnce(new ShellRunner(Shell.CmdWrapped), copy, 0, t, ct);
                Check("★ cmd.exe /c <الأمر> حرفياً ومحاطاً بعلامتَي تنصيص (الصيغة 0) ⇒ XF probe 1 <nonce>",
                    verbatim.Ok && wrapped.Ok, Show(verbatim) + " / " + Show(wrapped));

                var host = new XferHost { Alias = "alm-00000000", Sid = NewXid(), Ticket = NewTicket(), Url = "http://127.0.0.1:9" };
                // The form chosen for cmd is kept for the checks in either branch below.
                int cmdForm = PickFormIn(Shell.CmdVerbatim, copy, host, t, ct);
                string probeB64 = XferArgs.EncodeProbe(NewXid());
                // Forms 0 and 1 must start with the full cmd.exe path and form 2 with %ComSpec%;
                // the expected full path is fixed to C:\Windows\System32.
                string[] heads = Enumerable.Range(0, 3).Select(form => CommandHead(copy, host, probeB64, form)).ToArray();
                Check("★ الأمر البعيد يبدأ بموجّه الأوامر بمساره الكامل (الصيغتان 0 و1) أو \u200E%ComSpec%\u200E (الصيغة 2) — لا \u200Ecmd\u200E مجرّداً يُبحث عنه في PATH بحساب الدعم",
                    heads.Length == 3 && heads[0] == "C:\\Windows\\System32\\cmd.exe" && heads[1] == "C:\\Windows\\System32\\cmd.exe" &&
                    heads[2] == "%ComSpec%" && Path.IsPathRooted(heads[0]) &&
                    heads[0].EndsWith("\\System32\\cmd.exe", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(heads[0], "C:\\Windows\\System32\\cmd.exe", StringComparison.OrdinalIgnoreCase),
                    string.Join(" ‖ ", heads));

                XferOperator.ProbeResult viaComSpec = XferOperator.ProbeOnce(new ShellRunner(Shell.CmdVerbatim), copy, 2, t, ct);
                // When PowerShell exists, form 2 sent through it must fail without timing out,
                // since %ComSpec% is not expanded there.
                XferOperator.ProbeResult viaPs = File.Exists(PsExe)
                    ? XferOperator.ProbeOnce(new ShellRunner(Shell.PsEscaped), copy, 2, t, ct)
                    : null;
                Check("★ الصيغة 2 حقيقيةً: cmd تفكّ \u200E%ComSpec%\u200E ⇒ XF probe 1، وPowerShell لا تفكّه فتفشل بلا أثرٍ ولا انتظار",
                    viaComSpec.Ok && (viaPs == null || !viaPs.Ok && !viaPs.TimedOut),
                    Show(viaComSpec) + " / " + (viaPs == null ? "-" : Show(viaPs)));

                // The runner is built for a Windows folder where the fixed cmd path is absent;
                // probing must then choose form 2.
                int moved = PickFormWith(new MovedWindowsRunner(), copy, host, t, ct);
                Check("★ ويندوز في غير C:\\Windows (موجّه الأوامر بمساره غير موجود) ⇒ الجسّ يختار الصيغة 2 في cmd — ولا رجوع إلى الاسم المجرّد",
                    moved == 2, moved.ToString());

                // Without PowerShell only cmd's choice of form 0 can be checked.
                if (!File.Exists(PsExe))
                {
                    Console.WriteLine("  (لا powershell.exe على هذا الجهاز — تخطّي ساق PowerShell)");
                    Check("المشغّل يختار الصيغة 0 في cmd", cmdForm == 0, cmdForm.ToString());
                }
                else
                {
                    XferOperator.ProbeResult escaped = XferOperator.ProbeOnce(new ShellRunner(Shell.PsEscaped), copy, 0, t, ct);
                    Check("★ PowerShell كما يشغّله OpenSSH لويندوز (يهرّب علامات التنصيص — قيس على جهاز المكتب) والصيغة 0 ⇒ XF probe 1",
                        escaped.Ok, Show(escaped));
                    XferOperator.ProbeResult psForm0 = XferOperator.ProbeOnce(new ShellRunner(Shell.PsVerbatim), copy, 0, t, ct);
                    XferOperator.ProbeResult psForm1 = XferOperator.ProbeOnce(new ShellRunner(Shell.PsVerbatim), copy, 1, t, ct);
                    Check("★ PowerShell بسطرٍ حرفيّ بلا تهريب: الصيغة 0 ينقسم فيها المسار عند المسافة فلا تجد المساعد (قيس 2026-12-02) والصيغة 1 ⇒ XF probe 1",
                        !psForm0.Ok && psForm1.Ok, Show(psForm0) + " / " + Show(psForm1));
                    // The expected choices are 0 for cmd, 0 for escaped PowerShell and 1 for
                    // verbatim PowerShell.
                    int[] forms =
                    {
                        cmdForm,
                        PickFormIn(Shell.PsEscaped, copy, host, t, ct),
                        PickFormIn(Shell.PsVerbatim, copy, host, t, ct)
                    };
                    Check("★ جسّ المشغّل يختار ما يعمل في كل صدفة: cmd ⇒ 0، وPowerShell المهرَّب ⇒ 0، وPowerShell الحرفي ⇒ 1",
                        forms.SequenceEqual(new[] { 0, 0, 1 }), string.Join(",", forms));
                }

                // Two base64url keys joined together serve as a realistic payload for the remote
                // command.
                string b64 = XferC.B64Url(NewKey()) + XferC.B64Url(NewKey());
                // A string is kept as broken unless "prog " plus its ArgQuote form parses back
                // into exactly two arguments with the second equal to it. The cases cover spaces,
                // quotes, trailing and doubled backslashes, empty and blank strings, and two real
                // remote commands.
                List<string> broken = new[]
                {
                    "plain", "a b", "a\"b", "\"", "\\", "a\\", "a b\\", "a\\\\b", "a\\\"b", "\\\\server\\x y\\", "", " ",
                    "tab\there", "C:\\Program Files\\x\\", "say \"hi\" \\\"there\\\"",
                    XferOperator.RemoteCommand(copy, "xfer-recv", b64, 0),
                    XferOperator.RemoteCommand(copy, "xfer-send", b64, 1)
                }.Where(s =>
                {
                    string[] argv = Argv("prog " + XferOperator.ArgQuote(s));
                    return argv.Length != 2 || argv[1] != s;
                }).ToList();
                Check("★ ArgQuote يوصل وسيطاً واحداً سليماً (مسافات، علامات تنصيص، شرطاتٌ مائلة قبلها وفي الآخر، والأمر البعيد نفسه) — CommandLineToArgvW",
                    broken.Count == 0, string.Join(" ‖ ", broken));

                string remote = XferOperator.RemoteCommand(
                    "C:\\Program Files\\TorromexRemoteSupport\\Torromex.RemoteSupport.exe", "xfer-recv", b64, 0);
                // The config path contains a space, and the remote command must come out as the
                // last argument, unchanged.
                string[] sshArgv = Argv("ssh.exe " + new SshRunner("C:\\Users\\x y\\.ssh\\ralvarex-support\\config", "alm-0123abcd",
                    "C:\\Windows\\System32\\OpenSSH\\ssh.exe").Args(remote));
                Check("سطر ssh: \u200E-F <cfg> -o BatchMode=yes -o ConnectTimeout=30 -n -T <alias> <الأمر وسيطاً واحداً>\u200E",
                    sshArgv.SequenceEqual(new[]
                    {
                        "ssh.exe", "-F", "C:\\Users\\x y\\.ssh\\ralvarex-support\\config", "-o", "BatchMode=yes",
                        "-o", "ConnectTimeout=30", "-n", "-T", "alm-0123abcd", remote
                    }),
                    string.Join(" ‖ ", sshArgv));

                // ExeOk must accept literal paths with spaces, a tilde and an upper-case EXE. It
                // must reject environment variables, $, quotes, UNC, other extensions, backticks,
                // &, relative names, doubled backslashes and parentheses.
                Check("★ مسار المساعد هناك: حرفيٌّ فقط (لا %ProgramFiles% ولا $ ولا \" ولا UNC ولا امتدادٌ آخر — ولا قوسان)",
                    XferOperator.ExeOk("C:\\Program Files\\TorromexRemoteSupport\\Torromex.RemoteSupport.exe") &&
                    XferOperator.ExeOk("D:\\Ralvarex 365\\a~1\\Torromex.RemoteSupport.EXE") &&
                    new[]
                    {
                        "%ProgramFiles%\\a\\b.exe", "C:\\a$b\\c.exe", "C:\\a\"b\\c.exe", "\\\\srv\\s\\a.exe", "C:\\a\\b.bat",
                        "C:\\a\\`b.exe", "C:\\a&b\\c.exe", "a.exe", "C:\\a\\\\b.exe",
                        "D:\\Ralvarex (x86)\\a~1\\Torromex.RemoteSupport.EXE",
                        "C:\\Program Files (x86)\\TorromexRemoteSupport\\Torromex.RemoteSupport.exe"
                    }.All(p => !XferOperator.ExeOk(p)),
                    null);

                // PlantWitness runs inside the try, so the folder is removed even if it throws.
                PlantWitness(copy, t, ct);
            }
            finally
            {
                // Any error during cleanup is swallowed so that a failed delete does not abort the
                // remaining self-test.
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }
}
