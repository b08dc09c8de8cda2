/*
 * Moves one file between this machine and a remote Windows host in encrypted chunks through an
 * HTTP store, with a helper process on the remote side started over ssh. Run parses the command
 * line and hooks Ctrl+C, and Command loads the host entry from the ssh config before calling Push
 * or Pull. Each of those obtains or reuses a transfer grant, probes the helper to pick a working
 * shell form, then calls Phase. Phase runs the local engine on a task while launching and
 * relaunching the remote helper and reading its "XF" output lines into progress counters and a
 * per-launch verdict. An Auth outcome loops back through Remint for a new token, and Finish turns
 * the final result into a summary line or an OperatorExit that Command prints.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Torromex.RemoteSupport {
/// <summary>
/// نقل ملفاتٍ إلى/من جهازٍ بعيد بالقطع: يطلب توكناً من المضيف،
/// ويشغّل مساعد الدعم على الجهاز البعيد عبر ssh، ويقود النقل بالمخزن.
/// </summary>
internal sealed partial class XferOperator {
    /// <summary>
    /// Printed with exit code 2 whenever the positional arguments, the options or the verb are not
    /// accepted.
    /// </summary>
    const string Usage =
        "نقل الملفات بالقطع عبر «الدعم عن بعد» (لفريق المنارة):\n" +
        "  push <ملف محلي> <مسار على الجهاز> --host alm-xxxxxxxx " +
        "[--config <ملف إعدادات ssh>] [--replace] [--exe <مسار المساعد هناك>]\n" +
        "  pull <مسار على الجهاز> <ملف محلي> --host alm-xxxxxxxx " +
        "[--config …] [--replace] [--exe …]\n" +
        "المسار على الجهاز مطلقٌ بحرف القرص (X:\\…). الإيقاف بزرّ التحكّم مع C " +
        "يبقي الحالة، والأمر نفسه يكمل من حيث توقّف.";

    /// <summary>
    /// Shown with exit code 3, like EndedMsg; both tell the user that rerunning the same command
    /// resumes the transfer.
    /// </summary>
    public const string TicketMsg =
        "التذكرة انتهت — حدّث «الدعم عن بعد» في اللوحة ثم أعد الأمر نفسه؛ يكمل من حيث توقّف";

    public const string EndedMsg =
        "جلسة الدعم انتهت — افتح «الدعم عن بعد» من جديد ثم أعد الأمر نفسه؛ يكمل من حيث توقّف";

    public const string OldAgentMsg =
        "المساعد على الجهاز قديم — يحتاج تحديث المنارة";

    public const string CanceledMsg =
        "أُوقف بطلبك — الحالة محفوظة؛ أعد الأمر نفسه ليكمل من حيث توقّف";

    /// <summary>
    /// Resume record for a push, read by LoadPush and written by SavePush. LoadPush returns null
    /// unless every id, the token and the hash pass their format checks and Key is exactly 64
    /// bytes.
    /// </summary>
    sealed class PushState {
        public string Sid;
        public string Xid;
        public string Token;
        public string Sha;
        public long Exp;
        public byte[] Key;
    }

    /// <summary>
    /// Accepts a drive letter, a colon and a backslash, then only letters, digits, spaces, dots,
    /// underscores, tildes, backslashes and hyphens, ending in ".exe" in any case. Quotes, percent
    /// signs and ampersands are excluded, which matters because RemoteCommand wraps this path only
    /// in quote marks.
    /// </summary>
    static readonly Regex ExeRe = new Regex(@"\A[A-Za-z]:\\[\p{L}\p{Nd} ._~\\-]+\.[Ee][Xx][Ee]\z",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches 40 or more URL-safe Base64 or identifier characters in a row. Clean masks such runs
    /// even when the value was never registered through Protect.
    /// </summary>
    static readonly Regex LongRun = new Regex("[A-Za-z0-9_-]{40,}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Forms 0 and 1 use this fixed shell path, while form 2 uses %ComSpec% and lets the remote
    /// shell expand it. Forms must equal the number of cases in RemoteCommand, because Probe tries
    /// every form below it.
    /// </summary>
    public const string RemoteCmd = @"C:\Windows\System32\cmd.exe";
    public const string RemoteComSpec = "%ComSpec%";
    public const int Forms = 3;

    /// <summary>
    /// Rejects null, anything over 260 characters, any path the regex does not match, and any path
    /// with a doubled backslash. For example, C:\Tools\helper.exe passes, but C:\Tools\\helper.exe
    /// and C:\Tools\a&amp;b.exe fail.
    /// </summary>
    public static bool ExeOk(string p) {
        return p != null && p.Length <= 260 && ExeRe.IsMatch(p)
            && p.IndexOf(@"\\", StringComparison.Ordinal) < 0;
    }

    /// <summary>
    /// <c>ProcessStartInfo.ArgumentList</c> غير متاحٍ في .NET Framework: يُركَّب
    /// سطر الأوامر بقواعد التفكيك القياسية ذاتها حتى تصل الوسائط سليمة.
    /// </summary>
    public static string ArgQuote(string s) {
        // A null argument becomes empty. The empty string then fails the fast path below and is
        // emitted as a pair of quotes, so it still arrives as one empty argument.
        if (s == null)
            s = "";
        // Fast path: a non-empty value with no space, tab, newline, vertical tab or double quote
        // is passed through unchanged.
        if (s.Length > 0 && s.IndexOfAny(new[] { ' ', '\t', '\n', '\x0B', '"' }) < 0)
            return s;
        StringBuilder sb = new StringBuilder("\"");
        int i = 0;
        // Each pass reads one run of backslashes and then the character after it, because how a
        // backslash is emitted depends on what follows it.
        while (true) {
            int slashes = 0;
            while (i < s.Length && s[i] == '\\') {
                slashes++;
                i++;
            }
            // Backslashes at the end are doubled so they do not escape the closing quote. For
            // example, a b\ becomes "a b\\".
            if (i == s.Length) {
                sb.Append('\\', slashes * 2);
                break;
            }
            // Backslashes before a quote are doubled, and one more is added to escape the quote
            // itself. For example, say "hi" becomes "say \"hi\"".
            if (s[i] == '"')
                sb.Append('\\', slashes * 2 + 1).Append('"');
            else
                sb.Append('\\', slashes).Append(s[i]);
            i++;
        }
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// أمر الطرف البعيد الواحد، بأشكاله الثلاثة: مسارٌ بين علامتي اقتباس،
    /// وعلامتاه مقتبستان، و<c>%ComSpec%</c>.
    /// </summary>
    public static string RemoteCommand(string exe, string mode, string arg, int form) {
        // Builds the remote command for one of the three shell forms. For example, form 1 with exe
        // C:\h.exe, mode xfer-probe and argument T gives: C:\Windows\System32\cmd.exe /c if exist
        // \"C:\h.exe\" \"C:\h.exe\" xfer-probe T. The "if exist" guard means cmd runs nothing when
        // the helper is absent. Probe then sees no probe reply and reports that the helper did not
        // answer.
        string shell, q;
        switch (form) {
            case 0: shell = RemoteCmd; q = "\""; break;
            // Form 1 differs from form 0 only in writing the quote marks around the path with
            // backslash escapes.
            case 1: shell = RemoteCmd; q = "\\\""; break;
            case 2: shell = RemoteComSpec; q = "\""; break;
            default: throw new ArgumentOutOfRangeException("form", form, "صيغةٌ غير معروفة");
        }
        string qe = q + exe + q;
        return shell + " /c if exist " + qe + " " + qe + " " + mode + " " + arg;
    }

    /// <summary>
    /// Maps a failure code to a user message. The codes come from XferIo.Fail or from the first
    /// word of a remote "XF err" line. Any unlisted code, including the "io" default in Launch,
    /// falls to the generic read, write or connection message.
    /// </summary>
    public static string Explain(string code) {
        switch (code) {
            case "exists":
                return "الملف موجودٌ في الوجهة ومختلف — أعد الأمر مع \u200E--replace\u200E لاستبداله";
            case "nofile":
                return "الملف المصدر غير موجود";
            case "locked":
                return "الملف مقفلٌ عند برنامجٍ آخر — أغلقه ثم أعد الأمر نفسه؛ يكمل من حيث توقّف";
            case "changed":
                return "تغيّر الملف المصدر أثناء النقل — أعد الأمر ليُنقل من جديد";
            case "toobig":
                return "الملف أكبر من حدّ النقل (عشرون ألف قطعة)";
            case "nodisk":
                return "لا مساحة كافية في الوجهة";
            case "badsha":
                return "البصمة لا تطابق بعد إعادة الجلب";
            case "args":
                return "الجهاز رفض وسائط النقل";
            default:
                return "عطل قراءةٍ أو كتابةٍ أو اتصال";
        }
    }

    // ------- نقطة الدخول --------

    readonly List<string> _secrets = new List<string>();
    /// <summary>
    /// Stays -1 until Probe records the first shell form that answered. Phase passes it to every
    /// runner.Start.
    /// </summary>
    int _form = -1;
    long _seqAtRemint = -1;   // آخر سكّةٍ جُدِّدت عندها تذكرة نقلٍ بلا تقدّمٍ بعدها
    /// <summary>
    /// Guards the four chunk counters. Bump writes them and Meter reads all four together, so a
    /// line never mixes one side's old count with the other side's new one.
    /// </summary>
    readonly object _countGate = new object();

    /// <summary>
    /// args[0] is the verb, args[1] and args[2] are the two paths, and options start at index 3.
    /// Returns 2 for usage errors, 1 when ssh is missing, and otherwise whatever Command returns.
    /// </summary>
    public static int Run(string[] args) {
        // The engine and the remote callbacks print from different threads, so every write goes
        // through one lock. IOException is ignored so that a closed stdout cannot stop the
        // transfer.
        object gate = new object();
        StreamWriter stdout = new StreamWriter(
            Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        Action<string> output = delegate(string l) {
            lock (gate) {
                try {
                    stdout.WriteLine(l);
                } catch (IOException) {
                }
            }
        };
        // Neither path may start with "--", so a user who leaves out a path gets the usage text
        // instead of a flag being taken as a file.
        string first = args.Length > 1 ? args[1] : null;
        string second = args.Length > 2 ? args[2] : null;
        string alias = null, config = null, exePath = null;
        bool replace = false, ok = first != null && second != null &&
            !first.StartsWith("--", StringComparison.Ordinal) &&
            !second.StartsWith("--", StringComparison.Ordinal);
        // --replace takes no value, and the other three flags consume the next argument. A value
        // flag given as the last argument, or any unknown token, falls to the else branch and
        // causes the usage text. If a flag is repeated, its last value wins.
        for (int i = 3; ok && i < args.Length; i++) {
            if (args[i] == "--replace")
                replace = true;
            else if (i + 1 < args.Length && args[i] == "--host")
                alias = args[++i];
            else if (i + 1 < args.Length && args[i] == "--config")
                config = args[++i];
            else if (i + 1 < args.Length && args[i] == "--exe")
                exePath = args[++i];
            else
                ok = false;
        }
        // --host is required because the host entry and the ssh alias come from it.
        if (!ok || alias == null) {
            output(Usage);
            return 2;
        }
        XferOperatorOptions o = new XferOperatorOptions {
                Out = output,
            StateDir = XferOperatorOptions.DefaultStateDir,
            Exe = exePath ??
                @"C:\Program Files\TorromexRemoteSupport\Torromex.RemoteSupport.exe",
        };
        config = config ?? XferOperatorOptions.DefaultConfig;
        // Checked before any remote work, so a missing ssh client gives install advice instead of
        // a process start failure later.
        if (!File.Exists(SshRunner.DefaultSsh)) {
            output("لا يوجد ssh.exe في مجلّد OpenSSH بالنظام — ثبّت «عميل OpenSSH» من ميزات ويندوز الاختيارية");
            return 1;
        }
        o.Runner = new SshRunner(config, alias, null);
        using (CancellationTokenSource cts = new CancellationTokenSource()) {
            // Setting e.Cancel keeps the process running, so the cancellation flows through the
            // token and the command ends with CanceledMsg while its resume state is kept.
            // ObjectDisposedException is caught in case a key press races the disposal of cts.
            ConsoleCancelEventHandler onCancel = delegate(object s, ConsoleCancelEventArgs e) {
                e.Cancel = true;
                try { cts.Cancel(); } catch (ObjectDisposedException) { }
            };
            Console.CancelKeyPress += onCancel;
            try {
                return Command(args[0], first, second, replace, alias, config, o, cts.Token);
            } finally {
                // The handler is removed before cts is disposed.
                Console.CancelKeyPress -= onCancel;
            }
        }
    }

    /// <summary>
    /// أمر النقل وحده، مستقلٌّ عن الإدخال/الخروج.
    /// </summary>
    public static int Command(string verb, string first, string second, bool replace,
        string alias, string config, XferOperatorOptions o, CancellationToken ct) {
        Action<string> say = o.Out ?? delegate(string l) { Console.WriteLine(l); };
        try {
            // The helper path is checked before the config is read, because every remote launch
            // embeds it in a shell command.
            if (!ExeOk(o.Exe))
                throw new OperatorExit(2, "مسار المساعد على الجهاز (\u200E--exe\u200E) حرفيٌّ بحرف القرص وينتهي" +
                    " بـ\u200E.exe\u200E بلا رموزٍ خاصّة");
            string text;
            try {
                text = File.ReadAllText(config);
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException
                || e is NotSupportedException) {
                throw new OperatorExit(1, "تعذّرت قراءة إعدادات الدعم — افتح «الدعم عن بعد» في اللوحة" +
                    " ليكتبها: " + config);
            }
            string why;
            // Parse returns null and puts the reason in why. Aliases starting with "lan-" exit
            // with code 2 and all others with code 1.
            XferHost host = XferHost.Parse(text, alias, out why);
            if (host == null) {
                throw new OperatorExit(alias.StartsWith("lan-", StringComparison.OrdinalIgnoreCase) ? 2 : 1, why);
            }
            XferOperator run = new XferOperator(o, host, config, ct);
            // Any verb other than push or pull ends with the usage text and code 2.
            return verb == "push" ? run.Push(first, second, replace)
                : (verb == "pull" ? run.Pull(first, second, replace)
                : throw new OperatorExit(2, Usage));
        } catch (OperatorExit e) {
            say(e.Message);
            return e.Code;
        }
    }

    /// <summary>
    /// Ignores null, empty and duplicate values and anything shorter than 8 characters, so only
    /// values of at least that length are ever masked.
    /// </summary>
    void Protect(params string[] values) {
        lock (_secrets) {
            foreach (string v in values) {
                if (!string.IsNullOrEmpty(v) && v.Length >= 8 && !_secrets.Contains(v))
                    _secrets.Add(v);
            }
        }
    }

    /// <summary>
    /// Registers the key in both its Base64url and its hex encodings, so Clean masks it whichever
    /// form appears in a line.
    /// </summary>
    void Protect(byte[] key) {
        Protect(XferC.B64Url(key), XferC.Hex(key));
    }

    /// <summary>مرور سطرٍ ليس لنا: محوٌ للبصمات المعروفة ثم للسلاسل الطويلة.</summary>
    internal string Clean(string line) {
        if (line == null)
            return "";
        lock (_secrets) {
            foreach (string s in _secrets)
                line = line.Replace(s, "•••");
        }
        line = LongRun.Replace(line, "•••");
        return line.Length <= 300 ? line : line.Substring(0, 300) + "…";
    }

    void Say(string line) { _say(line); }

    /// <summary>
    /// Every line of remote output is prefixed and passed through Clean before it is printed.
    /// </summary>
    void SayRemote(string line) { _say("الجهاز: " + Clean(line)); }

    // ------- الدفع --------

    readonly XferOperatorOptions _o;
    /// <summary>
    /// Not readonly because Reload swaps in a host entry carrying a new ticket for the same
    /// session.
    /// </summary>
    XferHost _host;
    readonly string _config;
    readonly IRemoteRunner _runner;
    readonly CancellationToken _ct;
    readonly Action<string> _say;
    /// <summary>
    /// Selects the direction wording in Finish and chooses which side's count Meter treats as the
    /// receiving side.
    /// </summary>
    bool _pushing;
    bool _resumed;
    XferReceiver _rcv;     // القارئ النشط في السحب
    /// <summary>
    /// Set only by the first Phase, so the duration in Finish covers every phase, including those
    /// rerun after a token renewal.
    /// </summary>
    DateTime _t0;
    long _seq;             // علامةٌ تُرفع مع كل تقدّم
    /// <summary>
    /// Byte counts of the current phase, replaced by each Progress callback. At the end of each
    /// phase Phase adds them into _plainBase and _wireBase and resets them to 0, so Meter's sum
    /// stays cumulative.
    /// </summary>
    long _plain, _wire;    // منضدة العدّاد اللحظيّ للنشط
    long _plainBase, _wireBase;
    long _size;            // حجم النقل
    int _localDone, _localCount;    // عدّ قطعنا نحن
    int _remoteDone, _remoteCount;  // عدّ قطع الطرف الآخر
    /// <summary>
    /// Set on the remote output thread and read by Phase's relaunch predicate, hence volatile.
    /// </summary>
    volatile bool _remoteSaidDone;  // الطرف البعيد أعلن «done»
    /// <summary>
    /// Time and receiver-side chunk count when Meter first saw a non-zero chunk count. The speed
    /// shown is measured from this point.
    /// </summary>
    DateTime? _rateAt;
    int _rateFrom;

    public XferOperator(XferOperatorOptions o, XferHost host, string config, CancellationToken ct) {
        _o = o;
        _host = host;
        _config = config;
        _ct = ct;
        // The runner from the options takes precedence, which lets Command's caller supply its
        // own; otherwise ssh is used with the same config and alias.
        _runner = o.Runner ?? new SshRunner(config, host.Alias, null);
        _say = o.Out ?? delegate(string l) { Console.WriteLine(l); };
        Protect(host.Ticket);
    }

    /// <summary>
    /// Order matters. The file is scanned first, then resume state is chosen, the grant is obtained
    /// and saved, the store is prepared and the helper is probed, and only then does the transfer
    /// run.
    /// </summary>
    public int Push(string local, string remote, bool replace) {
        _pushing = true;
        string full = FullLocal(local);
        if (!File.Exists(full))
            throw new OperatorExit(1, "الملف المحلي غير موجود: " + full);
        RemoteOk(remote);
        // Scanning computes the content hash and chunk count before anything remote happens.
        // Cancellation becomes CanceledMsg, and any other error is classified by XferIo.Fail as a
        // source failure.
        Say("يُمسح الملف المحلي ليُحسب البيان والبصمة…");
        XferManifest m;
        try {
            m = XferManifest.Scan(full, _o.Chunk, _ct, null);
        } catch (OperationCanceledException) {
            throw new OperatorExit(1, CanceledMsg);
        } catch (Exception e) {
            XferFail f = XferIo.Fail(e, "source");
            throw new OperatorExit(1, "فشل: " + Explain(f.Code) + " [" + f.Code + "]");
        }
        _size = m.Size;
        // The state file name comes from StateKey, so the same session, local file and remote path
        // always map to the same file.
        string statePath = Path.Combine(_o.StateDir ?? XferOperatorOptions.DefaultStateDir,
            "push-" + StateKey(_host.Sid, full, remote) + ".json");
        PushState prior = LoadPush(statePath);
        // Resumes only when the saved state belongs to the same session and the file content has
        // the same hash. A changed file gets a new key and a new transfer.
        _resumed = prior != null && prior.Sid == _host.Sid && prior.Sha == m.Sha;
        byte[] key = _resumed ? prior.Key : NewKey();
        Protect(key);
        // The saved token is reused only if it expires more than 120 seconds from now. Otherwise
        // Mint is called with the saved transfer id, which keeps the uploaded chunks and renews
        // only the token; a new transfer calls Mint with null.
        XferGrant g = _resumed
            ? (prior.Exp > Unix() + 120
                ? new XferGrant { Xid = prior.Xid, Token = prior.Token, Exp = prior.Exp }
                : Mint(prior.Xid))
            : Mint(null);
        Protect(g.Token);
        // Saved before any chunk moves, so an interruption from this point on resumes with the
        // same key and transfer id.
        SavePush(statePath, g, key, m.Sha);
        HttpXferStore store = new HttpXferStore(_host.Url, _host.Sid, g.Xid, g.Token);
        // A resumed transfer first empties the store if an earlier run left an "err" object there.
        if (_resumed)
            ClearStaleErr(store);
        Say((_resumed ? "يكمل النقل " : "النقل ") + XferArgs.Short(g.Xid) + ": " + full + " ⇐ "
            + _host.Alias + " " + remote + " (" + Mb(m.Size) + "، " + m.Count + " قطعة)");
        // Must run before Phase because it sets _form, which every launch uses.
        Probe();
        XferOptions opt;
        XferResult r;
        // Each pass is one phase. An Auth outcome renews the token, saves it and repeats the
        // phase. Remint ends the loop with TicketMsg if no progress was made since the previous
        // renewal.
        for (;;) {
            opt = Engine();
            opt.UntilDone = true;
            r = Phase(new XferSender(store, key, g.Xid, full, opt, m), "xfer-recv",
                RemoteArgs(g, key, remote, replace), () => !_remoteSaidDone);
            if (r.Outcome != XferOutcome.Auth)
                break;
            g = Remint(g.Xid, store);
            SavePush(statePath, g, key, m.Sha);
        }
        // The verify step compares the hash in the remote "done" signal with the local manifest.
        // On a mismatch it throws before deleting the state file, so a rerun resumes. After any
        // other failure the state file is deleted, so the next run starts fresh.
        return Finish(r, store, delegate {
            string sha = ReadDone(store, key, g.Xid);
            if (sha != m.Sha)
                throw new OperatorExit(1, "إشارة الوصول لا تحمل بصمة الملف — لم يُحذف شيء؛ أعد الأمر نفسه");
            XferIo.TryDelete(statePath);
            return sha;
        }, delegate {
            XferIo.TryDelete(statePath);
        });
    }

    // ------- السحب --------

    public int Pull(string remote, string local, bool replace) {
        RemoteOk(remote);
        string dest = FullLocal(local);
        string parent = Path.GetDirectoryName(dest);
        if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
            throw new OperatorExit(1, "مجلّد الوجهة غير موجود: " + parent);
        // Pull resume data lives in the receiver's state file next to the destination, in its
        // extra fields, rather than in a separate push-style file.
        string statePath = XferReceiver.StateOf(dest);
        XferState st = XferState.Load(statePath);
        string xid = Extra(st, "xid");
        string token = Extra(st, "token");
        byte[] key = XferC.FromB64Url(Extra(st, "key") ?? "");
        // Resumes only for the same session, the same remote path ignoring case, a hex transfer id
        // and a 64-byte key. Otherwise a new key and a new transfer are used.
        _resumed = st != null && Extra(st, "sid") == _host.Sid
            && string.Equals(Extra(st, "remote"), remote, StringComparison.OrdinalIgnoreCase)
            && xid != null && XferC.HexId.IsMatch(xid) && key != null && key.Length == 64;
        key = _resumed ? key : NewKey();
        Protect(key);
        // A missing expiry counts as 0, which always forces Mint with the saved transfer id.
        long rexp = st == null ? 0 : (Json.Num(st.Extra, "exp") ?? 0);
        XferGrant g = _resumed
            ? (token != null && XferC.TokenRe.IsMatch(token) && rexp > Unix() + 120
                ? new XferGrant { Xid = xid, Token = token, Exp = rexp }
                : Mint(xid))
            : Mint(null);
        Protect(g.Token);
        HttpXferStore store = new HttpXferStore(_host.Url, _host.Sid, g.Xid, g.Token);
        if (_resumed)
            ClearStaleErr(store);
        Say((_resumed ? "يكمل النقل " : "النقل ") + XferArgs.Short(g.Xid) + ": " + _host.Alias + " " + remote
            + " ⇐ " + dest);
        Probe();
        // قطعٌ وصلت سابقاً: أعلن ما ينقص ليطلبه الطرف الآخر.
        if (st != null && XferBits.Count(st.Bits, st.Count) > 0)
            Best(delegate {
                store.Put("need", XferBlob.Seal(key, g.Xid, "need",
                    XferSignal.Need(st.Sha, XferBits.Invert(st.Bits, st.Count))), _ct);
            });
        XferResult r;
        for (;;) {
            // A new receiver is built for each phase and kept in _rcv, so Meter and Finish can
            // read its manifest. StateExtra holds the current grant, so a renewed token and expiry
            // reach the saved state.
            XferReceiver rcv = _rcv = new XferReceiver(store, key, g.Xid, dest, replace, Engine()) {
                StateExtra = {
                    ["sid"] = _host.Sid, ["xid"] = g.Xid, ["key"] = XferC.B64Url(key),
                    ["token"] = g.Token, ["exp"] = g.Exp, ["remote"] = remote,
                },
            };
            // Relaunching the remote sender depends on what the store holds; see PullNeedsSender.
            r = Phase(rcv, "xfer-send", RemoteArgs(g, key, remote, false), delegate {
                return PullNeedsSender(store, rcv);
            });
            if (r.Outcome != XferOutcome.Auth)
                break;
            g = Remint(g.Xid, store);
        }
        // Zero when no manifest was ever received, which makes Finish report 0.0 MB.
        _size = _rcv != null && _rcv.Manifest != null ? _rcv.Manifest.Size : 0;
        return Finish(r, store, delegate {
            // التحقّق على القرص من جديد
            string sha;
            try {
                // The placed file is hashed again from disk. A read failure or a mismatch with the
                // manifest hash ends with code 1. The failed callback is empty, so the receiver's
                // state is left as it is.
                sha = XferIo.HashFile(dest);
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                throw new OperatorExit(1, "تعذّرت قراءة الملف بعد وضعه للتحقّق من بصمته: " + dest);
            }
            if (sha != _rcv.Manifest?.Sha)
                throw new OperatorExit(1, "بصمة الملف بعد وضعه لا تطابق البيان");
            return sha;
        }, delegate {
        });
    }

    /// <summary>
    /// On Done, verify runs before the store is cleared, so a verification failure leaves the
    /// uploaded chunks in place. Ended and Auth end with code 3 and Canceled with code 1, all
    /// keeping the store for a resume. Every other outcome clears the store and runs failed before
    /// reporting.
    /// </summary>
    int Finish(XferResult r, IXferStore store, Func<string> verify, Action failed) {
        switch (r.Outcome) {
            case XferOutcome.Done:
                string sha = verify();
                DeleteAll(store);
                // At least one millisecond, so the speed division never divides by zero. Speed and
                // bytes on the line are shown only for a fresh transfer, because _size for a
                // resumed one also includes bytes sent in earlier runs.
                double secs = Math.Max(0.001, (DateTime.UtcNow - _t0).TotalSeconds);
                string head = "تمّ " + (_pushing ? "الدفع" : "السحب") + ": " + Mb(_size);
                Say((_resumed
                        ? head + " — أكمل نقلاً بدأ من قبل (هذه المرّة " + Dur(secs, true) + ")"
                        : head + " في " + Dur(secs, true) + " · سرعة الأصل " + Mb((long)(_size / secs))
                            + "/ث · مرّ على الخطّ " + Mb(_wireBase))
                    + " · البصمة مطابقة في الطرفين: " + sha.Substring(0, 12));
                return 0;
            case XferOutcome.Ended:
                throw new OperatorExit(3, EndedMsg);
            case XferOutcome.Auth:
                throw new OperatorExit(3, TicketMsg);
            case XferOutcome.Canceled:
                throw new OperatorExit(1, CanceledMsg);
            default:
                DeleteAll(store);
                failed();
                // Detail starting with "remote" comes only from Failed, so this tells a
                // remote-side failure from a local one.
                bool remote = (r.Detail ?? "").StartsWith("remote", StringComparison.Ordinal);
                throw new OperatorExit(1, "فشل النقل " + (remote ? "على الجهاز" : "هنا") + ": " + Explain(r.Code)
                    + " [" + r.Code + " " + XferC.Ascii(r.Detail, 80) + "]");
        }
    }

    // ------- المحرّك والطرف البعيد --------

    XferOptions Engine() {
        XferOptions o = _o.Engine?.Invoke() ?? new XferOptions();
        o.Chunk = _o.Chunk;
        o.Parallel = _o.Parallel;
        // Every engine message except the wait-lock notice is discarded.
        o.Out = delegate(string l) {
            if (l == "XF wait-lock")
                Say("ينتظر: نسخةٌ أخرى من الأمر تعمل على الملف نفسه هنا");
        };
        // Updates the local counters and the current byte totals, then bumps _seq, which Phase and
        // Remint use to detect progress.
        o.Progress = delegate(XferProgress p) {
            Bump(true, p.Done, p.Count);
            Interlocked.Exchange(ref _plain, p.PlainBytes);
            Interlocked.Exchange(ref _wire, p.WireBytes);
            Interlocked.Increment(ref _seq);
        };
        return o;
    }

    string RemoteArgs(XferGrant g, byte[] key, string remote, bool replace) {
        XferArgs a = new XferArgs {
            Url = _host.Url,
            Sid = _host.Sid,
            Xid = g.Xid,
            Token = g.Token,
            Key = key,
            Path = remote,
            Replace = replace,
            Chunk = _o.Chunk,
            Parallel = _o.Parallel,
        };
        // The encoded arguments carry the token and the key, so the whole string is masked as
        // well.
        string enc = a.Encode();
        Protect(enc);
        return enc;
    }

    /// <summary>تشغيل الطرف البعيد وقيادة الدفعة.</summary>
    /// <param name="mode">
    /// <c>xfer-recv</c> عندنا إرسال، و<c>xfer-send</c> عندنا التقاط.
    /// </param>
    XferResult Phase(XferRun engine, string mode, string arg, Func<bool> needed) {
        // Reset so that a "done" from an earlier phase does not block relaunching in this one.
        _remoteSaidDone = false;
        if (_t0 == default(DateTime))
            _t0 = DateTime.UtcNow;
        using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(_ct)) {
            Task<XferResult> local = Task.Run(() => engine.Run(cts.Token));
            RemoteProc rp = null;
            Launch launch = null;
            XferResult verdict = null;
            int starts = 0;
            int failures = 0;
            long startedSeq = 0;
            DateTime next = DateTime.UtcNow;
            DateTime lastMeter = DateTime.UtcNow;
            DateTime lastNeed = DateTime.MinValue;
            DateTime? graceUntil = null;
            try {
                while (!local.Wait(100)) {
                    DateTime now = DateTime.UtcNow;
                    if (now - lastMeter >= _o.ProgressEvery) {
                        lastMeter = now;
                        Meter();
                    }
                    // When the helper exits, ArgsBad takes precedence over SessionEnded, which
                    // takes precedence over TicketBad. Any of them becomes the verdict and cancels
                    // the local engine.
                    if (rp != null && rp.Wait(TimeSpan.Zero)) {
                        int code = rp.ExitCode;
                        rp.Dispose();
                        rp = null;
                        if (launch.ArgsBad)
                            verdict = Failed("args", launch.ArgsWhy);
                        else if (launch.SessionEnded)
                            verdict = new XferResult { Outcome = XferOutcome.Ended };
                        else if (launch.TicketBad)
                            verdict = new XferResult { Outcome = XferOutcome.Auth };
                        if (verdict != null) {
                            cts.Cancel();
                        } else if (launch.Err || launch.End) {
                            graceUntil = now + _o.VerdictWait;
                        } else {
                            // Progress since this launch resets the failure count, so the backoff
                            // starts again from RelaunchBase.
                            if (Interlocked.Read(ref _seq) != startedSeq)
                                failures = 0;
                            TimeSpan wait = Backoff(failures++);
                            next = now + wait;
                            // Only an exit before "done" or "sent" prints the stderr tail and the
                            // restart notice. A normal exit relaunches quietly, and only if the
                            // needed check asks for it.
                            if (!launch.Done && !launch.Sent) {
                                lock (launch.ErrTail) {
                                    foreach (string l in launch.ErrTail)
                                        SayRemote(l);
                                }
                                Say("انقطع الطرف البعيد (الرمز " + code + ") — يُعاد تشغيله بعد " + Secs(wait)
                                    + " ثانية");
                            }
                        }
                    }
                    // The first launch always fires. Later launches also wait for the backoff,
                    // happen at most once per NeedCheck interval, and need the predicate to return
                    // true.
                    if (rp == null && graceUntil == null && now >= next && !cts.IsCancellationRequested) {
                        bool fire = starts == 0;
                        if (!fire && now - lastNeed >= _o.NeedCheck) {
                            lastNeed = now;
                            fire = needed();
                        }
                        if (fire) {
                            // Captured so that late output from an earlier launch updates only
                            // that launch's flags.
                            Launch current = launch = new Launch();
                            startedSeq = Interlocked.Read(ref _seq);
                            starts++;
                            try {
                                rp = _runner.Start(_o.Exe, mode, arg, _form, line => OnRemote(current, line),
                                    line => OnRemoteErr(current, line));
                            } catch (Exception e) when (e is System.ComponentModel.Win32Exception
                                    || e is IOException || e is InvalidOperationException) {
                                TimeSpan wait = Backoff(failures++);
                                next = now + wait;
                                Say("تعذّر تشغيل الطرف البعيد (" + XferC.Ascii(e.Message, 80) + ") — يُعاد بعد "
                                    + Secs(wait) + " ثانية");
                            }
                        }
                    }
                    // If the grace time runs out with no verdict, an "XF end" is treated as an
                    // Auth outcome, and an "XF err" becomes a failure with the helper's code.
                    if (graceUntil != null && now > graceUntil.Value && verdict == null) {
                        verdict = launch.End ? new XferResult { Outcome = XferOutcome.Auth }
                            : Failed(launch.ErrCode, "not seen in store");
                        cts.Cancel();
                    }
                }
            } finally {
                // Makes sure the local engine has stopped, waiting up to 30 seconds. Its exception
                // is swallowed here because the outcome is read from local.Result afterwards.
                if (!local.IsCompleted) {
                    try { cts.Cancel(); } catch (ObjectDisposedException) { }
                    try {
                        local.Wait(TimeSpan.FromSeconds(30));
                    } catch (AggregateException) {
                    }
                }
                if (rp != null) {
                    // «done» قد يسبق خروج الطرف البعيد بلحظة
                    if (local.IsCompleted && local.Result.Ok)
                        rp.Wait(_o.DoneGrace);
                    rp.Dispose();
                }
            }
            XferResult r = local.Result;
            _plainBase += r.PlainBytes;
            _wireBase += r.WireBytes;
            Interlocked.Exchange(ref _plain, 0);
            Interlocked.Exchange(ref _wire, 0);
            // The remote verdict replaces the local result only when the local run did not succeed
            // and the user did not cancel. For example, when bad arguments cancel the local
            // engine, the user sees the "args" failure instead of a cancellation.
            return verdict != null && !r.Ok && !_ct.IsCancellationRequested ? verdict : r;
        }
    }

    /// <summary>
    /// The "remote " prefix is what Finish checks to word the failure as one on the remote machine.
    /// </summary>
    static XferResult Failed(string code, string why) {
        return new XferResult { Outcome = XferOutcome.Failed, Code = code, Detail = "remote " + why };
    }

    /// <summary>سطرٌ من مخرج المساعد على الجهاز: تقدّمٌ يُعدّ، والحكم يُسجَّل.</summary>
    void OnRemote(Launch l, string line) {
        if (line.StartsWith("XF got ", StringComparison.Ordinal)
            || line.StartsWith("XF up ", StringComparison.Ordinal)) {
            // Parses the last word as done/count. For example, "XF got 12/40" records 12 of 40 for
            // the remote side. A malformed pair or a done above count is not recorded, but _seq is
            // still bumped.
            string[] pair = line.Substring(line.LastIndexOf(' ') + 1).Split('/');
            int done, count;
            if (pair.Length == 2 && int.TryParse(pair[0], out done) && int.TryParse(pair[1], out count)
                && done >= 0 && count >= done)
                Bump(false, done, count);
            Interlocked.Increment(ref _seq);
        } else if (line.StartsWith("XF done ", StringComparison.Ordinal)) {
            l.Done = true;
            _remoteSaidDone = true;
            Interlocked.Increment(ref _seq);
        } else if (line == "XF sent") {
            l.Sent = true;
        } else if (line.StartsWith("XF err args", StringComparison.Ordinal)) {
            l.ArgsBad = true;
            l.ArgsWhy = XferC.Ascii(line.Substring(11).Trim(), 40);
            SayRemote(line);
        } else if (line.StartsWith("XF err ", StringComparison.Ordinal)) {
            l.Err = true;
            // The first word after the prefix is the code. For example, "XF err locked x" gives
            // "locked", which Explain later turns into a message.
            l.ErrCode = XferC.Ascii(line.Substring(7).Split(' ')[0], 20);
            SayRemote(line);
        } else if (line == "XF end") {
            l.End = true;
            SayRemote(line);
        } else if (line == "XF wait-lock") {
            SayRemote(line + " — نسخةٌ أخرى تعمل على الملف نفسه هناك؛ ينتظر انتهاءها");
        }
    }

    /// <summary>خطأ الطرف الآخر وليس سطر المساعد: تذكرة مردودة أم نهاية جلسة.</summary>
    void OnRemoteErr(Launch l, string line) {
        // Reads ssh or server stderr, not helper output. Only the last four lines are kept, for
        // the crash report in Phase.
        if (line.Contains("invalid_ticket"))
            l.TicketBad = true;
        if (line.Contains("session_ended"))
            l.SessionEnded = true;
        lock (l.ErrTail) {
            l.ErrTail.Add(line);
            if (l.ErrTail.Count > 4)
                l.ErrTail.RemoveAt(0);
        }
    }

    /// <summary>
    /// هل يلزم تشغيل المرسل على الجهاز من جديد: لا بيان بعد، أو قطعٌ ناقصة.
    /// </summary>
    bool PullNeedsSender(IXferStore store, XferReceiver rcv) {
        // The remote sender is relaunched only while the store holds no "err" or "done" object and
        // either has no manifest "m" or the receiver still misses chunks. A listing error returns
        // false, so nothing is relaunched until the next check.
        if (_remoteSaidDone)
            return false;
        try {
            HashSet<string> names = new HashSet<string>(store.List(_ct), StringComparer.Ordinal);
            return !names.Contains("err") && !names.Contains("done")
                && (!names.Contains("m") || rcv.MissingFrom(names) > 0);
        } catch (Exception) {
            return false;
        }
    }

    /// <summary>
    /// جسّ المساعد على الجهاز بشكلٍ واحدٍ من أشكال القشر.
    /// </summary>
    internal static ProbeResult ProbeOnce(IRemoteRunner runner, string exe, int form, TimeSpan timeout,
        CancellationToken ct) {
        // A random nonce in hex. Success requires the exact reply "XF probe 1 <nonce>", which
        // proves the helper received this argument through this shell form.
        string token = XferC.Hex(Rand(16));
        ProbeResult r = new ProbeResult();
        using (RemoteProc rp = runner.Start(exe, "xfer-probe", XferArgs.EncodeProbe(token), form, delegate(string l) {
            lock (r.Out) {
                r.Out.Add(l);
            }
        }, delegate(string l) {
            lock (r.Err) {
                r.Err.Add(l);
            }
        })) {
            DateTime limit = DateTime.UtcNow + timeout;
            // Polls every 200 ms. On timeout or cancellation the process is killed, and Exit stays
            // at -1.
            while (!rp.Wait(TimeSpan.FromMilliseconds(200))) {
                if (ct.IsCancellationRequested || DateTime.UtcNow > limit) {
                    r.TimedOut = true;
                    rp.Kill();
                    break;
                }
            }
            if (!r.TimedOut)
                r.Exit = rp.ExitCode;
        }
        // Cancellation is raised only after the process has been disposed.
        ct.ThrowIfCancellationRequested();
        // Both lists are locked because the output callbacks may still be adding lines.
        lock (r.Out) lock (r.Err) {
            r.Ok = r.Out.Contains("XF probe 1 " + token);
            // A failed probe whose output contains the fixed name string is treated as an older
            // helper, which stops the run with OldAgentMsg.
            r.Old = !r.Ok && r.Out.Concat(r.Err).Any(l => l.Contains("Torromex Remote Support"));
        }
        return r;
    }

    /// <summary>جسّ المساعد على الجهاز ويعيد شكل القشر الناجح.</summary>
    internal int ProbeForm() {
        Probe();
        return _form;
    }

    /// <summary>
    /// Tries each shell form in turn and stops at the first that answers. It also stops once ssh
    /// exits with 255, its connection-failure code, since another form cannot help then. After
    /// that, session_ended ends with code 3, invalid_ticket rereads the config once, and exit 255
    /// is retried up to three times with backoff.
    /// </summary>
    void Probe() {
        int failures = 0;
        bool refreshed = false;
        ProbeResult last;
        for (;;) {
            last = null;
            try {
                for (int form = 0; form < Forms && (last == null || last.Exit != 255); form++) {
                    last = ProbeOnce(_runner, _o.Exe, form, _o.ProbeTimeout, _ct);
                    if (last.Ok) {
                        _form = form;
                        return;
                    }
                    if (last.Old)
                        throw new OperatorExit(1, OldAgentMsg);
                }
            } catch (OperationCanceledException) {
                throw new OperatorExit(1, CanceledMsg);
            } catch (Exception e) when (e is System.ComponentModel.Win32Exception
                    || e is IOException || e is InvalidOperationException) {
                throw new OperatorExit(1, "تعذّر تشغيل ssh هنا: " + XferC.Ascii(e.Message, 120));
            }
            string err = string.Join("\n", last.Err);
            if (err.Contains("session_ended"))
                throw new OperatorExit(3, EndedMsg);
            if (err.Contains("invalid_ticket")) {
                if (!refreshed && Reload()) {
                    refreshed = true;
                    continue;   // اللوحة أعادت كتابة الإعدادات بتذكرةٍ جديدة
                }
                throw new OperatorExit(3, TicketMsg);
            }
            foreach (string l in last.Err.Concat(last.Out).Take(4))
                SayRemote(l);
            if (last.Exit == 255 && failures < 3) {
                TimeSpan wait = Backoff(failures++);
                Say("تعذّر الوصول إلى الجهاز — يُعاد الجسّ بعد " + Secs(wait) + " ثانية");
                // Cancellation during the wait leaves the loop and ends with CanceledMsg.
                if (_ct.WaitHandle.WaitOne(wait)) {
                    break;
                }
                continue;
            }
            throw new OperatorExit(1, last.Exit == 255
                    ? "تعذّر الوصول إلى الجهاز عبر ssh"
                    : "المساعد على الجهاز لم يردّ على الجسّ — هل المنارة محدّثة هناك؟"
                    + " أو مرّر \u200E--exe\u200E بمساره على الجهاز");
        }
        throw new OperatorExit(1, CanceledMsg);
    }

    // ------- الحياة و التذكرة والمخرج --------

    XferGrant Mint(string xid) {
        bool mintRefreshed = false;
        int backoff = 0;
        for (;;) {
            XferGrant g;
            try {
                g = XferHttp.Start(_host.Url, _host.Sid, _host.Ticket, xid, _ct, 30000);
            } catch (OperationCanceledException) {
                throw new OperatorExit(1, CanceledMsg);
            } catch (XferStoreException e) {
                if (e.Kind == XferErrKind.Auth) {
                    if (!mintRefreshed && Reload()) {
                        mintRefreshed = true;
                        continue;
                    }
                    throw new OperatorExit(3, TicketMsg);
                }
                if (e.Kind == XferErrKind.Ended)
                    throw new OperatorExit(3, EndedMsg);
                if (e.Kind == XferErrKind.Bad)
                    throw new OperatorExit(1, "الخادم ردّ على بدء النقل بما لا يُفهم (" + e.Status + ")");
                TimeSpan wait = Backoff(backoff++);
                Say("الخادم لا يجيب الآن — يُعاد بعد " + Secs(wait) + " ثانية");
                if (_ct.WaitHandle.WaitOne(wait)) {
                    throw new OperatorExit(1, CanceledMsg);
                }
                continue;
            }
            Protect(g.Token);
            return g;
        }
    }

    /// <summary>أُعيد كتابة إعدادات «الدعم عن بعد» (تذكرة حملةٍ جديدة) والمضيف هو نفسه.</summary>
    bool Reload() {
        string text;
        try {
            text = File.ReadAllText(_config);
        } catch (Exception) {
            return false;
        }
        string why;
        XferHost now = XferHost.Parse(text, _host.Alias, out why);
        if (now == null || now.Sid != _host.Sid || now.Ticket == _host.Ticket)
            return false;
        Protect(now.Ticket);
        _host = now;
        return true;
    }

    /// <summary>تذكرةٌ جديدة لجلسةٍ قائمة.</summary>
    XferGrant Remint(string xid, HttpXferStore store) {
        // Example: the first renewal at _seq 500 records 500. If the next Auth arrives while _seq
        // is still 500, the run stops instead of looping on tokens. The new token is written into
        // the existing store object.
        long seq = Interlocked.Read(ref _seq);
        if (seq == _seqAtRemint)
            throw new OperatorExit(3, TicketMsg);   // لا تقدّم منذ آخر تجديد
        _seqAtRemint = seq;
        Say("انتهى توكن النقل — يُسكّ غيره من التذكرة ويُعاد تشغيل الطرفين");
        XferGrant g = Mint(xid);
        store.Token = g.Token;
        return g;
    }

    void ClearStaleErr(IXferStore store) {
        // Any failure other than cancellation is ignored here.
        try {
            if (store.List(_ct).Contains("err"))
                store.DeleteAll(_ct);
        } catch (OperationCanceledException) {
            throw;
        } catch (Exception) {
            // تعذّر الحذف — ستُحذف مع إغلاق الجلسة
        }
    }

    void DeleteAll(IXferStore store) {
        // Up to three tries, 500 ms apart. Cancellation ends the attempts silently.
        for (int i = 0; i < 3; i++) {
            try {
                store.DeleteAll(_ct);
                return;
            } catch (OperationCanceledException) {
                return;
            } catch (Exception) {
                if (_ct.WaitHandle.WaitOne(500))
                    return;
            }
        }
        Say("تعذّر حذف القطع من المخزن الآن — تُمحى وحدها مع إغلاق الجلسة أو بعد يوم");
    }

    /// <summary>
    /// The "done" object is opened with the key, the transfer id and its name. Null is returned
    /// when it is absent, does not parse, or the store fails three times.
    /// </summary>
    string ReadDone(IXferStore store, byte[] key, string xid) {
        for (int i = 0; i < 3; i++) {
            try {
                byte[] raw = store.Get("done", _ct);
                string sha;
                long bytes;
                return XferSignal.ParseDone(raw == null ? null : XferBlob.Open(key, xid, "done", raw),
                    out sha, out bytes) ? sha : null;
            } catch (XferStoreException) {
                if (_ct.WaitHandle.WaitOne(500))
                    return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Used only for the best-effort "need" signal, where any failure is ignored.
    /// </summary>
    static void Best(Action a) {
        try {
            a();
        } catch (Exception) {
        }
    }

    // ------- وسائل مشتركة --------

    static string FullLocal(string p) {
        try {
            return Path.GetFullPath(p);
        } catch (Exception) {
            throw new OperatorExit(2, "المسار المحلي غير صالح: " + p);
        }
    }

    static void RemoteOk(string remote) {
        // Only drive-letter absolute paths are accepted; network paths are refused with code 2.
        if (!XferArgs.AbsolutePath(remote))
            throw new OperatorExit(2, "المسار على الجهاز مطلقٌ بحرف القرص (X:\\…) واسم ملف — لا مسارات شبكة");
    }

    static string Extra(XferState st, string k) {
        object v;
        return st != null && st.Extra.TryGetValue(k, out v) ? v as string : null;
    }

    /// <summary>
    /// RelaunchBase doubled once per failure, at most 20 times, and capped at RelaunchCap. For
    /// example, with a 1 s base and a 30 s cap the waits are 1, 2, 4, 8, 16, 30, 30 seconds.
    /// </summary>
    TimeSpan Backoff(int failures) {
        return TimeSpan.FromTicks(Math.Min(_o.RelaunchCap.Ticks,
            _o.RelaunchBase.Ticks << Math.Min(failures, 20)));
    }

    static long Unix() {
        return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }

    static byte[] Rand(int n) {
        byte[] b = new byte[n];
        using (System.Security.Cryptography.RandomNumberGenerator r = System.Security.Cryptography.RandomNumberGenerator.Create())
            r.GetBytes(b);
        return b;
    }

    static byte[] NewKey() {
        // Sixty-four bytes, the exact length LoadPush and the pull resume check require.
        return Rand(64);
    }

    /// <summary>رقمٌ بصيغةٍ ثابتة لا تتبع إعدادات النظام.</summary>
    static string Secs(TimeSpan t) {
        // Below 10 seconds one optional decimal is shown ("2.5", "3"); otherwise whole seconds.
        return t.TotalSeconds.ToString(t.TotalSeconds < 10 ? "0.#" : "0", System.Globalization.CultureInfo.InvariantCulture);
    }

    static string Mb(long bytes) {
        // Binary megabytes of 1048576 bytes, one decimal, invariant culture.
        return (bytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " م.ب";
    }

    /// <summary>
    /// سرعة الخطّ: سرعة الأصل بنسبة ما مرّ على الخطّ إلى الأصل.
    /// </summary>
    internal static string LineRate(double rate, long plain, long wire, double per) {
        // Scales the content rate by the ratio of bytes on the line to content bytes. Example: 2
        // MB/s content with 10 MB plain and 5 MB on the line gives 1 MB/s. Returns null until at
        // least one chunk's worth of content has passed.
        if (plain <= 0 || plain < per)
            return null;
        return "الخطّ " + Mb((long)(rate * wire / plain)) + "/ث";
    }

    static string Dur(double secs, bool precise = false) {
        secs = Math.Max(0, secs);
        // 59.5 seconds and above go to the clock format, because rounding would otherwise print
        // "60 seconds". For example, 3725 becomes "1:02:05" hours.
        if (secs < 59.5)
            return (precise ? secs.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                    : Math.Round(secs).ToString(System.Globalization.CultureInfo.InvariantCulture))
                + " ثانية";
        TimeSpan t = TimeSpan.FromSeconds(Math.Round(secs));
        return t.TotalHours >= 1
            ? ((int)t.TotalHours) + ":" + t.ToString("mm\\:ss", System.Globalization.CultureInfo.InvariantCulture) + " ساعة"
            : t.ToString("m\\:ss", System.Globalization.CultureInfo.InvariantCulture) + " دقيقة";
    }

    /// <summary>مفتاح حالة النقل: الجلسة والملف المحلي والمسار البعيد.</summary>
    internal static string StateKey(string sid, string full, string remote) {
        // SHA-256 of the session id, the lowercased full local path and the lowercased remote
        // path, joined with "|" and kept to 16 hex characters. Paths that differ only in case
        // therefore share one state file.
        using (SHA256 h = SHA256.Create()) {
            return XferC.Hex(h.ComputeHash(
                new UTF8Encoding(false).GetBytes(sid + "|" + full.ToLowerInvariant() + "|" + remote.ToLowerInvariant())))
                .Substring(0, 16);
        }
    }

    /// <summary>
    /// A missing file, read error, parse failure or version other than 1 returns null, which starts
    /// a fresh transfer.
    /// </summary>
    static PushState LoadPush(string path) {
        byte[] raw;
        try {
            if (!File.Exists(path))
                return null;
            raw = File.ReadAllBytes(path);
        } catch (Exception) {
            return null;
        }
        Dictionary<string, object> o = XferC.ObjOf(raw);
        if (o == null || Json.Num(o, "v") != 1)
            return null;
        PushState p = new PushState {
            Sid = Json.Str(o, "sid"),
            Xid = Json.Str(o, "xid"),
            Token = Json.Str(o, "token"),
            Sha = Json.Str(o, "sha"),
            Exp = Json.Num(o, "exp") ?? 0,
            Key = XferC.FromB64Url(Json.Str(o, "key") ?? ""),
        };
        return p.Sid != null && XferC.HexId.IsMatch(p.Sid) && p.Xid != null && XferC.HexId.IsMatch(p.Xid)
            && p.Token != null && XferC.TokenRe.IsMatch(p.Token) && p.Key != null && p.Key.Length == 64
            && XferManifest.IsSha(p.Sha) ? p : null;
    }

    void SavePush(string path, XferGrant g, byte[] key, string sha) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Written through WriteAtomic. A failure only prints a warning and the transfer
            // continues without resume state.
            XferIo.WriteAtomic(path, XferC.Utf8(new Dictionary<string, object> {
                { "v", 1 }, { "sid", _host.Sid }, { "xid", g.Xid }, { "key", XferC.B64Url(key) },
                { "token", g.Token }, { "exp", g.Exp }, { "sha", sha },
            }));
        } catch (Exception) {
            Say("تنبيه: تعذّر حفظ حالة الدفع — النقل يكمل، لكن إعادته بعد انقطاعٍ تبدأ نقلاً جديداً");
        }
    }

    /// <summary>عدّ قطع أحد الطرفين: محرّكنا هنا (local) أو سطور «XF got|up» من الجهاز.</summary>
    void Bump(bool local, int done, int count) {
        lock (_countGate) {
            if (local) {
                _localDone = done;
                _localCount = count;
            } else {
                _remoteDone = done;
                _remoteCount = count;
            }
        }
    }

    /// <summary>
    /// سطر التقدّم: العدّادان والنسبة والسرعة والباقي.
    /// </summary>
    void Meter() {
        DateTime now = DateTime.UtcNow;
        int done, count, doneR, countR;
        lock (_countGate) {
            done = _localDone; count = _localCount; doneR = _remoteDone; countR = _remoteCount;
        }
        // When both sides report the same chunk count, the sending side's number is raised to the
        // receiving side's, since every received chunk was sent. Example for a push: 40 chunks on
        // each side, 30 uploaded and 32 received shows 32 uploaded and 80 percent.
        if (count == countR && count > 0) {
            if (_pushing && doneR > done)
                done = doneR;
            if (!_pushing && done > doneR)
                doneR = done;
        }
        int mineAdj = _pushing ? doneR : done;    // المنجَز عند الطرف المستقبِل
        int countAdj = _pushing ? countR : count;
        long size = _pushing
            ? Interlocked.Read(ref _size)
            : (_rcv != null && _rcv.Manifest != null ? _rcv.Manifest.Size : 0);
        List<string> parts = new List<string>();
        if (_pushing) {
            if (count > 0)
                parts.Add("رُفع " + done + "/" + count);
            if (countR > 0)
                parts.Add("وصل الجهاز " + doneR + "/" + countR);
        } else {
            if (countR > 0)
                parts.Add("رفع الجهاز " + doneR + "/" + countR);
            if (count > 0)
                parts.Add("وصل " + done + "/" + count);
        }
        if (countAdj > 0) {
            parts.Add((mineAdj * 100 / countAdj) + "٪");
            if (_rateAt == null) {
                _rateAt = now;
                _rateFrom = mineAdj;
            }
            double span = (now - _rateAt.Value).TotalSeconds;
            // The rate is the chunks gained since _rateAt times the average bytes per chunk,
            // divided by the seconds elapsed. Example: 400 MB in 40 chunks is 10 MB per chunk, so
            // 8 chunks in 4 s is 20 MB/s, and 8 chunks left means about 4 s remaining.
            if (span >= 1 && mineAdj > _rateFrom && size > 0) {
                double pp = (double)size / countAdj;
                double rate = (mineAdj - _rateFrom) * pp / span;
                long plain = _plainBase + Interlocked.Read(ref _plain);
                long wire = _wireBase + Interlocked.Read(ref _wire);
                parts.Add("الأصل " + Mb((long)rate) + "/ث");
                string pipe = LineRate(rate, plain, wire, pp);
                if (pipe != null)
                    parts.Add(pipe);
                double remain = (countAdj - mineAdj) * pp / rate;
                parts.Add(remain < 1 ? "الباقي أقلّ من ثانية" : "الباقي نحو " + Dur(remain, false));
            }
        }
        Say("التقدّم: " + (parts.Count == 0 ? "يبدأ…" : string.Join(" · ", parts)));
    }

    /// <summary>حالة إطلاقةٍ واحدة للطرف البعيد.</summary>
    sealed class Launch {
        public volatile bool Done;
        public volatile bool Sent;
        public volatile bool Err;
        public volatile bool End;
        public volatile bool ArgsBad;
        public volatile bool TicketBad;    // التذكرة ردّها الطرف الآخر: تجديدٌ لا خطأ
        public volatile bool SessionEnded; // الجلسة انتهت
        public string ErrCode = "io";
        public string ArgsWhy = "-";
        public readonly List<string> ErrTail = new List<string>();
    }

    /// <summary>ردّ الجسّ من الطرف البعيد.</summary>
    internal sealed class ProbeResult {
        public bool Ok;
        public bool Old;
        public bool TimedOut;
        public int Exit = -1;
        public readonly List<string> Out = new List<string>();
        public readonly List<string> Err = new List<string>();
    }
}
}
