/*
 * Moves one file between a receiver and a sender through a shared store of named blobs. Besides
 * the sealed chunks, the store holds the signals "m" (manifest), "need", "done" and "err". The
 * sender scans or is given a manifest, publishes it or checks it against the published one, and
 * uploads the chunks that are needed. Its poller re-uploads chunks that vanish and follows the
 * receiver's need list until "done" appears. The receiver waits for the manifest and resumes from
 * a saved state and part file beside the target when they match. It writes verified chunks at
 * their offsets and re-hashes the whole part, refetching each bad chunk at most once. It then
 * moves the part into place and posts "done".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Torromex.RemoteSupport
{
    /// <summary>
    /// المستقبل. يبقى ما دامت المحاولة حيّة — حتى يكتمل، أو يفشل، أو يُلغى.
    /// </summary>
    internal sealed class XferReceiver : XferRun
    {
        /// <summary>
        /// Guards _queue, _queued, _marked and the bits of _st. Workers and the lister wait on and
        /// pulse this same object.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Serialises seeking and writing on the shared part stream. It is kept apart from _gate so
        /// that a slow disk write does not hold up the lister or the state bits.
        /// </summary>
        private readonly object _fileGate = new object();
        private readonly Queue<int> _queue = new Queue<int>();
        private readonly string _dest;
        private readonly bool _replace;
        /// <summary>
        /// True while chunk i sits in the queue or is being fetched, so the lister does not enqueue
        /// it twice. It is cleared when a fetch does not succeed.
        /// </summary>
        private bool[] _queued;
        /// <summary>
        /// Number of chunks marked in the state. Workers leave once it reaches the manifest's chunk
        /// count.
        /// </summary>
        private int _marked;
        private XferState _st;
        private FileStream _fs;

        public XferManifest Manifest { get; private set; }

        /// <summary>حقائق إضافية تُنسخ إلى حالة الاستئناف.</summary>
        public Dictionary<string, object> StateExtra { get; } = new Dictionary<string, object>();

        /// <summary>
        /// The part, state and lock files sit beside the target and share its name plus a suffix.
        /// </summary>
        public static string PartOf(string dest) { return dest + ".almpart"; }
        public static string StateOf(string dest) { return dest + ".almx"; }
        public static string LockOf(string dest) { return dest + ".almlock"; }

        public XferReceiver(IXferStore store, byte[] key, string xid, string dest, bool replace,
                            XferOptions opts)
            : base(store, key, xid, opts) { _dest = dest; _replace = replace; }

        /// <summary>
        /// كم قطعة لم تصل بعد وليست في الخزنة؛ ‎-1 ما دامت المؤن أو الحالة غير جاهزة.
        /// </summary>
        public int MissingFrom(ICollection<string> names)
        {
            // Counts chunks that are neither marked in the state nor listed in names. For example,
            // with 10 chunks, 6 of them marked, and 2 of the other 4 listed, it returns 2.
            var m = Manifest;
            if (m == null) return -1;
            lock (_gate)
            {
                // Manifest is set in Body before _st, so a caller can see a manifest while the
                // state is still missing.
                if (_st == null) return -1;
                int n = 0;
                for (int i = 0; i < m.Count; i++)
                    if (!XferBits.Get(_st.Bits, i) && !names.Contains(XferC.ChunkName(i)))
                        n++;
                return n;
            }
        }

        protected override void Body()
        {
            using (TakeLock(LockOf(_dest)))
            {
                // Blocks without a timeout until the sender publishes "m", or fails if "err"
                // appears first.
                var m = Manifest = WaitManifest();
                R.Sha = m.Sha;
                R.Size = m.Size;
                string part = PartOf(_dest), statePath = StateOf(_dest);
                // If the target already hashes to the manifest's sha, the leftovers are deleted
                // and "done" is posted without downloading anything. A differing target fails with
                // "exists" unless replacing is allowed.
                if (File.Exists(_dest))
                {
                    string got;
                    try { got = XferIo.HashFile(_dest); }
                    catch (Exception e) { throw XferIo.Fail(e, "target"); }
                    if (got == m.Sha)
                    {
                        XferIo.TryDelete(part); XferIo.TryDelete(statePath);
                        PutSignal("done", XferSignal.Done(got, m.Size));
                        Stop(XferOutcome.Done);
                        return;
                    }
                    if (!_replace) throw new XferFail("exists", "target differs");
                }
                XferState st = XferState.Load(statePath);
                // A saved state is reused only if it matches the manifest and the part file exists
                // at exactly the final size. Otherwise the part is discarded and a fresh state
                // starts, and only then is free disk space checked.
                if (st == null || !st.Matches(m) || !File.Exists(part) || new FileInfo(part).Length != m.Size)
                {
                    XferIo.TryDelete(part);
                    st = XferState.For(m);
                    CheckDisk(m.Size);
                }
                // Entries from StateExtra overwrite any same-named entries loaded from the saved
                // state.
                foreach (var kv in StateExtra) st.Extra[kv.Key] = kv.Value;
                _st = st;
                try
                {
                    // OpenOrCreate keeps the bytes already in the part file for resuming.
                    // FileShare.Read lets others read it but not write to it.
                    _fs = new FileStream(part, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                                         FileShare.Read, 1 << 16);
                    // Sizing the part to the full length up front makes every chunk write land
                    // inside the file. The stream is disposed here because the using block below
                    // has not yet taken ownership of it.
                    try { _fs.SetLength(m.Size); }
                    catch { _fs.Dispose(); throw; }
                }
                catch (DirectoryNotFoundException) { throw new XferFail("io", "target folder missing"); }
                catch (Exception e) { throw XferIo.Fail(e, "part"); }
                using (_fs)
                {
                    // Written before any chunk arrives, so a fresh start leaves a state file that
                    // matches the manifest.
                    st.Save(statePath);
                    // Records which chunks have already been refetched once. A chunk that fails
                    // the final pass a second time ends the transfer.
                    var refetched = new bool[m.Count];
                    while (true)
                    {
                        // Skips downloading when every chunk is already marked, as on a resume
                        // where all chunks were written.
                        if (!XferBits.All(st.Bits, m.Count)) Download(m, statePath);
                        // Flushes to disk so the final pass reads back exactly what was written.
                        _fs.Flush(true);
                        O.BeforeFinalPass?.Invoke(_fs);
                        string fileSha = null;
                        var bad = FinalPass(m, out fileSha);
                        if (bad.Count == 0)
                        {
                            // Every chunk hash matched, but the whole-file hash still has to equal
                            // the manifest's sha.
                            if (fileSha != m.Sha) throw new XferFail("badsha", "file sha differs");
                            break;
                        }
                        foreach (int i in bad)
                        {
                            if (refetched[i])
                                throw new XferFail("badsha", "chunk " + i + " bad after refetch");
                            refetched[i] = true;
                            // Unmarking a bad chunk makes the next Download round request it again
                            // through "need".
                            XferBits.Set(st.Bits, i, false);
                            R.Refetched++;
                        }
                        st.Save(statePath);
                    }
                }
                // Runs after the using block has closed the part stream, so the file is no longer
                // open when it is moved or replaces the target.
                Place(part);
                XferIo.TryDelete(statePath);
                PutSignal("done", XferSignal.Done(R.Sha, m.Size));
                Stop(XferOutcome.Done);
            }
        }

        /// <summary>ينتظر المرسل أن ينشر المؤن — دون مهلة.</summary>
        private XferManifest WaitManifest()
        {
            while (true)
            {
                var names = ListNames(Ct);
                if (names.Contains("err")) throw RemoteErr(Ct);
                if (names.Contains("m"))
                {
                    var m = XferManifest.Parse(GetSignal("m", Ct));
                    if (m == null) throw new XferFail("io", "manifest unreadable");
                    return m;
                }
                Sleep(O.ReceiverPoll, Ct);
            }
        }

        /// <summary>
        /// If the drive root cannot be resolved (ArgumentException or IOException), the check is
        /// skipped rather than failing. For example, with a 5 GB size and 4 GB free, it throws
        /// "nodisk".
        /// </summary>
        private void CheckDisk(long size)
        {
            long free;
            try { free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_dest))).AvailableFreeSpace; }
            catch (ArgumentException) { return; }
            catch (IOException) { return; }
            if (free < size) throw new XferFail("nodisk", "need " + size + " free " + free);
        }

        private void Download(XferManifest m, string statePath)
        {
            lock (_gate)
            {
                // Resets the queue for each round. _marked starts from the chunks already marked,
                // so workers stop as soon as the remaining ones are written.
                _queue.Clear();
                _queued = new bool[m.Count];
                _marked = XferBits.Count(_st.Bits, m.Count);
            }
            // The need signal carries the inverted bits (the chunks still missing) tagged with the
            // manifest sha. ApplyNeed on the sender ignores a need list whose sha differs.
            PutSignal("need", XferSignal.Need(m.Sha, XferBits.Invert(_st.Bits, m.Count)));
            RunWorkers(O.Parallel, () => Worker(m, statePath), () => Lister(m));
        }

        /// <summary>
        /// يراقب أسماء الخزنة ويصفّ القطع الجديدة للعمّال. لا مهلة تُنهي المحاولة:
        /// عند الخمول يُبطئ الاستطلاع فقط.
        /// </summary>
        private void Lister(XferManifest m)
        {
            var ct = PollCt;
            var last = DateTime.UtcNow;
            int reportedMarked = -1;
            while (true)
            {
                var names = ListNames(ct);
                if (names.Contains("err")) throw RemoteErr(ct);
                // If "m" is missing from the store, the transfer is treated as gone.
                if (!names.Contains("m")) throw new XferFail("io", "transfer gone", true);
                var fresh = new List<int>();
                foreach (string n in names)
                {
                    // Only names that map to an index inside 0..Count-1 become candidates. Other
                    // names in the store are ignored.
                    int i = XferC.ChunkIndex(n);
                    if (i >= 0 && i < m.Count) fresh.Add(i);
                }
                // Sorting makes lower chunk indices reach the queue first.
                fresh.Sort();
                bool changed = false;
                lock (_gate)
                {
                    foreach (int i in fresh)
                        if (!XferBits.Get(_st.Bits, i) && !_queued[i])
                        {
                            _queued[i] = true;
                            _queue.Enqueue(i);
                            changed = true;
                        }
                    // A change in the written count also resets the idle clock, so a slow stretch
                    // of writes does not slow the polling.
                    if (_marked != reportedMarked)
                    {
                        // تقدُّم الكتابة يُعدّ نشاطاً وإن لم تتغيّر أسماء الخزنة.
                        reportedMarked = _marked;
                        changed = true;
                    }
                    Monitor.PulseAll(_gate);
                }
                if (changed) last = DateTime.UtcNow;
                // After O.IdleAfter passes with no new chunks and no new writes, polling switches
                // to O.ReceiverIdlePoll. Any change switches it back to O.ReceiverPoll.
                Sleep(DateTime.UtcNow - last > O.IdleAfter ? O.ReceiverIdlePoll : O.ReceiverPoll, ct);
            }
        }

        private void Worker(XferManifest m, string statePath)
        {
            // Each worker owns its own hash object, so no hash instance is used from two threads.
            using (var sha = new System.Security.Cryptography.SHA256Cng())
            {
                while (true)
                {
                    int i;
                    lock (_gate)
                    {
                        // The 100 ms timed wait lets a worker notice cancellation even when no
                        // pulse comes.
                        while (_marked < m.Count && _queue.Count == 0)
                        {
                            Ct.ThrowIfCancellationRequested();
                            Monitor.Wait(_gate, TimeSpan.FromMilliseconds(100));
                        }
                        // Pulsing before returning wakes the other waiting workers so they also
                        // see that all chunks are marked.
                        if (_marked >= m.Count) { Monitor.PulseAll(_gate); return; }
                        i = _queue.Dequeue();
                    }
                    bool got = false;
                    try { got = Fetch(m, i, statePath, sha); }
                    finally
                    {
                        // If the fetch returned false or threw, the flag is cleared so the lister
                        // can queue the chunk again from a later listing.
                        if (!got) lock (_gate) { _queued[i] = false; }
                    }
                }
            }
        }

        private bool Fetch(XferManifest m, int i, string statePath, System.Security.Cryptography.SHA256 sha)
        {
            string name = XferC.ChunkName(i);
            byte[] blob = Call(ct => Store.Get(name, ct));
            // A missing blob is not an error. The chunk is requeued once the lister sees its name
            // again.
            if (blob == null) return false;
            int len = XferC.ChunkLen(m.Size, m.Chunk, i);
            byte[] text = XferBlob.Open(Key, Xid, name, blob);
            // Checks the opened chunk's length and SHA-256 hex against the manifest before
            // anything touches the part file.
            if (text == null || text.Length != len ||
                XferC.Hex(sha.ComputeHash(text)) != m.Hashes[i])
            {
                // قطعة تالفة: تُمحى من الخزنة ليرفعها المرسل من جديد.
                Do(ct => Store.Delete(name, ct));
                return false;
            }
            int marked;
            lock (_fileGate)
            {
                try
                {
                    // The offset is index times chunk size, computed as long. For example, chunk 3
                    // with a 4 MiB chunk size writes at byte 12 MiB.
                    _fs.Position = (long)i * m.Chunk;
                    _fs.Write(text, 0, text.Length);
                    // Flushing to disk before the state is saved means a saved bit never names a
                    // chunk whose bytes are still in a buffer.
                    _fs.Flush(true);
                }
                catch (Exception e) { throw XferIo.Fail(e, "part"); }
            }
            lock (_gate)
            {
                XferBits.Set(_st.Bits, i, true);
                try { _st.Save(statePath); }
                catch (Exception e) { throw XferIo.Fail(e, "state"); }
                // _marked is incremented only after the state file is saved, so workers stop only
                // once every bit is on disk.
                marked = ++_marked;
                Monitor.PulseAll(_gate);
            }
            // Several workers update these shared counters at once, hence the Interlocked calls.
            Interlocked.Add(ref R.PlainBytes, len);
            Interlocked.Add(ref R.WireBytes, blob.Length);
            Interlocked.Increment(ref R.Moved);
            Report(false, marked, m.Count);
            return true;
        }

        /// <summary>تمريرة أخيرة على الملف الجزئي: تجزئة كل قطعة وتجزئة الملف كلّه.</summary>
        private List<int> FinalPass(XferManifest m, out string fileSha)
        {
            var bad = new List<int>();
            // The buffer holds one chunk, capped at the file size and at least 1 byte. For
            // example, a 1000-byte file with 4 MiB chunks gets a 1000-byte buffer.
            byte[] buf = new byte[Math.Max(1, (int)Math.Min(m.Chunk, m.Size))];
            using (var fsha = new System.Security.Cryptography.SHA256Cng())
            using (var csha = new System.Security.Cryptography.SHA256Cng())
            {
                try
                {
                    _fs.Position = 0;
                    for (int i = 0; i < m.Count; i++)
                    {
                        Ct.ThrowIfCancellationRequested();
                        int len = XferC.ChunkLen(m.Size, m.Chunk, i);
                        // Reads the chunks in sequence from offset 0. Because the part was sized
                        // to m.Size, a short read means it shrank.
                        if (XferIo.ReadExact(_fs, buf, len) != len)
                            throw new XferFail("io", "part shorter");
                        if (XferC.Hex(csha.ComputeHash(buf, 0, len)) != m.Hashes[i]) bad.Add(i);
                        // The same bytes feed the whole-file hash incrementally, so the part is
                        // read only once.
                        fsha.TransformBlock(buf, 0, len, null, 0);
                    }
                }
                catch (Exception e) when (!(e is OperationCanceledException)) { throw XferIo.Fail(e, "part"); }
                // Finishing with an empty block completes the hash. A file with zero chunks yields
                // the hash of empty input.
                fsha.TransformFinalBlock(new byte[0], 0, 0);
                fileSha = XferC.Hex(fsha.Hash);
            }
            return bad;
        }

        private void Place(string part)
        {
            try
            {
                if (File.Exists(_dest))
                {
                    // The target may have been created during the download. Without replace, the
                    // part is left in place and the transfer fails.
                    if (!_replace) throw new XferFail("exists", "target appeared");
                    // File.Replace is called with no backup file and with metadata errors ignored.
                    File.Replace(part, _dest, null, true);
                }
                else File.Move(part, _dest);
            }
            catch (Exception e) when (!(e is XferFail)) { throw XferIo.Fail(e, "target"); }
        }
    }

    /// <summary>
    /// المرسل: يمسح المصدر إلى مؤن ثم يرفع القطع المطلوبة مختومةً إلى الخزنة، ويعيد رفع
    /// ما يختفي منها حتى يعلن المستقبل اكتماله.
    /// </summary>
    internal sealed class XferSender : XferRun
    {
        private readonly string _path;
        /// <summary>
        /// Whether chunk i is believed to be present in the store.
        /// </summary>
        private bool[] _inStore;
        private bool[] _inFlight;
        /// <summary>
        /// Whether the receiver still needs chunk i. All chunks start as needed until a "need"
        /// signal narrows the set.
        /// </summary>
        private bool[] _needed;
        /// <summary>
        /// The poll sequence number that was current when chunk i finished uploading.
        /// </summary>
        private long[] _doneSeq;
        private long _listSeq;
        /// <summary>
        /// Lowest index that may still be pending. It moves back whenever a chunk becomes needed
        /// again or vanishes.
        /// </summary>
        private int _cursor;
        private int _flying;

        public XferManifest Manifest { get; private set; }

        private readonly object _gate = new object();

        public XferSender(IXferStore store, byte[] key, string xid, string path, XferOptions opts,
                          XferManifest manifest = null)
            : base(store, key, xid, opts) { _path = path; Manifest = manifest; }

        protected override void Body()
        {
            // Without O.SenderLock no lock is taken, and using on null disposes nothing.
            using (var lk = O.SenderLock != null ? TakeLock(O.SenderLock) : null)
            {
                if (Manifest == null)
                {
                    Out("XF scan");
                    try { Manifest = XferManifest.Scan(_path, O.Chunk, Ct, null); }
                    catch (Exception e) when (!(e is OperationCanceledException)) { throw XferIo.Fail(e, "source"); }
                }
                var m = Manifest;
                R.Sha = m.Sha;
                R.Size = m.Size;
                var names = ListNames(Ct);
                if (names.Contains("err")) throw RemoteErr(Ct);
                // If "done" is already in the store, no chunk is uploaded.
                if (names.Contains("done")) { DoneSeen(Ct); return; }
                if (names.Contains("m"))
                {
                    var other = XferManifest.Parse(GetSignal("m", Ct));
                    // A published manifest with a different sha or chunk size means the source or
                    // settings no longer match the earlier attempt.
                    if (other == null || other.Sha != m.Sha || other.Chunk != m.Chunk)
                        throw new XferFail("changed", "manifest in store differs");
                }
                else PutSignal("m", m.ToJson());
                int n = m.Count;
                _inStore = new bool[n];
                _inFlight = new bool[n];
                _needed = new bool[n];
                _doneSeq = new long[n];
                for (int i = 0; i < n; i++)
                {
                    _needed[i] = true;
                    _inStore[i] = names.Contains(XferC.ChunkName(i));
                }
                // Applies a need list left over from an earlier receiver round before uploading
                // starts.
                if (names.Contains("need")) ApplyNeed(Ct);
                RunWorkers(O.Parallel, Worker, Poller);
                Stop(XferOutcome.Sent);
            }
        }

        private void DoneSeen(CancellationToken ct)
        {
            string sha;
            long size;
            // A "done" that does not parse still ends the send as Done. Only a parsed sha that
            // differs fails.
            if (XferSignal.ParseDone(GetSignal("done", ct), out sha, out size) && sha != Manifest.Sha)
                throw new XferFail("badsha", "receiver sha differs", true);
            Stop(XferOutcome.Done);
        }

        /// <summary>يأخذ من المستقبل قائمة القطع التي ما زال يحتاجها.</summary>
        private void ApplyNeed(CancellationToken ct)
        {
            string sha;
            byte[] bits = XferSignal.ParseNeed(GetSignal("need", ct), Manifest.Count, out sha);
            // A need list that does not parse or names another sha is ignored.
            if (bits == null || sha != Manifest.Sha) return;
            lock (_gate)
            {
                for (int i = 0; i < _needed.Length; i++)
                {
                    bool need = XferBits.Get(bits, i);
                    // A chunk that becomes needed again pulls the cursor back so NextPending
                    // reaches it.
                    if (need && !_needed[i]) _cursor = Math.Min(_cursor, i);
                    _needed[i] = need;
                }
                Monitor.PulseAll(_gate);
            }
        }

        /// <summary>
        /// A chunk is satisfied when the receiver does not need it or it is already in the store.
        /// </summary>
        private bool Satisfied(int i) { return !_needed[i] || _inStore[i]; }

        private int NextPending()
        {
            while (_cursor < _needed.Length && Satisfied(_cursor)) _cursor++;
            for (int i = _cursor; i < _needed.Length; i++)
                if (!Satisfied(i) && !_inFlight[i]) return i;
            return -1;
        }

        private void Worker()
        {
            var m = Manifest;
            byte[] buf = new byte[Math.Max(1, (int)Math.Min(m.Chunk, m.Size))];
            using (var sha = new System.Security.Cryptography.SHA256Cng())
            using (var fs = m.Count == 0 ? null : OpenSource())
            {
                while (true)
                {
                    int i;
                    lock (_gate)
                    {
                        while ((i = NextPending()) < 0)
                        {
                            // Without O.UntilDone, a worker leaves once nothing is pending and no
                            // upload is running. With it set, the worker only leaves through an
                            // exception such as cancellation.
                            if (!O.UntilDone && _cursor >= _needed.Length && _flying == 0)
                            {
                                Monitor.PulseAll(_gate);
                                return;
                            }
                            Ct.ThrowIfCancellationRequested();
                            Monitor.Wait(_gate, 100);
                        }
                        // Marked in flight before the lock is released, so no other worker picks
                        // the same chunk.
                        _inFlight[i] = true;
                        _flying++;
                    }
                    bool sent = false;
                    try { sent = Upload(i, fs, buf, sha); }
                    finally
                    {
                        lock (_gate)
                        {
                            _inFlight[i] = false;
                            _flying--;
                            if (sent)
                            {
                                _inStore[i] = true;
                                // Because _doneSeq equals the current poll number, a listing that
                                // began before this upload finished cannot mark the chunk as
                                // vanished.
                                _doneSeq[i] = _listSeq;
                            }
                            Monitor.PulseAll(_gate);
                        }
                    }
                    int done, total;
                    lock (_gate)
                    {
                        // Progress is needed chunks in the store out of all needed chunks.
                        total = _needed.Count(x => x);
                        done = Enumerable.Range(0, _needed.Length).Count(k => _needed[k] && _inStore[k]);
                    }
                    Report(true, done, total);
                }
            }
        }

        private FileStream OpenSource()
        {
            try
            {
                // Other processes may keep reading, writing or deleting the source. Changes are
                // caught by the hash check in Upload.
                return new FileStream(_path, FileMode.Open, FileAccess.Read,
                                      FileShare.Read | FileShare.Write | FileShare.Delete,
                                      1 << 16, FileOptions.RandomAccess);
            }
            catch (Exception e) { throw XferIo.Fail(e, "source"); }
        }

        private bool Upload(int i, FileStream fs, byte[] buf, System.Security.Cryptography.SHA256 sha)
        {
            var m = Manifest;
            int len = XferC.ChunkLen(m.Size, m.Chunk, i);
            try
            {
                fs.Position = (long)i * m.Chunk;
                if (XferIo.ReadExact(fs, buf, len) != len)
                    throw new XferFail("changed", "chunk " + i + " shorter");
            }
            catch (Exception e) when (!(e is XferFail)) { throw XferIo.Fail(e, "source"); }
            // Each chunk is re-read and compared with the manifest hash. A chunk that changed
            // aborts the send instead of uploading bytes the receiver would reject.
            if (XferC.Hex(sha.ComputeHash(buf, 0, len)) != m.Hashes[i])
                throw new XferFail("changed", "chunk " + i + " differs");
            string name = XferC.ChunkName(i);
            // Sealed with the key, the transfer id and the chunk name, the same three values the
            // receiver passes to XferBlob.Open.
            byte[] blob = XferBlob.Seal(Key, Xid, name, buf, 0, len);
            Do(ct => Store.Put(name, blob, ct));
            Interlocked.Add(ref R.PlainBytes, len);
            Interlocked.Add(ref R.WireBytes, blob.Length);
            Interlocked.Increment(ref R.Moved);
            return true;
        }

        private void Poller()
        {
            var m = Manifest;
            var ct = PollCt;
            while (true)
            {
                // Sleeps first because Body has just listed the store.
                Sleep(O.SenderPoll, ct);
                long seq;
                // The number is taken before listing. Only chunks finished before this listing
                // (_doneSeq < seq) can be declared missing.
                lock (_gate) { seq = ++_listSeq; }
                var names = ListNames(ct);
                if (names.Contains("err")) throw RemoteErr(ct);
                if (names.Contains("done")) { DoneSeen(ct); return; }
                if (!names.Contains("m")) throw new XferFail("io", "transfer gone", true);
                if (names.Contains("need")) ApplyNeed(ct);
                lock (_gate)
                {
                    for (int i = 0; i < m.Count; i++)
                    {
                        if (names.Contains(XferC.ChunkName(i))) _inStore[i] = true;
                        else if (_inStore[i] && !_inFlight[i] && _doneSeq[i] < seq)
                        {
                            // قطعة رُفعت قبل هذا الاستطلاع ثم اختفت من الخزنة: تُرفع من جديد.
                            _inStore[i] = false;
                            _cursor = Math.Min(_cursor, i);
                        }
                    }
                    Monitor.PulseAll(_gate);
                }
            }
        }
    }
}
