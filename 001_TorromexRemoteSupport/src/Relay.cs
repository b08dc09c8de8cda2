using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;

namespace Torromex.RemoteSupport
{
    /// <summary>
    /// The relay client. Session calls are JSON POSTs under /api/support/session/ carrying the
    /// session's id (x-support-sid) and key (Bearer). The control link is a WebSocket at
    /// /api/support/agent: the relay sends {"t":"open","n":N} for each operator connection, and the
    /// agent bridges a WebSocket at /api/support/agent/stream?n=N to sshd on 127.0.0.1. A tunnel
    /// belongs to the link's session, not to one control socket: losing the control socket keeps
    /// open tunnels, StopLink ends them.
    /// </summary>
    sealed class Relay : IRelay
    {
        public const int HeartbeatSec = 10;
        public const int SilenceSec = 25;
        const int MaxStream = 9999999;

        readonly string _base;
        readonly Action<string> _log;
        readonly HttpClient _http;
        readonly object _gate = new object();
        Link _link;

        /// <summary>Where tunnels lead: this machine's sshd, whatever the relay says.</summary>
        public IPEndPoint Target { get; private set; }

        public Relay(string url, Action<string> log, int sshdPort)
        {
            // A keystroke goes out at once, not after the next one.
            ServicePointManager.UseNagleAlgorithm = false;
            _base = url.TrimEnd('/');
            _log = log ?? delegate(string s) { };
            Target = new IPEndPoint(IPAddress.Loopback, sshdPort);
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        }

        /// <summary>The stream number of an "open" message; the relay picks nothing else (no host, no port).</summary>
        public static int? ParseOpen(Dictionary<string, object> m)
        {
            object v;
            if (m == null || !m.TryGetValue("n", out v) || !(v is int || v is long)) return null;
            long n = Convert.ToInt64(v);
            return n >= 1 && n <= MaxStream ? (int?)n : null;
        }

        /// <summary>Seconds before reconnect attempt f+1: 1, 2, 4, 8, then 8.</summary>
        public static int BackoffFor(int failures)
        {
            if (failures <= 0) return 1;
            return failures >= 3 ? 8 : 1 << failures;
        }

        /// <summary>A link unheard for more than 25 s is dead.</summary>
        public static bool Silent(long lastTicks, long nowTicks)
        {
            return nowTicks - lastTicks > SilenceSec * TimeSpan.TicksPerSecond;
        }

        // ---------------------------------------------------------------- session calls

        public RelayResult Open(string authJson, Dictionary<string, object> meta)
        {
            return Post("open", null, null, new Dictionary<string, object> { { "auth", Json.Obj(authJson) }, { "meta", meta } });
        }

        public RelayResult Extend(string sid, string key)
        {
            return Post("extend", sid, key, new Dictionary<string, object>());
        }

        public RelayResult Status(string sid, string key)
        {
            return Post("status", sid, key, new Dictionary<string, object>());
        }

        public RelayResult Close(string sid, string key, string reason)
        {
            return Post("close", sid, key, new Dictionary<string, object> { { "reason", reason } });
        }

        public void Event(string sid, string key, string kind, string from, string via, DateTime atUtc)
        {
            // Off the session's thread: a slow relay must not hold the tick.
            var body = new Dictionary<string, object> { { "kind", kind }, { "from", from }, { "via", via }, { "at", Json.Iso(atUtc) } };
            ThreadPool.QueueUserWorkItem(delegate(object _) { Post("event", sid, key, body); });
        }

