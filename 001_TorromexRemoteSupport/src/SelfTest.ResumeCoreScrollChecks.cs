/*
 * Self-tests for how the host resumes a screen session and how it scrolls using the copy operation
 * (op 3). ResumeCoreChecks drives HostRig instances on a simulated clock: it sends viewer messages
 * and inspects the 'U' frames, session counters and the end log line. ScreenScrollChecks first
 * checks that ViewerStateMsg round-trips and that op 3 on a ScreenCanvas matches a reference row
 * copy, including bounds rejection. It then measures scroll steps and bursts on simulated links
 * with and without copy, and ends with ScrollTorture and two further check groups. ScrollMeasure
 * is the shared probe; it chains onto any existing OnChunk hook and restores it afterwards, so
 * counters installed by callers keep running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Torromex.Screen;
using static Torromex.RemoteSupport.SelfTest;

namespace Torromex.RemoteSupport {
internal static partial class SelfTest {
  /// <summary>
  /// Four independent rigs: no viewer message at all, a viewer state sent first, a matching resume
  /// message, and a truncated resume message.
  /// </summary>
  private static void ResumeCoreChecks() {
    // Returns every 'U' frame sent so far, so its Count grows as a rig keeps stepping.
    Func<HostRig, List<KeyValuePair<byte, byte[]>>> chunks =
      (HostRig r) => r.Frames().Where(f => f.Key == (byte)'U').ToList();
    var r1 = new HostRig();
    // The first frame is taken as the hello; the check reads its capability bit 2 and AgentBuild.
    var hello = HelloMsg.Decode(r1.Frames()[0].Value);
    int maxSent = 0, minSent = int.MaxValue;
    // Steps every 10 clock units up to 1990 and records the smallest and largest value Step
    // returns; the check requires them to stay within 1..50.
    while (r1.Clock.T < 1990) { int n = r1.Core.Step(); minSent = Math.Min(minSent, n); maxSent = Math.Max(maxSent, n); r1.Clock.T += 10; }
    // With no viewer message yet, quiet holds only if nothing was captured and no 'U' frame was
    // sent before 2000.
    bool quiet = chunks(r1).Count == 0 && r1.Core.Session.Captures == 0;
    // After this single step at 2000, the next check expects exactly one chunk and one capture.
    r1.Clock.T = 2000; r1.Core.Step();  // مهلة النضج تنتهي ﺑلا رسالة
    Check("★ ت3: الترحيب يقول «أفهم البصمات»، ولا مربّع ولا التقاط قبل أوّل رسالةٍ من النافذة — والحلقة تنتظر بين 1 و50 جزءاً فتوقظها الرسالة فوراً",
      (hello.Caps & 2) != 0 && hello.AgentBuild >= 2 && quiet && minSent >= 1 && maxSent <= 50,
      quiet + " " + minSent + ".." + maxSent);
    Check("★ ت3: وإن لم تصل رسالةٌ ثانيةً كاملة ⇒ يبدأ كما كان (نافذةٌ أقدم لا تُحرم الصورة)",
      chunks(r1).Count == 1 && r1.Core.Session.Captures == 1);

    var r2 = new HostRig();
    // The viewer state goes in before any stepping; the check then bounds the clock at the first
    // chunk below 1500.
    r2.Send(new ViewerStateMsg().Frame());
    bool began = r2.StepUntil(() => chunks(r2).Count > 0, 3000);
    Check("★ ت3: حالة النافذة وصلت أوّلاً ⇒ الصورة تبدأ فوراً بلا انتظار", began && r2.Clock.T - 1000 < 500, (r2.Clock.T - 1000).ToString());
    var r3 = new HostRig();
    // The resume message is built from the rig's own screen image, so its fingerprints match what
    // the host sees.
    r3.Send(ResumeMsg.Of(r3.Screen.Inner.Img, 128, 64).Frame());
    bool first = r3.StepUntil(() => chunks(r3).Count > 0, 3000);
    // If no chunk arrived, a default header is used, and the OpCount/Flags test then decides the
    // check.
    var h = first
      ? ChunkHeader.Read(new WireReader(chunks(r3)[0].Value, 0, chunks(r3)[0].Value.Length))
      : new ChunkHeader();
    // Ending input, stepping once and finishing makes the end line appear in LogText for the regex
    // below.
    r3.End(); r3.Core.Step(); r3.Core.Finish();
    Check("★ ت3 من الطرف إلى الطرف: `R` من خيط القراءة ببصمات الشاشة نفسها ⇒ أوّل قطعة: الأبعاد بلا عمليات و«اكتملت»، والمربّعان أُبقيا",
      first && h.OpCount == 0 && (h.Flags & 1) != 0 && (h.Flags & 8) != 0 && r3.Core.Session.Resumed == 2,
      "ops=" + h.OpCount + " flags=" + h.Flags + " resumed=" + r3.Core.Session.Resumed);
    // The pattern pins chg, ref, copies and rows to 0 and resumed to 2; every other field only has
    // to be digits, and $ requires the end line to be last.
    Check("★ ث7: وسطر النهاية يعدّ ما أُبقي ومتى وصلت أوّل رسالة — أرقامٌ فقط",
      Regex.IsMatch(r3.LogText, @"end reason=eof secs=\d+ chunks=\d+ bytes=\d+ captures=\d+ capms=\d+ chg=0 ref=0 keep=\d+ copies=0 rows=0 resumed=2 first=\d+$"),
      r3.LogText);

    var r4 = new HostRig();
    // Writes only four header fields into an 'R' body; the check expects a stop with reason
    // "rejected" and error 6.
    var bad = new WireWriter(256); bad.U16(128); bad.U16(64); bad.U16(2); bad.U32(1);
    r4.Send(ScreenFrames.Build((byte)'R', bad));
    Check("★ ث11: `R` مقطوعة ⇒ E 6 وإغلاقٌ نظيف",
      r4.StepUntil(() => r4.Core.Stopped, 3000) && r4.Core.StopReason == "rejected" && r4.Error == 6,
      r4.Core.StopReason + " " + r4.Error);
  }

  // --------------------------------------------------------------------
  /// تمرير كتالوج المتجر (متجانس الأعمدة وإلاّ فالقائمة بلا أرقام). ضغطةٌ =
  /// 72 بكسلاً من صفوف العشرين، فكل ضغطاتها أنظفُ ممّا طُلب منه.
  private static SessLink ScrollLink(int off, int kbps, int rtt, bool copy) {
    // The viewer state carries the copy flag under test, with X and Y both set to 65535.
    var L = Shop.Link(Shop.Screen(off), kbps, rtt);
    L.S.OnViewerState(new ViewerStateMsg { Copy = copy, X = 65535, Y = 65535 });
    return L;
  }

  /// مسألةُ زمن: كم جزءاً **الزمن** حتى تتّضح الشاشة؟ زمنان — التغطية (كل ما
  /// تغيّر رُسم مرّةً على الأقلّ) والتمام (الزمن الكامل)، ومعهما البايتات.
  private static ScrollProbe ScrollMeasure(SessLink L, Action change, long maxMs) {
    // The clone is taken before change() runs, so the loop below can diff old against new pixels.
    var before = (int[])L.Screen.Img.Clone();
    change();
    int w = L.Screen.W, left = 0;
    var pend = new bool[before.Length];
    // Marks each pixel the change altered; left counts them. If the change alters 3 pixels, left
    // starts at 3 and Cover is set once all 3 fall inside client rectangles.
    for (int i = 0; i < pend.Length; i++) if (before[i] != L.Screen.Img[i]) { pend[i] = true; left++; }
    // Cover starts at 0 when nothing changed, otherwise at -1 until full coverage is seen.
    var res = new ScrollProbe { Cover = left == 0 ? 0 : -1 };
    long t0 = L.Clock.T, bytes0 = L.S.Bytes;
    // Keeps the previous hook so it still runs first; it is put back at the end so later
    // measurements do not stack closures.
    var prev = L.OnChunk;
    L.OnChunk = (h, body) => {
      if (prev != null) prev(h, body);
      var r = L.Canvas.Rects; // حالةُ العميل الحيّة — لا ما وصلت منه قطعةٌ كاملة
      // Rects is read as flat x,y,w,h quadruples; the i + 3 < Count test ignores a trailing
      // incomplete group.
      for (int i = 0; i + 3 < r.Count; i += 4)
        for (int y = r[i + 1]; y < r[i + 1] + r[i + 3]; y++) {
          int x = r[i], idx = y * w + x;
          // Each pending pixel is cleared once, so repainting the same area never decrements left
          // twice.
          while (x < r[i] + r[i + 2]) { if (pend[idx]) { pend[idx] = false; left--; } x++; idx++; }
        }
      // Only the first moment of full coverage is recorded, as an offset from t0.
      if (left == 0 && res.Cover < 0) res.Cover = L.Clock.T - t0;
    };
    // Callers treat a negative Exact as a failure to complete within maxMs.
    res.Exact = L.RunUntilComplete(maxMs);
    res.Bytes = L.S.Bytes - bytes0;
    L.OnChunk = prev;
    return res;
  }

  /// قياسُ خطوةٍ واحدة. متوسّطُ خمس خطوات يُزيل أثر موضعها من الشاشة.
  private static ScrollProbe ScrollSteps(SessLink L, int from, int dir) {
    var tot = new ScrollProbe();
    for (int i = 1; i <= 5; i++) {
      // Step i goes to from + dir·i·StepPx. With dir = -1 the offsets decrease, which is how the
      // back-scroll runs from 840 work.
      int off = from + dir * i * Shop.StepPx;
      var p = ScrollMeasure(L, () => Shop.Fill(L.Screen.Img, off), 900000);
      // A single failed step fails the whole average, with both times set to -1.
      if (p.Exact < 0 || p.Cover < 0) return new ScrollProbe { Cover = -1, Exact = -1 };
      tot.Cover += p.Cover; tot.Exact += p.Exact; tot.Bytes += p.Bytes;
    }
    // Integer averages over the five steps.
    return new ScrollProbe { Cover = tot.Cover / 5, Exact = tot.Exact / 5, Bytes = tot.Bytes / 5 };
  }

  /// عشر خطواتٍ متواصلة كل 300 جزء، في ثلاثة مواضع، ومتوسّطها.
  private static ScrollProbe ScrollBurst(int kbps, int rtt, bool copy) {
    var tot = new ScrollProbe();
    int[] starts = { 480, 1500, 3000 };
    for (int n = 0; n < starts.Length; n++) {
      int start = starts[n];
      var L = ScrollLink(start, kbps, rtt, copy);
      // The initial full picture must complete before bytes are counted, otherwise its cost would
      // land in the burst.
      if (L.RunUntilComplete(900000) < 0) return new ScrollProbe { Exact = -1 };
      long b0 = L.S.Bytes;
      // Nine fills 300 units apart, none waiting for completion; the tenth fill at start + 720 is
      // the one ScrollMeasure times.
      for (int i = 1; i <= 9; i++) { Shop.Fill(L.Screen.Img, start + i * Shop.StepPx); L.Run(300); }
      var p = ScrollMeasure(L, () => Shop.Fill(L.Screen.Img, start + 720), 900000);
      if (p.Exact < 0) return new ScrollProbe { Exact = -1 };
      // Bytes cover all ten steps from b0, while Exact is only the final step's completion time.
      tot.Bytes += L.S.Bytes - b0; tot.Exact += p.Exact;
    }
    return new ScrollProbe { Exact = tot.Exact / starts.Length, Bytes = tot.Bytes / starts.Length };
  }
  /// <summary>
  /// 1536 bytes gives "1.5"; the invariant culture keeps the decimal point independent of the
  /// machine's locale.
  /// </summary>
  private static string Kb(long bytes) { return (bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture); }
  /// <summary>
  /// Advances the link one clock unit at a time. Every 25 units it adds mirror errors, but only
  /// when the canvas has pixels and has caught up with the session's last sequence.
  /// </summary>
  private static long RunMirrored(SessLink L, long ms) {
    long errs = 0, end = L.Clock.T + ms;
    while (L.Clock.T < end) {
      L.Step(); L.Clock.T++;
      if (L.Clock.T % 25 == 0 && L.Canvas.Px != null && L.Canvas.LastSeq == L.S.LastSeq) errs += L.S.MirrorErrors(L.Canvas.Px);
    }
    return errs;
  }

  /// العقد وقوى المشغّل والمطابقة والمرآة والصحّة والأداء والممنوع.
  private static void ScreenScrollChecks() {
    Console.WriteLine("F194 ت2 العقد: حالة النافذة تحمل «أنسخ»، والعملية 3 عند النافذة بحدودها (ث11 · ث17)");
    // Round-trips a state with copy, control, quality and position set. The check also expects
    // Refine to decode as true and Paused as false.
    var v = ViewerStateMsg.Decode(HostBody(new ViewerStateMsg { Copy = true, Control = true, Quality = 1, X = 7, Y = 9 }.Frame()));
    var noCopy = ViewerStateMsg.Decode(HostBody(new ViewerStateMsg { Control = true }.Frame()));
    // A first byte of 15 (all four low bits) must decode without exception; 16 (a bit above them)
    // must be rejected, which Spe reports as null.
    Check("`V` تحمل «أنسخ» وتعود كما هي، وبدونه لا تحمله، وأي بتٍّ فوق الأربعة مرفوض",
      v.Copy && v.Control && v.Refine && !v.Paused && v.Quality == 1 && v.X == 7 && v.Y == 9 && !noCopy.Copy && noCopy.Control &&
      Spe(() => ViewerStateMsg.Decode(new byte[] { 16, 0, 0, 0, 0, 0 })) == null &&
      Spe(() => ViewerStateMsg.Decode(new byte[] { 15, 0, 0, 0, 0, 0 })) == "no exception");

    // صورةٌ مصدرها الشاشة العائدة للنافذة (المرآة في C# = الإزاحة نفسُها بلا نسخ)،
    // معها تُبنى العملية 3 وتُشغَّل من جلسةٍ لها صورتها — فمنطقُ الطرفين نفسُه.
    int[] src = Noise(200, 130, 61);
    // An empty op body, used to lay down a full 200×130 rectangle before op 3 is tried.
    var none = new WireWriter(256);
    // Seeds a fresh canvas with src and applies op 3 with dy as 16-bit two's complement. It
    // returns "rejected" for a clean rejection, other exception text, "accepted" when an
    // out-of-bounds op got through, or "ok"/"wrong pixels".
    Func<int, int, int, int, int, string> dispC = (x, y, w, h, dy) => {
      var cv = new ScreenCanvas(); cv.Seed((int[])src.Clone(), 200, 130); cv.Apply(UBody(1, 1, 200, 130, none, 0));
      var wr = new WireWriter(256); wr.U8(3); wr.U16(x); wr.U16(y); wr.U16(w); wr.U16(h); wr.U16(dy & 0xFFFF);
      string e = Spe(() => cv.Apply(UBody(2, 0, 0, 0, wr, 1)));
      if (e != "no exception") return e ?? "rejected";
      // Destination and source rows must both fit. For (0,24,200,106,24) the source rows 0..105
      // and destination rows 24..129 fit; for (0,23,200,100,24) y - dy is -1.
      bool ok = !(w <= 0 || h <= 0 || dy == 0 || x + w > 200 || y + h > 130 || y - dy < 0 || y + h - dy > 130);
      if (!ok) return "accepted";
      var exp = (int[])src.Clone();
      // Each destination row r copies row r - dy of the untouched src, so overlapping ranges give
      // the pure shifted result.
      for (int r = y; r < y + h; r++) Array.Copy(src, (r - dy) * 200 + x, exp, r * 200 + x, w);
      // Besides pixels, the canvas must report exactly the op's rectangle as its only changed
      // rectangle.
      return cv.Px.SequenceEqual(exp) && cv.Rects.SequenceEqual(new int[] { x, y, w, h }) ? "ok" : "wrong pixels";
    };
    Check("★ ث17 النسخ عند النافذة = النقل المرجعي بالبكسل، لأسفل ولأعلى وبصفٍّ واحد متداخل، وحتى حافّة الصورة بالضبط",
      dispC(0, 24, 200, 106, 24) == "ok" && dispC(64, 0, 64, 100, -30) == "ok" && dispC(0, 1, 200, 129, 1) == "ok" &&
      dispC(0, 0, 200, 129, -1) == "ok" && dispC(199, 129, 1, 1, 129) == "ok" && dispC(0, 0, 1, 1, -129) == "ok",
      dispC(0, 24, 200, 106, 24) + " " + dispC(64, 0, 64, 100, -30) + " " + dispC(0, 1, 200, 129, 1) + " " + dispC(0, 0, 200, 129, -1));
    Check("★ ث17 ما خرج عن الصورة ببكسلٍ واحد يُرفض بخطأٍ نظيف: عرضٌ زائد · ارتفاعٌ زائد · مصدرٌ فوق الصورة · مصدرٌ تحتها",
      dispC(1, 24, 200, 106, 24) == "rejected" && dispC(0, 25, 200, 106, 24) == "rejected" &&
      dispC(0, 23, 200, 100, 24) == "rejected" && dispC(0, 0, 200, 100, -31) == "rejected",
      dispC(1, 24, 200, 106, 24) + " " + dispC(0, 25, 200, 106, 24) + " " + dispC(0, 23, 200, 100, 24) + " " + dispC(0, 0, 200, 100, -31));
    Check("إزاحةٌ صفر أو عرضٌ صفر أو ارتفاعٌ صفر ⇒ خطأ نظيف",
      dispC(0, 0, 10, 10, 0) == "rejected" && dispC(0, 30, 0, 10, 5) == "rejected" && dispC(0, 30, 10, 0, 5) == "rejected");
    // الحكمُ المشترك على آلاف العمليات: ما وسعته الصورة نُفّذ بالبكسل، وما لم
    // تسعه رُفض بخطأٍ نظيف — لا استثناء ولا مطابقة جزئية.
    var rnd = new Random(71);
    int applied = 0, rejected = 0;
    string divergence = null;
    for (int i = 0; i < 1000 && divergence == null; i++) {
      // x and y reach up to 3 past the edges and widths and heights up to 8 past them, so a large
      // share of cases must be rejected.
      int x = rnd.Next(204), y = rnd.Next(134);
      int nw = rnd.Next(200 - Math.Min(x, 200) + 8), nh = rnd.Next(130 - Math.Min(y, 130) + 8);
      int dy = rnd.Next(-130, 131);
      // The same fit rule as in dispC, computed independently to predict the outcome.
      bool fits = nw > 0 && nh > 0 && dy != 0 && x + nw <= 200 && y + nh <= 130 && y - dy >= 0 && y + nh - dy <= 130;
      string got = dispC(x, y, nw, nh, dy);
      // The first mismatch is kept as the failure detail and also ends the loop.
      if (got != (fits ? "ok" : "rejected")) divergence = x + "," + y + "," + nw + "," + nh + "," + dy + " ⇒ " + got;
      if (fits) applied++; else rejected++;
    }
    Check("★ ث11 ألف عملية 3 عشوائية: ما وسعته الصورة طُبّق بالبكسل (" + applied + ") وما لم تسعه رُفض بخطأٍ نظيف (" + rejected + ")، ولا استثناء آخر",
      divergence == null && applied >= 100 && rejected >= 500, divergence);

    // ---- الأداء والحدود والممنوع -------------------------------------------
    Console.WriteLine("F194 ت2 خطوة تمرير 72 بكسلاً على 5 ك.ب/ث ودورة 1.5 (متوسّط 5): بلا نسخ ثم بنسخ");
    int plainOps3 = 0;
    // The plain link is brought to a complete picture before the op-3 counter is attached.
    var plain = ScrollLink(Shop.Off0, 5, 1500, false);
    plain.RunUntilComplete(900000);
    // OpsOf decodes a chunk body for 1366×768; element 0 of each op is its code.
    plain.OnChunk = (h, body) => plainOps3 += OpsOf(body, 1366, 768).Count(o => o[0] == 3);
    var sPlain = ScrollSteps(plain, Shop.Off0, 1);
    Check("★ نافذةٌ لم تطلب النسخ (`VCopy`) لا تصلها عملية 3 قطّ — لوحةٌ أقدم تعمل كما كانت",
      sPlain.Exact > 0 && plainOps3 == 0 && plain.S.Copies == 0 && plain.S.CopyRows == 0, plainOps3 + " " + plain.S.Copies);
    int ops3 = 0, late = 0, wrongRows = 0;
    long rows3 = 0, seenRows = 0;
    var copy = ScrollLink(Shop.Off0, 5, 1500, true);
    copy.RunUntilComplete(900000);
    // تحقّقٌ بعدَ الطرف: عند نهاية كل قطعة تُقارَن كلُّ صفوف النسخ بما على الشاشة
    // في موضعها الجديد بعد العملية نفسها — أيُّ صفٍّ ناقص لن يظهر. الحساب في
    // `OnSent` لأنّ حالة العميل الواردة تُقرأ قبل تطبيق عملياتها.
    copy.OnSent = (inflight, window, fr) => {
      foreach (var o in OpsOf(HostBody(fr), 1366, 768))
        if (o[0] == 3) for (int y = o[2]; y < o[2] + o[4]; y++) {
          seenRows++;
          for (int x = o[1], a = y * 1366 + x; x < o[1] + o[3]; x++, a++)
            if (copy.Canvas.Px[a - o[5] * 1366] != copy.Screen.Img[a]) { wrongRows++; break; }
        }
    };
    copy.OnChunk = (h, body) => {
      var chunk = OpsOf(body, 1366, 768);
      foreach (var o in chunk) if (o[0] == 3) { ops3++; rows3 += o[4]; }
      // Counts chunks in which an op 3 appears after some other op.
      if (chunk.SkipWhile(o => o[0] == 3).Any(o => o[0] == 3)) late++; // النسخ أوّل ما في قطعته
    };
    var sCopy = ScrollSteps(copy, Shop.Off0, 1);
    // Mirror errors are compared only when the canvas has caught up with the session; otherwise -1
    // fails the check.
    long mirror = copy.Canvas.LastSeq == copy.S.LastSeq ? copy.S.MirrorErrors(copy.Canvas.Px) : -1;
    Check("★ ث17 بنسخ: كل خطوةٍ تكتمل بالبكسل، والمرآة 0، والنسخ أوّل ما في قطعته دائماً، وعدّاد الجلسة = ما عُدّ من القطع نفسها (" + ops3 + " مستطيلاً · " + rows3 + " صفّاً)",
      sCopy.Exact > 0 && copy.Same() && mirror == 0 && late == 0 && ops3 > 0 && ops3 == copy.S.Copies && rows3 == copy.S.CopyRows,
      "mirror=" + mirror + " late=" + late + " ops3=" + ops3 + "/" + copy.S.Copies + " rows=" + rows3 + "/" + copy.S.CopyRows);
    // The check requires both sides: copy within every limit and plain beyond every limit.
    Check("★ خطوة التمرير: التغطية " + sPlain.Cover + " ⟵ " + sCopy.Cover + " جزءاً (الحدّ " + StepCoverMax +
      ") · التمام " + sPlain.Exact + " ⟵ " + sCopy.Exact + " (الحدّ " + StepExactMax + ") · البايتات " +
      Kb(sPlain.Bytes) + " ⟵ " + Kb(sCopy.Bytes) + " ك.ب (الحدّ " + Kb(StepBytesMax) + ")",
      sCopy.Cover > 0 && sCopy.Cover <= StepCoverMax && sCopy.Exact <= StepExactMax && sCopy.Bytes <= StepBytesMax &&
      sPlain.Cover > StepCoverMax && sPlain.Exact > StepExactMax && sPlain.Bytes > StepBytesMax);
    // العودة فوق ما سبق عرضه: كلفةٌ معروفة لا تُستر — المنسوخ لا يدخل ذاكرة المربّعات.
    var bPlain = ScrollSteps(plain, 840, -1);
    var bCopy = ScrollSteps(copy, 840, -1);
    Check("الرجوع إلى ما سبق عرضه (كلفةٌ معروفة: المنسوخ لا يدخل ذاكرة المربّعات): التغطية " +
      bPlain.Cover + " ⟵ " + bCopy.Cover + " (الحدّ " + BackCoverMax + ") · التمام " + bPlain.Exact + " ⟵ " +
      bCopy.Exact + " (الحدّ " + BackExactMax + ") · البايتات " + Kb(bPlain.Bytes) + " ⟵ " +
      Kb(bCopy.Bytes) + " ك.ب — ويكتمل بالبكسل",
      bCopy.Exact > 0 && bPlain.Exact > 0 && bCopy.Cover <= BackCoverMax && bCopy.Exact <= BackExactMax && copy.Same() && plain.Same());
    // seenRows equal to rows3 shows that every copied row counted at chunk time was also inspected
    // at send time.
    Check("★ ث17 لا نسخ بلا مطابقة: كل صفٍّ نُسخ في الاتجاهين (" + seenRows + ") يساوي — بكسلاً ببكسل — ما على الشاشة في موضعه الجديد",
      wrongRows == 0 && seenRows > 0 && seenRows == rows3 && rows3 == copy.S.CopyRows, "wrong=" + wrongRows + " seen=" + seenRows + " rows=" + rows3 + "/" + copy.S.CopyRows);

    // اشتقاقٌ حيّ لا دفعة وقت الترحيب: حالةُ النافذة تُحسم بآخر رسالةٍ ﻻ أوّلها —
    // إعلانٌ بـ`V` يُخدم فوراً ويتوقّف النسخ، ولا ما جاء بعده ينقض.
    int frozen = ops3;
    copy.S.OnViewerState(new ViewerStateMsg { X = 65535, Y = 65535 });
    var after = ScrollMeasure(copy, () => Shop.Fill(copy.Screen.Img, 552), 900000);
    Check("آخر حالةٍ من النافذة هي الحكم: بعد حالةٍ بلا «أنسخ» يكتمل التمرير بالمربّعات وحدها ولا عملية 3",
      after.Exact > 0 && ops3 == frozen && copy.Same(), frozen + " ⟵ " + ops3);

    // ---- التمرير المتواصل ---------------------------------------------------
    Console.WriteLine("F194 ت2 التمرير المتواصل: عشر خطواتٍ كل 300 جزء (3 مواضع)");
    var burstPlain = ScrollBurst(5, 1500, false);
    var burstCopy = ScrollBurst(5, 1500, true);
    // The limit is 120% in integers: a plain time of 1000 allows up to 1200.
    Check("5 ك.ب/ث ودورة 1.5: تمام الأخيرة " + burstPlain.Exact + " ⟵ " + burstCopy.Exact + " جزءاً (الحدّ " +
      burstPlain.Exact * 12 / 10 + ": لا أسوأ من +20%) · البايتات " + Kb(burstPlain.Bytes) + " ⟵ " + Kb(burstCopy.Bytes) + " ك.ب",
      burstPlain.Exact > 0 && burstCopy.Exact > 0 && burstCopy.Exact <= burstPlain.Exact * 12 / 10);
    var burstPlainFast = ScrollBurst(20, 300, false);
    var burstCopyFast = ScrollBurst(20, 300, true);
    Check("★ 20 ك.ب/ث ودورة 0.3: تمام الأخيرة " + burstPlainFast.Exact + " ⟵ " +
      burstCopyFast.Exact + " جزءاً (الحدّ " + BurstExactMax + ") · البايتات " + Kb(burstPlainFast.Bytes) + " ⟵ " +
      Kb(burstCopyFast.Bytes) + " ك.ب (الحدّ " + Kb(BurstBytesMax) + ")",
      burstCopyFast.Exact > 0 && burstCopyFast.Exact <= BurstExactMax && burstCopyFast.Bytes <= BurstBytesMax &&
      burstPlainFast.Exact > BurstExactMax && burstPlainFast.Bytes > BurstBytesMax);
    ScrollTorture();

    ScrollResumeChecks();
    ScrollCoreChecks();
  }
  /// 60 عملية على كل خطّ: ضغطاتٌ متفاوتة المقدار وعكسها، وقفزاتٌ بعيدة،
  /// ورسومٌ صغيرة وكتلٌ متغيّرة فوق القائمة. على كل خطٍّ: كل مجموعةٍ تكتمل،
  /// ومرآةُ الجلسة بلا أخطاء، والنهاية مطابقةٌ للمصدر بالبكسل.
  private static void ScrollTorture() {
    Console.WriteLine("F194 ت2 اختبار العذاب: 60 عملية على كل خطّ (ث13 · ث17)");
    // Four link settings given as {kbps, rtt}; the seed depends on kbps, so each setting replays
    // its own sequence.
    foreach (int[] t in new[] { new[] { 5, 1500 }, new[] { 20, 300 }, new[] { 100, 300 }, new[] { 1000, 20 } }) {
      var rnd = new Random(4321 + t[0]);
      int off = Shop.Off0, stalls = 0, shots = 0;
      long mirror = 0;
      var L = ScrollLink(off, t[0], t[1], true);
      for (int i = 0; i < 60; i++) {
        // k values 0..5 scroll (about 60%), 6 redraws the window, 7 draws glyphs, 8 jumps and 9
        // writes a random block.
        int k = rnd.Next(10);
        if (k < 6) { // ضغطة، أحياناً بالعكس، ومرّةً إعادة شاشةٍ قصيرة
          int d = rnd.Next(-200, 201);
          // A zero delta becomes 24 so every scroll moves, and the result is clamped to 0..5400.
          // From 100 with d = -150 the offset becomes 0.
          off = Math.Max(0, Math.Min(5400, off + (d == 0 ? 24 : d)));
          Shop.Fill(L.Screen.Img, off);
          shots++;
        } else if (k == 6) {
          Shop.Window(L.Screen.Img);
        } else if (k == 7) {
          for (int g = 0; g < 3; g++) Shop.Glyph(L.Screen.Img, 1366, 420 + rnd.Next(60) * 8, 730, rnd.Next(48), 0x0F172A, 0xFFFFFF);
        } else if (k == 8) { // قفزةٌ إلى موضعٍ بعيد
          off = rnd.Next(0, 5400);
          Shop.Fill(L.Screen.Img, off);
        } else { // كتلةٌ متغيّرة فوق القائمة
          int lx = 203 + rnd.Next(760), ly = 100 + rnd.Next(500);
          // The 200×100 block starts at x 203..962 and y 100..599, so it ends by x 1162 and y 699,
          // inside 1366×768.
          for (int r = ly; r < ly + 100; r++) for (int x = lx; x < lx + 200; x++) L.Screen.Img[r * 1366 + x] = rnd.Next(1 << 24);
        }
        // نناوبُ بين مجموعاتٍ كاملة ومجموعاتٍ مؤجّلةٍ تقطع عليها ضغطةٌ جديدة
        if (rnd.Next(3) == 0) {
          if (L.RunUntilComplete(900000) < 0) stalls++;
          if (L.Canvas.LastSeq == L.S.LastSeq) mirror += L.S.MirrorErrors(L.Canvas.Px); // المرآة تُشتقّ بآخر رسالةٍ ﻻ بأيٍّ
        }
        else mirror += RunMirrored(L, rnd.Next(0, 1500));
      }
      if (L.RunUntilComplete(900000) < 0) stalls++;
      // After the final completion, mirror errors are added without the sequence guard.
      mirror += L.S.MirrorErrors(L.Canvas.Px);
      // Also requires at least one copy rectangle, so the setting actually exercised op 3.
      Check("★ " + t[0] + " ك.ب/ث ودورة " + t[1] / 1000.0 + ": " + shots + " تمريراً · لم يكتمل " + stalls +
        " · أخطاء المرآة " + mirror + " · " + L.S.Copies + " مستطيل نسخ · النهاية = المصدر بالبكسل",
        stalls == 0 && mirror == 0 && L.Same() && L.S.Copies > 0);
    }
  }
}

}
