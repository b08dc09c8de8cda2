using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Torromex.Screen;

namespace Torromex.RemoteSupport
{
    /// <summary>
    /// The head of a U chunk: seq (32), flags (8: 1 dimensions, 2 more to
    /// come, 4 secure desktop, 8 complete), smoothed rtt ms (16), rate KB/s
    /// (16), op count (16), inflated op length (32), the dimensions when
    /// flag 1 is set (16 + 16), cursor x and y (signed 16) and shape (8).
    /// Deflated ops follow when the op count is above zero.
    /// </summary>
    internal sealed class ChunkHeader
    {
        public uint Seq;
        public int Flags;
        public int RttMs;
        public int RateKB;
        public int OpCount;
        public int RawLen;
        public int Width, Height;
        public int CursorX, CursorY, Shape;

        public void Write(WireWriter w)
        {
            w.U32(Seq);
            w.U8(Flags);
            w.U16(Clamp(RttMs, 0, 65535));
            w.U16(Clamp(RateKB, 0, 65535));
            w.U16(OpCount);
            w.U32((uint)RawLen);
            if ((Flags & 1) != 0) { w.U16(Width); w.U16(Height); }
            w.U16(Clamp(CursorX, -32768, 32767));
            w.U16(Clamp(CursorY, -32768, 32767));
            w.U8(Clamp(Shape, 0, 255));
        }

        public static ChunkHeader Read(WireReader r)
        {
            ChunkHeader h = new ChunkHeader();
            h.Seq = r.U32();
            h.Flags = r.U8();
            h.RttMs = r.U16();
            h.RateKB = r.U16();
            h.OpCount = r.U16();
            uint raw = r.U32();
            if ((h.Flags & ~0xf) != 0)
            {
                throw new ScreenProtocolException("bad chunk flags", 6);
            }
            if ((h.Flags & 1) != 0)
            {
                h.Width = r.U16();
                h.Height = r.U16();
                ScreenGeometryCheck.Dimensions(h.Width, h.Height);
            }
            h.CursorX = r.S16();
            h.CursorY = r.S16();
            h.Shape = r.U8();
            // Ops and their inflated length come together: none without the other, and never
            // more than Inflate accepts.
            if (raw > ScreenCodec.MaxRaw || (h.OpCount == 0) != (raw == 0))
            {
                throw new ScreenProtocolException("bad chunk op length", 6);
            }
            h.RawLen = (int)raw;
            return h;
        }

        private static int Clamp(int v, int lo, int hi) { return v < lo ? lo : v > hi ? hi : v; }
    }

    /// <summary>
    /// The host's copy of the viewer's tile cache: slots are handed out in
    /// turn, so both ends agree on every handle without telling each other.
    /// A slot reused for a new tile forgets the old one.
    /// </summary>
    internal sealed class HostCache
    {
        public const int Size = 1024;

        private readonly Dictionary<long, int> _at = new Dictionary<long, int>();
        private readonly long[] _key = new long[Size];
        private readonly bool[] _used = new bool[Size];

        public int Next { get; private set; }

        public int Find(long key)
        {
            int h;
            return _at.TryGetValue(key, out h) ? h : -1;
        }

        public void Put(long key)
        {
            int s = Next;
            if (_used[s])
            {
                int was;
                if (_at.TryGetValue(_key[s], out was) && was == s) _at.Remove(_key[s]);
            }
            _key[s] = key;
            _used[s] = true;
            _at[key] = s;
            Next = (s + 1) % Size;
        }

        public void Reset()
        {
            _at.Clear();
            Array.Clear(_used, 0, Size);
            Next = 0;
        }
    }
}

namespace Torromex.Screen
{
    /// <summary>
    /// Per-thread buffers for encoding and decoding one tile (up to 64 x 64
    /// values), so nothing is allocated per tile.
    /// </summary>
    internal sealed class TileScratch
    {
        public readonly int[] Codes = new int[4096];
        public readonly byte[] Index = new byte[4096];
        public readonly int[] Palette = new int[256];
        public readonly int[] Px = new int[4096];
        internal readonly int[] Keys = new int[1024];
        internal readonly byte[] Slot = new byte[1024];
        internal readonly int[] Stamp = new int[1024];
        internal int Gen;
    }

