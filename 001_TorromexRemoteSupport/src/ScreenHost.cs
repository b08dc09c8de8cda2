using System;
using System.Globalization;
using System.IO.Pipes;

namespace Torromex.RemoteSupport
{
    internal static class ScreenHost
    {
        public const int ClientWaitMs = 20000;
        public const int WatchMs = 500;

        public const int BannerWaitMs = 5000;
        public const int DesktopCheckMs = 50;

        public const int ExitOk = 0;
        public const int ExitError = 1;
        public const int ExitArgs = 2;
        public const int ExitServiceGone = 3;
        public const int ExitConsoleChanged = 4;
        public const int ExitNoClient = 5;      // client ไม่มาใน 20 วินาที
        public const int ExitRefused = 6;
        public const int ExitPipe = 7;          // สร้าง pipe ไม่ได้
        public const int ExitNoBanner = 8;      // banner ขึ้นไม่ได้

        public static int Run(string[] args)
        {
            ScreenNative.DpiAware();
            // Exactly three arguments: args[1] must be a nonce and args[2] a positive decimal
            // service pid.
            if (args.Length != 3 || !ScreenRequestFile.IsNonce(args[1])
                || !int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out int servicePid)
                || servicePid <= 0)
                return ExitArgs;
            string myExe = typeof(global::Torromex.RemoteSupport.Program).Assembly.Location;
            ScreenLog log = new ScreenLog(Paths.ForThisExe().ScreenLog);
            using (ProcessWatch servicePar = ProcessWatch.Open(servicePid))
            {
                // The parent pid must run this same executable, otherwise the request is refused.
                if (servicePar == null || !ScreenLaunch.SamePath(servicePar.Path, myExe))
                {
                    log.Line("refused: parent is not the agent service");
                    return ExitRefused;
                }
                uint session = (uint)System.Diagnostics.Process.GetCurrentProcess().SessionId;
                NamedPipeServerStream pipe;
                // The pipe gives SYSTEM full access and Administrators read/write only.
                try { pipe = ScreenPipe.CreateServer(ScreenPipe.NameOf(args[1]), "D:P(A;;GA;;;SY)(A;;GRGW;;;BA)"); }
                catch (Exception e) { log.Line("pipe: " + e.Message); return ExitPipe; }
                using (pipe)
                {
                    log.Line("start session=" + session);
                    if (!ScreenPipe.WaitClient(pipe, ClientWaitMs)) { log.Line("no client in 20 s"); return ExitNoClient; }
                    // The connected client is checked before any screen data is sent.
                    string refused = ScreenPipe.CheckPeer(pipe, false, myExe, null);
                    if (refused != null) { log.Line("refused client: " + refused); return ExitRefused; }
                    log.Line("client pid=" + ScreenPipe.PeerPid(pipe, false));
                    return Serve(pipe, pipe, log.Line, showBanner: true,
                        watch: () =>
                        {
                            if (!servicePar.Alive) return ExitServiceGone;
                            if (ScreenLaunch.WTSGetActiveConsoleSessionId() != session) return ExitConsoleChanged;
                            return ExitOk;
                        });
                }
            }
        }

        public static int RunLocal(string[] args)
        {
            ScreenNative.DpiAware();
            bool showBanner = Array.IndexOf(args, "--no-banner") < 0;
            System.IO.Stream sout = StdStream.Output();
            System.IO.Stream sin = StdStream.Input();
            // prologue ต้องก่อน Serve
            sout.Write(Torromex.Screen.ScreenWire.Prologue, 0, Torromex.Screen.ScreenWire.Prologue.Length);
            sout.Flush();
            var err = Console.Error;
            return Serve(sin, sout, line =>
            {
                // Stderr failures are ignored, so losing the console does not end the session.
                try { err.WriteLine("screen: " + line); } catch (Exception) { }
            }, showBanner, watch: () => ExitOk);
        }

