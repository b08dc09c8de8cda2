using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;

namespace Torromex.RemoteSupport
{
    /// <summary>
    /// How a run ended. The receiver's Complete and Done are one outcome.
    /// </summary>
    internal enum XferOutcome
    {
        Done,
        Complete = Done,
        Sent,
        Failed,
        Canceled,
        Auth,
        Ended,
    }

    /// <summary>
    /// Auth must stay 0: FakeXferStore maps the default kind to 401.
    /// </summary>
    internal enum XferErrKind
    {
        Auth = 0,
        Retry,
        Ended,
        Bad,
    }

    /// <summary>نتيجة محاولة نقلٍ واحدة.</summary>
    internal sealed class XferResult
    {
        public XferOutcome Outcome;
        public string Code;
        public string Detail;
        public string Sha;
        public long Size;
        public int Refetched;
        public long PlainBytes;
        public long WireBytes;
        public int Moved;

        public bool Ok { get { return Outcome == XferOutcome.Done || Outcome == XferOutcome.Sent; } }

        public override string ToString()
        {
            return Outcome + (Code != null ? " " + Code : "") + (Detail != null ? " " + Detail : "");
        }
    }

    /// <summary>
    /// فشلٌ برمزٍ يفهمه الطرف الآخر. Remote marks a failure the other side already posted (or a
    /// store that is gone), so no err signal is written for it.
    /// </summary>
    internal sealed class XferFail : Exception
    {
        public readonly string Code;
        public readonly string Detail;
        public readonly bool Remote;

        public XferFail(string code, string detail, bool remote = false)
            : base(code + " " + detail)
        {
            Code = code;
            Detail = detail;
            Remote = remote;
        }
    }

    /// <summary>
    /// A store call the server refused or could not answer. The message names only the operation,
    /// the kind and the status: never a token or a URL.
    /// </summary>
    internal sealed class XferStoreException : Exception
    {
        public readonly XferErrKind Kind;
        public readonly int Status;

        public XferStoreException(XferErrKind kind, int status, string op)
            : base("xfer store " + op + ": " + kind + " (" + status + ")")
        {
            Kind = kind;
            Status = status;
        }
    }

    /// <summary>مخزن النقل: أسماءٌ مسطّحة تحت معرّف النقل.</summary>
    internal interface IXferStore
    {
        List<string> List(CancellationToken ct);
        void Put(string name, byte[] data, CancellationToken ct);
        /// <summary>Null when the name is absent.</summary>
        byte[] Get(string name, CancellationToken ct);
        void Delete(string name, CancellationToken ct);
        void DeleteAll(CancellationToken ct);
    }

    /// <summary>يشغّل المساعد على الجهاز البعيد بصيغة قشرٍ من الثلاث.</summary>
    internal interface IRemoteRunner
    {
        RemoteProc Start(string exe, string mode, string arg, int form, Action<string> onOut, Action<string> onErr);
    }

    internal sealed class XferProgress
    {
        public bool Sending;
        public int Done;
        public int Count;
        public long PlainBytes;
        public long WireBytes;
    }

    internal sealed class XferOptions
    {
        public int Chunk = 4 << 20;
        public int Parallel = 4;
        public TimeSpan BackoffBase = TimeSpan.FromMilliseconds(500);
        public TimeSpan BackoffCap = TimeSpan.FromSeconds(20);
        public TimeSpan SenderPoll = TimeSpan.FromSeconds(1);
        public TimeSpan ReceiverPoll = TimeSpan.FromMilliseconds(500);
        public TimeSpan ReceiverIdlePoll = TimeSpan.FromSeconds(3);
        /// <summary>Without a new chunk or write progress for this long, the receiver polls slower.</summary>
        public TimeSpan IdleAfter = TimeSpan.FromSeconds(30);
        public Action<string> Out;
        public Action<XferProgress> Progress;
        /// <summary>The sender keeps re-uploading vanished chunks until the receiver posts done.</summary>
        public bool UntilDone;
        public string SenderLock;
        public Action<FileStream> BeforeFinalPass;

        public static string DefaultSenderLock(string xid)
        {
            return Path.Combine(Path.GetTempPath(), "alm-xfer-" + xid + ".lock");
        }
    }

    /// <summary>
    /// أساس المرسل والمستلم: الإلغاء، وإعادة المحاولة، والإشارات المختومة، والعمّال، والتقدّم.
    /// </summary>
    internal abstract class XferRun
    {
        protected readonly IXferStore Store;
        protected readonly byte[] Key;
        protected readonly string Xid;
        protected readonly XferOptions O;
        protected readonly XferResult R = new XferResult();
        /// <summary>Cancelled by the caller, by Stop, or when a worker fails.</summary>
        protected CancellationToken Ct;
        /// <summary>Ct, plus the end of the workers inside RunWorkers.</summary>
        protected CancellationToken PollCt;

        private CancellationToken _outer;
        private CancellationTokenSource _runCts;
        private readonly object _stopGate = new object();
        private bool _stopped;

