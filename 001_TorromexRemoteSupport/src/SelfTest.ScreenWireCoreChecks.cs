/*
 * Self-tests for a screen-sharing protocol check two things: that the frame reader and canvas
 * reject malformed input, and that the capture core behaves correctly end to end. ScreenWireChecks
 * feeds hand-built frames, prologues and tile operations to ScreenFrames and ScreenCanvas, then
 * fuzzes seven decoders with seeded random bytes. ScreenCoreChecks drives a fresh HostRig per
 * scenario by sending viewer frames and stepping the core until a predicate holds or a timeout
 * passes. It then inspects the injected-input sink, the written frames and the log lines. Every
 * result goes through Check with a label, a condition and optional detail text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torromex.Screen;

namespace Torromex.RemoteSupport
{
    internal static partial class SelfTest
    {
        // ─── فيديو الشاشة ───
        //
        // كل إطارٍ من التيّار يمرّ بالقارئ الحدّي الذي يرفض الصغير
        // والكبير والمبتور، والتفكيك لا يصل إليه إلا جسمٌ كاملٌ ومتناسقٌ.
        // لا ألفَ صورةٍ عشوائية توقف الوكيل: إمّا تفكيكٌ نظيفٌ أو استثناء
        // البروتوكول الوحيد.
        private static void ScreenWireChecks()
        {
            Console.WriteLine("F193 الإطار والمقدّمة (ث11)");
            byte type; byte[] body;
            // An empty stream must make TryRead return false rather than throw, which the frame
            // loops below rely on to stop cleanly.
            Check("تيّارٌ فارغ = نهايةٌ نظيفة", !ScreenFrames.TryRead(
                new MemoryStream(new byte[0]), 100, out type, out body), null);
            // Builds a frame from the four body bytes at offset 0, count 4, so the round trip can
            // compare type and body hex exactly.
            var f0 = ScreenFrames.Build(0x41, new byte[] { 1, 2, 3, 4 }, 0, 4);
            Check("إطارٌ سليم يُقرأ كما هو", ScreenFrames.TryRead(new MemoryStream(f0), 100,
                out type, out body) && type == 0x41 && Hex(body) == "01020304", null);
            // Three bytes are not enough for a full header, so the reader must raise rather than
            // report a clean end. A null from Spe is what these checks treat as rejection.
            Check("رأسٌ مقطوع ⇒ خطأ", Spe(delegate { byte q = 0; byte[] qb;
                ScreenFrames.TryRead(new MemoryStream(new byte[] { 0x41, 0x01, 0x00 }), 100, out q, out qb); }) == null, null);
            // The header here is complete but only one body byte follows, so the read must fail on
            // the truncated body.
            Check("جسمٌ مقطوع ⇒ خطأ", Spe(delegate { byte q = 0; byte[] qb;
                ScreenFrames.TryRead(new MemoryStream(new byte[] { 0x41, 0x09, 0x00, 0x00, 0x00, 0x01 }), 100, out q, out qb); }) == null, null);
            Check("أطول من الحدّ (4 م.ب) ⇒ خطأ قبل الحجز", Spe(delegate { byte q = 0; byte[] qb;
                // The declared length exceeds the 2 MiB cap passed in, and the label requires the
                // error before any body buffer is allocated.
                ScreenFrames.TryRead(new MemoryStream(new byte[] { 0x55, 0x00, 0x00, 0x40, 0x00 }), 2 * 1024 * 1024, out q, out qb); }) == null, null);
            // الحدّ يُحسَب على الإطار الكامل، وعند الحدّ نفسه يُقبل
            var env = ScreenFrames.Build(0x55, new byte[100], 0, 100);
            // The same 100-byte-body frame must be rejected with limit 99 and accepted with limit
            // 100, pinning the boundary exactly.
            Check("إطارٌ كامل أطول من الحدّ ببايتٍ واحد ⇒ خطأ (لا يُقبل)",
                Spe(delegate { byte q = 0; byte[] qb; ScreenFrames.TryRead(new MemoryStream(env), 99, out q, out qb); }) == null
                && Spe(delegate { byte q = 0; byte[] qb; ScreenFrames.TryRead(new MemoryStream(env), 100, out q, out qb); }) == "no exception", null);
            // المقدّمة
            Check("المقدّمة الصحيحة تُقبل", Spe(delegate { ScreenFrames.ReadPrologue(
                new MemoryStream(ScreenWire.Prologue)); }) == "no exception", null);
            // Clone keeps the shared ScreenWire.Prologue array unmodified. Overwriting byte 6 with
            // a line feed mimics a text-mode translation of the prologue.
            var crlf = (byte[])ScreenWire.Prologue.Clone(); crlf[6] = 0x0A; // LF
            Check("مقدّمةٌ غيّرها وسيطٌ نصّي ⇒ خطأ", Spe(delegate { ScreenFrames.ReadPrologue(
                new MemoryStream(crlf)); }) == null, null);
            // مقدّمةٌ تسبقها BOM أو وسيطٌ — لا خادم يحقن بايتاتٍ في
            // بداية التيّار — تُرفض أيضاً
            var bom = new byte[] { 0xEF, 0xBB, 0xBF, 0x41, 0x4C, 0x53, 0x31, 0x00, 0xFF, 0x0D, 0x0A, 0x1A };
            // Extra bytes ahead of the prologue must fail, so the prologue has to start at the
            // very first byte of the stream.
            Check("مقدّمةٌ تسبقها BOM ⇒ خطأ", Spe(delegate { ScreenFrames.ReadPrologue(
                new MemoryStream(bom)); }) == null, null);

            // ── صورة النافذة: شديد — كل تسلسلٍ أو بعدٍ خاطئ = إغلاق ──
            Console.WriteLine("F193 صورة النافذة ترفض (ث11)");
            // The canvas and empty writer below are reused across the sequence checks, so their
            // order matters.
            var canvas = new ScreenCanvas();
            var none = new WireWriter(256);
            // Sequence 1 without the dimension flag sets no size, so a tile message cannot be
            // placed yet.
            Check("قطعةٌ قبل الأبعاد ⇒ خطأ", Spe(delegate { canvas.Apply(UBody(1, 0, 0, 0, none, 0)); }) == null, null);
            canvas.Apply(UBody(1, 1, 300, 200, none, 0));
            // Tiles are 64 pixels: 300/64 = 4.69 rounds up to 5 columns, and 200/64 = 3.13 rounds
            // up to 4 rows, giving 20 tiles.
            Check("الأبعاد تُطبّق: 300×200 و5×4 مربّعات", canvas.Width == 300 && canvas.Height == 200
                && canvas.TilesX == 5 && canvas.TilesY == 4, null);
            // After sequence 1 the next accepted number is 2, so jumping to 3 must be rejected.
            Check("تسلسلٌ مقفوز ⇒ خطأ", Spe(delegate { canvas.Apply(UBody(3, 0, 0, 0, none, 0)); }) == null, null);
            // رسائل لا محلّ لها في نافذةٍ مستقرّة بأبعاد 300×200 (5×4)
            Func<Action<WireWriter>, string> badMsg = delegate(Action<WireWriter> fill)
            {
                // A fresh canvas per case keeps one rejection from affecting the next; each case
                // sends sequence 2 carrying exactly one operation.
                var fresh = new ScreenCanvas();
                fresh.Apply(UBody(1, 1, 300, 200, none, 0));
                var o = new WireWriter(256); fill(o);
                return Spe(delegate { fresh.Apply(UBody(2, 0, 0, 0, o, 1)); });
            };
            Check("د0 على مرساةٍ فردية ⇒ خطأ", badMsg(delegate(WireWriter o)
            { o.U8(1); o.U16(1); o.U8(0); o.U8(0); o.U8(5); }) == null, null);
            // Index 20 is out of range because a 5×4 grid only has tiles 0 to 19.
            Check("فهرسٌ خارج الشاشة ⇒ خطأ", badMsg(delegate(WireWriter o)
            { o.U8(1); o.U16(20); o.U8(3); o.U8(0); o.U8(1); o.U8(2); o.U8(3); }) == null, null);
            // Slot 7 is referenced while no tile has yet been stored in the cache.
            Check("خانة ذاكرةٍ فارغة ⇒ خطأ", badMsg(delegate(WireWriter o)
            { o.U8(2); o.U16(0); o.U16(7); }) == null, null);
            Check("عملية نسخٍ مقطوعة (5 بايتات من 11) ⇒ خطأ", badMsg(delegate(WireWriter o)
            { o.U8(3); o.U16(0); o.U16(0); }) == null, null);
            // النسخة من مربّعٍ بخانة ذاكرةٍ لها أبعادٌ لا تطابقه
            var mm = new ScreenCanvas();
            mm.Apply(UBody(1, 1, 300, 200, none, 0));
            var d = new WireWriter(256); d.U8(0x01); d.U16(0); d.U8(0x03); // د3 خام إلى (0,0)
            // Encodes a 64×64 image in mode 0x03 into d, directly after the operation header
            // written on the previous line.
            ScreenCodec.EncodeTile(Img(64, 64, 2, 9), 64, 0, 0, 64, 64, 0x03, d, new TileScratch());
            mm.Apply(UBody(2, 0, 0, 0, d, 1));
            // Tile 4 starts at x = 256, so it is only 300 − 256 = 44 pixels wide, and the 64×64
            // cached slot cannot fit it.
            var edge = new WireWriter(256); edge.U8(0x02); edge.U16(4); edge.U16(0); // مربّع (256,0) = حافّة
            Check("خانةٌ بأبعادٍ لا تطابق مربّع الحافّة ⇒ خطأ", Spe(delegate
            { mm.Apply(UBody(3, 0, 0, 0, edge, 1)); }) == null, null);
            // Only the one tile applied as sequence 2 took a slot; the rejected edge copy must not
            // have advanced Cache.Next past 1.
            Check("ذاكرة النافذة أخذت خانةً واحدة للمربّع ذي اللوحة", mm.Cache.Next == 1, null);

            // ألف رسالةٍ عشوائية لكل سطح وهجوم: إما تفكيك نظيف أو استثناء البروتوكول
            Console.WriteLine("F193 ألف رسالةٍ عشوائية (ث11)");
            string ffirst;
            // Each target gets its own seed from 0x29 to 0x2F, so every run replays the same 1000
            // inputs per target and any failure reproduces.
            int escaped = Fuzz(0x29, 1000, delegate(byte[] b) { DecodeAnyTile(b); }, out ffirst)
                + Fuzz(0x2A, 1000, delegate(byte[] b) { InputBatch.Decode(b); }, out ffirst)
                + Fuzz(0x2B, 1000, delegate(byte[] b) { HelloMsg.Decode(b); }, out ffirst)
                + Fuzz(0x2C, 1000, delegate(byte[] b) { ViewerStateMsg.Decode(b); }, out ffirst)
                + Fuzz(0x2D, 1000, delegate(byte[] b) { byte ft; byte[] fb; var fs = new MemoryStream(b);
                    // Keeps reading frames from the random bytes with a 4096 cap until TryRead
                    // reports a clean end or throws.
                    while (ScreenFrames.TryRead(fs, 4096, out ft, out fb)) { } }, out ffirst)
                + Fuzz(0x2E, 1000, delegate(byte[] b) { FuzzOps(b); }, out ffirst)
                + Fuzz(0x2F, 1000, delegate(byte[] b) { var cv = new ScreenCanvas();
                    cv.Apply(b); }, out ffirst);
            Check("لا استثناء غير استثناء البروتوكول يفلت (7 أهداف × 1000)", escaped == 0, ffirst);
        }
        /// <summary>
        /// Turns random bytes into a DecodeTile call: the low two bits of byte 0 pick a mode from 0
        /// to 3, and bytes from offset 2 onward are the payload.
        /// </summary>
        private static void DecodeAnyTile(byte[] b)
        {
            // Inputs under 3 bytes cannot supply both selector bytes and a payload byte, so they
            // count as an expected protocol rejection.
            if (b.Length < 3) throw new ScreenProtocolException("short", 6);
            // The third argument is 1 + (b[1]·37 mod 4096), which stays within 1..4096; for
            // example b[1] = 200 gives 7400 mod 4096 = 3304, so 3305.
            ScreenCodec.DecodeTile(new WireReader(b, 2, b.Length - 2), b[0] & 0x03,
                1 + (b[1] * 37 % 4096), new int[4096], new TileScratch());
        }
        private static void FuzzOps(byte[] b)
        {
            // A 200×130 canvas has 4×3 = 12 tiles, so random operations hit both valid and
            // out-of-range indices.
            var canvas = new ScreenCanvas();
            canvas.Apply(UBody(1, 1, 200, 130, new WireWriter(256), 0));
            if (b.Length < 6) throw new ScreenProtocolException("short", 6);
            var body = new WireWriter(256); body.Bytes(b, 1, b.Length - 1);
            // The operation count runs from 1 to 8; for example b[0] = 13 gives n = 6, which then
            // needs at least 30 body bytes.
            var n = 1 + (b[0] % 8);
            // Five bytes per operation is the minimum this harness accepts, so too-short bodies
            // are rejected here before reaching Apply.
            if (body.Length < 5 * n) throw new ScreenProtocolException("short", 6);
            canvas.Apply(UBody(2, 0, 0, 0, body, n));
        }

        /// <summary>يُرجع عدد الحالات التي أفلت فيها استثناءٌ غير استثناء البروتوكول (المفروض 0).</summary>
        private static int Fuzz(int seed, int count, Action<byte[]> target, out string first)
        {
            // The seeded Random makes the byte lengths (0 to 299) and contents the same on every
            // run.
            var rnd = new Random(seed); int bad = 0; first = null;
            for (int i = 0; i < count; i++)
            {
                var b = new byte[rnd.Next(0, 300)]; rnd.NextBytes(b);
                try { target(b); }
                catch (ScreenProtocolException) { } // المتوقَّع
                catch (Exception e) { bad++; if (first == null) first = seed + ": " + e.GetType().Name + ": " + e.Message; }
            }
            return bad;
        }

        private static List<KeyValuePair<byte, byte[]>> FramesOf(byte[] data)
        {
            var l = new List<KeyValuePair<byte, byte[]>>();
            using (var ms = new MemoryStream(data))
            {
                byte t; byte[] body;
                // Collects every frame from data in order until the stream ends, using a 2 MiB cap
                // per frame.
                while (ScreenFrames.TryRead(ms, 2 * 1024 * 1024, out t, out body))
                    l.Add(new KeyValuePair<byte, byte[]>(t, body));
            }
            return l;
        }
        private static InputEvent[] Keys(int vk, int scan)
        {
            // Returns a press followed by a release of the same key, which the sink logs as two K
            // lines.
            return new[] { InputEvent.KeyOf(vk, scan, true, false), InputEvent.KeyOf(vk, scan, false, false) };
        }

        // كل ما يشغّله القلب وهو يحقن ويلتقط:
        // الترحاب على الشاشة الحالية؛ المشاهدة لا تحقن شيئاً؛
        // المفتاح أو الزرّ المضغوط يُرفع عند النهاية أو إطفاء التحكّم؛
        // الرسائل بأنواعٍ أو أعلامٍ أو أرقامٍ خاطئة تُغلق مع E 6؛
        // الشاشة الثانية التي اختارتها النافذة تُلتقط هي؛
        // والسجلّ لا يحمل حرفاً مما كُتب، وسطر النهاية مجاميع فقط.
        // الإدخال المحقون وحده يُسرّع الالتقاط.
        private static void ScreenCoreChecks()
        {
            Console.WriteLine("F193 شب قلب اللاقط (ث7 · ث8 · ث9 · ث11)");
            // The first frames the rig produced must start with an H message describing the rig's
            // 128×64 current screen and its 2 monitors.
            var r = new HostRig();
            var frames = r.Frames();
            var hello = frames.Count > 0 && frames[0].Key == (byte)'H' ? HelloMsg.Decode(frames[0].Value) : null;
            Check("★ أوّل ما يُرسل H بأبعاد الشاشة الحالية وعدد الشاشات",
                hello != null && hello.Width == 128 && hello.Height == 64 && hello.Monitors == 2
                && hello.Current == 0 && hello.AgentBuild == 2,
                frames.Count > 0 ? ((char)frames[0].Key) + "" : "nothing");
            // التحكّم مفتوحٌ ⇒ المفتاح يُحقن ثمّ K يعود بتسلسل رسالته
            r.Send(new ViewerStateMsg { Control = true }.Frame());
            // Control is enabled before this batch, which carries sequence 7; the sink should log
            // the press with last field 0 and then the release with last field 2.
            r.Send(Batch(7, Keys(0x41, 30)).Frame());
            Check("★ التحكّم مفتوح ⇒ المفتاح يُحقن نزولاً ثم صعوداً",
                r.StepUntil(delegate { return r.Sink.Log.Contains("K 65 30 0"); }, 3000)
                && r.Sink.Log[0] == "K 65 30 0" && r.Sink.Log[1] == "K 65 30 2",
                string.Join(" | ", r.Sink.Log));
            Check("★ ويعود K بتسلسل الرسالة",
                r.StepUntil(delegate { return r.Out.Written.Exists(delegate(byte[] w) {
                    byte q; byte[] b; return ScreenFrames.TryRead(new MemoryStream(w),
                        ScreenFrames.DefaultIncomingMax, out q, out b) && q == (byte)'K'
                        && ScreenCore.AckSeq(b) == 7; }); }, 3000), null);
            // والشاشة تصل إلى النافذة قطعاً U تؤكّدها
            Check("والشاشة تصل قطعاً U تؤكّدها النافذة",
                r.StepUntil(delegate { return r.Core.Session.Chunks > 0; }, 3000)
                && r.Core.Session.Chunks > 0, null);

            // المشاهدة — لا إدخالٌ يُحقن ولا نصّ
            var v = new HostRig();
            // Control is off, so the batch's key pair, text and button press must all be dropped.
            v.Send(new ViewerStateMsg { Control = false }.Frame());
            v.Send(Batch(9, Keys(0x41, 30).Concat(new[] { InputEvent.TextOf("x"),
                InputEvent.Btn(1, true, 5, 5, 65535) }).ToArray()).Frame());
            // The viewer still needs K for sequence 9, otherwise it would wait on an
            // acknowledgement that never comes.
            Check("★ ث8: المشاهدة وحدها ⇒ لا مفتاح ولا نصّ ولا نقرة تُحقن، وK يعود مع ذلك (فلا تنتظر النافذة)",
                v.StepUntil(delegate { return v.Out.Written.Exists(delegate(byte[] w) {
                    byte q; byte[] b; return ScreenFrames.TryRead(new MemoryStream(w),
                        ScreenFrames.DefaultIncomingMax, out q, out b) && q == (byte)'K'
                        && ScreenCore.AckSeq(b) == 9; }); }, 3000)
                && v.Sink.Log.Count == 0,
                string.Join(" | ", v.Sink.Log));

            // انقطاع الخطّ والمفتاح مضغوطٌ يُرفع عند النهاية
            // فلا يبقى Shift عالقاً عند الزبون
            var e = new HostRig();
            e.Send(new ViewerStateMsg { Control = true }.Frame());
            // Presses Shift (virtual key 0x10, scan 42) and never releases it, then the stream is
            // ended below.
            e.Send(Batch(1, new InputEvent[] { InputEvent.KeyOf(0x10, 42, true, false) }).Frame());
            bool pressed = e.StepUntil(delegate { return e.Sink.Log.Count == 1; }, 3000);
            e.End();
            // After end of stream, Step must return a negative value, and Finish must then release
            // the held key.
            int endStep = e.Core.Step();
            e.Core.Finish();
            List<string> ups = e.Sink.Log.Where(delegate(string l) { return l.StartsWith("K 16 "); }).ToList();
            // The second K 16 line is the synthesized release, recognised by bit 0x2 in its fourth
            // field.
            Check("★ ث9: انقطع الخطّ والمفتاح مضغوط ⇒ يُرفع عند النهاية (لا Shift عالقٌ عند الزبون)",
                pressed && endStep < 0 && e.Core.StopReason == "eof"
                && ups.Count == 2 && (uint.Parse(ups[1].Split(' ')[3]) & 0x2u) != 0,
                string.Join(" | ", e.Sink.Log));

            // إطفاء التحكّم والزر الأيسر مضغوطٌ ⇒ يُرفع
            var off = new HostRig();
            off.Send(new ViewerStateMsg { Control = true }.Frame());
            // Presses button 1, so the later control-off message must produce a second sink line
            // with bit 0x1 of field 4 cleared.
            off.Send(Batch(1, new[] { InputEvent.Btn(1, true, 5, 5, 65535) }).Frame());
            off.StepUntil(delegate { return off.Sink.Log.Count == 1; }, 3000);
            int upsBefore = off.Sink.Log.Count;
            off.Send(new ViewerStateMsg { Control = false }.Frame());
            bool released = off.StepUntil(delegate
            {
                return off.Sink.Log.Count == 2 && (uint.Parse(off.Sink.Log[1].Split(' ')[4]) & 0x1u) == 0;
            }, 3000);
            Check("★ ث9: إطفاء التحكّم والزرّ الأيسر مضغوط ⇒ يُرفع فوراً",
                upsBefore >= 1 & released, string.Join(" | ", off.Sink.Log));

            // Each rejection case gets its own rig. It must stop with reason "rejected" and error
            // 6, and any further Step must return a negative value.
            void Rejects(string label, byte[] frame)
            {
                var rig = new HostRig();
                rig.Send(frame);
                bool ok = rig.StepUntil(delegate { return rig.Core.Stopped; }, 3000)
                    && rig.Core.StopReason == "rejected" && rig.Error == 6 && rig.Core.Step() < 0;
                Check(label, ok, rig.Core.StopReason + " " + rig.Error);
            }

            // رسالةٌ بنوعٍ لا يعرفه الوكيل ⇒ E 6 فإغلاقٌ نظيف
            Rejects("★ ث11: نوعٌ لا يعرفه ⇒ E 6 وإغلاقٌ نظيف",
                ScreenFrames.Build(0x5A));
            // حالة نافذةٍ بأعلامٍ مجهولة ⇒ E 6 لا تُكمَل
            var unk = new WireWriter(6);
            // The six bytes start with flags 0x80, a bit the core does not accept, so it must
            // reject rather than finish parsing.
            unk.U8(0x80); unk.U8(0); unk.U16(0); unk.U16(0);
            Rejects("★ ث11: حالة نافذةٍ بأعلامٍ مجهولة ⇒ E 6", ScreenFrames.Build(0x56, unk));
            // تأكيد قطعةٍ لم تُرسَل — لا يُعرف إليها أيّ طلبٍ ⇒ E 6
            Rejects("★ ث11: تأكيد قطعةٍ لم تُرسل ⇒ E 6", SmallMsg.Ack(999999));
            // شاشةٌ بفهرسٍ غير موجود، أو زرٌّ رقمه 0 ⇒ E 6
            Rejects("شاشةٌ رقمها 16 ⇒ E 6", ScreenFrames.Build(0x4D, new byte[] { 16 }, 0, 1));
            // Button number 0 is invalid, so the whole batch is rejected.
            Rejects("زرٌّ رقمه 0 ⇒ E 6", Batch(1, new[] { InputEvent.Btn(0, true, 5, 5, 65535) }).Frame());
            // إطارٌ أكبر من 64 ك.ب يُغلق بـ 6
            var big = new byte[65537];
            // 65537 bytes is one byte over 64 KiB (65536), which is the viewer-side frame limit
            // this check requires.
            Rejects("★ ث11: رسالةٌ أكبر من 64 ك.ب من النافذة ⇒ E 6",
                ScreenFrames.Build(0x49, big, 0, big.Length));

            // الشاشة الثانية التي اختارتها النافذة تُلتقط هي
            var mon = new HostRig();
            // Waits for the first chunk so the frame count taken next is a stable baseline.
            mon.StepUntil(delegate { return mon.Core.Session.Chunks > 0; }, 3000);
            int before = mon.Frames().Count;
            mon.Send(SmallMsg.Monitor(1));
            // A frame count above the baseline shows capture resumed after the switch; the log
            // line must report monitor 1 as 96×64.
            bool switched = mon.StepUntil(delegate { return mon.Frames().Count > before; }, 3000);
            Check("★ اختيار الشاشة الثانية ⇒ تُلتقط هي، والقطعة التالية تحمل أبعادها (96×64)",
                switched && mon.Screen.Selected.SequenceEqual(new[] { 1 })
                && mon.LogText.Contains("monitor 1 96x64"), mon.LogText);
            mon.Send(SmallMsg.Monitor(1));
            // Re-selecting the current monitor 1, or index 5, must be ignored without stopping the
            // core, unlike index 16 above.
            mon.Send(SmallMsg.Monitor(5));
            // The predicate is always false, so this simply steps the rig for 200 ms to let the
            // two messages be processed.
            mon.StepUntil(delegate { return false; }, 200);
            Check("الشاشة نفسها أو رقمٌ غير موجود ⇒ لا شيء",
                mon.Screen.Selected.Count == 1 && !mon.Core.Stopped, null);
            // B ⇒ نهايةٌ بلا خطأ
            var bye = new HostRig();
            // A B message ends the session with reason "bye" and no error code.
            bye.Send(SmallMsg.Bye(0));
            Check("B ⇒ يتوقّف بسبب «bye» بلا خطأ",
                bye.StepUntil(delegate { return bye.Core.Stopped; }, 3000)
                && bye.Core.StopReason == "bye" && !bye.Error.HasValue, null);

            // من النافذة مباشرة: خمسون مفتاحاً نزولاً ومثله صعوداً محقونةٌ كلها
            var lg = new HostRig();
            lg.Send(new ViewerStateMsg { Control = true }.Frame());
            lg.Send(Batch(1, Keys(0x41, 30)).Frame());
            // Waits for the start line, so later log growth can be measured from logAtStart.
            lg.StepUntil(delegate { return Has(lg, 5); }, 3000); // سطر البدء في السجلّ
            int logAtStart = lg.LogCount;
            for (int k = 0; k < 4; k++)
            {
                // 4 × 125 = 500 مفتاح
                var evs = new List<InputEvent>();
                // Each batch holds 125 key pairs cycling through virtual keys 0x41 onward, so 250
                // events per batch and 1000 over the four batches.
                for (int i = 0; i < 125; i++) evs.AddRange(Keys(0x41 + i % 26, 30));
                lg.Send(Batch(10 + k, evs.ToArray()).Frame());
            }
            // نصٌّ مكتوب لا يظهر في السجلّ
            lg.Send(Batch(14, new[] { InputEvent.TextOf("secret-typed-text-123") }).Frame());
            // 1044 = 2 events from the first batch + 1000 key events + 42 events for the
            // 21-character text, which is two per character.
            bool drained = lg.StepUntil(delegate { return lg.Sink.Log.Count == 1044; }, 8000);
            Check("★ ث7: ألف مفتاحٍ ونصٌّ مكتوب ⇒ كلّها حُقنت، والسجلّ لم يزد سطراً ولا يحمل حرفاً مما كُتب",
                drained && lg.Sink.Log.Count == 1044 && lg.LogCount == logAtStart
                && !lg.LogText.Contains("secret"), lg.Sink.Log.Count + " | " + lg.LogText);

            // التوقّف — سطر النهاية مجاميع فقط، وسببه اسمٌ لا رقم
            lg.End(); lg.Core.Finish();
            // After End and Finish, the log must have gained the end line with reason eof, still
            // without any typed text.
            Check("وسطر النهاية مجاميع فقط",
                lg.LogText.Contains("end reason=eof") && !lg.LogText.Contains("secret"), lg.LogText);

            // الإدخال المحقون وحده يسرّع الالتقاط: مع التحكّم المفتوح
            // ومفتاحٍ محقون يصير كل 25 بدل 100. المشاهدة وحدها لا تحقن شيئاً
            // فتبقى كل 100. حركة الفأرة وحدها نشاطٌ يوقظ إلى 100 لا إسراع.
            Console.WriteLine("F194 القلب: الإدخال المحقون وحده يُسرّع الالتقاط (ت6) · والحركة والمشاهدة نشاطٌ فقط (ت4) · وسطر النهاية أرقامٌ بأسمائها (ت5 · ث7)");
            int accelHold;
            // IdleAfterBatch reports the capture gap and hold after a batch; with control on and a
            // key injected, both must be 25.
            int accelGap = IdleAfterBatch(true, delegate(HostRig rr) { return rr.HasK(5); }, Keys(0x41, 30), out accelHold, 0);
            Check("★ ت6: التحكّم مفتوح ومفتاحٌ حُقن ⇒ الالتقاط كل 25 جزءاً (كان 100)",
                accelGap == 25 && accelHold == 25, accelGap + " " + accelHold);
            // مع كلفة التقاطٍ 8 أو 40 تستيقظ الحلقة عند موعد الالتقاط نفسه
            int holdAt8, holdAt40;
            // With capture costs of 8 and 40 the gap stays 25, but the hold must be 32 and 50
            // respectively, as the label states.
            int wakeCost8 = IdleAfterBatch(true, delegate(HostRig rr) { return rr.HasK(5); }, Keys(0x41, 30), out holdAt8, 8);
            int wakeCost40 = IdleAfterBatch(true, delegate(HostRig rr) { return rr.HasK(5); }, Keys(0x41, 30), out holdAt40, 40);
            Check("★ ث20 في الحلقة: تستيقظ عند موعد الالتقاط نفسه — الكلفة 8 ⇒ بعد " + holdAt8
                + " (32)، والكلفة 40 ⇒ بعد " + holdAt40 + " (50: «الربع» يحكم فلا يقظة كل 25)",
                wakeCost8 == 25 && holdAt8 == 32 && wakeCost40 == 25 && holdAt40 == 50, null);
            int moveHold;
            // A mouse move alone must give a gap of 100, so movement counts as activity but does
            // not speed up capture.
            int moveGap = IdleAfterBatch(true, delegate(HostRig rr) { return rr.Sink.Log.Exists(delegate(string l) { return l.StartsWith("M "); }); }, new[] { InputEvent.Move(7, 9) }, out moveHold, 0);
            Check("ت4: حركة فأرةٍ وحدها ⇒ نشاطٌ يوقظ من السكون إلى 100 لا إسراع",
                moveGap == 100, moveGap + "");
            int viewHold;
            // With control off nothing is injected, so the gap must stay at 100.
            int viewGap = IdleAfterBatch(false, delegate(HostRig rr) { return rr.HasK(5); }, Keys(0x41, 30), out viewHold, 0);
            Check("★ ت6: المشاهدة وحدها ⇒ لم يُحقن شيء فلا إسراع (100)",
                viewGap == 100, viewGap + "");
            // سطر النهاية أرقامٌ بأسمائها والمتغيّر + التوضيح + إشارات الحياة
            // = كلّ البايتات، والالتقاطات معدودة
            string endLine;
            // Reads the last end line under a lock on lg.Log, the same object the list is guarded
            // by; if no end line exists, an empty string makes the regex fail.
            lock (lg.Log) endLine = lg.Log.LastOrDefault(delegate(string l) { return l.StartsWith("end "); }) ?? "";
            // Capture groups: 1 chunks, 2 bytes, 3 captures, 4 chg, 5 ref, 6 keep; every field
            // must be a lowercase name followed by an integer.
            var em = System.Text.RegularExpressions.Regex.Match(endLine, "^end reason=[a-z ]+ secs=\\d+ chunks=(\\d+) bytes=(\\d+) captures=(\\d+) capms=\\d+ chg=(\\d+) ref=(\\d+) keep=(\\d+) copies=\\d+ rows=\\d+ resumed=\\d+ first=-?\\d+$");
            long Statn(int g) { return long.Parse(em.Groups[g].Value); }
            // Requires chg + ref + keep to equal bytes exactly, so every sent byte is accounted to
            // one of those three counters.
            Check("★ ت5: سطر النهاية «اسم=رقم» فقط، والمتغيّر + التوضيح + إشارات الحياة = كل البايتات، والالتقاطات معدودة",
                em.Success && Statn(1) > 0 && Statn(3) > 0 && Statn(4) > 0 && Statn(4) + Statn(5) + Statn(6) == Statn(2), endLine);
        }

        private static byte[] Pattern(int n, uint seed)
        {
            // Multiplies the seed (wrapping in uint) and adds 1, so seed 0 still starts from state
            // 1; xorshift then never reaches zero from a nonzero state.
            var b = new byte[n]; uint x = seed * 2654435761u + 1;
            // Each output byte is the low 8 bits of the state after one xorshift step, so the same
            // n and seed always give the same bytes.
            for (int i = 0; i < n; i++) { x ^= x << 13; x ^= x >> 17; x ^= x << 5; b[i] = (byte)x; }
            return b;
        }
        private static bool SameBytes(byte[] a, byte[] b)
        {
            // Any null returns false, so two null arrays do not compare as equal.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}
