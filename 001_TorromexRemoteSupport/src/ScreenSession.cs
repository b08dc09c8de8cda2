using System;
using System.Collections.Generic;
using Torromex.Screen;

namespace Torromex.RemoteSupport
{
    /// <summary>
    /// One captured screen and the viewer's copy of it. Tiles are compared
    /// against what was sent, and changes and refinements go out in
    /// chunks the pacer has room for.
    /// </summary>
    internal sealed class ScreenSession
    {
        public const int ChunkRawTarget = 3072;
        public const int ChunkTileOps = 16;
        public const int HotRateLimit = 40960;
        public const int FastDeflateRate = 153600;
        public const int KeepAliveMs = 1000;
        public const int CursorGapMs = 50;
        public const int CalmAfterHotMs = 1000;
        public const int CaptureDutyDivisor = 4;
        public const int FastCaptureMs = 25;
        public const int FastCaptureForMs = 600;
        public const int CalmAfterMs = 5000;
        public const int CalmCaptureMs = 250;
        public const int ScrollMinTiles = 8;
        public const int ScrollMinRows = 24;
        public const int ScrollMaxRects = 64;
        public const int ScrollVoteStrips = 6;

        private readonly IFrameSource _src;
        private readonly IClock _clock;
        private ScreenFrame _cur, _prev;
        private bool _geometryPending;
        private uint _seq;
        private bool _paused;
        private int _quality;
        private double _captureCost;
        public long Chunks, Bytes, Captures, CaptureMsTotal;

        // Bytes sent, split by why the chunk went.
        public long BytesChange, BytesRefine, BytesKeep;
        public bool LastRefined { get; private set; }
        public readonly ScreenPacer Pacer = new ScreenPacer();

        private ResumeMsg _resume;
        private bool _resumeSeen;
        private int _epoch;
        private int[] _resumeTmp;
        public long Resumed;

        public long Copies;
        public long CopyRows;
        private bool _copyOk;
        private int _chgCount;
        private bool[] _touched;
        private int[] _spanA;
        private int[] _spanB;

        private int _w;
        private int _h;
        private int _tx;
        private int _tiles;
        private int[] _sent;
        private int[] _order;
        private long[] _keys;
        private long[] _lastSent;
        private long[] _lastChange;
        private long[] _hotAt;
        private byte[] _lvl;
        private byte[] _heat;
        private bool[] _dirty;
        private bool[] _solid;

        public ScreenSession(IFrameSource src, IClock clock)
        {
            _src = src; _clock = clock;
        }

        public uint LastSeq => _seq;
        public ScreenFrame Current => _cur;
        internal HostCache Cache => _cache;
        public bool Paused => _paused;

        private bool _resetPending = true;
        private bool _refine = true;
        private int _ptrX = -1, _ptrY = -1;
        /// <summary>
        /// Half of MinValue reads as "long ago" without overflowing `now - value`. Full MinValue
        /// would wrap negative there.
        /// </summary>
        private long _lastSendAt = long.MinValue / 2;
        private long _anyChangeAt = long.MinValue / 2;
        private long _expectAt = long.MinValue / 2;
        private long _activityAt = long.MinValue / 2;
        private int _sentCx = -1, _sentCy = -1, _sentShape = -1;

        // Running estimates of what sending costs:
        private double _ratio = 0.5;        // coded size of a changed tile's raw bytes
        private double _chunkEst = 1500;    // a current chunk's coded size
        private readonly double[] _avg = { 40d, 110d, 330d, 650d };

        private readonly WireWriter _ops = new WireWriter(32 * 1024);
        private readonly TileScratch _scratch = new TileScratch();
        private readonly HostCache _cache = new HostCache();
        private readonly Dictionary<int, int> _rowOf = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _votes = new Dictionary<int, int>();
        private readonly List<int> _copies = new List<int>();
        private readonly int[] _lvlBytes = new int[4];
        private readonly int[] _lvlTiles = new int[4];

        // How long to wait between captures: short right after a change
        // was announced or seen, long once the screen has been quiet.
        public int IdleDelayMs
        {
            get
            {
                long now = _clock.NowMs;
                if (now - _expectAt < FastCaptureForMs)
                    return FastCaptureMs;
                if (now - _anyChangeAt < 1000)
                    return 50;
                if (now - Math.Max(_anyChangeAt, _activityAt) >= CalmAfterMs)
                    return CalmCaptureMs;
                return 100;
            }
        }

