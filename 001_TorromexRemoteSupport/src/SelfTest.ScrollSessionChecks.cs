/*
 * Self-tests for a screen-sharing session's scroll-copy handling, its end-of-session log line, and
 * its live behaviour: full first image, idle heartbeats, small updates, pointer-first order and
 * capture throttling. Each scenario builds host images, drives a SessLink or HostRig, and hooks
 * OnSent or OnChunk to decode each sent chunk through HostBody and OpsOf into int[] operations.
 * Those hooks change closure locals and sometimes swap the host screen in the middle of a run, so
 * each hook must be set before the run it observes. Each scenario ends with a Check that takes a
 * pass condition and a diagnostic string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Torromex.Screen;

namespace Torromex.RemoteSupport {
    static partial class SelfTest {
        /// <summary>
        /// Three scroll scenarios on a 64×576 image, where one tile is 64 full-width rows, followed
        /// by a 65-band rectangle-limit case on a 4160×128 image.
        /// </summary>
        static void ScrollResumeChecks() {
            Console.WriteLine("F194 ت2 مع ت3: لا استئناف بعد أي نسخ (ث18) · النسخ يجعل المربّع بالتمام · حدّ المستطيلات (ث12)");
            // ① زمام الفأرة بيد الناسخ: قبل أن يُرسل أوّل حرفٍ من «باقي المربّعات» ينسخ المقيم —
            //    وعندها يكون ما نسخه قد انكتب في الشاشة داخل **مربّعٍ لم يُرسل له قطّ** (غطّى أعلاه
            //    الفارغ وتحته عملٌ واحد، هو ما جعل المربّع يُرسل أصلاً). لمّا اكتُشف النسخ قبل التحقّق
            //    بقي الفارغ أسود لا يُعاد إرساله أبداً. الآن: لا استئناف، ويُفرغ الغربال، والاكتمال
            //    ينتظر تحقّقاً مكتملاً يثبت تماماً — والصورة عند النافذة = المصدر بالبكسل.
            int[] src = Noise(64, 576, 91);
            // The before image is src moved down 24 rows. Switching the screen from before back to
            // src is therefore a 24-row upward scroll that a copy operation can reproduce.
            int[] before = new int[64 * 576];
            // The offset 3*8*64 equals 24 rows of 64 pixels, and the length 69*8*64 equals 552
            // rows, so src rows 0..551 land on rows 24..575.
            Array.Copy(src, 0, before, 3 * 8 * 64, 69 * 8 * 64);
            // The length 3*2*256 is 1536 pixels, which is exactly the 24 uncovered top rows,
            // filled with fresh noise.
            Array.Copy(Noise(64, 24, 92), 0, before, 0, 3 * 2 * 256);
            var L = new SessLink(64, 576, src, 20, 100);
            // Seeding the viewer canvas with src means any pixel the viewer shows wrongly at the
            // end must come from operations sent during the run.
            L.Canvas.Seed((int[])src.Clone(), 64, 576);
            L.S.OnViewerState(new ViewerStateMsg { Copy = true, X = 10, Y = 10 });
            // stage steps from 0 (initial screen) to 1 (before shown) to 2 (src restored and the
            // resume message delivered). judged makes the capture comparison run exactly once.
            int stage = 0, copyOps = 0, capAtR = -1; bool tile1Early = false; bool judged = false, capBeforeApply = false;
            L.OnSent = (inflight, window, fr) => {
                // الحكم عند أوّل إرسالٍ بعد الـ`R`، **قبل تطبيقه عند الناسخ**: إن وُجد فيه إعادةٌ لمجلّدٍ
                // فالحارس سبقه وأفرغ الغربال — وإن لم يُفرغه لأسف على عملٍ غُطّي. (لا يُحكم على إرسالٍ
                // تالٍ: حين يعود المجلّد ينجح ويرسل «باقي المربّعات» — تلك نتيجةٌ لا تهمة.)
                if (stage == 2 && !judged) { judged = true; capBeforeApply = L.Screen.Captures > capAtR; }
                // With w = 64, each tile index is a row band of 64 rows. Tile 1 covers rows
                // 64..127, and a d0 operation anchored at tile 0 spans 128 rows, so it also covers
                // tile 1. Kind 2 at tile 0 is counted the same way.
                bool post = stage >= 2;
                foreach (var op in OpsOf(HostBody(fr), 64, 576)) {
                    if (op[0] == 3) { copyOps++; continue; }
                    if (!post && (op[1] == 1 || (op[1] == 0 && (op[0] == 2 || op[2] == 0)))) tile1Early = true;
                }
                // The first send triggers the switch to before and then returns, so operations in
                // that first frame are counted but never start stage 2.
                if (stage == 0) { Array.Copy(before, L.Screen.Img, before.Length); stage = 1; return; }
                // The first frame holding a copy operation marks the moment the viewer starts
                // copying. Captures is recorded so the next send can show whether a new capture
                // ran after the resume.
                if (stage == 1 && copyOps > 0) {
                    capAtR = L.Screen.Captures;
                    Array.Copy(src, L.Screen.Img, src.Length);       // الناسخ ينسخ الآن — ويصل المجلّد
                    L.S.OnResume(ResumeMsg.Of(src, 64, 576)); stage = 2;
                }
            };
            // The check requires Resumed to stay 0 even though a resume message arrived after a
            // copy, along with at least one copy and pixel equality at the end.
            long t = L.RunUntilComplete(120_000);
            Check("★ ث18: `R` بعد نسخٍ كتب في مربّعٍ لم يُرسل ⇒ تُهمل كلّها (0 مربّعاً أُبقي)، والصورة تكتمل = المصدر بالبكسل (" + t + " جزءاً)",
                stage == 2 && copyOps >= 1 && !tile1Early && judged && capBeforeApply && L.S.Copies >= 1 && L.S.Resumed == 0 && t > 0 && L.Same(),
                "stage=" + stage + " copies=" + copyOps + " tile1Early=" + tile1Early + " capBefore=" + capBeforeApply + " resumed=" + L.S.Resumed + " t=" + t);
            // ②ب طوفانٌ من المقيم بعد أوّل نسخٍ: في «آخر كشف» بعد كل نسخٍ صار عملٌ غير مفهوم فادح
            //     (مربّع تمام يُكتب فيه عملٌ واحد)، والصورة تكتمل رغم التكرار:
            int[] before2 = new int[64 * 576];
            // before2 is src moved down exactly 64 rows, which is one whole tile. Tile 1 of
            // before2 therefore equals tile 0 of src and can be produced entirely by one copy.
            Array.Copy(src, 0, before2, 8 * 8 * 64, 64 * 8 * 64);
            Array.Copy(Noise(64, 64, 93), 0, before2, 0, 64 * 64);      // «باقي المربّعات» ما زال متغيّراً
            var M = new SessLink(64, 576, src, 20, 100);
            M.S.OnViewerState(new ViewerStateMsg { Copy = true, X = 10, Y = 10 });
            // tile1Ops counts only non-copy operations touching tile 1 after the switch. The check
            // demands zero of them plus exactly one copy.
            int st2 = 0, tile1Ops = 0, cops = 0;
            M.OnSent = (inflight, window, fr) => {
                foreach (var op in OpsOf(HostBody(fr), 64, 576)) {
                    if (op[0] == 3) cops++;
                    else if (st2 == 1 && (op[1] == 1 || (op[1] == 0 && (op[0] == 2 || op[2] == 0)))) tile1Ops++;
                }
                // The screen is switched on the first send only and stays on before2 from then on.
                if (st2 == 0) { Array.Copy(before2, M.Screen.Img, before2.Length); st2 = 1; }
            };
            long t2 = M.RunUntilComplete(120_000);
            Check("★ ث17: مربّعٌ لم يُرسل قطّ غطّاه النسخ كلّه ⇒ بالتمام عند النافذة ولا تُرسل له عملية بعدها (" + tile1Ops + ")، والصورة = المصدر بالبكسل",
                t2 > 0 && M.Same() && cops == 1 && tile1Ops == 0 && M.S.MirrorErrors(M.Canvas.Px) == 0, "t=" + t2 + " copies=" + cops + " tile1=" + tile1Ops);
            // ② صورةٌ دقيقة: مربّعٌ غطّاه النسخ بعضه — باقيه يتغيّر فيُرسل **فوق** الصورة القديمة.
            int[] dst = (int[])src.Clone();
            // Rows 64..103 are cleared, so after the 24-row shift the black lands on rows 88..127.
            // Tile 1 is then only partly covered by copyable content.
            Array.Clear(dst, 8 * 8 * 64, 5 * 8 * 64);                 // tile1: بعضه فقط
            // Rows 232..295 are cleared. Shifted by 24 they occupy rows 256..319, which is exactly
            // tile 4 (4 × 64 = 256), so that tile is black throughout.
            Array.Clear(dst, 29 * 8 * 64, 8 * 8 * 64);                // مربّعٌ آخر: كلّه بعد الإزاحة
            int[] before3 = new int[64 * 576];
            Array.Copy(dst, 0, before3, 3 * 8 * 64, 69 * 8 * 64);
            Array.Copy(Noise(64, 24, 94), 0, before3, 0, 3 * 2 * 256);
            var N = new SessLink(64, 576, dst, 20, 100);
            // The canvas starts from unrelated noise, so tiles the copy does not fully cover must
            // still be sent on top of old content.
            N.Canvas.Seed(Noise(64, 576, 95), 64, 576);                     // الناسخ بدأ بصورة مخالفة
            N.S.OnViewerState(new ViewerStateMsg { Copy = true, X = 10, Y = 10 });
            int sn = 0, ncops = 0, early = 0;
            N.OnSent = (inflight, window, fr) => {
                // Before any copy appears, only kind-1 operations on tile 0 with a nonzero degree
                // are tolerated. Anything else increments early, and the check requires early to
                // stay 0.
                foreach (var op in OpsOf(HostBody(fr), 64, 576)) {
                    if (op[0] == 3) ncops++;
                    else if (ncops == 0 && !(op[0] == 1 && op[1] == 0 && op[2] != 0)) early++;
                }
                if (sn == 0) { Array.Copy(before3, N.Screen.Img, before3.Length); sn = 1; }
            };
            long t3 = N.RunUntilComplete(120_000);
            Check("★ ث17: مربّعٌ لم يُرسل غطّى النسخ بعضه وباقيه أسود، وآخر لم يُرسل صار أسود كلّه ⇒ يبقيان متغيّرين فيُرسلان فوق الصورة القديمة، والصورة تكتمل = المصدر بالبكسل (" + t3 + " جزءاً)",
                t3 > 0 && N.Same() && ncops == 1 && early == 0 && N.S.MirrorErrors(N.Canvas.Px) == 0,
                "t=" + t3 + " copies=" + ncops + " early=" + early + " mirror=" + N.S.MirrorErrors(N.Canvas.Px));
            // ③ حدّ المستطيلات — حالةٌ تُعطيها خوارزمية التغطية هكذا:
            Func<int, int, int> ch = (c, rw) => (int)((uint)((c * 131 + rw + 1) * -1640531535) >> 8) & 0xFFFFFF;
            int[] big = new int[128 * 4160];
            // 4160 / 64 = 65 bands, and within each row every band is one flat colour.
            for (int i = 0; i < 128; i++) for (int j = 0; j < 4160; j++) big[i * 4160 + j] = ch(j / 64, i);
            var full = new SessLink(4160, 128, big, 1000, 20);
            full.S.OnViewerState(new ViewerStateMsg { Copy = true, X = ushort.MaxValue, Y = ushort.MaxValue });
            long ft = full.RunUntilComplete(120_000);
            // Every band moves down 8 rows, with new top rows. Odd bands also get rows 98..127
            // replaced, so neighbouring bands have different copy heights. This yields 65 separate
            // copy segments instead of one wide rectangle.
            for (int i = 0; i < 128; i++) for (int j = 0; j < 4160; j++)
                full.Screen.Img[i * 4160 + j] =
                    i < 8     ? ch(j / 64, 1000 + i) :
                    (j / 64 & 1) == 1 && i >= 98 ? ch(j / 64, 2000 + i) : big[(i - 8) * 4160 + j];
            int firstCopies = -1;
            // Only the first frame containing copies is counted. The check expects 64 there and 64
            // in total, so the 65th segment must be sent as tiles.
            full.OnSent = (inflight, window, fr) => { if (firstCopies < 0) { int c = OpsOf(HostBody(fr), 4160, 128).Count(o => o[0] == 3); if (c > 0) firstCopies = c; } };
            long ft2 = full.RunUntilComplete(120_000);
            Check("★ ث12: 65 مقطعاً ممكناً في كشفٍ واحد ⇒ " + firstCopies + " مستطيلاً في القطعة (الحدّ 64) والباقي مربّعات، والصورة = المصدر بالبكسل",
                ft > 0 && ft2 > 0 && full.Same() && firstCopies == 64 && full.S.Copies == 64,
                "t=" + ft + "/" + ft2 + " first=" + firstCopies + " copies=" + full.S.Copies);
        }

        /// <summary>الترحيب يُعلن القدرة، وسطر النهاية يعدّ النسخ،
        /// و**القطع المُرسلة تُطبَّق فعلاً** فتبقى الصورة بالبكسل.</summary>
        static void ScrollCoreChecks() {
            Console.WriteLine("F194 ت2 في القلب: الترحيب يعلن النسخ، وسطر النهاية يعدّه (ث7)");
            const int w = 64, h = 576; int[] before = new int[w * h];
            // Every row is one flat colour derived from its row number, so a vertical shift is
            // detectable row by row.
            for (int r = 0; r < h; r++) { int c = (int)((uint)((r + 1) * -1640531535) >> 8) & 0xFFFFFF; for (int i = 0; i < w; i++) before[r * w + i] = c; }
            var link = new HostRig();
            // HostRig's screen is sized and filled before the first Frames call, which returns the
            // hello frame (key 72) when one is sent.
            link.Screen.Inner.W = w; link.Screen.Inner.H = h;
            link.Screen.Inner.Img = (int[])before.Clone();
            var first = link.Frames();
            var hello = first.Count > 0 && first[0].Key == 72 ? HelloMsg.Decode(first[0].Value) : null;
            link.Send(new ViewerStateMsg { Copy = true, X = ushort.MaxValue, Y = ushort.MaxValue }.Frame());
            // Only frames with key 85 are treated as chunks. complete tests flag bit 8 in the
            // header of the last chunk seen.
            Func<List<byte[]>> chunks = () => link.Frames().Where(f => f.Key == 85).Select(f => f.Value).ToList();
            Func<bool> complete = () => { var c0 = chunks(); return c0.Count > 0 && (ChunkHeader.Read(new WireReader(c0[c0.Count - 1], 0, c0[c0.Count - 1].Length)).Flags & 8) != 0; };
            bool done = link.StepUntil(complete, 20_000);
            int[] img = link.Screen.Inner.Img;
            // Rows 0..551 are copied onto rows 24..575, which is a 24-row downward scroll. A
            // single copy should therefore carry 576 − 24 = 552 rows.
            Array.Copy(before, 0, img, w * 8 * 3, w * 69 * 8);
            // The new top 24 rows each get a distinct colour, 773 apart per row, so they cannot be
            // copied from anywhere.
            for (int i = 0; i < w * 8 * 3; i++) img[i] = 0x400000 + (i / w) * 773;
            bool redone = link.StepUntil(() => link.Core.Session.Copies > 0 && complete(), 20_000);
            var canvas = new ScreenCanvas();
            int copyOps = 0; long rows = 0; string err = null;
            // Every chunk, in order, is applied to a fresh canvas while copy operations are
            // counted. op[4] is the third copy parameter, which is summed as the row count.
            try { foreach (var b in chunks()) { canvas.Apply(b); foreach (var op in OpsOf(b, w, h)) if (op[0] == 3) { copyOps++; rows += op[4]; } } }
            catch (Exception e) { err = e.Message; }
            // The session is ended and stepped so the end-of-session log line is written before
            // the regex reads LogText.
            link.End(); link.Core.Step(); link.Core.Finish();
            // The copies and rows captured from the log must equal the counts taken from the
            // chunks themselves. The pattern also pins resumed=0.
            var m = Regex.Match(link.LogText, @"end reason=eof .* keep=\d+ copies=(\d+) rows=(\d+) resumed=0 first=\d+$");
            Check("★ الترحيب يعلن «أنسخ السطور» و«أفهم R» معاً",
                hello != null && (hello.Caps & 1u) != 0 && (hello.Caps & 2u) != 0,
                hello == null ? "no hello" : hello.Caps.ToString());
            Check("★ من القلب: تمرير 24 صفّاً ⇒ مستطيل نسخٍ واحد بـ552 صفّاً، والقطع كما كُتبت تُطبَّق فتساوي الشاشة بالبكسل",
                done && redone && err == null && copyOps == 1 && rows == 552 &&
                canvas.Px != null && canvas.Px.SequenceEqual(img),
                "first=" + done + " second=" + redone + " ops3=" + copyOps + " rows=" + rows + " " + err);
            Check("★ ث7: سطر النهاية يعدّ النسخ بأرقامه — \u200Ecopies\u200E و\u200Erows\u200E = ما عُدّ من القطع نفسها",
                m.Success && m.Groups[1].Value == copyOps.ToString() && m.Groups[2].Value == rows.ToString() && copyOps > 0, link.LogText);
        }

        /// <returns>لكل عمليةٍ {النوع، القطعة،د} — للنسخ {3، القطعة، ومعاملاته الأربعة}.</returns>
        static List<int[]> OpsOf(byte[] body, int w, int h) {
            // The chunk header is read first, and the reader's position then marks where the
            // compressed operation stream begins.
            var r = new WireReader(body, 0, body.Length);
            var hdr = ChunkHeader.Read(r);
            var ops = new List<int[]>();
            // A chunk without operations is returned as an empty list without inflating anything.
            if (hdr.OpCount == 0) return ops;
            byte[] raw = ScreenCodec.Inflate(body, r.Position, r.Remaining, hdr.RawLen);
            var o = new WireReader(raw, 0, raw.Length);
            // pad is the number of tiles per row, rounded up: 640 gives 10, 64 gives 1, 4160 gives
            // 65. px and scr are reused as scratch for every tile.
            int pad = (w + 63) / 64; var px = new int[64 * 64]; var scr = new TileScratch();
            for (int i = 0; i < hdr.OpCount; i++) {
                int kind = o.U8(); int tile = o.U16();
                // A copy operation reads four unsigned 16-bit values. The last one is
                // reinterpreted as signed, so it can be negative.
                if (kind == 3) { ops.Add(new[] { kind, tile, o.U16(), o.U16(), o.U16(), (short)o.U16() }); continue; }
                // Other non-tile kinds carry one 16-bit value, padded with −1 so every entry has
                // at least four fields.
                if (kind != 1) { ops.Add(new[] { kind, tile, o.U16(), -1 }); continue; }
                int d = o.U8();
                // Tile origin example at width 640: tile 13 becomes column 13 % 10 = 3 and row 1,
                // giving the origin (192, 64).
                var nx = tile % pad * 64; var ny = tile / pad * 64;
                // Degree 0 spans a 128-pixel square at half resolution. Its sample count is
                // ((tw+1)/2)·((th+1)/2): a full 128×128 tile gives 64·64, which fits the
                // 4096-entry px buffer.
                var span = d == 0 ? 128 : 64; var tw = Math.Min(span, w - nx); var th = Math.Min(span, h - ny);
                // The tile is decoded only so the reader moves past its payload. Without this, the
                // next operation's kind and tile would be read from pixel data.
                int n = ScreenCodec.DecodeTile(o, d, d == 0 ? ((tw + 1) / 2) * ((th + 1) / 2) : tw * th, px, scr);
                ops.Add(new[] { kind, tile, d, n });
            }
            return ops;
        }

        // ───── الجلسة الحيّة ─────

        /// <summary>سطح مكتب لا مربّعٌ واحد: خلفيةٌ بلونٍ واحد وبضعُ نوافذ ونصٌّ.</summary>
        static int[] Desktop(int w, int h, int seed) {
            // A fixed seed makes each desktop the same on every run, so the scenarios are
            // repeatable.
            var rnd = new Random(seed);
            var img = new int[w * h];
            int bg = rnd.Next(0x1000000);
            for (int i = 0; i < img.Length; i++) img[i] = bg;
            for (int k = 0; k < 4; k++) {
                // The windows are bounded by the image: x0 < w−100 and a width below w−x0 keep
                // them inside. The text block uses the same limits, so it needs w > 140 and h >
                // 100.
                int x0 = rnd.Next(w - 100), y0 = rnd.Next(h - 80);
                int ww = 60 + rnd.Next(Math.Min(200, w - x0 - 60)), hh = 40 + rnd.Next(Math.Min(150, h - y0 - 40));
                int c1 = rnd.Next(0x1000000), c2 = rnd.Next(0x1000000);
                for (int y = y0; y < y0 + hh; y++) for (int x = x0; x < x0 + ww; x++)
                    img[y * w + x] = (y - y0) % 12 < 8 && (x - x0) % 9 < 6 && rnd.Next(3) == 0 ? c2 : c1;
            }
            int tx = rnd.Next(w - 140), ty = rnd.Next(h - 100);
            for (int y = ty; y < ty + 90; y++) for (int x = tx; x < tx + 130; x++)
                img[y * w + x] = (((x * 3 + rnd.Next(9)) & 255) << 16) | (((y * 2 + rnd.Next(9)) & 255) << 8) | ((x + y + rnd.Next(5)) & 255);
            return img;
        }

        /// <summary>
        /// Session checks on 640×384 desktops: full delivery, idle silence, single-pixel updates,
        /// slow-link ordering, and the share of time spent capturing.
        /// </summary>
        static void ScreenSessionChecks() {
            Console.WriteLine("F193 الجلسة: صورةٌ كاملة ثم «واضحة» (ث13)");
            var src = Desktop(640, 384, 1);
            var link = new SessLink(640, 384, src, 100, 200);
            long t = link.RunUntilComplete(30_000);
            Check("100 ك.ب/ث: الصورة عند النافذة = المصدر بالضبط، وبتّ «اكتملت» (" + t + " جزءاً)",
                t > 0 && link.Same(), null);
            // Equal next-slot values on the host cache and the viewer cache show that both caches
            // advanced in step.
            Check("أوّل قطعةٍ حملت الأبعاد، والذاكرتان على الخانة نفسها",
                link.S.Cache.Next == link.Canvas.Cache.Next,
                link.S.Cache.Next + " vs " + link.Canvas.Cache.Next);
            var chunks = new List<List<int[]>>();
            // Only chunks that carry operations are collected, so the empty heartbeats during the
            // idle run leave the list empty.
            link.OnChunk = (h, body) => { var ops = OpsOf(body, 640, 384); if (ops.Count > 0) chunks.Add(ops); };
            link.Run(3_000);
            Check("لا تغيّر 3 ثوانٍ ⇒ لا قطعة فيها عمليات (نبضاتٌ فارغة فقط)",
                chunks.Count == 0, chunks.Count.ToString());
            // ٢ تغيّر بكسلٍ واحد في آخر صفّ المربّع ⇒ قطعةٌ واحدة عمليتها مربّع 13 بدرجة 3:
            link.Screen.Img[127 * 640 + 255] ^= 0x010101;
            // The pixel (255, 127) lies in tile 13: columns 192..255 and rows 64..127, in the
            // tile's last row. One tile at degree 3 is expected.
            link.Run(1_000);
            Check("بكسلٌ واحد في آخر صفّ المربّع ⇒ قطعةٌ واحدة بعمليةٍ واحدة: المربّع 13 بدرجة د3",
                chunks.Count == 1 && chunks[0].Count == 1 && chunks[0][0][0] == 1 && chunks[0][0][1] == 13 && chunks[0][0][2] == 3 && link.Same(),
                string.Join(" ; ", chunks.Select(c => string.Join(",", c.Select(o => string.Join("/", o))))));

            Console.WriteLine("F193 الجلسة على 5 ك.ب/ث");
            var slow = new SessLink(640, 384, Desktop(640, 384, 2), 5, 300);
            long d = slow.RunUntilComplete(120_000);
            Check("5 ك.ب/ث: تكتمل واضحةً بالضبط (" + (d / 1000d) + " ث)", d > 0, null);
            var after = new List<List<int[]>>();
            long t0 = slow.Clock.T;
            long firstAt = -1;
            slow.OnChunk = (h, body) => {
                var ops = OpsOf(body, 640, 384);
                if (ops.Count > 0) { after.Add(ops); if (firstAt < 0) firstAt = slow.Clock.T; }
            };
            // The 8×14 block at x 330..337 and y 200..213 lies inside tile 35 (column 5, row 3).
            // firstAt records when the first operation chunk arrives after t0.
            for (int y = 200; y < 214; y++) for (int x = 330; x < 338; x++) slow.Screen.Img[y * 640 + x] = 0x202020;
            slow.Run(3_000);
            Check("تغيّرٌ صغير على 5 ك.ب/ث يذهب د3 فوراً في أوّل قطعة (بعد " + (firstAt - t0) + " جزءاً)",
                after.Count >= 1 && after[0].All(o => o[0] == 2 || o[2] == 3) && firstAt - t0 <= 1000 && slow.Same(), null);

            var fresh = new SessLink(640, 384, Desktop(640, 384, 3), 5, 300);
            var firstOps = new List<List<int[]>>();
            fresh.OnChunk = (h, body) => { var ops = OpsOf(body, 640, 384); if (ops.Count > 0) firstOps.Add(ops); };
            // Setting the pointer before the run makes ordering start near (600, 360). Tile 48 at
            // width 640 anchors a d0 square from (512, 256) to (639, 383), which contains that
            // point.
            fresh.S.OnPointer(600, 360);
            long g = fresh.RunUntilComplete(120_000);
            var first = firstOps.Count > 0 ? firstOps[0] : new List<int[]>();
            Check("الشاشة كلّها على 5 ك.ب/ث: أوّل قطعةٍ د0",
                first.Count > 0 && first.All(o => o[0] == 1 && o[2] == 0),
                string.Join(",", first.Select(o => string.Join("/", o))));
            Check("الأقرب من الفأرة (600،360) أوّلاً: أوّل عمليةٍ مرساة المربّع الكبير 48",
                first.Count > 0 && first[0][1] == 48, first.Count > 0 ? first[0][1].ToString() : "none");
            Check("ثم تبلغ د3 بالضبط بعد الهدوء (" + (g / 1000d) + " ث)", g > 0 && fresh.Same(), null);
            // The violation counters of all three links are added together, so a single violation
            // on any one of them fails the check.
            Check("التوضيح لم يُرسل قطّ وما في الطريق ≥ نصف النافذة",
                slow.RefineViolations + link.RefineViolations + fresh.RefineViolations == 0,
                slow.RefineViolations + "/" + link.RefineViolations + "/" + fresh.RefineViolations);

            Console.WriteLine("F193 الجلسة: الالتقاط لا يأخذ أكثر من ربع الخيط (شد)");
            var busy = new SessLink(640, 384, Desktop(640, 384, 4), 1000, 20);
            // The screen shares the session clock and charges 40 per capture. Capture cost
            // therefore counts toward the elapsed time used for the share below.
            busy.Screen.Clock = busy.Clock;
            busy.Screen.CostMs = 40;
            long start = busy.Clock.T;
            for (int n = 0; n < 10000; n++) {
                // One pixel changes on every tick, at a fixed stride wrapped to the image length,
                // so the screen never stays unchanged.
                busy.Screen.Img[n * 7919 % busy.Screen.Img.Length] ^= 0x010101;
                busy.Step();
                busy.Clock.T++;
            }
            // share = captures × 40 / elapsed. With an interval of 160 and a cost of 40, one
            // capture per period gives 40 / 160 = 25%, inside the accepted 18–26%.
            double share = busy.Screen.Captures * 40d / (busy.Clock.T - start);
            Check(string.Format("★ شاشةٌ تتغيّر كل جزءٍ والالتقاط يكلّف 40 ⇒ الالتقاط {0:0.0}% من الوقت (18–26%)، الفترة {1} والكلفة المقيسة {2:0.0}",
                    share * 100d, busy.S.CaptureIntervalMs, busy.S.CaptureCostMs),
                share >= 0.18 && share <= 0.26 && busy.S.CaptureIntervalMs == 160 && Math.Abs(busy.S.CaptureCostMs - 40d) < 0.5, null);
            // After the loop stops changing pixels, the run must still reach a complete image
            // equal to the screen.
            long m = busy.RunUntilComplete(10_000);
            Check("والتغيّرات وصلت مع ذلك: حين تهدأ الشاشة تكتمل الصورة عند النافذة = المصدر بالضبط (" + m + " جزءاً)",
                m > 0 && busy.Same(), null);
        }

        static byte[] HostBody(byte[] frame) {
            byte kind; byte[] body;
            // The frame is parsed with a 2 MiB body limit. The success result and the frame kind
            // are discarded, and only the body is used.
            ScreenFrames.TryRead(new MemoryStream(frame), 2 * 1024 * 1024, out kind, out body);
            return body;
        }

        static void Fill(int[] img, int w, int tile, Func<int, int, int> colour) {
            // per is the number of tiles per row. At width 640, tile 13 fills from (192, 64),
            // clipped at the right edge and at the end of the array.
            int per = (w + 63) / 64;
            int x0 = tile % per * 64, y0 = tile / per * 64;
            for (int y = y0; y < y0 + 64; y++)
                for (int x = x0; x < Math.Min(w, x0 + 64); x++)
                    if (y * w + x < img.Length) img[y * w + x] = colour(x, y);
        }
    }
}
