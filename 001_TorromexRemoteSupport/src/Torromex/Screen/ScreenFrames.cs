using System;
using System.IO;

namespace Torromex.Screen {
    /// <summary>
    /// Building and reading frames: a type byte, a little-endian 32-bit body
    /// length, then the body.
    /// </summary>
    internal static class ScreenFrames
    {
        /// <summary>
        /// The largest body a viewer reads from the agent: a chunk carries at
        /// most 256 KiB of ops before compression.
        /// </summary>
        public const int DefaultIncomingMax = 2 * 1024 * 1024;

        public static byte[] Build(byte type, byte[] body, int off, int len)
        {
            // The header is five bytes: a body of length 3 is sent as type, 03 00 00 00, then the
            // body. A null body is accepted only when len is 0.
            byte[] f = new byte[5 + len];
            f[0] = type;
            f[1] = (byte)len; f[2] = (byte)(len >> 8);
            f[3] = (byte)(len >> 16); f[4] = (byte)(len >> 24);
            if (len > 0)
            {
                System.Buffer.BlockCopy(body, off, f, 5, len);
            }
            return f;
        }
        public static byte[] Build(byte type, WireWriter body)
        {
            return Build(type, body.Raw, 0, body.Length);
        }
        public static byte[] Build(byte type) { return Build(type, null, 0, 0); }

        /// <summary>
        /// One frame off a stream. False for a clean EOF at a frame boundary;
        /// "maxLen" is the highest accepted BODY length (larger is a protocol
        /// bug).
        /// </summary>
        public static bool TryRead(Stream s, int maxLen, out byte type, out byte[] body)
        {
            type = 0; body = null;
            byte[] h = new byte[5];
            int got = ReadUpTo(s, h, 5);
            // Zero bytes means the peer closed between frames. One to four bytes means the header
            // was cut off.
            if (got == 0) return false;   // clean end
            if (got < 5)
            {
                throw new ScreenProtocolException("truncated frame header", 6);
            }
            uint len = (uint)(h[1] | (h[2] << 8) | (h[3] << 16) | (h[4] << 24));
            // The length is compared as unsigned, so a value with the top bit set is refused
            // instead of turning negative. The body is allocated only after this check.
            if (len > (uint)maxLen)
            {
                throw new ScreenProtocolException("frame too long: " + len, 6);
            }
            type = h[0];
            body = new byte[len];
            // A zero length reads nothing and returns an empty body, not null.
            long m = ReadUpTo(s, body, (int)len);
            if (m < len)
            {
                throw new ScreenProtocolException("truncated frame body", 6);
            }
            return true;
        }

        /// <summary>
        /// The cleartext prologue; a short read or any changed byte is a
        /// protocol error.
        /// </summary>
        public static void ReadPrologue(Stream s)
        {
            byte[] p = new byte[ScreenWire.Prologue.Length];
            int got = ReadUpTo(s, p, p.Length);
            for (int i = 0; i < p.Length; i++)
            {
                // The i >= got test catches a short read before the bytes are compared.
                if (i >= got || p[i] != ScreenWire.Prologue[i])
                {
                    throw new ScreenProtocolException(
                        "bad prologue (the path changes the bytes)", 6);
                }
            }
        }

        /// <summary>
        /// Read up to "count" bytes; returns how many arrived (0 is a
        /// legitimate EOF).
        /// </summary>
        private static int ReadUpTo(Stream s, byte[] b, int count)
        {
            int o = 0;
            // Stream.Read may return fewer bytes than asked for, so keep reading until count is
            // reached or the stream ends.
            while (o < count)
            {
                int r = s.Read(b, o, count - o);
                if (r <= 0) break;
                o += r;
            }
            return o;
        }
    }
}