        // Sleep enough that capturing takes no more than a quarter of
        // the time.
        public int CaptureIntervalMs
        {
            get
            {
                // A cost of 30 ms gives a 120 ms interval, so capture is a quarter of the time.
                return Math.Max(IdleDelayMs, (int)(_captureCost * CaptureDutyDivisor));
            }
        }

        public double CaptureCostMs => _captureCost;

        public void ForceReset()
        {
            _resetPending = true;
        }

        public void OnViewerState(ViewerStateMsg v)
        {
            _refine = v.Refine;
            _paused = v.Paused;
            _quality = v.Quality;
            _copyOk = v.Copy;
            OnPointer(v.X, v.Y);
        }

        // The viewer's pointer: changed tiles nearest it go first.
        public void OnPointer(int x, int y)
        {
            // Only an actual move counts as activity.
            if (x != _ptrX || y != _ptrY) OnActivity();
            _ptrX = x; _ptrY = y;
        }

        // Capture quickly for a while, expecting the screen to change.
        public void ExpectChange()
        {
            _expectAt = _activityAt = _clock.NowMs;
        }

        public void OnActivity()
        {
            _activityAt = _clock.NowMs;
        }

        public void OnAck(uint seq)
        {
            // The difference is taken as uint then cast, so the check survives wrap-around. With
            // `_seq` = 2 after wrapping, an ack of 0xFFFFFFFF gives -3 and is accepted, while an
            // ack of 3 gives 1 and throws.
            if ((int)(seq - _seq) > 0)
                throw new ScreenProtocolException("ack for an unsent chunk", 6);
            Pacer.OnAck(seq, _clock.NowMs);
        }

        /// <summary>
        /// The next chunk to send, or null: the pacer has no room for one,
        /// or there is nothing to send.
        /// </summary>
        public byte[] Next()
        {
            long now = _clock.NowMs;
            LastRefined = false;
            // No room for a chunk; skip the capture.
            if (!Pacer.CanSend((int)_chunkEst, now)) return null;
            if (_cur == null || _resetPending
                || (!_paused && now - _cur.AtMs >= CaptureIntervalMs))
                Capture(now);
            // Runs after the capture, which sets up geometry and pixels on the first call.
            if (_resume != null) ApplyResume();
            _ops.Clear();
            Array.Clear(_lvlBytes, 0, 4);
            Array.Clear(_lvlTiles, 0, 4);
            if (_paused)
                return KeepAlive(now);

            int ops = FlushCopies();
            ops += BuildChanges(now);
            // A refinement goes only when there is nothing to change and
            // less than half the pacer's window is in flight.
            if (ops == 0 && _refine && Pacer.Inflight < Pacer.Window / 2)
            {
                ops = BuildRefinement(now);
                LastRefined = ops > 0;
            }
            if (ops <= 0) return KeepAlive(now);
            return Emit(now, ops);
        }

        private byte[] KeepAlive(long now)
        {
            bool shape = _cur != null && (_cur.CursorX != _sentCx
                || _cur.CursorY != _sentCy || _cur.Shape != _sentShape);
            // Nothing goes unless geometry is pending, a second has passed, or the cursor changed
            // and 50 ms have passed.
            if (!_geometryPending && now - _lastSendAt < KeepAliveMs
                && (!shape || now - _lastSendAt < CursorGapMs)) return null;
            _ops.Clear();
            return Emit(now, 0);
        }

