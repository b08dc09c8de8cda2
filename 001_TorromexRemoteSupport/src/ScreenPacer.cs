using System;
using System.Collections.Generic;

namespace Torromex.RemoteSupport
{
    /// <summary>
    /// Send pacing for the chunk stream. The rate is the delivery rate the
    /// viewer's acks show (the best of recent samples); chunks leave at that
    /// rate times a gain that probes upward while the round trip stays near
    /// its floor and drains when a queue shows. The window caps what may be in
    /// flight at the rate times the round trip, at least 4 KiB and at most
    /// 1 MiB. Chunks sent with nothing to push (refinement, keep-alive) may
    /// raise the rate but never lower it.
    /// </summary>
    internal sealed class ScreenPacer
    {
        public const int MinWindow = 4096;
        public const int MaxWindow = 1048576;
        public const double StartRate = 16384;
        public const double MinRate = 1024;
        public const int QueueMs = 150;
        public const int FilterMs = 2500;
        public const int RttFloorMs = 10000;

        private sealed class Sent
        {
            public uint Seq;
            public int Bytes;
            public long At, Delivered, DeliveredAt, FirstAt;
            public bool Idle;
        }

        private readonly Queue<Sent> _q = new Queue<Sent>();
        private readonly Queue<long[]> _bw = new Queue<long[]>();
        private long _delivered;
        private long _deliveredAt;
        private long _firstAt;
        private double _next;
        private double _rate = StartRate;
        private long _minRtt = -1, _minRttAt;
        private double _srtt = -1;
        private long _lastRtt = -1;
        private bool _draining;

        public int Inflight { get; private set; }
        public int Cuts { get; private set; }
        public double Rate { get { return _rate; } }
        public int SmoothedRtt { get { return _srtt < 0 ? 0 : (int)_srtt; } }

        private double Gain { get { return _draining ? 0.75 : 1.25; } }

        public int Window
        {
            get
            {
                double rtt = _minRtt < 0 ? 200 : _minRtt;
                double w = _rate * (rtt + 2 * QueueMs + 40) / 1000.0 * Gain;
                return (int)Math.Max(MinWindow, Math.Min(MaxWindow, w));
            }
        }

        public bool CanSend(int bytes, long now)
        {
            // With nothing in flight the line is idle: anything may go.
            if (Inflight == 0) return true;
            return Inflight + bytes <= Window && now >= (long)Math.Ceiling(_next);
        }

        /// <summary>Milliseconds until pacing lets the next chunk go; 0 when it may go now.</summary>
        public int WaitMs(long now)
        {
            if (Inflight == 0) return 0;
            double d = _next - now;
            return d <= 0 ? 0 : (int)Math.Ceiling(d);
        }

        public void OnSend(uint seq, int bytes, long now, bool idle)
        {
            if (Inflight == 0) { _firstAt = now; _deliveredAt = now; }
            // A chunk sent while less than half the window is used says nothing about the line's
            // limit.
            bool appLimited = idle || Inflight + bytes < Window / 2;
            _q.Enqueue(new Sent { Seq = seq, Bytes = bytes, At = now, Delivered = _delivered, DeliveredAt = _deliveredAt, FirstAt = _firstAt, Idle = appLimited });
            Inflight += bytes;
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
            _deliveredAt = now;
            if (_q.Count == 0) Inflight = 0;

            long rtt = Math.Max(1, now - last.At);
            _lastRtt = rtt;
            _srtt = _srtt < 0 ? rtt : 0.875 * _srtt + 0.125 * rtt;
            if (_minRtt < 0 || rtt <= _minRtt || now - _minRttAt > RttFloorMs) { _minRtt = rtt; _minRttAt = now; }

            long interval = Math.Max(last.At - last.FirstAt, now - last.DeliveredAt);
            _firstAt = last.At;
            if (interval > 0)
            {
                double sample = (_delivered - last.Delivered) * 1000.0 / interval;
                if (!last.Idle || sample > _rate)
                {
                    _bw.Enqueue(new long[] { now, (long)sample });
                }
            }
            while (_bw.Count > 0 && now - _bw.Peek()[0] > Math.Max(FilterMs, 3 * _minRtt)) _bw.Dequeue();
            double best = 0;
            foreach (long[] b in _bw) best = Math.Max(best, b[1]);
            long queued = rtt - _minRtt;
            if (!_draining && queued > QueueMs)
            {
                _draining = true;
                Cuts++;
                if (best > 0) _rate = Math.Max(MinRate, Math.Min(_rate, best));
            }
            else if (_draining && queued <= QueueMs / 2) _draining = false;
            if (best > _rate || (!_draining && best > 0 && _bw.Count > 0 && best < _rate && !last.Idle)) _rate = Math.Max(MinRate, best);
        }
    }
}
