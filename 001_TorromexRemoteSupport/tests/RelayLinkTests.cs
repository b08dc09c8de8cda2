/*
 * Runs an end-to-end tunnel test. It launches the Python relay script as a child process and wraps
 * a real Relay so its link callbacks can be observed. It then opens a session through
 * SessionController with a base64 JSON payload. The relay's HTTP session listing supplies the
 * operator ticket, and the test launches this assembly's own executable in "pipe" mode. It checks
 * that bytes sent into the pipe's stdin reach a loopback TcpListener acting as sshd, and that
 * bytes written back come out of the pipe's stdout. Finally it closes the session and checks that
 * the socket, the pipe process and the relay all see the close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Torromex.RemoteSupport;
using Xunit;

namespace Torromex.RemoteSupport.Tests
{
    /// <summary>
    /// The session opens through the real Relay client against the relay stand-in
    /// (stubs/support-relay/relay.py), and the operator's "pipe" (ssh's ProxyCommand) reaches this
    /// machine's "sshd" through the relay and the session's control link.
    /// </summary>
    public class RelayLinkTests
    {
        /// <summary>
        /// P.State from these paths is later used as the key for the state file held in
        /// FakeOps.Files.
        /// </summary>
        static readonly Paths P = Paths.For(@"C:\Program Files\TorromexRemoteSupport");

        static string RelayScript()
        {
            // Walks up from the test binary's folder toward the root, so the script is found
            // however deep the build output sits below the folder holding stubs.
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            {
                string f = Path.Combine(d.FullName, "stubs", "support-relay", "relay.py");
                if (File.Exists(f)) return f;
            }
            // Reached only when no ancestor folder has the script, so the test fails before any
            // process starts.
            throw new FileNotFoundException("stubs/support-relay/relay.py");
        }

        /// <summary>Starts the relay stand-in on a free port; url is the address it prints.</summary>
        internal static Process StartRelay(out string url)
        {
            // The script path is quoted so a folder with spaces still passes as one argument; the
            // trailing 0 is the port argument.
            var p = Process.Start(new ProcessStartInfo("python3", "\"" + RelayScript() + "\" 0")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Stderr is redirected and read asynchronously into a handler that drops it, so unread
            // error output cannot fill the pipe and stall the relay.
            p.ErrorDataReceived += (s, e) => { };
            p.BeginErrorReadLine();
            // Blocks until the relay prints its first stdout line; the URL is that line's second
            // space-separated word, so a line with fewer words throws.
            url = p.StandardOutput.ReadLine().Split(' ')[1];
            return p;
        }

        /// <summary>The stand-in's listing of its sessions, each with an operator ticket.</summary>
        internal static string Sessions(string url)
        {
            // .Result blocks synchronously; the listing comes back as raw JSON text that callers
            // search with Contains and a regex.
            using (var http = new HttpClient()) return http.GetStringAsync(url + "/api/support/stub/sessions").Result;
        }

        /// <summary>The sink the controller is, seen from the test: it forwards and records.</summary>
        sealed class Tap : ILinkSink
        {
            readonly ILinkSink _inner;
            /// <summary>
            /// Each event is set once and never reset, so a later Wait returns at once after the
            /// first matching report.
            /// </summary>
            public readonly ManualResetEventSlim Connected = new ManualResetEventSlim(), Opened = new ManualResetEventSlim(), Closed = new ManualResetEventSlim();
            public Tap(ILinkSink inner) { _inner = inner; }
            /// <summary>
            /// Reports are forwarded while holding a lock on the inner sink, so calls from the
            /// link's threads do not interleave; Connected is set only for the state "connected".
            /// </summary>
            public void OnInternet(string state) { lock (_inner) _inner.OnInternet(state); if (state == "connected") Connected.Set(); }
            public void OnTtl(int seconds) { lock (_inner) _inner.OnTtl(seconds); }
            public void OnServerClosed(string reason) { lock (_inner) _inner.OnServerClosed(reason); }
            /// <summary>
            /// Opened and Closed record only that some stream changed, not which stream n it was.
            /// </summary>
            public void OnStream(int n, bool opened) { lock (_inner) _inner.OnStream(n, opened); (opened ? Opened : Closed).Set(); }
        }

        /// <summary>The real relay client, its link reports tapped on their way to the session.</summary>
        sealed class TappedRelay : IRelay
        {
            public readonly Relay Inner;
            public Tap Tap;
            public TappedRelay(Relay r) { Inner = r; }
            public RelayResult Open(string authJson, Dictionary<string, object> meta) { return Inner.Open(authJson, meta); }
            public RelayResult Extend(string sid, string key) { return Inner.Extend(sid, key); }
            public RelayResult Status(string sid, string key) { return Inner.Status(sid, key); }
            public RelayResult Close(string sid, string key, string reason) { return Inner.Close(sid, key, reason); }
            public void Event(string sid, string key, string kind, string from, string via, DateTime atUtc) { Inner.Event(sid, key, kind, from, via, atUtc); }
            /// <summary>
            /// The Tap is created here, so relay.Tap stays null until the session starts its link;
            /// the test reads it only after Open.
            /// </summary>
            public void StartLink(string sid, string key, ILinkSink sink) { Tap = new Tap(sink); Inner.StartLink(sid, key, Tap); }
            public void StopLink() { Inner.StopLink(); }
        }

        [Fact]
        public void Operator_pipe_reaches_sshd_through_the_relay_and_the_session_link()
        {
            string url;
            var relayProc = StartRelay(out url);
            var sshd = new TcpListener(IPAddress.Loopback, 0);
            sshd.Start();
            try
            {
                var ops = new FakeOps();
                // The Relay gets the listener's port, so this loopback listener is the sshd the
                // tunnel reaches.
                var relay = new TappedRelay(new Relay(url, ops.Log, ((IPEndPoint)sshd.LocalEndpoint).Port));
                var ctl = new SessionController(ops, relay, P, null);
                var payload = new Dictionary<string, object>
                {
                    ["auth"] = new Dictionary<string, object> { ["license"] = "L-1" },
                    ["meta"] = new Dictionary<string, object> { ["shop_name"] = "shop" },
                };
                // Open takes base64 of UTF-8 JSON with auth and meta objects; shop_name from meta
                // is later looked for in the relay's listing.
                ctl.Open(Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(payload))));
                Assert.Equal("open", ctl.St.Status);
                Assert.NotNull(ctl.St.Sid);
                // Waits up to 10 s for the link to report connected; on timeout the failure
                // message carries the fake log lines.
                Assert.True(relay.Tap.Connected.Wait(10000), string.Join(" | ", ops.LogLines));
                lock (ctl) Assert.Equal("connected", Json.Str(Json.Obj(ops.Files[P.State]), "internet"));

                string listing = Sessions(url);
                // The pattern depends on the exact spacing the script prints and on sid coming
                // right before ticket; group 1 captures the ticket.
                var mine = System.Text.RegularExpressions.Regex.Match(listing, "\"sid\": \"" + ctl.St.Sid + "\", \"ticket\": \"([^\"]+)\"");
                Assert.True(mine.Success && listing.Contains("\"shop_name\": \"shop\""), listing);

                // The operator's ssh runs the ProxyCommand the panel wrote: this exe's "pipe".
                string exe = typeof(SessionController).Assembly.Location;
                // Under Mono the exe is started through the mono host with its quoted path as the
                // first argument; otherwise it runs directly.
                bool mono = Type.GetType("Mono.Runtime") != null;
                string args = "pipe --sid " + ctl.St.Sid + " --ticket " + mine.Groups[1].Value + " --url " + url;
                var pipe = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + args)
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
                try
                {
                    // Accepting is started before any bytes are written, and has 15 s for the
                    // pipe's connection to come through the relay and the link.
                    var accept = sshd.AcceptTcpClientAsync();
                    Assert.True(accept.Wait(15000), "no tunnel reached sshd");
                    // Opened shows the session itself was told about the stream, not just that a
                    // socket reached the listener.
                    Assert.True(relay.Tap.Opened.Wait(5000));
                    using (TcpClient leg = accept.Result)
                    {
                        leg.ReceiveTimeout = 5000;
                        NetworkStream s = leg.GetStream();
                        byte[] up = Encoding.ASCII.GetBytes("SSH-2.0-operator\r\n");
                        pipe.StandardInput.BaseStream.Write(up, 0, up.Length);
                        pipe.StandardInput.BaseStream.Flush();
                        var got = new byte[up.Length];
                        int n = 0;
                        // TCP may split the banner, so reads loop until every byte arrives; a 0
                        // read means the tunnel closed early and fails the test.
                        while (n < got.Length) { int k = s.Read(got, n, got.Length - n); Assert.True(k > 0); n += k; }
                        Assert.Equal(up, got);
                        byte[] down = Encoding.ASCII.GetBytes("SSH-2.0-sshd\r\n");
                        s.Write(down, 0, down.Length);
                        var back = new byte[down.Length];
                        n = 0;
                        while (n < back.Length)
                        {
                            // ReadAsync plus Wait gives the pipe's stdout a 5 s limit that a
                            // blocking Read on the process stream would not have.
                            var r = pipe.StandardOutput.BaseStream.ReadAsync(back, n, back.Length - n);
                            Assert.True(r.Wait(5000) && r.Result > 0, "pipe wrote nothing");
                            n += r.Result;
                        }
                        Assert.Equal(down, back);

                        // Closing the session ends the tunnel, the operator's pipe and tells the relay why.
                        lock (ctl) ctl.Close("user", false);
                        Assert.True(ops.Clean);
                        // A 0-byte read shows the close shut the tunnel leg to the listener.
                        Assert.Equal(0, s.Read(back, 0, back.Length));
                        Assert.True(relay.Tap.Closed.Wait(5000));
                        // The pipe has to exit by itself with code 0; the finally kills it only
                        // when an earlier assertion left it running.
                        Assert.True(pipe.WaitForExit(10000), "pipe still running");
                        Assert.Equal(0, pipe.ExitCode);
                    }
                }
                finally { if (!pipe.HasExited) pipe.Kill(); }
                // Checked after the pipe is gone: the relay's listing must record the reason
                // "user" given to Close.
                listing = Sessions(url);
                Assert.Contains("\"closed\": \"user\"", listing);
            }
            finally
            {
                sshd.Stop();
                // Kill can throw if the relay already exited; that is ignored so cleanup finishes.
                try { relayProc.Kill(); } catch { }
            }
        }
    }
}
