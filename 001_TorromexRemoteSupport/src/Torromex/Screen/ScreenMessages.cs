using System;
using System.Text;

namespace Torromex.Screen {
    /// <summary>
    /// Every view message. Decoding rejects out-of-range values.
    /// </summary>
    internal static class StatusMsg
    {
        public static byte[] Frame(byte code)
        {
            WireWriter b = new WireWriter(1);
            b.U8(code);
            return ScreenFrames.Build(83, b);
        }
        public static byte Decode(byte[] body)
        {
            WireReader r = new WireReader(body, 0, body.Length);
            int code = r.U8();
            r.End();
            return (byte)code;
        }
    }

    internal static class ErrorMsg
    {
        public static byte[] Frame(byte code, string detail)
        {
            WireWriter b = new WireWriter(64);
            b.U8(code);
            // Ascii leaves one char per byte, so the 200 cap below is 200 bytes. Decode accepts at
            // most 1 + 200.
            byte[] d = Encoding.ASCII.GetBytes(Ascii(detail ?? ""));
            b.Bytes(d, 0, Math.Min(d.Length, 200));
            return ScreenFrames.Build(69, b);
        }
        public static void Decode(byte[] body, out byte code, out string detail)
        {
            // An empty body is refused here, since the code byte is read by index rather than
            // through WireReader.
            if (body.Length < 1 || body.Length > 1 + 200)
            {
                throw new ScreenProtocolException("bad error message", 6);
            }
            code = body[0];
            detail = Ascii(Encoding.ASCII.GetString(body, 1, body.Length - 1));
        }
        private static string Ascii(string s)
        {
            StringBuilder b = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Printable ASCII only.
                b.Append(c >= 0x20 && c < 0x7f ? c : '?');
            }
            return b.ToString();
        }
    }

    /// <summary>
    /// Agent hello: version, build, monitor count, current monitor, geometry
    /// of the desktop, tile size, capabilities.
    /// </summary>
    internal sealed class HelloMsg
    {
        public int Version = 1;
        public int AgentBuild;
        public int Monitors = 1;
        public int Current;
        public int Width, Height;
        public int Tile = 64;
        public uint Caps;

        public byte[] Frame()
        {
            // The hello body is 14 bytes: 1 + 2 + 1 + 1 + 2 + 2 + 1 + 4.
            WireWriter b = new WireWriter(16);
            b.U8(Version);
            b.U16(AgentBuild);
            b.U8(Monitors);
            b.U8(Current);
            b.U16(Width);
            b.U16(Height);
            b.U8(Tile);
            b.U32(Caps);
            return ScreenFrames.Build(72, b);
        }
        public static HelloMsg Decode(byte[] body)
        {
            WireReader r = new WireReader(body, 0, body.Length);
            HelloMsg m = new HelloMsg();
            m.Version = r.U8();
            m.AgentBuild = r.U16();
            m.Monitors = r.U8();
            m.Current = r.U8();
            m.Width = r.U16();
            m.Height = r.U16();
            m.Tile = r.U8();
            m.Caps = r.U32();
            r.End();
            // The version and range checks run after End. A hello of another length therefore
            // fails as truncated or as trailing bytes before its version is looked at.
            if (m.Version != 1)
            {
                throw new ScreenProtocolException("unsupported version " + m.Version, 6);
            }
            if (m.Tile != 64)
            {
                throw new ScreenProtocolException("bad tile " + m.Tile, 6);
            }
            // Current is an index, so it must be below Monitors. The 16-monitor ceiling matches
            // DecodeMonitor.
            if (m.Monitors < 1 || m.Monitors > 16 || m.Current >= m.Monitors)
            {
                throw new ScreenProtocolException("bad monitors", 6);
            }
            ScreenGeometryCheck.Dimensions(m.Width, m.Height);
            return m;
        }
    }

    internal sealed class ViewerStateMsg
    {
        public bool Control;
        public bool Refine = true;
        public bool Paused;
        public bool Copy;
        public int Quality;
        public int X, Y;

        public byte[] Frame()
        {
            WireWriter b = new WireWriter(8);
            // Four flag bits, 1, 2, 4 and 8, and Decode refuses any higher bit. The body is 6
            // bytes.
            b.U8((Control ? 1 : 0)
               | (Refine ? 2 : 0)
               | (Paused ? 4 : 0)
               | (Copy ? 8 : 0));
            b.U8(Quality);
            b.U16(X);
            b.U16(Y);
            return ScreenFrames.Build(86, b);
        }
        public static ViewerStateMsg Decode(byte[] body)
        {
            WireReader r = new WireReader(body, 0, body.Length);
            int flags = r.U8();
            int q = r.U8();
            int x = r.U16();
            int y = r.U16();
            r.End();
            // Unknown flags and qualities are protocol bugs.
            if ((flags & ~0xf) != 0 || q > 2)
            {
                throw new ScreenProtocolException("bad viewer state", 6);
            }
            return new ViewerStateMsg {
                Control = (flags & 1) != 0,
                Refine = (flags & 2) != 0,
                Paused = (flags & 4) != 0,
                Copy = (flags & 8) != 0,
                Quality = q, X = x, Y = y };
        }
    }

    internal static class SmallMsg
    {
        public static byte[] Ack(uint seq)
        {
            WireWriter b = new WireWriter(4);
            b.U32(seq);
            return ScreenFrames.Build(65, b);
        }
        public static uint DecodeAck(byte[] body)
        {
            WireReader r = new WireReader(body, 0, body.Length);
            uint v = r.U32();
            r.End();
            return v;
        }

        public static byte[] InputAck(int seq)
        {
            WireWriter b = new WireWriter(2);
            // Only the low 16 bits are sent: seq 65537 goes out as 1, so the receiver has to
            // compare sequence numbers with wraparound.
            b.U16(seq & 0xffff);
            return ScreenFrames.Build(75, b);
        }
        public static int DecodeInputAck(byte[] body)
        {
            WireReader r = new WireReader(body, 0, body.Length);
            int v = r.U16();
            r.End();
            return v;
        }

        public static byte[] Monitor(int index)
        {
            WireWriter b = new WireWriter(1);
            b.U8(index);
            return ScreenFrames.Build(77, b);
        }
        public static int DecodeMonitor(byte[] body)
        {
            WireReader r = new WireReader(body, 0, body.Length);
            int v = r.U8();
            r.End();
            // Checked only against the 16-monitor ceiling, not against the count sent in the
            // hello.
            if (v >= 16)
            {
                throw new ScreenProtocolException("bad monitor", 6);
            }
            return v;
        }

        public static byte[] Bye(int reason)
        {
            WireWriter b = new WireWriter(1);
            b.U8(reason);
            return ScreenFrames.Build(66, b);
        }
        public static int DecodeBye(byte[] body)
        {
            WireReader r = new WireReader(body, 0, body.Length);
            int v = r.U8();
            r.End();
            return v;
        }
    }

    /// <summary>
    /// Resume reconnect: the dimensions the hashes describe, then one hash
    /// per tile in the agent's comb order (a tile is 64 x 64 and there are
    /// ceil(w/64)*ceil(h/64) of them). Bounded: never an array allocated
    /// from a number off the wire before the bytes are there.
    /// </summary>
    internal sealed class ResumeMsg
    {
        public int Width, Height;
        public long[] Hashes;

        public const int MaxTiles = 8191;

        public static int TilesOf(int w, int h)
        {
            // Ceiling division: 1920 x 1080 gives 30 * 17 = 510 tiles.
            return ((w + 64 - 1) / 64) *
                ((h + 64 - 1) / 64);
        }
        public static bool Fits(int w, int h)
        {
            // 8192 x 8192 would be 128 * 128 = 16384 tiles, which is over MaxTiles. Fits is
            // therefore stricter than ScreenGeometryCheck.
            return w >= 1 && h >= 1 && w <= 8192 && h <= 8192 && TilesOf(w, h) <= MaxTiles;
        }

        public byte[] Frame()
        {
            WireWriter b = new WireWriter(6 + Hashes.Length * 8);
            b.U16(Width);
            b.U16(Height);
            // The count is 16 bits wide. Of builds only geometries that pass Fits, which keeps it
            // at 8191 or below.
            b.U16(Hashes.Length);
            for (int i = 0; i < Hashes.Length; i++)
            {
                // The low half is written first, then the high half. Decode reassembles them, so
                // -1 goes out as eight FF bytes and comes back as -1.
                b.U32((uint)Hashes[i]);
                b.U32((uint)(Hashes[i] >> 32));
            }
            return ScreenFrames.Build(82, b);
        }
        public static ResumeMsg Decode(byte[] body)
        {
            WireReader r = new WireReader(body, 0, body.Length);
            // n is at most 65535, so n * 8 below cannot overflow.
            int w = r.U16(), h = r.U16(), n = r.U16();
            ScreenGeometryCheck.Dimensions(w, h);
            // The count must match the dimensions exactly: 1920 x 1080 needs n = 510 and a body of
            // 6 + 4080 bytes.
            if (n != TilesOf(w, h))
            {
                throw new ScreenProtocolException("resume: tile count does not match the dimensions", 6);
            }
            // The remaining length is checked before any array is sized from n.
            r.Need(n * 8);
            long[] hs = new long[n];
            for (int i = 0; i < n; i++)
            {
                // lo comes from a uint, so it is zero-extended and never spreads sign bits over
                // hi.
                long lo = r.U32(), hi = r.U32();
                hs[i] = (hi << 32) | lo;
            }
            r.End();
            return new ResumeMsg { Width = w, Height = h, Hashes = hs };
        }
        /// <summary>
        /// Hash the tiles of a decoded frame. Null when the geometry is not
        /// one the wire carries or the pixels do not match it.
        /// </summary>
        public static ResumeMsg Of(int[] px, int w, int h)
        {
            // px must hold exactly w * h pixels, row by row.
            if (px == null || !Fits(w, h) || px.Length != w * h)
            {
                return null;
            }
            int cols = (w + 64 - 1) / 64;
            long[] hs = new long[TilesOf(w, h)];
            for (int i = 0; i < hs.Length; i++)
            {
                // Tile i sits at column i % cols and row i / cols. Edge tiles are clipped: at a
                // height of 1080 the last row starts at y 1024 and is 56 pixels tall.
                int x = (i % cols) * 64, y = (i / cols) * 64;
                hs[i] = ScreenCodec.Hash(px, w, x, y,
                    Math.Min(64, w - x), Math.Min(64, h - y),
                    3);
            }
            return new ResumeMsg { Width = w, Height = h, Hashes = hs };
        }
    }

    /// <summary>
    /// Bounds check for a width/height off the wire.
    /// </summary>
    internal static class ScreenGeometryCheck
    {
        public static void Dimensions(int w, int h)
        {
            if (w < 1 || h < 1 || w > 8192 || h > 8192)
            {
                throw new ScreenProtocolException(
                    "bad dimensions " + w + "x" + h, 6);
            }
        }
    }
}
