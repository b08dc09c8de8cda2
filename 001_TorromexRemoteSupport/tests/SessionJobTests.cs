/*
 * Drives SessionController and AgentHost against FakeOps and FakeRelay. Both record every call
 * they receive, in order. Each test then checks the machine flags, the saved State and Session
 * files, and the relay call sequence a scenario leaves behind. AgentHost tests wait on the relay's
 * Linked or Extended events or on the host's finish callback, because the host's work completes
 * after Start and Command return. SessionController tests call Open, Tick, Close or Begin directly
 * and move ops.Now by hand to cross each time limit. Shared helpers build the base64 open argument
 * and read the saved state back through Json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Torromex.RemoteSupport;
using Xunit;

namespace Torromex.RemoteSupport.Tests
{
    /// <summary>
    /// The session jobs (open, commands, tick, boot/stop, screen request, uninstall, relay client,
    /// operator pipe) through the agent's own code, on the first commit's FakeOps and FakeRelay.
    /// </summary>
    public class SessionJobTests
    {
        /// <summary>
        /// Every controller and every read-back uses this same Paths object, so the files a test
        /// inspects are the ones the code wrote.
        /// </summary>
        static readonly Paths P = Paths.For(@"C:\Program Files\TorromexRemoteSupport");
        /// <summary>
        /// The expected tail of the call log after any teardown, in this exact order. Both the
        /// failed-open test and the expired-boot test compare against it, so reordering, adding or
        /// dropping a teardown step breaks both.
        /// </summary>
        static readonly string[] Teardown = { "KillScreenHost", "RemoveFirewall", "StopAndDeleteSshd", "KillSupportSessions", "DisableAccount", "SetOwnStartAuto:False" };

        /// <summary>
        /// Builds the argument Open takes: a JSON object with auth and meta, encoded as UTF-8, then
        /// base64. Meta carries an extra 'evil' key so a test can check that only known meta fields
        /// reach the relay. Passing withAuth false puts a JSON null under auth.
        /// </summary>
        static string OpenArg(bool withAuth = true)
        {
            var payload = new Dictionary<string, object>
            {
                ["auth"] = withAuth ? new Dictionary<string, object> { ["license"] = "L-1" } : null,
                ["meta"] = new Dictionary<string, object> { ["shop_name"] = "shop", ["role"] = "single", ["evil"] = "x" },
            };
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(payload)));
        }

        /// <summary>
        /// Parses the public state file again on every call, so each assertion sees what was last
        /// written to disk, not in-memory state.
        /// </summary>
        static Dictionary<string, object> State(FakeOps ops) { return Json.Obj(ops.Files[P.State]); }

        /// <summary>
        /// Opens synchronously with no finish callback. The controller is returned even when Open
        /// failed, so callers check Finished themselves.
        /// </summary>
        static SessionController Opened(FakeOps ops, FakeRelay relay)
        {
            var ctl = new SessionController(ops, relay, P, null);
            ctl.Open(OpenArg());
            return ctl;
        }

        // The service's start parameters, as the POS splits them, open a session.
        [Fact]
        public void Service_start_with_open_chunks_opens_the_session()
        {
            var ops = new FakeOps(); var relay = new FakeRelay();
            var host = new AgentHost(ops, relay, P, null);
            string b64 = OpenArg();
            // The base64 argument is split at character 10 into two start parameters. The host
            // must join every chunk after "open" back together, or the decode fails and nothing
            // opens.
            host.Start(new[] { "open", b64.Substring(0, 10), b64.Substring(10) });
            // Linked is set when the relay link starts. Waiting on it is how the test knows the
            // host's open has finished.
            Assert.True(relay.Linked.Wait(5000));

            Assert.True(ops.AccountEnabled && ops.SshdUp && ops.FirewallOn && ops.OwnAuto);
            // 7200 s after the clock's current time, the same value the state file reports as
            // ttlSec below.
            Assert.Equal(ops.Now.AddSeconds(7200), ops.AccountExpiry);
            Assert.Equal(OperatorKeys.AuthorizedKeysText(), ops.Files[P.AuthorizedKeys]);
            Assert.Equal(new[] { "Open", "StartLink" }, relay.Calls.ToArray());
            Assert.Equal("shop", relay.LastMeta["shop_name"]);
            Assert.False(relay.LastMeta.ContainsKey("evil"));
            Assert.Equal("open", Json.Str(State(ops), "status"));
            Assert.Equal(7200L, Json.Num(State(ops), "ttlSec"));
            // The key FakeRelay hands out must not appear anywhere in the public state file.
            Assert.DoesNotContain(FakeRelay.Key, ops.Files[P.State]);
        }

        // A failing step undoes what was opened and shows why.
        [Fact]
        public void Open_that_fails_midway_tears_down_and_keeps_the_reason()
        {
            var ops = new FakeOps(); var relay = new FakeRelay();
            // Makes the firewall step fail once, partway through Open, so the steps already done
            // must be undone.
            ops.FailOnce.Add("AddFirewall");
            var ctl = Opened(ops, relay);
            Assert.True(ctl.Finished);
            Assert.True(ops.Clean);
            // Only the last Teardown.Length calls are compared, so the open steps logged before
            // the failure do not affect the check.
            Assert.Equal(Teardown, ops.Calls.Skip(ops.Calls.Count - Teardown.Length).ToArray());
            Assert.StartsWith("تعذّر فتح الدخول", Json.Str(State(ops), "error"));
            // A local failure means the relay is never contacted: no Open and no StartLink.
            Assert.Empty(relay.Calls);
            Assert.False(ops.FileExists(P.Session));
        }

        // Commands 129, 130 and 128 reach the session through the service's queue.
        [Fact]
        public void Commands_extend_refresh_and_close_through_the_host()
        {
            var ops = new FakeOps(); var relay = new FakeRelay();
            var stopped = new ManualResetEventSlim();
            // The callback fires once the host has stopped; closing through command 128 must end
            // in it.
            var host = new AgentHost(ops, relay, P, () => stopped.Set());
            host.Start(new[] { "open", OpenArg() });
            Assert.True(relay.Linked.Wait(5000));
            // Commands are numeric. The expected relay sequence below shows the mapping: 129 gives
            // Extend, 130 gives Status, and 128 gives StopLink then Close:user.
            host.Command(129);
            Assert.True(relay.Extended.Wait(5000));
            host.Command(130);
            host.Command(128);
            Assert.True(stopped.Wait(5000));
            Assert.True(ops.Clean, ops.Trace);
            Assert.Equal(new[] { "Open", "StartLink", "Extend", "Status", "StopLink", "Close:user" }, relay.Calls.ToArray());
            Assert.Equal("closed", Json.Str(State(ops), "status"));
            Assert.False(ops.FileExists(P.Session));
        }

        // Each tick: expiry closes, a stopped sshd is started again, logins are counted once.
        [Fact]
        public void Tick_restarts_sshd_counts_logins_and_closes_at_expiry()
        {
            var ops = new FakeOps(); var relay = new FakeRelay();
            var ctl = Opened(ops, relay);
            ops.SshdUp = false;
            ops.Peers = new[] { "192.168.1.9" };
            // Two login events whose LogonIds differ only in letter case. The tick must treat them
            // as one logon, so the count is 1 and only one event line is sent.
            ops.Logins.Enqueue(new LoginEvent { Kind = "login", LogonId = "0xA1", AtUtc = ops.Now, Process = "sshd-session.exe" });
            ops.Logins.Enqueue(new LoginEvent { Kind = "login", LogonId = "0xa1", AtUtc = ops.Now, Process = "sshd-session.exe" });
            ops.Now = ops.Now.AddSeconds(1);
            ctl.Tick();
            Assert.True(ops.SshdUp);
            // Two starts of sshd: one from Open, and one from the tick finding sshd down.
            Assert.Equal(2, ops.Calls.Count(c => c == "InstallAndStartSshd"));
            Assert.Equal(1, ctl.St.Logins);
            Assert.Equal(new[] { "login 192.168.1.9 lan" }, relay.Events.ToArray());
            Assert.Equal(1L, Json.Num(State(ops), "logins"));

            // 1 + 7198 = 7199 s after opening, one second short of the 7200 s ttl, so the session
            // stays open. The next second reaches expiry and closes it with reason expired.
            ops.Now = ops.Now.AddSeconds(7198);
            ctl.Tick();
            Assert.Equal("open", ctl.St.Status);
            ops.Now = ops.Now.AddSeconds(1);
            ctl.Tick();
            Assert.True(ctl.Finished && ops.Clean);
            Assert.Contains("Close:expired", relay.Calls);
        }

        // A logon made while a relay tunnel was open counts as from the internet.
        [Fact]
        public void Login_during_a_relay_tunnel_is_via_internet_even_after_it_closed()
        {
            var ops = new FakeOps(); var relay = new FakeRelay();
            var ctl = Opened(ops, relay);
            // Stream 3 is open from t=0 to t=4. The logon timestamp at t=2 falls inside that
            // window.
            ctl.OnStream(3, true);
            ops.Now = ops.Now.AddSeconds(2);
            DateTime at = ops.Now;
            ops.Now = ops.Now.AddSeconds(2);
            ctl.OnStream(3, false);
            ops.Logins.Enqueue(new LoginEvent { Kind = "login", LogonId = "0x5", AtUtc = at, Process = "sshd-session.exe" });
            ops.Logins.Enqueue(new LoginEvent { Kind = "logout", LogonId = "0x5", AtUtc = ops.Now });
            ctl.Tick();
            Assert.Equal("internet", ctl.St.LastLoginVia);
            Assert.Equal(new[] { "login 127.0.0.1 internet", "logout 127.0.0.1 internet" }, relay.Events.ToArray());
        }

        // A failed teardown stays "closing" and is tried again after 15 s.
        [Fact]
        public void Failed_close_retries_every_15_seconds_until_done()
        {
            var ops = new FakeOps(); var relay = new FakeRelay();
            var ctl = Opened(ops, relay);
            // The sshd stop fails once, so the first Close leaves teardown incomplete and the
            // status stays closing.
            ops.FailOnce.Add("StopAndDeleteSshd");
            ctl.Close("user", false);
            Assert.Equal("closing", Json.Str(State(ops), "status"));
            Assert.False(ctl.Finished);
            // At 14 s the retry is not yet due. At 15 s the tick retries, the teardown succeeds,
            // and the error field is cleared.
            ops.Now = ops.Now.AddSeconds(14);
            ctl.Tick();
            Assert.False(ctl.Finished);
            ops.Now = ops.Now.AddSeconds(1);
            ctl.Tick();
            Assert.True(ctl.Finished && ops.Clean);
            Assert.Equal("", Json.Str(State(ops), "error"));
            // Teardown ran twice, but the relay hears Close:user only once.
            Assert.Single(relay.Calls, c => c == "Close:user");
        }

        // Boot: the saved session comes back with its own expiry; shutdown keeps it; a stop closes it.
        [Fact]
        public void Boot_resumes_the_saved_session_and_shutdown_keeps_it()
        {
            var ops = new FakeOps(); var relay = new FakeRelay();
            Opened(ops, relay);
            // The expiry saved at open. The resumed session must keep it instead of starting a
            // fresh ttl.
            DateTime? end = Json.Utc(Json.Obj(ops.Files[P.Session]), "expiresUtc");

            // A fresh machine state 10 minutes later, holding only the copied session file, plays
            // the part of a reboot.
            var ops2 = new FakeOps { Now = ops.Now.AddMinutes(10) };
            ops2.Files[P.Session] = ops.Files[P.Session];
            var relay2 = new FakeRelay();
            var finished = new ManualResetEventSlim();
            var host = new AgentHost(ops2, relay2, P, () => finished.Set());
            host.Start(new string[0]);
            Assert.True(relay2.Linked.Wait(5000));
            Assert.Equal(end, ops2.AccountExpiry);
            // Resuming only relinks: there is no Open call, and the link uses the saved sid.
            Assert.Equal(new[] { "StartLink" }, relay2.Calls.ToArray());
            Assert.Equal(FakeRelay.Sid, relay2.LinkSid);

            // Shutdown stops the link and ends the host, but the account, sshd and the saved
            // "open" session all remain for the next boot.
            host.Shutdown(5000);
            Assert.True(finished.IsSet);
            Assert.True(ops2.SshdUp && ops2.AccountEnabled);
            Assert.Equal("open", AgentState.FromPrivate(ops2.Files[P.Session]).Status);
            Assert.Equal("StopLink", relay2.Calls.Last());
        }

        [Fact]
        public void Service_stop_closes_the_session_with_its_reason()
        {
            var ops = new FakeOps(); var relay = new FakeRelay();
            var finished = new ManualResetEventSlim();
            var host = new AgentHost(ops, relay, P, () => finished.Set());
            host.Start(new[] { "open", OpenArg() });
            Assert.True(relay.Linked.Wait(5000));
            // Unlike Shutdown, StopFromOutside closes the session, with the reason
            // service-stopped.
            host.StopFromOutside(5000);
            Assert.True(finished.IsSet);
            Assert.True(ops.Clean, ops.Trace);
            Assert.Contains("Close:service-stopped", relay.Calls);
        }

        // Boot without a (valid) session cleans whatever a crash left.
        [Fact]
        public void Boot_with_an_expired_session_cleans_up_and_ends()
        {
            var ops = new FakeOps(); var relay = new FakeRelay();
            Opened(ops, relay);
            // Three hours later is past the 7200 s expiry, so Begin must clean up instead of
            // resuming.
            var ops2 = new FakeOps { Now = ops.Now.AddHours(3) };
            ops2.Files[P.Session] = ops.Files[P.Session];
            var ctl = new SessionController(ops2, new FakeRelay(), P, null);
            ctl.Begin(new string[0]);
            Assert.True(ctl.Finished);
            // The call log is exactly the teardown, with no EnableAccount, so nothing is reopened
            // before cleanup runs.
            Assert.Equal(Teardown, ops2.Calls.ToArray());
            Assert.False(ops2.FileExists(P.Session));
            Assert.Equal(0, ops2.Calls.Count(c => c == "EnableAccount"));
        }

        // Command 131 with a fresh screen.req starts one host with its nonce; the request is gone first.
        [Fact]
        public void Screen_request_starts_one_host_after_deleting_the_request()
        {
            const string nonce = "00112233445566778899aabbccddeeff";
            var ops = new FakeOps(); var relay = new FakeRelay();
            var host = new AgentHost(ops, relay, P, null);
            host.Start(new[] { "open", OpenArg() });
            Assert.True(relay.Linked.Wait(5000));
            // The request is 3 s old, inside the 30 s window.
            ops.Files[P.ScreenReq] = ScreenRequestFile.Build(nonce, ops.Now.AddSeconds(-3));
            host.Command(131);
            Assert.True(ops.ScreenStarted.Wait(5000));
            Assert.Equal(new[] { nonce }, ops.ScreenStarts.ToArray());
            // ReqPresentAtStart records whether the request file still existed when the screen
            // host started. It must already be deleted by then.
            Assert.False(ops.ReqPresentAtStart);
            Assert.False(ops.FileExists(P.ScreenReq));
            // The nonce must not appear in any log line.
            Assert.DoesNotContain(ops.LogLines.ToArray(), l => l.Contains(nonce));
        }

        [Fact]
        public void Screen_request_older_than_30_s_is_refused_and_deleted()
        {
            var ops = new FakeOps(); var relay = new FakeRelay();
            var ctl = Opened(ops, relay);
            // 31 s old, one second past the window: the request is refused and the file is deleted
            // anyway.
            ops.Files[P.ScreenReq] = ScreenRequestFile.Build("00112233445566778899aabbccddeeff", ops.Now.AddSeconds(-31));
            ctl.ScreenRequest();
            Assert.Empty(ops.ScreenStarts);
            Assert.False(ops.FileExists(P.ScreenReq));
        }

        // Uninstall's cleanup: the screen host first, the account deleted last.
        [Fact]
        public void Uninstall_cleanup_kills_the_screen_host_first_and_deletes_the_account()
        {
            var ops = new FakeOps();
            ops.Files[P.ScreenReq] = "{}";
            var steps = new List<string>();
            // The step callback records each step name and then runs its action, which lets the
            // test check both the step order and the underlying calls.
            Registrar.Cleanup(ops, P, (name, a) => { steps.Add(name); a(); });
            Assert.Equal(new[] { "screen", "firewall", "sshd", "sessions", "account" }, steps.ToArray());
            Assert.Equal(new[] { "KillScreenHost", "RemoveFirewall", "StopAndDeleteSshd", "KillSupportSessions", "DeleteAccount" }, ops.Calls.ToArray());
            Assert.False(ops.FileExists(P.ScreenReq));
        }

        // The relay client: the session calls as HTTP, and what an answer (or none) becomes.
        [Fact]
        public void Relay_client_registers_and_reads_status_over_http()
        {
            var seen = new List<string>();
            var l = new HttpListener();
            int port = FreePort();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            // A minimal HTTP server on a free loopback port. It records each request's method,
            // path, sid header, Authorization header and body. It answers /open with a sid, key kk
            // and a ttl of 7000, and every other path with open true.
            var loop = new Thread(() =>
            {
                while (l.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext throws once the listener is stopped, which ends the loop.
                    try { ctx = l.GetContext(); } catch { return; }
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    lock (seen) seen.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " sid=" + ctx.Request.Headers["x-support-sid"]
                        + " auth=" + ctx.Request.Headers["Authorization"] + " " + body);
                    string reply = ctx.Request.Url.AbsolutePath.EndsWith("/open")
                        ? "{\"sid\":\"" + FakeRelay.Sid + "\",\"key\":\"kk\",\"ttl_sec\":7000}" : "{\"open\":true,\"ttl_sec\":6000}";
                    byte[] b = Encoding.UTF8.GetBytes(reply);
                    ctx.Response.StatusCode = 200;
                    ctx.Response.OutputStream.Write(b, 0, b.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true };
            loop.Start();
            try
            {
                var r = new Relay("http://127.0.0.1:" + port, null, 3322);
                RelayResult open = r.Open("{\"license\":\"L-1\"}", new Dictionary<string, object> { ["machine"] = "PC" });
                Assert.True(open.Ok);
                Assert.Equal(FakeRelay.Sid, open.Sid);
                Assert.Equal(7000, open.Ttl);
                RelayResult st = r.Status(open.Sid, open.Key);
                Assert.Equal(true, st.Open);
                // The open request carries no sid or auth header and sends both license and meta
                // in its body. The status request sends the sid header, a Bearer token made from
                // the key open returned, and an empty JSON body.
                Assert.Contains(seen, s => s.StartsWith("POST /api/support/session/open sid= auth= ") && s.Contains("\"license\":\"L-1\"") && s.Contains("\"machine\":\"PC\""));
                Assert.Contains("POST /api/support/session/status sid=" + FakeRelay.Sid + " auth=Bearer kk {}", seen);
            }
            finally { l.Stop(); l.Close(); }
            // Nothing listens on this port, so the request cannot connect; the result is Status 0
            // with Offline set.
            RelayResult none = new Relay("http://127.0.0.1:" + FreePort(), null, 3322).Status("s", "k");
            Assert.Equal(0, none.Status);
            Assert.True(none.Offline);
        }

        // The operator's pipe refuses what the panel's config would never hold, and an expired ticket.
        [Fact]
        public void Operator_pipe_refuses_bad_arguments_and_an_expired_ticket()
        {
            const string sid = "0123456789abcdef0123456789abcdef";
            string sig = new string('A', 43);
            var err = new StringWriter();
            // Both runs must exit with 1 and explain why on err. The checks look for a fragment of
            // each message, not the whole text.
            Assert.Equal(1, OperatorPipe.Run(sid, "1000000000." + sig, "http://127.0.0.1:9", err));
            Assert.Contains("انتهت", err.ToString());
            err = new StringWriter();
            Assert.Equal(1, OperatorPipe.Run(sid, "4102444800." + sig, "http://localhost:9", err));
            Assert.Contains("--sid", err.ToString());
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free loopback port, which is then released. Another
        /// process could take it before the test uses it.
        /// </summary>
        static int FreePort()
        {
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int p = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            return p;
        }
    }
}
