/*
 * Rebuilds the viewer's pixel picture from chunk bodies. Apply reads a ChunkHeader, checks its
 * sequence number and dimensions, inflates the op stream and runs each op. An op paints a decoded
 * 64-pixel tile, paints a halved block spanning up to 2 x 2 tiles, repaints a cached tile, or
 * shifts rows vertically. Each decoded tile that is not one colour goes into the next CanvasCache
 * slot in turn, so later ops can name it by handle. Seed only takes effect if it is called before
 * the first Apply. Every chunk with dimensions resets the cache.
 */
using System;
using System.Collections.Generic;
using Torromex.Screen;

namespace Torromex.RemoteSupport
{
    /// <summary>
    /// The viewer's picture, rebuilt from U chunk bodies. Every chunk must
    /// follow the last by one, the first must carry dimensions, and any op
    /// outside the picture, an empty cache slot or a slot of another size is
    /// a protocol error. Rects lists x, y, w, h of what the last chunk painted.
    /// </summary>
    internal sealed class ScreenCanvas
    {
        /// <summary>
        /// Row-major pixels, indexed y * Width + x. Stays null until a chunk carries dimensions.
        /// </summary>
        public int[] Px;
        public int Width, Height;
        public int TilesX, TilesY;
        /// <summary>
        /// Starts at 0, so the first chunk must have Seq 1.
        /// </summary>
        public uint LastSeq;
        public ChunkHeader Last;
        /// <summary>
        /// True only for the chunk that took over the seeded picture.
        /// </summary>
        public bool Adopted;
        /// <summary>
        /// Flat x, y, w, h quadruples, cleared at the start of every Apply.
        /// </summary>
        public readonly List<int> Rects = new List<int>();
        public readonly CanvasCache Cache = new CanvasCache();

        private readonly TileScratch _s = new TileScratch();
        private int[] _seed;
        private int _seedW, _seedH;
        private bool _started;

        /// <summary>
        /// A picture kept from before a reconnect: taken as the picture when
        /// the first chunk carries the same dimensions, forgotten otherwise.
        /// </summary>
        public void Seed(int[] px, int w, int h)
        {
            // After any chunk has been applied, a new seed is ignored.
            if (_started) return;
            _seed = px; _seedW = w; _seedH = h;
        }

        public ChunkHeader Apply(byte[] body)
        {
            Adopted = false;
            Rects.Clear();
            if (body == null)
            {
                throw new ScreenProtocolException("no chunk", 6);
            }
            WireReader r = new WireReader(body, 0, body.Length);
            ChunkHeader h = ChunkHeader.Read(r);
            // The unchecked add lets the sequence wrap. For example, LastSeq 4 accepts only Seq 5,
            // and uint.MaxValue accepts only 0.
            if (h.Seq != unchecked(LastSeq + 1))
            {
                throw new ScreenProtocolException("chunk out of sequence", 6);
            }
            bool dims = (h.Flags & 1) != 0;
            if (!dims && Px == null)
            {
                throw new ScreenProtocolException("chunk before dimensions", 6);
            }
            byte[] raw = null;
            // Inflating before the dimensions change means a bad op stream throws while Width,
            // Height and Px are still untouched.
            if (h.OpCount > 0) raw = ScreenCodec.Inflate(body, r.Position, r.Remaining, h.RawLen);
            else r.End();
            if (dims)
            {
                Width = h.Width; Height = h.Height;
                // Tiles are 64 pixels square, rounded up. A width of 1000 gives 16 tile columns,
                // and the last one is 40 pixels wide.
                TilesX = (Width + 63) / 64; TilesY = (Height + 63) / 64;
                // The seed is taken only when both dimensions and the array length match.
                // Otherwise a blank picture is allocated.
                if (!_started && _seed != null && _seedW == Width && _seedH == Height && _seed.Length == Width * Height)
                {
                    Px = _seed;
                    Adopted = true;
                }
                else Px = new int[Width * Height];
                Cache.Reset();
            }
            _started = true;
            // The seed is dropped after the first chunk, whether it was adopted or not.
            _seed = null;
            if (raw != null)
            {
                WireReader o = new WireReader(raw, 0, raw.Length);
                for (int i = 0; i < h.OpCount; i++) Op(o);
                o.End();
            }
            // Reached only when every op succeeded, so a chunk that throws leaves LastSeq
            // unchanged.
            LastSeq = h.Seq;
            Last = h;
            return h;
        }

