using System;

namespace Torromex.Screen {
    /// <summary>
    /// Growable little-endian writer for message bodies. Raw and Length give
    /// the bytes written so far without a copy; ToArray copies them.
    /// </summary>
    internal sealed class WireWriter
    {
        private byte[] _b;
        private int _n;

        public WireWriter(int cap)
        {
            _b = new byte[Math.Max(16, cap)];
        }

        public byte[] Raw { get { return _b; } }
        public int Length { get { return _n; } }

        public void Clear() { _n = 0; }

        private void Room(int k)
        {
            if (_n + k <= _b.Length) return;
            byte[] nb = new byte[Math.Max(_b.Length * 2, _n + k)];
            Buffer.BlockCopy(_b, 0, nb, 0, _n);
            _b = nb;
        }

        public void U8(int v) { Room(1); _b[_n++] = (byte)v; }
        public void U16(int v) { Room(2); _b[_n++] = (byte)v; _b[_n++] = (byte)(v >> 8); }
        public void U32(uint v)
        {
            Room(4);
            _b[_n++] = (byte)v; _b[_n++] = (byte)(v >> 8);
            _b[_n++] = (byte)(v >> 16); _b[_n++] = (byte)(v >> 24);
        }
        public void Bytes(byte[] src, int off, int len)
        {
            if (len <= 0) return;
            Room(len);
            Buffer.BlockCopy(src, off, _b, _n, len);
            _n += len;
        }

        public byte[] ToArray()
        {
            byte[] r = new byte[_n];
            Buffer.BlockCopy(_b, 0, r, 0, _n);
            return r;
        }
    }

    /// <summary>
    /// The one exception a malformed stream, frame or body may raise. Code is
    /// the error code sent to the peer in an E message.
    /// </summary>
    internal sealed class ScreenProtocolException : Exception
    {
        public ScreenProtocolException(string msg, byte code) : base(msg) { Code = code; }
        public byte Code { get; private set; }
    }

    internal static class ScreenWire
    {
        /// <summary>
        /// "ALS1", a NUL, 0xFF, CR LF and ^Z: any path that rewrites text (line
        /// endings, high bytes, EOF marks) changes one of these bytes.
        /// </summary>
        public static readonly byte[] Prologue = { 0x41, 0x4C, 0x53, 0x31, 0x00, 0xFF, 0x0D, 0x0A, 0x1A };
    }
}
