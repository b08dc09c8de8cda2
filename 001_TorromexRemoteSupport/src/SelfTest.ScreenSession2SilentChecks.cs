/*
 * Self-test scenarios for a simulated screen session and for how the host handles viewer silence.
 * Each session scenario builds a SessLink, drives it with Step, Run or RunUntilComplete while the
 * test advances Clock.T, and watches outgoing data through OnChunk or OnSent, decoding ops with
 * OpsOf. The resolution, screen-switch, secure-desktop, pause and resume checks all reuse one
 * link, `sized`, so each of them starts from the state the previous one left behind. The silence
 * checks send frames into a HostRig with Deliver and advance its clock with Silence, then read its
 * sink log. ReqText and ScreenRig build timestamped request text for a Rig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torromex.Screen;

namespace Torromex.RemoteSupport {
    internal static partial class SelfTest {
        /// <summary>
        /// Each block creates its own link or reuses one, runs it until complete, installs a
        /// callback and compares counts. A RunUntilComplete result above zero is read as success
        /// throughout.
        /// </summary>
        private static void ScreenSession2Checks() {
            // ذاكرة لقطاتٍ قريبة: العودة لمشهدٍ سبق إرساله تُعاد بعملياتٍ من الذاكرة لا بمربّعاتٍ مرسومة من جديد.
            Console.WriteLine("F193 ذاكرة المربّعات");
            // Two different desktops from the same generator (seeds 21 and 22), so that returning
            // to close1 later brings back content that has already been sent.
            int[] close1 = Desktop(640, 384, 21);
            int[] close2 = Desktop(640, 384, 22);
            SessLink rb = new SessLink(640, 384, close1, 1000, 50);
            rb.RunUntilComplete(20000);
            Array.Copy(close2, rb.Screen.Img, close2.Length);
            rb.RunUntilComplete(20000); // المربّعات التي فيها close2 ترسل وتسكن في ذاكرة المضيف
            List<int[]> backOps = new List<int[]>();
            // The callback is installed only after both scenes are delivered, so backOps holds
            // only the ops for the return to close1.
            rb.OnChunk = delegate(ChunkHeader h, byte[] body) { backOps.AddRange(OpsOf(body, 640, 384)); };
            Array.Copy(close1, rb.Screen.Img, close1.Length); // العودة للمشهد الأوّل
            long tBack = rb.RunUntilComplete(20000);
            // Ops whose first field is 2 are the ones the message reports as taken from memory.
            // Fresh ops are kind 1 with a nonzero fourth field, which leaves out the single-colour
            // case that the message exempts.
            int cachedOps = backOps.Count(o => o[0] == 2);
            int freshColour = backOps.Count(o => o[0] == 1 && o[3] != 0);
            Check("العودة لصورةٍ سابقة = عمليات «من الذاكرة» (" + cachedOps + ") ولا مربّعٌ مرسومٌ من جديد إلا اللون الواحد (" + freshColour + ")",
                tBack > 0 && cachedOps > 0 && freshColour == 0 && rb.Same(),
                "ta=" + tBack + " cached=" + cachedOps + " fresh=" + freshColour);

            // 5000 مربّعٍ تتغيّر، والعودة لصورةٍ محفوظة كل أربع جولات، حتى يلتفّ دوران الذاكرة.
            SessLink wrap = new SessLink(320, 192, Desktop(320, 192, 30), 1000, 20);
            // Finish the initial picture first, so that sentTiles counts only tiles from the
            // rounds below.
            wrap.RunUntilComplete(20000);
            Random wr = new Random(77);
            List<int[]> saved = new List<int[]>();
            int sentTiles = 0;
            int rounds = 0;
            wrap.OnChunk = delegate(ChunkHeader h, byte[] body) { sentTiles += OpsOf(body, 320, 192).Count(o => o[0] == 1 && o[3] != 0); };
            bool exact = true;
            // The loop stops at 5000 counted tiles or after 3000 rounds, whichever comes first;
            // `rounds++` makes the first round 1.
            while (sentTiles < 5000 && rounds++ < 3000) {
                // Restoring waits for a snapshot. Rounds 4 and 8 find saved empty and repaint
                // instead, and the first restore comes at round 12 after round 10 saves.
                if (rounds % 4 == 0 && saved.Count > 0) {
                    Array.Copy(saved[wr.Next(saved.Count)], wrap.Screen.Img, wrap.Screen.Img.Length);
                } else {
                    // Each repaint changes 1 to 15 regions. a, b and seed are declared inside the
                    // loop, so each Fill lambda sees its own values.
                    for (int n = 0, count = 1 + wr.Next(15); n < count; ++n) {
                        int a = wr.Next(0x1000000), b = wr.Next(0x1000000);
                        int seed = wr.Next();
                        Fill(wrap.Screen.Img, 320, wr.Next(15), (x, y) => (x * 31 + y * 17 + seed) % 7 < 3 ? a : b);
                    }
                }
                // Snapshots are cloned so that later repaints of Img do not change them.
                if (rounds % 10 == 0) saved.Add((int[])wrap.Screen.Img.Clone());
                // A negative result means the round did not complete. The loop then stops and the
                // check fails through exact.
                if (wrap.RunUntilComplete(20000) < 0) { exact = false; break; }
            }
            // Besides an identical picture, both ends must agree on Cache.Next after the cache
            // index has wrapped.
            Check("بعد " + sentTiles + " مربّعاً (" + rounds + " جولة، الدوران يلتفّ): الخانة التالية متطابقة عند الطرفين (" + wrap.S.Cache.Next + ")",
                sentTiles >= 5000 && exact && wrap.S.Cache.Next == wrap.Canvas.Cache.Next && wrap.Same(),
                wrap.S.Cache.Next + " vs " + wrap.Canvas.Cache.Next + " exact=" + exact);

            Console.WriteLine("F193 المربّع الحارّ على 20 ك.ب/ث");
            // hot: a tile that changes every 10 ms is sent at most once a quarter second.
            SessLink hot = new SessLink(640, 384, Desktop(640, 384, 23), 20, 200);
            // The link first completes the initial desktop, so hotSends counts only sends that
            // follow the video-like changes.
            hot.RunUntilComplete(60000);
            int hotSends = 0;
            hot.OnChunk = delegate(ChunkHeader h, byte[] body) {
                // Only ops whose second field is 22 are counted, the same number passed to Fill
                // for the hot region.
                hotSends += OpsOf(body, 640, 384).Count(o => o[1] == 22);
            };
            Random hr = new Random(5);
            // 10000 steps of 1 ms make 10 simulated seconds, with a repaint every 10 steps, which
            // is 1000 changes. A quarter-second cap allows about 40 sends, and the check accepts 5
            // to 42.
            for (int t = 0; t < 10000; ++t) {
                if (t % 10 == 0) {
                    int a = hr.Next(0x1000000), b = hr.Next(0x1000000);
                    Fill(hot.Screen.Img, 640, 22, (x, y) => ((x + y + t) & 4) != 0 ? a : b);
                }
                hot.Step(); hot.Clock.T += 1;
            }
            Check("مربّعٌ يتغيّر كل 10 أجزاء (فيديو) لا يُرسل أكثر من مرّةٍ كل ربع ثانية: " + hotSends + " في 10 ثوانٍ (الحدّ 42)",
                hotSends <= 42 && hotSends >= 5);

            // عملٌ يتغيّر وهو تحت الإرسال لا يُرمَّز وسيطاً، بل مرّةً واحدة بآخر حال.
            Console.WriteLine("F193 آخر حالٍ فقط (ث12)");
            // Same constructor values as the refine test below, so the link runs with the 5 and
            // 300 settings rather than 1000 and 50.
            SessLink lazy = new SessLink(640, 384, Desktop(640, 384, 24), 5, 300);
            lazy.RunUntilComplete(120000);
            int tOps = 0;
            // This counts ops with second field 50, the region repainted below, or second field 40
            // with a zero third field; at most 3 are allowed.
            lazy.OnChunk = delegate(ChunkHeader h, byte[] body) { tOps += OpsOf(body, 640, 384).Count(o => o[1] == 50 || (o[2] == 0 && o[1] == 40)); };
            int[] work = Desktop(640, 384, 25);
            // Copies the top 192 of 384 rows of desktop 25, half the screen, so the link has a
            // backlog to send while region 50 is repainted.
            for (int i = 0; i < 192; ++i) Array.Copy(work, i * 640, lazy.Screen.Img, i * 640, 640);
            lazy.Step(); lazy.Clock.T += 1;
            int final = 0;
            // 50 distinct colours, one every 2 ms. final keeps the last one, and lazy.Same() must
            // show that colour at the end.
            for (int v = 0; v < 50; ++v) { final = 0x10 + v * 0x050301; Fill(lazy.Screen.Img, 640, 50, (x, y) => final); lazy.Step(); lazy.Clock.T += 2; }
            long tl = lazy.RunUntilComplete(120000);
            Check("50 تغيّراً في مربّعٍ أثناء قطعٍ بطيئة ⇒ لا تُرمَّز الحالات الوسيطة: " + tOps + " عملية له، والنهاية بالضبط",
                tl > 0 && tOps <= 3 && lazy.Same(), "ops=" + tOps);

            // تغيّرٌ على الشاشة يوقف التوضيح الحالي ويُرسل هو أوّلاً.
            Console.WriteLine("F193 التوضيح يتوقّف لحظة ظهور متغيّر");
            SessLink rf = new SessLink(640, 384, Desktop(640, 384, 26), 5, 300);
            bool sawRefine = false; bool judged = false; bool okStop = false; int capAt = -1;
            // OnSent runs for each sent frame. It first records that a refinement frame was seen,
            // then judges one frame exactly once: the first one sent after the capture count
            // passes capAt.
            rf.OnSent = delegate(int inflight, int window, byte[] frame) {
                if (rf.S.LastRefined && capAt < 0) sawRefine = true;
                if (capAt >= 0 && !judged && rf.Screen.Captures > capAt) {
                    judged = true;
                    // The judged frame must not be a refinement and must carry an op for region 33
                    // or for 22 with a zero third field.
                    okStop = !rf.S.LastRefined && OpsOf(HostBody(frame), 640, 384).Any(o => o[1] == 33 || (o[2] == 0 && o[1] == 22));
                }
            };
            // Step until a refinement is observed, or 60 s of simulated time pass, before changing
            // the screen.
            while (!sawRefine && rf.Clock.T < 60000) { rf.Step(); rf.Clock.T += 1; }
            Fill(rf.Screen.Img, 640, 33, (x, y) => ((x * y) % 5 == 0) ? 0x111111 : 0xEEEEEE);
            // capAt is set after the Fill. The OnSent test `Captures > capAt` therefore waits for
            // a capture that sees the new content.
            capAt = rf.Screen.Captures;
            long tr = rf.RunUntilComplete(120000);
            Check("أثناء التوضيح: أوّل قطعةٍ بعد التقاط التغيّر تحمله هو لا التوضيح", sawRefine && judged && okStop && tr > 0,
                "refine=" + sawRefine + " judged=" + judged + " ok=" + okStop);

            // تغيّر الشاشة يولّد قطعاً تحمل أبعاداً جديدة.
            Console.WriteLine("F193 الأبعاد · الشاشة · السطح الآمن · الإيقاف · الجودة");
            SessLink sized = new SessLink(640, 384, Desktop(640, 384, 27), 1000, 50);
            sized.RunUntilComplete(20000);
            List<ChunkHeader> heads = new List<ChunkHeader>();
            sized.OnChunk = delegate(ChunkHeader h, byte[] body) { heads.Add(h); };
            // Width, height and image are replaced together, so the next capture sees a consistent
            // 500 by 300 frame.
            sized.Screen.W = 500; sized.Screen.H = 300; sized.Screen.Img = Desktop(500, 300, 28);
            long ts = sized.RunUntilComplete(20000);
            // Per the message, bit 1 of Flags marks a chunk that carries dimensions and resets.
            // The first chunk must have it and a width of 500, and both cache indexes must match
            // afterwards.
            Check("تغيّر الدقّة ⇒ أوّل قطعةٍ تحمل الأبعاد الجديدة والذاكرتان صُفّرتا معاً، ثم الصورة بالضبط",
                ts > 0 && heads.Count > 0 && (heads[0].Flags & 1) != 0 && heads[0].Width == 500 && sized.Same() && sized.S.Cache.Next == sized.Canvas.Cache.Next);
            heads.Clear();
            // Nothing in the picture changes here, so any flagged chunk after this call comes from
            // ForceReset.
            sized.S.ForceReset(); // تبديل الشاشة بدقّةٍ متطابقة لا ينكشف بتغيّر الأبعاد: التصفير دعوة لا حالة
            sized.Run(500);
            Check("تبديل الشاشة (الأبعاد نفسها) ⇒ تصفيرٌ يحمل الأبعاد", heads.Count > 0 && (heads[0].Flags & 1) != 0);

            // سطح الصلاحيات (UAC secure desktop) ⇒ بتّة «سطحٌ آمن» مع تصفير.
            heads.Clear();
            sized.Screen.Secure = true;
            sized.Run(500);
            // Masking with 5 requires bit 1 (reset) and bit 4 (secure desktop) to be set together.
            Check("سطح الصلاحيات أو القفل ⇒ بتّ «سطحٌ آمن» مع تصفير", heads.Count > 0 && (heads[0].Flags & 5) == 5);
            sized.Screen.Secure = false;
            // Clearing Secure and completing returns `sized` to a normal state before the pause
            // test.
            sized.RunUntilComplete(20000);

            // موقوفٌ مؤقّتاً: لا يُحسب ولا يرسل صوراً، فقط نبضاتٍ كي لا يقطع المساعد
            int opChunks = 0, beats = 0;
            // Chunks are split by OpCount: any ops means picture data, zero means a heartbeat.
            sized.OnChunk = delegate(ChunkHeader h, byte[] body) { if (h.OpCount > 0) ++opChunks; else ++beats; };
            sized.S.OnViewerState(new ViewerStateMsg { Paused = true, X = 65535, Y = 65535 });
            sized.Screen.Img = Desktop(500, 300, 29);
            // 3 s of pause. A heartbeat about once a second gives 3, and the check accepts 2 to 4.
            sized.Run(3000);
            Check("موقوفٌ مؤقّتاً ⇒ لا صورة، نبضاتٌ فقط (" + beats + ")",
                opChunks == 0 && beats >= 2 && beats <= 4);
            // A state message without Paused resumes the link, and the new desktop 29 must then
            // complete exactly.
            sized.S.OnViewerState(new ViewerStateMsg { X = 65535, Y = 65535 });
            Check("الاستئناف ⇒ تكتمل بالضبط", sized.RunUntilComplete(20000) > 0);

            // Quality "speed": the refinement stops at the chroma pass, so no pass 3 and never a completed frame.
            SessLink arc = new SessLink(640, 384, Desktop(640, 384, 31), 5, 300);
            // Quality 1 is applied before any run, so refinement never reaches pass 3.
            arc.S.OnViewerState(new ViewerStateMsg { Quality = 1, X = 65535, Y = 65535 });
            int exactOps = 0; bool everComplete = false;
            // Exact ops are kind 1 with third field 3. Flags bit 8 is the completed-frame marker
            // the message refers to.
            arc.OnChunk = delegate(ChunkHeader h, byte[] body) { exactOps += OpsOf(body, 640, 384).Count(o => o[0] == 1 && o[2] == 3); if ((h.Flags & 8) != 0) everComplete = true; };
            arc.Run(40000);
            Check("«أسرع»: التوضيح يقف عند د2 فلا د3 ولا «اكتملت»", exactOps == 0 && !everComplete, exactOps.ToString());

            // الإيقاع التكيّفي: السكون يُهدّئ والإدخال المحقون يُسرّع؛ «الربع» فوقهما.
            Console.WriteLine("F194 إيقاع الالتقاط: أهدأ والشاشة ساكنة (ت4) · أسرع بعد إدخالٍ حُقن (ت6) · و«الربع» فوقهما (ث20)");
            SessLink adapt = new SessLink(640, 384, Desktop(640, 384, 32), 1000, 20);
            adapt.RunUntilComplete(20000);
            adapt.Run(6000); // هدوء
            // After 6 s of stillness, both the idle delay and the capture interval must have
            // settled at 250 ms.
            bool quiet = adapt.S.IdleDelayMs == 250 && adapt.S.CaptureIntervalMs == 250;
            int base0 = adapt.Screen.Captures;
            int beats2 = 0; adapt.OnChunk = delegate(ChunkHeader h, byte[] body) { ++beats2; };
            adapt.Run(10000);
            // 10 s at one capture per 250 ms gives 40, and the check allows 38 to 41.
            int perTen = adapt.Screen.Captures - base0;
            Check("★ ت4: ساكنة 5 ثوانٍ ⇒ الالتقاط كل 250 جزءاً: " + perTen + " التقاطاً في 10 ثوانٍ (38–41؛ كان 100)، وإشارة الحياة باقية كل ثانية (" + beats2 + ")",
                quiet && perTen >= 38 && perTen <= 41 && beats2 >= 9 && beats2 <= 11);
            adapt.OnChunk = null;
            base0 = adapt.Screen.Captures;
            // 50 pointer moves, each followed by 200 ms, cover 10 s. At 100 ms per capture that is
            // about 100.
            for (int i = 0; i < 50; ++i) { adapt.S.OnPointer(100 + i, 50); adapt.Run(200); }
            int moving = adapt.Screen.Captures - base0;
            adapt.Run(6000); // هدوء مجدّداً
            bool calmAgain = adapt.S.IdleDelayMs == 250;
            base0 = adapt.Screen.Captures;
            // Only the local cursor position Cx changes here, with no viewer input, and it must
            // also bring the interval back to 100.
            for (int i = 0; i < 50; ++i) { adapt.Screen.Cx = 20 + i; adapt.Run(200); }
            int movingCustomer = adapt.Screen.Captures - base0;
            Check("ت4: فأرة المشغّل تتحرّك ⇒ يبقى كل 100 (" + moving + " في 10 ثوانٍ)، ثم يهدأ، وفأرة الزبون تتحرّك ⇒ يعود 100 (" + movingCustomer + ")",
                moving >= 95 && moving <= 101 && calmAgain && movingCustomer >= 93 && movingCustomer <= 101);
            adapt.Run(6000); // هدوء
            adapt.S.ExpectChange(); // إدخالٌ محقون هذا الجزء
            // ExpectChange must take effect at once: both values drop to 25 before any Run.
            bool fast = adapt.S.IdleDelayMs == 25 && adapt.S.CaptureIntervalMs == 25;
            int base1 = adapt.Screen.Captures;
            // 600 ms at 25 ms per capture gives 24, and the check allows 23 to 25. Afterwards
            // IdleDelayMs must be back at 100.
            adapt.Run(600);
            int captures = adapt.Screen.Captures - base1;
            Check("★ ت6: إدخالٌ حُقن ⇒ الالتقاط كل 25 مدّة 0.6 ثانية (" + captures + " التقاطاً؛ كان 6)، ثم يرجع 100",
                fast && captures >= 23 && captures <= 25 && adapt.S.IdleDelayMs == 100,
                "fast=" + fast + " after=" + adapt.S.IdleDelayMs);
            // الإسراع لا يكسر حدّ «الربع»: الالتقاط يُكلّف 40 مدّة ⇒ «الربع» يُمدّد الفترة لا الإسراع.
            SessLink floor = new SessLink(640, 384, Desktop(640, 384, 33), 1000, 20);
            // The link's clock is handed to the screen, so each capture costs 40 ms of simulated
            // time.
            floor.Screen.Clock = floor.Clock; floor.Screen.CostMs = 40;
            floor.RunUntilComplete(20000);
            floor.Run(2000); floor.S.ExpectChange();
            bool floorFast = floor.S.IdleDelayMs == 25;
            // Read right after ExpectChange. With a 40 ms cost the interval is 160 (4 × 40) rather
            // than 25, so 600 ms allows at most 3.75, hence at most 4 captures.
            int floorInterval = floor.S.CaptureIntervalMs;
            base1 = floor.Screen.Captures;
            floor.Run(600);
            Check("★ ث20: الإسراع لا يكسر «الربع»: الالتقاط يكلّف 40 ⇒ الفترة " + floorInterval + " لا 25، و" + (floor.Screen.Captures - base1) + " التقاطاتٍ في 0.6 ثانية (≤ 4)",
                floorFast && floorInterval == 160 && floor.Screen.Captures - base1 <= 4);

            Console.WriteLine("F194 عدّادات الجلسة (ت5)");
            SessLink cnt = new SessLink(640, 384, Desktop(640, 384, 34), 5, 300);
            // With a cost of 3 ms per capture, CaptureMsTotal must equal exactly 3 times Captures.
            cnt.Screen.Clock = cnt.Clock; cnt.Screen.CostMs = 3; // التكلفة تُغذّي مدّة الالتقاط
            long chg = 0, rfn = 0, keep = 0;
            // Each sent frame is put in one bucket. Frames with zero ops count as keep-alive
            // before LastRefined is checked, so a heartbeat is never counted as refinement.
            cnt.OnSent = delegate(int inflight, int window, byte[] fr) {
                byte cmd; byte[] b;
                ScreenFrames.TryRead(new MemoryStream(fr), 2097152, out cmd, out b);
                if (ChunkHeader.Read(new WireReader(b, 0, b.Length)).OpCount == 0) { keep += fr.Length; return; }
                if (cnt.S.LastRefined) { rfn += fr.Length; return; }
                chg += fr.Length;
            };
            long cTotal = cnt.RunUntilComplete(120000); cnt.Run(3500); // هدوءٌ حتى يُرسل جزء الحياة
            // The three buckets must match the session's own counters, and together they must
            // equal Bytes.
            Check("★ ت5: المتغيّر " + chg + " والتوضيح " + rfn + " وإشارات الحياة " + keep + " بايتاً = عدّادات الجلسة، ومجموعها كل ما أُرسل؛ والالتقاطات " + cnt.Screen.Captures + " وكلفتها 3 لكلٍّ",
                cTotal > 0 && chg > 0 && rfn > 0 && keep > 0
                    && cnt.S.BytesChange == chg && cnt.S.BytesRefine == rfn && cnt.S.BytesKeep == keep
                    && cnt.S.Bytes == chg + rfn + keep
                    && cnt.S.Captures == cnt.Screen.Captures && cnt.S.CaptureMsTotal == 3 * cnt.Screen.Captures,
                cnt.S.BytesChange + " " + cnt.S.BytesRefine + " " + cnt.S.BytesKeep + " | " + cnt.S.Bytes + " | " + cnt.S.Captures + " " + cnt.S.CaptureMsTotal);
        }

        private static void Deliver(HostRig r, byte[] frame) {
            // Wake is reset before sending so that an earlier signal cannot end the wait. The
            // WaitOne result is not checked, and Step runs even after the 3000 ms wait runs out.
            r.Core.Wake.Reset(); r.Send(frame); r.Core.Wake.WaitOne(3000); r.Core.Step();
        }
        /// <summary>
        /// Advances in 10 ms steps and stops before passing `to`. For example, from T=1000 with
        /// to=1025 it steps to 1010 and 1020 and then stops.
        /// </summary>
        private static void Silence(HostRig r, long to) { while (r.Clock.T + 10 <= to) { r.Clock.T += 10; r.Core.Step(); } }

        // صمت النافذة 5 ثوانٍ يرفع ما حقنّاه وهو مضغوط، مرّةً واحدة، ولا يمسّ غيره.
        private static void ScreenSilentChecks() {
            // Each scenario uses a fresh HostRig and ends it with End.
            Console.WriteLine("F194 ش4ب القلب: صمت النافذة 5 ثوانٍ يرفع كل مضغوط (ت9 · ث9) — مرّةً واحدة، ولا يمسّ ما لم نحقنه (ث10)");
            // Counts the release lines in the log under a lock on the Log list.
            Func<HostRig, int> lift = x => { lock (x.Log) return x.Log.Count(l => l == "viewer silent: released"); };
            // Parses the fourth space-separated field of an "M " line as hex and tests the given
            // bit.
            Func<string, uint, bool> moved = (l, flag) => l.StartsWith("M ") && (Convert.ToUInt32(l.Split(' ')[3], 16) & flag) != 0;
            HostRig r = new HostRig();
            Deliver(r, new ViewerStateMsg { Control = true }.Frame());
            r.Clock.T += 3000;
            // Time is counted from this message, not from session start, because 3 s passed before
            // it.
            Deliver(r, Batch(1, new[] { InputEvent.KeyOf(16, 42, true, false), InputEvent.Btn(1, true, 5, 5, 65535) }).Frame());
            long hints = r.Clock.T;
            bool pressed = r.Sink.Log.Count == 2 && r.Sink.Log[0] == "K 16 42 0" && r.Sink.Log[1].StartsWith("M ");
            // Stops 10 ms short of 5 s, one step before the release is due.
            Silence(r, hints + 5000 - 10);
            Check("★ ت9: صمت 4.99 ثانية ومفتاحٌ وزرٌّ مضغوطان ⇒ لا شيء بعد (العدّ من آخر رسالةٍ لا من أوّل الجلسة)", pressed && r.Sink.Log.Count == 2 && lift(r) == 0,
                string.Join(" | ", r.Sink.Log) + " lines=" + lift(r));
            Silence(r, hints + 5000); // الآن: صمت خمس ثوانٍ
            // The key is released before the button. Both entries follow the two press entries,
            // and one log line records the release.
            Check("★ ت9: عند 5 ثوانٍ يُرفع المفتاح ثم الزرّ — ما حقنّاه وحده — وسطرٌ واحد في السجلّ بلا مفتاحٍ ولا موضع (ث7)",
                r.Sink.Log.Count == 4 && r.Sink.Log[2] == "K 16 42 2" && moved(r.Sink.Log[3], 4) && lift(r) == 1,
                string.Join(" | ", r.Sink.Log) + " lines=" + lift(r));
            // 10 more seconds of silence must not release again or add a line.
            Silence(r, hints + 5000 + 10000); // صامتةٌ أكثر: لا يُعاد رفعٌ ولا سطر
            Check("★ ت9: عشر ثوانٍ صمتٍ أخرى ⇒ لا رفع ثانٍ ولا سطر ثانٍ (مرّةً واحدة)",
                r.Sink.Log.Count == 4 && lift(r) == 1, r.Sink.Log.Count + " lines=" + lift(r));
            // ضغطٌ جديد بعد رسالةٍ جديدة: العدّ من آخر رسالة
            Deliver(r, Batch(2, new[] { InputEvent.KeyOf(65, 30, true, false) }).Frame());
            long later = r.Clock.T;
            Silence(r, later + 5000 - 10);
            // before is read 10 ms before the deadline: the four earlier entries plus the new
            // press.
            int before = r.Sink.Log.Count;
            Silence(r, later + 5000);
            Check("★ ت9: ضغطٌ جديد بعد رسالةٍ جديدة ثم صمت ⇒ يُرفع هو أيضاً بعد 5 ثوانٍ من رسالته (القاعدة لا تُقفل بعد أوّل مرّة)",
                before == 5 && r.Sink.Log.Count == 6 && r.Sink.Log[4] == "K 65 30 0" && r.Sink.Log[5] == "K 65 30 2" && lift(r) == 2,
                string.Join(" | ", r.Sink.Log.Skip(4)) + " lines=" + lift(r));
            r.End();

            // نافذةٌ تؤكّد تسلّم القطع وحدها — لا نقر ولا حركة: التأكيد يكفيها لتبقى حيّة.
            HostRig e = new HostRig();
            Deliver(e, new ViewerStateMsg { Control = true }.Frame());
            Deliver(e, Batch(1, new[] { InputEvent.KeyOf(16, 42, true, false) }).Frame());
            long chunkStart = e.Clock.T;
            long acked = chunkStart, worst = 0; uint high = 0; int acks = 0;
            while (e.Clock.T < chunkStart + 10000) {
                e.Clock.T += 10; e.Core.Step();
                // DefaultIfEmpty(0u) keeps Max from throwing before any frame with key 85 exists.
                // The highest sequence seen is acknowledged.
                uint seq = e.Frames().Where(f => f.Key == 85).Select(f => BitConverter.ToUInt32(f.Value, 0)).DefaultIfEmpty(0u).Max();
                // worst is the longest gap between acks. The check needs worst × 4 ≤ 5000, meaning
                // gaps of at most 1250 ms and at least 9 acks in 10 s.
                if (seq > high) { high = seq; ++acks; worst = Math.Max(worst, e.Clock.T - acked); acked = e.Clock.T; Deliver(e, SmallMsg.Ack(seq)); }
            }
            Check("★ ت9: نافذةٌ تؤكّد القطع وحدها (لا نقر ولا حركة) 10 ثوانٍ والمفتاح مضغوط ⇒ لا رفع — أطول فجوةٍ بين تأكيدين " + worst + " جزءاً والحدّ 5000",
                e.Sink.Log.Count == 1 && lift(e) == 0 && acks >= 9 && worst * 4 <= 5000,
                "sink=" + e.Sink.Log.Count + " acks=" + acks + " gap=" + worst);
            e.End();

            // لا شيء مضغوط: الصمت لا يحقن شيئاً ولا يقطع الجلسة.
            HostRig p = new HostRig();
            Deliver(p, new ViewerStateMsg { Control = true }.Frame());
            // The check expects exactly the two sink entries this batch produces, and no more
            // after 12 s.
            Deliver(p, Batch(1, Keys(65, 30)).Frame());
            Silence(p, p.Clock.T + 12000);
            Check("★ ت9: لا شيء مضغوط وصمتٌ 12 ثانية ⇒ لا حقن ولا سطر في السجلّ، والجلسة باقية (ث10: لا يُرفع إلا ما حقنّاه)",
                p.Sink.Log.Count == 2 && lift(p) == 0 && !p.Core.Stopped, p.Sink.Log.Count + " lines=" + lift(p));
            p.End();

            // جهازٌ تجمّد ورسالة النافذة تنتظر: تُقرأ قبل الحكم.
            HostRig q = new HostRig();
            Deliver(q, new ViewerStateMsg { Control = true }.Frame());
            Deliver(q, Batch(1, new[] { InputEvent.KeyOf(16, 42, true, false) }).Frame());
            // The clock jumps 6 s without stepping. The next Deliver must read the waiting move
            // before silence is judged, so no release follows.
            q.Clock.T += 6000;
            Deliver(q, Batch(2, new[] { InputEvent.Move(7, 9) }).Frame());
            Check("★ ت9: جهازٌ تجمّد 6 ثوانٍ ورسالة النافذة تنتظر ⇒ تُقرأ قبل الحكم فلا رفع (النافذة لم تصمت)",
                q.Sink.Log.Count == 2 && q.Sink.Log[1].StartsWith("M ") && lift(q) == 0, string.Join(" | ", q.Sink.Log));
            q.End();
        }

        private static string ReqText(Rig r, string nonce, int ageSec, int v = 1, string extra = null) {
            // "at" is the rig's current time minus ageSec, so callers can make a request look a
            // given number of seconds old.
            Dictionary<string, object> req = new Dictionary<string, object> { { "v", v }, { "nonce", nonce }, { "at", Json.Iso(r.Ops.Now.AddSeconds(-ageSec)) } };
            if (extra != null) req["pad"] = extra;
            return Json.Write(req);
        }

        /// <summary>
        /// The text function receives the rig, so it can read the rig's own clock, as ReqText does,
        /// before the result is stored under P.ScreenReq.
        /// </summary>
        private static Rig ScreenRig(Func<Rig, string> text) {
            Rig rig = new Rig().Opened(true);
            rig.Ops.Files[P.ScreenReq] = text(rig);
            return rig;
        }
    }
}