        private byte[] Emit(long now, int opCount)
        {
            bool change, refinement, geometryGood;
            Pending(out change, out refinement, out geometryGood);
            int flags = 0;
            if (_geometryPending) flags |= 1;
            // `&&` binds first: set when a change is pending, or when refinement is pending and
            // enabled.
            if (change || refinement && _refine) flags |= 2;
            if (_cur != null && _cur.Secure) flags |= 4;
            // Set only when nothing is dirty and every tile is exact.
            if (!change && geometryGood) flags |= 8;
            byte[] body = opCount > 0
                ? ScreenCodec.Deflate(_ops.Raw, _ops.Length, Pacer.Rate >= FastDeflateRate) : null;
            var h = new ChunkHeader
            {
                Seq = ++_seq, Flags = flags,
                RttMs = Pacer.SmoothedRtt,
                RateKB = (int)(Pacer.Rate / 1024),
                OpCount = opCount,
                RawLen = opCount > 0 ? _ops.Length : 0,
            };
            if (_geometryPending)
            { h.Width = _cur.Width; h.Height = _cur.Height; }
            if (_cur != null)
            { h.CursorX = _cur.CursorX; h.CursorY = _cur.CursorY; h.Shape = _cur.Shape; }
            var w = new WireWriter(40 + (body == null ? 0 : body.Length));
            h.Write(w);
            if (body != null) w.Bytes(body, 0, body.Length);
            byte[] bytes = ScreenFrames.Build(85, w);
            Pacer.OnSend(h.Seq, bytes.Length, now, LastRefined || opCount == 0);
            if (body != null)
            {
                // Each sample weighs 0.2. With a ratio of 0.5 and 600 coded bytes from 3000 raw,
                // the new ratio is 0.8*0.5 + 0.2*0.2 = 0.44. Max(1, …) guards an empty buffer.
                _ratio = 0.8 * _ratio + 0.2 * body.Length
                    / Math.Max(1, _ops.Length);
                _chunkEst = 0.8 * _chunkEst + 0.2 * bytes.Length;
                // Raw bytes per level times the coded ratio, over tiles, gives the estimated coded
                // bytes per tile at that level.
                for (int k = 0; k < 4; k++) if (_lvlTiles[k] > 0)
                    _avg[k] = 0.8 * _avg[k] + 0.2
                        * (_lvlBytes[k] * _ratio / _lvlTiles[k]);
            }
            _geometryPending = false;
            _lastSendAt = now;
            if (_cur != null)
            { _sentCx = _cur.CursorX; _sentCy = _cur.CursorY; _sentShape = _cur.Shape; }
            Chunks++; Bytes += bytes.Length;
            if (opCount == 0) BytesKeep += bytes.Length;
            else if (LastRefined) BytesRefine += bytes.Length;
            else BytesChange += bytes.Length;
            return bytes;
        }

        // The finest level at which n changed tiles fit in the pacer's
        // rate, then moved by the quality the viewer asked for.
        private int ChangeLevel(int n)
        {
            int level = 0, q = _quality;
            // Finest first. At 40960 B/s with 100 tiles, level 3 needs 65000 and fails, while
            // level 2 needs 33000 and is chosen. If none fit, level 0 stays.
            for (int l = 3; l >= 1; l--)
                if (n * _avg[l] <= Pacer.Rate) { level = l; break; }
            // Quality 1 steps one level coarser; quality 2 never goes below level 2.
            if (q == 1) level = Math.Max(0, level - 1);
            else if (q == 2) level = Math.Max(level, 2);
            return level;
        }

        public void OnResume(ResumeMsg m)
        {
            // Only the first resume message is ever taken.
            if (_resumeSeen || m == null) return;
            _resumeSeen = true;
            _resume = m;
        }

        // Only while the viewer holds the very geometry the hashes came
        // from, and no copy has been applied since. A wrong hash changes
        // nothing here; it is caught by a mirror check the same as any
        // other.
        private void ApplyResume()
        {
            ResumeMsg m = _resume;
            _resume = null;
            // Any applied copy has moved the viewer's pixels away from what the hashes describe.
            if (_epoch != 1 || Copies != 0 || m.Width != _w || m.Height != _h
                || m.Hashes.Length != _tiles) return;
            // 64*64 ints: one full tile of scratch.
            if (_resumeTmp == null) _resumeTmp = new int[64 * 64];
            for (int t = 0; t < _tiles; t++)
            {
                if (_lvl[t] != 0) continue;
                TileRect(t, out int x0, out int y0, out int w, out int h);
                int lvl = ScreenCodec.ShownLevel(_cur.Px, _w, x0, y0, w, h, m.Hashes[t], _resumeTmp);
                if (lvl >= 0)
                {
                    // An old sent time keeps the hot-tile throttle from holding the tile back.
                    MarkSent(t, lvl + 1, long.MinValue / 2);
                    Resumed++;
                }
            }
        }

        private static int RowHash(int[] a, int i, int w)
        {
            int h = 17; int end = i + w;
            while (i < end) h = h * 31 + a[i++];
            return h;
        }

