using System;
using System.Collections.Generic;

namespace Torromex.RemoteSupport
{
    /// <summary>
    /// Send pacing for the chunk stream. The rate is the best delivery rate
    /// the viewer's acks have shown since the last cut. Chunks leave at that
    /// rate times a gain that goes round in rounds of one round trip of data:
    /// a start that doubles until a queue shows or growth stops (the first start
    /// paces at 1.6 once it has measured a round trip), a drain, two
    /// rounds at the rate, one probing a quarter above it and a drain again; a
    /// probe that found more room starts the doubling again. A queue of more
    /// than 350 ms cuts the rate to what the line delivers and empties the
    /// line. The window caps what may be in flight at the rate times the round
    /// trip plus the spread of the acks and 200 ms, at least 4 KiB and at most
    /// 1 MiB.
    /// </summary>
    internal sealed class ScreenPacer
    {
        public const int MinWindow = 4096;
        public const int MaxWindow = 1048576;
        public const double StartRate = 6144;
        public const double MinRate = 1024;
        /// <summary>2/ln 2: the gain that doubles what is delivered each round trip.</summary>
        public const double StartGain = 2.885;
        /// <summary>
        /// The first start once a round trip is measured: the window lets delivery grow from
        /// there, and pacing only spreads the sends over the line.
        /// </summary>
        public const double MeasuredStartGain = 1.6;
        /// <summary>Queueing over which the start ends and a drain goes on.</summary>
        public const int StartQueueMs = 80;
        /// <summary>Queueing above which the rate is cut to what is delivered and the queue drained.</summary>
        public const int CutAboveMs = 350;
        /// <summary>Most room in the window for acks held back or arriving in bursts.</summary>
        public const int AckSlackMs = 300;
        public const int SpreadMs = 2500;
        public const int HeadroomMs = 200;
        public const int RttFloorMs = 30000;

        private const int Start = 0, Drain = 1, Cruise = 2, Probe = 3;

        private sealed class Sent
        {
            public uint Seq;
            public int Bytes;
            public long At, Delivered, DeliveredAt, FirstAt;
        }

        private readonly Queue<Sent> _q = new Queue<Sent>();
        private readonly LinkedList<long[]> _rtts = new LinkedList<long[]>();
        private readonly LinkedList<long[]> _recent = new LinkedList<long[]>();
        private long _delivered;
        private long _deliveredAt;
        private long _firstAt;
        private double _next;
        private double _rate = StartRate;
        private long _minRtt = -1;
        private double _srtt = -1;
        private long _queued, _spread;
        private long _cutAt = long.MinValue / 2;
        private long _dipAt = long.MinValue / 2;
        private long _emptyUntil = long.MinValue / 2;
        private long _lastAck;
        private int _phase = Start;
        private long _roundStart;
        private uint _roundSeq, _lastSeq;
        private double _roundRate = StartRate, _probeBase;
        private int _stalls, _cruise;
        private bool _restarted;

        public int Inflight { get; private set; }
        public int Cuts { get; private set; }
        public double Rate { get { return _rate; } }
        public int SmoothedRtt { get { return _srtt < 0 ? 0 : (int)_srtt; } }

        private double Gain
        {
            get { return _phase == Start ? (_restarted || _minRtt < 0 ? StartGain : MeasuredStartGain) : _phase == Drain ? 0.75 : _phase == Probe ? 1.25 : 1.0; }
        }

        public int Window
        {
            get
            {
                double rtt = _minRtt < 0 ? 200 : _minRtt;
                double w;
                // After a cut, and now and then to measure the floor afresh, only the line itself
                // may be full, so any queue empties.
                if (_lastAck < _emptyUntil) w = _rate * rtt / 1000.0;
                else
                {
                    // Acks that come late or in bursts need the window to stretch by the spread of
                    // recent round trips.
                    double slack = Math.Max(40, Math.Min(AckSlackMs, _spread));
                    // Starting, the window grows with the rate (less so when a probe started it
                    // again); after that it leaves room for a queue of at most HeadroomMs beyond
                    // the spread, however long the round trip, and a probe a quarter more.
                    if (_phase == Start) w = _rate * (rtt + slack) / 1000.0 * (_restarted ? 2.0 : 2.5);
                    else w = _rate * ((rtt + slack) * (_phase == Probe ? 1.25 : 1.0) + HeadroomMs) / 1000.0;
                }
                return (int)Math.Max(MinWindow, Math.Min(MaxWindow, w));
            }
        }

        public bool CanSend(int bytes, long now)
        {
            // With nothing in flight the window does not hold anything back; pacing still does.
            return now >= (long)Math.Ceiling(_next) && (Inflight == 0 || Inflight + bytes <= Window);
        }

        /// <summary>Milliseconds until pacing lets the next chunk go; 0 when it may go now.</summary>
        public int WaitMs(long now)
        {
            double d = _next - now;
            return d <= 0 ? 0 : (int)Math.Ceiling(d);
        }

