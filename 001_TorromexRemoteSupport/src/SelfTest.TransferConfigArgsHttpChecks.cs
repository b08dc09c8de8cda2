/*
 * Self-tests for the transfer feature, each reporting through Check(name, passed, detail).
 * PlantWitness probes a copied helper through every available shell, using a directory name with a
 * space and a parenthesis, and confirms that a planted command file never runs. XferConfigChecks
 * feeds BuildConfig text to XferHost.Parse and to XferOperator.Command. XferArgsChecks round-trips
 * XferArgs through Encode/Decode, and each rejected field must come back with its own reason code.
 * XferHttpChecks drives HttpXferStore against a local FakeXferHttp and maps forced HTTP statuses
 * through KindOfCall.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Torromex.RemoteSupport {
  static partial class SelfTest {
    /// <summary>
    /// Every probe and the PowerShell process wait are bounded by t. Everything is created under
    /// one temp root, which the finally block removes.
    /// </summary>
    private static void PlantWitness(string copy, TimeSpan t, CancellationToken ct) {
      // The planted x.cmd sits directly in root, so the split at the space in "x y" is the only
      // thing that could reach it. The first check therefore also requires root itself to contain
      // no space.
      string root = Path.Combine(Path.GetTempPath(), "almq-" + NewXid().Substring(0, 8));
      // File.Copy does not overwrite, so each subdirectory name can be placed only once per root.
      string Place(string sub) {
        string dir = Path.Combine(root, sub);
        Directory.CreateDirectory(dir);
        string exe = Path.Combine(dir, Path.GetFileName(copy));
        File.Copy(copy, exe);
        if (File.Exists(copy + ".config")) File.Copy(copy + ".config", exe + ".config");
        return exe;
      }
      try {
        string helper = Place("x y");
        // This path is never created, so probing it tests that an absent helper also does not fall
        // through to x.cmd.
        string missing = Path.Combine(root, "x y", "missing.exe");
        string ran = Path.Combine(root, "ran.txt");
        // If x.cmd runs, it writes ran.txt. The existence of that file is the witness that a shell
        // split the path.
        File.WriteAllText(Path.Combine(root, "x.cmd"), "@echo ran>\"" + ran + "\"\r\n");
        bool hasPs = File.Exists(PsExe);
        // The two PowerShell shells are tested only when PsExe exists, and the expected answer
        // string changes to match.
        Shell[] shells = hasPs
          ? new[] { Shell.CmdVerbatim, Shell.CmdWrapped, Shell.PsEscaped, Shell.PsVerbatim }
          : new[] { Shell.CmdVerbatim, Shell.CmdWrapped };
        var planted = new List<string>();
        var answers = new List<string>();
        foreach (Shell shell in shells) {
          string okForms = "";
          for (int form = 0; form < 3; form++) {
            foreach (string target in new[] { helper, missing }) {
              // Each probe runs under a fresh ShellRunner. The form index 0..2 chooses how
              // ProbeOnce phrases the remote command.
              XferOperator.ProbeResult res = XferOperator.ProbeOnce(new ShellRunner(shell), target, form, t, ct);
              string tag = shell + "/" + form + "/" + (target == helper ? "helper" : "missing");
              // The witness is deleted after every probe so the next combination starts clean. The
              // tag records which shell/form/target ran it.
              if (File.Exists(ran)) { planted.Add(tag); File.Delete(ran); }
              if (res.TimedOut) planted.Add(tag + "/timeout");
              // An Ok answer for the missing target is unexpected, so it is recorded as a failure
              // tagged "/ok?".
              if (res.Ok) {
                // This collects the digits of the forms that answered. For example, forms 0 and 2
                // succeeding give "CmdVerbatim=02".
                if (target == helper) okForms += form.ToString();
                else planted.Add(tag + "/ok?");
              }
            }
          }
          answers.Add(shell + "=" + okForms);
        }
        // The cmd shells must answer on forms 0 and 2, PsEscaped only on 0, and PsVerbatim only on
        // 1.
        string expected = hasPs ? "CmdVerbatim=02 CmdWrapped=02 PsEscaped=0 PsVerbatim=1" : "CmdVerbatim=02 CmdWrapped=02";
        Check("★ \u200Eif exist\u200E قبل المساعد: ملفٌّ مزروع باسم أوّل قطعةٍ من المسار لا يُشغَّل أبداً — في الصدف الأربع وبالصيغ الثلاث، والمساعد موجودٌ أو غائب — والموجود يجيب بما يُتوقّع",
          root.IndexOf(' ') < 0 && planted.Count == 0 && string.Join(" ", answers) == expected,
          "شُغِّل: [" + string.Join(" ", planted) + "] يجيب: " + string.Join(" ", answers));
        // The parenthesis demonstration needs PowerShell, so without it the method ends after the
        // first check.
        if (!hasPs) return;

        string bracketed = Place("x y (q)");
        string pathDir = Path.Combine(root, "pathdir");
        Directory.CreateDirectory(pathDir);
        string ranQ = Path.Combine(root, "ranq.txt");
        // q.cmd is reachable only through the PATH that is prepended below. Its output file shows
        // whether "(q)" was executed as a command.
        File.WriteAllText(Path.Combine(pathDir, "q.cmd"), "@echo ran>\"" + ranQ + "\"\r\n");
        // The text from RemoteCommand for the bracketed path, with form 0, is run verbatim by
        // PowerShell -c.
        var psi = new ProcessStartInfo(PsExe, "-NoProfile -c " + XferOperator.RemoteCommand(bracketed, "xfer-probe", XferArgs.EncodeProbe(NewXid()), 0)) {
          UseShellExecute = false, CreateNoWindow = true,
          RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
          EnvironmentVariables = { ["PATH"] = pathDir + ";" + Environment.GetEnvironmentVariable("PATH") }
        };
        bool exited;
        using (var proc = Process.Start(psi)) {
          // Closing stdin keeps the child from waiting for input. Both output streams are drained
          // without awaiting so a full pipe cannot block it.
          proc.StandardInput.Close();
          proc.StandardOutput.ReadToEndAsync();
          proc.StandardError.ReadToEndAsync();
          // If the wait times out, the process is killed. An InvalidOperationException from a
          // process that has already exited is ignored.
          exited = proc.WaitForExit((int)t.TotalMilliseconds);
          if (!exited) {
            try { proc.Kill(); } catch (InvalidOperationException) { }
          }
        }
        // This passes only if the process exited, q.cmd really ran, and ExeOk rejects the
        // bracketed path.
        Check("شاهد رفض القوسين: PowerShell بسطرٍ حرفيّ يُسقط علامتَي التنصيص فيشغّل \u200E(q)\u200E من المسار أمراً من PATH (ملفٌّ مزروع q.cmd) — لذلك لا يقبل ExeOk القوسين",
          exited && File.Exists(ranQ) && !XferOperator.ExeOk(bracketed),
          exited ? (File.Exists(ranQ) ? "شُغِّل" : "لم يُشغَّل") : "انتظر");
      } finally {
        // Cleanup is best effort, and any failure to delete is swallowed.
        try { Directory.Delete(root, true); } catch { }
      }
    }

    private static void XferConfigChecks() {
      // Returns true when any character is in the Arabic block U+0600–U+06FF. It is used to assert
      // that error reasons are Arabic.
      bool Arabic(string s) => s != null && s.Any(ch => ch >= '\u0600' && ch <= '\u06FF');

      string sid = NewXid();
      // A second id whose first character is forced to 'f', used to show each host reads only its
      // own block.
      string sid2 = "f" + NewXid().Substring(1);
      string ticket = NewTicket();
      string ticket2 = NewTicket();
      // Aliases are "alm-" plus the first 8 characters of the sid.
      string alias = "alm-" + sid.Substring(0, 8);
      // The URL is given with a trailing slash, yet host.Url is expected without it.
      string config = BuildConfig("https://admin.helpdesk-portal.example/", new[] { sid, ticket, sid2, ticket2 });
      string why, ignored;
      XferHost host = XferHost.Parse(config, alias, out why);
      XferHost host2 = XferHost.Parse(config, "alm-" + sid2.Substring(0, 8), out ignored);
      Check("★ نصٌّ بصيغة RemoteSupportSsh.Build ⇒ sid والتذكرة والعنوان لكل مضيفٍ من كتلته وحدها",
        host != null && host.Sid == sid && host.Ticket == ticket && host.Url == "https://admin.helpdesk-portal.example" && host.Alias == alias
          && host2 != null && host2.Sid == sid2 && host2.Ticket == ticket2, why);

      string unknownWhy;
      // This flips the first character between '0' and '1'. The alias then matches neither sid,
      // nor sid2, which starts with 'f'.
      XferHost unknown = XferHost.Parse(config, "alm-" + (sid[0] == '0' ? "1" : "0") + sid.Substring(1, 7), out unknownWhy);
      Check("★ مضيفٌ مجهول ⇒ null وسببٌ عربي", unknown == null && Arabic(unknownWhy), unknownWhy);

      string lanWhy;
      XferHost lan = XferHost.Parse(config, "lan-192-168-1-20", out lanWhy);
      // The lan reason must mention scp, and its exact text is reused in the Command check below.
      Check("★ مضيف lan-* ⇒ null ورسالةٌ عربية (scp يكفي الشبكة المحلية)", lan == null && Arabic(lanWhy) && lanWhy.Contains("scp"), lanWhy);

      // A URL that merely starts with the configured host must not match.
      Check("عنوانٌ غريب في ProxyCommand ⇒ null",
        XferHost.Parse(config.Replace("https://admin.helpdesk-portal.example", "https://admin.helpdesk-portal.example.evil.example"), alias, out ignored) == null, null);

      // Drops every line containing "--sid <sid>" and normalises CRLF. Parse must then fail rather
      // than take the following host's line.
      string noProxy = string.Join("\r\n", config.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => !l.Contains("--sid " + sid)));
      string noProxyWhy;
      Check("مضيفٌ بلا ProxyCommand ⇒ null (لا يُستعار سطر مضيفٍ بعده)", XferHost.Parse(noProxy, alias, out noProxyWhy) == null && Arabic(noProxyWhy), noProxyWhy);

      // An alias with a ninth character is rejected, and so is a null alias.
      Check("اسمٌ بغير صيغة alm-xxxxxxxx ⇒ null",
        XferHost.Parse(config, "alm-" + sid.Substring(0, 8) + "x", out ignored) == null && XferHost.Parse(config, null, out ignored) == null, null);

      var lines = new List<string>();
      string cfgPath = XPath("cfg14");
      File.WriteAllText(cfgPath, config);
      // Output lines are captured in a list so the check can prove exactly one message per
      // command.
      var opts = new XferOperatorOptions { Out = l => lines.Add(l), Runner = new ShellRunner(Shell.CmdVerbatim), StateDir = XPath("st14") };
      // The lan alias must exit with 2 and the unknown alias with 1. The first captured line must
      // equal the lanWhy returned by Parse.
      int lanCode = XferOperator.Command("push", SelfExe, "C:\\x\\y.bin", false, "lan-192-168-1-20", cfgPath, opts, CancellationToken.None);
      int unknownCode = XferOperator.Command("pull", "C:\\x\\y.bin", XPath("y"), false, "alm-ffffffff", cfgPath, opts, CancellationToken.None);
      Check("الأمر نفسه: lan ⇒ الخروج 2 برسالته، والمجهول ⇒ الخروج 1 برسالته (ولا شيء يُشغَّل)",
        lanCode == 2 && unknownCode == 1 && lines.Count == 2 && lines[0] == lanWhy && Arabic(lines[1]),
        lanCode + " " + unknownCode + " " + string.Join(" | ", lines));
    }

    private static void XferArgsChecks() {
      // The token is FarTicket followed by 43 base64url characters of a fresh key.
      string token = FarTicket + XferC.B64Url(NewKey()).Substring(0, 43);
      // Builds a valid argument set, with a new Sid, Xid and Key on every call.
      XferArgs Good() => new XferArgs {
        Url = "https://admin.helpdesk-portal.example", Sid = NewXid(), Xid = NewXid(), Token = token, Key = NewKey(),
        Path = "C:\\data\\x.bak", Replace = true, Chunk = 1048576, Parallel = 4
      };
      // Applies one change to a valid set and round-trips it. Returns Decode's reason code when
      // rejected, or null when accepted.
      string Rejected(Action<XferArgs> change) {
        XferArgs bad = Good();
        change(bad);
        string reason;
        return XferArgs.Decode(bad.Encode(), out reason) == null ? reason : null;
      }

      XferArgs good = Good();
      string why;
      XferArgs back = XferArgs.Decode(good.Encode(), out why);
      Check("★ الذهاب والإياب: كل الحقول كما هي",
        back != null && back.Url == good.Url && back.Sid == good.Sid && back.Xid == good.Xid && back.Token == good.Token
          && back.Key.SequenceEqual(good.Key) && back.Path == good.Path && back.Replace && back.Chunk == good.Chunk && back.Parallel == 4, why);

      // Keeps only the URLs not rejected with "url", so an empty list means every one was refused
      // with that code. Leftovers become the detail text.
      List<string> urls = new[] {
        "https://evil.example", "https://admin.helpdesk-portal.example.evil.example", "http://admin.helpdesk-portal.example",
        "https://admin.helpdesk-portal.example/x", "http://127.0.0.1.evil.example:8787", "http://user@127.0.0.1:8787",
        "https://127.0.0.1:8787", "http://localhost:8787", "ftp://127.0.0.1/", "", null
      }.Where(u => Rejected(a => a.Url = u) != "url").ToList();
      Check("★ العنوان الغريب يُرفض (url)، وhttp على 127.0.0.1 وحده يُقبل للحارس",
        urls.Count == 0 && Rejected(a => a.Url = "http://127.0.0.1:8787") == null, string.Join(" ‖ ", urls));

      // A trailing newline in sid, an uppercase xid, a token one character short and a 63-byte key
      // are each refused with their own code.
      Check("★ sid وxid والتوكن والمفتاح الخاطئة تُرفض كلٌّ برمزه (ومنها سطرٌ جديدٌ في آخر sid)",
        Rejected(a => a.Sid = "ABC") == "sid"
          && Rejected(a => a.Sid = NewXid() + "\n") == "sid"
          && Rejected(a => a.Xid = NewXid().ToUpperInvariant()) == "xid"
          && Rejected(a => a.Token = "123.abc") == "token"
          && Rejected(a => a.Token = token.Substring(0, token.Length - 1)) == "token"
          && Rejected(a => a.Key = new byte[63]) == "key"
          && Rejected(a => a.Key = null) == "key", null);

      // Same filter for paths. The last entry uses an Arabic-Indic digit in place of a drive
      // letter.
      List<string> paths = new[] {
        "data\\x.bak", "x.bak", "\\\\server\\share\\x.bak", "\\\\?\\C:\\x.bak", "\\\\.\\C:\\x.bak", "C:x.bak", "C:\\", "C:\\data\\",
        "C:\\a\\b.txt:stream", "/c/data/x", "C:\\a\"b", "C:\\a\\*.bak", "", null, "١:\\x.bak"
      }.Where(p => Rejected(a => a.Path = p) != "path").ToList();
      Check("★ المسار: النسبي وUNC و\u200E\\\\?\\\u200E و\u200E\\\\.\\\u200E والتيّار البديل والمجلّد بلا اسم ملفّ تُرفض (path)", paths.Count == 0, string.Join(" ‖ ", paths));
      Check("★ المسار بحرف القرص يُقبل (بشرطةٍ خلفية أو أمامية، وبمسافة)",
        new[] { "C:\\data\\x.bak", "D:/data/x.bak", "c:\\Program Files\\x y\\z.bin" }.All(p => Rejected(a => a.Path = p) == null), null);

      // Encode cannot produce a string in "r", so the decoded map is edited by hand. Decode must
      // then reject it with "replace".
      Dictionary<string, object> raw = XferC.ObjOf(XferC.FromB64Url(Good().Encode()));
      raw["r"] = "yes";
      string replaceWhy;
      // These values sit just outside what Good uses successfully: chunk 65535 and 8388609,
      // parallel 0 and 9.
      Check("القطعة والتوازي والاستبدال بحدودها",
        Rejected(a => a.Chunk = 65535) == "chunk"
          && Rejected(a => a.Chunk = 8388609) == "chunk"
          && Rejected(a => a.Parallel = 0) == "parallel"
          && Rejected(a => a.Parallel = 9) == "parallel"
          && XferArgs.Decode(XferC.B64Url(XferC.Utf8(raw)), out replaceWhy) == null && replaceWhy == "replace", null);

      string nonce = NewXid();
      // DecodeProbe rejects a nonce in the wrong shape ("zz"), non-base64url text ("!!") and null.
      Check("وسيط الجسّ: \u200E{\"n\":nonce}\u200E يعود، وغيره يُرفض",
        XferArgs.DecodeProbe(XferArgs.EncodeProbe(nonce)) == nonce && XferArgs.DecodeProbe(XferArgs.EncodeProbe("zz")) == null
          && XferArgs.DecodeProbe("!!") == null && XferArgs.DecodeProbe(null) == null, null);

      XferArgs evil = Good();
      evil.Url = "https://evil.example";
      // Runs the helper executable itself. Each bad invocation must exit with 2 and print exactly
      // one line "XF err args <reason>".
      SelfRun send = RunSelf(SelfExe, "xfer-send " + evil.Encode());
      SelfRun probe = RunSelf(SelfExe, "xfer-probe " + XferArgs.EncodeProbe("x"));
      // xfer-recv with no further argument is expected to fail with reason "size".
      SelfRun recv = RunSelf(SelfExe, "xfer-recv");
      Check("★ المساعد نفسه: وسيطٌ مرفوض ⇒ \u200EXF err args <سبب>\u200E والخروج 2 بلا شيءٍ غيره",
        send.Code == 2 && send.Lines.SequenceEqual(new[] { "XF err args url" })
          && probe.Code == 2 && probe.Lines.SequenceEqual(new[] { "XF err args probe" })
          && recv.Code == 2 && recv.Lines.SequenceEqual(new[] { "XF err args size" }),
        send?.ToString() + " " + probe?.ToString() + " " + recv?.ToString());
    }

    /// <summary>
    /// Returns null on success, or the Kind of an XferStoreException. Any other exception
    /// propagates to the caller.
    /// </summary>
    private static XferErrKind? KindOfCall(Action call) {
      try {
        call();
        return null;
      } catch (XferStoreException e) {
        return e.Kind;
      }
    }

    private static void XferHttpChecks() {
      FakeXferHttp fake;
      // If the listener cannot start, one failed check is recorded and the remaining HTTP checks
      // are skipped.
      try {
        fake = new FakeXferHttp();
      } catch (System.Net.HttpListenerException e) {
        Check("HttpListener على 127.0.0.1 يبدأ", false, e.Message);
        return;
      }
      using (fake) {
        string sid = NewXid();
        string xid = NewXid();
        // The tail is 43 base64url characters: 20 'A', "-_", then 21 'z'.
        string token = "1796216015." + new string('A', 20) + "-_" + new string('z', 21);
        var store = new HttpXferStore(fake.Base, sid, xid, token);
        CancellationToken ct = CancellationToken.None;
        // 5242880 bytes is 5 × 1048576. The seed 5 makes the content reproducible.
        byte[] body = new byte[5242880];
        new Random(5).NextBytes(body);
        store.Put("0", body, ct);
        string last;
        // Seen is filled by the listener side, so it is read under its lock. The last entry is the
        // request just made.
        lock (fake.Seen) last = fake.Seen.LastOrDefault();
        // The sid and bearer token must travel in headers, while the path carries only the xid and
        // object name.
        Check("★ PUT: المسار والترويستان وcontent-length صحيحة، ولا سرّ في العنوان",
          last == "PUT /api/support/xfer/" + xid + "/0 sid=" + sid + " auth=Bearer " + token + " len=" + body.Length + " body=" + body.Length, last);

        // The server copy, the fetched copy and the original are compared by SHA256Managed hash.
        byte[] onServer = fake.Obj(xid, "0");
        byte[] fetched = store.Get("0", ct);
        Check("★ جسمٌ من 5 م.ب يذهب ويعود كما هو (بصمة SHA256Managed)",
          onServer != null && fetched != null && ShaManaged(onServer, 0, onServer.Length) == ShaManaged(body, 0, body.Length)
            && ShaManaged(fetched, 0, fetched.Length) == ShaManaged(body, 0, body.Length), null);

        store.Put("m", new byte[] { 1, 2, 3 }, ct);
        List<string> names = store.List(ct);
        lock (fake.Seen) last = fake.Seen.LastOrDefault();
        Check("السرد: GET \u200E/api/support/xfer/<xid>\u200E يعيد الأسماء",
          names.OrderBy(n => n).SequenceEqual(new[] { "0", "m" }) && last.StartsWith("GET /api/support/xfer/" + xid + " sid="), last);

        // A missing object returns null rather than throwing.
        Check("★ 404 ⇒ null", store.Get("7", ct) == null, null);

        // Force makes the fake answer object "9" with the given status. Each assignment replaces
        // the previous one.
        fake.Force["9"] = 401;
        XferErrKind? k401 = KindOfCall(() => store.Get("9", ct));
        fake.Force["9"] = 403;
        XferErrKind? k403 = KindOfCall(() => store.Put("9", new byte[] { 1 }, ct));
        fake.Force["9"] = 410;
        XferErrKind? k410 = KindOfCall(() => store.Get("9", ct));
        fake.Force["9"] = 500;
        XferErrKind? k500 = KindOfCall(() => store.Get("9", ct));
        fake.Force["9"] = 503;
        XferErrKind? k503 = KindOfCall(() => store.Delete("9", ct));
        fake.Force["9"] = 429;
        XferErrKind? k429 = KindOfCall(() => store.Get("9", ct));
        fake.Force["9"] = 400;
        XferErrKind? k400 = KindOfCall(() => store.Get("9", ct));
        Check("★ 401/403 ⇒ Auth، و410 ⇒ Ended، و500/503/429 ⇒ Retry، و400 ⇒ Bad",
          k401 == XferErrKind.Auth && k403 == XferErrKind.Auth && k410 == XferErrKind.Ended
            && k500 == XferErrKind.Retry && k503 == XferErrKind.Retry && k429 == XferErrKind.Retry && k400 == XferErrKind.Bad,
          string.Format("{0} {1} {2} {3} {4} {5} {6}", k401, k403, k410, k500, k503, k429, k400));
        // Cleared so later requests reach normal handling again.
        fake.Force.Clear();

        // Nothing is expected to listen on loopback port 1, so the connection failure must
        // classify as Retry.
        var dead = new HttpXferStore("http://127.0.0.1:1", sid, xid, token);
        Check("لا خادم (الشبكة) ⇒ Retry", KindOfCall(() => dead.List(ct)) == XferErrKind.Retry, null);

        // Any exception type is caught here because only its message matters: it must leak neither
        // the token nor the base URL.
        Exception failure = null;
        fake.Force["9"] = 401;
        try {
          store.Get("9", ct);
        } catch (Exception e) {
          failure = e;
        }
        fake.Force.Clear();
        Check("رسالة الخطأ بلا توكن ولا عنوان",
          failure != null && !failure.Message.Contains(token) && !failure.Message.Contains(fake.Base), failure != null ? failure.Message : null);

        store.Delete("m", ct);
        // After deleting "m", only the 5 MB object "0" should remain.
        Check("DELETE لاسمٍ يمحوه", store.List(ct).SequenceEqual(new[] { "0" }), null);
        store.DeleteAll(ct);
        bool sawDeleteAll;
        // DeleteAll must issue DELETE on the xid collection path, not per object, and leave an
        // empty listing.
        lock (fake.Seen) sawDeleteAll = fake.Seen.Any(l => l.StartsWith("DELETE /api/support/xfer/" + xid + " sid="));
        Check("DELETE \u200E/api/support/xfer/<xid>\u200E يمحو الكلّ", store.List(ct).Count == 0 && sawDeleteAll, null);

        // 1048653 bytes is 77 bytes more than 1 MiB.
        string src = MakeFile("http.bin", 1048653, 101);
        byte[] key = NewKey();
        // A fresh xid keeps this transfer from seeing objects left by the earlier checks.
        string xid2 = NewXid();
        var store2 = new HttpXferStore(fake.Base, sid, xid2, token);
        string dest = XPath("http.out");
        // Both sides share one 60-second cancellation.
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60))) {
          // The receiver starts in the background before the sender runs synchronously.
          // recv.Result then waits for the receiver to finish.
          Task<XferResult> recv = Task.Run(() => new XferReceiver(store2, key, xid2, dest, false, XOpts(null)).Run(cts.Token));
          XferResult sent = new XferSender(store2, key, xid2, src, XOpts(null), null).Run(cts.Token);
          XferResult got = recv.Result;
          // Passes when the sender reports Ok, the receiver reaches Done, and the output file
          // hashes the same as the source.
          Check("المرسِل والمستلم عبر HttpXferStore ⇒ الهدف مطابق",
            sent.Ok && got.Outcome == XferOutcome.Done && ShaManaged(dest) == ShaManaged(src),
            sent?.ToString() + " / " + got?.ToString());
        }
      }
    }
  }
}
