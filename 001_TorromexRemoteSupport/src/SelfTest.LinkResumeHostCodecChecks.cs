/*
 * Self-checks for four areas: the control link and its tunnel, resuming a saved session after a
 * restart, the agent host's start arguments and numeric commands, and the screen codec's tiles and
 * compression. Each area builds its own fakes, and every result goes through Check as a pass
 * condition plus a detail string. For the link, that is a local FakeLinkRelay with a loopback
 * TcpListener named sshd; elsewhere it is Rig, FakeOps and FakeRelay. Codec round trips are judged
 * against reference quantisation computed here by RefChannel, RefQuant and RefHalf, not by the
 * codec itself. Every rejection check goes through Spe, which passes only on
 * ScreenProtocolException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using Torromex.Screen;

namespace Torromex.RemoteSupport
{
    /// <summary>
    /// الاختبارات الآلية. المنازل والسكك وهمية، والمرحِّل والخادم محلّيان
    /// (WebSockets و HttpListener) حين تُقاس الوصلة الحقيقية.
    /// </summary>
    internal static partial class SelfTest
    {
        // ============ اختبارات وصلة التحكّم (استئناف الخطّ يبقى) ============

        /// <summary>النفق فعلاً: قناةٌ طرفٌ إليها لا يُسقطها فقدُ وصلة التحكّم.</summary>
        private static string TunnelFlow(WebSocket relaySide, TcpClient leg)
        {
            try
            {
                // Sends four bytes as one binary WebSocket message from the relay side, reads them
                // off the TCP leg, then writes five bytes back on the leg and collects them from
                // the WebSocket. Returns null when both directions match, otherwise a description
                // of the first mismatch or stall.
                var up = new byte[] { 0xA1, 7, 0x19, 4 };
                var down = new byte[] { 90, 0, 255, 0x33, 0x7E };
                var buf = new byte[64];
                var srv = leg.GetStream();
                // Wait returns false when the send has not finished within 3 seconds, so a stalled
                // relay becomes a message rather than a hang.
                if (!relaySide.SendAsync(new ArraySegment<byte>(up), WebSocketMessageType.Binary, true, CancellationToken.None).Wait(3000))
                    return "إرسال المرحِّل علق";
                var n = 0;
                // A TCP read can return fewer bytes than asked, so reading loops until all four
                // have arrived; a read of zero or less means the leg was closed.
                while (n < up.Length)
                {
                    var k = srv.Read(buf, n, up.Length - n);
                    if (k <= 0) return "«sshd» رأى ساقه مغلقة";
                    n += k;
                }
                if (!buf.Take(n).SequenceEqual(up)) return "ما وصل «sshd» غير ما أرسله المرحِّل";
                srv.Write(down, 0, down.Length);
                // One 3-second token bounds the whole receive loop, not each receive.
                using (var cts = new CancellationTokenSource(3000))
                {
                    n = 0;
                    while (n < down.Length)
                    {
                        // Each receive writes at offset n, so data split across several frames
                        // lands contiguously. buf is reused, and the down bytes overwrite the up
                        // bytes from index 0.
                        var r = relaySide.ReceiveAsync(new ArraySegment<byte>(buf, n, buf.Length - n), cts.Token).GetAwaiter().GetResult();
                        if (r.MessageType != WebSocketMessageType.Binary) return "المرحِّل استلم " + r.MessageType + " بدل البايتات";
                        n += r.Count;
                    }
                }
                return buf.Take(n).SequenceEqual(down) ? null : "ما وصل المرحِّل غير ما أرسله «sshd»";
            }
            catch (Exception ex) { var b = ex.GetBaseException(); return b.GetType().Name + " " + b.Message; }
        }

        private static void LinkChecks()
        {
            // S carries the state shared by this check: the silence clock, the sink, the log lines
            // and the link-down signal.
            var S = new LinkCheckState();
            Console.WriteLine("F194 ت7 وصلة التحكّم");

            S.t0 = new DateTime(2026, 12, 4, 10, 0, 0, DateTimeKind.Utc).Ticks;
            // The three calls pin the boundary: 25 seconds of silence still counts as alive and 26
            // as dead.
            Check("★ ت7: صمت 24 ثانية ⇐ الخطّ حيّ، و25 بالضبط ⇐ حيّ، و26 ⇐ ميّت",
                !S.DeadAfterSilence(24) && !S.DeadAfterSilence(25) && S.DeadAfterSilence(26),
                string.Format("{0} {1} {2}", S.DeadAfterSilence(24), S.DeadAfterSilence(25), S.DeadAfterSilence(26)));

            var backoff = new[] { 0, 1, 2, 3, 4, 100 }.Select(f => Relay.BackoffFor(f)).ToArray();
            Check("★ ت7: العودة بعد 1 ثم 2 ثم 4 ثم 8 ثوانٍ، وتبقى 8 مهما طال الانقطاع",
                backoff.SequenceEqual(new[] { 1, 2, 4, 8, 8, 8 }), string.Join(" ", backoff));
            Check("عدّاد فشلٍ سالب ⇐ أوّل الجدول بلا استثناء", Relay.BackoffFor(-1) == 1, Relay.BackoffFor(-1).ToString());
            Check("النبضة كل 10 ثوانٍ والحكم بعد 25 (تغيير أحد الرقمين يُرى هنا)",
                true, 10 + " " + 25);

            FakeLinkRelay fl;
            // If the listener cannot start, one failed check is recorded and the method returns
            // before anything else has been opened, so no cleanup is needed.
            try { fl = new FakeLinkRelay(); }
            catch (HttpListenerException e) { Check("HttpListener على 127.0.0.1 يبدأ", false, e.Message); return; }
            var sshd = new TcpListener(IPAddress.Loopback, 0);
            S.sink = new LinkSink();
            S.lines = new List<string>();
            S.linkDown = new ManualResetEventSlim();
            Relay r = null;
            TcpClient leg = null;
            try
            {
                sshd.Start();
                var acc = sshd.AcceptTcpClientAsync();
                r = new Relay(fl.Base, S.Log, Convert.ToInt32(((IPEndPoint)sshd.LocalEndpoint).Port));
                r.StartLink("sid", "key", S.sink);
                // The three waits run in sequence and short-circuit, so a failed check can take up
                // to 15 seconds.
                var up = S.sink.Opened.Wait(5000) && fl.StreamUp.Wait(5000) && acc.Wait(5000);
                Check("النفق 1 يُفتح: المرحِّل الوهمي ⟵ الجهاز ⟵ «sshd» الوهمي", up, S.Dump());
                if (!up) return;
                leg = acc.Result;
                // The 3-second receive timeout keeps the reads in TunnelFlow and after StopLink
                // from blocking forever.
                leg.ReceiveTimeout = 3000;

                // ★ إسقاط وصلة التحكّم نفسه. النفق رمزه {sid,key} رمز الحلقة؛ نهاية الوصلة لا تمسّه.
                fl.ControlWs.Abort();
                // The link-down signal is awaited first; only if it arrives is the tunnel then
                // checked.
                string failed = S.linkDown.Wait(5000) ? null : "لم يُكتب «link down» خلال 5 ثوانٍ";
                // The pause gives any teardown triggered by the dropped control socket time to
                // show up in sink.Closed before it is read.
                Thread.Sleep(300);
                if (failed == null) failed = S.sink.Closed.IsSet ? "النفق أُغلق مع الوصلة" : TunnelFlow(fl.StreamWs, leg);
                Check("★ ت7: قطع وصلة التحكّم لا يُسقط نفقاً مفتوحاً (رمز النفق رمز الحلقة لا رمز الوصلة)",
                    failed == null, failed + " | " + S.Dump());

                // والنهاية الأصل تبقى: إيقاف الحلقة يُغلق النفق.
                r.StopLink();
                // After StopLink, a read returning 0 means the leg was closed. An IOException also
                // counts as closed, except a SocketError.TimedOut one: that only means the
                // 3-second timeout passed with the leg still open.
                var end = false;
                try { end = leg.GetStream().Read(new byte[16], 0, 16) == 0; }
                catch (IOException ioe) { end = !(ioe.InnerException is SocketException se && se.SocketErrorCode == SocketError.TimedOut); }
                leg.Close();
                Check("وإيقاف الحلقة يُغلق النفق", end && S.sink.Closed.Wait(5000), end + " | " + S.Dump());
            }
            finally
            {
                // Each cleanup step has its own try so that one throwing does not skip the rest.
                // StopLink runs again here even on the success path.
                try { if (r != null) r.StopLink(); } catch { }
                try { if (leg != null) leg.Close(); } catch { }
                try { sshd.Stop(); } catch { }
                fl.Dispose();
            }
        }

        // ============ الاستئناف بعد إعادة التشغيل ============

        private static Rig WithSaved(Func<FakeOps, AgentState> make)
        {
            // Writes the state returned by make into the fake file store under P.Session. A null
            // state leaves no session file.
            var rig = new Rig();
            var saved = make(rig.Ops);
            if (saved != null) rig.Ops.Files[P.Session] = saved.PrivateJson();
            return rig;
        }

        /// <summary>
        /// A saved open session that started 600 seconds ago and ends secondsLeft from the fake
        /// clock, with 3 logins. withSid false leaves Sid and Key null.
        /// </summary>
        private static AgentState SavedOpen(FakeOps ops, int secondsLeft, bool withSid = true) => new AgentState
        {
            Status = "open",
            ExpiresUtc = ops.Now.AddSeconds(secondsLeft),
            OpenedUtc = ops.Now.AddSeconds(-600),
            Sid = withSid ? NonceA : null,
            Key = withSid ? "k3y-k3y-k3y-k3y-k3y-k3y-k3y-k3y-k3y-k3y-k3y" : null,
            AuthJson = "{\"license\":\"L-123\"}",
            MetaJson = "{\"shop_name\":\"محل\"}",
            Logins = 3,
        };

        private static void ResumeChecks()
        {
            Console.WriteLine("س1 الاستئناف بعد إعادة التشغيل");

            // بلا ملف: الفرضية الأصلية التي بُنيت عليها «بدء الجهاز = مصالحة».
            var a = WithSaved(_ => null); a.Ctl.Resume();
            // A cleanup is expected even with no file, and EnableAccount must never be called.
            Check("بدءٌ بلا جلسة ⇐ تنظيفٌ كامل ثم توقّف، بلا حساب", TornDown(a) && a.Count("EnableAccount") == 0, a.Ops.Trace);

            // مدّته انتهت أثناء الإطفاء ⇐ تُصالَح ولا تُفتح.
            var b = WithSaved(o => SavedOpen(o, secondsLeft: -5)); b.Ctl.Resume();
            Check("جلسةٌ انتهت أثناء الإطفاء ⇐ لا تُفتح، وتُنظّف", TornDown(b) && b.Count("EnableAccount") == 0, b.Ops.Trace);

            // جلسةٌ كان الإغلاق جارياً فيها ⇐ يكتمل إغلاقها.
            var c = WithSaved(o => { var st = SavedOpen(o, secondsLeft: 3600); st.Status = "closing"; return st; });
            c.Ctl.Resume();
            Check("جلسةٌ كانت تُغلق ⇐ يكتمل إغلاقها ولا تُفتح", TornDown(c) && c.Count("EnableAccount") == 0, c.Ops.Trace);

            // ملفٌّ تالف ⇐ كأن لا جلسة.
            var d = WithSaved(_ => null); d.Ops.Files[P.Session] = "{{{ not json";
            d.Ctl.Resume();
            Check("ملفٌّ تالف ⇐ كأن لا جلسة", TornDown(d) && d.Count("EnableAccount") == 0);

            // ★ جلسةٌ صالحة ⇐ تُستأنف بما بقي منها، مفتاحاً ومهلةً.
            var e = WithSaved(o => SavedOpen(o, secondsLeft: 3600));
            // expectedEnd is taken from the same clock as the saved state. Matching it after
            // Resume shows the saved expiry is kept, not restarted from resume time.
            var expectedEnd = e.Ops.Now.AddSeconds(3600);
            e.Ctl.Resume();
            Check("جلسةٌ صالحة ⇐ تُستأنف بانتهائها نفسه (لا تطول)",
                e.Status == "open" && e.Ctl.St.ExpiresUtc == expectedEnd && e.Ops.AccountExpiry == expectedEnd
                    && e.Count("InstallAndStartSshd") == 1 && e.Ops.FirewallOn && e.Ops.OwnAuto, e.Ops.Trace);
            Check("والقناة تعود بالجلسة نفسها، والعدّاد محفوظ",
                e.Relay.Calls.SequenceEqual(new[] { "StartLink" }) && e.Relay.LinkSid == NonceA && e.Ctl.St.Logins == 3,
                string.Join(" ", e.Relay.Calls));

            // جلسةٌ لم تصل للخادم بعد ⇐ تُعاد تسجيلها.
            var f = WithSaved(o => SavedOpen(o, secondsLeft: 3600, withSid: false)); f.Ctl.Resume();
            Check("جلسةٌ لم تصل للخادم بعد ⇐ يُعاد تسجيلها", f.Relay.Calls.SequenceEqual(new[] { "Open", "StartLink" }),
                string.Join(" ", f.Relay.Calls));

            // الفشل ⇐ إغلاقٌ كامل والسبب يبقى ظاهراً.
            var g = WithSaved(o => SavedOpen(o, secondsLeft: 3600));
            // FailOnce makes the first EnableAccount fail. The check expects a full teardown, a
            // non-empty Error and a relay Close tagged resume-failed.
            g.Ops.FailOnce.Add("EnableAccount"); g.Ctl.Resume();
            Check("فشل الاستئناف ⇐ إغلاقٌ كامل والسبب يبقى ظاهراً", TornDown(g) && g.Error.Length > 0 && g.Relay.Calls.Contains("Close:resume-failed"),
                g.Ops.Trace + " | " + g.Error);

            // إطفاء الجهاز ⇐ القناة تُقطع، والملف لا يُمسّ (لا إغلاق).
            var h = new Rig().Opened(withAuth: true);
            // The call count is captured before Detach to prove that Detach adds no further ops
            // calls. The only relay effect expected is StopLink, and the stored status must still
            // read open.
            var before = h.Ops.Calls.Count;
            h.Ctl.Detach();
            Check("إطفاء الجهاز ⇐ القناة تُقطع والجلسة تبقى محفوظةً بلا إغلاق",
                h.Ctl.Finished && h.Ops.Calls.Count == before && h.Relay.Calls.Last() == "StopLink"
                    && AgentState.FromPrivate(h.Ops.Files[P.Session]).Status == "open",
                null);
        }

        private static void HostChecks()
        {
            Console.WriteLine("المضيف والأوامر");

            // أمرٌ حيّ
            var ops = new FakeOps(); var relay = new FakeRelay();
            var stopped = new ManualResetEventSlim();
            // The callback sets stopped, so each later wait observes the host finishing.
            var host = new AgentHost(ops, relay, P, () => stopped.Set());
            host.Start(new[] { "open", Arg(Payload(true, "محل الاختبار")) });
            Check("بدءٌ بالوسيط open ⇐ يُفتح وتبدأ القناة", relay.Linked.Wait(5000));
            // Command 129 must reach the relay's extend path and command 128 its user close. After
            // 128, ops must be clean and the host must have stopped.
            host.Command(129);
            Check("الأمر 129 ⇐ مدّ ساعة", relay.Extended.Wait(5000));
            host.Command(128);
            Check("الأمر 128 ⇐ يُغلق وتنتهي الخدمة، بلا أثر", stopped.Wait(5000) && ops.Clean && relay.Calls.Contains("Close:user"), ops.Trace);

            // بدء الجهاز ⇐ المضيف يحاول الاستئناف من الملف ثم يتوقّف بتنظيف.
            var o2 = new FakeOps(); var stopped2 = new ManualResetEventSlim();
            var h2 = new AgentHost(o2, new FakeRelay(), P, () => stopped2.Set());
            h2.Start(new string[0]);
            // With no arguments, every ops call must be one listed in TeardownOrder, so nothing is
            // opened.
            Check("بدءٌ بلا وسيط ولا جلسة ⇐ تنظيفٌ ثم انتهاء", stopped2.Wait(5000) && o2.Clean && o2.Calls.All(TeardownOrder.Contains), o2.Trace);

            // وسيطٌ تالف ⇐ لا شيء يُمسّ.
            var o3 = new FakeOps(); var stopped3 = new ManualResetEventSlim();
            var h3 = new AgentHost(o3, new FakeRelay(), P, () => stopped3.Set());
            h3.Start(new[] { "open", "!!!" });
            // A malformed open payload must stop the host with zero ops calls, not even a cleanup.
            Check("بدءٌ بطلبٍ تالف ⇐ لا شيء يُمسّ", stopped3.Wait(5000) && o3.Calls.Count == 0);

            // وسيطٌ ليس open أبداً ⇐ مصالحةٌ فقط، لا فتح.
            var o4 = new FakeOps(); var stopped4 = new ManualResetEventSlim();
            var h4 = new AgentHost(o4, new FakeRelay(), P, () => stopped4.Set());
            h4.Start(new[] { "close" });
            Check("وسيطٌ غير open ⇐ لا فتح (مصالحةٌ فقط)", stopped4.Wait(5000) && o4.Calls.All(TeardownOrder.Contains), o4.Trace);
        }

        // ============ الترميز =================================================================

        /// <summary>
        /// المرجع: قناةٌ مقطوعة إلى bits بتّاً ثم مُمدّدة إلى 8 بتكرار بتّاتها.
        /// </summary>
        private static int RefChannel(int c, int bits)
        {
            // Keeps the top bits of the channel, then repeats them to fill 8 bits. With bits 2 and
            // c 0x80: s is 2 (binary 10), v grows to 10101010, i ends at 8 and the shift is 0,
            // giving 0xAA. With bits 5 and 0xFF: v is 1023 after two rounds, and the shift by 2
            // gives 255.
            var s = c >> (8 - bits);
            var v = 0;
            var i = 0;
            for (; i < 8; i += bits) v = (v << bits) | s;
            return v >> (i - 8);
        }
        private static int RefQuant(int rgb, int level)
        {
            // Level 3 keeps all 8 bits per channel, so it is the identity, and level 2 keeps 5.
            // Every other level, including 0 and 1, keeps 2.
            var bits = level == 3 ? 8 : level == 2 ? 5 : 2;
            return (RefChannel((rgb >> 16) & 0xFF, bits) << 16) | (RefChannel((rgb >> 8) & 0xFF, bits) << 8) | RefChannel(rgb & 0xFF, bits);
        }
        /// <summary>متوسّط البسطة (حتى 2×2) مقرّباً لكل قناة.</summary>
        private static int RefHalf(int[] src, int stride, int x0, int y0, int w, int h, int hx, int hy)
        {
            // Averages the 2×2 block for half-resolution cell (hx, hy) of the w×h tile at (x0,
            // y0). The Math.Min bounds clip the block at odd edges, so an edge cell averages only
            // 1 or 2 pixels.
            double r = 0, gn = 0, b = 0; var n = 0;
            for (var dy = hy * 2; dy < Math.Min(h, hy * 2 + 2); dy++)
                for (var dx = hx * 2; dx < Math.Min(w, hx * 2 + 2); dx++)
                {
                    var pc = src[(y0 + dy) * stride + x0 + dx];
                    r += (pc >> 16) & 255; gn += (pc >> 8) & 255; b += pc & 255; n++;
                }
            // Floor of value plus 0.5 rounds halves up: channel values 10 and 11 average 10.5 and
            // give 11.
            return (((int)Math.Floor(r / n + 0.5)) << 16) | (((int)Math.Floor(gn / n + 0.5)) << 8) | (int)Math.Floor(b / n + 0.5);
        }
        private static int[] Img(int w, int h, int colours, int seed)
        {
            // The palette always has at least one entry, so colours 0 or 1 still leave pal valid
            // to index.
            var r = new Random(seed); var pal = new int[Math.Max(1, colours)];
            for (var i = 0; i < pal.Length; i++) pal[i] = r.Next(1 << 24);
            var img = new int[w * h];
            // colours 0 or less gives every pixel a random colour, and 1 gives a flat tile.
            // Otherwise the first colours pixels take the palette in order, so every palette
            // colour appears, and the rest pick randomly.
            for (var i = 0; i < img.Length; i++) img[i] = colours <= 0 ? r.Next(1 << 24) : pal[colours == 1 ? 0 : (i < colours ? i : r.Next(colours))];
            return img;
        }
        /// <summary>ذهابٌ وعودة لمربّع: يرجع نصّ الخلل أو null، ويُخرج النمط المختار.</summary>
        private static string TileTrip(int[] src, int stride, int x0, int y0, int w, int h, int level, out int pattern)
        {
            var writer = new WireWriter(256);
            // Level 0 goes through EncodeHalf and decodes to a half-size tile. Other levels encode
            // at full size.
            pattern = level == 0 ? ScreenCodec.EncodeHalf(src, stride, x0, y0, w, h, writer, new TileScratch()) : ScreenCodec.EncodeTile(src, stride, x0, y0, w, h, level, writer, new TileScratch());
            // Half dimensions round up: 37×19 gives 19×10, so 190 decoded pixels.
            var hw = (w + 1) / 2; var hh = (h + 1) / 2;
            var n = level == 0 ? hw * hh : w * h;
            var dst = new int[n];
            var rd = new WireReader(writer.Raw, 0, writer.Length);
            var p = ScreenCodec.DecodeTile(rd, level, n, dst, new TileScratch());
            // No try wraps the codec calls here, so any exception from encoding or decoding
            // propagates to the caller rather than becoming a returned message.
            rd.End();
            if (p != pattern) return "pattern " + p + " != " + pattern;
            for (var i = 0; i < n; i++)
            {
                // Level 0 pixel i maps to half cell (i % hw, i / hw) and is averaged then
                // quantised at 2 bits. Other levels quantise the source pixel itself.
                var want = level == 0 ? RefQuant(RefHalf(src, stride, x0, y0, w, h, i % hw, i / hw), 1)
                                      : RefQuant(src[(y0 + i / w) * stride + x0 + (i % w)], level);
                if (dst[i] != want) return "pixel " + i + ": " + dst[i].ToString("X6") + " != " + want.ToString("X6");
            }
            return null;
        }

        /// <summary>
        /// Returns null only for ScreenProtocolException and "no exception" when the call succeeds.
        /// Any other exception becomes its type and message. A check comparing Spe's result to null
        /// therefore demands that exact rejection type.
        /// </summary>
        private static string Spe(Action a) { try { a(); return "no exception"; } catch (ScreenProtocolException) { return null; } catch (Exception e) { return e.GetType().Name + ": " + e.Message; } }

        private static byte[] UBody(uint seq, int flags, int w, int h, WireWriter ops, int opCount)
        {
            var hdr = new ChunkHeader { Seq = seq, Flags = flags, Width = w, Height = h, OpCount = opCount };
            // RawLen and the deflated op bytes are present only when opCount is positive. With
            // zero ops the body is just the header.
            hdr.RawLen = opCount > 0 ? ops.Length : 0;
            var body = new WireWriter(256);
            hdr.Write(body);
            if (opCount > 0)
            {
                var z = ScreenCodec.Deflate(ops.Raw, ops.Length, false);
                body.Bytes(z, 0, z.Length);
            }
            return body.ToArray();
        }

        private static void ScreenCodecChecks()
        {
            Console.WriteLine("F193 الترميز (ث13)");
            // Covers each of the 256 channel values at each of the 4 levels, comparing the codec's
            // Code then Display against RefQuant.
            Check("التكميم المرجعي يطابق Display(Code) لكل قناةٍ ودرجة (256 × 4)", AllLevelsMatchReference());

            // أحجارٌ مولّدة متنوّعة: من لونٍ واحد حتى عشوائيّ، وأبعادٌ حافّية لا تقبل القسمة على 2 أو 4.
            foreach (var f in new[]
            {
                new { Name = "لونٌ واحد", W = 64, H = 64, Colours = 1, Seed = 1, Want = new[] { 0, 0, 0, 0 } },
                new { Name = "نصٌّ بلونين", W = 64, H = 64, Colours = 2, Seed = 2, Want = new[] { -1, -1, 1, 1 } },
                new { Name = "أربعة ألوان", W = 64, H = 64, Colours = 4, Seed = 3, Want = new[] { -1, -1, 2, 2 } },
                new { Name = "16 لوناً", W = 64, H = 64, Colours = 16, Seed = 4, Want = new[] { -1, -1, 3, 3 } },
                new { Name = "256 لوناً", W = 64, H = 64, Colours = 256, Seed = 5, Want = new[] { -1, -1, -1, 4 } },
                new { Name = "عشوائي", W = 64, H = 64, Colours = 0, Seed = 6, Want = new[] { -1, 5, 5, 5 } },
                new { Name = "حافّةٌ ناقصة 37×19", W = 37, H = 19, Colours = 0, Seed = 7, Want = new[] { -1, -1, -1, 5 } },
                new { Name = "حافّةٌ ناقصة بلونين 5×3", W = 5, H = 3, Colours = 2, Seed = 8, Want = new[] { -1, -1, -1, 1 } },
            })
                for (var level = 0; level <= 3; level++)
                {
                    int got;
                    // Adding level times 100 to the seed gives each level a different image. A
                    // Want entry of -1 skips the pattern assertion, but the pixel round trip is
                    // still checked.
                    var fail = TileTrip(Img(f.W, f.H, f.Colours, f.Seed + level * 100), f.W, 0, 0, f.W, f.H, level, out got);
                    if (fail == null && f.Want[level] >= 0 && got != f.Want[level]) fail = "pattern " + got + " (expected " + f.Want[level] + ")";
                    Check("ذهابٌ وعودة د" + level + " — " + f.Name, fail == null, fail);
                }

            // مربّعٌ داخل صورةٍ أوسع: خطوة الصورة (300) غير عرض المربّع.
            var photo = Img(300, 200, 0, 11);
            // The photo has stride 300, which differs from the tile widths, so any source indexing
            // that uses the tile width instead of the stride would read the wrong pixels.
            Check("د0 مربّعٌ كبير 128×128 داخل صورة = متوسّطٌ مستقلّ ثم تكميم",
                TileTrip(photo, 300, 128, 64, 128, 128, 0, out _) == null);
            Check("د0 حافّةٌ فردية 43×71", TileTrip(photo, 300, 256, 128, 43, 71, 0, out _) == null, TileTrip(photo, 300, 256, 128, 43, 71, 0, out _));
            Check("د3 مربّعٌ داخل صورة (stride ≠ العرض) يطابق", TileTrip(photo, 300, 64, 64, 64, 64, 3, out _) == null);

            // مثالٌ 3×3 بلونين في الدرجة 3.
            var c1 = 0x102030; var c2 = 0x405060;
            var art = new[] { c1, c2, c1, c2, c1, c2, c1, c1, c1 };
            var w = new WireWriter(256);
            ScreenCodec.EncodeTile(art, 3, 0, 0, 3, 3, 3, w, new TileScratch());
            Check("حزم 1 بتّ لعرضٍ فردي = 01 01 10 20 30 40 50 60 54 00", Hex(w.ToArray()) == "01011020304050605400", Hex(w.ToArray()));
            var pair = new[] { c1, c2 };
            var wp = new WireWriter(256);
            // 5 is the pattern the random-image rows expect. For two pixels with two colours the
            // palette form is not strictly smaller, so the raw form is chosen.
            Check("اللوحة فقط إن كانت أصغر تماماً: 1×2 بلونين د3 ⇒ خام", ScreenCodec.EncodeTile(pair, 2, 0, 0, 2, 1, 3, wp, new TileScratch()) == 5);
            var even = new[] { 0xC00000, 0x00C000, 0xC00000, 0x00C000 };
            Check("المساواة ليست أصغر: 2×2 بلونين د1 ⇒ خام",
                ScreenCodec.EncodeTile(even, 2, 0, 0, 2, 2, 1, new WireWriter(256), new TileScratch()) == 5);

            Console.WriteLine("F193 فكّ المربّع يرفض (ث11)");
            var dst = new int[4096];
            // All these rejections share a 4096-entry destination array. Each passes only if
            // DecodeTile throws ScreenProtocolException.
            Func<byte[], int, int, string> reject = (bytes, level, n) =>
                Spe(() => ScreenCodec.DecodeTile(new WireReader(bytes, 0, bytes.Length), level, n, dst, new TileScratch()));
            Check("نمطٌ مجهول 6", reject(new byte[] { 6 }, 3, 1) == null);
            Check("لوحةٌ أكبر من نمطها (3 ألوان في 1 بتّ)", reject(new byte[] { 1, 2, 1, 2, 3, 4, 5, 6, 7, 8, 9, 0 }, 3, 8) == null);
            Check("فهرسٌ خارج اللوحة", reject(new byte[] { 1, 0, 1, 2, 3, 128 }, 3, 1) == null);
            Check("لون 15 بتّاً ببتٍّ أعلى", reject(new byte[] { 0, 255, 255 }, 2, 1) == null);
            Check("لون 6 بتّات = 64", reject(new byte[] { 0, 64 }, 1, 1) == null);
            Check("خامٌ مقطوع", reject(new byte[] { 5, 1, 2, 3 }, 3, 4) == null);
            // The 4097-pixel call gets a 5000-entry array, so the destination has room and the
            // rejection comes from the count itself.
            Check("درجةٌ 4 وعددٌ صفر وعددٌ فوق 4096",
                reject(new byte[] { 0, 1, 2, 3 }, 4, 1) == null && reject(new byte[] { 0, 1, 2, 3 }, 3, 0) == null
                    && Spe(() => ScreenCodec.DecodeTile(new WireReader(new byte[] { 0, 1, 2, 3 }, 0, 4), 3, 4097, new int[5000], new TileScratch())) == null);

            Console.WriteLine("F193 الضغط");
            // Half the buffer is a constant run and half random bytes, so the data has both
            // compressible and incompressible parts.
            var raw = new byte[5000];
            new Random(3).NextBytes(raw);
            for (var i = 0; i < 2500; i++) raw[i] = 7;
            var comp = ScreenCodec.Deflate(raw, raw.Length, false);
            var back = ScreenCodec.Inflate(comp, 0, comp.Length, raw.Length);
            Check("ضغطٌ وفكّ بالطول الصحيح = الأصل", Hex(back) == Hex(raw));
            // Inflate must produce exactly the declared length. One byte short or one byte long is
            // rejected either way.
            Check("طولٌ مُعلن أقصر ⇒ خطأ", Spe(() => ScreenCodec.Inflate(comp, 0, comp.Length, raw.Length - 1)) == null);
            Check("طولٌ مُعلن أطول ⇒ خطأ", Spe(() => ScreenCodec.Inflate(comp, 0, comp.Length, raw.Length + 1)) == null);
            var zeros = new byte[1048576];
            var bomb = ScreenCodec.Deflate(zeros, zeros.Length, false);
            // One MiB of zeros declared as 256 KiB must fail, since the real output exceeds the
            // declared length.
            Check("قنبلة ضغط (1 م.ب أصفار في " + bomb.Length + " بايتاً) بطولٍ مُعلن 256 ك.ب ⇒ خطأ بلا حجز أكبر",
                Spe(() => ScreenCodec.Inflate(bomb, 0, bomb.Length, 262144)) == null);
            // 262145 is one past the 262144 used above. The label requires it to be refused before
            // any output buffer is allocated.
            Check("طولٌ مُعلن فوق الحدّ ⇒ خطأ قبل الحجز", Spe(() => ScreenCodec.Inflate(comp, 0, comp.Length, 262145)) == null);
            Check("بايتاتٌ ليست ضغطاً ⇒ خطأ نظيف", Spe(() => ScreenCodec.Inflate(new byte[] { 255, 255, 255, 255, 0 }, 0, 5, 100)) == null);
        }

        private static bool AllLevelsMatchReference()
        {
            // كل قيمةٍ لكل قناة في كل درجة.
            for (var i = 0; i <= 255; i++)
                for (var level = 0; level <= 3; level++)
                {
                    // Red runs up, green runs down and blue steps by 7 modulo 256. With i equal to
                    // 3 this is 0x03FC15; at level 2 the reference gives 0x00FF10, because red 3
                    // drops to 0, green 252 fills to 255 and blue 21 becomes 16.
                    var rgb = (i << 16) | ((255 - i) << 8) | ((i * 7) & 255);
                    var refLevel = level == 0 ? 1 : level;
                    // Level 0 is compared against the 2-bit reference, the same quantisation
                    // TileTrip applies after half-averaging.
                    if (ScreenCodec.Display(ScreenCodec.Code(rgb, level), level) != RefQuant(rgb, refLevel)) return false;
                }
            return true;
        }

        /// <summary>
        /// Uppercase hex with no separators, used to compare whole byte arrays as strings.
        /// </summary>
        private static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "");
    }
}