        /// <summary>
        /// "idle" marks a chunk sent with nothing pressing (refinement,
        /// keep-alive). Delivery only ever raises the rate between cuts, so such
        /// chunks cannot lower it.
        /// </summary>
        public void OnSend(uint seq, int bytes, long now, bool idle)
        {
            if (Inflight == 0) { _firstAt = now; _deliveredAt = now; }
            _q.Enqueue(new Sent { Seq = seq, Bytes = bytes, At = now, Delivered = _delivered, DeliveredAt = _deliveredAt, FirstAt = _firstAt });
            Inflight += bytes;
            _lastSeq = seq;
            _next = Math.Max(_next, now - 5) + bytes * 1000.0 / (_rate * Gain);
        }

        public void OnAck(uint seq, long now)
        {
            Sent last = null;
            while (_q.Count > 0 && (int)(seq - _q.Peek().Seq) >= 0)
            {
                last = _q.Dequeue();
                Inflight -= last.Bytes;
                _delivered += last.Bytes;
            }
            if (last == null) return;
            if (_q.Count == 0) Inflight = 0;
            _deliveredAt = now;
            _lastAck = now;

            long rtt = Math.Max(1, now - last.At);
            _srtt = _srtt < 0 ? rtt : 0.875 * _srtt + 0.125 * rtt;
            // The floor is the least round trip of the last 30 s. Once it is 21 s old the line
            // is emptied for a round trip so the floor is measured afresh.
            while (_rtts.Count > 0 && _rtts.Last.Value[1] >= rtt) _rtts.RemoveLast();
            _rtts.AddLast(new long[] { now, rtt });
            while (now - _rtts.First.Value[0] > RttFloorMs) _rtts.RemoveFirst();
            _minRtt = _rtts.First.Value[1];
            if (now - _rtts.First.Value[0] > RttFloorMs * 7 / 10 && now - _dipAt > RttFloorMs)
            {
                _dipAt = now;
                _emptyUntil = now + Math.Max((long)_srtt, 200);
            }
            // A queue is the least round trip of the last quarter second (and of at least the
            // last three acks) over the floor: one late ack, or a big chunk on a slow line, is
            // not a queue. The spread of the last 2.5 s says how unevenly acks come back.
            _recent.AddLast(new long[] { now, rtt });
            while (now - _recent.First.Value[0] > SpreadMs) _recent.RemoveFirst();
            long lo = long.MaxValue, hi = 0, all = long.MaxValue;
            int k = 0;
            for (LinkedListNode<long[]> r = _recent.Last; r != null; r = r.Previous, k++)
            {
                // At least the last three acks count, however slowly they come.
                if (k < 3 || now - r.Value[0] <= Math.Max(250, _minRtt / 2)) lo = Math.Min(lo, r.Value[1]);
                all = Math.Min(all, r.Value[1]);
                hi = Math.Max(hi, r.Value[1]);
            }
            _queued = Math.Max(0, lo - _minRtt);
            _spread = hi - all;

            // Delivery rate: what arrived since this chunk left, over the longer of the send and
            // the ack spans, so acks bunched together do not inflate it.
            long interval = Math.Max(last.At - last.FirstAt, now - last.DeliveredAt);
            _firstAt = last.At;
            double sample = interval > 0 ? (_delivered - last.Delivered) * 1000.0 / interval : 0;

            if (_queued > CutAboveMs && now - _cutAt > Math.Max(_minRtt, 100))
            {
                // A queue is building: the rate falls to what the line delivers now and the
                // line empties.
                Cuts++;
                _cutAt = now;
                _emptyUntil = now + Math.Max((long)_srtt, 200);
                if (sample > 0) _rate = Math.Max(MinRate, Math.Min(_rate, sample));
                NextRound(Drain, now);
                return;
            }
            // Between cuts the rate is the best delivery seen: a slower sample only says the
            // sender had less to send. A line that really slows builds a queue, and that cuts.
            if (sample > _rate) _rate = sample;
            // A queue beyond the usual spread of acks ends the start at once.
            if (_phase == Start && _queued > Math.Max(StartQueueMs, _spread)) { NextRound(Drain, now); return; }
            // A round ends when a chunk sent after it began is acked: one round trip of data.
            if ((int)(seq - _roundSeq) > 0 || now - _roundStart > 4 * Math.Max((long)_srtt, 20)) EndRound(now);
        }

        private void EndRound(long now)
        {
            bool grew = _rate >= _roundRate * 1.25;
            switch (_phase)
            {
                case Start:
                    // The start ends when the rate stopped growing by a quarter a round: three
                    // rounds in a row at first, two when a probe started it again.
                    _stalls = grew ? 0 : _stalls + 1;
                    NextRound(_stalls >= (_restarted ? 2 : 3) ? Drain : Start, now);
                    break;
                case Probe:
                    _probeBase = _roundRate;
                    NextRound(Drain, now);
                    break;
                case Drain:
                    // What the probe sent shows now: a line with room for 12 % more starts the
                    // doubling again.
                    if (_probeBase > 0 && _rate >= _probeBase * 1.12) { _stalls = 0; _restarted = true; NextRound(Start, now); }
                    else if (_queued > StartQueueMs) NextRound(Drain, now);
                    else { _cruise = 2; NextRound(Cruise, now); }
                    _probeBase = 0;
                    break;
                default:
                    NextRound(--_cruise > 0 ? Cruise : Probe, now);
                    break;
            }
        }

        private void NextRound(int phase, long now)
        {
            _phase = phase;
            _roundRate = _rate;
            _roundStart = now;
            _roundSeq = _lastSeq;
        }
    }
}