    /// <summary>
    /// Tile coding. A level keeps 8 (3), 5 (2) or 2 (1 and 0) bits a
    /// channel; level 0 is also halved, each value the rounded average of a
    /// 2 x 2 block. A tile goes as pattern 0 (one colour), 1-4 (a palette of
    /// up to 2, 4, 16 or 256 colours with 1, 2, 4 or 8-bit indices packed
    /// most significant bit first) or 5 (raw). A colour is 3 bytes R G B at
    /// level 3, a 15-bit little-endian word at level 2, one 6-bit byte below.
    /// </summary>
    internal static class ScreenCodec
    {
        public const int MaxRaw = 262144;
        public const int MaxValues = 4096;

        public static int Code(int rgb, int level)
        {
            int r = (rgb >> 16) & 255, g = (rgb >> 8) & 255, b = rgb & 255;
            switch (level)
            {
                case 3: return rgb & 0xFFFFFF;
                case 2: return ((r >> 3) << 10) | ((g >> 3) << 5) | (b >> 3);
                default: return ((r >> 6) << 4) | ((g >> 6) << 2) | (b >> 6);
            }
        }

        /// <summary>
        /// The colour a code shows: the kept bits repeated down to fill 8.
        /// </summary>
        public static int Display(int code, int level)
        {
            switch (level)
            {
                case 3: return code & 0xFFFFFF;
                case 2:
                    {
                        int r = (code >> 10) & 31, g = (code >> 5) & 31, b = code & 31;
                        return (((r << 3) | (r >> 2)) << 16) | (((g << 3) | (g >> 2)) << 8) | ((b << 3) | (b >> 2));
                    }
                default:
                    {
                        int r = (code >> 4) & 3, g = (code >> 2) & 3, b = code & 3;
                        return ((r * 0x55) << 16) | ((g * 0x55) << 8) | (b * 0x55);
                    }
            }
        }

        public static int EncodeTile(int[] px, int stride, int x0, int y0, int w, int h, int level, WireWriter o, TileScratch s)
        {
            int n = 0;
            int[] codes = s.Codes;
            for (int y = 0; y < h; y++)
            {
                int i = (y0 + y) * stride + x0;
                for (int end = i + w; i < end; i++) codes[n++] = Code(px[i], level);
            }
            return Encode(codes, n, level, o, s);
        }

        /// <summary>
        /// A block of up to 128 x 128 at half size and level 0:
        /// ceil(w/2) x ceil(h/2) values.
        /// </summary>
        public static int EncodeHalf(int[] px, int stride, int x0, int y0, int w, int h, WireWriter o, TileScratch s)
        {
            int n = Halve(px, stride, x0, y0, w, h, s.Codes);
            return Encode(s.Codes, n, 0, o, s);
        }

        /// <summary>
        /// Level-0 codes of the 2 x 2 averages (halves round up), row by row.
        /// </summary>
        private static int Halve(int[] px, int stride, int x0, int y0, int w, int h, int[] codes)
        {
            int n = 0;
            for (int y = 0; y < h; y += 2)
            {
                int y1 = Math.Min(h, y + 2);
                for (int x = 0; x < w; x += 2)
                {
                    int x1 = Math.Min(w, x + 2);
                    int r = 0, g = 0, b = 0, k = 0;
                    for (int yy = y; yy < y1; yy++)
                        for (int xx = x; xx < x1; xx++)
                        {
                            int p = px[(y0 + yy) * stride + x0 + xx];
                            r += (p >> 16) & 255; g += (p >> 8) & 255; b += p & 255; k++;
                        }
                    int avg = (((2 * r + k) / (2 * k)) << 16) | (((2 * g + k) / (2 * k)) << 8) | ((2 * b + k) / (2 * k));
                    codes[n++] = Code(avg, 0);
                }
            }
            return n;
        }

        private static int ColourBytes(int level) { return level == 3 ? 3 : level == 2 ? 2 : 1; }

        private static void PutColour(WireWriter o, int code, int level)
        {
            if (level == 3) { o.U8(code >> 16); o.U8(code >> 8); o.U8(code); }
            else if (level == 2) o.U16(code);
            else o.U8(code);
        }

