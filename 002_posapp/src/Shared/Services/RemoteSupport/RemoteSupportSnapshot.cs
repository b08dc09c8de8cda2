/*
 * Reads, starts and signals a Windows remote-support service through the IRemoteSupportHost seam,
 * and turns the state file it publishes into a typed record. Read queries the service first, and
 * only an installed service has its state file read and parsed. Open requires a stopped service,
 * packs shop data and an optional identity into a Base64 JSON envelope, splits it into chunks and
 * starts the service with "open" plus those chunks. Close, Extend and Refresh send custom control
 * codes. Every action returns "" on success or an Arabic panel text, so callers show the result
 * without catching anything. WindowsRemoteHost does the real work through ServiceController and
 * the registry, and StubRemoteHost records calls for tests.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;

namespace pos_app.Shared.Services.RemoteSupport
{
    /// <summary>خدمة الدعم البعيد، قراءةً كما هي: ما إن كانت مثبَّتة، وما حالة الدعم فيها
    /// كما تنشرها هي.</summary>
    public sealed record RemoteSupportSnapshot(RemoteServiceStatus Service, RemoteSupportState State)
    {
        /// <summary>
        /// Shared instance for a missing service; its state is always the Closed default, since no
        /// state file is read.
        /// </summary>
        public static readonly RemoteSupportSnapshot NotInstalled =
            new(RemoteServiceStatus.NotInstalled, RemoteSupportState.Closed);

        /// <summary>
        /// True for Stopped, Running and Pending alike; only the not-installed status counts as
        /// absent.
        /// </summary>
        public bool Installed => Service != RemoteServiceStatus.NotInstalled;
    }

    /// <summary>قشرة خدمة الدعم البعيد على الجهاز.
    /// <para/>الاستعلام، والتشغيل، والإشارة، وقراءة الحالة كلها خلف <see cref="IRemoteSupportHost"/>،
    /// فتُختبَر دون خدمة مثبَّتة.</summary>
    public static class RemoteSupportClient
    {
        /// <summary>
        /// Used both to open the ServiceController and to build the service's registry key path in
        /// StatePath.
        /// </summary>
        public const string ServiceName = "TorromexRemoteSupport";

        /// <summary>رموز الإشارة المخصّصة التي تفهمها الخدمة.</summary>
        public const int CmdClose = 128;
        /// <summary>
        /// Windows only accepts custom control codes from 128 to 255, so these sit at the bottom of
        /// that range; Send passes them unchanged to Host.Command.
        /// </summary>
        public const int CmdExtend = 129;
        public const int CmdRefresh = 130;

        // نصوص اللوحة.
        public const string NotInstalledText =
            "يحتاج تحديث المنارة إلى آخر نسخة";
        /// <summary>
        /// Returned by Open for any status other than Stopped, and by StartError for codes 1056 and
        /// 1061.
        /// </summary>
        public const string BusyServiceText =
            "الدعم يُغلق الآن — انتظر لحظةً ثم أعد المحاولة";
        public const string DisabledText =
            "خدمة الدعم معطّلة في ويندوز على هذا الجهاز";
        public const string NoRightText =
            "حساب ويندوز هذا لا يملك تشغيل خدمة الدعم";
        public const string StartFailedText =
            "تعذّر تشغيل خدمة الدعم — أعد المحاولة أو اتصل بالدعم";
        public const string NotReachedText =
            "لم تصل خدمةَ الدعم — أعد المحاولة";

        /// <summary>
        /// Process-wide override read on every Host access, so setting or clearing it changes the
        /// host for the very next call.
        /// </summary>
        internal static IRemoteSupportHost? HostForTest;
        private static readonly IRemoteSupportHost Real = new WindowsRemoteHost();
        internal static IRemoteSupportHost Host => HostForTest ?? Real;

        /// <summary>قراءة واحدة تورد الاثنين معاً — ما إن كانت الخدمة مثبَّتة وما حالة الدعم.</summary>
        public static RemoteSupportSnapshot Read(RemoteSupportState? previous = null)
        {
            // A missing service returns early, so ReadState is never called for it.
            var service = Host.Query();
            if (service == RemoteServiceStatus.NotInstalled)
                return RemoteSupportSnapshot.NotInstalled;

            RemoteSupportState state;
            try
            {
                // ReadState may return null, and Parse turns null, blank, malformed or oversized
                // input into Closed.
                state = RemoteSupportState.Parse(Host.ReadState());
            }
            catch (IOException)
            {
                // On a file or permission failure the caller's last known state is kept, so one
                // failed read does not flip the panel to Closed; with no previous state it falls
                // back to Closed. Other exception types are not caught here.
                state = previous ?? RemoteSupportState.Closed;
            }
            catch (UnauthorizedAccessException)
            {
                state = previous ?? RemoteSupportState.Closed;
            }
            return new RemoteSupportSnapshot(service, state);
        }

        /// <summary>معامل الفتح: غلاف JSON فيه الهوية (إن وُجدت) وبيانات المحل، مرمَّزاً بـ Base64.</summary>
        public static string OpenArgument(
            Shared.Services.PhoneStocktake.PublicName.CloudIdentity? id,
            System.Text.Json.Nodes.JsonObject meta)
        {
            // Envelope shape is {"auth": ..., "meta": {...}}, and "auth" is left out entirely when
            // there is no usable identity.
            var envelope = new System.Text.Json.Nodes.JsonObject();
            if (id is not null && !id.IsEmpty) envelope["auth"] = id.ToAuthBody();
            // Copies five keys from the metadata; its "mode" value is sent under the name "role".
            // A missing or null key becomes "".
            envelope["meta"] = new System.Text.Json.Nodes.JsonObject
            {
                ["shop_name"] = Text(meta, "shop_name"),
                ["shop_phone"] = Text(meta, "shop_phone"),
                ["app_version"] = Text(meta, "app_version"),
                ["edition"] = Text(meta, "edition"),
                ["role"] = Text(meta, "mode"),
            };
            // Base64 of UTF-8 JSON, so the argument holds only Base64 characters and can be split
            // at any position without escaping.
            return Convert.ToBase64String(
                System.Text.Encoding.UTF8.GetBytes(envelope.ToJsonString()));
        }

        private static string Text(System.Text.Json.Nodes.JsonObject o, string key)
            => o[key]?.GetValue<string>() ?? "";

        /// <summary>
        /// The per-argument limit that StubRemoteHost enforces; OpenArgs uses chunks of 1000, which
        /// stay below it.
        /// </summary>
        public const int MaxServiceArgChars = 1023;
        public const int ArgChunkChars = 1000;

        public static string[] OpenArgs(string arg)
        {
            // Ceiling division with a floor of one part. Example: a 2500-char argument gives
            // (2500+999)/1000 = 3 parts, so the result is ["open", 1000 chars, 1000 chars, 500
            // chars]. An empty argument still gives ["open", ""].
            var parts = Math.Max(1, (arg.Length + ArgChunkChars - 1) / ArgChunkChars);
            var args = new string[1 + parts];
            args[0] = "open";
            for (int i = 0; i < parts; i++)
            {
                int off = i * ArgChunkChars;
                // The offset check only matters for an empty argument, where the single part
                // starts at 0 = Length and becomes "".
                args[1 + i] = off < arg.Length
                    ? arg.Substring(off, Math.Min(ArgChunkChars, arg.Length - off))
                    : "";
            }
            return args;
        }

        /// <summary>يفتح الدعم بتشغيل الخدمة بمعامل الفتح. يعيد نصاً فارغاً عند النجاح، وإلا شرح الفشل.</summary>
        public static string Open()
        {
            // المثبَّتة والمتوقفة فقط.
            switch (Host.Query())
            {
                // Only a Stopped service is started. Anything else, including Running and every
                // pending state, is treated as busy.
                case RemoteServiceStatus.NotInstalled:
                    return NotInstalledText;
                case not RemoteServiceStatus.Stopped:
                    return BusyServiceText;
            }

            // A failure while reading the identity is swallowed, so support still opens, only
            // without an "auth" block.
            Shared.Services.PhoneStocktake.PublicName.CloudIdentity? id = null;
            try { id = Shared.Services.PhoneStocktake.PublicName.CloudIdentity.Current(); }
            catch { }
            var opener = OpenArgument(id,
                Shared.Services.Diagnostics.DiagnosticsSender.BuildEmailMeta());

            // Returns "" as soon as Start returns, without waiting for the service to reach
            // Running. Start failures are mapped to texts by StartError.
            try { Host.Start(OpenArgs(opener)); return ""; }
            catch (InvalidOperationException e) { return StartError(e); }
            catch (Win32Exception e) { return StartError(e); }
        }

        /// <summary>يغلق جلسة الدعم.</summary>
        public static string Close() => Send(CmdClose);

        /// <summary>يمدّد جلسة الدعم.</summary>
        public static string Extend() => Send(CmdExtend);

        /// <summary>يطلب إعادة نشر الحالة فوراً.</summary>
        public static string Refresh() => Send(CmdRefresh);

        /// <summary>
        /// Shared by Close, Extend and Refresh. A missing service returns its text at once. A false
        /// from Command, or any InvalidOperationException or Win32Exception, is logged where thrown
        /// and shown as NotReachedText.
        /// </summary>
        private static string Send(int code)
        {
            if (Host.Query() == RemoteServiceStatus.NotInstalled)
                return NotInstalledText;
            try
            {
                return Host.Command(code) ? "" : NotReachedText;
            }
            catch (InvalidOperationException e)
            {
                Shared.Services.Diagnostics.AppLog.Warn(
                    "RemoteSupport", $"أمر الخدمة {code}", e);
                return NotReachedText;
            }
            catch (Win32Exception e)
            {
                Shared.Services.Diagnostics.AppLog.Warn(
                    "RemoteSupport", $"أمر الخدمة {code}", e);
                return NotReachedText;
            }
        }

        /// <summary>يترجم فشل التشغيل إلى شرح، ويسجّل رمز الخطأ.</summary>
        internal static string StartError(Exception e)
        {
            // ServiceController usually wraps the Win32Exception inside an
            // InvalidOperationException, so both the exception itself and its inner one are
            // checked. The code is 0 when neither is present.
            var w = e as Win32Exception ?? e.InnerException as Win32Exception;
            var code = w?.NativeErrorCode ?? 0;
            Shared.Services.Diagnostics.AppLog.Warn(
                "RemoteSupport", $"تشغيل خدمة الدعم ({code})", e);
            // Example: an InvalidOperationException wrapping a Win32Exception with code 1058
            // yields DisabledText; code 0 or any unlisted code yields StartFailedText.
            return code switch
            {
                1060 => NotInstalledText,
                1056 or 1061 => BusyServiceText,
                1058 => DisabledText,
                5 => NoRightText,
                _ => StartFailedText,
            };
        }
    }

    /// <summary>صورة حالة الخدمة، كما تنشرها الخدمة نفسها في <c>data\state.json</c> بجوار برنامجها.</summary>
    public sealed class RemoteSupportState
    {
        /// <summary>
        /// The only status values a state can hold, because Parse maps every other string to
        /// "closed".
        /// </summary>
        public const string StatusClosed = "closed";
        public const string StatusOpening = "opening";
        public const string StatusOpen = "open";
        public const string StatusClosing = "closing";

        /// <summary>
        /// All-defaults instance: closed, offline, no addresses, no logins, empty Raw. It is
        /// returned for any unusable input.
        /// </summary>
        public static readonly RemoteSupportState Closed = new();

        public string Status { get; init; } = StatusClosed;
        public DateTimeOffset? Expires { get; init; }
        /// <summary>
        /// Defaults to "offline" when the key is missing or not a string; any other string is kept
        /// as written.
        /// </summary>
        public string Internet { get; init; } = "offline";
        public IReadOnlyList<string> Lan { get; init; } = Array.Empty<string>();
        public DateTimeOffset? LastLoginAt { get; init; }

        /// <summary>
        /// Never negative: Parse keeps only a positive Int32 and stores 0 for anything else.
        /// </summary>
        public int Logins { get; init; }

        public string Error { get; init; } = "";
        public DateTimeOffset? Updated { get; init; }

        /// <summary>النص الخام كما كتبته الخدمة.</summary>
        public string Raw { get; init; } = "";

        public bool IsOpen => Status == StatusOpen;
        public bool IsClosed => Status == StatusClosed;

        /// <summary>يحلّل نصّ الحالة. نصٌّ ناقصٌ أو معطوب يُسقط إلى «مغلق».</summary>
        public static RemoteSupportState Parse(string json)
        {
            // string.IsNullOrWhiteSpace also accepts null, which covers a missing file.
            if (string.IsNullOrWhiteSpace(json)) return Closed;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A root that is valid JSON but not an object, such as an array or a number, is
                // also treated as closed.
                if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return Closed;

                var status = Str(root, "status") switch
                {
                    StatusOpening => StatusOpening,
                    StatusOpen => StatusOpen,
                    StatusClosing => StatusClosing,
                    _ => StatusClosed, // أي قيمة غريبةٍ يُسقط إلى الإغلاق
                };

                DateTimeOffset? lastAt = null;
                // The login time is nested as lastLogin.at, and it is only read when lastLogin is
                // an object.
                if (root.TryGetProperty("lastLogin", out var ll)
                    && ll.ValueKind == System.Text.Json.JsonValueKind.Object)
                    lastAt = Time(ll, "at");

                return new RemoteSupportState
                {
                    Status = status,
                    Expires = Time(root, "expiresLocal"),
                    Internet = Str(root, "internet") ?? "offline",
                    Lan = Addresses(root),
                    LastLoginAt = lastAt,
                    Logins = root.TryGetProperty("logins", out var l)
                             && l.ValueKind == System.Text.Json.JsonValueKind.Number
                             && l.TryGetInt32(out var n) && n > 0
                        ? n : 0,
                    Error = Short(Str(root, "error")),
                    Updated = Time(root, "updated"),
                    Raw = json,
                };
            }
            catch (System.Text.Json.JsonException)
            {
                // Only JSON syntax errors land here. A malformed file gives Closed, not the
                // caller's previous state, unlike a read failure in Read.
                return Closed;
            }
        }

        /// <summary>
        /// Returns null for a missing key and for a non-string value, so a number stored under a
        /// text key is ignored.
        /// </summary>
        private static string? Str(System.Text.Json.JsonElement o, string name)
            => o.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
                ? v.GetString()
                : null;

        /// <summary>
        /// Parsed with the invariant culture; an unparseable value becomes null. A time with no
        /// offset gets the local offset.
        /// </summary>
        private static DateTimeOffset? Time(System.Text.Json.JsonElement o, string name)
        {
            var s = Str(o, name);
            return s is not null
                   && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                                              System.Globalization.DateTimeStyles.None, out var t)
                ? t : null;
        }

        /// <summary>
        /// Keeps at most 8 valid addresses. Non-strings and strings that are not IP addresses are
        /// skipped and do not count toward the 8.
        /// </summary>
        private static IReadOnlyList<string> Addresses(System.Text.Json.JsonElement o)
        {
            var list = new List<string>();
            if (!o.TryGetProperty("lan", out var arr)
                || arr.ValueKind != System.Text.Json.JsonValueKind.Array)
                return list;
            const int max = 8;
            foreach (var a in arr.EnumerateArray())
            {
                // Stops once 8 are kept, even if later entries are valid.
                if (list.Count == max) break;
                // لا يُقبَل إلا ما يحوّله IPAddress إلى صيغته الرسمية.
                if (a.ValueKind == System.Text.Json.JsonValueKind.String
                    && System.Net.IPAddress.TryParse(a.GetString(), out var ip))
                    list.Add(ip.ToString());
            }
            return list;
        }

        /// <summary>يقصّ رسالة الخطأ إلى 200 حرف.</summary>
        private static string Short(string? s)
        {
            // Blank or null becomes "". Text over 200 characters is cut to its first 200 without
            // trimming, and shorter text is trimmed.
            if (string.IsNullOrWhiteSpace(s)) return "";
            const int max = 200;
            return s.Length > max ? s[..max] : s.Trim();
        }
    }

    /// <summary>
    /// Each call opens and disposes its own ServiceController, so no handle or cached status is
    /// kept between calls.
    /// </summary>
    internal sealed class WindowsRemoteHost : IRemoteSupportHost
    {
        public RemoteServiceStatus Query()
        {
            try
            {
                using var sc = new ServiceController(RemoteSupportClient.ServiceName);
                // StartPending, StopPending, Paused and the other transitional states all become
                // Pending.
                return sc.Status switch
                {
                    ServiceControllerStatus.Stopped => RemoteServiceStatus.Stopped,
                    ServiceControllerStatus.Running => RemoteServiceStatus.Running,
                    _ => RemoteServiceStatus.Pending,
                };
            }
            catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception w && w.NativeErrorCode == 1060)
            {
                return RemoteServiceStatus.NotInstalled; // ERROR_SERVICE_DOES_NOT_EXIST
            }
            catch (InvalidOperationException)
            {
                // Any other InvalidOperationException is reported as Stopped rather than rethrown.
                return RemoteServiceStatus.Stopped;
            }
        }

        public void Start(string[] args)
        {
            using var sc = new ServiceController(RemoteSupportClient.ServiceName);
            // The array becomes the service's start parameters: "open" followed by the Base64
            // chunks.
            sc.Start(args);
        }

        public bool Command(int code)
        {
            using var sc = new ServiceController(RemoteSupportClient.ServiceName);
            // A service that is not running is started when Stopped, this time with no arguments,
            // or left as it is when pending. Either way the call then waits up to 15 seconds for
            // Running.
            if (sc.Status != ServiceControllerStatus.Running)
            {
                if (sc.Status == ServiceControllerStatus.Stopped) sc.Start();
                try
                {
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    // A timeout is reported as "not reached" instead of being thrown, and no
                    // command is sent.
                    return false;
                }
            }
            // May throw InvalidOperationException or Win32Exception; Send catches both.
            sc.ExecuteCommand(code);
            return true;
        }

        /// <summary>
        /// 64 KiB cap. A larger file makes ReadState return null, which Parse reads as Closed.
        /// </summary>
        private const int MaxStateBytes = 65536;

        public string? ReadState()
        {
            var path = StatePath();
            if (path is null || !File.Exists(path)) return null;
            // ReadWrite and Delete sharing let the service keep writing or replace the file while
            // it is open here.
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read,
                                         FileShare.ReadWrite | FileShare.Delete);
            if (f.Length > MaxStateBytes) return null;
            using var r = new StreamReader(f, System.Text.Encoding.UTF8);
            return r.ReadToEnd();
        }

        /// <summary>المسار يُستخرج من ImagePath التي سجّلها الإعداد للخدمة.</summary>
        internal static string? StatePath()
        {
            // A missing key gives null, and StatePathFrom then returns null.
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + RemoteSupportClient.ServiceName);
            return StatePathFrom(key?.GetValue("ImagePath") as string);
        }

        internal static string? StatePathFrom(string? imagePath)
        {
            // Example: "\"C:\\Program Files\\X\\svc.exe\" -k" gives the exe C:\Program
            // Files\X\svc.exe and the result C:\Program Files\X\data\state.json.
            if (string.IsNullOrWhiteSpace(imagePath)) return null;
            var cmd = imagePath.Trim();
            cmd = System.Environment.ExpandEnvironmentVariables(cmd);
            string exe;
            // A quoted path runs up to the closing quote. An unquoted path runs up to the first
            // space, so everything after that space is dropped.
            if (cmd.StartsWith('"'))
            {
                var end = cmd.IndexOf('"', 1);
                if (end < 0) return null;
                exe = cmd.Substring(1, end - 1);
            }
            else exe = cmd.Split(' ')[0];
            var dir = System.IO.Path.GetDirectoryName(exe);
            // A bare file name or a relative directory gives null, so no state path is ever
            // resolved against the current directory.
            if (string.IsNullOrEmpty(dir) || !System.IO.Path.IsPathRooted(dir)) return null;
            return System.IO.Path.Combine(dir, "data", "state.json");
        }
    }

    /// <summary>مضيف وهمي للاختبارات: خدمة وملف حالة، ويسجّل ما طُلب منه من تشغيل وأوامر.</summary>
    internal sealed class StubRemoteHost : IRemoteSupportHost
    {
        public StubRemoteHost(RemoteServiceStatus service = RemoteServiceStatus.Stopped, string? state = null)
        {
            Service = service;
            State = state;
        }

        /// <summary>
        /// Volatile, so changes a test makes on one thread are seen by client calls on another.
        /// </summary>
        public volatile RemoteServiceStatus Service = RemoteServiceStatus.Stopped;
        public volatile string? State;
        public volatile bool CommandReaches = true;
        public volatile Exception? StartThrows;
        public Action<StubRemoteHost, string[]>? OnStart;
        public Action<StubRemoteHost, int>? OnCommand;

        private readonly object _gate = new();
        private readonly List<string[]> _starts = new();
        private readonly List<int> _commands = new();
        /// <summary>
        /// Returns a copy taken under the lock, so the caller can enumerate it while calls are
        /// still being recorded.
        /// </summary>
        public IReadOnlyList<string[]> Starts { get { lock (_gate) return _starts.ToArray(); } }
        public IReadOnlyList<int> Commands { get { lock (_gate) return _commands.ToArray(); } }

        public RemoteServiceStatus Query() => Service;

        public void Start(string[] args)
        {
            // Every call is recorded before any failure, so tests can count attempts that threw.
            lock (_gate) _starts.Add(args);
            if (StartThrows is { } boom) throw boom;
            foreach (var a in args)
            {
                // Copies the real per-argument limit check, so an unsplit long argument ends in
                // StartFailedText.
                if (a.Length > RemoteSupportClient.MaxServiceArgChars)
                    throw new InvalidOperationException("bad stub data", new Win32Exception(1783));
            }
            // A non-stopped service raises code 1056, which StartError maps to BusyServiceText.
            if (Service != RemoteServiceStatus.Stopped) throw new InvalidOperationException("already running", new Win32Exception(1056));
            // Lets a test change Service or State as the real service would after starting.
            OnStart?.Invoke(this, args);
        }

        public bool Command(int code)
        {
            lock (_gate) _commands.Add(code);
            // Unreachable commands are still recorded, but OnCommand is not run.
            if (!CommandReaches) return false;
            OnCommand?.Invoke(this, code);
            return true;
        }

        private int _reads;
        /// <summary>
        /// Counts ReadState calls; Interlocked and Volatile keep the count correct across threads.
        /// </summary>
        public int Reads => System.Threading.Volatile.Read(ref _reads);
        public string? ReadState()
        {
            System.Threading.Interlocked.Increment(ref _reads);
            return State;
        }
    }
}