        internal static int Serve(
            System.IO.Stream input, System.IO.Stream output,
            Action<string> log, bool showBanner, Func<int> watch)
        {
            ScreenBanner banner = null;
            // Nothing is captured until the on-screen notice is visible. If it does not appear
            // within 5 s, the viewer gets error code 4 and the host exits with ExitNoBanner.
            if (showBanner)
            {
                banner = new ScreenBanner();
                banner.Start();
                if (!banner.WaitShown(BannerWaitMs))
                {
                    log("banner could not be shown");
                    try
                    {
                        var err = Torromex.Screen.ErrorMsg.Frame(
                            4,
                            "the on-screen notice could not be shown");
                        output.Write(err, 0, err.Length);
                        output.Flush();
                    }
                    catch (Exception) { }
                    banner.Stop();
                    return ExitNoBanner;
                }
            }
            InputDesktop desk = new InputDesktop();
            // The input desktop is read before capture starts, so the first frames come from the
            // right desktop. "Default" is used when no name is known.
            desk.Check();
            var gdi = new GdiScreen { DesktopName = desk.Name ?? "Default" };
            Win32Input sink = new Win32Input();
            var core = new ScreenHostCore(output, gdi, sink, new SystemClock(), log);
            int exit = ExitOk;
            try
            {
                core.Start();
                log("desktop " + gdi.DesktopName);
                new System.Threading.Thread(() => core.ReadLoop(input)) { IsBackground = true, Name = "screen-read" }.Start();
                new System.Threading.Thread(() =>
                {
                    while (!core.Stopped)
                    {
                        System.Threading.Thread.Sleep(WatchMs);
                        int e = watch();
                        if (e != ExitOk)
                        {
                            // This is written from the watch thread and read after the main loop
                            // ends.
                            exit = e;
                            if (e == ExitConsoleChanged)
                                core.TrySend(Torromex.Screen.ErrorMsg.Frame(
                                    5, "console session changed"));
                            core.StopWith(e == ExitServiceGone ? "service gone" : "console changed");
                            return;
                        }
                    }
                }) { IsBackground = true, Name = "screen-watch" }.Start();
                var clk = System.Diagnostics.Stopwatch.StartNew();
                long lastDesk = 0;
                for (; ; )
                {
                    if (clk.ElapsedMilliseconds - lastDesk >= DesktopCheckMs)
                    {
                        lastDesk = clk.ElapsedMilliseconds;
                        if (desk.Check())
                        {
                            gdi.OnDesktop(desk.Name);
                            core.DesktopChanged(desk.Name);
                        }
                    }
                    int ms = core.Step();
                    if (ms < 0) break;
                    if (ms == 0) continue;
                    // The wait is capped at 50 ms, so desktop switches are still noticed while the
                    // screen is idle.
                    core.Wake.WaitOne(Math.Min(ms, DesktopCheckMs));
                }
            }
            catch (Exception e)
            {
                log("host error: " + e.GetType().Name);
                exit = ExitError;
            }
            finally
            {
                // Finish runs even after an error, so held input is released before capture and
                // the notice go away.
                core.Finish();
                if (sink.Refused > 0) log("input refused by windows: " + sink.Refused);
                if (gdi.Failures > 0) log("capture failures: " + gdi.Failures);
                gdi.Dispose();
                banner?.Stop();
            }
            return exit;
        }
    }

    internal sealed class ProcessWatch : IDisposable
    {
        private IntPtr _h;
        public string Path { get; private set; }

        public static ProcessWatch Open(int pid)
        {
            IntPtr h = ScreenLaunch.OpenProcess(
                ScreenLaunch.PROCESS_QUERY_LIMITED_INFORMATION | ScreenLaunch.SYNCHRONIZE, false, pid);
            if (h == IntPtr.Zero) return null;
            return new ProcessWatch { _h = h, Path = ScreenLaunch.ImagePath(h) };
        }

        public bool Alive
        {
            // With a zero timeout, WAIT_TIMEOUT means the process has not exited. A disposed watch
            // always reports not alive.
            get { return _h != IntPtr.Zero && ScreenLaunch.WaitForSingleObject(_h, 0) == ScreenLaunch.WAIT_TIMEOUT; }
        }

        public void Dispose()
        {
            if (_h != IntPtr.Zero) { ScreenLaunch.CloseHandle(_h); _h = IntPtr.Zero; }
        }
    }

    internal sealed class ScreenLog
    {
        public const long MaxBytes = 1048576L;
        private readonly string _path;
        private readonly object _lock = new object();

        public ScreenLog(string path) { _path = path; }

        public void Line(string s)
        {
            lock (_lock)
            {
                try
                {
                    var info = new System.IO.FileInfo(_path);
                    // Once the file passes 1 MiB it is deleted and started fresh. Any logging
                    // failure is swallowed, so logging never stops the host.
                    if (info.Exists && info.Length > MaxBytes) info.Delete();
                    System.IO.File.AppendAllText(_path,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                        + " [" + System.Diagnostics.Process.GetCurrentProcess().Id + "] " + s + "\r\n",
                        new System.Text.UTF8Encoding(false));
                }
                catch (Exception) { }
            }
        }
    }

    internal sealed class ScreenHostCore
    {
        private readonly System.IO.Stream _out;
        private readonly IScreenSource _src;
        private readonly IClock _clock;
        private readonly Action<string> _log;
        private readonly ScreenSession _s;
        private readonly ScreenInputLogic _input;

        public readonly System.Threading.AutoResetEvent Wake = new System.Threading.AutoResetEvent(false);
        private readonly object _writeLock = new object();

        public const int FirstMessageWaitMs = 1000;

        public const int ViewerSilentMs = 5000;
        private volatile string _stop;
        private long _startAt;
        private long _heardAt;
        private long _heardAfter = -1;
        private readonly InputAckGate _gate = new InputAckGate();

        public ScreenHostCore(System.IO.Stream output, IScreenSource src,
            IInputSink sink, IClock clock, Action<string> log)
        {
            _out = output;
            _src = src;
            _clock = clock;
            _log = log ?? (_ => { });
            _s = new ScreenSession(src, clock);
            _input = new ScreenInputLogic(sink);
        }

        public ScreenSession Session { get { return _s; } }
        public bool Stopped { get { return _stop != null; } }
        public string StopReason { get { return _stop; } }

        public void Start()
        {
            // Both times start equal, so the silence and first-message timers count from the
            // hello.
            _startAt = _heardAt = _clock.NowMs;
            ScreenGeometry g = _src.Geometry;
            _input.Geometry = g;
            // The monitor size in the hello is capped at 8192 per side.
            int mw = Math.Min(g.MonWidth, 8192);
            int mh = Math.Min(g.MonHeight, 8192);
            Send(new Torromex.Screen.HelloMsg
            {
                AgentBuild = 2,
                Monitors = _src.MonitorCount,
                Current = _src.Current,
                Width = mw,
                Height = mh,
                Caps = 3u,
            }.Frame());
            _log("hello " + mw + "x" + mh + " monitors=" + _src.MonitorCount);
        }

        public void ReadLoop(System.IO.Stream input)
        {
            try
            {
                for (; ; )
                {
                    byte type;
                    byte[] body;
                    // This runs on its own thread and only queues decoded messages. The main loop
                    // applies them in Drain, so all state changes stay on one thread.
                    if (!Torromex.Screen.ScreenFrames.TryRead(input, 65536, out type, out body))
                    { StopWith("eof"); return; }
                    object msg;
                    switch (type)
                    {
                        case (byte)'V':
                            msg = Torromex.Screen.ViewerStateMsg.Decode(body); break;
                        case (byte)'A':
                            msg = Torromex.Screen.SmallMsg.DecodeAck(body); break;
                        case (byte)'I':
                            msg = Torromex.Screen.InputBatch.Decode(body); break;
                        case (byte)'M':
                            msg = Torromex.Screen.SmallMsg.DecodeMonitor(body); break;
                        case (byte)'R':
                            msg = Torromex.Screen.ResumeMsg.Decode(body); break;
                        case (byte)'B':
                            // A bye ends the session without being queued.
                            Torromex.Screen.SmallMsg.DecodeBye(body);
                            StopWith("bye");
                            return;
                        default:
                            // An unknown type is answered with error code 6, and then the session
                            // stops.
                            throw new Torromex.Screen.ScreenProtocolException("unknown message type", 6);
                    }
                    _q.Enqueue(new Msg { Type = type, Body = msg });
                    Wake.Set();
                }
            }
            catch (Torromex.Screen.ScreenProtocolException e)
            {
                Reject(e.Code, e.Message);
            }
            catch (System.IO.IOException) { StopWith("pipe"); }
            catch (ObjectDisposedException) { StopWith("pipe"); }
        }

        private readonly System.Collections.Concurrent.ConcurrentQueue<Msg> _q
            = new System.Collections.Concurrent.ConcurrentQueue<Msg>();

        private void Reject(byte code, string detail)
        {
            TrySend(Torromex.Screen.ErrorMsg.Frame(code, detail));
            StopWith("rejected");
        }

        public void StopWith(string reason)
        {
            // The first reason wins. Wake is set so the main loop leaves its wait at once.
            if (_stop == null) _stop = reason;
            Wake.Set();
        }

        public void DesktopChanged(string name)
        {
            _s.ForceReset();
            _log("desktop " + name);
        }
        private struct Msg { public byte Type; public object Body; }

        public int Step()
        {
            if (_stop != null) return -1;
            long now = _clock.NowMs;
            _input.Geometry = _src.Geometry;
            Drain(now);
            if (_stop != null) return -1;
            // A viewer that has gone quiet for 5 s gets its held keys and buttons released, so
            // none stay stuck down.
            if (now - _heardAt >= ViewerSilentMs && _input.PressedCount > 0)
            {
                _input.ReleaseAll();
                _log("viewer silent: released");
            }
            // For the first second, no frame is sent until the viewer has spoken, so its viewer
            // state can shape the first frame. For example, with start at 0 and now 980, this
            // returns 20. The wait is always between 1 and 50 ms.
            if (_heardAfter < 0 && now - _startAt < FirstMessageWaitMs)
                return (int)Math.Max(1L, Math.Min(50L, _startAt + FirstMessageWaitMs - now));
            byte[] frame = _s.Next();
            byte[] ack = _gate.Take(now, frame != null);
            try
            {
                // The ack and the frame go out as one write, so the ack arrives ahead of the chunk
                // it rides on.
                if (ack != null && frame != null) Send(Concat(ack, frame));
                else if (frame != null) Send(frame);
                else if (ack != null) Send(ack);
            }
            catch (System.IO.IOException) { StopWith("pipe"); return -1; }
            catch (ObjectDisposedException) { StopWith("pipe"); return -1; }
            if (frame != null) return 0;
            // Returns -1 to stop, 0 to step again at once after a frame, or otherwise a wait in ms
            // of at least 1, cut short by pacing or by a due ack.
            long wait = _s.IdleDelayMs < 50 ? Math.Min(50, _s.CaptureIntervalMs) : _s.IdleDelayMs;
            int pacing = _s.Pacer.WaitMs(now);
            if (pacing > 0) wait = Math.Min(wait, pacing);
            if (_gate.Pending)
                wait = Math.Min(wait, Math.Max(1L, _gate.DueAt - now));
            return (int)Math.Max(1L, wait);
        }

        private void Drain(long now)
        {
            Msg m;
            while (_stop == null && _q.TryDequeue(out m))
            {
                // Only the first message sets _heardAfter, the time from start to the first
                // message. Every message refreshes the silence timer.
                if (_heardAfter < 0) _heardAfter = Math.Max(0L, now - _startAt);
                _heardAt = now;
                switch (m.Type)
                {
                    case (byte)'V':
                        {
                            Torromex.Screen.ViewerStateMsg v = (Torromex.Screen.ViewerStateMsg)m.Body;
                            _s.OnViewerState(v);
                            _input.Control = v.Control;
                        }
                        break;
                    case (byte)'A':
                        try { _s.OnAck((uint)m.Body); }
                        catch (Torromex.Screen.ScreenProtocolException e) { Reject(e.Code, e.Message); }
                        break;
                    case (byte)'I':
                        Torromex.Screen.InputBatch b = (Torromex.Screen.InputBatch)m.Body;
                        foreach (Torromex.Screen.InputEvent ev in b.Events)
                            if (ev.Kind == Torromex.Screen.InputKind.Button) _s.OnPointer(ev.X, ev.Y);
                        bool acted = _input.Apply(b);
                        if (acted) _gate.Owe(b.Seq, now);
                        // Only batches with a non-move event are acked. They count as an expected
                        // screen change only while the viewer holds control.
                        if (acted && _input.Control) _s.ExpectChange(); else _s.OnActivity();
                        break;
                    case (byte)'M':
                        int idx = (int)m.Body;
                        // Requests for an out-of-range or already selected monitor are ignored.
                        if (idx >= _src.MonitorCount || idx == _src.Current) break;
                        _src.Select(idx);
                        _input.Geometry = _src.Geometry;
                        _s.ForceReset();
                        _log("monitor " + idx + " " + _src.Geometry.MonWidth + "x" + _src.Geometry.MonHeight);
                        break;

                    case (byte)'R':
                        _s.OnResume((Torromex.Screen.ResumeMsg)m.Body);
                        break;
                }
            }
        }

        public void Finish()
        {
            try { _input.ReleaseAll(); } catch (Exception) { }
            _log("end reason=" + (_stop ?? "?")
                + " secs=" + ((_clock.NowMs - _startAt) / 1000)
                + " chunks=" + _s.Chunks + " bytes=" + _s.Bytes
                + " captures=" + _s.Captures + " capms=" + _s.CaptureMsTotal
                + " chg=" + _s.BytesChange + " ref=" + _s.BytesRefine + " keep=" + _s.BytesKeep
                + " copies=" + _s.Copies + " rows=" + _s.CopyRows
                + " resumed=" + _s.Resumed
                + " first=" + _heardAfter);
        }

        public bool TrySend(byte[] data)
        {
            try { Send(data); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Writes come from the main loop, the read thread (Reject) and the watch thread, so each
        /// frame is written whole under the lock.
        /// </summary>
        private void Send(byte[] data)
        {
            lock (_writeLock) { _out.Write(data, 0, data.Length); _out.Flush(); }
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            byte[] r = new byte[a.Length + b.Length];
            System.Buffer.BlockCopy(a, 0, r, 0, a.Length);
            System.Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
            return r;
        }
    }

    internal sealed class ScreenGeometry
    {
        public int MonLeft, MonTop, MonWidth, MonHeight;
        public int VdLeft, VdTop, VdWidth, VdHeight;
    }

    internal sealed class ScreenInputLogic
    {
        private readonly IInputSink _sink;
        private bool _control;
        private int _ax;
        private int _ay;
        private readonly System.Collections.Generic.List<int> _keys = new System.Collections.Generic.List<int>();
        private readonly bool[] _btnDown = new bool[6];
        private readonly uint[] _btnTime = new uint[6];
        private readonly bool[] _btnHas = new bool[6];
        public ScreenGeometry Geometry { get; set; }

        public bool Control
        {
            get { return _control; }
            // Turning control off releases everything still held, so no key or button stays down
            // on the host.
            set { if (_control && !value) ReleaseAll(); _control = value; }
        }

        public ScreenInputLogic(IInputSink sink) { _sink = sink; }

        public bool Apply(Torromex.Screen.InputBatch b)
        {
            foreach (Torromex.Screen.InputEvent e in b.Events) Handle(e);
            return b.HasNonMove;
        }

        private void Handle(Torromex.Screen.InputEvent e)
        {
            // A Special event releases held input even when control is off.
            if (e.Kind == Torromex.Screen.InputKind.Special) { ReleaseAll(); return; }
            if (!_control || Geometry == null) return;
            switch (e.Kind)
            {
                case Torromex.Screen.InputKind.Move:
                    Place(e.X, e.Y);
                    _sink.Mouse(_ax, _ay, 0xC001u, 0, 0u);
                    break;
                case Torromex.Screen.InputKind.Button:
                    Place(e.X, e.Y);
                    uint when = ClickTime(e.Button, e.SinceMs);
                    _sink.Mouse(_ax, _ay, 0xC001u | ButtonFlag(e.Button, e.Down), ButtonData(e.Button), when);
                    _btnDown[e.Button] = e.Down;
                    break;
                case Torromex.Screen.InputKind.Wheel:
                    Place(e.X, e.Y);
                    _sink.Mouse(_ax, _ay, 0xC001u | (e.Horizontal
                        ? Win32Input.MOUSEEVENTF_HWHEEL : Win32Input.MOUSEEVENTF_WHEEL), e.Delta, 0u);
                    break;
                case Torromex.Screen.InputKind.Key:
                    int id = e.Vk | (e.Extended ? 0x100 : 0);
                    int i = IndexOfKey(id);
                    // A key entry packs the vk in bits 0-7, the extended flag at 0x100 and the
                    // scan code from bit 9. For example, vk 0x25 extended with scan 0x4B is stored
                    // as 0x9725. A repeated key-down is not stored twice.
                    if (e.Down && i < 0) _keys.Add(id | (e.Scan << 9));
                    else if (!e.Down && i >= 0) _keys.RemoveAt(i);
                    _sink.Key((ushort)e.Vk, (ushort)e.Scan, (e.Extended ? Win32Input.KEYEVENTF_EXTENDEDKEY : 0u)
                        | (e.Down ? 0u : Win32Input.KEYEVENTF_KEYUP));
                    break;
                case Torromex.Screen.InputKind.Text:
                    string text = e.Text;
                    for (int c = 0; c < text.Length; c++)
                    {
                        // Each UTF-16 unit is sent as its own down/up pair.
                        _sink.Unicode(text[c], false);
                        _sink.Unicode(text[c], true);
                    }
                    break;
            }
        }

        private int IndexOfKey(int id)
        {
            // Matches on the low 9 bits (vk plus extended), so the same vk with and without the
            // extended flag are tracked as different keys.
            for (int i = 0; i < _keys.Count; i++) if ((_keys[i] & 0x1FF) == id) return i;
            return -1;
        }

        public void ReleaseAll()
        {
            // Keys are released in reverse press order, using the scan code and extended flag
            // saved when each key went down.
            for (int i = _keys.Count - 1; i >= 0; i--)
            {
                int e = _keys[i];
                _sink.Key((ushort)(e & 0xFF), (ushort)(e >> 9), ((e & 0x100) != 0 ? Win32Input.KEYEVENTF_EXTENDEDKEY : 0u) | Win32Input.KEYEVENTF_KEYUP);
            }
            _keys.Clear();
            for (int b = 1; b <= 5; b++)
                if (_btnDown[b]) { _sink.Mouse(_ax, _ay, 0xC000u | ButtonFlag(b, false), ButtonData(b), 0u); _btnDown[b] = false; }
        }

        public int PressedCount
        {
            get { int n = _keys.Count; for (int b = 1; b <= 5; b++) if (_btnDown[b]) n++; return n; }
        }

        private void Place(int x, int y)
        {
            ScreenGeometry g = Geometry;
            x = Math.Max(0, Math.Min(g.MonWidth - 1, x));
            y = Math.Max(0, Math.Min(g.MonHeight - 1, y));
            // Clamps to the selected monitor first, then offsets into the virtual desktop, because
            // the absolute flags in 0xC001 (move, virtual desk, absolute) measure against the
            // whole virtual desktop.
            _ax = Norm(g.MonLeft + x - g.VdLeft, g.VdWidth);
            _ay = Norm(g.MonTop + y - g.VdTop, g.VdHeight);
        }

        internal static int Norm(long v, int size)
        {
            if (size <= 0) return 0;
            // Maps a pixel to the centre of its cell on the 0..65535 absolute scale SendInput
            // uses. For example, with size 1920, v=0 gives 65536/3840 = 17 and v=1919 gives
            // 3839*65536/3840 = 65518. A size of zero or less returns 0 instead of dividing by
            // zero.
            long n = ((2L * v + 1) * 65536) / (2L * size);
            return (int)Math.Max(0L, Math.Min(65535L, n));
        }

        private uint ClickTime(int button, int since)
        {
            uint now = _sink.TickNow();
            uint when = now;
            // Rebuilds the click time from the previous click plus the viewer-measured gap, so
            // double-click spacing follows the viewer and not network jitter. For example, with a
            // previous click at 10000 and since=300, 10300 is used if the tick is already at or
            // past it. The signed difference keeps this correct across tick wraparound. Gaps over
            // 1000 ms, and a button's first click, use the current tick.
            if (since <= 1000 && _btnHas[button])
            {
                uint t = _btnTime[button] + (uint)since;
                if ((int)(now - t) >= 0) when = t;
            }
            _btnTime[button] = when;
            _btnHas[button] = true;
            return when;
        }

        private static uint ButtonFlag(int b, bool down)
        {
            switch (b)
            {
                case 1: return down ? Win32Input.MOUSEEVENTF_LEFTDOWN : Win32Input.MOUSEEVENTF_LEFTUP;
                case 2: return down ? Win32Input.MOUSEEVENTF_RIGHTDOWN : Win32Input.MOUSEEVENTF_RIGHTUP;
                case 3: return down ? Win32Input.MOUSEEVENTF_MIDDLEDOWN : Win32Input.MOUSEEVENTF_MIDDLEUP;
                default: return down ? Win32Input.MOUSEEVENTF_XDOWN : Win32Input.MOUSEEVENTF_XUP;
            }
        }

        /// <summary>
        /// Only X buttons carry mouseData: button 4 is XBUTTON1 and button 5 is XBUTTON2.
        /// </summary>
        private static int ButtonData(int b) { return b == 5 ? 2 : (b == 4 ? 1 : 0); }
    }

    internal sealed class InputAckGate
    {
        public const int AloneAfterMs = 50;

        private bool _pending;
        private int _seq;
        private long _since;

        public bool Pending { get { return _pending; } }

        public long DueAt { get { return _pending ? _since + AloneAfterMs : long.MaxValue; } }

        /// <summary>
        /// The wait is timed from the first batch that is still owed; later batches only replace
        /// the sequence with their low 16 bits. For example, owed at 100 ms makes DueAt 150 ms.
        /// </summary>
        public void Owe(int seq, long now)
        {
            if (!_pending) _since = now;
            _pending = true;
            _seq = seq & 0xFFFF;
        }

        public byte[] Take(long now, bool withChunk)
        {
            if (!_pending) return null;
            // An owed ack rides on the next chunk, or goes out alone once 50 ms pass without one.
            if (!withChunk && now - _since < AloneAfterMs) return null;
            _pending = false;
            return Torromex.Screen.SmallMsg.InputAck(_seq);
        }
    }
}
