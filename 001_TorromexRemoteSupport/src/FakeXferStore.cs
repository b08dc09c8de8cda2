/*
 * Keeps named byte arrays in memory behind IXferStore and lets a test script delays, failures and
 * corruption. Every operation first calls Hit, which may wait, checks cancellation, counts the
 * request and may then throw. Only after Hit returns does the operation touch Objects. This class
 * changes its dictionaries and counters only under _g.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Torromex.RemoteSupport
{
    internal sealed class FakeXferStore : IXferStore
    {
        private readonly object _g = new object();
        public readonly Dictionary<string, byte[]> Objects = new Dictionary<string, byte[]>();
        public readonly Dictionary<string, int> Puts = new Dictionary<string, int>();
        public readonly Dictionary<string, int> Gets = new Dictionary<string, int>();
        public readonly Dictionary<string, int> FailedPuts = new Dictionary<string, int>();
        /// <summary>
        /// Each entry fires once. The next Put to that name passes its copy through the function
        /// and removes the entry, so later Puts store the data unchanged.
        /// </summary>
        public readonly Dictionary<string, Func<byte[], byte[]>> CorruptOnPut = new Dictionary<string, Func<byte[], byte[]>>();
        public int FailEvery;
        public int DelayMs;
        public int Requests;
        public int Failures;
        public XferErrKind? Fatal;
        public int FatalAfter;

        private static void Inc(Dictionary<string, int> d, string k) { int c; d[k] = (d.TryGetValue(k, out c) ? c : 0) + 1; }
        public int PutsOf(string k) { lock (_g) { int c; return Puts.TryGetValue(k, out c) ? c : 0; } }
        public int GetsOf(string k) { lock (_g) { int c; return Gets.TryGetValue(k, out c) ? c : 0; } }
        public bool Has(string k) { lock (_g) { return Objects.ContainsKey(k); } }

        private void Hit(CancellationToken ct, string op, string name)
        {
            // WaitOne returns true if cancellation arrives before DelayMs runs out, and the
            // request then throws before it is counted.
            if (DelayMs > 0 && ct.WaitHandle.WaitOne(DelayMs)) ct.ThrowIfCancellationRequested();
            ct.ThrowIfCancellationRequested();
            lock (_g)
            {
                Requests++;
                if (op == "put") Inc(Puts, name);
                if (op == "get") Inc(Gets, name);
                // Counting happens before the fault checks, so a failed put still shows in Puts.
                // The fatal check runs first: with FatalAfter 2, requests 1 and 2 pass, and
                // request 3 and every later one throws.
                if (Fatal.HasValue && Requests > FatalAfter)
                {
                    XferErrKind kind = Fatal.Value;
                    // The default enum value is reported with status 401 and any other kind with
                    // 410.
                    throw new XferStoreException(kind, kind == default(XferErrKind) ? 401 : 410, op);
                }
                // With FailEvery 3, requests 3, 6, 9 and so on fail with a retryable 503, counted
                // across all operations.
                if (FailEvery > 0 && Requests % FailEvery == 0)
                {
                    Failures++;
                    if (op == "put") Inc(FailedPuts, name);
                    throw new XferStoreException(XferErrKind.Retry, 503, op);
                }
            }
        }

        public List<string> List(CancellationToken ct)
        {
            Hit(ct, "list", null);
            lock (_g) return Objects.Keys.ToList();
        }

        public void Put(string name, byte[] data, CancellationToken ct)
        {
            Hit(ct, "put", name);
            lock (_g)
            {
                // A clone is stored so that later changes to the caller's array do not reach the
                // stored object.
                byte[] copy = (byte[])data.Clone();
                Func<byte[], byte[]> corrupt;
                if (CorruptOnPut.TryGetValue(name, out corrupt))
                {
                    CorruptOnPut.Remove(name);
                    copy = corrupt(copy);
                }
                Objects[name] = copy;
            }
        }

        public byte[] Get(string name, CancellationToken ct)
        {
            Hit(ct, "get", name);
            // A missing name gives null rather than an exception. Found data is cloned so callers
            // cannot alter the stored copy.
            lock (_g) { byte[] o; return Objects.TryGetValue(name, out o) ? (byte[])o.Clone() : null; }
        }

        public void Delete(string name, CancellationToken ct)
        {
            Hit(ct, "delete", name);
            lock (_g) Objects.Remove(name);
        }

        public void DeleteAll(CancellationToken ct)
        {
            Hit(ct, "deleteall", null);
            lock (_g) Objects.Clear();
        }
    }
}
