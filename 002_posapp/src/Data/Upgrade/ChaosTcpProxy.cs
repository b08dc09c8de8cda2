/*
 * Relays loopback TCP between a database client and a server on a fixed upstream port, and injects
 * failures on request. The constructor binds an ephemeral port, and an accept loop pairs each
 * client socket with a new upstream socket. Two pumps then copy bytes through a delayed send queue
 * for each pair. Every live pair is registered in a shared dictionary, so CutAll, a pump or a
 * drain can close both sockets. Whichever removes the entry first does the closing. SetMode swaps
 * the listener under a lock, and Blackhole or Refuse decide what happens to later accepts.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace pos_app.Data.Upgrade;

/// <summary>
/// Loopback TCP man-in-the-middle for the database client. It speaks
/// nothing SQL — it relays bytes and can be told to misbehave at
/// the network seam:
///
///  * A <b>transit cut</b>. The first response chunk after
///    <see cref="CutOnNextResponse"/> is swallowed and every relayed connection is
///    closed, so the request was delivered but its answer never arrives.
///
///  * A <b>bounded one-way delay</b>. Each relayed chunk is released after a fixed
///    <see cref="OneWayDelayMs"/>.
///
///  * Runtime <see cref="Mode.Refuse"/> / <see cref="Mode.Blackhole"/> to hold a redial
///    down or refuse it outright.
/// </summary>
internal sealed class ChaosTcpProxy : IDisposable
{
    /// <summary>
    /// The mode is read once per accepted connection, so switching between Forward and Blackhole
    /// leaves already relayed connections untouched.
    /// </summary>
    public enum Mode
    {
        /// <summary>
        /// Connect upstream and relay both directions.
        /// </summary>
        Forward,
        /// <summary>Stop listening and close every connection — a server that is down.</summary>
        Refuse,
        /// <summary>Accept but never answer — a server that will not come back.</summary>
        Blackhole,
    }

    private readonly IPEndPoint _upstream;
    private TcpListener? _listener;
    private Mode _mode;

    /// <summary>
    /// Exchanged back to 0 by the first server-side chunk, so only one pump performs the cut even
    /// when several race.
    /// </summary>
    private int _armed;   // 0/1
    private int _cuts;
    private int _accepted;

    /// <summary>
    /// Fixed at construction and reused when listening resumes after Refuse, so clients can redial
    /// the same endpoint.
    /// </summary>
    public int Port { get; }
    public int Cuts => Volatile.Read(ref _cuts);
    public int Accepted => Volatile.Read(ref _accepted);

    /// <summary>
    /// Milliseconds each chunk is withheld before transit.
    /// </summary>
    public int OneWayDelayMs { get; set; }

    /// <summary>
    /// Registry of live pairs. Removal through TryRemove decides which caller kills a pair, so each
    /// pair is killed once.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, Pair> _pairs = new();
    private readonly object _gate = new();
    private volatile bool _disposed;
    private int _nextId;

    public ChaosTcpProxy(int upstreamPort)
    {
        _upstream = new IPEndPoint(IPAddress.Loopback, upstreamPort);

        // Port 0 lets the OS pick a free port, which is read back just below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        StartListening(listener);
    }

    /// <summary>
    /// The next chunk coming back from the server is removed from the stream and all
    /// connections are closed.
    /// </summary>
    public void CutOnNextResponse() => Interlocked.Exchange(ref _armed, 1);

    /// <summary>
    /// Stops relaying on every <i>existing</i> connection while keeping it open, so
    /// its writes never reach the server but its reads never see a reset either.
    /// </summary>
    public void FreezeExisting()
    {
        foreach (var p in _pairs.Values)
            p.Frozen = true;
    }

    public void CutAll()
    {
        // Iterates a live view of the keys. A pair already removed by a pump is skipped rather
        // than closed twice.
        foreach (var key in _pairs.Keys)
            if (_pairs.TryRemove(key, out var pair))
                Kill(pair);
    }

    public void SetMode(Mode mode)
    {
        lock (_gate)
        {
            _mode = mode;
            if (mode == Mode.Refuse)
            {
                // Stopping the listener makes the pending accept throw, which ends that accept
                // loop.
                try { _listener?.Stop(); } catch { }
                _listener = null;
                CutAll();
            }
            else if (_listener is null && !_disposed)
            {
                // Any mode other than Refuse reopens listening on the same Port with a fresh
                // accept loop.
                var listener = new TcpListener(IPAddress.Loopback, Port);
                listener.Start();
                StartListening(listener);
            }
        }
    }

    private void StartListening(TcpListener listener)
    {
        _listener = listener;
        _ = Task.Run(() => AcceptLoopAsync(listener));
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (!_disposed)
        {
            Socket client;
            // Any accept failure, including a stopped listener, ends this loop for good.
            try { client = await listener.AcceptSocketAsync().ConfigureAwait(false); }
            catch { break; }

            Interlocked.Increment(ref _accepted);
            var pair = new Pair { Client = client };
            var id = Interlocked.Increment(ref _nextId);
            _pairs[id] = pair;

            Mode mode;
            lock (_gate) { mode = _mode; }

            if (mode == Mode.Blackhole)
            {
                // The client is read and discarded but never connected upstream, so it sees an
                // open connection that never answers.
                _ = Task.Run(() => DrainAsync(id, pair));
                continue;
            }

            try
            {
                var server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                {
                    NoDelay = true,
                };
                await server.ConnectAsync(_upstream).ConfigureAwait(false);
                pair.Server = server;
                client.NoDelay = true;

                _ = Task.Run(() => PumpAsync(id, pair, client, server, fromServer: false));
                // Both pumps share the pair. When one ends, it kills both sockets, which makes the
                // other's receive fail and end too.
                _ = Task.Run(() => PumpAsync(id, pair, server, client, fromServer: true));
            }
            catch
            {
                // A failed upstream connect resets the client at once.
                if (_pairs.TryRemove(id, out var p)) Kill(p);
            }
        }
    }

    /// <summary>
    /// One relayed direction. Chunks are stamped with a release time and handed to a
    /// single independent sender, so the injected latency adds wall time but does not
    /// reduce the rate at which the receiver can read.
    /// </summary>
    private async Task PumpAsync(int id, Pair pair, Socket from, Socket to, bool fromServer)
    {
        // Reused for every receive, so each chunk is copied before queuing.
        var buffer = new byte[16 * 1024];

        var queue = System.Threading.Channels.Channel.CreateUnbounded<(byte[] Data, long At)>(new()
        {
            SingleReader = true, SingleWriter = true,
        });
        var sender = SendLoopAsync(queue.Reader, to);

        try
        {
            while (true)
            {
                var read = await from.ReceiveAsync(buffer, SocketFlags.None).ConfigureAwait(false);
                // Zero bytes means the peer shut down its side.
                if (read <= 0) break;

                // Reading continues so the sender keeps seeing the connection as open, but nothing
                // reaches the other side.
                if (pair.Frozen)
                    continue; // swallowed, never forwarded

                // Only the server-to-client direction triggers the cut. The triggering chunk is
                // dropped because the return comes before it is queued.
                if (fromServer && Interlocked.Exchange(ref _armed, 0) == 1)
                {
                    Interlocked.Increment(ref _cuts);
                    CutAll();
                    return;
                }

                var chunk = new byte[read];
                Buffer.BlockCopy(buffer, 0, chunk, 0, read);
                // Each chunk is stamped when it is read. With a 200 ms delay, chunks read at ticks
                // 1000 and 1050 are due at 1200 and 1250. The second waits only 50 ms after the
                // first, so the delays do not accumulate.
                queue.Writer.TryWrite((chunk, Environment.TickCount64 + OneWayDelayMs));
            }
        }
        catch
        {
        }

        // Completing the queue lets the sender flush chunks already queued before the pair is
        // killed.
        queue.Writer.TryComplete();
        try { await sender.ConfigureAwait(false); } catch { }

        if (_pairs.TryRemove(id, out var p)) Kill(p);
    }

    /// <summary>Releases queued chunks at their due time. Owns the write side of <c>to</c>.</summary>
    private static async Task SendLoopAsync(
        System.Threading.Channels.ChannelReader<(byte[] Data, long At)> reader, Socket to)
    {
        await foreach (var (data, at) in reader.ReadAllAsync().ConfigureAwait(false))
        {
            var wait = at - Environment.TickCount64;
            // A chunk already past due is sent without waiting.
            if (wait > 0)
                await Task.Delay((int)wait).ConfigureAwait(false);

            var sent = 0;
            // SendAsync can accept fewer bytes than offered, so it loops until the whole chunk is
            // written.
            while (sent < data.Length)
                sent += await to.SendAsync(new ArraySegment<byte>(data, sent, data.Length - sent), SocketFlags.None)
                    .ConfigureAwait(false);
        }
    }

    private async Task DrainAsync(int id, Pair pair)
    {
        var buffer = new byte[4096];
        try
        {
            // Runs until the client closes, a receive fails, or the proxy is disposed.
            while (!_disposed && await pair.Client.ReceiveAsync(buffer, SocketFlags.None).ConfigureAwait(false) > 0) { }
        }
        catch { }
        if (_pairs.TryRemove(id, out var p)) Kill(p);
    }

    private static void Kill(Pair pair)
    {
        // Server is still null for a blackholed pair or a failed connect.
        foreach (var s in new[] { pair.Client, pair.Server })
        {
            if (s is null) continue;
            // SO_LINGER{0}: close with RST so BOTH sides observe a closed connection
            // rather than one that is merely idle.
            try { s.LingerState = new LingerOption(true, 0); } catch { }
            try { s.Close(); } catch { }
        }
    }

    public void Dispose()
    {
        // Set before stopping the listener, so a running accept loop exits and SetMode will not
        // start a new listener.
        _disposed = true;
        lock (_gate)
        {
            try { _listener?.Stop(); } catch { }
            _listener = null;
        }
        CutAll();
    }

    private sealed class Pair
    {
        public Socket? Client;
        public Socket? Server;
        /// <summary>
        /// Set by the test thread and read by pump threads on every chunk.
        /// </summary>
        public volatile bool Frozen;
    }
}