        private static int Encode(int[] codes, int n, int level, WireWriter o, TileScratch s)
        {
            // Distinct codes in order of first appearance, counted up to 257 in a small open
            // hash whose slots are cleared by bumping the generation.
            s.Gen++;
            if (s.Gen == int.MaxValue) { Array.Clear(s.Stamp, 0, s.Stamp.Length); s.Gen = 1; }
            int count = 0;
            for (int i = 0; i < n && count <= 256; i++)
            {
                int c = codes[i];
                int k = (int)((uint)(c * -1640531535) >> 22);
                while (s.Stamp[k] == s.Gen && s.Keys[k] != c) k = (k + 1) & 1023;
                if (s.Stamp[k] != s.Gen)
                {
                    if (count == 256) { count = 257; break; }
                    s.Stamp[k] = s.Gen; s.Keys[k] = c; s.Slot[k] = (byte)count;
                    s.Palette[count++] = c;
                }
                s.Index[i] = s.Slot[k];
            }
            int cb = ColourBytes(level);
            if (count == 1)
            {
                o.U8(0);
                PutColour(o, codes[0], level);
                return 0;
            }
            if (count <= 256)
            {
                int bits = count <= 2 ? 1 : count <= 4 ? 2 : count <= 16 ? 4 : 8;
                // The palette goes only when it is strictly smaller than the raw values.
                if (1 + count * cb + (n * bits + 7) / 8 < n * cb)
                {
                    int pattern = bits == 1 ? 1 : bits == 2 ? 2 : bits == 4 ? 3 : 4;
                    o.U8(pattern);
                    o.U8(count - 1);
                    for (int i = 0; i < count; i++) PutColour(o, s.Palette[i], level);
                    int acc = 0, have = 0;
                    for (int i = 0; i < n; i++)
                    {
                        acc = (acc << bits) | s.Index[i];
                        have += bits;
                        if (have == 8) { o.U8(acc); acc = 0; have = 0; }
                    }
                    if (have > 0) o.U8(acc << (8 - have));
                    return pattern;
                }
            }
            o.U8(5);
            for (int i = 0; i < n; i++) PutColour(o, codes[i], level);
            return 5;
        }

        private static int GetColour(WireReader r, int level)
        {
            if (level == 3)
            {
                int red = r.U8(), g = r.U8(), b = r.U8();
                return (red << 16) | (g << 8) | b;
            }
            int c = level == 2 ? r.U16() : r.U8();
            if (c > (level == 2 ? 0x7FFF : 0x3F))
            {
                throw new ScreenProtocolException("bad colour", 6);
            }
            return c;
        }

        /// <summary>
        /// Decode n displayed colours into dst; returns the pattern. Anything
        /// out of range is a protocol error.
        /// </summary>
        public static int DecodeTile(WireReader r, int level, int n, int[] dst, TileScratch s)
        {
            if (level < 0 || level > 3 || n < 1 || n > MaxValues || dst == null || dst.Length < n)
            {
                throw new ScreenProtocolException("bad tile", 6);
            }
            int pattern = r.U8();
            switch (pattern)
            {
                case 0:
                    {
                        int v = Display(GetColour(r, level), level);
                        for (int i = 0; i < n; i++) dst[i] = v;
                        return 0;
                    }
                case 1: case 2: case 3: case 4:
                    {
                        int bits = pattern == 1 ? 1 : pattern == 2 ? 2 : pattern == 3 ? 4 : 8;
                        int count = r.U8() + 1;
                        if (count > (1 << bits))
                        {
                            throw new ScreenProtocolException("palette larger than its pattern", 6);
                        }
                        r.Need(count * ColourBytes(level));
                        for (int i = 0; i < count; i++) s.Palette[i] = Display(GetColour(r, level), level);
                        r.Need((n * bits + 7) / 8);
                        int mask = (1 << bits) - 1, acc = 0, have = 0;
                        for (int i = 0; i < n; i++)
                        {
                            if (have == 0) { acc = r.U8(); have = 8; }
                            have -= bits;
                            int k = (acc >> have) & mask;
                            if (k >= count)
                            {
                                throw new ScreenProtocolException("index outside the palette", 6);
                            }
                            dst[i] = s.Palette[k];
                        }
                        return pattern;
                    }
                case 5:
                    r.Need(n * ColourBytes(level));
                    for (int i = 0; i < n; i++) dst[i] = Display(GetColour(r, level), level);
                    return 5;
                default:
                    throw new ScreenProtocolException("unknown tile pattern " + pattern, 6);
            }
        }