        private static bool RowEq(int[] a, int i, int[] b, int j, int w)
        {
            int end = i + w;
            while (i < end) { if (a[i] != b[j]) return false; i++; j++; }
            return true;
        }

        // Vote on a scroll by matching rows of what was sent against the
        // current pixels, over the dirty span of each tile column.
        private void DetectScroll()
        {
            int[] px = _cur.Px;
            // Tile rows; a height of 1080 gives (1080+63)/64 = 17.
            int sw = (_h + 64 - 1) / 64;
            if (_spanA == null || _spanA.Length != _tx)
            { _spanA = new int[_tx]; _spanB = new int[_tx]; }
            if (_touched == null || _touched.Length != _tiles) _touched = new bool[_tiles];
            _votes.Clear();
            int voteable = 0;
            for (int s = 0; s < _tx; s++)
            {
                int lo = -1, hi = -1;
                for (int t = 0; t < sw; t++)
                    if (_dirty[t * _tx + s])
                    { if (lo < 0) lo = t; hi = t; }
                _spanA[s] = _spanB[s] = 0;
                if (lo < 0) continue;
                int y0 = lo * 64;
                int y1 = Math.Min(_h, (hi + 1) * 64);
                // Spans shorter than 48 rows are not scanned.
                if (y1 - y0 < 48) continue;
                _spanA[s] = y0; _spanB[s] = y1; voteable++;
            }
            // About six columns vote. With 20 voteable columns the stride is 3, and columns 0, 3,
            // …, 18 vote (seven of them).
            int stride = Math.Max(1, voteable / ScrollVoteStrips);
            int seen = 0;
            for (int s = 0; s < _tx; s++)
            {
                if (_spanB[s] == 0 || seen++ % stride != 0) continue;
                int y0 = _spanA[s], y1 = _spanB[s];
                int x0 = s * 64, w = Math.Min(64, _w - x0);
                _rowOf.Clear();
                for (int y = y0; y < y1; y++)
                {
                    int h = RowHash(_sent, y * _w + x0, w);
                    // A row hash seen twice in the span maps to -1, so repeated rows such as blank
                    // lines cannot vote for a wrong offset.
                    _rowOf[h] = _rowOf.ContainsKey(h) ? -1 : y;
                }
                for (int y = y0; y < y1; y++)
                {
                    // Hash matches only vote. Every row is checked exactly with `RowEq` before any
                    // copy is applied.
                    if (!_rowOf.TryGetValue(RowHash(px, y * _w + x0, w), out int at)
                        || at < 0 || at == y) continue;
                    int dy = y - at;
                    _votes[dy] = _votes.TryGetValue(dy, out int c) ? c + 1 : 1;
                }
            }
            int bestDy = 0, best = 0;
            foreach (KeyValuePair<int, int> kv in _votes)
                if (kv.Value > best) { bestDy = kv.Key; best = kv.Value; }
            // Fewer than 24 agreeing rows, or a zero offset, is not taken as a scroll.
            if (best < ScrollMinRows || bestDy == 0) return;

            // Each column contributes its longest run of rows that moved by
            // the winning offset from exact source rows; neighbouring
            // columns with the same run join into one copy.
            int runs = 0, runX = -1, run0 = 0, run1 = 0, runW = 0;
            // The extra pass with no span closes the run still open at the last column.
            for (int s = 0; s <= _tx; s++)
            {
                int yy0 = 0, yy1 = 0;
                if (s < _tx && _spanB[s] > _spanA[s])
                {
                    int x0 = s * 64;
                    int tw = Math.Min(64, _w - x0);
                    int start = -1;
                    // The extra step at `_spanB` never matches, which ends a run reaching the
                    // bottom of the span.
                    for (int y = _spanA[s]; y <= _spanB[s]; y++)
                    {
                        int prev = y - bestDy;
                        bool match = y < _spanB[s] && prev >= 0 && prev < _h
                            && _lvl[prev / 64 * _tx + s] == 4
                            && RowEq(px, y * _w + x0, _sent, prev * _w + x0, tw);
                        if (match) { if (start < 0) start = y; }
                        else if (start >= 0)
                        {
                            if (y - start > yy1 - yy0) { yy0 = start; yy1 = y; }
                            start = -1;
                        }
                    }
                    // Runs shorter than 24 rows are dropped for this column.
                    if (yy1 - yy0 < ScrollMinRows) { yy0 = yy1 = 0; }
                }
                // An open run ends when this column has no run or a different vertical extent.
                if (runX >= 0 && (yy1 == 0 || yy0 != run0 || yy1 != run1))
                {
                    // Past 64 runs nothing more is applied, and those tiles keep whatever dirty
                    // state they had.
                    if (runs++ < ScrollMaxRects)
                        ApplyCopy(runX, run0, runW, run1 - run0, bestDy);
                    runX = -1;
                }
                if (yy1 > 0)
                {
                    int w = Math.Min(64, _w - s * 64);
                    if (runX < 0) { runX = s * 64; run0 = yy0; run1 = yy1; runW = w; }
                    else runW += w;
                }
            }

            // Re-evaluate only the tiles a copy touched, against the pixels
            // the copy left in their place.
            for (int t = 0; t < _tiles; t++)
            {
                if (!_touched[t]) continue;
                _touched[t] = false;
                TileRect(t, out int x0, out int y0, out int w, out int h);
                _dirty[t] = _lvl[t] == 0 || !Same(px, _sent, x0, y0, w, h);
            }
        }

