namespace Torromex.Screen {
    /// <summary>
    /// Bounds-checked reader over an array slice. Every read verifies the
    /// remaining length; reads never throw anything but
    /// ScreenProtocolException. The caller checks "End" to reject trailing
    /// bytes.
    /// </summary>
    internal sealed class WireReader
    {
        /// <summary>
        /// The slice is checked before any field is set, so a null array or an out-of-range slice
        /// fails as a protocol error rather than an index error.
        /// </summary>
        private readonly byte[] _b;
        private int _p;
        private readonly int _end;

        public WireReader(byte[] b, int off, int len)
        {
            if (b == null || off < 0 || len < 0 || off > b.Length || len > b.Length - off)
            {
                throw new ScreenProtocolException("bad slice", 6);
            }
            _b = b;
            _p = off;
            _end = off + len;
        }

        public int Position { get { return _p; } }
        public int Remaining { get { return _end - _p; } }
        public byte[] Array { get { return _b; } }

        public void Need(int k)
        {
            // Written as a subtraction so that a huge k cannot overflow _p + k; a negative k is
            // refused too.
            if (k < 0 || _end - _p < k)
            {
                throw new ScreenProtocolException("truncated", 6);
            }
        }
        public int U8() { Need(1); return _b[_p++]; }
        public int U16() { Need(2); int v = _b[_p] | (_b[_p + 1] << 8); _p += 2; return v; }
        /// <summary>
        /// Sign-extends the value: the bytes FF FF give -1, not 65535.
        /// </summary>
        public int S16() { return (short)U16(); }
        public uint U32()
        {
            Need(4);
            // Built as an int and then reinterpreted, so the bytes FF FF FF FF give 4294967295.
            int v = _b[_p] | (_b[_p + 1] << 8) | (_b[_p + 2] << 16) | (_b[_p + 3] << 24);
            _p += 4;
            return (uint)v;
        }
        public void Skip(int k) { Need(k); _p += k; }
        /// <summary>Reject trailing stuffing.</summary>
        public void End()
        {
            if (_p != _end)
            {
                throw new ScreenProtocolException("trailing bytes", 6);
            }
        }
    }
}