        protected XferRun(IXferStore store, byte[] key, string xid, XferOptions opts)
        {
            Store = store;
            Key = key;
            Xid = xid;
            O = opts ?? new XferOptions();
        }

        protected abstract void Body();

        /// <summary>Never throws: every ending becomes an outcome and one XF line.</summary>
        public XferResult Run(CancellationToken ct)
        {
            _outer = ct;
            using (_runCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                Ct = PollCt = _runCts.Token;
                try
                {
                    Body();
                    if (!_stopped) Finish(XferOutcome.Failed, "io", "no outcome");
                }
                catch (Exception e) { Failed(e); }
            }
            switch (R.Outcome)
            {
                case XferOutcome.Done: Out("XF done " + (R.Sha ?? "-")); break;
                case XferOutcome.Sent: Out("XF sent"); break;
                case XferOutcome.Failed: Out("XF err " + R.Code + " " + XferC.Ascii(R.Detail, 80)); break;
                case XferOutcome.Auth:
                case XferOutcome.Ended: Out("XF end"); break;
            }
            return R;
        }

        private bool Finish(XferOutcome o, string code, string detail)
        {
            lock (_stopGate)
            {
                if (_stopped) return false;
                _stopped = true;
                R.Outcome = o;
                R.Code = code;
                R.Detail = detail;
            }
            try { _runCts.Cancel(); } catch (ObjectDisposedException) { }
            return true;
        }

        private void Failed(Exception e)
        {
            if (_stopped) return;
            if (e is OperationCanceledException && _outer.IsCancellationRequested)
            {
                Finish(XferOutcome.Canceled, null, null);
                return;
            }
            var se = e as XferStoreException;
            if (se != null && se.Kind == XferErrKind.Auth) { Finish(XferOutcome.Auth, null, null); return; }
            if (se != null && se.Kind == XferErrKind.Ended) { Finish(XferOutcome.Ended, null, null); return; }
            XferFail f = se != null ? new XferFail("io", se.Message) : XferIo.Fail(e, "run");
            if (Finish(XferOutcome.Failed, f.Code, f.Detail) && !f.Remote) PostErr(f);
        }

        /// <summary>The other side learns of the failure from the err signal; a few tries, best effort.</summary>
        private void PostErr(XferFail f)
        {
            byte[] blob = XferBlob.Seal(Key, Xid, "err", XferSignal.Err(f.Code, f.Detail));
            for (int i = 0; i < 3 && !_outer.IsCancellationRequested; i++)
            {
                try
                {
                    using (var t = CancellationTokenSource.CreateLinkedTokenSource(_outer))
                    {
                        t.CancelAfter(TimeSpan.FromSeconds(30));
                        Store.Put("err", blob, t.Token);
                    }
                    return;
                }
                catch (XferStoreException e) when (e.Kind == XferErrKind.Retry) { _outer.WaitHandle.WaitOne(Backoff(i)); }
                catch (Exception) { return; }
            }
        }

        /// <summary>يُنهي المحاولة بنتيجة؛ الأولى تغلب، والعمّال يُوقَفون.</summary>
        protected void Stop(XferOutcome outcome) { Finish(outcome, null, null); }

        protected void Out(string line)
        {
            var o = O.Out;
            if (o != null) o(line);
        }

        protected void Report(bool sending, int done, int count)
        {
            var p = O.Progress;
            if (p != null)
                p(new XferProgress
                {
                    Sending = sending, Done = done, Count = count,
                    PlainBytes = Interlocked.Read(ref R.PlainBytes), WireBytes = Interlocked.Read(ref R.WireBytes),
                });
            Out("XF " + (sending ? "up " : "got ") + done + "/" + count);
        }

        protected void Sleep(TimeSpan t, CancellationToken ct)
        {
            if (ct.WaitHandle.WaitOne(t)) ct.ThrowIfCancellationRequested();
        }

        private TimeSpan Backoff(int attempt)
        {
            return TimeSpan.FromTicks(Math.Min(O.BackoffCap.Ticks, O.BackoffBase.Ticks << Math.Min(attempt, 20)));
        }

        /// <summary>Retry-kind errors are retried with backoff; Auth, Ended and Bad go up at once.</summary>
        private T Call<T>(Func<CancellationToken, T> f, CancellationToken ct)
        {
            for (int attempt = 0; ; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try { return f(ct); }
                catch (XferStoreException e) when (e.Kind == XferErrKind.Retry) { Sleep(Backoff(attempt), ct); }
            }
        }

        protected T Call<T>(Func<CancellationToken, T> f) { return Call(f, Ct); }

        protected void Do(Action<CancellationToken> f) { Call<object>(c => { f(c); return null; }, Ct); }

        protected HashSet<string> ListNames(CancellationToken ct)
        {
            return new HashSet<string>(Call(c => Store.List(c), ct), StringComparer.Ordinal);
        }