        // Rows are copied in an order that never reads a row already
        // overwritten.
        private void ApplyCopy(int x, int y, int w, int h, int dy)
        {
            // With a positive offset each row reads from above, so rows are copied bottom up.
            if (dy > 0)
            {
                for (int r = y + h - 1; r >= y; r--)
                    Array.Copy(_sent, (r - dy) * _w + x, _sent, r * _w + x, w);
            }
            else
            {
                for (int r = y; r < y + h; r++)
                    Array.Copy(_sent, (r - dy) * _w + x, _sent, r * _w + x, w);
            }
            for (int tx = x / 64; tx * 64 < x + w; tx++)
                for (int ty = y / 64; ty * 64 < y + h; ty++)
                {
                    int t = ty * _tx + tx;
                    int ty0 = ty * 64;
                    int ty1 = Math.Min(_h, ty0 + 64);
                    // A tile the copy covers top to bottom is exact again.
                    if (y <= ty0 && y + h >= ty1) _lvl[t] = 4;
                    // Partly covered tiles keep their level but are rechecked below against the
                    // shifted pixels.
                    _touched[t] = true;
                }
            _copies.Add(x); _copies.Add(y); _copies.Add(w); _copies.Add(h);
            _copies.Add(dy);
            Copies++; CopyRows += h;
        }

        private int FlushCopies()
        {
            // Each copy is five ints: x, y, width, height and offset.
            int n = _copies.Count / 5;
            for (int i = 0; i < _copies.Count; i += 5)
            {
                _ops.U8(3);
                _ops.U16(_copies[i]); _ops.U16(_copies[i + 1]);
                _ops.U16(_copies[i + 2]); _ops.U16(_copies[i + 3]);
                // A negative offset goes as 16-bit two's complement, so -10 is written as 0xFFF6.
                _ops.U16(_copies[i + 4] & 0xFFFF);
            }
            _copies.Clear();
            return n;
        }

        /// <summary>
        /// How many exact tiles the viewer's copy disagrees with, for tests
        /// that check the mirror property rather than the byte format.
        /// </summary>
        internal int MirrorErrors(int[] viewer)
        {
            int bad = 0;
            for (int t = 0; t < _tiles; t++)
            {
                if (_lvl[t] != 4) continue;
                TileRect(t, out int x0, out int y0, out int w, out int h);
                if (!Same(viewer, _sent, x0, y0, w, h)) bad++;
            }
            return bad;
        }

        // One capture, compared against what was shown; nothing is sent.
        private void Capture(long now)
        {
            long start = now;
            CaptureAndCompare(now);
            // Only enough changed tiles are worth scanning for a scroll.
            if (_copyOk && _chgCount >= ScrollMinTiles)
                DetectScroll();
            long nowAfter = _clock.NowMs;
            long cost = Math.Max(0, nowAfter - start);
            // The first sample seeds the estimate directly.
            _captureCost = _captureCost <= 0 ? cost
                : 0.8 * _captureCost + 0.2 * cost;
            Captures++; CaptureMsTotal += cost;
        }

