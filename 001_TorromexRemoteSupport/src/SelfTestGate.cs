/*
 * Defines two test streams. GateStream hands out a fixed byte array, and after that it blocks on a
 * gate event instead of reporting end of stream, so a reader stays stuck until the test releases
 * it. CollectStream gathers every written byte into one buffer and also keeps each write as its
 * own array. It signals Full once the total reaches a target length. Each stream rejects seeking
 * and the opposite direction of transfer.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Torromex.Screen;

namespace Torromex.RemoteSupport
{
    // Helper streams: gated reader and collecting writer
    internal static partial class SelfTest
    {
        /// <summary>
        /// Reads move _p through _d. Once the array is used up, every further Read waits on the
        /// gate and only then returns 0, so end of stream is reported only after the test sets the
        /// gate.
        /// </summary>
        private sealed class GateStream : Stream
        {
            readonly byte[] _d; int _p; readonly ManualResetEventSlim _gate;
            public GateStream(byte[] d, ManualResetEventSlim gate) { _d = d; _gate = gate; }
            public override int Read(byte[] b, int o, int c)
            {
                if (_p >= _d.Length) { _gate.Wait(); return 0; }
                // Copies no more than what remains: with 10 bytes left and c = 4096, n is 10, and
                // the next call reaches the gate.
                int n = Math.Min(c, _d.Length - _p); Buffer.BlockCopy(_d, _p, b, o, n); _p += n; return n;
            }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { return _d.Length; } }
            public override long Position { get { return _p; } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
            public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
        }

        private sealed class CollectStream : Stream
        {
            readonly long _target;
            readonly MemoryStream _m = new MemoryStream();
            public readonly ManualResetEventSlim Full = new ManualResetEventSlim();
            /// <summary>
            /// Every write as its own array, in order, so a test can read the frames one write
            /// carried.
            /// </summary>
            public readonly System.Collections.Generic.List<byte[]> Written = new System.Collections.Generic.List<byte[]>();
            /// <summary>
            /// With the default target of long.MaxValue, Full is never set. With a target of 100,
            /// it is set by the first write that brings the total to 100 bytes or more.
            /// </summary>
            public CollectStream(long target = long.MaxValue) { _target = target; }
            /// <summary>
            /// Copies under the same lock that Write takes, so a snapshot never holds part of a
            /// write.
            /// </summary>
            public byte[] Bytes() { lock (_m) return _m.ToArray(); }
            public override void Write(byte[] b, int o, int c)
            {
                // The buffer append, the per-write copy and the Full check all happen under one
                // lock, so Written lists writes in buffer order. Skip/Take copies only the c bytes
                // starting at o.
                lock (_m) { _m.Write(b, o, c); lock (Written) Written.Add(b.Skip(o).Take(c).ToArray()); if (_m.Length >= _target) Full.Set(); }
            }
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { lock (_m) return _m.Length; } }
            public override long Position { get { return Length; } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override int Read(byte[] b, int o, int c) { throw new NotSupportedException(); }
            public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
        }
    }
}