        RelayResult Post(string verb, string sid, string key, Dictionary<string, object> body)
        {
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Post, _base + "/api/support/session/" + verb))
                {
                    if (sid != null) req.Headers.Add("x-support-sid", sid);
                    if (key != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
                    req.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");
                    using (HttpResponseMessage resp = _http.SendAsync(req).GetAwaiter().GetResult())
                    {
                        string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        return new RelayResult { Status = (int)resp.StatusCode, Body = Json.Obj(text) ?? new Dictionary<string, object>() };
                    }
                }
            }
            catch (Exception e)
            {
                // No answer: the message names the call, never the key.
                _log("relay " + verb + ": " + e.GetBaseException().Message);
                return new RelayResult { Status = 0, Body = new Dictionary<string, object>() };
            }
        }

        // ---------------------------------------------------------------- the link

        public void StartLink(string sid, string key, ILinkSink sink)
        {
            StopLink();
            var l = new Link(this, sid, key, sink);
            lock (_gate) _link = l;
            l.Start();
        }

        public void StopLink()
        {
            Link l;
            lock (_gate) { l = _link; _link = null; }
            if (l != null) l.Stop();
        }

        Uri WsUri(string pathAndQuery)
        {
            string b = _base.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "wss://" + _base.Substring(8)
                     : _base.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "ws://" + _base.Substring(7) : _base;
            return new Uri(b + pathAndQuery);
        }

        ClientWebSocket Socket(string sid, string key)
        {
            var ws = new ClientWebSocket();
            ws.Options.SetRequestHeader("x-support-sid", sid);
            ws.Options.SetRequestHeader("Authorization", "Bearer " + key);
            return ws;
        }

        /// <summary>One session's control link and its tunnels.</summary>
        sealed class Link
        {
            readonly Relay _r;
            readonly string _sid, _key;
            readonly ILinkSink _sink;
            readonly CancellationTokenSource _stop = new CancellationTokenSource();
            readonly List<Tunnel> _tunnels = new List<Tunnel>();
            readonly object _sendGate = new object();
            Thread _thread;
            ClientWebSocket _control;
            long _heard;

            public Link(Relay r, string sid, string key, ILinkSink sink) { _r = r; _sid = sid; _key = key; _sink = sink; }

            public void Start()
            {
                _thread = new Thread(Run) { IsBackground = true, Name = "relay-link" };
                _thread.Start();
            }

            public void Stop()
            {
                _stop.Cancel();
                ClientWebSocket c = _control;
                if (c != null) try { c.Abort(); } catch { }
                Tunnel[] all;
                lock (_tunnels) { all = _tunnels.ToArray(); _tunnels.Clear(); }
                foreach (Tunnel t in all) t.End();
                if (_thread != null && _thread != Thread.CurrentThread) _thread.Join(5000);
            }

            void Run()
            {
                int failures = 0;
                while (!_stop.IsCancellationRequested)
                {
                    bool wasUp = false;
                    try { wasUp = Control(); }
                    catch (Exception e)
                    {
                        if (!_stop.IsCancellationRequested) _r._log("link: " + e.GetBaseException().Message);
                    }
                    if (_stop.IsCancellationRequested) break;
                    if (wasUp) { _r._log("link down"); _sink.OnInternet("offline"); failures = 0; }
                    else failures++;
                    _stop.Token.WaitHandle.WaitOne(BackoffFor(failures - 1) * 1000);
                }
            }

            /// <summary>One control socket, until it closes or falls silent; true once it was up.</summary>
            bool Control()
            {
                using (ClientWebSocket ws = _r.Socket(_sid, _key))
                {
                    ws.ConnectAsync(_r.WsUri("/api/support/agent"), _stop.Token).GetAwaiter().GetResult();
                    _control = ws;
                    Interlocked.Exchange(ref _heard, DateTime.UtcNow.Ticks);
                    _r._log("link up");
                    _sink.OnInternet("connected");
                    using (var beat = new Timer(delegate(object _) { Beat(ws); }, null, HeartbeatSec * 1000, HeartbeatSec * 1000))
                    {
                        var buf = new byte[8192];
                        var msg = new List<byte>();
                        while (!_stop.IsCancellationRequested)
                        {
                            WebSocketReceiveResult r;
                            try { r = ws.ReceiveAsync(new ArraySegment<byte>(buf), _stop.Token).GetAwaiter().GetResult(); }
                            catch (Exception) { break; }
                            if (r.MessageType == WebSocketMessageType.Close) break;
                            Interlocked.Exchange(ref _heard, DateTime.UtcNow.Ticks);
                            for (int i = 0; i < r.Count; i++) msg.Add(buf[i]);
                            if (msg.Count > 65536) break;
                            if (!r.EndOfMessage) continue;
                            string text = r.MessageType == WebSocketMessageType.Text ? Encoding.UTF8.GetString(msg.ToArray()) : null;
                            msg.Clear();
                            if (text != null) Handle(ws, Json.Obj(text));
                        }
                    }
                    _control = null;
                    try { ws.Abort(); } catch { }
                    return true;
                }
            }

            void Beat(ClientWebSocket ws)
            {
                if (Silent(Interlocked.Read(ref _heard), DateTime.UtcNow.Ticks)) { try { ws.Abort(); } catch { } return; }
                Send(ws, "{\"t\":\"ping\"}");
            }

            void Send(ClientWebSocket ws, string text)
            {
                lock (_sendGate)
                {
                    try
                    {
                        ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None)
                          .Wait(HeartbeatSec * 1000);
                    }
                    catch (Exception) { }
                }
            }

            void Handle(ClientWebSocket ws, Dictionary<string, object> m)
            {
                switch (Json.Str(m, "t"))
                {
                    case "open":
                        int? n = ParseOpen(m);
                        if (n == null) { _r._log("link: bad open"); return; }
                        var t = new Tunnel(this, n.Value);
                        lock (_tunnels) _tunnels.Add(t);
                        t.Start();
                        break;
                    case "ttl":
                        long? ttl = Json.Num(m, "ttl_sec");
                        if (ttl != null) _sink.OnTtl((int)Math.Min(int.MaxValue, Math.Max(0, ttl.Value)));
                        break;
                    case "closed":
                        _sink.OnServerClosed(Json.Str(m, "reason") ?? "closed");
                        break;
                    case "ping":
                        Send(ws, "{\"t\":\"pong\"}");
                        break;
                }
            }

            void Forget(Tunnel t) { lock (_tunnels) _tunnels.Remove(t); }

            /// <summary>One operator connection: a relay WebSocket bridged to sshd.</summary>
            sealed class Tunnel
            {
                readonly Link _l;
                readonly int _n;
                ClientWebSocket _ws;
                TcpClient _tcp;
                int _ended;
                volatile bool _opened;

                public Tunnel(Link l, int n) { _l = l; _n = n; }

                public void Start()
                {
                    new Thread(Run) { IsBackground = true, Name = "relay-tunnel-" + _n }.Start();
                }

                void Run()
                {
                    try
                    {
                        _ws = _l._r.Socket(_l._sid, _l._key);
                        _ws.ConnectAsync(_l._r.WsUri("/api/support/agent/stream?n=" + _n), _l._stop.Token).GetAwaiter().GetResult();
                        _tcp = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
                        _tcp.Connect(_l._r.Target);
                    }
                    catch (Exception e)
                    {
                        _l._r._log("tunnel " + _n + ": " + e.GetBaseException().Message);
                        End();
                        return;
                    }
                    _opened = true;
                    _l._sink.OnStream(_n, true);
                    NetworkStream s = _tcp.GetStream();
                    var up = new Thread(delegate()
                    {
                        var buf = new byte[32768];
                        try
                        {
                            int k;
                            while ((k = s.Read(buf, 0, buf.Length)) > 0)
                                _ws.SendAsync(new ArraySegment<byte>(buf, 0, k), WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
                        }
                        catch (Exception) { }
                        End();
                    }) { IsBackground = true, Name = "relay-tunnel-up-" + _n };
                    up.Start();
                    var down = new byte[32768];
                    try
                    {
                        while (true)
                        {
                            WebSocketReceiveResult r = _ws.ReceiveAsync(new ArraySegment<byte>(down), CancellationToken.None).GetAwaiter().GetResult();
                            if (r.MessageType == WebSocketMessageType.Close) break;
                            if (r.Count > 0) s.Write(down, 0, r.Count);
                        }
                    }
                    catch (Exception) { }
                    End();
                }

                public void End()
                {
                    if (Interlocked.Exchange(ref _ended, 1) != 0) return;
                    try { if (_ws != null) _ws.Abort(); } catch { }
                    try { if (_tcp != null) _tcp.Close(); } catch { }
                    _l.Forget(this);
                    if (_opened) _l._sink.OnStream(_n, false);
                }
            }
        }
    }
}
