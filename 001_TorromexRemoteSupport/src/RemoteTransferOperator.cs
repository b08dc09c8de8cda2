/*
 * Builds the ssh invocation used to run commands on a support host and holds the transfer
 * operator's default settings. OperatorExit carries an exit code with its message. XferHost.Parse
 * reads ssh config text, finds the block for a relay alias, and pulls a session id, ticket and
 * server URL out of that block's ProxyCommand line. Each rejection comes back as a reason string
 * instead of an exception.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Torromex.RemoteSupport
{
    /// <summary>ssh بتكوين ssh المهيّأ مسبقاً كسائر أوامر اللوحة.</summary>
    internal sealed class SshRunner : IRemoteRunner
    {
        public readonly string Ssh;
        public readonly string Config;
        public readonly string Alias;

        public SshRunner(string config, string alias, string ssh = null)
        {
            Config = config;
            Alias = alias;
            Ssh = ssh ?? DefaultSsh;
        }

        public static string DefaultSsh
        {
            // The ssh.exe inside the OpenSSH folder under the Windows system directory.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "OpenSSH", "ssh.exe"); }
        }

        public string Args(string remoteCommand)
        {
            // BatchMode=yes makes ssh fail instead of prompting. The -n option reads standard
            // input from null, -T requests no terminal, and every variable part is quoted through
            // ArgQuote.
            return "-F " + XferOperator.ArgQuote(Config) + " -o BatchMode=yes -o ConnectTimeout=30 " +
                   "-n -T " + XferOperator.ArgQuote(Alias) + " " + XferOperator.ArgQuote(remoteCommand);
        }

        public RemoteProc Start(string exe, string mode, string arg, int form,
                                Action<string> onOut, Action<string> onErr)
        {
            return RemoteProc.Start(Ssh, Args(XferOperator.RemoteCommand(exe, mode, arg, form)), onOut, onErr);
        }
    }

    /// <summary>إعدادات المشغّل.</summary>
    internal sealed class XferOperatorOptions
    {
        public const string DefaultExe = "C:\\Program Files\\TorromexRemoteSupport\\Torromex.RemoteSupport.exe";

        public string StateDir;
        public IRemoteRunner Runner;
        public Func<XferOptions> Engine;
        public Action<string> Out;

        public string Exe = DefaultExe;
        /// <summary>
        /// 4 &lt;&lt; 20 is 4,194,304 bytes, which is 4 MiB per chunk.
        /// </summary>
        public int Chunk = 4 << 20;
        public int Parallel = 4;
        public TimeSpan RelaunchBase = TimeSpan.FromSeconds(3);
        public TimeSpan RelaunchCap = TimeSpan.FromSeconds(60);
        public TimeSpan ProgressEvery = TimeSpan.FromSeconds(2);
        public TimeSpan ProbeTimeout = TimeSpan.FromSeconds(90);
        public TimeSpan DoneGrace = TimeSpan.FromSeconds(20);
        public TimeSpan NeedCheck = TimeSpan.FromSeconds(3);
        public TimeSpan VerdictWait = TimeSpan.FromSeconds(30);

        public static string DefaultStateDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Torromex", "RemoteSupport", "xfer");
            }
        }

        /// <summary>تكوين ssh الذي تكتبه اللوحة نفسها.</summary>
        public static string DefaultConfig
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".ssh", "ralvarex-support", "config");
            }
        }
    }

    /// <summary>خروج المشغّل برمز إنهاء ورسالة.</summary>
    internal sealed class OperatorExit : Exception
    {
        public readonly int Code;
        public OperatorExit(int code, string message) : base(message) { Code = code; }
    }

    /// <summary>
    /// المضيف كما في تكوين ssh الذي كتبته اللوحة: يُستخرج معرّف الجلسة والتذكرة والعنوان
    /// من سطر ProxyCommand الخاص به.
    /// </summary>
    internal sealed class XferHost
    {
        /// <summary>
        /// Captures the session id as 32 lowercase hex characters, the ticket as 9 to 11 digits
        /// plus a dot and 43 characters of letters, digits, underscore or dash, and the URL as a
        /// run of non-space characters.
        /// </summary>
        private static readonly Regex Proxy = new Regex(
            "--sid ([0-9a-f]{32}) --ticket ([0-9]{9,11}\\.[A-Za-z0-9_-]{43}) --url (\\S+)",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// \z rejects a trailing newline, which $ would allow.
        /// </summary>
        private static readonly Regex RelayAlias = new Regex("^alm-[0-9a-f]{8}\\z", RegexOptions.CultureInvariant);

        public string Alias, Sid, Ticket, Url;

        /// <summary>
        /// يحلّل إعدادات الدعم لمضيفٍ اسمُه بصيغة مضيف المرحِّل بعد استبعاد مضيفي الشبكة
        /// المحلية. أي سببٍ للفشل يعود في why.
        /// </summary>
        public static XferHost Parse(string configText, string alias, out string why)
        {
            why = null;
            // "lan-" hosts are rejected first, with case ignored, so they get their own reason
            // rather than the format message.
            if (alias != null && alias.StartsWith("lan-", StringComparison.OrdinalIgnoreCase))
            {
                why = "النقل بالقطع لمضيفي المرحِّل وحدهم — مضيف الشبكة المحلية سريع فيكفيه scp مباشرةً";
                return null;
            }
            if (alias == null || !RelayAlias.IsMatch(alias))
            {
                why = "اسم المضيف بصيغة alm- ثم ثمانية أحرف كما في إعدادات اللوحة";
                return null;
            }
            string proxy = null;        // ProxyCommand للمضيف المطلوب.
            bool in_scope = false, seen = false;
            // A null config counts as empty. Trim also strips the \r left by \r\n line endings.
            foreach (string raw in (configText ?? "").Split('\n'))
            {
                string point = raw.Trim();
                if (point.Length == 0 || point[0] == '#') continue;
                // The key ends at the first space, tab or '='. For example, "Host=alm-1a2b3c4d"
                // gives key Host and value alm-1a2b3c4d.
                int sep = point.IndexOfAny(new[] { ' ', '\t', '=' });
                string key = sep < 0 ? point : point.Substring(0, sep);
                string value = (sep < 0 ? "" : point.Substring(sep + 1)).Trim(' ', '\t', '=');
                if (key.Equals("Host", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("Match", StringComparison.OrdinalIgnoreCase))
                {
                    // Once the alias's block has been seen, the next Host or Match line ends the
                    // search.
                    if (seen) break;     // ما بعد كتلة المضيف لمضيفٍ آخر.
                    // A Match line never opens the scope. A Host line matches only when one of its
                    // tokens equals the alias exactly and case-sensitively, and patterns are not
                    // expanded.
                    bool mine = key.Equals("Host", StringComparison.OrdinalIgnoreCase) &&
                                Array.Exists(value.Split(new[] { ' ', '\t' },
                                             StringSplitOptions.RemoveEmptyEntries),
                                             h => String.Equals(h, alias, StringComparison.Ordinal));
                    seen = mine;
                    in_scope = mine;
                }
                else if (in_scope && key.Equals("ProxyCommand", StringComparison.OrdinalIgnoreCase))
                {
                    // The first ProxyCommand inside the block is used.
                    proxy = value;
                    break;
                }
            }
            // Reported as missing host only when no Host line named the alias. A block without a
            // ProxyCommand falls through to the ticket check.
            if (!seen)
            {
                why = "المضيف غير موجود في إعدادات الدعم — حدّث «الدعم عن بعد» في اللوحة ثم أعد الأمر";
                return null;
            }
            var m = proxy == null ? null : Proxy.Match(proxy);
            if (m == null || !m.Success)
            {
                why = "لا تذكرة لهذا المضيف في الإعدادات — حدّث «الدعم عن بعد» في اللوحة ثم أعد الأمر";
                return null;
            }
            // The extracted URL is accepted only if XferArgs.UrlOk passes it.
            if (!XferArgs.UrlOk(m.Groups[3].Value))
            {
                why = "عنوان الخادم في إعدادات الدعم غير مقبول";
                return null;
            }
            return new XferHost { Alias = alias, Sid = m.Groups[1].Value,
                                   Ticket = m.Groups[2].Value, Url = m.Groups[3].Value };
        }
    }
}
