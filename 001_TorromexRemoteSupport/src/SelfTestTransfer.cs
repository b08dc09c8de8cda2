/*
 * Runs an HttpListener on a free loopback port, with a background thread serving requests, and
 * stores objects keyed as "xid/name". Tests read objects, object counts and start counts through
 * locked accessors. They steer the server through public fields such as Force, Tickets,
 * ChunkDelayMs and OnStart401, and through InvalidateTokensAfter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Torromex.Screen;

namespace Torromex.RemoteSupport
{
    // File-transfer HTTP fake
    internal static partial class SelfTest
    {
        // local HTTP server standing in for the file-transfer service
        private sealed partial class FakeXferHttp : IDisposable
        {
            readonly System.Threading.Thread _t;
            public volatile bool Ended;
            /// <summary>
            /// The _objects map is also the lock object for the chunk counters; _starts, _putBytes
            /// and _getBytes are separate maps.
            /// </summary>
            readonly Dictionary<string, byte[]> _objects = new Dictionary<string, byte[]>();
            public readonly List<string> Seen = new List<string>();
            public readonly Dictionary<string, int> Force = new Dictionary<string, int>();
            public readonly HashSet<string> Tickets = new HashSet<string>();
            public readonly List<string> Issued = new List<string>();
            public readonly string Base;
            public readonly HttpListener L = new HttpListener();
            public string Sid;
            readonly Dictionary<string, int> _starts = new Dictionary<string, int>();
            readonly Dictionary<string, long> _putBytes = new Dictionary<string, long>();
            readonly Dictionary<string, long> _getBytes = new Dictionary<string, long>();
            readonly byte[] _secret = NewKey();
            int _gen, _chunkPuts, _invalidateAt;
            public System.Action OnStart401;
            public int ChunkDelayMs;

            /// <summary>
            /// A TcpListener bound to port 0 gets a free port from the OS, which is released and
            /// then registered with HttpListener on 127.0.0.1. The serving thread is a background
            /// thread, so it does not keep the process alive.
            /// </summary>
            public FakeXferHttp()
            {
                var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Base = "http://127.0.0.1:" + port;
                L.Prefixes.Add(Base + "/");
                L.Start();
                _t = new System.Threading.Thread(Loop) { IsBackground = true };
                _t.Start();
            }
            /// <summary>
            /// Resets the counter and sets the threshold together under the _objects lock, the same
            /// lock that Obj and CountFor take.
            /// </summary>
            public void InvalidateTokensAfter(int n) { lock (_objects) { _chunkPuts = 0; _invalidateAt = n; } }
            public byte[] Obj(string xid, string name) { lock (_objects) { byte[] v; return _objects.TryGetValue(xid + "/" + name, out v) ? v : null; } }
            /// <summary>
            /// The trailing slash in the prefix stops xid "a1" from matching keys under "a10/". The
            /// comparison is ordinal.
            /// </summary>
            public int CountFor(string xid) { lock (_objects) return _objects.Keys.Count(k => k.StartsWith(xid + "/", StringComparison.Ordinal)); }
            /// <summary>
            /// Returns 0 for an xid that has never started; _starts has its own lock.
            /// </summary>
            public int StartsOf(string xid) { lock (_starts) return _starts.TryGetValue(xid, out int v) ? v : 0; }
        }
    }
}