        private void CaptureAndCompare(long now)
        {
            bool reset = _resetPending || _cur == null;
            _chgCount = 0;
            // The buffer handed back is the one `_prev` holds, so `_cur` must never be passed.
            // Comparing against `_cur` below reads that buffer while the new frame fills another,
            // and the shift of `_prev` after each capture keeps the two apart.
            ScreenFrame f = _src.Capture(_prev);   // last frame's pixel buffer, reused
            f.AtMs = now;
            // A new size, monitor or secure state cannot be diffed, so all tiles restart.
            if (!reset)
                if (f.Width != _cur.Width || f.Height != _cur.Height
                    || f.Monitor != _cur.Monitor || f.Secure != _cur.Secure)
                    reset = true;
            if (reset)
            {
                ResetTiles(f, now);
                _prev = _cur;
                _cur = f;
                return;
            }
            if (f.CursorX != _cur.CursorX || f.CursorY != _cur.CursorY)
                _activityAt = now;   // the pointer is moving
            for (int t = 0; t < _tiles; t++)
            {
                TileRect(t, out int x0, out int y0, out int w, out int h);
                bool same = Same(f.Px, _cur.Px, x0, y0, w, h);
                // Five-bit history, newest in bit 0, with 1 meaning changed since the previous
                // capture.
                _heat[t] = (byte)(((_heat[t] << 1) | (same ? 0 : 1)) & 31);
                if (Hot(t)) _hotAt[t] = now;
                if (!same)
                {
                    _lastChange[t] = now;
                    _anyChangeAt = now;
                    _chgCount++;
                    // A change back to exactly what the viewer holds leaves the tile clean, unless
                    // it was never sent.
                    _dirty[t] = _lvl[t] == 0 || !Same(f.Px, _sent, x0, y0, w, h);
                    _solid[t] = Solid(f.Px, x0, y0, w, h);
                }
            }
            _prev = _cur;
            _cur = f;
        }

        private void ResetTiles(ScreenFrame f, long now)
        {
            ScreenGeometryCheck.Dimensions(f.Width, f.Height);
            _w = f.Width; _h = f.Height;
            _tx = (_w + 64 - 1) / 64;
            _tiles = _tx * ((_h + 64 - 1) / 64);
            // Old contents of a reused buffer are never trusted. Every tile starts dirty at level
            // 0, and level 0 forces a resend wherever dirtiness is recomputed.
            if (_sent == null || _sent.Length != _w * _h) _sent = new int[_w * _h];
            _order = new int[_tiles];
            _keys = new long[_tiles];
            _lastSent = new long[_tiles];
            _lastChange = new long[_tiles];
            _hotAt = new long[_tiles];
            _lvl = new byte[_tiles];
            _heat = new byte[_tiles];
            _dirty = new bool[_tiles];
            _solid = new bool[_tiles];
            for (int t = 0; t < _tiles; t++)
            {
                TileRect(t, out int x0, out int y0, out int w, out int h);
                _dirty[t] = true;
                _solid[t] = Solid(f.Px, x0, y0, w, h);
                _lastSent[t] = long.MinValue / 2;
                _hotAt[t] = long.MinValue / 2;
                _lastChange[t] = now;
            }
            _cache.Reset();
            // Counts resets; a resume is honoured only against the first geometry.
            _epoch++;
            _geometryPending = true;
            _resetPending = false;
            _anyChangeAt = now;
        }

        private void TileRect(int t, out int x0, out int y0, out int w, out int h)
        {
            x0 = (t % _tx) * 64;
            y0 = (t / _tx) * 64;
            w = Math.Min(64, _w - x0);
            h = Math.Min(64, _h - y0);
        }

        private bool Same(int[] a, int[] b, int x0, int y0, int w, int h)
        {
            for (int y = 0; y < h; y++)
            {
                int i = (y0 + y) * _w + x0;
                for (int end = i + w; i < end; i++) if (a[i] != b[i]) return false;
            }
            return true;
        }

        private bool Solid(int[] a, int x0, int y0, int w, int h)
        {
            int v = a[y0 * _w + x0];
            for (int y = 0; y < h; y++)
            {
                int i = (y0 + y) * _w + x0;
                for (int end = i + w; i < end; i++) if (a[i] != v) return false;
            }
            return true;
        }

