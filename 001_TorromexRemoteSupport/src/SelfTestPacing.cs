/*
 * Simulates a network link at millisecond steps so that screen pacing and whole screen sessions
 * can be tested. PaceSim drives a ScreenPacer directly. Sends queue behind each other at B bytes
 * per millisecond and arrive half an RTT after their last byte. Cumulative ACKs go back at most
 * every 20 ms. Delays and arrivals are recorded for percentile and throughput queries. SessLink
 * uses the same link model around a real ScreenSession that captures from FakeScreen on FakeClock
 * time, and it decodes each arriving chunk onto a ScreenCanvas. Time moves only when the test
 * advances the clock, and each step handles arrivals first, then ACKs, then new sends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Torromex.Screen;

namespace Torromex.RemoteSupport
{
    // Delay model and screen-session harness: paced sim, clock, screens, sessions
    internal static partial class SelfTest
    {
        /// <summary>
        /// The ACK and arrival rules here match those in SessLink.Step, so pacer results and
        /// full-session results come from the same link model.
        /// </summary>
        private sealed class PaceSim
        {
            public readonly ScreenPacer P = new ScreenPacer();
            readonly Queue<long[]> _toViewer = new Queue<long[]>();
            readonly Queue<long[]> _acks = new Queue<long[]>();
            /// <summary>
            /// B is the link speed in bytes per millisecond. Rtt is in milliseconds and is split
            /// evenly between the two directions.
            /// </summary>
            public double B;
            public int Rtt;
            /// <summary>
            /// _linkFree is the time at which the link finishes the bytes already queued on it.
            /// </summary>
            double _linkFree;
            uint _seq, _arrived, _acked;
            /// <summary>
            /// Starting at -1000 lets the first ACK go out at once, because now - _lastAck is then
            /// at least 20.
            /// </summary>
            long _lastAck = -1000;
            public bool Bursty;
            public readonly List<long> SendAt = new List<long>();
            public readonly List<double> Delay = new List<double>();
            public readonly List<long> ArriveAt = new List<long>();
            public readonly List<int> ArriveBytes = new List<int>();
            /// <summary>
            /// Each send waits for the link. With B = 64, Rtt = 40 and an idle link at now = 0,
            /// 6400 bytes finish at 100 and arrive at 120. A second send at now = 10 starts at 100,
            /// so Delay records 90 for it.
            /// </summary>
            public void Send(long now, int bytes)
            {
                _seq++; P.OnSend(_seq, bytes, now, false);
                double start = Math.Max(now, _linkFree);
                double done = start + bytes / B; _linkFree = done;
                long arrive = (long)Math.Ceiling(done + Rtt / 2.0);
                // Rounds arrival up to the next multiple of 200: 120 becomes 200, and 200 stays
                // 200.
                if (Bursty) arrive = (arrive + 199) / 200 * 200;   // arrivals in 200 ms bursts
                _toViewer.Enqueue(new long[] { _seq, bytes, arrive });
                SendAt.Add(now); Delay.Add(start - now);
            }
            /// <summary>
            /// Delivers every packet due by now in send order, leaving _arrived at the newest
            /// sequence. It then queues one cumulative ACK for that sequence, at most once per 20
            /// ms and due Rtt/2 later with integer division. Finally it hands due ACKs to the
            /// pacer.
            /// </summary>
            public void Tick(long now)
            {
                while (_toViewer.Count > 0 && _toViewer.Peek()[2] <= now)
                {
                    var a = _toViewer.Dequeue(); _arrived = (uint)a[0];
                    ArriveAt.Add(now); ArriveBytes.Add((int)a[1]);
                }
                if (_arrived != _acked && now - _lastAck >= 20)
                { _acks.Enqueue(new long[] { _arrived, now + Rtt / 2 }); _acked = _arrived; _lastAck = now; }
                while (_acks.Count > 0 && _acks.Peek()[1] <= now)
                    P.OnAck((uint)_acks.Dequeue()[0], now);
            }
            /// <summary>
            /// Sorts the queueing delays of sends in [from, to) and returns the one at index
            /// floor(n × 0.95), clamped to the last index. It returns 0 when there are none. With
            /// 10 sends that is index 9, the largest; with 30 sends it is index 28, the second
            /// largest.
            /// </summary>
            public double DelayP95(long from, long to)
            {
                var v = new List<double>();
                for (int i = 0; i < SendAt.Count; i++) if (SendAt[i] >= from && SendAt[i] < to) v.Add(Delay[i]);
                if (v.Count == 0) return 0;
                v.Sort(); return v[(int)Math.Min(v.Count - 1, Math.Floor(v.Count * 0.95))];
            }
            /// <summary>
            /// Returns the largest queueing delay among sends in [from, to), or 0 when none fall in
            /// the window.
            /// </summary>
            public double DelayMax(long from, long to)
            {
                double m = 0;
                for (int i = 0; i < SendAt.Count; i++) if (SendAt[i] >= from && SendAt[i] < to) m = Math.Max(m, Delay[i]);
                return m;
            }
            /// <summary>
            /// Sums bytes by the tick at which Tick delivered them, not by their computed arrival
            /// time, over the half-open window [from, to).
            /// </summary>
            public long BytesArrived(long from, long to)
            {
                long s = 0;
                for (int i = 0; i < ArriveAt.Count; i++) if (ArriveAt[i] >= from && ArriveAt[i] < to) s += ArriveBytes[i];
                return s;
            }
        }

        /// <summary>
        /// Holds a link and the values a test records about it. First starts at -1, and the other
        /// fields start at their defaults.
        /// </summary>
        private sealed class ResumeRun
        {
            public SessLink L;
            public long Exact; public bool FirstComplete, FirstEmpty, Adopted; public long First = -1;
            public readonly HashSet<int> Painted = new HashSet<int>();
        }

        /// <summary>
        /// NowMs is just T, so time moves only when a test or FakeScreen changes T.
        /// </summary>
        private sealed class FakeClock : IClock
        {
            public long T;
            public long NowMs { get { return T; } }
        }

        /// <summary>
        /// Cx and Cy start at 10 and are copied into every frame as the cursor position, with Shape
        /// fixed at 1.
        /// </summary>
        private sealed class FakeScreen : IFrameSource
        {
            public int W, H, Monitor, Captures;
            public int[] Img;
            public bool Secure;
            public FakeClock Clock;        // if present, capture costs CostMs (blocking capture case)
            public int CostMs;
            public readonly Stopwatch CopyTime = new Stopwatch();
            public int Cx = 10, Cy = 10;
            /// <summary>
            /// Reuses reuse when its pixel count equals W*H and otherwise allocates a new frame.
            /// Img is copied on every call, so an edit to Img shows up only in the next capture.
            /// With Clock set, each capture pushes the clock forward by CostMs. CopyTime adds up
            /// the allocation and copy time of all captures.
            /// </summary>
            public ScreenFrame Capture(ScreenFrame reuse)
            {
                Captures++;
                if (Clock != null) Clock.T += CostMs;
                CopyTime.Start();
                var f = reuse == null || reuse.Px.Length != W * H ? new ScreenFrame { Px = new int[W * H] } : reuse;
                f.Width = W; f.Height = H; f.Monitor = Monitor; f.Secure = Secure;
                Array.Copy(Img, f.Px, W * H);
                f.CursorX = Cx; f.CursorY = Cy; f.Shape = 1;
                CopyTime.Stop();
                return f;
            }
        }

        // full session loop over a simulated link: real session and pacer, chunks, ACKs; chunks applied to a viewer canvas
        private sealed class SessLink
        {
            /// <summary>
            /// The session, the screen and the link timing all read this one clock, so Run and
            /// RunUntilComplete advance them together.
            /// </summary>
            public readonly FakeClock Clock = new FakeClock();
            public readonly FakeScreen Screen = new FakeScreen();
            public readonly ScreenSession S;
            public readonly ScreenCanvas Canvas = new ScreenCanvas();
            public double B;
            public int Rtt;
            double _free;
            uint _arrived, _acked;
            readonly Queue<object[]> _toViewer = new Queue<object[]>();
            readonly Queue<long[]> _acks = new Queue<long[]>();
            long _lastAck = -1000;
            public readonly Stopwatch NextTime = new Stopwatch();
            public readonly Stopwatch ApplyTime = new Stopwatch();
            /// <summary>
            /// The image is cloned, so later screen changes must go through Screen.Img. B converts
            /// kbps × 1024 / 1000 into bytes per millisecond, so 1000 gives 1024.
            /// </summary>
            public SessLink(int w, int h, int[] img, double kbps, int rtt)
            {
                Screen.W = w; Screen.H = h; Screen.Img = (int[])img.Clone();
                B = kbps * 1024.0 / 1000.0; Rtt = rtt;
                S = new ScreenSession(Screen, Clock);
            }
            public System.Action BeforeStep;
            // refined chunks sent while inflight >= window/2
            public int RefineViolations;
            // each chunk applied on the viewer
            public System.Action<ChunkHeader, byte[]> OnChunk;
            public System.Action<int, int, byte[]> OnSent; // before each send: inflight, window, chunk
            /// <summary>
            /// BeforeStep runs before arrivals are handled, so a test can change the screen for
            /// this tick. Each due chunk is read with a 2097152-byte limit, applied to the canvas,
            /// and its Seq becomes _arrived. ACKs follow the same 20 ms rule as PaceSim.
            /// </summary>
            public void Step()
            {
                if (BeforeStep != null) BeforeStep();
                long now = Clock.T;
                while (_toViewer.Count > 0 && (long)_toViewer.Peek()[1] <= now)
                {
                    byte flags; byte[] c;
                    ScreenFrames.TryRead(new MemoryStream((byte[])_toViewer.Dequeue()[0]), 2097152, out flags, out c);
                    ApplyTime.Start(); var h = Canvas.Apply(c); ApplyTime.Stop();
                    _arrived = h.Seq;
                    if (OnChunk != null) OnChunk(h, c);
                }
                if (_arrived != _acked && now - _lastAck >= 20) { _acks.Enqueue(new long[] { _arrived, now + Rtt / 2 }); _acked = _arrived; _lastAck = now; }
                while (_acks.Count > 0 && _acks.Peek()[1] <= now) S.OnAck((uint)_acks.Dequeue()[0]);
                for (int burst = 0; burst < 64; burst++)
                {
                    // Inflight and window are read before Next, so the refine check and OnSent see
                    // the pacer as it was before this chunk. A single step sends at most 64
                    // chunks.
                    int inf = S.Pacer.Inflight, win = S.Pacer.Window;
                    NextTime.Start(); var c = S.Next(); NextTime.Stop();
                    if (c == null) break;
                    if (S.LastRefined && inf >= win / 2) RefineViolations++;
                    if (OnSent != null) OnSent(inf, win, c);
                    // With 1000 kbps (B = 1024) and Rtt = 40, a 10240-byte chunk on an idle link
                    // at time 0 finishes at 10 and reaches the viewer at 30.
                    double done = Math.Max(now, _free) + c.Length / B; _free = done;
                    _toViewer.Enqueue(new object[] { c, (long)Math.Ceiling(done + Rtt / 2.0) });
                }
            }
            /// <summary>
            /// Runs one Step per simulated millisecond, so Run(500) makes 500 steps from the
            /// current T.
            /// </summary>
            public void Run(long ms) { long end = Clock.T + ms; while (Clock.T < end) { Step(); Clock.T++; } }
            // run until a final chunk was applied, nothing is in flight and the canvas equals the screen; -1 on timeout
            public long RunUntilComplete(long maxMs)
            {
                // The elapsed time is measured after the clock increment, so finishing on the
                // first step returns 1.
                long start = Clock.T;
                while (Clock.T - start < maxMs)
                {
                    Step(); Clock.T++;
                    // Only the viewer-bound queue is checked here; ACKs still travelling back are
                    // not.
                    if (Canvas.Last != null && (Canvas.Last.Flags & 8) != 0 && _toViewer.Count == 0 && Same()) return Clock.T - start;
                }
                return -1;
            }
            /// <summary>
            /// Compares against Screen.Img, the test's current image, rather than the last captured
            /// frame. It is false while the canvas has no pixels or a different size.
            /// </summary>
            public bool Same() { return Canvas.Px != null && Canvas.Width == Screen.W && Canvas.Height == Screen.H && Canvas.Px.SequenceEqual(Screen.Img); }
        }
    }
}