        private void Op(WireReader o)
        {
            int kind = o.U8();
            // Kind 3 is a row shift, with arguments read as x, y, w, h, then signed dy.
            if (kind == 3) { Copy(o.U16(), o.U16(), o.U16(), o.U16(), o.S16()); return; }
            if (kind != 1 && kind != 2)
            {
                throw new ScreenProtocolException("unknown op " + kind, 6);
            }
            int t = o.U16();
            if (t >= TilesX * TilesY)
            {
                throw new ScreenProtocolException("tile outside the picture", 6);
            }
            // Tiles are numbered row by row. With TilesX 16, t 35 is column 3, row 2, which gives
            // x0 192 and y0 128.
            int x0 = (t % TilesX) * 64, y0 = (t / TilesX) * 64;
            if (kind == 1)
            {
                int level = o.U8();
                if (level > 3)
                {
                    throw new ScreenProtocolException("bad level", 6);
                }
                if (level == 0)
                {
                    // A halved block is anchored on an even column and row and covers up to 2 x 2
                    // tiles.
                    if (((t % TilesX) & 1) != 0 || ((t / TilesX) & 1) != 0)
                    {
                        throw new ScreenProtocolException("half block on an odd anchor", 6);
                    }
                    // The block is clipped at the picture edge. With Width 1000 and x0 896, bw is
                    // 104 and n is 52 values per half row.
                    int bw = Math.Min(128, Width - x0), bh = Math.Min(128, Height - y0);
                    int n = ((bw + 1) / 2) * ((bh + 1) / 2);
                    int p = ScreenCodec.DecodeTile(o, 0, n, _s.Px, _s);
                    PaintHalf(_s.Px, x0, y0, bw, bh);
                    // One-colour tiles (pattern 0) are never cached, so the slot order depends
                    // only on multi-colour tiles.
                    if (p != 0) Cache.Put(_s.Px, n, bw, bh, true);
                }
                else
                {
                    int w = Math.Min(64, Width - x0), h = Math.Min(64, Height - y0);
                    int p = ScreenCodec.DecodeTile(o, level, w * h, _s.Px, _s);
                    Paint(_s.Px, x0, y0, w, h);
                    if (p != 0) Cache.Put(_s.Px, w * h, w, h, false);
                }
                return;
            }
            // Kind 2 repaints the tile from a cache slot.
            int handle = o.U16();
            CanvasCache.Entry e = Cache.Get(handle);
            if (e == null)
            {
                throw new ScreenProtocolException("empty cache slot", 6);
            }
            if (e.Half)
            {
                int bw = Math.Min(128, Width - x0), bh = Math.Min(128, Height - y0);
                // A cached half block must sit on an even anchor and match the clipped size at
                // this position.
                if (((t % TilesX) & 1) != 0 || ((t / TilesX) & 1) != 0 || bw != e.W || bh != e.H)
                {
                    throw new ScreenProtocolException("cache slot does not fit", 6);
                }
                PaintHalf(e.Px, x0, y0, bw, bh);
            }
            else
            {
                int w = Math.Min(64, Width - x0), h = Math.Min(64, Height - y0);
                if (w != e.W || h != e.H)
                {
                    throw new ScreenProtocolException("cache slot does not fit", 6);
                }
                Paint(e.Px, x0, y0, w, h);
            }
        }

        private void Paint(int[] v, int x0, int y0, int w, int h)
        {
            for (int y = 0; y < h; y++) Array.Copy(v, y * w, Px, (y0 + y) * Width + x0, w);
            Rects.Add(x0); Rects.Add(y0); Rects.Add(w); Rects.Add(h);
        }

        private void PaintHalf(int[] v, int x0, int y0, int w, int h)
        {
            // Each stored value covers a 2 x 2 pixel square, so pixel (x, y) reads value (x >> 1,
            // y >> 1) from rows hw values wide.
            int hw = (w + 1) / 2;
            for (int y = 0; y < h; y++)
            {
                int row = (y >> 1) * hw, d = (y0 + y) * Width + x0;
                for (int x = 0; x < w; x++) Px[d + x] = v[row + (x >> 1)];
            }
            Rects.Add(x0); Rects.Add(y0); Rects.Add(w); Rects.Add(h);
        }

        /// <summary>
        /// Rows y..y+h-1 of columns x..x+w-1 take the rows dy above them
        /// (below for a negative dy); source and target must both lie inside.
        /// </summary>
        private void Copy(int x, int y, int w, int h, int dy)
        {
            if (w <= 0 || h <= 0 || dy == 0 || x + w > Width || y + h > Height
                || y - dy < 0 || y + h - dy > Height)
            {
                throw new ScreenProtocolException("copy outside the picture", 6);
            }
            // With positive dy the sources lie above the targets, so rows run bottom-up. That way
            // each source row is read before it is overwritten. Negative dy runs top-down for the
            // same reason.
            if (dy > 0)
                for (int r = y + h - 1; r >= y; r--) Array.Copy(Px, (r - dy) * Width + x, Px, r * Width + x, w);
            else
                for (int r = y; r < y + h; r++) Array.Copy(Px, (r - dy) * Width + x, Px, r * Width + x, w);
            Rects.Add(x); Rects.Add(y); Rects.Add(w); Rects.Add(h);
        }
    }

    /// <summary>
    /// The viewer's tile cache: every decoded tile that is not one colour
    /// takes the next slot in turn, as HostCache counts on.
    /// </summary>
    internal sealed class CanvasCache
    {
        internal sealed class Entry
        {
            /// <summary>
            /// MaxValues holds a full 64 x 64 tile or a halved 128 x 128 block.
            /// </summary>
            public readonly int[] Px = new int[ScreenCodec.MaxValues];
            public int W, H;
            public bool Half;
        }

        private readonly Entry[] _slots = new Entry[HostCache.Size];
        private readonly bool[] _used = new bool[HostCache.Size];

        public int Next { get; private set; }

        public void Put(int[] px, int n, int w, int h, bool half)
        {
            // An entry is allocated on the first use of its slot and then overwritten in place on
            // reuse.
            Entry e = _slots[Next] ?? (_slots[Next] = new Entry());
            Array.Copy(px, e.Px, n);
            e.W = w; e.H = h; e.Half = half;
            _used[Next] = true;
            // Wraps after HostCache.Size puts, so slot 0 then receives the next tile.
            Next = (Next + 1) % HostCache.Size;
        }

        public Entry Get(int handle)
        {
            // An out-of-range handle or a never-filled slot yields null, and Op rejects that.
            return handle >= 0 && handle < HostCache.Size && _used[handle] ? _slots[handle] : null;
        }

        public void Reset()
        {
            // Only the used flags are cleared, so old entries stay allocated but Get cannot reach
            // them.
            Array.Clear(_used, 0, _used.Length);
            Next = 0;
        }
    }
}