        // Three or more of the last five captures changed this tile.
        private bool Hot(int t)
        {
            int h = _heat[t];
            // Bit count of the history: 0b10110 gives 3, so the tile is hot.
            h = (h & 0x55) + ((h >> 1) & 0x55);
            h = (h & 0x33) + ((h >> 2) & 0x33);
            return (h & 0x0F) + (h >> 4) >= 3;
        }

        private bool Full(int ops, int tileOps)
        {
            // ChunkTileOps caps the count of tile updates: each carries a
            // per-tile decode and compare cost on the viewer, so the chunk is
            // bounded by how much work that is, not only by the byte size.
            return tileOps >= ChunkTileOps || _ops.Length >= ChunkRawTarget || ops >= 1024;
        }

        // Distance in tiles from a region's centre to the pointer, or to
        // the middle of the screen when the pointer is off it.
        private long Distance(int x0, int y0, int w, int h)
        {
            int px = _ptrX >= 0 && _ptrX < _w ? _ptrX : _w / 2;
            int py = _ptrY >= 0 && _ptrY < _h ? _ptrY : _h / 2;
            // Larger axis offset in whole tiles: 200 px across and 70 down gives 200/64 = 3.
            return Math.Max(Math.Abs(x0 + w / 2 - px),
                Math.Abs(y0 + h / 2 - py)) / 64;
        }

        // Changed tiles, nearest the pointer first, up to what one chunk
        // holds.
        private int BuildChanges(long now)
        {
            int count = 0;
            for (int t = 0; t < _tiles; t++)
            {
                if (!_dirty[t]) continue;
                TileRect(t, out int x0, out int y0, out int w, out int h);
                // Nearest first, and flat tiles before busy ones at the
                // same distance.
                _keys[count] = (Distance(x0, y0, w, h) << 20)
                    | ((_solid[t] ? 0L : 1L) << 16) | (uint)t;
                _order[count++] = t;
            }
            if (count == 0) return 0;
            int level = ChangeLevel(count);
            Array.Sort(_keys, _order, 0, count);
            // On a slow link a tile that keeps changing is resent no more
            // often than once per hotAge.
            bool constrained = Pacer.Rate < HotRateLimit;
            // Example: an estimate of 1500 at 4096 B/s gives 2000*1500/4096 = 732 ms. At 20480 B/s
            // it gives 146, raised to the 250 floor.
            long hotAge = Math.Max(250,
                (long)(2000d * _chunkEst / Math.Max(1, Pacer.Rate)));
            int ops = 0, tileOps = 0;
            for (int i = 0; i < count && !Full(ops, tileOps); i++)
            {
                int t = _order[i];
                // Checked again because a 2x2 block sent earlier in this loop may already have
                // cleared this tile.
                if (!_dirty[t]) continue;
                if (constrained && Hot(t) && now - _lastSent[t] < hotAge)
                    continue;
                // At the coarsest level a 2x2 block goes as one op when it can.
                if (level != 0 || !SendHalf(t, now, ref ops, ref tileOps))
                    SendTile(t, Math.Max(level, 1), now, ref ops, ref tileOps);
            }
            return ops;
        }

        // A 2x2 block of tiles sent as one coarse op, unless one of them is
        // clean and already above the coarsest level.
        private bool SendHalf(int t, long now, ref int ops, ref int tileOps)
        {
            int hw = 2 * 64;
            // Clearing the low bit gives the block's top-left tile. At the right or bottom edge
            // the block may be one tile wide or tall.
            int tx = (t % _tx) & ~1, ty = (t / _tx) & ~1;
            int sw0 = (_h + 64 - 1) / 64;
            for (int dy = ty; dy < Math.Min(ty + 2, sw0); dy++)
                for (int dx = tx; dx < Math.Min(tx + 2, _tx); dx++)
                {
                    int i = dy * _tx + dx;
                    if (!_dirty[i] && _lvl[i] > 1) return false;
                }
            int top = ty * _tx + tx;
            int x0 = tx * 64, y0 = ty * 64;
            int w = Math.Min(hw, _w - x0), h = Math.Min(hw, _h - y0);
            long key = ScreenCodec.Hash(_cur.Px, _w, x0, y0, w, h, 0);
            int oh = _cache.Find(key);
            int before = _ops.Length, parts = 0;
            if (oh >= 0)
            { _ops.U8(2); _ops.U16(top); _ops.U16(oh); }
            else
            {
                _ops.U8(1); _ops.U16(top); _ops.U8(0);
                if (ScreenCodec.EncodeHalf(_cur.Px, _w, x0, y0, w, h, _ops, _scratch) != 0)
                    _cache.Put(key);
                tileOps++;
            }
            ops++;
            for (int dy = ty; dy < Math.Min(ty + 2, sw0); dy++)
                for (int dx = tx; dx < Math.Min(tx + 2, _tx); dx++)
                { MarkSent(dy * _tx + dx, 1, now); parts++; }
            // Cache references are not counted, so the level-0 average reflects encoded blocks
            // only. The same holds for per-tile sends.
            if (oh < 0) { _lvlBytes[0] += _ops.Length - before; _lvlTiles[0] += parts; }
            return true;
        }

