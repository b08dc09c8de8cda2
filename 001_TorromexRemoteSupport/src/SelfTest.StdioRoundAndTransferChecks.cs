/*
 * These are network-free self-tests. One routine points the process's standard input and output
 * handles at a pipe pair just long enough to build the console streams, then puts the handles
 * back. It then checks four things on those streams: a read that finds data already written, reads
 * that block until data arrives, a 64KB write that reaches the other end, and end-of-stream
 * returning zero bytes. The remaining code drives the chunked-transfer sender and receiver against
 * an in-memory fake store that both sides share, using millisecond backoff and poll intervals so
 * each run finishes quickly. XferChecks creates a unique temporary directory, runs each check
 * group in isolation and deletes the directory afterwards; the helpers build random keys, ids,
 * deterministic test files and independent SHA-256 digests that serve as the reference.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Torromex.RemoteSupport
{
    /// <summary>
    /// اختبارات ذاتية لا تحتاج شبكةً.
    /// تختبر الإدخال/الإخراج المزدوج على أنبوبٍ حقيقي: قراءةٌ تأخذ ما كُتب قبلها، وقراءاتٌ تنتظر
    /// ثم تأخذ ما كُتب بعدها، وخرج 64KB يصل كما هو، وإغلاق الطرف الآخر يعيد 0.
    /// وتختبر النقل بالقطع على مخزنٍ زائف.
    /// </summary>
    internal static partial class SelfTest
    {
        /// <summary>رزمة إدخال/إخراج واحدة: تُحدَّد قنوات ssh بدل قنوات الوحدة ثم يُعاد تعيينها حتماً.</summary>
        private static void StdioRound(string label, StdPipes pp)
        {
            // Disposing the pipe pair through using means it is released even when a hung read
            // makes the method return early below.
            using (pp)
            {
                // The current standard handles are saved so the process's console can be restored
                // once the streams exist.
                IntPtr oldIn = StdPipes.GetStdHandle(StdPipes.STD_INPUT_HANDLE);
                IntPtr oldOut = StdPipes.GetStdHandle(StdPipes.STD_OUTPUT_HANDLE);
                Stream cin;
                Stream sout;
                // Both streams are created while the pipe ends are installed as the standard
                // handles, so the streams built in between see the pipe ends.
                StdPipes.SetStdHandle(StdPipes.STD_INPUT_HANDLE, pp.ChildIn);
                StdPipes.SetStdHandle(StdPipes.STD_OUTPUT_HANDLE, pp.ChildOut);
                // The finally block restores the original handles even if building a stream
                // throws; without it, later console output would keep going into the pipe.
                try { cin = StdStream.Input(); sout = StdStream.Output(); }
                finally { StdPipes.SetStdHandle(StdPipes.STD_INPUT_HANDLE, oldIn); StdPipes.SetStdHandle(StdPipes.STD_OUTPUT_HANDLE, oldOut); }

                // A fixed seed gives the same bytes on every run, so a failure repeats exactly.
                var rnd = new Random(192);
                // أطوالٌ مختلفة: الأولى مكتوبةٌ قبل القراءة، والباقي بعد أن تبدأ القراءة بالانتظار
                int[] rounds = { 33, 1432, 48, 16 };
                // Round 0 is written before the read starts. Rounds 1 to 3 are written 150ms after
                // the read has started, so they exercise a read that is already blocked. Mixed
                // lengths (33, 1432, 48, 16) vary the read sizes.
                for (int r = 0; r < rounds.Length; r++)
                {
                    var data = new byte[rounds[r]]; rnd.NextBytes(data);
                    if (r == 0) pp.ParentWrite(data);        // مخزّنةٌ بانتظار الطلب
                    // ReadOnce starts a single read on cin in the thread it returns as waiter. Its
                    // result object later carries either Value or Error.
                    var reader = ReadOnce(cin, out Thread waiter);
                    if (r > 0) { Thread.Sleep(150); pp.ParentWrite(data); }   // القارئ ينتظر قبل الكتابة
                    // The 3-second bound turns a hung read into a failed check instead of stalling
                    // the whole self-test.
                    bool done = waiter.Join(3000);
                    string what = label + ": القراءة " + (r + 1) + " " + (r == 0 ? "تأخذ ما كُتب قبلها" : "تنتظر ثم تأخذ ما كُتب بعدها");
                    // A round passes only if the read finished, raised no error and returned
                    // exactly the written bytes. For example, round 2 must return all 1432 bytes
                    // from one ReadOnce.
                    bool ok = done && reader.Error == null && reader.Value != null && reader.Value.SequenceEqual(data);
                    Check(what, ok, done
                        ? (reader.Error != null ? reader.Error.Message : "got " + reader.Value?.Length + " of " + data.Length)
                        : "علقت 3 ثوانٍ");
                    // A read still pending on cin would compete with the next round's read, so the
                    // remaining rounds are skipped.
                    if (!done) return;                       // قارئٌ عالق ⇒ لا رزمة تالية
                }

                // الخرج: 64KB تُكتب من طرف الوحدة وتُقرأ كاملةً من الطرف الآخر.
                var big = new byte[XChunk]; rnd.NextBytes(big);
                // These locals are filled in by the two thread lambdas and are read only after the
                // joins.
                byte[] back = null; Exception wErr = null;
                // The reader runs alongside the writer so a pipe buffer smaller than 64KB is
                // drained while writing. Otherwise the writer could block with nobody emptying the
                // pipe.
                var rt = new Thread(() => back = pp.ParentReadExactly(big.Length)) { IsBackground = true };
                var wt = new Thread(() => { try { sout.Write(big, 0, big.Length); sout.Flush(); } catch (Exception ex) { wErr = ex; } }) { IsBackground = true };
                rt.Start(); wt.Start();
                // The writer is joined first, then the reader, each for up to 5 seconds, so this
                // step can wait up to 10 seconds in total.
                bool wDone = wt.Join(5000), rDone = rt.Join(5000);
                Check(label + ": الخرج 64KB يصل كما هو", wDone && rDone && wErr == null && back != null && back.SequenceEqual(big),
                    "writer " + wDone + " reader " + rDone + " " + (wErr == null ? null : wErr.Message) + " got " + back?.Length);

                // قارئٌ عالق + إغلاق المنتج لطرفه ⇒ 0 بايت لا خطأ
                var lost = ReadOnce(cin, out Thread lostWaiter);
                // The pause lets the read start waiting before the write end goes away, so the
                // test covers end-of-stream on a blocked read.
                Thread.Sleep(150);
                // Closing the parent's write end is what should make the pending read return 0
                // bytes rather than an error.
                pp.CloseParentWrite();
                bool eofDone = lostWaiter.Join(3000);
                // A null Value counts as failure here, so only a finished read that returned an
                // empty array passes.
                Check(label + ": إغلاق ssh لطرفه ⇐ القراءة تعود 0", eofDone && lost.Error == null && lost.Value != null && lost.Value.Length == 0,
                    eofDone ? (lost.Error != null ? lost.Error.Message : "got " + lost.Value?.Length) : "علقت");

                // The streams are disposed here, before the using block disposes the pipe pair
                // they were built on.
                cin.Dispose(); sout.Dispose();
            }
        }

        // ------------- اختبارات القطع (دون شبكة) ----------------

        private static XferOptions XOpts(List<string> lines = null) => new XferOptions
        {
            Chunk = XChunk, Parallel = 4,
            BackoffBase = TimeSpan.FromMilliseconds(1), BackoffCap = TimeSpan.FromMilliseconds(20),
            SenderPoll = TimeSpan.FromMilliseconds(15), ReceiverPoll = TimeSpan.FromMilliseconds(10),
            ReceiverIdlePoll = TimeSpan.FromMilliseconds(20), IdleAfter = TimeSpan.FromMilliseconds(300),
            Out = lines == null ? (Action<string>)null : delegate (string l) { lock (lines) lines.Add(l); },
        };
        /// <summary>
        /// Each test gets a fresh 64-byte key from the cryptographic generator, so blobs sealed in
        /// one test cannot be opened with another test's key.
        /// </summary>
        private static byte[] NewKey()
        {
            var k = new byte[64];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(k);
            return k;
        }
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes.
        /// </summary>
        private static string NewXid() => Guid.NewGuid().ToString("N");
        /// <summary>
        /// This is valid only while XferChecks has set _xdir to its temporary directory.
        /// </summary>
        private static string XPath(string name) => Path.Combine(_xdir, name);
        /// <summary>ملف اختبارٍ بقطعٍ عشوائية وقطعٍ نصّية (قابلةٍ للضغط) بالتناوب، بحجمٍ محدَّد.</summary>
        private static string MakeFile(string name, int size, int seed)
        {
            // The seed makes the file content reproducible, and different seeds give different
            // files.
            var rnd = new Random(seed);
            var data = new byte[size];
            // The text line includes the seed, so even the compressible blocks differ between
            // files.
            var text = Encoding.ASCII.GetBytes("ralvarex line " + seed + " -- 0123456789 abcdefghij\r\n");
            int pos = 0, mode = 0;
            // The file is filled one XChunk block at a time: even blocks get random bytes and odd
            // blocks get the repeating text line. For example, size = 2*XChunk+5 gives a random
            // block, a text block and a 5-byte random tail.
            while (pos < size)
            {
                // Only the last block can be shorter than XChunk; take limits it to the bytes that
                // are left.
                int take = Math.Min(XChunk, size - pos);
                if (mode % 2 == 0) { var blk = new byte[take]; rnd.NextBytes(blk); Buffer.BlockCopy(blk, 0, data, pos, take); }
                else for (int i = 0; i < take; i++) data[pos + i] = text[(i + mode) % text.Length];
                // pos always advances a full XChunk, even after a short last block; the loop still
                // ends because pos then reaches or passes size.
                pos += XChunk; mode++;
            }
            string p = XPath(name);
            File.WriteAllBytes(p, data);
            return p;
        }
        /// <summary>
        /// SHA256Managed gives a second, independent digest, and XferC.Hex formats it like the
        /// transfer code's hashes so plain string comparison works.
        /// </summary>
        private static string ShaManaged(byte[] b, int off, int len)
        {
            using (var s = new SHA256Managed()) return XferC.Hex(s.ComputeHash(b, off, len));
        }
        private static string ShaManaged(string path)
        {
            // A missing file returns "missing", which never equals a real hex digest, so
            // comparisons fail instead of throwing.
            if (!File.Exists(path)) return "missing";
            return ShaManaged(File.ReadAllBytes(path), 0, (int)new FileInfo(path).Length);
        }
        /// <summary>يشغّل المرسِل والمستلم معاً على مخزنٍ زائف مشترك ويعيد نتيجتيهما.</summary>
        private static XferResult[] Pair(FakeXferStore st, byte[] key, string xid, string src, string dest,
            XferOptions so, XferOptions ro, bool replace = false, XferManifest m = null, Action<XferReceiver> setup = null)
        {
            // The 60-second token cancels both sides if a run stalls, so WaitAll cannot hang
            // forever.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
            {
                // Sender and receiver share the same store, key and xid. setup lets a caller
                // adjust the receiver before either side starts.
                var snd = new XferSender(st, key, xid, src, so, m);
                var rcv = new XferReceiver(st, key, xid, dest, replace, ro);
                if (setup != null) setup(rcv);
                // Both sides run at the same time on the thread pool, which is what lets the
                // receiver pick up chunks while the sender is still uploading.
                var st1 = Task.Run(() => snd.Run(cts.Token));
                var rt = Task.Run(() => rcv.Run(cts.Token));
                // If either Run throws, WaitAll rethrows it as an AggregateException, which the
                // isolation loop in XferChecks reports as a failed check.
                Task.WaitAll(st1, rt);
                // The results come back in a fixed order: index 0 is the sender and index 1 is the
                // receiver.
                return new[] { st1.Result, rt.Result };
            }
        }
        /// <summary>
        /// Runs the sender alone with default options and no precomputed manifest, for setting up a
        /// store before a receiver runs.
        /// </summary>
        private static XferResult SendAll(FakeXferStore st, byte[] key, string xid, string src)
        {
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                return new XferSender(st, key, xid, src, XOpts(), null).Run(cts.Token);
        }
        /// <summary>
        /// When o is omitted the default options are used, and replace defaults to false.
        /// </summary>
        private static XferResult Receive(FakeXferStore st, byte[] key, string xid, string dest, bool replace = false, XferOptions o = null)
        {
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                return new XferReceiver(st, key, xid, dest, replace, o ?? XOpts()).Run(cts.Token);
        }
        /// <summary>
        /// Maps indices 0 to count-1 to their store object names, so PUT and GET counts can be
        /// checked chunk by chunk.
        /// </summary>
        private static IEnumerable<string> ChunkNames(int count) => Enumerable.Range(0, count).Select(XferC.ChunkName);

        /// <summary>كل فحوص النقل بالقطع: كتل، ضغط، بيان، مزدوجات، استئناف المرسِل والمستلم، need، تغيّر المصدر، الهدف، سلامة، إرشادات، وجه القرار.</summary>
        private static void XferChecks()
        {
            Console.WriteLine("F191 النقل بالقطع");
            // The random 8-hex-digit suffix gives each run its own directory, so leftovers from a
            // previous run cannot affect this one.
            _xdir = Path.Combine(Path.GetTempPath(), "alm-xfer-selftest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(_xdir);
            // The finally block removes the directory even if a check group throws, and it ignores
            // any failure to delete.
            try
            {
                // كل فحصٍ في عزلٍ: استثناءٌ في واحدٍ لا يلغي الباقين (لا تجاهل صامت أيضاً)
                foreach (var check in new Action[] { XferBlobChecks, XferManifestChecks, XferPairChecks,
                    XferSenderResumeChecks, XferReceiverResumeChecks, XferNeedChecks, XferChangedChecks,
                    XferTargetChecks, XferCorruptChecks, XferEmptyAndStopChecks, XferLockChecks,
                    XferHttpChecks, XferQuoteChecks, XferConfigChecks, XferArgsChecks, XferOperatorChecks })
                    try { check(); }
                    catch (Exception ex) { Check(check.Method.Name + " ran without throwing", false, ex.ToString()); }
            }
            finally { try { Directory.Delete(_xdir, true); } catch { } }
        }

        /// <summary>
        /// Seals and reopens nine kinds of content, compares the compression flag with an
        /// independent gzip measurement, and shows that any change to the bytes, xid, name or key
        /// stops a blob from opening.
        /// </summary>
        private static void XferBlobChecks()
        {
            byte[] key = NewKey();
            string xid = NewXid();
            var rnd = new Random(7);
            var random = new byte[XChunk]; rnd.NextBytes(random);
            var marker = Encoding.ASCII.GetBytes("RALVAREX-PLAINTEXT-MARKER-");
            var text = new byte[XChunk]; for (int i = 0; i < text.Length; i++) text[i] = marker[i % marker.Length];
            // mix(p) returns the text block with its first p percent overwritten by random bytes.
            // For example, mix(50) is half random and half marker text; the cut point is
            // Length*p/100 using integer division.
            Func<int, byte[]> mix = randomPct =>
            {
                var b = (byte[])text.Clone();
                Buffer.BlockCopy(random, 0, b, 0, b.Length * randomPct / 100);
                return b;
            };
            // Performs a plain byte-by-byte search for the marker at every offset of the array.
            Func<byte[], bool> hasMarker = at =>
            {
                for (int from = 0; from + marker.Length <= at.Length; from++)
                {
                    int j = 0; while (j < marker.Length && at[from + j] == marker[j]) j++;
                    if (j == marker.Length) return true;
                }
                return false;
            };
            // The contents include a single zero byte and an empty array, to cover the smallest
            // inputs.
            byte[][] contents = { random, text, mix(50), mix(89), mix(91), mix(93), mix(96), new byte[1], new byte[0] };
            bool orig = true, flag = true; string flagWhat = "";
            foreach (var c in contents)
            {
                var blob = XferBlob.Seal(key, xid, "0", c);
                var back = XferBlob.Open(key, xid, "0", blob);
                orig &= back != null && back.SequenceEqual(c);
                int z;
                using (var ms = new MemoryStream())
                {
                    // leaveOpen is true so the MemoryStream stays usable after the GZipStream is
                    // disposed. Disposal writes the gzip footer, so ms.Length is the full
                    // compressed size.
                    using (var g = new GZipStream(ms, CompressionLevel.Fastest, true)) g.Write(c, 0, c.Length);
                    z = (int)ms.Length;
                }
                // Compression is expected when gzip at Fastest needs at most 92 percent of the
                // input, and never for empty input. For example, 1000 bytes compressing to 920
                // should set the flag, while 921 should not. The 89 to 96 percent random mixes sit
                // around that boundary.
                bool expect = c.Length > 0 && z <= c.Length * 0.92;     // الضغط يُعلَّم حين يوفّر 8٪ على الأقل
                // The test reads bit 0 of byte 4 as the compression flag.
                bool got = (blob[4] & 1) != 0;
                if (got != expect) { flag = false; flagWhat += " len=" + c.Length + " z=" + z + " flag=" + blob[4]; }
            }
            Check("★ الكتلة: الذهاب والإياب لتسعة محتويات (عشوائي، نصّي، مخلوط، بايت، فارغ)", orig);
            Check("★ الضغط يُعلَّم فقط حين يوفّر 8٪ أو أكثر (89/91/93/96٪ عشوائي على الحدّ)", flag, flagWhat);
            // تحريف أي بايتٍ في الكتلة يمنع فتحها
            var small = new byte[1000]; rnd.NextBytes(small);
            var sealed_small = XferBlob.Seal(key, xid, "5", small);
            bool tamperOk = true; int firstOpen = -1;
            // Every byte is tried in turn with its lowest bit flipped. Every variant must fail to
            // open, and firstOpen records the first byte position that still opened.
            for (int k = 0; k < sealed_small.Length; k++)
            {
                var t = (byte[])sealed_small.Clone(); t[k] ^= 1;
                if (XferBlob.Open(key, xid, "5", t) != null) { tamperOk = false; if (firstOpen < 0) firstOpen = k; }
            }
            Check("★ تحريف أي بايت (كل الـ" + sealed_small.Length + ") ⇒ لا يُفتح", tamperOk, "opened at byte " + firstOpen);
            // Together with the next two checks, this shows that opening depends on the xid, the
            // object name and the key.
            Check("xid آخر ⇒ لا يُفتح", XferBlob.Open(key, NewXid(), "5", sealed_small) == null);
            // This also covers object names: a blob sealed as "m" must not open as "need".
            Check("idx آخر ⇒ لا يُفتح (القطعة 5 باسم 6، وm باسم need)", XferBlob.Open(key, xid, "6", sealed_small) == null
                && XferBlob.Open(key, xid, "need", XferBlob.Seal(key, xid, "m", small)) == null);
            Check("مفتاحٌ آخر ⇒ لا يُفتح", XferBlob.Open(NewKey(), xid, "5", sealed_small) == null);
            // The unchanged blob must open and match, which shows the failures above are caused by
            // the changes and not by Open always failing.
            Check("الكتلة كما هي تُفتح (المرجع)", ((Func<bool>)(() => { var o = XferBlob.Open(key, xid, "5", sealed_small); return o != null && o.SequenceEqual(small); }))());
            // Fully textual content is expected to compress (flag 1) and mix(96) not to (flag 0).
            // Neither blob may contain the marker bytes in readable form.
            var blobT = XferBlob.Seal(key, xid, "0", text);
            var blobR = XferBlob.Seal(key, xid, "0", mix(96));
            Check("★ ث1: لا نصّ أصلي داخل الكتلة (مضغوطة وغير مضغوطة)",
                ((blobT[4] & 1) == 1) && !hasMarker(blobT) && ((blobR[4] & 1) == 0) && !hasMarker(blobR));
            // ValidName must reject leading zeros, 20000 and above, negatives, letters, path
            // separators, empty, null and a non-ASCII digit.
            Check("الأسماء: m/need/done/err/0/19999 مقبولة، و20000/-1/01/a/../m/m/x مرفوضة",
                new[] { "m", "need", "done", "err", "0", "19999" }.All(XferC.ValidName)
                && !new[] { "20000", "-1", "01", "a", "../m", "m/x", "", null, "٣" }.Any(XferC.ValidName));
        }

        private static void XferManifestChecks()
        {
            // count is a ceiling division: 48 full chunks plus 777 bytes gives 49 chunks, the last
            // one 777 bytes long.
            int size = XChunk * 48 + 777, count = (size + XChunk - 1) / XChunk;
            string p = MakeFile("manifest.bin", size, 11);
            var m = XferManifest.Scan(p, XChunk, CancellationToken.None);
            var all = File.ReadAllBytes(p);
            // tail is the start offset of the last chunk, here 48*XChunk, so its hash is computed
            // over only the remaining size - tail bytes.
            int tail = (m.Count - 1) * XChunk;
            Check("★ البيان: العدد ceil والقطعة الأخيرة الناقصة تُحسب", m.Count == count && m.Size == size
                && m.Hashes[m.Count - 1] == ShaManaged(all, tail, size - tail) && m.Hashes[0] == ShaManaged(all, 0, XChunk), m.Count.ToString());
            Check("★ بصمة الملف كلّه = SHA256Managed على الملف كاملاً (مصدرٌ ثانٍ)", m.Sha == ShaManaged(p), m.Sha);
            // The round trip must keep every field, and Name must be the file name alone, without
            // the directory.
            var back = XferManifest.Parse(m.ToJson());
            Check("البيان يُكتب ويُقرأ كما هو", back != null && back.Sha == m.Sha && back.Count == m.Count && back.Size == m.Size
                && back.Chunk == m.Chunk && back.Hashes.SequenceEqual(m.Hashes) && back.Name == "manifest.bin");
            // Raising count to 50 while size still implies 49 chunks must make Parse reject the
            // manifest.
            var bad = Json.Obj(Encoding.UTF8.GetString(m.ToJson()));
            bad["count"] = m.Count + 1;
            Check("بيانٌ عدده لا يطابق حجمه يُرفض", XferManifest.Parse(XferC.Utf8(bad)) == null);
            // An empty file must give zero chunks and the digest of empty input.
            string empty = XPath("empty-scan.bin"); File.WriteAllBytes(empty, new byte[0]);
            var e = XferManifest.Scan(empty, XChunk, CancellationToken.None);
            Check("الملف الفارغ: count=0 وبصمة الفراغ", e.Count == 0 && e.Size == 0 && e.Sha == ShaManaged(new byte[0], 0, 0));
        }

        private static void XferPairChecks()
        {
            // 48*XChunk+1234 bytes gives 49 chunks, the last one partial.
            string src = MakeFile("pair.bin", XChunk * 48 + 1234, 21);
            byte[] key = NewKey(); string xid = NewXid();
            var st = new FakeXferStore();
            string dest = XPath("pair.out");
            var r = Pair(st, key, xid, src, dest, XOpts(), XOpts());
            // Success also requires a "done" object in the store and the receiver's state and part
            // files to be gone after completion.
            Check("★ المرسِل والمستلم معاً: الهدف مطابق (SHA256Managed) وكُتب done", r[0].Outcome == XferOutcome.Sent && r[1].Outcome == XferOutcome.Complete
                && ShaManaged(dest) == ShaManaged(src) && st.Has("done")
                && !File.Exists(XferReceiver.StateOf(dest)) && !File.Exists(XferReceiver.PartOf(dest)), r[0] + " / " + r[1]);
            // مخزنٌ يفشل كل خامس طلب: كل قطعةٍ تُرفع مرّةً زائدَ عدد مرّات فشلها
            var st2 = new FakeXferStore { FailEvery = 5 };
            string dest2 = XPath("pair-fail.out");
            // The manifest is scanned here only to know the chunk count for the per-chunk PUT
            // audit.
            var mm = XferManifest.Scan(src, XChunk, CancellationToken.None);
            var r2 = Pair(st2, key, NewXid(), src, dest2, XOpts(), XOpts());
            // The PUT count for each chunk must equal one plus its recorded failed PUTs. For
            // example, a chunk that failed twice must show exactly 3 PUTs, and any extra upload
            // shows up in badPuts.
            var badPuts = ChunkNames(mm.Count)
                .Where(n => { int f; return st2.PutsOf(n) != 1 + (st2.FailedPuts.TryGetValue(n, out f) ? f : 0); })
                .ToList();
            // Failures > 10 confirms the injected failures actually happened, so the match is not
            // just a failure-free run.
            Check("★ مع 20٪ من الطلبات تفشل: الهدف مطابق", r2[1].Outcome == XferOutcome.Complete && ShaManaged(dest2) == ShaManaged(src) && st2.Failures > 10, r2[0] + " / " + r2[1] + " failures=" + st2.Failures);
            Check("★ وكل PUT لقطعةٍ مكرّرٌ بقدر فشله فقط", badPuts.Count == 0, string.Join(",", badPuts.Select(n => n + ":" + st2.PutsOf(n))));
        }

        /// <summary>إلغاء المرسِل في أثناء الرفع ثم إعادته: لا تُرفع قطعةٌ موجودةٌ في المخزن مرّةً ثانية.</summary>
        private static void XferSenderResumeChecks()
        {
            // 48*XChunk+99 bytes gives 49 chunks. The 4ms store delay slows the upload enough for
            // a mid-upload cancel.
            string src = MakeFile("sresume.bin", XChunk * 48 + 99, 31);
            byte[] key = NewKey(); string xid = NewXid();
            var st = new FakeXferStore { DelayMs = 4 };
            XferResult partial;
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
            {
                var o = XOpts();
                // The sender is canceled once Done*10 >= Count*4, which is 40 percent. With 49
                // chunks that happens at Done = 20, because 200 >= 196 while 190 < 196.
                o.Progress = p => { if (p.Sending && p.Done * 10 >= p.Count * 4) cts.Cancel(); };
                partial = new XferSender(st, key, xid, src, o, null).Run(cts.Token);
            }
            var mm = XferManifest.Scan(src, XChunk, CancellationToken.None);
            // This records which chunks reached the store before the cancel.
            var inStore = ChunkNames(mm.Count).Where(st.Has).ToList();
            Check("إلغاء المرسِل عند 40٪ ⇒ Canceled وبعض القطع في المخزن",
                partial.Outcome == XferOutcome.Canceled && inStore.Count > 0 && inStore.Count < mm.Count,
                partial + " in-store=" + inStore.Count + "/" + mm.Count);
            // The delay is removed so the resumed run is fast. Its PUT counts add to the first
            // run's.
            st.DelayMs = 0;
            var r = SendAll(st, key, xid, src);
            // Across both runs every chunk and the manifest "m" must have exactly one PUT, which
            // shows the resumed sender skipped objects already present.
            var dupPuts = ChunkNames(mm.Count).Where(n => st.PutsOf(n) != 1).ToList();
            Check("★ الإعادة لا ترفع قطعةً كانت في المخزن (كل قطعةٍ PUT مرّةً واحدة)",
                r.Outcome == XferOutcome.Sent && dupPuts.Count == 0 && st.PutsOf("m") == 1,
                r + " dup=" + string.Join(",", dupPuts) + " m=" + st.PutsOf("m"));
            string dest = XPath("sresume.out");
            // Receiving from the same store confirms the resumed upload holds the right data.
            var rr = Receive(st, key, xid, dest);
            Check("والنتيجة مطابقة", rr.Outcome == XferOutcome.Complete && ShaManaged(dest) == ShaManaged(src), rr.ToString());
        }

        /// <summary>يُلغى المستلم نصف القطع ⇒ .almx فيه النصف ويبقى الهدف غائباً؛ إعادته تجلب النصف الباقي فقط.</summary>
        private static void XferReceiverResumeChecks()
        {
            string src = MakeFile("rresume.bin", XChunk * 48 + 5, 41);
            byte[] key = NewKey(); string xid = NewXid();
            var st = new FakeXferStore();
            // The whole file is uploaded first, so the receiver alone decides which chunks it
            // fetches.
            SendAll(st, key, xid, src);
            st.DelayMs = 4;
            string dest = XPath("rresume.out");
            var have = ReceiveHalf(st, key, xid, dest, out XferResult partial);
            int total = XferManifest.Scan(src, XChunk, CancellationToken.None).Count;
            // With 49 chunks, total/2 is 24 by integer division. The target file must not exist
            // yet, because only the partial data has been written.
            Check("إلغاء المستلم عند 50٪ ⇒ Canceled و\u200E.almx\u200E فيه النصف تقريباً",
                partial.Outcome == XferOutcome.Canceled && have.Count >= total / 2 && have.Count < total && !File.Exists(dest),
                partial + " marked=" + have.Count + "/" + total);
            // GET counts for the marked chunks are saved before resuming. Any later increase shows
            // a chunk was fetched again.
            var gets = have.ToDictionary(i => i, i => st.GetsOf(XferC.ChunkName(i)));
            st.DelayMs = 0;
            var r = Receive(st, key, xid, dest);
            var refetched = have.Where(i => st.GetsOf(XferC.ChunkName(i)) != gets[i]).ToList();
            Check("★ الإعادة لا تجلب قطعةً كانت معلَّمة، والنتيجة مطابقة", r.Outcome == XferOutcome.Complete && refetched.Count == 0
                && ShaManaged(dest) == ShaManaged(src), r + " refetched=" + string.Join(",", refetched));
        }

        /// <summary>قطعٌ معلَّمةٌ عند المستلم ⇒ يطلب بـneed ما ينقصه، ويرفع المرسِل النصف الباقي فقط.</summary>
        private static void XferNeedChecks()
        {
            // The first transfer only serves to leave about half of the chunks marked in the
            // receiver's state for dest.
            string src = MakeFile("need.bin", XChunk * 48 + 4321, 51);
            byte[] key = NewKey(); string xid = NewXid();
            var st = new FakeXferStore();
            SendAll(st, key, xid, src);
            st.DelayMs = 4;
            string dest = XPath("need.out");
            var have = ReceiveHalf(st, key, xid, dest, out _);
            // نقلٌ ثانٍ بمفتاحٍ آخر إلى الهدف نفسه: البيان في المخزن أولاً، والمرسِل يبدأ بعد أن يكتب المستلم need
            byte[] key2 = NewKey(); string xid2 = NewXid();
            var st2 = new FakeXferStore();
            var m = XferManifest.Scan(src, XChunk, CancellationToken.None);
            // The manifest is sealed with key2 and stored before the receiver starts, so the
            // receiver can read it and publish "need" without waiting for the sender.
            st2.Put("m", XferBlob.Seal(key2, xid2, "m", m.ToJson()), CancellationToken.None);
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
            {
                var recv = Task.Run(() => new XferReceiver(st2, key2, xid2, dest, false, XOpts()).Run(cts.Token));
                // Waits up to 10 seconds for "need" so the sender starts only after the receiver
                // has stated what it lacks.
                var sw = Stopwatch.StartNew();
                while (!st2.Has("need") && sw.ElapsedMilliseconds < 10000) Thread.Sleep(5);
                // The sender runs on this thread with the same manifest object that was stored.
                var rs = new XferSender(st2, key2, xid2, src, XOpts(), m).Run(cts.Token);
                var rr = recv.Result;
                // In st2, chunks already marked must have zero PUTs and every other chunk exactly
                // one.
                var wrong = ChunkNames(m.Count).Where((n, i) => st2.PutsOf(n) != (have.Contains(i) ? 0 : 1)).ToList();
                Check("★ need: المرسِل يرفع النصف الباقي فقط (بعدّ PUT)، والنتيجة مطابقة",
                    have.Count > 0 && rs.Ok && rr.Outcome == XferOutcome.Complete && wrong.Count == 0 && ShaManaged(dest) == ShaManaged(src),
                    rs + " / " + rr + " have=" + have.Count + " wrong=" + string.Join(",", wrong));
            }
        }

        /// <summary>تغيّر طول/بصمة المصدر أثناء النقل ⇒ err changed، والمستلم يتوقّف ولا هدف.</summary>
        private static void XferChangedChecks()
        {
            // 48*XChunk bytes gives exactly 48 chunks. The manifest is scanned before the file is
            // changed, so it is stale from this point on.
            string src = MakeFile("changed.bin", XChunk * 48, 61);
            var m = XferManifest.Scan(src, XChunk, CancellationToken.None);
            // XOR with 0x5A flips one byte at offset 5*XChunk+17, inside chunk 5. The length stays
            // the same, so only the hashes show the change.
            using (var f = new FileStream(src, FileMode.Open, FileAccess.ReadWrite)) { f.Position = XChunk * 5 + 17; int b = f.ReadByte(); f.Position--; f.WriteByte((byte)(b ^ 0x5A)); }
            byte[] key = NewKey(); string xid = NewXid();
            var st = new FakeXferStore();
            string dest = XPath("changed.out");
            var log = new List<string>();
            // The sender gets the stale manifest, and its Out lines are collected in log for the
            // prefix check below.
            var r = Pair(st, key, xid, src, dest, XOpts(log), XOpts(), false, m);
            // The err object is opened with the same key, xid and name, and ParseErr must return
            // the code "changed".
            string why; bool isErr = XferSignal.ParseErr(XferBlob.Open(key, xid, "err", st.Objects.TryGetValue("err", out var eb) ? eb : null), out why) == "changed";
            Check("★ ث9: تغيّر المصدر ⇒ المرسِل err changed، والمستلم يتوقّف ولا هدف",
                r[0].Outcome == XferOutcome.Failed && r[0].Code == "changed" && r[1].Outcome == XferOutcome.Failed && r[1].Code == "changed"
                && st.Has("err") && isErr && !File.Exists(dest) && log.Any(l => l.StartsWith("XF err changed")), r[0] + " / " + r[1]);
            // مخزنٌ فيه m من ملفٍ آخر ⇒ المرسِل يرى أنّ البيان لا يطابق ملفه
            var st2 = new FakeXferStore();
            // Another file, sent first under the same key and xid, leaves a manifest in st2 that
            // does not match src.
            string other = MakeFile("changed-other.bin", 204800, 62);
            SendAll(st2, key, xid, other);
            var r2 = SendAll(st2, key, xid, src);
            Check("m في المخزن لا يطابق بصمتي ⇒ err changed", r2.Outcome == XferOutcome.Failed && r2.Code == "changed" && st2.Has("err"), r2.ToString());
        }

        /// <summary>يشغّل المستلم ويلغيه عند بلوغ نصف القطع، ويعيد أرقام القطع المعلَّمة في ملف حالته.</summary>
        private static List<int> ReceiveHalf(FakeXferStore st, byte[] key, string xid, string dest, out XferResult r)
        {
            // The receiver is canceled once Done*2 >= Count; with 49 chunks that is at Done = 25.
            var o = XOpts();
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
            {
                o.Progress = p => { if (!p.Sending && p.Done * 2 >= p.Count) cts.Cancel(); };
                r = new XferReceiver(st, key, xid, dest, false, o).Run(cts.Token);
            }
            // The state file saved after the cancel is read back. If it cannot be loaded the
            // result is an empty list; otherwise it holds every index whose bit is set.
            var stt = XferState.Load(XferReceiver.StateOf(dest));
            return stt == null ? new List<int>() : Enumerable.Range(0, stt.Count).Where(i => XferBits.Get(stt.Bits, i)).ToList();
        }
    }
}
