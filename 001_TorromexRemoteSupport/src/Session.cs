/*
 * Runs one remote support session on the machine, using ISystemOps for every local effect and
 * IRelay for the server. Open or Resume prepares the machine side (directories, host key,
 * authorized keys, sshd config, an account that expires with the session, sshd, firewall, auto
 * start), then registers at the relay or reconnects its control link. The host calls Tick
 * repeatedly: it enforces expiry, retries registration, restarts sshd, counts logins and
 * republishes state. Two files are kept: the private session file that Resume reads back, and a
 * public state file. Link reports go through the post delegate before they touch the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torromex.RemoteSupport
{
    /// <summary>Everything the session needs from the machine; SystemOps is the real one, FakeOps the test one.</summary>
    interface ISystemOps
    {
        /// <summary>
        /// Every time the controller uses comes from here, so a fake clock drives expiry, retry
        /// times and publishing.
        /// </summary>
        DateTime UtcNow { get; }
        string MachineName { get; }
        string WindowsName { get; }
        void Log(string line);

        void PrepareDirs(Paths p);
        string EnsureHostKey(Paths p);
        void WriteFile(string path, string text);
        bool FileExists(string path);
        string ReadFile(string path);
        void DeleteFile(string path);
        /// <summary>
        /// The controller reads the screen request through this with a 1024-byte limit.
        /// </summary>
        string ReadSmallFile(string path, int maxBytes);

        void EnableAccount(DateTime expiresUtc);
        void SetAccountExpiry(DateTime expiresUtc);
        void DisableAccount();
        void DeleteAccount();

        bool PortFree();
        void InstallAndStartSshd(Paths p);
        bool SshdRunning();
        void StopAndDeleteSshd(Paths p);
        void KillSupportSessions(Paths p);
        void AddFirewall(Paths p);
        void RemoveFirewall();
        void SetOwnStartAuto(bool auto);

        string[] LanAddresses();
        string[] LanPeers();
        /// <summary>
        /// LocalUp calls this with reset true and discards the result; Tick calls it with false and
        /// handles each returned event.
        /// </summary>
        List<LoginEvent> NewLogins(Paths p, bool reset);

        /// <summary>
        /// The returned number is logged as the screen host's pid.
        /// </summary>
        int StartScreenHost(Paths p, string nonce);
        void KillScreenHost(Paths p);
    }

    /// <summary>The relay as the session sees it: register, extend, ask, close, report, and the control link.</summary>
    interface IRelay
    {
        /// <summary>
        /// The controller reads Ok, Sid, Key, Ttl, Status, RetryAfter and Offline from the result.
        /// </summary>
        RelayResult Open(string authJson, Dictionary<string, object> meta);
        RelayResult Extend(string sid, string key);
        RelayResult Status(string sid, string key);
        RelayResult Close(string sid, string key, string reason);
        void Event(string sid, string key, string kind, string from, string via, DateTime atUtc);
        /// <summary>
        /// The controller passes itself as the sink, so link reports arrive at its On* methods.
        /// </summary>
        void StartLink(string sid, string key, ILinkSink sink);
        void StopLink();
    }

    /// <summary>What the control link reports, from its own threads.</summary>
    interface ILinkSink
    {
        void OnInternet(string state);
        void OnTtl(int seconds);
        void OnServerClosed(string reason);
        void OnStream(int n, bool opened);
    }

    /// <summary>
    /// The session: opens it from the POS's request, keeps it (expiry, sshd, logins, relay), and
    /// closes it without a trace. All calls come from one thread (the AgentHost worker); the link's
    /// reports are posted onto it.
    /// </summary>
    sealed class SessionController : ILinkSink
    {
        /// <summary>
        /// Example: opened at 10:00 UTC, the session and the account expire at 12:00.
        /// </summary>
        const int OpenSec = 7200;          // what the shop owner agreed to
        const int ExtendSec = 3600;
        const int MaxAheadSec = 10800;     // an extend never reaches past now + 3 h
        /// <summary>
        /// The close retry delay, the wait after an offline or unusable registration answer, the
        /// delay after a failed sshd restart, and the interval between unprompted state publishes.
        /// </summary>
        const int CloseRetrySec = 15;
        const int OfflineRetrySec = 60;
        const int SshdRetrySec = 10;
        const int PublishSec = 60;

        readonly ISystemOps _ops;
        readonly IRelay _relay;
        readonly Paths _p;
        /// <summary>
        /// When null, link reports run inline on the calling thread.
        /// </summary>
        readonly Action<Action> _post;

        public AgentState St { get; private set; }
        public bool Finished { get; private set; }

        DateTime? _registerAt;      // the next relay registration, while one is due
        DateTime? _closeRetryAt;    // the next teardown attempt, while closing
        /// <summary>
        /// _sshdCheckAt only moves forward after a failed restart, so otherwise sshd is checked on
        /// every Tick; _publishAt moves forward on every publish.
        /// </summary>
        DateTime _sshdCheckAt, _publishAt;
        string _closeError;         // shown after the teardown (why the session could not open)
        bool _loginsFailing;
        /// <summary>
        /// Logon ids already counted in this session, so a repeated event is counted once.
        /// </summary>
        readonly HashSet<string> _seenLogons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Logon id to {from, via} for counted logons; a logout is reported only when its logon is
        /// here.
        /// </summary>
        readonly Dictionary<string, string[]> _liveLogons = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Open relay streams by number with their open time; closed ones move to _streamSpans as
        /// {opened, closed}.
        /// </summary>
        readonly Dictionary<int, DateTime> _streams = new Dictionary<int, DateTime>();
        readonly List<DateTime[]> _streamSpans = new List<DateTime[]>();

        public SessionController(ISystemOps ops, IRelay relay, Paths paths, Action<Action> post)
        {
            _ops = ops;
            _relay = relay;
            _p = paths;
            _post = post;
            St = new AgentState();
        }

        /// <summary>The service's start: "open &lt;chunks&gt;" opens, anything else reconciles.</summary>
        public void Begin(string[] args)
        {
            // JoinOpen gives null when the arguments are not an open request, which leads to
            // Resume.
            string b64 = StartArgs.JoinOpen(args);
            if (b64 != null) Open(b64);
            else Resume();
        }

        public void Open(string b64)
        {
            // Only a closed session accepts a new request; "opening", "open" and "closing" all
            // refuse it.
            if (St.Status != "closed") { _ops.Log("open ignored: session is " + St.Status); return; }
            Finished = false;
            string err;
            StartArgs a = StartArgs.Parse(b64, out err);
            if (a == null)
            {
                // Nothing is touched for a request that does not parse.
                St = new AgentState { Error = err };
                Publish();
                Finished = true;
                return;
            }
            DateTime now = _ops.UtcNow;
            St = new AgentState
            {
                Status = "opening",
                AuthJson = a.AuthJson,
                MetaJson = Json.Write(a.Meta),
                OpenedUtc = now,
                ExpiresUtc = now.AddSeconds(OpenSec),
            };
            // Clears the tracking left by any earlier session before the machine side is touched.
            NewSession();
            // Any failure in LocalUp goes through Fail, which tears down what was set up and keeps
            // the message for state.json.
            try { LocalUp(); }
            catch (Exception e) { Fail("تعذّر فتح الدخول — " + Reason(e), "open-failed", e); return; }
            _ops.Log("opened until " + Json.Iso(St.ExpiresUtc.Value));
            GoOnline();
        }

        /// <summary>Start without "open": a saved, unexpired session comes back as it was; anything else is cleaned away.</summary>
        public void Resume()
        {
            Finished = false;
            AgentState saved = null;
            // An unreadable session file is logged and treated like no saved session.
            try { if (_ops.FileExists(_p.Session)) saved = AgentState.FromPrivate(_ops.ReadFile(_p.Session)); }
            catch (Exception e) { _ops.Log("session file: " + e.Message); }
            DateTime now = _ops.UtcNow;
            NewSession();
            // Example: a saved "open" session expiring at 09:00, resumed at 09:30, logs "session
            // expired" and is torn down from its own saved state.
            if (saved == null || saved.Status != "open" || saved.ExpiresUtc == null || saved.ExpiresUtc.Value <= now)
            {
                _ops.Log("reconcile: " + (saved == null ? "no session" : saved.Status == "open" ? "session expired" : "session " + saved.Status));
                St = saved ?? new AgentState();
                St.Status = "closing";
                _closeError = null;
                TearDown();
                return;
            }
            St = saved;
            // Sid and Key stay from the saved state, so GoOnline reconnects the link instead of
            // registering again.
            St.Status = "opening";
            try { LocalUp(); }
            catch (Exception e) { Fail("تعذّر استئناف جلسة الدعم — " + Reason(e), "resume-failed", e); return; }
            _ops.Log("resumed until " + Json.Iso(St.ExpiresUtc.Value));
            GoOnline();
        }

        void NewSession()
        {
            _registerAt = null;
            _closeRetryAt = null;
            _closeError = null;
            _loginsFailing = false;
            _seenLogons.Clear();
            _liveLogons.Clear();
            _streams.Clear();
            _streamSpans.Clear();
        }

        /// <summary>The machine side, in order; the account expires with the session.</summary>
        void LocalUp()
        {
            _ops.PrepareDirs(_p);
            // The session file is written with status "opening" before anything changes, so if the
            // run stops partway, Resume finds a status other than "open" and tears down.
            SaveAndPublish();
            // The port is checked before the host key, keys or account are touched.
            if (!_ops.PortFree()) throw new AgentException("المنفذ 3322 مشغولٌ ببرنامجٍ آخر على هذا الجهاز");
            St.HostKey = _ops.EnsureHostKey(_p);
            _ops.WriteFile(_p.AuthorizedKeys, OperatorKeys.AuthorizedKeysText());
            _ops.WriteFile(_p.SshdConfig, SshdConfig.Build(_p));
            _ops.EnableAccount(St.ExpiresUtc.Value);
            _ops.InstallAndStartSshd(_p);
            _ops.AddFirewall(_p);
            _ops.SetOwnStartAuto(true);
            St.Lan = _ops.LanAddresses();
            // Only logins after this moment count.
            _ops.NewLogins(_p, true);
            DateTime now = _ops.UtcNow;
            _sshdCheckAt = now;
        }

        void GoOnline()
        {
            St.Status = "open";
            St.Error = "";
            // Without an auth identity, the session stays reachable on the local network alone and
            // never contacts the relay.
            St.Internet = St.AuthJson == null ? "no_identity" : "connecting";
            SaveAndPublish();
            if (St.AuthJson == null) return;       // the local network alone
            if (St.Sid != null) _relay.StartLink(St.Sid, St.Key, this);
            else Register();
        }

        Dictionary<string, object> Meta()
        {
            // Machine facts first; then each key in StartArgs.MetaKeys that has a string value in
            // the shop metadata is copied, overwriting any machine fact with the same name.
            var meta = new Dictionary<string, object>
            {
                { "machine", _ops.MachineName },
                { "windows", _ops.WindowsName },
                { "lan", St.Lan ?? new string[0] },
                { "host_key", St.HostKey },
            };
            Dictionary<string, object> shop = Json.Obj(St.MetaJson);
            if (shop != null)
                foreach (string k in StartArgs.MetaKeys)
                {
                    string v = Json.Str(shop, k);
                    if (v != null) meta[k] = v;
                }
            return meta;
        }

        /// <summary>Registers at the relay: 429 waits as told, no answer or 5xx retries each minute, a refusal is final.</summary>
        void Register()
        {
            DateTime now = _ops.UtcNow;
            // Cleared before the call, so only a retryable answer sets a new time; a refusal
            // leaves no retry.
            _registerAt = null;
            RelayResult r = _relay.Open(St.AuthJson, Meta());
            if (r.Ok && r.Sid != null && r.Key != null)
            {
                St.Sid = r.Sid;
                St.Key = r.Key;
                St.Internet = "connecting";
                if (r.Ttl != null) Shorten(r.Ttl.Value);
                SaveAndPublish();
                _relay.StartLink(St.Sid, St.Key, this);
                return;
            }
            // Example: a 429 with RetryAfter 30 at 10:00:00 schedules the next attempt at
            // 10:00:30.
            if (r.Status == 429)
            {
                _registerAt = now.AddSeconds(r.RetryAfter);
                St.Internet = "offline";
            }
            else if (r.Offline || r.Ok)
            {
                _registerAt = now.AddSeconds(OfflineRetrySec);
                St.Internet = "offline";
            }
            else
            {
                St.Internet = "rejected";
                St.Error = "رفض الخادم هويّة هذا الجهاز — الدخول متاحٌ عبر الشبكة المحلية وحدها";
            }
            _ops.Log("relay open: " + r.Status);
            SaveAndPublish();
        }

        /// <summary>The server may only shorten the session; the account follows.</summary>
        void Shorten(int ttlSec)
        {
            // A negative ttl counts as zero. Example: expiry 12:00, now 11:00, ttl 1800 gives
            // 11:30, which becomes the new expiry; a ttl reaching 12:00 or later changes nothing.
            DateTime at = _ops.UtcNow.AddSeconds(Math.Max(0, ttlSec));
            if (St.ExpiresUtc == null || at >= St.ExpiresUtc.Value) return;
            St.ExpiresUtc = at;
            _ops.SetAccountExpiry(at);
            _ops.Log("server shortened the session to " + Json.Iso(at));
        }

        public void Tick()
        {
            DateTime now = _ops.UtcNow;
            // While closing, Tick only reruns the teardown once its retry time has passed.
            if (St.Status == "closing")
            {
                if (_closeRetryAt != null && now >= _closeRetryAt.Value) TearDown();
                return;
            }
            if (!St.IsOpen) return;
            // Expiry tells the server, unlike closes the server started.
            if (St.ExpiresUtc == null || now >= St.ExpiresUtc.Value) { _ops.Log("expired"); CloseWith("expired", true); return; }
            if (_registerAt != null && now >= _registerAt.Value) Register();
            // After a successful restart the check time is not moved, so sshd is checked again on
            // the next Tick.
            if (now >= _sshdCheckAt && !_ops.SshdRunning())
            {
                _ops.Log("sshd is down - starting it again");
                try { _ops.InstallAndStartSshd(_p); }
                catch (Exception e) { _ops.Log("sshd restart: " + e.Message); _sshdCheckAt = now.AddSeconds(SshdRetrySec); }
            }
            // A counted login saves and publishes at once; otherwise state.json is rewritten every
            // 60 s.
            if (CountLogins()) SaveAndPublish();
            else if (now >= _publishAt) Publish();
        }

        /// <summary>New 4624/4634 records of the support account: each logon counted once, its logout reported like it.</summary>
        bool CountLogins()
        {
            List<LoginEvent> evs;
            // A success clears the flag, so the next failure after a recovery is logged again.
            try { evs = _ops.NewLogins(_p, false); _loginsFailing = false; }
            catch (Exception e)
            {
                // One line, not one a second.
                if (!_loginsFailing) _ops.Log("logins: " + e.Message);
                _loginsFailing = true;
                return false;
            }
            bool changed = false;
            foreach (LoginEvent ev in evs)
            {
                if (ev == null || ev.LogonId == null) continue;
                string[] fromVia;
                if (ev.Kind == "login")
                {
                    if (!_seenLogons.Add(ev.LogonId)) continue;
                    bool relayed = ThroughRelay(ev.AtUtc);
                    fromVia = new[] { relayed ? "127.0.0.1" : string.Join(",", _ops.LanPeers() ?? new string[0]), relayed ? "internet" : "lan" };
                    _liveLogons[ev.LogonId] = fromVia;
                    St.Logins++;
                    St.LastLoginUtc = ev.AtUtc;
                    St.LastLoginFrom = fromVia[0];
                    St.LastLoginVia = fromVia[1];
                    _ops.Log("login from " + fromVia[0] + " via " + fromVia[1] + " (" + ev.Process + ")");
                    changed = true;
                }
                else if (ev.Kind == "logout")
                {
                    // Logouts of logons not counted in this session are dropped without a report.
                    if (!_liveLogons.TryGetValue(ev.LogonId, out fromVia)) continue;
                    _liveLogons.Remove(ev.LogonId);
                    _ops.Log("logout from " + fromVia[0] + " via " + fromVia[1]);
                }
                else continue;
                // Both kinds are sent to the relay, but only once the session is registered.
                if (St.Sid != null) _relay.Event(St.Sid, St.Key, ev.Kind, fromVia[0], fromVia[1], ev.AtUtc);
            }
            return changed;
        }

        /// <summary>A logon made while a relay tunnel was open came through the relay, even when the tunnel is gone by now.</summary>
        bool ThroughRelay(DateTime at)
        {
            // Example: a stream open 10:00 to 10:05 makes a 10:03 logon "internet"; a 10:06 logon
            // with no open stream is "lan".
            if (_streams.Values.Any(o => o <= at)) return true;
            return _streamSpans.Any(s => s[0] <= at && at <= s[1]);
        }

        public void Extend()
        {
            if (!St.IsOpen) return;
            DateTime now = _ops.UtcNow;
            DateTime cap = now.AddSeconds(MaxAheadSec);
            // Example: now 10:00, expiry 12:30: want 13:30 exceeds the cap 13:00, so the session
            // runs to 13:00.
            DateTime want = St.ExpiresUtc.Value.AddSeconds(ExtendSec);
            if (want > cap) want = cap;
            if (St.Sid != null)
            {
                RelayResult r = _relay.Extend(St.Sid, St.Key);
                // 410 means the server already ended it, so the close does not tell the server.
                if (r.Status == 410) { _ops.Log("extend: the server ended the session"); CloseWith("ended", false); return; }
                // A server ttl can lower the target further but never raise it.
                if (r.Ok && r.Ttl != null && now.AddSeconds(Math.Max(0, r.Ttl.Value)) < want) want = now.AddSeconds(Math.Max(0, r.Ttl.Value));
            }
            // Without a sid, the extension is applied locally only.
            St.ExpiresUtc = want;
            _ops.SetAccountExpiry(want);
            _ops.Log("extended until " + Json.Iso(want));
            SaveAndPublish();
        }

        /// <summary>Command 130: the relay's word on the session, and a fresh state.json.</summary>
        public void Refresh()
        {
            // A session that is not open only rewrites state.json.
            if (!St.IsOpen) { Publish(); return; }
            St.Lan = _ops.LanAddresses();
            if (St.Sid != null)
            {
                RelayResult r = _relay.Status(St.Sid, St.Key);
                // Either a 410 or an Ok answer saying the session is no longer open ends it
                // locally without telling the server.
                if (r.Status == 410 || r.Ok && r.Open == false) { _ops.Log("refresh: the server ended the session"); CloseWith("ended", false); return; }
                if (r.Ok && r.Ttl != null) Shorten(r.Ttl.Value);
            }
            else if (St.AuthJson != null && St.Internet != "rejected") Register();
            SaveAndPublish();
        }

        /// <summary>
        /// Command 131 and data\private\screen.req: a fresh, well-formed request starts one screen
        /// host. The request is deleted before anything starts, and its nonce is never logged.
        /// </summary>
        public void ScreenRequest()
        {
            if (!St.IsOpen || !_ops.FileExists(_p.ScreenReq)) return;
            string text = _ops.ReadSmallFile(_p.ScreenReq, 1024);
            // A request that cannot be removed is abandoned instead of acted on.
            try { _ops.DeleteFile(_p.ScreenReq); }
            catch (Exception e) { _ops.Log("screen request not deleted: " + e.Message); return; }
            string why;
            // The parser gets the current time and returns the nonce, or null with a reason.
            string nonce = ScreenRequestFile.Parse(text, _ops.UtcNow, out why);
            if (nonce == null) { _ops.Log("screen request refused: " + why); return; }
            // If the running host cannot be stopped, no new one is started.
            try { _ops.KillScreenHost(_p); }
            catch (Exception e) { _ops.Log("screen host not stopped: " + e.Message); return; }
            try { _ops.Log("screen host started, pid " + _ops.StartScreenHost(_p, nonce)); }
            catch (AgentException) { _ops.Log("screen host not started: no console session"); }
            catch (Exception e) { _ops.Log("screen host not started: " + e.Message); }
        }

        public void Close(string reason, bool serverClosed)
        {
            // Closing an already closed session only marks it finished.
            if (St.Status == "closed") { Finished = true; return; }
            _ops.Log("close: " + reason);
            // A close started by the server is not reported back to it.
            CloseWith(reason, !serverClosed);
        }

        /// <summary>The machine is shutting down: the link stops, the session file stays for the next boot.</summary>
        public void Detach()
        {
            // Nothing is torn down: the saved session stays for Resume at the next start.
            try { _relay.StopLink(); } catch (Exception e) { _ops.Log("detach: " + e.Message); }
            _ops.Log("detached");
            Finished = true;
        }

        void Fail(string error, string reason, Exception e)
        {
            // The full exception goes to the log; state.json gets only the short error.
            _ops.Log(reason + ": " + e);
            // The reason stays in state.json after the teardown.
            _closeError = error;
            CloseWith(reason, true);
        }

        void CloseWith(string reason, bool tellServer)
        {
            // The link stop and the server close happen only on the first close and only once
            // registered; their failures are logged and the teardown goes on.
            if (St.Status != "closing" && St.Sid != null)
            {
                try { _relay.StopLink(); } catch (Exception e) { _ops.Log("stop link: " + e.Message); }
                if (tellServer)
                {
                    try { _relay.Close(St.Sid, St.Key, reason); }
                    catch (Exception e) { _ops.Log("relay close: " + e.Message); }
                }
            }
            St.Status = "closing";
            TearDown();
        }

        /// <summary>
        /// Every step runs even when one fails; a failed close stays "closing" and is tried again
        /// in 15 s, the service staying up until it succeeds.
        /// </summary>
        void TearDown()
        {
            var failed = new List<string>();
            // Each step is wrapped, so a failing step does not stop the ones after it.
            Step(failed, delegate() { _ops.KillScreenHost(_p); _ops.DeleteFile(_p.ScreenReq); });
            Step(failed, _ops.RemoveFirewall);
            Step(failed, delegate() { _ops.StopAndDeleteSshd(_p); });
            Step(failed, delegate() { _ops.KillSupportSessions(_p); });
            Step(failed, _ops.DisableAccount);
            Step(failed, delegate() { _ops.SetOwnStartAuto(false); });
            // The status stays "closing", and Tick reruns the whole teardown once the retry time
            // passes.
            if (failed.Count > 0)
            {
                _closeRetryAt = _ops.UtcNow.AddSeconds(CloseRetrySec);
                St.Error = "لم يكتمل الإغلاق — تُعاد المحاولة كل 15 ثانية";
                SaveAndPublish();
                return;
            }
            // The session file is removed only after every step succeeded; failing to remove it is
            // only logged.
            try { _ops.DeleteFile(_p.Session); } catch (Exception e) { _ops.Log("session file: " + e.Message); }
            _closeRetryAt = null;
            _streams.Clear();
            _streamSpans.Clear();
            St.Status = "closed";
            // A failed open or resume keeps its message here; a normal close clears the error.
            St.Error = _closeError ?? "";
            St.Internet = "offline";
            St.ExpiresUtc = null;
            Publish();
            _ops.Log("closed");
            Finished = true;
        }

        void Step(List<string> failed, Action a)
        {
            // The message is collected, so the teardown can tell whether to retry.
            try { a(); }
            catch (Exception e) { failed.Add(e.Message); _ops.Log("close step: " + e.Message); }
        }

        void SaveAndPublish()
        {
            // A failed session write is logged, and state.json is still published.
            try { _ops.WriteFile(_p.Session, St.PrivateJson()); }
            catch (Exception e) { _ops.Log("session file: " + e.Message); }
            Publish();
        }

        void Publish()
        {
            DateTime now = _ops.UtcNow;
            _publishAt = now.AddSeconds(PublishSec);
            try { _ops.WriteFile(_p.State, Json.Write(St.PublicView(now))); }
            catch (Exception e) { _ops.Log("state file: " + e.Message); }
        }

        static string Reason(Exception e)
        {
            // AgentException messages are shown as they stand; other exceptions are prefixed with
            // their type name.
            return e is AgentException ? e.Message : e.GetType().Name + ": " + e.Message;
        }

        // ------------------------------------------------------------- the link's reports

        void Post(Action a)
        {
            if (_post != null) _post(a);
            else a();
        }

        public void OnInternet(string state)
        {
            // Each report is dropped once the session is no longer open.
            Post(delegate() { if (!St.IsOpen) return; St.Internet = state; Publish(); });
        }

        public void OnTtl(int seconds)
        {
            // The ttl can only shorten the session, through Shorten.
            Post(delegate() { if (!St.IsOpen) return; Shorten(seconds); SaveAndPublish(); });
        }

        public void OnServerClosed(string reason)
        {
            Post(delegate()
            {
                if (!St.IsOpen) return;
                _ops.Log("closed from the panel: " + reason);
                // The panel's close is not sent back to the server.
                CloseWith("server-closed", false);
            });
        }

        public void OnStream(int n, bool opened)
        {
            Post(delegate()
            {
                if (!St.IsOpen) return;
                DateTime now = _ops.UtcNow;
                DateTime since;
                // An open records its time; a close moves it to the spans; a close for an unknown
                // stream is ignored.
                if (opened) _streams[n] = now;
                else if (_streams.TryGetValue(n, out since)) { _streams.Remove(n); _streamSpans.Add(new[] { since, now }); }
            });
        }
    }
}
