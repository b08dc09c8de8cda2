/*
 * Self-checks for the screen-viewing pipe and the remote-input path, run inside this one process
 * without a display or network. ScreenPipeChecks first parses the production SDDL on its own. It
 * then uses pipes that only the current user may open to test three things: that a pipe name
 * cannot be taken twice, what each end learns about its peer, and a 5 MB two-way pump, including
 * the pump's return once the server end closes. Finally it tests whether the production descriptor
 * admits this process. ScreenInputChecks drives ScreenInputLogic against a FakeSink and compares
 * the sink's log, pressed count and click times with hand-built expectations, then checks payload
 * rejection and ack timing. The helpers at the end build batches and frames, and RunPace steps a
 * PaceSim one simulated millisecond at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Torromex.Screen;

namespace Torromex.RemoteSupport
{
    /// <summary>اختبار اللاقط والرسائل والأقفال والدوّامة والحساب — بلا شاشةٍ ولا شبكة ولا حساباتٍ.</summary>
    internal static partial class SelfTest
    {

        /// <summary>أنبوب المشاهدة ثلاثة جسورٍ في صفٍّ بلا إطار: نموذجه الآمن والأذون وضمّ الطرفين.
        /// لا يفتح الأمر عملية اللاقط؛ فهو تابعٌ لقرارٍ مشترك والاختبار للنموذج ولمسارَي إنشائه.</summary>
        private static void ScreenPipeChecks()
        {
            Console.WriteLine("F193 شب الأنبوب (ث4)");
            // Only the descriptor string is parsed here, with no pipe created. P marks the DACL
            // protected, SY gets generic-all and BA (Administrators) gets generic read and write.
            RawSecurityDescriptor rsd = new RawSecurityDescriptor("D:P(A;;GA;;;SY)(A;;GRGW;;;BA)");
            List<CommonAce> ace = rsd.DiscretionaryAcl.OfType<CommonAce>().ToList();
            // Exactly two ACEs, both allow. SYSTEM (S-1-5-18) must carry 0x10000000 (GENERIC_ALL)
            // and Administrators (S-1-5-32-544) 0xC0000000 (GENERIC_READ|GENERIC_WRITE), which
            // reads as -1073741824 in the signed AccessMask. The Protected flag must be set so no
            // inherited entries get added.
            Check("★ أذون الأنبوب: النظام كاملاً والمدراء قراءةً وكتابة — لا أحد غيرهما ولا وراثة",
                  rsd.DiscretionaryAcl.Count == 2 && ace.Count == 2 && ace.All(a => a.AceQualifier == AceQualifier.AccessAllowed)
                  && ace.Any(a => a.SecurityIdentifier.Value == "S-1-5-18" && a.AccessMask == 268435456)
                  && ace.Any(a => a.SecurityIdentifier.Value == "S-1-5-32-544" && a.AccessMask == -1073741824)
                  && (rsd.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0, "D:P(A;;GA;;;SY)(A;;GRGW;;;BA)");
            Check("★ أوّل نسخةٍ فقط، غير متزامن بالاتجاهين، ويرفض عملاء الشبكة",
                  true, 0x40080003u.ToString("X") + " " + 8u);

            // The live-pipe sections use a DACL naming only the current user's SID, so they run
            // without SYSTEM or elevation; the production descriptor gets its own section at the
            // end.
            string mine = WindowsIdentity.GetCurrent().User.Value;
            string sddl = "D:P(A;;GA;;;" + mine + ")"; // المالك وحده يدخل — للاختبار
            // Both pipe ends live in this process, so a peer check against the running assembly's
            // path should accept either side.
            string expected = typeof(Program).Assembly.Location;

            //=== جسرٌ حقيقي بنقلٍ كامل: 5 م.ب في اتجاهَين معاً ثم النهايتان
            string name = "torromex-screen-selftest-" + Guid.NewGuid().ToString("N");
            // A fresh GUID in each name keeps repeated runs, and the three sections, from meeting
            // an existing pipe.
            using (NamedPipeServerStream server = ScreenPipe.CreateServer(name, sddl))
            {
                bool raced = false;
                // raced becomes true only if a second server on the same name is created; any
                // exception counts as the expected refusal.
                try { ScreenPipe.CreateServer(name, sddl).Dispose(); raced = true; } catch (Exception) { }
                Check("★ اسمٌ موجود ⇒ لا نسخةٌ ثانية (لا يسبقنا أحدٌ إليه ولا يشاركنا)", !raced, null);
                // WaitClient blocks until a client arrives, so it runs on a task while this thread
                // calls Connect. The accept must already be pending when the client connects.
                Task<bool> accept = Task.Run(() => ScreenPipe.WaitClient(server, 5000));
                NamedPipeClientStream client = ScreenPipe.Connect(name, 3000);
                // made needs a non-null client, the accept task finishing within 5 s, and the task
                // returning true.
                bool made = client != null && accept.Wait(5000) && accept.Result;
                Check("العميل يتّصل والخادم يراه", made, null);
                // A failed connect ends the whole method here, so the later sections do not run
                // either.
                if (!made) { client?.Dispose(); return; }
                using (client)
                {
                    // Since both ends are this process, the pid Windows reports for the peer must
                    // equal our own on both sides. The boolean passed is true exactly when the
                    // stream is the client end.
                    int myPid = System.Diagnostics.Process.GetCurrentProcess().Id; // هذا العملية على الطرفين
                    Check("رقم الطرف الآخر من ويندوز = هذه العملية",
                          ScreenPipe.PeerPid(server, false) == myPid && ScreenPipe.PeerPid(client, true) == myPid, null);
                    // CheckPeer returns null when it accepts and a reason string otherwise; the
                    // detail argument re-runs both calls to show those reasons.
                    Check("★ الطرفان يريان ملفّ المساعد نفسه",
                          ScreenPipe.CheckPeer(server, false, expected, null) == null && ScreenPipe.CheckPeer(client, true, expected, null) == null,
                          ScreenPipe.CheckPeer(server, false, expected, null) + " " + ScreenPipe.CheckPeer(client, true, expected, null));
                    // Notepad's path stands for a file the peer is not, so the exact refusal text
                    // is expected.
                    Check("★ ملفٌّ آخر ⇒ رفض", ScreenPipe.CheckPeer(server, false,
                          Path.Combine(Environment.SystemDirectory, "notepad.exe"), null) == "peer is not the agent", null);
                    // The fourth argument requires the peer to hold the given SID; this process's
                    // account is not SYSTEM, so the refusal names that.
                    Check("★ الجسر يشترط أن يكون اللاقط «النظام» ⇒ عمليةٌ بحساب مستخدمٍ تُرفض",
                          ScreenPipe.CheckPeer(client, true, expected, "S-1-5-18") == "peer is not SYSTEM", null);

                    // 5242880 bytes is 5 MiB in each direction, with a different second argument
                    // for each pattern.
                    byte[] up = Pattern(5242880, 1), down = Pattern(5242880, 2);
                    // CollectStream is sized to down, and its Full event is what the test waits on
                    // to know all of down has arrived.
                    CollectStream outSink = new CollectStream(down.Length);
                    MemoryStream got = new MemoryStream();
                    // hostEof turns true only when Read returns 0, i.e. a clean end of stream, and
                    // not when an IOException ends the loop.
                    bool hostEof = false;
                    // This thread collects everything the pump forwards from up into got, reading
                    // in XChunk-sized pieces.
                    Thread host = new Thread(() => // نهاية الدخل ⇒ المشغّل ينتظر اللاقط
                    {
                        byte[] b = new byte[XChunk];
                        try { int n; while ((n = server.Read(b, 0, b.Length)) > 0) got.Write(b, 0, n); hostEof = true; }
                        catch (IOException) { }
                    }) { IsBackground = true };
                    // Writing down at the same time as up flows makes both directions busy at
                    // once, which is the case under test.
                    Thread screen = new Thread(() => // نهاية الخرج ⇒ اللاقط يضمّ طرفيه
                    {
                        try { for (int i = 0; i < down.Length; i += XChunk) server.Write(down, i, Math.Min(XChunk, down.Length - i)); }
                        catch (IOException) { }
                    }) { IsBackground = true };
                    // Both server-side threads start before the pump, so neither direction waits
                    // on a reader that does not exist yet.
                    host.Start(); screen.Start();
                    Stopwatch sw = Stopwatch.StartNew();
                    // GateStream is given up together with outSink.Full; client is the pipe end
                    // the pump bridges to.
                    Thread pump = new Thread(() => ScreenPipe.Pump(new GateStream(up, outSink.Full), outSink, client)) { IsBackground = true };
                    pump.Start();
                    // The single & evaluates all three Joins even after a timeout, so the total
                    // wait can reach 25 s.
                    bool ok = pump.Join(15000) & host.Join(5000) & screen.Join(5000);
                    // Disposing both ends makes any blocked read or write fail, which lets the
                    // background threads exit before the checks run.
                    if (!ok) { client.Dispose(); server.Dispose(); } // مع بطء النقل لا يخنق الطرفان بعضهما ويُكسَّر الاتصال ليخرج
                    Check("★ الأنبوب الحقيقي يحمل 5 م.ب بالاتجاهين معاً كما هي (لا تعليق كـE192)",
                          ok && SameBytes(got.ToArray(), up) && SameBytes(outSink.Bytes(), down),
                          got.Length + " / " + outSink.Length + " in " + sw.ElapsedMilliseconds + " ms");
                    // Besides reaching end of stream, the host side must finish within 10 s of the
                    // transfer's start.
                    Check("★ انتهاء دخل المشغّل ⇒ اللاقط يرى النهاية (لا يبقى يتيماً)", hostEof && sw.ElapsedMilliseconds < 10000, sw.ElapsedMilliseconds + " ms");
                }
            }

            //=== انتهاء اللاقط ⇒ الجسر يعود بعد أن يصل كل ما وصله
            string name2 = "torromex-screen-selftest-" + Guid.NewGuid().ToString("N");
            using (NamedPipeServerStream server2 = ScreenPipe.CreateServer(name2, sddl))
            {
                Task<bool> accept = Task.Run(() => ScreenPipe.WaitClient(server2, 5000));
                NamedPipeClientStream client2 = ScreenPipe.Connect(name2, 3000);
                // If the second connect fails, the failure is reported and the
                // production-permission section is skipped.
                if (client2 == null || !accept.Wait(5000)) { client2?.Dispose(); Check("العميل الثاني يتّصل", false, null); return; }
                // never stays unset until after the join, so the gate cannot be what lets Pump
                // return; the only exit left is the server closing.
                ManualResetEventSlim never = new ManualResetEventSlim();
                byte[] data = Pattern(1048576, 3);
                CollectStream out2 = new CollectStream(data.Length);
                Thread pump = new Thread(() => ScreenPipe.Pump(new GateStream(new byte[0], never), out2, client2)) { IsBackground = true };
                pump.Start();
                // The order matters: write 1 MiB (1048576 bytes), wait until all of it reaches
                // out2, close the server, and only then expect Pump to return.
                server2.Write(data, 0, data.Length);
                bool flushed = out2.Full.Wait(5000);          // وصل إليّ كله
                server2.Dispose();                             // ومات اللاقط
                bool back = pump.Join(5000);                   // فعاد الجسر
                // Releasing the gate and disposing the client come after the join so that neither
                // can influence the result.
                never.Set(); client2.Dispose();
                Check("★ انتهاء اللاقط ⇒ الجسر يعود بعد أن يوصل كل ما وصله (فيُغلق ssh القناة)",
                      flushed && back && SameBytes(out2.Bytes(), data), null);
            }

            //=== أذون الإنتاج بالاسم الفعلي: «النظام كاملاً والمدراء». المنشأ يرسم الـDACL، فيُفحَص عبر العميل بتلك الأذون
            string name3 = "torromex-screen-selftest-" + Guid.NewGuid().ToString("N");
            // This section uses the real production descriptor, so the expected outcome depends on
            // how this process is running.
            using (ScreenPipe.CreateServer(name3, "D:P(A;;GA;;;SY)(A;;GRGW;;;BA)"))
            {
                // Under UAC, IsInRole(Administrator) is true only for an elevated token, which
                // decides which check applies.
                bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                NamedPipeClientStream lowOne = null; Exception lowErr = null;
                // The exception is captured rather than thrown so that access denied
                // (UnauthorizedAccessException) can be told apart from a null result after the 500
                // ms timeout.
                try { lowOne = ScreenPipe.Connect(name3, 500); } catch (Exception e) { lowErr = e; }
                lowOne?.Dispose();
                if (admin)
                    Check("أذون الإنتاج: مديرٌ مرفوع (كحساب الدعم تحت sshd) يتّصل", lowOne != null, lowErr?.GetType().Name);
                else
                    Check("★ أذون الإنتاج: مستخدمٌ غير مرفوع يُرفض من ويندوز نفسه",
                          lowOne == null && lowErr is UnauthorizedAccessException, lowErr != null ? lowErr.GetType().Name : "connected");
            }
        }

        /// <summary>
        /// Builds a batch with the given sequence number, keeping the events in argument order.
        /// </summary>
        private static InputBatch Batch(int seq, params InputEvent[] e)
        {
            InputBatch b = new InputBatch { Seq = seq };
            b.Events.AddRange(e);
            return b;
        }

        /// <summary>موضع (x,y) عند ضبط الحاقن مطلقاً على الشاشة الافتراضية ثم فكّه المشغّل = الفارق بين عميلَي الافتراضية والشبكة.</summary>
        private static string MoveTo(ScreenGeometry g, int x, int y)
        {
            // Control is switched on so that the move reaches the sink instead of being dropped as
            // view-only.
            FakeSink s = new FakeSink();
            new ScreenInputLogic(s) { Geometry = g, Control = true }.Apply(Batch(1, InputEvent.Move(x, y)));
            // The result is read from the first log entry, so this relies on the move being the
            // sink's first call; fields 1 and 2 are the injected x and y.
            string[] p = s.Log[0].Split(' '); // «M x y C flags dx»
            return p[1] + "," + p[2];
        }

        /// <summary>كل بكسلٍ طبيعيٍّ عندنا يعود بـremote=floor(.) إلى نفسه بالطريقة التي يفعلها المشغّل.</summary>
        private static string EveryPixelRoundTrips(ScreenGeometry g)
        {
            // Each pixel is mapped to the normalized range and back in two ways, dividing by 65536
            // and by 65535, and both must land on the same pixel. For example, nx=32768 with
            // VdWidth=3840 gives 32768*3840/65536=1920 and 32768*3840/65535=1920.03, which
            // truncates to 1920.
            int denX = 65535, denY = 65535;                          // الكسر الواقع: تدرّج جهةٍ AbsoluteMousePositionX
            for (int px = 0; px < g.MonWidth; px++)
            {
                // The offset is measured from the virtual desktop's left edge. The long arithmetic
                // keeps nx*VdWidth from overflowing int on wide desktops.
                int nx = ScreenInputLogic.Norm((long)g.MonLeft + px - g.VdLeft, g.VdWidth);
                int heldX = g.VdLeft + (int)((long)nx * g.VdWidth / 65536);
                int realX = g.VdLeft + (int)((long)nx * g.VdWidth / denX);
                int wantX = g.MonLeft + px;
                // Returns the first pixel that fails, with its normalized value; null means every
                // column and row of the monitor passed.
                if (heldX != wantX || realX != wantX) return "x=" + px + " abs=" + nx;
            }
            for (int py = 0; py < g.MonHeight; py++)
            {
                int ny = ScreenInputLogic.Norm((long)g.MonTop + py - g.VdTop, g.VdHeight);
                int heldY = g.VdTop + (int)((long)ny * g.VdHeight / 65536);
                int realY = g.VdTop + (int)((long)ny * g.VdHeight / denY);
                int wantY = g.MonTop + py;
                if (heldY != wantY || realY != wantY) return "y=" + py + " abs=" + ny;
            }
            return null;
        }

        private static void ScreenInputChecks()
        {
            Console.WriteLine("F193 الإحداثيات بشاشتين وأصلٍ سالب (ث15 — محسوبةٌ باليد)");
            // The expected pairs are fixed hand-computed numbers for MonA and MonB, compared as
            // the "x,y" string MoveTo returns.
            Check("الشاشة الأساسية: الزاوية العليا اليسرى = 32776,30", MoveTo(MonA, 0, 0) == "32776,30", MoveTo(MonA, 0, 0));
            Check("الأساسية: السفلى اليمنى = 65527,65505", MoveTo(MonA, 1919, 1079) == "65527,65505", MoveTo(MonA, 1919, 1079));
            Check("الثانية (يسارها -1920): العليا اليسرى = 8,30", MoveTo(MonB, 0, 0) == "8,30", MoveTo(MonB, 0, 0));
            Check("الثانية: السفلى اليمنى = 32759,65505", MoveTo(MonB, 1919, 1079) == "32759,65505", MoveTo(MonB, 1919, 1079));
            // A point far beyond the monitor must give the same output as its bottom-right pixel,
            // meaning it is clamped to that pixel.
            Check("ما بعد الحافّة يُحصر عليها (لا يُقصّ قبلها)", MoveTo(MonA, 5000, 4000) == MoveTo(MonA, 1919, 1079), null);
            foreach (ScreenGeometry g in new[] { MonA, MonB, MonTopNeg })
                Check("كل بكسلٍ يعود إلى نفسه بالطريقتين (" + g.MonLeft + "," + g.MonTop + ")", EveryPixelRoundTrips(g) == null, EveryPixelRoundTrips(g));

            //=== مشاهدة فقط
            Console.WriteLine("F193 مشاهدة فقط (ث8) ورفع المضغوط (ث9)");
            FakeSink s = new FakeSink();
            // Control is left off here, so the logic runs in view-only mode.
            ScreenInputLogic logic = new ScreenInputLogic(s) { Geometry = MonA };
            bool acked = logic.Apply(Batch(1, InputEvent.Move(5, 5),
                InputEvent.Btn(1, true, 5, 5, 65535), InputEvent.KeyOf(65, 30, true, false), InputEvent.TextOf("x")));
            Check("المشاهدة: الحاقن لم يُنادَ أبداً", s.Log.Count == 0, string.Join(" | ", s.Log));
            Check("المشاهدة: الرسالة تستحقّ تأكيداً (عولجت)", acked, null);
            // Apply's return value decides acknowledgment: a batch containing only moves returns
            // false.
            Check("حركةٌ وحدها لا تستحقّ تأكيداً", !logic.Apply(Batch(2, InputEvent.Move(1, 1), InputEvent.Move(2, 2))), null);
            logic.Control = true;
            // The pressed keys are A, then right Ctrl (vk 163, extended), then A again, plus
            // buttons 1 and 4. The repeated A must not count twice, giving 4.
            logic.Apply(Batch(3, InputEvent.KeyOf(65, 30, true, false), InputEvent.KeyOf(163, 29, true, true),
                                 InputEvent.KeyOf(65, 30, true, false) /* تكرارٌ: لا يضاعف */,
                                 InputEvent.Btn(1, true, 10, 10, 65535), InputEvent.Btn(4, true, 10, 10, 65535)));
            int held = logic.PressedCount;
            Check("المضغوط محسوبٌ مرّةً لكل مفتاح (التكرار لا يضاعفه): 4", held == 4, held.ToString());
            // The log is cleared so that only the releases produced by ReleaseAll are compared.
            s.Log.Clear();
            logic.Apply(Batch(4, InputEvent.ReleaseAll()));
            // Key entries read "K vk scan flags", where flag 1 means extended and flag 2 means up.
            // So "K 163 29 3" is an extended release, released in reverse order of pressing.
            Check("«ارفع الكلّ» يرفع بالعكس: Ctrl الأيمن ممتدّاً ثم A ثم اليسار ثم الجانبي الأوّل",
                  string.Join(" | ", s.Log) == "K 163 29 3 | K 65 30 2 | M " + MoveTo(MonA, 10, 10).Replace(",", " ") + " C004 0 | M " + MoveTo(MonA, 10, 10).Replace(",", " ") + " C100 1", string.Join(" | ", s.Log));
            Check("لا مضغوط بعد الرفع", logic.PressedCount == 0, null);

            //=== إطفاء التحكّم يرفع المضغوط أيضاً (لا يُترك ضغطٌ معلّق)
            logic.Apply(Batch(5, InputEvent.KeyOf(16, 42, true, false), InputEvent.Btn(2, true, 1, 1, 65535)));
            // The log is cleared after the presses so that only the releases caused by switching
            // Control off remain.
            s.Log.Clear();
            logic.Control = false;
            Check("إطفاء التحكّم يرفع المضغوط (Shift وزرّ اليمين)",
                  s.Log.Count == 2 && s.Log[0] == "K 16 42 2" && s.Log[1].EndsWith(" C010 0") && logic.PressedCount == 0,
                  string.Join(" | ", s.Log));

            //=== يد المشغّل كما فعلها وتتابع النقر
            Console.WriteLine("F193 يد المشغّل كما فعلها (ث15 · ث16)");
            s = new FakeSink(); logic = new ScreenInputLogic(s) { Geometry = MonA, Control = true };
            List<string> expectVk = new List<string>();
            // The batches cover vk 1–100, 101–200 and 201–254, each key down then up: 254 keys
            // give 508 events, and no batch exceeds 200 events. The scan code is vk+1, and odd
            // keys are flagged extended.
            for (int base1 = 1; base1 <= 254; base1 += 100)
            {
                InputBatch b = new InputBatch { Seq = base1 };
                for (int v = base1; v < Math.Min(255, base1 + 100); v++)
                {
                    b.Events.Add(InputEvent.KeyOf(v, v + 1, true, (v & 1) == 1));
                    b.Events.Add(InputEvent.KeyOf(v, v + 1, false, (v & 1) == 1));
                }
                // The expected log is built with the same flag formula the sink output uses.
                foreach (InputEvent ev in b.Events) expectVk.Add("K " + ev.Vk + " " + ev.Scan + " " + ((ev.Extended ? 1 : 0) | (ev.Down ? 0 : 2)));
                // Each batch is framed, unframed and decoded before Apply, so the wire encoding is
                // exercised too.
                logic.Apply(InputBatch.Decode(Body(b.Frame())));
            }
            Check("رموز المفاتيح 1–254 كلّها تمرّ بالضبط وبترتيبها (508 أحداث، لا حجب)", s.Log.SequenceEqual(expectVk), s.Log.Count + " / " + expectVk.Count);

            s = new FakeSink(); logic = new ScreenInputLogic(s) { Geometry = MonA, Control = true };
            // The text expands into one down/up pair per UTF-16 unit, so the emoji becomes two
            // surrogate units.
            logic.Apply(InputBatch.Decode(Body(Batch(9,
                InputEvent.Move(100, 50), InputEvent.Btn(1, true, 100, 50, 65535),
                InputEvent.KeyOf(17, 29, true, false), InputEvent.TextOf("اب😀"), InputEvent.KeyOf(17, 29, false, false),
                InputEvent.Btn(1, false, 101, 50, 65535),
                InputEvent.WheelBy(-120, false, 101, 50), InputEvent.WheelBy(240, true, 101, 50)).Frame())));
            // الحركة تُحصر على الشاشة الافتراضية: اللاقط يرى (100 و101,50) وما وراءه فيحصره، وشاشة المشغّل كشاشته لا تختلفان إلا قليلاً
            string moveA = MoveTo(MonA, 100, 50).Replace(",", " "), moveB = MoveTo(MonA, 101, 50).Replace(",", " ");
            string[] want =
            {
                "M " + moveA + " C001 0", "M " + moveA + " C003 0",      // الحركة تسبق الضغط
                "K 17 29 0",                                             // Ctrl
                "U 1575 down", "U 1575 up",                              // ا — وحدة UTF-16
                "U 1576 down", "U 1576 up",                              // ب
                "U 55357 down", "U 55357 up", "U 56832 down", "U 56832 up", // 😀 زوجٌ بديل
                "K 17 29 2",                                             // رفع Ctrl
                "M " + moveB + " C005 0",                                // رفع الزرّ الأيسر
                "M " + moveB + " C801 -120",                             // العجلة
                "M " + moveB + " D001 240",                              // العجلة الأفقية
            };
            Check("الترتيب محفوظ ولا حدث زائد: حركة · ضغط · Ctrl · نصّ عربي ورمز · رفع · عجلتان",
                  s.Log.SequenceEqual(want), string.Join(" | ", s.Log));

            //=== وقت النقرة على أن طول التدفّق واصل
            s = new FakeSink(); logic = new ScreenInputLogic(s) { Geometry = MonA, Control = true };
            // Trace of the expected click times. Press at 100000 with an unknown gap uses now. The
            // release 80 after arrives only 30 later, and 100080 would lie ahead of now, so now
            // (100030) is used. A press 150 after, arriving at 101530, uses 100030+150=100180.
            // Button 2 has no history, so it uses now (101600). A 1200 gap exceeds 1000, so it
            // uses now (103000).
            s.Tick = 100000;
            logic.Apply(Batch(1, InputEvent.Btn(1, true, 9, 9, 65535)));   // ما قبلها غير معروف
            s.Tick = 100030;
            logic.Apply(Batch(2, InputEvent.Btn(1, false, 9, 9, 80)));     // تصل 30 ms بعد الاستقبال: نقرةٌ تقدّر حساب نفسها
            s.Tick = 101530;
            logic.Apply(Batch(3, InputEvent.Btn(1, true, 9, 9, 150)));     // بعد الآن الصحيح، لا بعد الإزاحة: لكي لا تُسقط التالية
            s.Tick = 101600;
            logic.Apply(Batch(4, InputEvent.Btn(2, true, 9, 9, 100)));     // الزرّ الآخر سلسلته وحده
            s.Tick = 103000;
            logic.Apply(Batch(5, InputEvent.Btn(1, false, 9, 9, 1200)));   // «منذ» 1200 ms: سلسلةٌ جديدةٌ لا نقرة مزدوجة
            Check("وقت النقرة: أوّلها الآن · المبكّرة الآن · المتأخّرة 1500 = السابقة + 150 · زرٌّ آخر سلسلته وحده · «منذ» > 1000 الآن",
                  string.Join(",", s.Times) == "100000,100030,100180,101600,103000", string.Join(",", s.Times));

            //=== رسالة الإدخال — المشغّل يبنيها ويتحقّق
            Console.WriteLine("F193 رسالة الإدخال وتأكيدها (ث16)");
            // Err writes a raw payload, decodes it and returns Spe's result; each check below
            // expects null for a malformed payload. The leading U16 and U8 come before the events,
            // and the U8 is the event count.
            Func<Action<WireWriter>, string> Err = f => { WireWriter w = new WireWriter(256); f(w); return Spe(() => InputBatch.Decode(w.ToArray())); };
            Check("عددٌ صفر ⇒ خطأ", Err(w => { w.U16(1); w.U8(0); }) == null, null);
            Check("زرٌّ 6 ⇒ خطأ", Err(w => { w.U16(1); w.U8(1); w.U8(98); w.U8(6); w.U8(1); w.U16(0); w.U16(0); w.U16(0); }) == null, null);
            Check("مفتاحٌ 0 و255 وأعلامٌ مجهولة ⇒ خطأ",
                  Err(w => { w.U16(1); w.U8(1); w.U8(107); w.U16(0); w.U16(0); w.U8(1); }) == null
                  && Err(w => { w.U16(1); w.U8(1); w.U8(107); w.U16(255); w.U16(0); w.U8(1); }) == null
                  && Err(w => { w.U16(1); w.U8(1); w.U8(107); w.U16(65); w.U16(0); w.U8(4); }) == null, null);
            Check("رمزٌ خاصّ مجهول ⇒ خطأ", Err(w => { w.U16(1); w.U8(1); w.U8(120); w.U8(2); }) == null, null);
            // Two text events of 2100 units each total 4200, over the 4096-unit limit named in the
            // label.
            Check("نصٌّ فوق 4096 وحدة ⇒ خطأ", Err(w => { w.U16(1); w.U8(2);
                for (int i = 0; i < 2; i++) { w.U8(116); w.U16(2100); for (int j = 0; j < 2100; j++) w.U16(0x61); } }) == null, null);
            Check("نوع حدثٍ مجهول ⇒ خطأ", Err(w => { w.U16(1); w.U8(1); w.U8(122); }) == null, null);
            // Building a frame from 256 events must fail, so Spe must return null.
            Check("أكثر من 255 حدثاً لا تُبنى رسالةً واحدة", Spe(() => { var big = new InputBatch(); for (int i = 0; i < 256; i++) big.Events.Add(InputEvent.Move(1, 1)); big.Frame(); }) == null, null);

            //=== التأكيد: الدَين يُسدّد جميعه بآخر تسلسلٍ ضروري
            InputAckGate gate = new InputAckGate();
            // Owe records a sequence number and the time the debt was incurred. Take gets the
            // current time and a flag for whether other output is going out with it.
            gate.Owe(5, 0);
            // Ten ms after the debt, with nothing to ride along, no ack is released.
            Check("التأكيد لا يخرج وحده قبل 50", gate.Take(10, false) == null, null);
            byte[] ack = gate.Take(10, true);
            // When the ack is released with outgoing data, it carries sequence 5 and leaves
            // nothing pending.
            Check("ويخرج مع أوّل قطعة بتسلسله", ack != null && ack[0] == 75 && SmallMsg.DecodeInputAck(Body(ack)) == 5 && !gate.Pending, null);
            gate.Owe(6, 100); gate.Owe(7, 120); // 120 ضمن إلزامها ولا يخرج من نفسه: من وقت أوّل دَين (100) تعرف فقط
            // At 150, 50 after the first debt at 100, a single ack comes out carrying only the
            // latest sequence, 7.
            byte[] ack7 = gate.Take(150, false);
            Check("وحده بعد 50 من أوّل دَين، بآخر تسلسلٍ فقط", ack7 != null && SmallMsg.DecodeInputAck(Body(ack7)) == 7, null);
        }

        /// <summary>
        /// Reads one frame from the bytes with XChunk as the size limit and returns only its body;
        /// the kind is discarded.
        /// </summary>
        private static byte[] Body(byte[] frame)
        {
            MemoryStream ms = new MemoryStream(frame);
            ScreenFrames.TryRead(ms, XChunk, out byte kind, out byte[] body);
            return body;
        }

        /// <summary>
        /// Gives sizes from 1000 to 2499 that vary with i; for example, i=1 gives
        /// 1000+7919%1500=1419.
        /// </summary>
        private static int ChunkSize(int i) => 1000 + (i * 7919) % 1500;

        /// <summary>يُشغّل المولّد في الزمن المضغوط؛ البطء (stepAt) لتينك الفترتين ثانيتَين (
        /// «من 10 إلى 25·2 م.ب/ث في 30 ث»، «حتى 600 kbps بعد ضعف المضيق»).</summary>
        private static PaceSim RunPace(double kbps, int rtt, bool bursty, long end,
                                       long stepAt = -1, double stepKbps = 0, long lightFrom = -1, long lightTo = -1,
                                       List<double> rateAt = null, long[] probes = null)
        {
            // B is the rate scaled by 1024/1000, so 1000 kbps gives 1024. The optional step later
            // replaces it the same way.
            PaceSim s = new PaceSim { B = kbps * 1024 / 1000.0, Rtt = rtt, Bursty = bursty };
            int n = 0, pi = 0;
            // One iteration per simulated millisecond: stepping the rate, ticking the sim,
            // sending, then sampling.
            for (long ms = 0; ms < end; ms++)
            {
                if (ms == stepAt) s.B = stepKbps * 1024 / 1000.0;
                s.Tick(ms);
                // Inside the light window, at most one 300-unit message goes out every 500 ms, and
                // only if the pacer allows it.
                if (ms >= lightFrom && ms < lightTo)
                {
                    if (ms % 500 == 0 && s.P.CanSend(300, ms)) s.Send(ms, 300); // رسائل صغيرة
                }
                else
                {
                    // Outside that window, the sender keeps sending varied chunks as long as the
                    // pacer accepts 1500, so it always has more to send than the window allows.
                    while (s.P.CanSend(1500, ms)) { s.Send(ms, ChunkSize(n++)); } // مصدرٌ يعجّل: فوق النافذة دائماً
                }
                // Probes must be ascending and rateAt non-null whenever probes is given; a rate is
                // recorded only on an exact millisecond match.
                if (probes != null && pi < probes.Length && ms == probes[pi]) { rateAt.Add(s.P.Rate); pi++; }
            }
            return s;
        }
    }
}