        /// <summary>Null when the signal is absent or does not open under this key, xid and name.</summary>
        protected byte[] GetSignal(string name, CancellationToken ct)
        {
            byte[] raw = Call(c => Store.Get(name, c), ct);
            return raw == null ? null : XferBlob.Open(Key, Xid, name, raw);
        }

        protected void PutSignal(string name, byte[] data)
        {
            byte[] blob = XferBlob.Seal(Key, Xid, name, data);
            Do(c => Store.Put(name, blob, c));
        }

        /// <summary>The other side's err signal as a failure of this run.</summary>
        protected XferFail RemoteErr(CancellationToken ct)
        {
            string why;
            string code = XferSignal.ParseErr(GetSignal("err", ct), out why);
            return new XferFail(code ?? "io", "remote " + (why ?? ""), true);
        }

        /// <summary>
        /// Waits for the lock file, saying "XF wait-lock" once. Nothing touches the store before
        /// the lock is held.
        /// </summary>
        protected IDisposable TakeLock(string path)
        {
            bool said = false;
            while (true)
            {
                IDisposable l;
                try { l = XferIo.TryLock(path); }
                catch (Exception e) { throw XferIo.Fail(e, "lock"); }
                if (l != null) return l;
                if (!said)
                {
                    said = true;
                    Out("XF wait-lock");
                }
                Sleep(TimeSpan.FromMilliseconds(200), Ct);
            }
        }

        /// <summary>
        /// n workers and one poller on their own threads. When the workers are done the poller is
        /// cancelled through PollCt. The first real failure cancels everything and is rethrown.
        /// </summary>
        protected void RunWorkers(int n, Action worker, Action poller)
        {
            Exception first = null;
            object gate = new object();
            using (var pollCts = CancellationTokenSource.CreateLinkedTokenSource(Ct))
            {
                PollCt = pollCts.Token;
                Action<Action> guard = a =>
                {
                    try { a(); }
                    catch (OperationCanceledException) { }
                    catch (Exception e)
                    {
                        lock (gate) { if (first == null) first = e; }
                        try { _runCts.Cancel(); } catch (ObjectDisposedException) { }
                    }
                };
                var threads = new List<Thread>();
                for (int i = 0; i < Math.Max(1, n); i++)
                    threads.Add(new Thread(() => guard(worker)) { IsBackground = true, Name = "xfer-worker" });
                var pt = new Thread(() => guard(poller)) { IsBackground = true, Name = "xfer-poller" };
                foreach (var t in threads) t.Start();
                pt.Start();
                foreach (var t in threads) t.Join();
                pollCts.Cancel();
                pt.Join();
                PollCt = Ct;
            }
            if (first != null) ExceptionDispatchInfo.Capture(first).Throw();
            Ct.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Entry of the remote helper: <c>xfer-recv|xfer-send|xfer-probe &lt;b64&gt;</c>. Prints only
        /// XF lines. Exit 0 ok, 1 failed or cancelled, 2 refused arguments, 3 ticket or session
        /// over.
        /// </summary>
        public static int Helper(string[] args)
        {
            object gate = new object();
            var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            Action<string> say = l =>
            {
                lock (gate)
                {
                    try { stdout.WriteLine(l); } catch (IOException) { }
                }
            };
            string mode = args.Length > 0 ? args[0] : null;
            if (mode == "xfer-probe")
            {
                string nonce = args.Length == 2 ? XferArgs.DecodeProbe(args[1]) : null;
                if (nonce == null)
                {
                    say("XF err args probe");
                    return 2;
                }
                say("XF probe 1 " + nonce);
                return 0;
            }
            string why = "size";
            XferArgs a = args.Length == 2 ? XferArgs.Decode(args[1], out why) : null;
            if (a == null)
            {
                say("XF err args " + why);
                return 2;
            }
            var store = new HttpXferStore(a.Url, a.Sid, a.Xid, a.Token);
            var o = new XferOptions { Chunk = a.Chunk, Parallel = a.Parallel, Out = say };
            XferResult r;
            using (var cts = new CancellationTokenSource())
            {
                ConsoleCancelEventHandler onCancel = (s, e) =>
                {
                    e.Cancel = true;
                    try { cts.Cancel(); } catch (ObjectDisposedException) { }
                };
                Console.CancelKeyPress += onCancel;
                try
                {
                    if (mode == "xfer-recv")
                        r = new XferReceiver(store, a.Key, a.Xid, a.Path, a.Replace, o).Run(cts.Token);
                    else
                    {
                        o.SenderLock = XferOptions.DefaultSenderLock(a.Xid);
                        r = new XferSender(store, a.Key, a.Xid, a.Path, o).Run(cts.Token);
                    }
                }
                finally { Console.CancelKeyPress -= onCancel; }
            }
            if (r.Ok) return 0;
            return r.Outcome == XferOutcome.Auth || r.Outcome == XferOutcome.Ended ? 3 : 1;
        }
    }
}
