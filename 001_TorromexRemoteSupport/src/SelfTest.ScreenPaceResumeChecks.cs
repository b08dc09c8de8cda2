/*
 * Self-test checks for the screen sender's pacer and for resuming a picture after a reconnect,
 * each reporting through Check with an Arabic label, a pass condition and sometimes a detail
 * string. ScreenPaceChecks drives RunPace over grids of line speeds, cycle times and burstiness,
 * then drives a sample link and a bare ScreenPacer. ScreenResumeChecks round-trips and corrupts
 * the `R` message, then replays the shop screen through AfterCut under different disconnect
 * scenarios. AfterCut counts painted tiles with the same 64-pixel grid that TilesThatDiffer and
 * TilesShownAtKnownLevel use, so the sets can be compared directly. ResumeCanvasChecks covers the
 * viewer-side canvas seeding rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Torromex.Screen;

namespace Torromex.RemoteSupport
{
    internal static partial class SelfTest
    {
        /// <summary>
        /// Runs five pacer groups: steady lines, a fivefold capacity drop, a fivefold rise, a
        /// fast-start line and a quiet spell, followed by pacer-level checks against a shop screen.
        /// </summary>
        private static void ScreenPaceChecks()
        {
            Console.WriteLine("F193 الخطّ الوهمي — ثبات (ث12)");
            // 4 speeds × 4 cycle times × 2 burst modes give 32 steady-state cases, each judged
            // only on the 20–60 s window so start-up does not count.
            foreach (double kbps in new[] {5.0, 20.0, 100.0, 1000.0})
                foreach (int cap in new[] {2, 20, 200, 1500})
                    foreach (bool burst in new[] {false, true}) {
                        var delays = new List<double>();
                        // Event times run from 4999 to 59999 ms, one just before each whole second
                        // from 5 to 60, so the list gets a sample at every second.
                        var events = Enumerable.Range(5, 56).Select(s => (long)s * 1000 - 1).ToArray();
                        var P = RunPace(kbps, cap, burst, 60000, -1, 0, -1, -1, delays, events);
                        double dly = P.DelayP95(20000, 60000) / 1000.0;
                        // Achievable throughput is whichever is lower, the line rate or one
                        // mebibyte per cycle. For 1000 kbps with a 1500 ms cycle that is
                        // min(1,024,000, ≈699,051), so the cycle bound applies.
                        double actual = Math.Min(kbps * 1024.0, 1024.0 * 1024 * 1000 / cap);
                        // Bytes arriving over the 40 s window are divided by what the achievable
                        // rate could carry in 40 s; at least 70% must be used.
                        double used = P.BytesArrived(20000, 60000) / (actual * 40.0);
                        // The largest value collected in the list is taken as a ratio to the
                        // nominal line rate and may not exceed 1.5× the real line.
                        double estMax = delays.Max() / (kbps * 1024.0);
                        Check($"{kbps} ك.ب/ث · دورة {cap/1000.0} · {(burst ? "متكتّل" : "منتظم")}: الطابور {dly:0.00} ث · الاستغلال {used*100:0}% · أعلى تقدير {estMax:0.00}×",
                            dly <= 0.6 && used >= 0.7 && estMax <= 1.5);
                    }
            Console.WriteLine("F193 الخطّ الوهمي — هبوط السعة خمس مرّات عند 30 ث");
            foreach (double kbps in new[] {20.0, 100.0, 1000.0})
                foreach (int cap in new[] {20, 200, 1500}) {
                    // The header says capacity falls fivefold at 30 s. The queue peak from 30–45 s
                    // is only reported, while the 45–60 s maximum must stay within 1 s.
                    var P = RunPace(kbps, cap, false, 60000, 30000, kbps / 5.0, -1, -1, null, null);
                    double worst = P.DelayMax(45000, 60000) / 1000.0;
                    double peak = P.DelayMax(30000, 45000) / 1000.0;
                    Check($"{kbps} ⟵ {kbps/5} ك.ب/ث · دورة {cap/1000.0}: أعلى طابورٍ بعد 15 ث = {worst:0.00} ث (القمّة {peak:0.0}، القطع {P.P.Cuts})",
                        worst <= 1.0);
                }
            Console.WriteLine("F193 الخطّ الوهمي — صعود السعة خمس مرّات عند 30 ث");
            foreach (double kbps in new[] {5.0, 20.0, 100.0})
                foreach (int cap in new[] {20, 200, 1500}) {
                    var est = new List<double>();
                    // A single sample is taken at 45000 ms, 15 s after the fivefold rise, and
                    // compared with the new rate. The run ends at 45001 so the sample is inside
                    // it.
                    RunPace(kbps, cap, false, 45001, 30000, kbps * 5.0, -1, -1, est, new long[] {45000});
                    double ratio = est[0] / (kbps * 5.0 * 1024.0);
                    Check($"{kbps} ⟵ {kbps*5} ك.ب/ث · دورة {cap/1000.0}: التقدير بعد 15 ث = {ratio*100:0}% من الحقيقي",
                        ratio >= 0.6 && ratio <= 1.5);
                }
            Console.WriteLine("F193 الخطّ الوهمي — الانطلاق على خطٍّ سريع (شبكة المحلّ)");
            // Each pair is a speed in kbps and a cycle time in ms. The estimate must reach the
            // line rate within 3 s instead of staying near its starting value.
            foreach (int[] line in new[] {
                new[] {1000, 2}, new[] {1000, 20}, new[] {100, 20},
            }) {
                var est = new List<double>();
                RunPace(line[0], line[1], false, 3001, -1, 0, -1, -1, est, new long[] {3000});
                double ratio = est[0] / (line[0] * 1024.0);
                Check($"★ {line[0]} ك.ب/ث · دورة {line[1]/1000.0}: التقدير بعد 3 ثوانٍ = {ratio*100:0}% من الحقيقي (لا يبقى عند بداية الخطّ الضعيف)",
                    ratio >= 0.6 && ratio <= 1.5);
            }
            Console.WriteLine("F193 الخطّ الوهمي — الهدوء لا يُنزل التقدير");
            foreach (int cap in new[] {200, 1500}) {
                var est = new List<double>();
                // Samples are taken at 29999 and 50000, just before and at the end of a
                // 30000–50001 span. The second estimate must keep at least 80% of the first.
                RunPace(100, cap, false, 50001, -1, 0, 30000, 50001, est, new long[] {29999, 50000});
                Check($"100 ك.ب/ث · دورة {cap/1000.0}: بعد 20 ث هدوء التقدير {est[1]/est[0]*100:0}% مما كان", est[1] >= est[0] * 0.8);
            }
            Console.WriteLine("F194 ت1 — ما نُمسكه (توضيح · إشارة حياة) لا يُنزل التقدير");
            {
                // الشاشة كلّها على 5 ك.ب/ث ودورة 1.5 ث
                var sl = Shop.Link(Shop.Screen(Shop.Off0), 5, 1500);
                long done = sl.RunUntilComplete(120000);
                // 5120 is 5 kbps × 1024, so est is the pacer's rate as a fraction of the simulated
                // line.
                var est = sl.S.Pacer.Rate / 5120.0;
                Check($"★ شاشة المحل كلّها على 5 ك.ب/ث ودورة 1.5: التقدير عند التمام {est*100:0.0}% من الخطّ (الحدّ 60%؛ كان 31%)، والتمام بعد {done} جزءاً "
                      + $"(الحدّ 24000؛ كان 28794)", done > 0 && est >= 0.6 && est <= 1.5 && done <= 24000);
                var pacer = new ScreenPacer();
                // A fresh pacer has nothing in flight, so even a very large send is allowed.
                Check("البداية: لا شيء في الطريق ⇒ يُرسل مهما كبر الحجم", pacer.CanSend(4194304, 0));
                // After 4096 bytes go out, nothing more may be sent, not even one byte. This
                // matches the 4 KB minimum window named in the label.
                pacer.OnSend(1, 4096, 0, false);
                Check("النافذة الدنيا 4 ك.ب: ممتلئة ⇒ لا إرسال", !pacer.CanSend(1, 1));
                pacer.OnAck(1, 300);
                Check("التأكيد يفرغ الطريق", pacer.Inflight == 0 && pacer.CanSend(4194304, 301));
            }
        }

        // === استئناف الصورة بعد العودة ===
        // الشاشة من الاختبار الثاني (تغييرات صغيرة كصاحبة المحل) وانقطاع خفيف على رابطٍ هادئ
        // تُعيد التوضيح كاملاً إن لم يُطبّق الاستئناف؛ والتحقّق قطعةً قطعة: ما أُرسل قُبيل الانقطاع
        // لا يُرسل ثانيةً، وما لم يُرسل يُرسل (فلا تبطل عودة الحركة)
        private static ResumeRun AfterCut(int[] screen, int[] seed, int seedW, int seedH, double kbps,
            int rtt, long rAt, ResumeMsg say = null, Action<SessLink, int> each = null) {
            // The run object gets the link in L, so callers can inspect the session and canvas
            // after the run.
            var r = new ResumeRun();
            var L = r.L = Shop.Link(screen, kbps, rtt);
            ResumeMsg msg = null;
            // With a seed, the viewer canvas starts from a copy of the old picture. The message
            // (the caller's or one built from the seed) is framed and read back, so the host
            // decodes exactly what would cross the wire.
            if (seed != null) {
                L.Canvas.Seed((int[])seed.Clone(), seedW, seedH);
                ScreenFrames.TryRead(new System.IO.MemoryStream((say ?? ResumeMsg.Of(seed, seedW, seedH)).Frame()),
                    65536, out var t, out var b);
                msg = ResumeMsg.Decode(b);
            }
            var given = false;
            // 22 is the tile-column count for a 1366-pixel width: (1366 + 63) / 64. Tile indexes
            // are row × 22 + column, as in TilesThatDiffer.
            var tx = 22;
            var step = 0;
            // Runs before each simulation step. It first calls the caller's hook with a running
            // step number, then hands the decoded message to the host once, at the first step
            // whose clock is at or after rAt. A negative rAt means the message is never delivered
            // automatically.
            L.BeforeStep = () => { if (each != null) each(L, step++); if (!given && msg != null && rAt >= 0 && L.Clock.T >= rAt) { L.S.OnResume(msg); given = true; } };
            L.OnChunk = (hd, bo) => {
                // Only the first chunk is recorded: its time, whether flag bit 8 (complete) is
                // set, whether it carries no operations, and whether the canvas adopted its seed
                // at that point.
                if (r.First < 0) { r.First = L.Clock.T; r.FirstComplete = (hd.Flags & 8) != 0;
                    r.FirstEmpty = hd.OpCount == 0; r.Adopted = L.Canvas.Adopted; }
                var rc = L.Canvas.Rects;
                // Rects is a flat list of x, y, w, h quadruples, and every 64-pixel tile a rect
                // touches is marked painted. For example, x=100, y=70, w=40, h=10 covers columns
                // 1–2 in row 1, giving tiles 23 and 24.
                for (int o = 0; o + 3 < rc.Count; o += 4)
                    for (int ty = rc[o + 1] / 64; ty <= (rc[o + 1] + rc[o + 3] - 1) / 64; ty++)
                        for (int tx2 = rc[o] / 64; tx2 <= (rc[o] + rc[o + 2] - 1) / 64; tx2++)
                            r.Painted.Add(ty * tx + tx2);
            };
            // Exact holds the step count returned by RunUntilComplete.
            r.Exact = L.RunUntilComplete(120000); return r;
        }
        // المربّعات (64×64 س محاذيةً) التي يختلف محتواها بين صورتين
        private static HashSet<int> TilesThatDiffer(int[] a, int[] b, int w, int h) {
            // gx is the number of tile columns rounded up, so a partial right-edge column gets its
            // own index.
            var d = new HashSet<int>(); int gx = (w + 64 - 1) / 64;
            for (int i = 0; i < a.Length; i++) {
                if (a[i] == b[i]) continue;
                // Pixel i sits in row i / w, so its tile row is i / w / 64 and its tile column is
                // i % w / 64. For width 1366, pixel x=130, y=70 falls in tile 1 × 22 + 2 = 24.
                d.Add(i / w / 64 * gx + i % w / 64);
            }
            return d;
        }
        // عدد المربّعات التي يطابق ما يُعرض منها المصدرَ بإحدى الدرجات من 3 إلى 1
        private static int TilesShownAtKnownLevel(int[] shown, int[] src, int w, int h) {
            int gx = (w + 64 - 1) / 64;
            int gy = (h + 64 - 1) / 64;
            var n = 0;
            for (int t = 0; t < gx * gy; t++) {
                int tx = t % gx * 64, ty = t / gx * 64;
                // Edge tiles are clipped. At 1366 pixels wide the last column is only 22 pixels
                // (1366 − 21 × 64).
                int tw = Math.Min(64, w - tx), th = Math.Min(64, h - ty);
                // Levels are tried from 3 down to 1, and a tile counts once, at the first level
                // where every pixel matches what that level would display.
                for (int lv = 3; lv >= 1; lv--) {
                    bool ok = true;
                    for (int y = ty; y < ty + th && ok; y++) for (int x = tx; x < tx + tw; x++)
                        if (shown[y * w + x] != ScreenCodec.Display(ScreenCodec.Code(src[y * w + x], lv), lv)) { ok = false; break; }
                    if (ok) { n++; break; }
                }
            }
            return n;
        }
        private static void ScreenResumeChecks() {
            Console.WriteLine("F194 ش6 الاستئناف بالبصمات (ت3 · ث18 · ث11)");
            var src = Shop.Screen(Shop.Off0);
            // الترميز: يذهب ويعود في 2123 بايتاً
            var msg = ResumeMsg.Of(src, 1366, 768);
            // The framed body must be 2123 bytes. The corrupted variants below use lengths that
            // assume a six-byte header followed by eight bytes per hash in the decoded payload.
            var body = msg.Frame(); ScreenFrames.TryRead(new System.IO.MemoryStream(body), 65536, out var bt, out var raw);
            var d = ResumeMsg.Decode(raw);
            Check("★ `R` تذهب وتعود: الأبعاد و264 بصمة كما هي، في 2123 بايتاً",
                bt == 'R' && body.Length == 2123 && d.Width == 1366 && d.Height == 768
                && d.Hashes.SequenceEqual(msg.Hashes), body.Length.ToString());
            // رسائل معطوبة ⇒ خطأ البروتوكول وحده
            var cut = new byte[raw.Length - 1]; Buffer.BlockCopy(raw, 0, cut, 0, cut.Length);
            var more = new byte[raw.Length + 1]; Buffer.BlockCopy(raw, 0, more, 0, raw.Length);
            var fewer = (byte[])raw.Clone(); fewer[4] = 7; fewer[5] = 1;                 // عددٌ لا يطابق الأبعاد
            var zero = (byte[])raw.Clone(); zero[0] = 0; zero[1] = 0;                    // عرضٌ صفر
            var wide = (byte[])raw.Clone(); wide[0] = 1; wide[1] = 32;                   // عرضٌ فوق الحدّ
            var fewer263 = new byte[raw.Length - 8]; Buffer.BlockCopy(fewer, 0, fewer263, 0, fewer263.Length);
            var zero0 = new byte[] { 0, 0, 0, 3, 0, 0 };                                 // عددٌ من غير عرضٍ ولا ارتفاع، في طوله
            var wide129 = new byte[6 + 129 * 8]; wide129[0] = 1; wide129[1] = 32; wide129[2] = 64; wide129[4] = 129;
            Check("★ ث11: مقطوعة · زائدة بايتاً · عددٌ لا يطابق الأبعاد · عرضٌ صفر · عرضٌ فوق الحدّ · فارغة — "
                  + "والمتّسقة الطول منها — ⇒ خطأ البروتوكول وحده",
                Spe(() => ResumeMsg.Decode(cut)) == null && Spe(() => ResumeMsg.Decode(more)) == null
                && Spe(() => ResumeMsg.Decode(fewer)) == null && Spe(() => ResumeMsg.Decode(zero)) == null
                && Spe(() => ResumeMsg.Decode(wide)) == null && Spe(() => ResumeMsg.Decode(new byte[0])) == null
                && Spe(() => ResumeMsg.Decode(fewer263)) == null && Spe(() => ResumeMsg.Decode(zero0)) == null
                && Spe(() => ResumeMsg.Decode(wide129)) == null);
            // Fits must accept 7680×4320 and reject 8192×4096. Of must return null when the pixel
            // array is missing or its length does not equal width × height (10 ≠ 5 × 3).
            Check("الحدّ: 8K (8160 مربّعاً) توصف في رسالةٍ واحدة وما فوق 8191 لا يُبصم (فتُرسل كاملةً "
                  + "كما كانت)؛ وبكسلاتٌ لا تطابق الأبعاد ⇒ لا بصمات",
                ResumeMsg.Fits(7680, 4320) && !ResumeMsg.Fits(8192, 4096)
                && ResumeMsg.Of(new int[10], 5, 3) == null && ResumeMsg.Of(null, 5, 3) == null);
            // درجة ما يُعرض من الصورة — مربّعٌ مصدره كذا ثمّ اصفرّ ثمّ إلى النصف ثمّ فُقد
            var b64 = Noise(64, 64, 21);
            Func<int, int[]> show = lv => b64.Select(p => ScreenCodec.Display(ScreenCodec.Code(p, lv), lv)).ToArray();
            Func<int[], long> bhash = px => ScreenCodec.Hash(px, 64, 0, 0, 64, 64, 3);
            var stmp = new int[4096];
            // lvOf hashes a 64×64 picture and asks ShownLevel which level of the noise tile it is
            // displaying, with −1 meaning no level matches.
            Func<int[], int> lvOf = px => ScreenCodec.ShownLevel(b64, 64, 0, 0, 64, 64, bhash(px), stmp);
            var q1 = show(1); var hal = new int[4096];
            // hal keeps the level-1 image at half resolution by copying the even-row, even-column
            // pixel across each 2×2 block. For example, index 65 (row 1, column 1) takes q1[0].
            for (int dy = 0; dy < 4096; dy++) hal[dy] = q1[(dy / 64 & ~1) * 64 + (dy % 64 & ~1)];
            Check("★ ث18: درجة ما يُعرض — المصدر نفسه 3 · ما يُعرض منه د2: 2 · د1: 1 · صورةٌ بنصف الدقّة (د0) أو مربّعٌ آخر: لا مطابقة",
                lvOf(b64) == 3 && lvOf(show(2)) == 2 && lvOf(q1) == 1 && lvOf(hal) == -1
                && lvOf(Noise(64, 64, 22)) == -1, $"{lvOf(b64)} {lvOf(show(2))} {lvOf(q1)} {lvOf(hal)}");
            // التئام المربّعات المُبقاة عند الأب — بيانات الشاشة من الاختبار الثاني
            var r1 = AfterCut(src, src, 1366, 768, 5, 1500, 0);
            var r2 = AfterCut(src, src, 1366, 768, 20, 300, 0);
            Check("★ ت3: شاشةٌ لم تتغيّر و`R` عند المضيف قبل أوّل خطوة ⇒ أوّل قطعةٍ: الأبعاد بلا عمليةٍ واحدة "
                  + "وبتّ «اكتملت»، والنافذة اعتمدت صورتها، و264 مربّعاً أُبقيت",
                r1.First >= 0 && r1.FirstEmpty && r1.FirstComplete && r1.Adopted
                && r1.L.S.Resumed == 264 && r1.Painted.Count == 0 && r1.L.Same(), "resumed=" + r1.L.S.Resumed + " painted=" + r1.Painted.Count);
            Check("★ ت3: فتكتمل واضحةً بعد " + r1.Exact + " جزءاً على 5 ك.ب/ث (≤ 800؛ كانت 17244) و"
                  + r2.Exact + " على 20 (≤ 200؛ كانت 4050)، وبايتات الصورة " + r1.L.S.BytesChange
                  + " + " + r1.L.S.BytesRefine + " (صفر؛ كانت 59 ك.ب)",
                r1.Exact > 0 && r1.Exact <= 800 && r2.Exact > 0 && r2.Exact <= 200
                && r1.L.S.BytesChange == 0 && r1.L.S.BytesRefine == 0);
            // انقطاع وتغيّر خلاله: تلك التي كُتبت فيها خمس كلماتٍ بين الانقطاعين تُرسل هي وحدها
            // بلا زيادةٍ ولا نقص، والصورة = المصدر بالضبط
            var scr2 = (int[])src.Clone(); int[][] words = { new[] { 503, 730 }, new[] { 600, 26 }, new[] { 60, 300 }, new[] { 500, 240 }, new[] { 900, 500 } };
            for (int wn = 0; wn < words.Length; wn++)
                for (int ch = 0; ch < 6; ch++)
                    Shop.Glyph(scr2, 1366, words[wn][0] + ch * 8, words[wn][1], wn * 3 + ch, 0xB91C1C, 0xFFFFFF);
            var tsrc = TilesThatDiffer(src, scr2, 1366, 768);
            // The viewer still holds the pre-cut picture (src) while the host now shows scr2. Only
            // the changed tiles may be painted, and every other tile counts as resumed.
            var r3 = AfterCut(scr2, src, 1366, 768, 5, 1500, 0);
            Check("★ ث18: كُتبت خمس كلماتٍ أثناء الانقطاع (" + tsrc.Count + " مربّعات) ⇒ تُرسل هي وحدها بلا "
                  + "زيادةٍ ولا نقص، والصورة = المصدر بالضبط بعد " + r3.Exact + " جزءاً (≤ 1900؛ كانت 17222)",
                tsrc.Count == 9 && r3.Painted.SetEquals(tsrc) && r3.L.S.Resumed == 264 - tsrc.Count
                && r3.L.Same() && r3.Exact > 0 && r3.Exact <= 1900, "painted=" + r3.Painted.Count + " resumed=" + r3.L.S.Resumed);
            // نافذةٌ فُتحت أثناء الانقطاع: تُرسل مربّعاتها وحدها
            var tfin = (int[])src.Clone(); Shop.Window(tfin);
            var win1 = TilesThatDiffer(src, tfin, 1366, 768);
            var rw = AfterCut(tfin, src, 1366, 768, 20, 300, 0);
            Check("نافذة 800×500 فُتحت أثناء الانقطاع (" + win1.Count + " مربّعاً) ⇒ تُرسل مربّعاتها وحدها "
                  + "وتكتمل بعد " + rw.Exact + " جزءاً على 20 ك.ب/ث (≤ 2500؛ كانت 3967)",
                rw.Painted.SetEquals(win1) && rw.L.Same() && rw.Exact > 0 && rw.Exact <= 2500, "painted=" + rw.Painted.Count);
            // انقطع والتوضيح في منتصفه: المربّعات المعروفة الدرجة تُبقى والباقي يُعاد
            var full = Shop.Link(src, 20, 300); full.Run(2000);
            var fullImg = (int[])full.Canvas.Px.Clone();
            var rsup = TilesShownAtKnownLevel(fullImg, src, 1366, 768);
            var rt = AfterCut(src, fullImg, 1366, 768, 20, 300, 0);
            Check("★ ث18: انقطع والتوضيح في منتصفه (" + rsup + " مربّعاً بدرجةٍ معروفة من 264) ⇒ هي "
                  + "وحدها تُبقى، والباقي (د0) يُعاد، وتكتمل = المصدر بعد " + rt.Exact + " جزءاً (≤ 3500؛ كانت 4050)",
                rsup > 0 && rsup < 264 && rt.L.S.Resumed == rsup && rt.L.Same() && rt.Exact > 0 && rt.Exact <= 3500, "resumed=" + rt.L.S.Resumed + " known=" + rsup);
            // `R` تصل بعد وقتٍ من التوضيح: ما سبقها لا يُبقى وما تلاها يُبقى
            var rlate = AfterCut(src, src, 1366, 768, 5, 1500, 1165);
            Check("★ ث18: `R` وصلت بعد 1165 جزءاً والمضيف أرسل قبلها ⇒ ما أُرسل لا يُبقى (" + rlate.Painted.Count
                  + " مربّعاً يُكمَل توضيحه) والباقي يُبقى (" + rlate.L.S.Resumed + ")، والصورة = المصدر بالضبط",
                rlate.Painted.Count > 0 && rlate.L.S.Resumed > 0 && rlate.Painted.Count + rlate.L.S.Resumed == 264
                && rlate.L.Same() && rlate.Exact > 0, rlate.Painted.Count + " + " + rlate.L.S.Resumed);
            // `R` بعد إعادة ضبطٍ في الأصل ⇒ تُهمل، وتصل الصورة كاملةً
            var rreset = AfterCut(src, src, 1366, 768, 1000, 20, -1, null, (l, n) => { if (n == 1) l.S.ForceReset(); if (n == 2) l.S.OnResume(msg); });
            Check("★ ث18: `R` بعد إعادة ضبط ⇒ تُهمل كلّها، وتصل الصورة كاملةً = المصدر "
                  + "(لا مربّع أسود عند النافذة)", rreset.L.S.Resumed == 0 && rreset.Exact > 0 && rreset.L.Same()
                  && rreset.Painted.Count == 264, "resumed=" + rreset.L.S.Resumed + " exact=" + rreset.Exact);
            // `R` بأبعادٍ أخرى: صورة النافذة لا تُعتمد ولا يُبقى مربّع — الصورة على شاشةٍ بعرضٍ آخر
            // من العدد نفسه (264 مربّعاً للشاشتين)
            var e2 = new int[1360 * 768]; for (int ey = 0; ey < 768; ey++) Array.Copy(src, ey * 1366, e2, ey * 1360, 1360);
            var rdim = AfterCut(src, e2, 1360, 768, 1000, 20, 0);
            Check("★ ث18: صورة النافذة بأبعادٍ أخرى (1360×768 والشاشة 1366×768 — والعدد نفسه "
                  + "264) ⇒ لا تُعتمد ولا يُبقى مربّع، والصورة كاملة = المصدر",
                ResumeMsg.TilesOf(1360, 768) == 264 && !rdim.Adopted
                && rdim.L.S.Resumed == 0 && rdim.Exact > 0 && rdim.L.Same(), "resumed=" + rdim.L.S.Resumed);
            // رسالةٌ معطوبة: العدد لا يطابق المربّعات ⇒ تُهمل من غير خطأ وتكتمل الصورة
            var bad = Shop.Link(src, 1000, 20);
            // The message bypasses Decode and carries 10 hashes for a 264-tile screen. The run
            // must finish without throwing, and any exception's type name becomes the detail.
            bad.S.OnResume(new ResumeMsg { Width = 1366, Height = 768, Hashes = new long[10] });
            string badEx = null;
            try { bad.RunUntilComplete(60000); } catch (Exception x) { badEx = x.GetType().Name; }
            Check("عددٌ لا يطابق المربّعات (رسالةٌ لم تمرّ بالفكّ) ⇒ تُهمل بلا خطأ",
                badEx == null && bad.S.Resumed == 0 && bad.Same(), badEx);
            // رسالةٌ سليمة لمحلٍّ آخر: بصماتٌ عشوائية ⇒ لا مربّع يُبقى والصورة كاملة، وثانيةٌ في
            // المسيرة نفسها ⇒ الأولى وحدها
            var rnd = new Random(77);
            var wrongmsg = new ResumeMsg { Width = 1366, Height = 768, Hashes = Enumerable.Range(0, 264)
                .Select(_ => ((long)rnd.Next() << 32) | (uint)rnd.Next()).ToArray() };
            var rwrong = AfterCut(src, src, 1366, 768, 1000, 20, 0, wrongmsg, (l, n) => { if (n == 1) l.S.OnResume(msg); });
            Check("★ ث18: بصماتٌ عشوائية ⇒ لا مربّع يُبقى والصورة كاملة = المصدر؛ و`R` ثانيةٌ (صحيحة) "
                  + "تُهمل: الأولى وحدها", rwrong.L.S.Resumed == 0 && rwrong.Exact > 0 && rwrong.L.Same()
                  && rwrong.Painted.Count == 264, "resumed=" + rwrong.L.S.Resumed);
            // مربّع أُبقي ثمّ صار أسود ⇒ يصل أسود
            var rdark = AfterCut(src, src, 1366, 768, 1000, 20, 0);
            // After completion, the pixels in x 256–319 and y 128–191 turn black, which is column
            // 4, row 2, so tile 2 × 22 + 4 = 48. Painted is cleared so the follow-up run records
            // only that tile.
            for (int y = 128; y < 192; y++) for (int x = 256; x < 320; x++) rdark.L.Screen.Img[y * 1366 + x] = 0;
            rdark.Painted.Clear(); long darkAt = rdark.L.RunUntilComplete(10000);
            Check("★ ث13: مربّعٌ أُبقي ثم صار أسود ⇒ يصل النافذة أسود (هو وحده)", darkAt > 0 && rdark.L.Same()
                  && rdark.Painted.SetEquals(new HashSet<int> { 48 }), "at=" + darkAt + " painted=" + string.Join(",", rdark.Painted));
            ResumeCanvasChecks();
            ResumeCoreChecks();
        }

        // صورة النافذة عند العودة في الطور الأوّل: تعتمد صورة الأصل لأوّل قطعةٍ بالأبعاد نفسها
        // وإلا تصفّرها، وإعادة الضبط تمحوها
        private static void ResumeCanvasChecks() {
            // Each canvas receives hand-built update bodies. The first adopts a seed whose size
            // matches, the next marks it not adopted but keeps the pixels, and a later chunk with
            // dimensions clears it.
            var W = new WireWriter(256);
            var seed = Noise(128, 64, 31);
            var cv = new ScreenCanvas(); cv.Seed((int[])seed.Clone(), 128, 64);
            cv.Apply(UBody(1, 1, 128, 64, W, 0));               // قطعة على بذرةٍ بالأبعاد نفسها
            bool adopted = cv.Adopted && cv.Px.SequenceEqual(seed) && cv.Width == 128 && cv.Height == 64;
            cv.Apply(UBody(2, 0, 0, 0, W, 0));                  // قطعةٌ بلا أبعاد
            bool marked = !cv.Adopted && cv.Px.SequenceEqual(seed);
            cv.Apply(UBody(3, 1, 128, 64, W, 0));               // قطعةٌ أخرى لاحقة
            bool cleared = !cv.Adopted && cv.Px.All(p => p == 0);
            Check("★ ت3: صورة النافذة تعتمد بذرتها لأوّل قطعةٍ بالأبعاد نفسها "
                  + "(العلامة لتلك القطعة وحدها)، وإعادة الضبط بعدها تصفّر كما كانت",
                adopted && marked && cleared, adopted + " " + marked + " " + cleared);
            // أبعادٌ أخرى في أوّل قطعةٍ: صورةٌ مصفَّرة فالبذرة تُنسى
            var cv2 = new ScreenCanvas(); cv2.Seed((int[])seed.Clone(), 128, 64);
            // A first chunk at 96×64 does not match the 128×64 seed, so the canvas is zeroed at
            // the new size. Returning to 128×64 afterwards does not bring the seed back.
            cv2.Apply(UBody(1, 1, 96, 64, W, 0));
            bool zero = !cv2.Adopted && cv2.Width == 96 && cv2.Px.Length == 96 * 64 && cv2.Px.All(p => p == 0);
            cv2.Apply(UBody(2, 1, 128, 64, W, 0));              // العودة لا تعيدها (نُسيت)
            bool forgot = !cv2.Adopted && cv2.Px.All(p => p == 0);
            // بذرةٌ وصلت بعد أوّل قطعة: غير معتَمدة
            var cv3 = new ScreenCanvas(); cv3.Apply(UBody(1, 1, 128, 64, W, 0));
            // A seed arriving after the first chunk is ignored, and so is one whose 100 pixels do
            // not fill 128 × 64 = 8192.
            cv3.Seed((int[])seed.Clone(), 128, 64); cv3.Apply(UBody(2, 1, 128, 64, W, 0));
            var cv4 = new ScreenCanvas(); cv4.Seed(new int[100], 128, 64);   // طولٌ لا يطابق
            cv4.Apply(UBody(1, 1, 128, 64, W, 0));
            Check("★ ث18: أبعادٌ أخرى في أوّل قطعة ⇒ صورةٌ مصفَّرة بالأبعاد الجديدة "
                  + "والبذرة تُنسى (لا تعود ولو عادت الأبعاد)؛ وبذرةٌ بعد أوّل قطعة أو بطولٍ لا يطابق ⇒ تُهمل",
                zero && forgot && !cv3.Adopted && cv3.Px.All(p => p == 0) && !cv4.Adopted && cv4.Px.Length == 8192 && cv4.Px.All(p => p == 0));
        }
    }
}
