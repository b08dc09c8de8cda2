using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Torromex.RemoteSupport
{
    /// <summary>Every error this agent posts upward is one of these lines.</summary>
    sealed class AgentException : Exception
    {
        public AgentException(string arabic, Exception inner = null) : base(arabic, inner) { }
    }

    /// <summary>
    /// File layout. The service and everything it writes share the install
    /// folder; private files live under data\private.
    /// </summary>
    sealed class Paths
    {
        public string Install;    // the unpack root (the service EXE lives here)
        public string OpenSsh;    // the sshd toolchain
        public string Data;       // data
        public string Private;    // data\private
        public string State, Session, SshdConfig, AuthorizedKeys, HostKey;
        public string SshdLog, AgentLog, AgentExe;
        public string ScreenReq, ScreenLog;

        public string Sshd { get { return Path.Combine(OpenSsh, "sshd.exe"); } }
        public string SshKeygen { get { return Path.Combine(OpenSsh, "ssh-keygen.exe"); } }
        public string SftpServer { get { return Path.Combine(OpenSsh, "sftp-server.exe"); } }

        public static Paths For(string install)
        {
            // State sits in data, outside data\private. Every other per-session file goes under
            // private.
            string data = Path.Combine(install, "data");
            string priv = Path.Combine(data, "private");
            return new Paths
            {
                Install = install,
                OpenSsh = Path.Combine(install, "OpenSSH"),
                Data = data,
                Private = priv,
                State = Path.Combine(data, "state.json"),
                Session = Path.Combine(priv, "session.json"),
                SshdConfig = Path.Combine(priv, "sshd_config"),
                AuthorizedKeys = Path.Combine(priv, "authorized_keys"),
                HostKey = Path.Combine(priv, "ssh_host_ed25519_key"),
                SshdLog = Path.Combine(priv, "sshd.log"),
                AgentLog = Path.Combine(priv, "agent.log"),
                AgentExe = Path.Combine(install, "Torromex.RemoteSupport.exe"),
                ScreenReq = Path.Combine(priv, "screen.req"),
                ScreenLog = Path.Combine(priv, "screen.log"),
            };
        }
        public static Paths ForThisExe()
        {
            // GetDirectoryName yields the folder holding this assembly, and that folder becomes
            // Install.
            return For(Path.GetDirectoryName(
                typeof(Paths).Assembly.Location.TrimEnd(Path.DirectorySeparatorChar)));
        }
    }

    /// <summary>
    /// Operator access: the authorized_keys content, one restricted line per
    /// key.
    /// </summary>
    static class OperatorKeys
    {
        /// <summary>
        /// Restricted operator keys only: each is written with
        /// "restrict,pty" and nothing more.
        /// </summary>
        public static readonly string[] Keys = new[]
        {
            "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIOuGgTJVZUXCQ6xC+O+nFzIM/NXgMBHWQM0xNb1Q7xH9 operator-support"
        };

        public static string AuthorizedKeysText()
        {
            // Each key gets one CRLF-terminated line. In OpenSSH, "restrict" turns off forwarding
            // and terminal allocation, and "pty" turns the terminal back on. Any key added to Keys
            // gets the same options.
            return string.Concat(Keys.Select(k => "restrict,pty " + k + "\r\n"));
        }
    }

    /// <summary>One relay response, already split into wire facts.</summary>
    sealed class RelayResult
    {
        public int Status;                                  // 0 = no answer / timeout
        public Dictionary<string, object> Body;
        public bool Ok { get { return Status >= 200 && Status < 300; } }
        /// <summary>
        /// No answer and any 5xx count as offline. A 4xx is neither Ok nor Offline.
        /// </summary>
        public bool Offline { get { return Status == 0 || Status >= 500; } }
        /// <summary>
        /// The Json helpers accept a null Body and return null.
        /// </summary>
        public string Sid { get { return Json.Str(Body, "sid"); } }
        public string Key { get { return Json.Str(Body, "key"); } }
        /// <summary>
        /// Null when ttl_sec is missing or not numeric.
        /// </summary>
        public int? Ttl { get { long? v = Json.Num(Body, "ttl_sec"); return v == null ? (int?)null : (int)v.Value; } }
        public bool? Open { get { return Json.Bool(Body, "open"); } }
        /// <summary>
        /// 60 when retry_after is missing or unreadable.
        /// </summary>
        public int RetryAfter { get { return (int)(Json.Num(Body, "retry_after") ?? 60); } }
    }

    /// <summary>Nothing on this machine is touched; every external input is scriptable.</summary>
    sealed class FakeOps : ISystemOps
    {
        // --- scriptable inputs ---
        public DateTime Now = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
        /// <summary>When true, reading new logins throws.</summary>
        public bool LoginsUnreadable;

        public bool SshdUp, SshdInstalled, AccountEnabled, FirewallOn, OwnAuto;
        public DateTime? AccountExpiry;
        public int ScreenHosts;
        /// <summary>True if the screen request file existed when a host
        /// started.</summary>
        public bool ReqPresentAtStart;
        public bool NoConsole;

        public readonly HashSet<string> FailOnce = new HashSet<string>();
        public readonly HashSet<string> FailAlways = new HashSet<string>();
        public readonly List<string> LogLines = new List<string>();

        private void Hit(string name)
        {
            Calls.Add(name);
            // The call is recorded before any throw. FailOnce.Remove succeeds only the first time,
            // so a name in FailOnce fails one call and later calls pass.
            if (FailAlways.Contains(name) || FailOnce.Remove(name))
                throw new InvalidOperationException("injected " + name);
        }

        /// <summary>
        /// True only when every side-effect flag is off and no screen host is counted.
        /// </summary>
        public bool Clean { get { return !SshdUp && !SshdInstalled && !FirewallOn && !AccountEnabled && !OwnAuto && ScreenHosts == 0; } }
        public string Trace { get { return string.Join(" ", Calls); } }

        // --- ISystemOps ---
        public DateTime UtcNow { get { return Now; } }
        public string MachineName { get { return "SHOP-PC"; } }
        public string WindowsName { get { return "Windows 10 Pro 22H2 (19045)"; } }
        public void Log(string line) { LogLines.Add(line); }

        public void PrepareDirs(Paths p) { Hit("PrepareDirs"); }
        public string EnsureHostKey(Paths p) { Hit("EnsureHostKey"); return "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIFakeHostKeyForTheSelfTestOnly0000000000000000"; }
        /// <summary>
        /// File calls bypass Hit, so they never show in Trace and cannot be made to fail.
        /// DeleteFile is the one exception, through FailDelete.
        /// </summary>
        public void WriteFile(string path, string text) { Files[path] = text; }
        public bool FileExists(string path) { return Files.ContainsKey(path); }
        /// <summary>
        /// Throws KeyNotFoundException for a missing path.
        /// </summary>
        public string ReadFile(string path) { return Files[path]; }
        /// <summary>Fails like a locked file when a test pins a path.</summary>
        public readonly HashSet<string> FailDelete = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public void DeleteFile(string path)
        {
            if (FailDelete.Contains(path)) throw new IOException("injected delete");
            Files.Remove(path);
        }
        /// <summary>
        /// Keys are case-insensitive, as Windows paths are.
        /// </summary>
        public readonly Dictionary<string, string> Files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void EnableAccount(DateTime expiresUtc) { Hit("EnableAccount"); AccountEnabled = true; AccountExpiry = expiresUtc; }
        public void SetAccountExpiry(DateTime expiresUtc) { Hit("SetAccountExpiry"); AccountExpiry = expiresUtc; }
        public void DisableAccount() { Hit("DisableAccount"); AccountEnabled = false; }
        /// <summary>
        /// Recorded under its own name but leaves the same state as DisableAccount.
        /// </summary>
        public void DeleteAccount() { Hit("DeleteAccount"); AccountEnabled = false; }

        public bool PortFree() { return PortIsFree; }
        public bool PortIsFree = true;

        public void InstallAndStartSshd(Paths p) { Hit("InstallAndStartSshd"); SshdInstalled = true; SshdUp = true; }
        public bool SshdRunning() { return SshdUp; }
        public void StopAndDeleteSshd(Paths p) { Hit("StopAndDeleteSshd"); SshdUp = false; SshdInstalled = false; }
        public void KillSupportSessions(Paths p) { Hit("KillSupportSessions"); }

        public void AddFirewall(Paths p) { Hit("AddFirewall"); FirewallOn = true; }
        public void RemoveFirewall() { Hit("RemoveFirewall"); FirewallOn = false; }
        public void SetOwnStartAuto(bool auto) { Hit("SetOwnStartAuto:" + auto); OwnAuto = auto; }

        public string[] LanAddresses() { return new[] { "192.168.1.5" }; }
        public string[] LanPeers() { return Peers; }
        public string[] Peers = new string[0];

        public readonly Queue<LoginEvent> Logins = new Queue<LoginEvent>();
        /// <summary>Null when the file is missing or larger than
        /// "maxBytes".</summary>
        public string ReadSmallFile(string path, int maxBytes)
        {
            string v;
            if (!Files.TryGetValue(path, out v)) return null;
            // The limit is counted in UTF-8 bytes, not characters.
            return System.Text.Encoding.UTF8.GetByteCount(v) > maxBytes ? null : v;
        }

        public List<LoginEvent> NewLogins(Paths p, bool reset)
        {
            // Reset is checked first, so a reset succeeds even while LoginsUnreadable is set.
            if (reset) { Logins.Clear(); return new List<LoginEvent>(); }
            if (LoginsUnreadable) throw new UnauthorizedAccessException("injected security log");
            List<LoginEvent> got = Logins.ToList();
            // Each queued login is handed out exactly once.
            Logins.Clear();
            return got;
        }

        // --- screen sharing ---
        public readonly List<string> Calls = new List<string>();

        public readonly List<string> ScreenStarts = new List<string>();

        public int StartScreenHost(Paths p, string nonce)
        {
            // Hit runs before the console check. The call is recorded and a FailOnce entry used up
            // even when NoConsole then throws.
            Hit("StartScreenHost");
            if (NoConsole) throw new AgentException("لا جلسة على الشاشة");
            // Sticky: once any start sees the request file, this stays true.
            ReqPresentAtStart |= Files.ContainsKey(p.ScreenReq);
            ScreenStarts.Add(nonce);
            ScreenHosts++;
            // Set so that a waiting thread can tell a host has started.
            ScreenStarted.Set();
            // Ids count up from 4001 on the first start.
            return 4000 + ScreenStarts.Count;
        }
        public void KillScreenHost(Paths p) { Hit("KillScreenHost"); ScreenHosts = 0; }
        public readonly System.Threading.ManualResetEventSlim ScreenStarted =
            new System.Threading.ManualResetEventSlim();
    }

    /// <summary>A scripted relay: each test sets what the relay "says".</summary>
    sealed class FakeRelay : IRelay
    {
        public const string Sid = "0123456789abcdef0123456789abcdef";
        public const string Key = "k3y-k3y-k3y-k3y-k3y-k3y-k3y-k3y-k3y-k3y-k3y";

        public RelayResult OpenResult = Ok(new Dictionary<string, object> {
            { "sid", Sid }, { "key", Key }, { "ttl_sec", 7200L } });
        public RelayResult ExtendResult = Ok(new Dictionary<string, object> { { "ttl_sec", 10800L } });
        public RelayResult StatusResult = Ok(new Dictionary<string, object> { { "open", true }, { "ttl_sec", 7000L } });
        public RelayResult CloseResult = Ok(new Dictionary<string, object> { { "ok", true } });

        public static RelayResult Ok(Dictionary<string, object> body) { return new RelayResult { Status = 200, Body = body }; }
        public static RelayResult Code(int status, Dictionary<string, object> body = null) { return new RelayResult { Status = status, Body = body ?? new Dictionary<string, object>() }; }

        public readonly List<string> Calls = new List<string>();
        public string LastAuth;
        public Dictionary<string, object> LastMeta;

        public RelayResult Open(string authJson, Dictionary<string, object> meta)
        { Calls.Add("Open"); LastAuth = authJson; LastMeta = meta; return OpenResult; }
        /// <summary>
        /// Extended and Linked are set so that another thread can wait for these calls.
        /// </summary>
        public RelayResult Extend(string sid, string key) { Calls.Add("Extend"); Extended.Set(); return ExtendResult; }
        public readonly System.Threading.ManualResetEventSlim Linked =
            new System.Threading.ManualResetEventSlim();
        public readonly System.Threading.ManualResetEventSlim Extended =
            new System.Threading.ManualResetEventSlim();
        public RelayResult Status(string sid, string key) { Calls.Add("Status"); return StatusResult; }
        /// <summary>
        /// The reason is kept in Calls, for example "Close:user".
        /// </summary>
        public RelayResult Close(string sid, string key, string reason) { Calls.Add("Close:" + reason); return CloseResult; }
        public readonly List<string> Events = new List<string>();
        public void Event(string sid, string key, string kind, string from, string via, DateTime atUtc)
        { Events.Add(kind + " " + from + " " + via); }

        public ILinkSink Sink;
        public string LinkSid;
        public string LinkKey;
        public void StartLink(string sid, string key, ILinkSink sink)
        {
            Calls.Add("StartLink");
            Sink = sink;
            LinkSid = sid;
            LinkKey = key;
            Linked.Set();
        }
        public void StopLink() { Calls.Add("StopLink"); }
    }

    /// <summary>Small helpers over JavaScriptSerializer's double/string/object tree.</summary>
    static class Json
    {
        static JavaScriptSerializer New()
        {
            // A fresh serializer is made for every call. Text over 4 MiB (4194304 chars) or nested
            // deeper than 16 levels fails.
            return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024, RecursionLimit = 16 };
        }
        public static string Write(object o) { return New().Serialize(o); }

        public static Dictionary<string, object> Obj(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // Empty text, bad JSON and a top level that is not an object (an array or a number)
            // all give null.
            try { return New().DeserializeObject(text) as Dictionary<string, object>; }
            catch { return null; }
        }
        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }
        public static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v as string : null;
        }
        public static long? Num(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return null;
            // The serializer returns int, long, decimal or double depending on the literal, so all
            // four are accepted. Fractions truncate: 2.9 gives 2. Numeric strings are parsed with
            // the invariant culture.
            if (v is int) return (int)v;
            if (v is long) return (long)v;
            if (v is decimal) return (long)(decimal)v;
            if (v is double) return (long)(double)v;
            long n;
            string s = v as string;
            return s != null && long.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out n) ? (long?)n : null;
        }
        public static bool? Bool(Dictionary<string, object> d, string key)
        {
            object v;
            // Only a real JSON boolean counts: the string "true" gives null.
            return d != null && d.TryGetValue(key, out v) && v is bool ? (bool?)v : null;
        }
        public static DateTime? Utc(Dictionary<string, object> d, string key)
        {
            string s = Str(d, key);
            DateTime v;
            // A string without an offset is taken as UTC. One with an offset is converted to UTC.
            return s != null && DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal |
                System.Globalization.DateTimeStyles.AssumeUniversal, out v) ? (DateTime?)v : null;
        }
        public static string Iso(DateTime utc)
        {
            // ToUniversalTime treats a DateTime of Unspecified kind as local time and shifts it.
            return utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ",
                System.Globalization.CultureInfo.InvariantCulture);
        }
        public static string IsoLocal(DateTime utc)
        {
            // Writes local time with its offset, for example "+03:00".
            return utc.ToLocalTime().ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

}