        /// <summary>
        /// A 64-bit key for what a region shows at a level (level 0: the
        /// halved block), bound to the level and the size.
        /// </summary>
        public static long Hash(int[] px, int stride, int x, int y, int w, int h, int level)
        {
            ulong k = 0xcbf29ce484222325UL ^ (ulong)(uint)(level | (w << 4) | (h << 18));
            k *= 0x100000001b3UL;
            if (level == 0)
            {
                int[] codes = new int[((w + 1) / 2) * ((h + 1) / 2)];
                int n = Halve(px, stride, x, y, w, h, codes);
                for (int i = 0; i < n; i++) k = (k ^ (uint)codes[i]) * 0x100000001b3UL;
                return Mix(k);
            }
            for (int yy = 0; yy < h; yy++)
            {
                int i = (y + yy) * stride + x;
                for (int end = i + w; i < end; i++) k = (k ^ (uint)Code(px[i], level)) * 0x100000001b3UL;
            }
            return Mix(k);
        }

        private static long Mix(ulong k)
        {
            k ^= k >> 33; k *= 0xff51afd7ed558ccdUL;
            k ^= k >> 33; k *= 0xc4ceb53fe1a85ec9UL;
            k ^= k >> 33;
            return (long)k;
        }

        /// <summary>
        /// The level (3, 2 or 1) whose display of this region hashes, as exact
        /// pixels, to "hash"; -1 when none does. tmp holds w*h values.
        /// </summary>
        public static int ShownLevel(int[] px, int stride, int x0, int y0, int w, int h, long hash, int[] tmp)
        {
            for (int level = 3; level >= 1; level--)
            {
                int n = 0;
                for (int y = 0; y < h; y++)
                {
                    int i = (y0 + y) * stride + x0;
                    for (int end = i + w; i < end; i++) tmp[n++] = Display(Code(px[i], level), level);
                }
                if (Hash(tmp, w, 0, 0, w, h, 3) == hash) return level;
            }
            return -1;
        }

        public static byte[] Deflate(byte[] raw, int len, bool fast)
        {
            MemoryStream ms = new MemoryStream(len / 2 + 64);
            using (DeflateStream z = new DeflateStream(ms, fast ? CompressionLevel.Fastest : CompressionLevel.Optimal, true))
            {
                z.Write(raw, 0, len);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Exactly rawLen bytes, at most MaxRaw: fewer, more or anything that
        /// is not deflate is a protocol error, and nothing larger is allocated.
        /// </summary>
        public static byte[] Inflate(byte[] buf, int off, int len, int rawLen)
        {
            if (rawLen < 0 || rawLen > MaxRaw)
            {
                throw new ScreenProtocolException("inflated length " + rawLen, 6);
            }
            if (buf == null || off < 0 || len < 0 || off + len > buf.Length)
            {
                throw new ScreenProtocolException("bad slice", 6);
            }
            byte[] o = new byte[rawLen];
            try
            {
                using (DeflateStream z = new DeflateStream(new MemoryStream(buf, off, len, false), CompressionMode.Decompress))
                {
                    int got = 0;
                    while (got < rawLen)
                    {
                        int k = z.Read(o, got, rawLen - got);
                        if (k <= 0) break;
                        got += k;
                    }
                    if (got < rawLen)
                    {
                        throw new ScreenProtocolException("ops shorter than declared", 6);
                    }
                    byte[] one = new byte[1];
                    if (z.Read(one, 0, 1) > 0)
                    {
                        throw new ScreenProtocolException("ops longer than declared", 6);
                    }
                }
            }
            catch (ScreenProtocolException) { throw; }
            catch (Exception e)
            {
                throw new ScreenProtocolException("bad deflate: " + e.GetType().Name, 6);
            }
            return o;
        }
    }
}
