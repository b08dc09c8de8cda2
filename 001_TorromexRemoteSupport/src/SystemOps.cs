/*
 * Implements the machine-level operations behind ISystemOps. It locks down the install, data and
 * private directories and manages a local administrator support account. It runs an OpenSSH server
 * as a demand-start Windows service on TCP 3322, opened to the local subnet by a firewall rule,
 * and reads the support account's logons from the Security event log. External tools (ssh-keygen,
 * netsh, sshd -t) all go through Run, which logs non-zero exits and timeouts through Log. Instance
 * state is limited to the log paths, the Security-log record mark used by NewLogins, and the
 * current screen host. Failures meant for the admin are raised as AgentException, with the
 * technical detail carried in an inner exception.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace Torromex.RemoteSupport
{
    /// <summary>
    /// The real SystemOps: accounts, services, sshd custody, firewall, ACLs.
    /// Everything that touches the machine in a way a test cannot substitute lives here and is reviewed here.
    /// </summary>
    internal sealed class SystemOps : ISystemOps
    {
        /// <summary>
        /// Only Log reads this field; every other method takes its Paths as a parameter.
        /// </summary>
        private readonly Paths _p;

        /// <summary>
        /// Third SID, after SYSTEM and Administrators, whose write access WhoCanWrite tolerates.
        /// </summary>
        private const string TrustedInstaller = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
        // Grants no write on the directory itself when inherit-only.
        private const string CreatorOwner = "S-1-3-0";

        /// <summary>
        /// An Allow rule carrying any one of these bits counts as write access. For example, a rule
        /// granting only Delete disqualifies a directory, while ReadAndExecute alone does not.
        /// </summary>
        private const FileSystemRights WriteRights =
            FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes |
            FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes |
            FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

        /// <summary>Description on the SSH service — the only natural-language field the admin sees in services.msc.</summary>
        public const string SshDescription =
            "الواحة — خادم الدخول الآمن لجلسة الدعم عن بعد. يصنعه المساعد عند فتح الدخول ويحذفه عند الإغلاق.";

        /// <summary>
        /// Upper bound, in seconds, on waiting for the sshd service to reach Running;
        /// InstallAndStartSshd and WaitSshdRunning both use it.
        /// </summary>
        internal const int SshdStartMaxSec = 90;

        private static readonly string Sys32 = Environment.SystemDirectory;
        /// <summary>
        /// Well-known SIDs, compared by string value against ACE identities in WhoCanWrite and
        /// granted rights in Protect.
        /// </summary>
        private static readonly SecurityIdentifier SidSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        private static readonly SecurityIdentifier SidAdmins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        private static readonly SecurityIdentifier SidUsers = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

        public SystemOps(Paths p) { _p = p; }

        public DateTime UtcNow => DateTime.UtcNow;
        public string MachineName => Environment.MachineName;

        /// <summary>
        /// Example: ProductName "Windows 10 Pro", DisplayVersion "23H2", CurrentBuild "22631" gives
        /// "Windows 11 Pro 23H2 (22631)", because the build is at least 22000.
        /// </summary>
        public string WindowsName
        {
            get
            {
                try
                {
                    using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                    var name = k?.GetValue("ProductName") as string ?? "Windows";
                    // DisplayVersion is preferred, ReleaseId is the fallback, and the version is
                    // empty when neither value is present.
                    var ver = k?.GetValue("DisplayVersion") as string ?? k?.GetValue("ReleaseId") as string ?? "";
                    var build = k?.GetValue("CurrentBuild") as string ?? "";
                    // ProductName still reads "Windows 10" on 11 — correct it from the build number.
                    if (int.TryParse(build, out int b) && b >= 22000) name = name.Replace("Windows 10", "Windows 11");
                    return (name + " " + ver + " (" + build + ")").Trim();
                }
                catch { return "Windows"; }
            }
        }

        public void Log(string line)
        {
            try
            {
                // Until the private directory exists, for example before PrepareDirs has run, log
                // lines are silently dropped.
                if (!Directory.Exists(_p.Private)) return;
                var fi = new FileInfo(_p.AgentLog);
                // A log over 1 MiB is copied to ".1", overwriting any older ".1", and then
                // deleted, so at most one previous generation is kept.
                if (fi.Exists && fi.Length > 1024 * 1024) { File.Copy(_p.AgentLog, _p.AgentLog + ".1", true); File.Delete(_p.AgentLog); }
                // Local-time timestamp, CRLF line end, UTF-8 without a BOM.
                File.AppendAllText(_p.AgentLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}\r\n", new UTF8Encoding(false));
            }
            catch { /* the log never becomes the failure */ }
        }

        /// <summary>
        /// Returns null when only SYSTEM, Administrators, TrustedInstaller or an inherit-only
        /// CREATOR OWNER hold write bits. Otherwise returns the SID string of the first other Allow
        /// rule with a write bit, or "reparse point". Inherited rules are included, and Deny rules
        /// are skipped rather than subtracted from grants.
        /// </summary>
        public static string WhoCanWrite(string dir)
        {
            var di = new DirectoryInfo(dir);
            // A directory that is a reparse point is reported before its ACL is read.
            if ((di.Attributes & FileAttributes.ReparsePoint) != 0) return "reparse point";
            var acl = di.GetAccessControl(AccessControlSections.Access);
            foreach (FileSystemAccessRule r in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                if (r.AccessControlType != AccessControlType.Allow) continue;
                if ((r.FileSystemRights & WriteRights) == 0) continue;
                // Rules were requested as SecurityIdentifier, so Value is the SID string and
                // compares directly with the constants.
                var sid = r.IdentityReference.Value;
                if (sid == SidSystem.Value || sid == SidAdmins.Value || sid == TrustedInstaller) continue;
                // CREATOR OWNER is harmless when it is INHERIT ONLY.
                if (sid == CreatorOwner && (r.PropagationFlags & PropagationFlags.InheritOnly) != 0) continue;
                return sid;
            }
            return null;
        }

        /// <summary>Protected DACL: SYSTEM + Administrators only — plus Users read on Data.</summary>
        private static void Protect(string dir, bool usersRead)
        {
            var acl = new DirectorySecurity();
            acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false); // drops inherited (Everyone, Users…)
            var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            acl.AddAccessRule(new FileSystemAccessRule(SidSystem, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            acl.AddAccessRule(new FileSystemAccessRule(SidAdmins, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            if (usersRead)
                acl.AddAccessRule(new FileSystemAccessRule(SidUsers, FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
            // Owner is set to Administrators, so ownership does not stay with whoever created the
            // directory.
            acl.SetOwner(SidAdmins);
            Directory.SetAccessControl(dir, acl);
        }

        public void PrepareDirs(Paths p)
        {
            // Verdict before writing — never rebuild the ACL of a directory we might delete.
            var bad = WhoCanWrite(p.Install);
            // The inner exception carries the offending SID or "reparse point", for the log.
            if (bad != null) throw new AgentException("مجلّد الدعم عن بعد غير محميّ — أعد تثبيت الواحة", new Exception(bad));

            foreach (var dir in new[] { p.Data, p.Private })
            {
                var di = new DirectoryInfo(dir);
                // A data or private path that is a reparse point is deleted non-recursively and
                // recreated below as a real directory.
                if (di.Exists && (di.Attributes & FileAttributes.ReparsePoint) != 0)
                    Directory.Delete(dir);
                // CreateDirectory does nothing when the directory already exists, so only the ACL
                // is rebuilt on later calls.
                Directory.CreateDirectory(dir);
            }
            // Data stays readable by ordinary users; Private is limited to SYSTEM and
            // Administrators.
            Protect(p.Data, usersRead: true);
            Protect(p.Private, usersRead: false);
        }

        // ----------------------------------------------------------------- files

        public void WriteFile(string path, string text) => AtomicFile.Write(path, text);
        public bool FileExists(string path) => File.Exists(path);
        public string ReadFile(string path) => File.ReadAllText(path, Encoding.UTF8);

        /// <summary>
        /// A missing file is not an error.
        /// </summary>
        public void DeleteFile(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// Returns the public key as "ssh-ed25519 &lt;base64&gt;", generating a pair first when
        /// either half is absent.
        /// </summary>
        public string EnsureHostKey(Paths p)
        {
            var pub = p.HostKey + ".pub";
            // Both halves or a fresh pair — a key without its pub is unverifiable and would be trusted blind.
            if (!File.Exists(p.HostKey) || !File.Exists(pub))
            {
                // Whichever half exists is removed, so ssh-keygen writes both files from scratch.
                DeleteFile(p.HostKey); DeleteFile(pub);
                // Ed25519 with an empty passphrase (-N ""), quiet output, and a 30-second limit
                // enforced by Run.
                var code = Run(p.SshKeygen, $"-q -t ed25519 -N \"\" -C ralvarex-support-host -f \"{p.HostKey}\"", 30000, out var o);
                // The ssh-keygen output goes into the inner exception; a zero exit without a .pub
                // file still fails.
                if (code != 0 || !File.Exists(pub)) throw new AgentException("تعذّر تجهيز مفتاح الدخول الآمن", new Exception(o));
            }
            // Example: "ssh-ed25519 AAAA… comment" splits into three tokens, and the first two are
            // returned. A pair of any other key type is reported as damaged, not regenerated.
            var line = File.ReadAllText(pub).Trim().Split(' ');
            if (line.Length < 2 || line[0] != "ssh-ed25519") throw new AgentException("مفتاح الدخول الآمن تالف", new Exception(pub));
            return line[0] + " " + line[1];     // type + base64, without the comment
        }

        // ---------------------------------------------------------------- account

        private static string RandomPassword()
        {
            // 32 chars, guaranteed one of each class — for nobody to read.
            const string upper = "ABCDEFGHJKLMNPQRSTUVWXYZ", lower = "abcdefghijkmnopqrstuvwxyz", digit = "23456789", sym = "!@#$%^&*-_=+";
            // Characters cycle through the four classes by position (i % 4), so each class
            // supplies 8 of the 32 characters.
            var classes = new[] { upper, lower, digit, sym };
            var buf = new byte[32 + 8];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(buf);
            var sb = new StringBuilder();
            for (int i = 0; i < 32; i++)
            {
                var cls = classes[i % classes.Length];
                // Each random byte picks a character as byte modulo the class length.
                sb.Append(cls[buf[i] % cls.Length]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Either creates the account with a random password or rotates the existing one's
        /// password. It then sets the expiry, adds the account to Administrators and enables it.
        /// The password is never stored or returned.
        /// </summary>
        public void EnableAccount(DateTime expiresUtc)
        {
            var info = LocalAccounts.Get("RalvarexSupport");
            if (info == null)
            {
                LocalAccounts.Create("RalvarexSupport", RandomPassword(), "دعم الواحة", "حساب الدعم عن بعد من الواحة — مفعّلٌ أثناء جلسة دعمٍ يفتحها صاحب الجهاز فقط");
                // Re-read after creation because SetAdmin below needs the account's SID.
                info = LocalAccounts.Get("RalvarexSupport") ?? throw new AgentException("تعذّر إنشاء حساب الدعم");
            }
            else
            {
                LocalAccounts.SetPassword("RalvarexSupport", RandomPassword());
            }
            LocalAccounts.SetExpiry("RalvarexSupport", expiresUtc);
            LocalAccounts.SetAdmin(info.Sid, true);
            LocalAccounts.SetEnabled("RalvarexSupport", true);
        }

        /// <summary>
        /// Does nothing when the account does not exist.
        /// </summary>
        public void SetAccountExpiry(DateTime expiresUtc)
        {
            if (LocalAccounts.Get("RalvarexSupport") == null) return;
            LocalAccounts.SetExpiry("RalvarexSupport", expiresUtc);
        }

        /// <summary>Disable + expire + rotate + out of Administrators — the account can never log in again (PP-025, PP-038).</summary>
        public void DisableAccount()
        {
            var info = LocalAccounts.Get("RalvarexSupport");
            if (info == null) return;
            LocalAccounts.SetEnabled("RalvarexSupport", false);
            // Expiry set one minute in the past, so the account is already expired even if it were
            // re-enabled.
            LocalAccounts.SetExpiry("RalvarexSupport", DateTime.UtcNow.AddMinutes(-1));
            LocalAccounts.SetPassword("RalvarexSupport", RandomPassword());
            // Administrators removal is skipped when no SID was resolved; the other three steps
            // still apply.
            if (info.Sid != null) LocalAccounts.SetAdmin(info.Sid, false);
        }

        /// <summary>Delete + remove the local profile (PP-018: it persists after user deletion).</summary>
        public void DeleteAccount()
        {
            var info = LocalAccounts.Get("RalvarexSupport");
            if (info == null) return;
            // The SID is captured before deletion, because it cannot be looked up once the account
            // is gone.
            var sidText = info.Sid?.Value;
            LocalAccounts.Delete("RalvarexSupport");
            if (sidText == null) return;
            try
            {
                using var s = new System.Management.ManagementObjectSearcher(
                    "SELECT * FROM Win32_UserProfile WHERE SID='" + sidText + "'");
                // Each matching Win32_UserProfile instance is deleted through WMI. A failure here
                // is only logged, and the account deletion stands.
                foreach (System.Management.ManagementObject o in s.Get()) o.Delete();
            }
            catch (Exception ex) { Log("profile delete: " + ex.Message); }
        }

        // ---------------------------------------------------------------- sshd

        /// <summary>3322 is held by the service, or nothing holds it. Anything else refuses the open (EXC-070).</summary>
        public bool PortFree()
        {
            if (ServiceExists("TorromexSupportSSH")) return true;     // ours — stopped but not yet removed
            try
            {
                // Binding briefly on all IPv4 interfaces probes for another listener; a
                // SocketException means the port is taken.
                var l = new TcpListener(IPAddress.Any, 3322);
                l.Start(); l.Stop();
                return true;
            }
            catch (SocketException) { return false; }
        }

        /// <summary>
        /// IPv4 addresses of interfaces that are up and not loopback, minus link-local 169.254.x.x,
        /// deduplicated.
        /// </summary>
        public string[] LanAddresses() => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !a.ToString().StartsWith("169.254."))
            .Select(a => a.ToString()).Distinct().ToArray();

        /// <summary>
        /// Inbound TCP 3322, allowed only from LocalSubnet, in every firewall profile, and only for
        /// the sshd executable.
        /// </summary>
        public static string FirewallArgs(Paths p) =>
            "advfirewall firewall add rule name=\"Torromex Remote Support (LAN)\" dir=in action=allow " +
            $"protocol=TCP localport=3322 remoteip=LocalSubnet profile=any program=\"{p.Sshd}\" enable=yes";

        public void AddFirewall(Paths p)
        {
            RemoveFirewall();     // no duplicate rules — netsh would happily keep both
            var code = Run(System.IO.Path.Combine(Sys32, "netsh.exe"), FirewallArgs(p), 30000, out var o);
            // A non-zero netsh exit becomes an admin-facing failure carrying netsh's output.
            if (code != 0) throw new AgentException("تعذّر ضبط جدار الحماية للشبكة المحلية", new Exception(o));
        }

        public void RemoveFirewall()
        {
            // The exit code is ignored: deleting a rule that does not exist fails in netsh, is
            // logged by Run, and is not thrown.
            Run(System.IO.Path.Combine(Sys32, "netsh.exe"),
                "advfirewall firewall delete rule name=\"Torromex Remote Support (LAN)\"", 30000, out _);
        }

        /// <summary>
        /// Highest Security-log record id already examined; -1 means no mark has been taken yet.
        /// </summary>
        private long _securityMark = -1;

        /// <summary>4624/4634 events of the support account since the last call (EXC-050, XC-070).</summary>
        public List<LoginEvent> NewLogins(Paths p, bool reset)
        {
            var found = new List<LoginEvent>();

            // A reset call rotates the sshd log, sets the mark at the newest record and reports
            // nothing. Only later calls return events newer than that point.
            if (reset)
            {
                // Our own session log is rotated at open (PP-013) — bounds the history a failure could read.
                try
                {
                    var fi = new FileInfo(p.SshdLog);
                    // Rotation is skipped while the service runs, because sshd writes this file
                    // through its -E argument.
                    if (fi.Exists && fi.Length > 1024 * 1024 && !SshdRunning()) { File.Copy(p.SshdLog, p.SshdLog + ".1", true); File.Delete(p.SshdLog); }
                }
                catch (Exception ex) { Log("sshd log rotate: " + ex.Message); }
                try { _securityMark = NewestSecurityRecord(); }
                catch (Exception ex) { _securityMark = -1; Log("security log: " + ex.Message); }
                return found;
            }

            // No mark yet (security log unreadable at the last open) — a bare query would replay the
            // whole Security log and fire on events from weeks ago. Set one and report nothing.
            if (_securityMark < 0) { _securityMark = NewestSecurityRecord(); return found; }
            {
                // SecurityLogins.Query is filled with the mark and the account name, using
                // invariant culture so the record number is formatted as plain digits.
                var q = new EventLogQuery("Security", PathType.LogName,
                    string.Format(System.Globalization.CultureInfo.InvariantCulture, SecurityLogins.Query, _securityMark, "RalvarexSupport"));
                using var reader = new EventLogReader(q);
                for (var ev = reader.ReadEvent(); ev != null; ev = reader.ReadEvent())
                {
                    using (ev)
                    {
                        // The mark advances to the largest record id seen, so the next call starts
                        // after it.
                        if (ev.RecordId > _securityMark) _securityMark = ev.RecordId.Value;
                        // An event without a timestamp gets the current local time. Read may
                        // return null, and those events are dropped.
                        var rec = SecurityLogins.Read(ev.Id, (ev.TimeCreated ?? DateTime.Now).ToUniversalTime(),
                                                      SecurityLogins.DataOf(ev.ToXml()), "RalvarexSupport");
                        if (rec != null) found.Add(rec);
                    }
                }
            }
            return found;
        }

        /// <summary>Newest Security-log record number — the reverse query reads a single event, not the whole log.</summary>
        private static long NewestSecurityRecord()
        {
            // Reading in reverse makes the first event the newest; an empty log yields 0.
            var q = new EventLogQuery("Security", PathType.LogName);
            q.ReverseDirection = true;
            using var reader = new EventLogReader(q);
            using var ev = reader.ReadEvent();
            return ev?.RecordId ?? 0;
        }

        /// <summary>
        /// Remote addresses of established connections to local port 3322, loopback excluded,
        /// deduplicated.
        /// </summary>
        public string[] LanPeers() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
            .Where(c => c.LocalEndPoint.Port == 3322 && c.State == TcpState.Established && !IPAddress.IsLoopback(c.RemoteEndPoint.Address))
            .Select(c => c.RemoteEndPoint.Address.ToString()).Distinct().ToArray();

        // ----------------------------------------------------------------- processes

        internal int Run(string exe, string args, int timeoutMs, out string output)
        {
            var psi = new ProcessStartInfo(exe, args)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Sys32 };
            using var pr = Process.Start(psi);
            // Both streams are drained asynchronously before waiting, so a full pipe cannot stall
            // the child until the timeout.
            var stdout = pr.StandardOutput.ReadToEndAsync();
            var stderr = pr.StandardError.ReadToEndAsync();
            // On timeout the process is killed, output becomes "timeout", and -1 is returned.
            if (!pr.WaitForExit(timeoutMs))
            {
                // PP-024: kill the process and say WHICH process timed out.
                try { pr.Kill(); } catch { }
                output = "timeout";
                Log($"run timeout: {System.IO.Path.GetFileName(exe)} {args}");
                return -1;
            }
            // Stdout is placed before stderr rather than interleaved, then trimmed.
            output = (stdout.Result + stderr.Result).Trim();
            if (pr.ExitCode != 0) Log($"run {System.IO.Path.GetFileName(exe)} exit {pr.ExitCode}: {output}");
            return pr.ExitCode;
        }

        internal static bool ServiceExists(string name)
        {
            // Reading Status throws InvalidOperationException when no such service is registered.
            try { using (var sc = new ServiceController(name)) { _ = sc.Status; return true; } }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>Privileges granted to the sshd service.</summary>
        public static readonly string[] SshdPrivileges =
        {
            "SeAssignPrimaryTokenPrivilege",
            "SeTcbPrivilege",
            "SeBackupPrivilege",
            "SeRestorePrivilege",
            "SeImpersonatePrivilege",
        };

        /// <summary>
        /// Example result: "&lt;sshd path&gt;" -f "&lt;config path&gt;" -E "&lt;log path&gt;", each
        /// path quoted so spaces survive; -E sends sshd's log to that file.
        /// </summary>
        public static string SshdBinPath(Paths p) => $"\"{p.Sshd}\" -f \"{p.SshdConfig}\" -E \"{p.SshdLog}\"";

        /// <summary>The OpenSSH files sshd needs to start — all delivered, all checked (PP-029).</summary>
        internal static readonly string[] SshdFiles =
            { "sshd.exe", "sshd-session.exe", "sshd-auth.exe", "libcrypto.dll", "sshd_config_default" };

        /// <summary>
        /// Order: required files present, folder not writable by others, config accepted by sshd
        /// -t, service registered, service restarted, Running reached, then port 3322 accepting
        /// connections.
        /// </summary>
        public void InstallAndStartSshd(Paths p)
        {
            foreach (var f in SshdFiles)
                if (!File.Exists(System.IO.Path.Combine(p.OpenSsh, f))) throw new AgentException("ملفات الدخول الآمن ناقصة — أعد تثبيت الواحة", new Exception(f));

            var bad = WhoCanWrite(p.OpenSsh);
            if (bad != null) throw new AgentException("مجلّد الدعم عن بعد غير محميّ — أعد تثبيت الواحة", new Exception(bad));

            // The -t switch only tests the configuration; a rejected config stops the open before
            // any service change.
            var code = Run(p.Sshd, $"-t -f \"{p.SshdConfig}\"", 30000, out var o);
            if (code != 0) throw new AgentException("إعداد الدخول الآمن غير صالح", new Exception(o));

            try
            {
                // Registers the service as demand-start with this binary path, description and
                // privilege list.
                Scm.Ensure("TorromexSupportSSH", "Torromex Support SSH", SshdBinPath(p), Scm.DemandStart,
                           SshDescription, SshdPrivileges);
            }
            catch (System.ComponentModel.Win32Exception we) when (we.NativeErrorCode == Scm.ErrMarkedForDelete)
            {
                // PP-023: marked for deletion by a previous life — the admin must reboot, by name.
                throw new AgentException("أعد تشغيل الجهاز ثم افتح الدخول مرّةً أخرى", we);
            }
            try
            {
                using (var sc = new ServiceController("TorromexSupportSSH"))
                {
                    sc.Refresh();
                    // Any pending transition is allowed to settle, and a running instance is
                    // stopped. Start therefore always begins from Stopped, and the current binary
                    // path and config take effect.
                    if (sc.Status == ServiceControllerStatus.StopPending) sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                    if (sc.Status == ServiceControllerStatus.StartPending) sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    if (sc.Status == ServiceControllerStatus.Running) { sc.Stop(); sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20)); }
                    sc.Start();
                    // PP-034: starting can take a while — watch the service state throughout.
                    WaitRunning(() => { sc.Refresh(); return sc.Status; }, TimeSpan.FromSeconds(SshdStartMaxSec), () => DateTime.UtcNow, Thread.Sleep);
                }
                // Running alone does not prove sshd accepted the port, so a loopback connect must
                // succeed within 10 seconds.
                WaitListening(TimeSpan.FromSeconds(10));     // PP-038
            }
            catch (Exception e) when (!(e is AgentException))
            {
                throw new AgentException("تعذّر تشغيل خدمة الدخول الآمن",
                    new Exception(e.Message + " | " + ProgramDataSsh(p) + " | " + TailOf(p.SshdLog, 1500)));
            }
        }

        /// <summary>Poll the service state until Running (PP-034).</summary>
        internal static void WaitRunning(Func<ServiceControllerStatus> status, TimeSpan max, Func<DateTime> now, Action<int> sleep)
        {
            // Polls every 250 ms. Stopped fails immediately with a plain Exception, and the
            // deadline raises TimeoutException. Because status is read before the deadline check,
            // a Running seen at the deadline still succeeds. Example: StartPending throughout a
            // 90-second limit is about 360 polls.
            var deadline = now() + max;
            while (true)
            {
                var s = status();
                if (s == ServiceControllerStatus.Running) return;
                if (s == ServiceControllerStatus.Stopped)
                    throw new Exception("sshd service stopped while starting (it exits before its log when it cannot prepare %ProgramData%\\ssh - E197)");
                if (now() >= deadline) throw new System.TimeoutException("sshd service not running after " + (int)max.TotalSeconds + "s (" + s + ")");
                sleep(250);
            }
        }

        /// <summary>The first start's verdict: "running", "stopped" (failed at once) or "timeout" after SshdStartMaxSec.</summary>
        internal static string WaitSshdRunning(Func<ServiceControllerStatus> status, Func<DateTime> now, Action<int> sleep)
        {
            // Outcomes are chosen by exact exception type. A TimeoutException gives "timeout" and
            // a plain Exception gives "stopped"; any other type thrown by the status delegate
            // propagates.
            try { WaitRunning(status, TimeSpan.FromSeconds(SshdStartMaxSec), now, sleep); return "running"; }
            catch (System.TimeoutException) { return "timeout"; }
            catch (Exception e) when (e.GetType() == typeof(Exception)) { return "stopped"; }
        }

        private static string ProgramDataSsh(Paths p)
        {
            // The first directory OpenSSH creates itself: when the log tail is empty,
            // this is what distinguishes "never ran" from "ran with an old config".
            try
            {
                // If ProgramData is unset, the probe path becomes the relative "ssh".
                var d = System.IO.Path.Combine(System.Environment.GetEnvironmentVariable("ProgramData") ?? "", "ssh");
                return $"programdata-ssh: dir={Directory.Exists(d)} config={File.Exists(System.IO.Path.Combine(d, "sshd_config"))}"
                     + $" default={File.Exists(System.IO.Path.Combine(p.OpenSsh, "sshd_config_default"))}";
            }
            catch (Exception e) { return "programdata-ssh: " + e.Message; }
        }

        private static void WaitListening(TimeSpan max)
        {
            var deadline = DateTime.UtcNow + max;
            while (true)
            {
                // A failed connect is retried every 300 ms until the deadline. The first failure
                // after the deadline becomes a plain Exception naming the port.
                try { using (var c = new System.Net.Sockets.TcpClient(System.Net.Sockets.AddressFamily.InterNetwork)) { c.Connect(IPAddress.Loopback, 3322); return; } }
                catch (System.Net.Sockets.SocketException) when (DateTime.UtcNow < deadline) { Thread.Sleep(300); }
                catch (System.Net.Sockets.SocketException) { throw new Exception("sshd is not listening on " + 3322); }
            }
        }

        /// <summary>Last bytes of a log, read while another process may still hold it open.</summary>
        private static string TailOf(string path, int max)
        {
            try
            {
                // Sharing ReadWrite and Delete lets the file open while sshd still has it open for
                // writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Example: a 5000-byte log with max 1500 seeks to byte 3500; a 900-byte log is
                    // read whole.
                    var take = (int)Math.Min(fs.Length, max);
                    fs.Seek(-take, SeekOrigin.End);
                    var buf = new byte[take];
                    int n = fs.Read(buf, 0, take);
                    // Line breaks are flattened to " ⏎ ", so the tail fits in a one-line exception
                    // message.
                    return Encoding.UTF8.GetString(buf, 0, n).Replace("\r", "").Replace("\n", " ⏎ ");
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Only Running counts; StartPending, StopPending or a missing service all give false.
        /// </summary>
        public bool SshdRunning()
        {
            try { using (var sc = new ServiceController("TorromexSupportSSH")) return sc.Status == ServiceControllerStatus.Running; }
            catch (InvalidOperationException) { return false; }
        }

        public void StopAndDeleteSshd(Paths p)
        {
            if (ServiceExists("TorromexSupportSSH"))
            {
                // StartPending (PP-034) is normal for this service and is waited for, never stopped mid-startup.
                try
                {
                    using var sc = new ServiceController("TorromexSupportSSH");
                    sc.Refresh();
                    // A starting service gets up to 15 seconds to reach Running before it is asked
                    // to stop.
                    if (sc.Status == ServiceControllerStatus.StartPending)
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                    if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
                    // Stop failures and timeouts are only logged, so deletion and the process
                    // sweep still happen.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                }
                catch (Exception e) { Log("sshd stop: " + e.Message); }
                Scm.Delete("TorromexSupportSSH");
            }

            // PP-025: killing the process is not optional — sshd session children survive the service.
            foreach (var i in Procs.Matching(null, p.OpenSsh))
                if (string.Equals(i.Name, "sshd", StringComparison.OrdinalIgnoreCase)) Kill(i);

            // Final verification: a service still running or any sshd process left raises a plain
            // Exception.
            if (SshdRunning()) throw new Exception("sshd service still running");
            var still = Procs.Matching(null, p.OpenSsh).Where(x => string.Equals(x.Name, "sshd", StringComparison.OrdinalIgnoreCase)).ToList();
            if (still.Count > 0) throw new Exception("sshd process still running");
        }

        /// <summary>The account's current SID if the account exists.</summary>
        private static string AccountSid()
        {
            // Resolved fresh from the name on each call; a missing account gives null.
            try { return ((SecurityIdentifier)new NTAccount(Environment.MachineName, "RalvarexSupport").Translate(typeof(SecurityIdentifier))).Value; }
            catch (IdentityNotMappedException) { return null; }   // the account does not exist
            catch (SystemException) { return null; }
        }

        private void Kill(Procs.Info i)
        {
            // Waits up to 5 seconds for exit. An ArgumentException from GetProcessById means the
            // process has already exited.
            try { using (var pr = Process.GetProcessById(i.Pid)) { pr.Kill(); pr.WaitForExit(5000); } Log($"killed {i.Name} ({i.Pid})"); }
            catch (ArgumentException) { /* already gone */ }
            catch (Exception e) { Log($"kill {i.Name} ({i.Pid}): {e.Message}"); }
        }

        /// <summary>Preflight (PP-009): fully signed-out ≡ no session processes left under the account or OpenSSH path.
        /// The repeated sweeps exist for the logoff race — a shell forked just before a session ends
        /// can still be on its way up when the first sweep finds nothing to kill.</summary>
        public void KillSupportSessions(Paths p)
        {
            // Up to three kill passes, 500 ms apart, stopping early once a scan finds nothing.
            // Example: if processes reappear on every pass, the fourth scan throws and lists each
            // one as name:pid.
            var sid = AccountSid();
            for (int pass = 0; pass < 3; pass++)
            {
                var mine = Procs.Matching(sid, p.OpenSsh);
                if (mine.Count == 0) return;
                foreach (var i in mine) Kill(i);
                System.Threading.Thread.Sleep(500);
            }
            var left = Procs.Matching(sid, p.OpenSsh);
            if (left.Count > 0) throw new Exception("still running: " + string.Join(", ", left.Select(x => x.Name + ":" + x.Pid)));
        }

        /// <summary>
        /// Switches this program's own service between automatic and demand start.
        /// </summary>
        public void SetOwnStartAuto(bool auto) => Scm.SetStartType("TorromexRemoteSupport", auto ? Scm.AutoStart : Scm.DemandStart);

        /// <summary>Bounded read — nothing is read whole, so a planted log at any size is inert.</summary>
        public string ReadSmallFile(string path, int maxBytes)
        {
            if (!File.Exists(path)) return null;
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // One byte more than the limit is requested, so an oversized file is detected without
            // reading it all. Example: with maxBytes 4096, a 4096-byte file is returned, while any
            // larger file reads 4097 bytes and gives null.
            var n = maxBytes + 1;
            var buf = new byte[n];
            int read = 0, r;
            while (read < n && (r = fs.Read(buf, read, n - read)) > 0) read += r;
            // The loop tolerates short reads; a missing file also gives null.
            return read > maxBytes ? null : new UTF8Encoding(false).GetString(buf, 0, read);
        }

        // ------------------------------------------------------------------ screen mirroring

        private ScreenLaunch.Host _screenHost;

        /// <summary>Starts the per-open screen host (PP-052, PP-054).</summary>
        public int StartScreenHost(Paths p, string nonce)
        {
            // The host is remembered so KillScreenHost can end it; a previously stored host
            // reference is replaced.
            var h = ScreenLaunch.Start(p, nonce);
            _screenHost = h;
            return h.Pid;
        }

        public void KillScreenHost(Paths p)
        {
            // The field is cleared before the kill, so a repeated call passes null rather than the
            // same host twice.
            var h = _screenHost;
            _screenHost = null;
            ScreenLaunch.KillAll(p, h, Log);
        }

        /// <summary>PP-055: removes *.old files left by replacements in the install and OpenSSH folders.</summary>
        public static void CleanOldFiles(Paths p)
        {
            // Only top-level *.old files are removed; the OpenSSH folder is skipped when absent.
            // The outer catch covers a missing install folder.
            try
            {
                foreach (var f in Directory.GetFiles(p.Install, "*.old", SearchOption.TopDirectoryOnly)
                                           .Concat(Directory.Exists(p.OpenSsh) ? Directory.GetFiles(p.OpenSsh, "*.old", SearchOption.TopDirectoryOnly) : new string[0]))
                    try { File.Delete(f); } catch { /* one stays until the next open */ }
            }
            catch { }
        }
    }
}