        // One tile at one level, by cache reference when the viewer
        // already holds the same pixels.
        private void SendTile(int t, int level, long now, ref int ops, ref int tileOps)
        {
            TileRect(t, out int x0, out int y0, out int w, out int h);
            long key = ScreenCodec.Hash(_cur.Px, _w, x0, y0, w, h, level);
            int oh = _cache.Find(key);
            int before = _ops.Length;
            if (oh >= 0)
            {
                _ops.U8(2); _ops.U16(t); _ops.U16(oh);
            }
            else
            {
                _ops.U8(1); _ops.U16(t); _ops.U8(level);
                if (ScreenCodec.EncodeTile(_cur.Px, _w, x0, y0, w, h, level, _ops, _scratch) != 0)
                    _cache.Put(key);
                tileOps++;
                _lvlBytes[level] += _ops.Length - before;
                _lvlTiles[level]++;
            }
            ops++;
            // `_lvl` stores the sent level plus one: 0 means never sent and 4 means level 3, the
            // exact one that `MirrorErrors` checks.
            MarkSent(t, level + 1, now);
        }

        private void MarkSent(int t, int lvl, long now)
        {
            TileRect(t, out int x0, out int y0, out int w, out int h);
            for (int y = 0; y < h; y++)
                Array.Copy(_cur.Px, (y0 + y) * _w + x0,
                    _sent, (y0 + y) * _w + x0, w);
            _lvl[t] = (byte)lvl;
            _dirty[t] = false;
            _lastSent[t] = now;
        }

        // Tiles that were sent below the finest level and have settled,
        // stepped up in detail, lowest level and nearest first.
        private int BuildRefinement(long now)
        {
            // Quality one stops one level short of exact.
            int cap = _quality == 1 ? 3 : 4;
            int count = 0;
            for (int t = 0; t < _tiles; t++)
            {
                // Skipped: dirty tiles, tiles never sent and tiles already at the cap.
                if (_dirty[t] || _lvl[t] == 0 || _lvl[t] >= cap) continue;
                if (now - _hotAt[t] < CalmAfterHotMs) continue;   // still changing
                TileRect(t, out int x0, out int y0, out int w, out int h);
                // The level at bit 36 sorts the coarsest tiles first, then distance.
                _keys[count] = ((long)_lvl[t] << 36)
                    | (Distance(x0, y0, w, h) << 20) | (uint)t;
                _order[count++] = t;
            }
            if (count == 0) return 0;
            Array.Sort(_keys, _order, 0, count);
            int ops = 0, tileOps = 0;
            for (int i = 0; i < count && !Full(ops, tileOps); i++)
            {
                int t = _order[i];
                int cur = _lvl[t];
                // `cur` is the stored level, one above the sent level. With cap 4: 1 goes to level
                // 1, 2 jumps to 3 (exact), and 3 goes to 3. With cap 3: 2 goes to level 2, which
                // stores 3 and stops there.
                int next = cur == 1 ? 1
                    : cur == 2 && cap == 3 ? 2 : 3;
                SendTile(t, next, now, ref ops, ref tileOps);
            }
            return ops;
        }

        private void Pending(out bool dirty, out bool refinable, out bool exact)
        {
            dirty = false; refinable = false;
            // With no tiles nothing is exact.
            exact = _tiles > 0;
            int cap = _quality == 1 ? 3 : 4;
            for (int t = 0; t < _tiles; t++)
            {
                if (_dirty[t]) { dirty = true; exact = false; continue; }
                if (_lvl[t] < 4) exact = false;
                if (_lvl[t] < cap) refinable = true;
            }
        }
    }
}
