/*
 * Declares a read-only stream whose bytes come from a blocking queue of byte arrays, and whose
 * write and length-change calls throw NotSupportedException.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using Torromex.Screen;

namespace Torromex.RemoteSupport
{
    internal static partial class SelfTest
    {
        private sealed partial class FeedStream : Stream
        {
            readonly BlockingCollection<byte[]> _q = new BlockingCollection<byte[]>();
            public override void SetLength(long v) { throw new NotSupportedException(); }
            public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
        }
    }
}
