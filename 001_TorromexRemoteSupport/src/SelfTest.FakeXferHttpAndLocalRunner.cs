/*
 * Serves a small HTTP API from an in-process HttpListener and runs modes through a local
 * executable, recording what each one sees. Loop hands every accepted request to the thread pool.
 * Serve logs the request, parses the xid and optional sub-name from the path and, when Sid is set,
 * checks the session header and a bearer token. It then applies forced statuses and delays and
 * runs list, put, get or delete on _objects under one lock. Start trades a session ticket for an
 * HMAC token tied to the xid and the current generation. Bumping that generation after a set
 * number of chunk PUTs makes every earlier token fail.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torromex.RemoteSupport;
using System.ServiceProcess;
using System.Management;

namespace Torromex.RemoteSupport
{
    internal static partial class SelfTest
    {
        /// <summary>Minimal in-process stand-in for the operator's HTTP API. Every
        /// request is recorded.</summary>
        private sealed partial class FakeXferHttp : IDisposable
        {
            /// <summary>
            /// These read totals under the _objects lock that Serve holds while adding to them. An
            /// xid never seen reads as 0.
            /// </summary>
            public long PutBytes(string xid) { lock (_objects) { long c; return _putBytes.TryGetValue(xid, out c) ? c : 0; } }
            public long GetBytes(string xid) { lock (_objects) { long c; return _getBytes.TryGetValue(xid, out c) ? c : 0; } }
            private static void Add(Dictionary<string, long> d, string k, long n) { long c; d[k] = (d.TryGetValue(k, out c) ? c : 0) + n; }

            private void Loop()
            {
                while (L.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext throws once the listener is stopped, which ends the loop.
                    try { ctx = L.GetContext(); }
                    catch { break; } // Stop() while blocked in GetContext
                    // One slow request must not stall the other chunk workers.
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        try { Serve(ctx); }
                        catch { /* the client went away */ }
                        finally { try { ctx.Response.Close(); } catch { } }
                    });
                }
            }

            /// <summary>
            /// The token is "exp.&lt;base64url MAC&gt;", with the MAC over Sid, xid, exp and gen
            /// joined by '|'. For example, exp 1000 and gen 0 sign
            /// "&lt;Sid&gt;|&lt;xid&gt;|1000|0", so any change of gen changes every token.
            /// </summary>
            private string TokenFor(string xid, long exp, int gen)
            {
                using (HMACSHA256 h = new HMACSHA256(_secret))
                    return exp + "." + XferC.B64Url(h.ComputeHash(Encoding.ASCII.GetBytes(Sid + "|" + xid + "|" + exp + "|" + gen)));
            }
            public void Dispose() { try { L.Stop(); L.Close(); } catch { } }

            private void Serve(HttpListenerContext ctx)
            {
                HttpListenerRequest q = ctx.Request;
                byte[] body;
                // The whole body is read before any check so that the Seen log can record its
                // length even for rejected requests.
                using (MemoryStream m = new MemoryStream()) { q.InputStream.CopyTo(m); body = m.ToArray(); }
                lock (Seen) Seen.Add(q.HttpMethod + " " + q.RawUrl + " sid=" + q.Headers["x-support-sid"]
                    + " auth=" + q.Headers["Authorization"] + " len=" + q.Headers["Content-Length"] + " body=" + body.Length);
                // "/api/support/x/ab/3" splits into "", "api", "support", "x", "ab", "3", so
                // seg[4] is the xid and seg[5] the sub-name.
                string[] seg = q.Url.AbsolutePath.Split('/');
                // /api/support/x/<xid>/<verb?>
                string xid = seg.Length > 4 ? seg[4] : "";
                string sub = seg.Length > 5 ? seg[5] : null;
                string hdr = q.Headers["Authorization"] ?? "";
                // Only an exact, case-sensitive "Bearer " prefix yields a token. Anything else
                // leaves an empty string, which fails the token check.
                string bearer = hdr.StartsWith("Bearer ", StringComparison.Ordinal) ? hdr.Substring(7) : "";
                if (Sid != null) // bound server: every request must carry this session and a server-minted token
                {
                    if (Ended) { Reply(ctx, 410, "{\"error\":\"session ended\"}"); return; }
                    // start is the one authority no token gates — callers hold a
                    // SID-scoped session ticket.
                    if (xid == "start" && sub == null) { Start(ctx, q, body, bearer); return; }
                    // The scope is bound to this session AND to the object's current
                    // generation.
                    bool tokenOk = q.Headers["x-support-sid"] == Sid && XferC.TokenRe.IsMatch(bearer)
                        && bearer == TokenFor(xid, long.Parse(bearer.Split('.')[0]), Volatile.Read(ref _gen));
                    if (!tokenOk) { Reply(ctx, 401, "{\"error\":\"invalid token\"}"); return; }
                }
                int forced;
                // The key is the sub-name, or "*" for requests without one. When Sid is set, this
                // runs after the auth checks, so only authorised requests get the forced status.
                if (Force.TryGetValue(sub ?? "*", out forced)) { Reply(ctx, forced, "{}"); return; }
                bool chunk = sub != null && XferC.ChunkIndex(sub) >= 0;
                // The sleep runs before the lock, so delays of parallel chunk requests overlap
                // instead of adding up.
                if (chunk && ChunkDelayMs > 0 && (q.HttpMethod == "PUT" || q.HttpMethod == "GET")) Thread.Sleep(ChunkDelayMs);
                string key = xid + "/" + sub;
                // _objects is shared with parallel chunk workers, so every request runs
                // under one lock — not to simulate serialised hardware, to keep the
                // fixture's Dictionary off concurrent mutation.
                lock (_objects)
                {
                    if (sub == null && q.HttpMethod == "GET")
                    {
                        Reply(ctx, 200, Json.Write(new Dictionary<string, object>
                        { { "names", _objects.Keys.Where(k => k.StartsWith(xid + "/", StringComparison.Ordinal)).Select(k => k.Substring(xid.Length + 1)).ToArray() } }));
                        return;
                    }
                    if (sub == null && q.HttpMethod == "DELETE")
                    {
                        // Matching keys are copied to a list first so the dictionary is not
                        // changed while it is being enumerated.
                        List<string> gone = _objects.Keys.Where(k => k.StartsWith(xid + "/", StringComparison.Ordinal)).ToList();
                        foreach (string g in gone) _objects.Remove(g);
                        Reply(ctx, 200, "{\"ok\":true,\"deleted\":" + gone.Count + "}");
                        return;
                    }
                    if (q.HttpMethod == "PUT")
                    {
                        // A PUT with no sub-name stores under "<xid>/", since a null concatenates
                        // as empty.
                        _objects[key] = body;
                        if (chunk) Add(_putBytes, xid, body.Length);
                        // Invalidate the token UNDER the lock, after the write that carried
                        // the old generation has committed.
                        if (chunk && _invalidateAt > 0 && ++_chunkPuts == _invalidateAt) Interlocked.Increment(ref _gen);
                        Reply(ctx, 200, "{\"ok\":true,\"size\":" + body.Length + "}"); return;
                    }
                    if (q.HttpMethod == "GET")
                    {
                        byte[] o; if (!_objects.TryGetValue(key, out o)) { Reply(ctx, 404, "{\"error\":\"not_found\"}"); return; }
                        if (chunk) Add(_getBytes, xid, o.Length);
                        // Object bytes go back raw, with no JSON content type.
                        ctx.Response.StatusCode = 200; ctx.Response.ContentLength64 = o.Length;
                        ctx.Response.OutputStream.Write(o, 0, o.Length); return;
                    }
                    // Deleting a single key answers 200 even when the key was absent.
                    if (q.HttpMethod == "DELETE") { _objects.Remove(key); Reply(ctx, 200, "{\"ok\":true}"); return; }
                    Reply(ctx, 405, "{}");
                }
            }

            /// <summary>The contract under test: a session ticket IS a start authority,
            /// scoped to the SID.</summary>
            private void Start(HttpListenerContext ctx, HttpListenerRequest q, byte[] body, string ticket)
            {
                if (q.HttpMethod != "POST") { Reply(ctx, 405, "{}"); return; }
                bool ok;
                // The ticket must be a member of Tickets and the session header must equal Sid.
                lock (Tickets) ok = q.Headers["x-support-sid"] == Sid && Tickets.Contains(ticket);
                if (!ok) { if (OnStart401 != null) OnStart401(); Reply(ctx, 401, "{\"error\":\"invalid ticket\"}"); return; }
                Dictionary<string, object> req = XferC.ObjOf(body);
                string xid = Json.Str(req, "xid");
                // The body must parse to an object. An xid is optional, but a given one must match
                // HexId.
                if (req == null || (xid != null && !XferC.HexId.IsMatch(xid))) { Reply(ctx, 400, "{\"error\":\"invalid xid\"}"); return; }
                string id = xid != null ? xid : NewXid();
                // The token carries the ticket's exp, taken from the ticket's leading field, so
                // both share the same expiry value.
                long exp = long.Parse(ticket.Split('.')[0]);
                string tok = TokenFor(id, exp, Volatile.Read(ref _gen));
                lock (Issued) Issued.Add(tok);
                lock (_starts) { int c; _starts[id] = (_starts.TryGetValue(id, out c) ? c : 0) + 1; }
                Reply(ctx, 200, Json.Write(new Dictionary<string, object> { { "xid", id }, { "token", tok }, { "exp", exp } }));
            }

            private static void Reply(HttpListenerContext ctx, int status, string json)
            {
                byte[] b = Encoding.UTF8.GetBytes(json);
                ctx.Response.StatusCode = status; ctx.Response.ContentType = "application/json"; ctx.Response.ContentLength64 = b.Length;
                ctx.Response.OutputStream.Write(b, 0, b.Length);
            }
        }

        /// <summary>Runs every mode through a local executable and records each
        /// launch; optionally kills one relaunch once its output starts with
        /// KillOnce.</summary>
        private sealed class LocalRunner : IRemoteRunner
        {
            private readonly string _exe;
            public string KillOnce;
            public readonly List<string> Args = new List<string>();
            /// <summary>
            /// A launch counts for a mode when its recorded args start with that mode followed by a
            /// space.
            /// </summary>
            public int Launches(string mode) { lock (Args) { return Args.Count(a => a.StartsWith(mode + " ", StringComparison.Ordinal)); } }
            public int Killed;
            public Action<string> OnLine;
            public LocalRunner(string exe) { _exe = exe; }
            public RemoteProc Start(string exe, string mode, string arg, int form, Action<string> onOut, Action<string> onErr)
            {
                lock (Args) Args.Add(mode + " " + arg);
                // Exchange clears KillOnce as it reads it, so only one launch receives the kill
                // prefix, and xfer-probe launches never take it.
                string kill = mode == "xfer-probe" ? null : Interlocked.Exchange(ref KillOnce, null); // kill exactly one relaunch
                RemoteProc[] holder = new RemoteProc[1];
                // Holding the lock on holder during RemoteProc.Start makes a callback on another
                // thread wait until holder[0] is assigned. A callback on this thread re-enters the
                // lock, and the null check covers it.
                lock (holder) holder[0] = RemoteProc.Start(_exe, mode + " " + arg, delegate(string line)
                {
                    onOut(line);
                    if (OnLine != null) OnLine(line);
                    if (kill != null && line.StartsWith(kill, StringComparison.Ordinal))
                    {
                        // Clearing kill means only the first matching line kills the process and
                        // increments Killed.
                        kill = null;
                        lock (holder) { if (holder[0] != null) holder[0].Kill(); }
                        Interlocked.Increment(ref Killed);
                    }
                }, onErr);
                return holder[0];
            }
        }

        /// <summary>
        /// As a struct, its default has all three counts at zero, and assignment copies the values.
        /// </summary>
        private struct ScrollProbe
        {
            public long Cover;
            public long Exact;
            public long Bytes;
        }

        /// <summary>
        /// With no explicit values, the four cases take 0 to 3 in order, so default(Shell) is
        /// CmdVerbatim.
        /// </summary>
        private enum Shell
        {
            CmdVerbatim,
            CmdWrapped,
            PsEscaped,
            PsVerbatim,
        }
    }
}
