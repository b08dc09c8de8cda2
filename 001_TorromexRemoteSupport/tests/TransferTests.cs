/*
 * Exercises file transfer end to end. XferOperator pushes and pulls through a relay process
 * started by RelayLinkTests, with HelperRunner launching this assembly's exe as the far-side
 * helper. Other tests run XferSender and XferReceiver directly over a shared FakeXferStore. Each
 * test instance works in its own temp folder, created in the constructor and deleted in Dispose.
 * Fast shrinks backoff and poll intervals to milliseconds so retries and idle waits end quickly.
 * On Mono every child runs through mono, and a drive-letter remote path becomes a relative "C:"
 * folder.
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
using Torromex.RemoteSupport;
using Xunit;

namespace Torromex.RemoteSupport.Tests
{
    /// <summary>
    /// File transfer: the operator's push and pull with the helper run as a real child process,
    /// the helper's XF lines, and the faults the engine rests on (tampered blobs, resume, a source
    /// that changes).
    /// </summary>
    public class TransferTests : IDisposable
    {
        /// <summary>
        /// 64 KiB. MakeFile's text pattern and every engine option use this value, so chunk indexes
        /// line up across both.
        /// </summary>
        const int Chunk = 65536;
        /// <summary>
        /// A random 8-hex-character suffix keeps each test's folder separate.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "xfer-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public TransferTests() { Directory.CreateDirectory(_dir); }

        /// <summary>
        /// Delete errors are swallowed so that a file still held open cannot fail the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch (Exception) { } }

        static bool OnMono { get { return Type.GetType("Mono.Runtime") != null; } }

        /// <summary>The built exe itself, not xunit's shadow copy of it.</summary>
        static string Exe { get { return new Uri(typeof(XferRun).Assembly.CodeBase).LocalPath; } }

        /// <summary>
        /// A fresh 64-byte random key on every call. The tamper test relies on a second Key()
        /// differing from the first.
        /// </summary>
        static byte[] Key()
        {
            var k = new byte[64];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(k);
            return k;
        }

        static string NewId() { return Guid.NewGuid().ToString("N"); }

        /// <summary>
        /// Fills the file with seeded random bytes, then overwrites the odd-numbered chunks with a
        /// repeating a–z pattern. For 48*Chunk+321 bytes, chunks 1, 3, …, 47 become text and the
        /// partial chunk 48 stays random.
        /// </summary>
        string MakeFile(string name, int size, int seed)
        {
            var data = new byte[size];
            new Random(seed).NextBytes(data);
            // Every other chunk is text, so both sealed forms (gzip and plain) travel.
            for (int at = Chunk; at < size; at += 2 * Chunk)
                for (int i = at; i < Math.Min(size, at + Chunk); i++) data[i] = (byte)('a' + i % 26);
            string p = Path.Combine(_dir, name);
            File.WriteAllBytes(p, data);
            return p;
        }

        /// <summary>
        /// Hex SHA-256 of the whole file, so two files can be compared byte for byte.
        /// </summary>
        static string Sha(string path)
        {
            using (var s = SHA256.Create()) return XferC.Hex(s.ComputeHash(File.ReadAllBytes(path)));
        }

        /// <summary>
        /// Out stays null unless a list is given. When it is, lines are added under the list's lock
        /// because engine output may come from several workers.
        /// </summary>
        static XferOptions Fast(List<string> lines = null)
        {
            return new XferOptions
            {
                Chunk = Chunk, Parallel = 4,
                BackoffBase = TimeSpan.FromMilliseconds(1), BackoffCap = TimeSpan.FromMilliseconds(20),
                SenderPoll = TimeSpan.FromMilliseconds(15), ReceiverPoll = TimeSpan.FromMilliseconds(10),
                ReceiverIdlePoll = TimeSpan.FromMilliseconds(20), IdleAfter = TimeSpan.FromMilliseconds(300),
                Out = lines == null ? (Action<string>)null : l => { lock (lines) lines.Add(l); },
            };
        }

        /// <summary>Runs the exe as the helper would run on the far side; on Mono through mono.</summary>
        static List<string> RunHelper(string args, out int code)
        {
            // On Mono the quoted exe path goes first in mono's arguments. Stderr lines get an
            // "err: " prefix to keep them apart from stdout lines.
            var lines = new List<string>();
            using (var p = RemoteProc.Start(OnMono ? "mono" : Exe, (OnMono ? XferOperator.ArgQuote(Exe) + " " : "") + args,
                l => { lock (lines) lines.Add(l); }, l => { lock (lines) lines.Add("err: " + l); }))
            {
                // A 60 s limit makes a hung helper fail the test instead of stalling it.
                Assert.True(p.Wait(TimeSpan.FromSeconds(60)), "helper hung");
                code = p.ExitCode;
            }
            lock (lines) return lines.ToList();
        }

        [Fact]
        public void Push_then_pull_through_the_remote_helper_and_the_relay_stand_in_give_the_same_file()
        {
            string url;
            Process relay = RelayLinkTests.StartRelay(out url);
            try
            {
                // The sid comes from the open call. The ticket is the first "ticket" value the
                // regex finds in the relay's session listing.
                string sid = new Relay(url, null, 22).Open("{\"license\":\"L-1\"}", new Dictionary<string, object>()).Sid;
                string ticket = Regex.Match(RelayLinkTests.Sessions(url), "\"ticket\": \"([^\"]+)\"").Groups[1].Value;
                // The ssh alias is "alm-" plus the sid's first 8 characters. The config's
                // ProxyCommand runs the pipe with this sid, ticket and url.
                string alias = "alm-" + sid.Substring(0, 8);
                string cfg = Path.Combine(_dir, "config");
                File.WriteAllText(cfg, "Host " + alias + "\r\n  HostName " + alias + "\r\n" +
                    "  ProxyCommand \"C:/Program Files/TorromexRemoteSupport/Torromex.RemoteSupport.exe\" pipe --sid " +
                    sid + " --ticket " + ticket + " --url " + url + "\r\n");
                var runner = new HelperRunner(_dir);
                var lines = new List<string>();
                var o = new XferOperatorOptions
                {
                    Runner = runner, StateDir = Path.Combine(_dir, "state"), Chunk = Chunk, Parallel = 4,
                    Out = l => { lock (lines) lines.Add(l); },
                    RelaunchBase = TimeSpan.FromMilliseconds(200), NeedCheck = TimeSpan.FromMilliseconds(200),
                    Engine = () => Fast(),
                };
                // 48 full chunks plus 321 bytes, so the last chunk is partial.
                string src = MakeFile("push.src", 48 * Chunk + 321, 1);
                // Off Windows the helper's drive-letter path is relative: folder "C:" in its own
                // folder. A forward slash keeps Mono's half-working MONO_IOMAP out of it.
                string remote = OnMono ? "C:/far.bin" : Path.Combine(_dir, "far.bin");
                string far = OnMono ? Path.Combine(_dir, "C:", "far.bin") : remote;
                if (OnMono) Directory.CreateDirectory(Path.GetDirectoryName(far));

                int push = XferOperator.Command("push", src, remote, false, alias, cfg, o, CancellationToken.None);
                Assert.True(push == 0, string.Join("\n", lines));
                Assert.Equal(Sha(src), Sha(far));
                // After the push succeeds, the relay reports zero stored transfer blobs.
                Assert.Contains("\"xfer_blobs\": 0", RelayLinkTests.Sessions(url));
                // A token the relay did not mint is refused as an authorisation failure.
                Assert.Equal(XferErrKind.Auth, Assert.Throws<XferStoreException>(() =>
                    new HttpXferStore(url, sid, new string('0', 32), ticket).List(CancellationToken.None)).Kind);
                // An empty operator state folder means no resume state survived the successful
                // push.
                Assert.Empty(Directory.GetFiles(o.StateDir));

                string back = Path.Combine(_dir, "pulled.bin");
                int pull = XferOperator.Command("pull", remote, back, false, alias, cfg, o, CancellationToken.None);
                Assert.True(pull == 0, string.Join("\n", lines));
                Assert.Equal(Sha(src), Sha(back));
                // The receiver's state and part files are both removed once the pull completes.
                Assert.False(File.Exists(XferReceiver.StateOf(back)) || File.Exists(XferReceiver.PartOf(back)));
                Assert.Contains("xfer-recv", runner.Modes);
                Assert.Contains("xfer-send", runner.Modes);
            }
            finally { try { relay.Kill(); } catch { } }
        }

        [Fact]
        public void Remote_helper_answers_a_probe_and_refuses_foreign_arguments_with_one_XF_line()
        {
            string nonce = NewId();
            int code;
            // The probe echoes its nonce back in a single "XF probe 1" line and exits with 0.
            Assert.Equal(new[] { "XF probe 1 " + nonce }, RunHelper("xfer-probe " + XferArgs.EncodeProbe(nonce), out code));
            Assert.Equal(0, code);

            var evil = new XferArgs
            {
                Url = "https://evil.example", Sid = NewId(), Xid = NewId(), Token = "4102444800." + new string('A', 43),
                Key = Key(), Path = "C:\\data\\x.bak", Replace = false, Chunk = Chunk, Parallel = 4,
            };
            // An outside url in the encoded arguments is refused with exactly one line, "XF err
            // args url", and exit code 2.
            Assert.Equal(new[] { "XF err args url" }, RunHelper("xfer-send " + evil.Encode(), out code));
            Assert.Equal(2, code);
        }

        [Fact]
        public void A_sealed_blob_opens_only_untouched_and_under_its_own_key_xid_and_name()
        {
            byte[] key = Key();
            string xid = NewId();
            // 400 repeats of one phrase: highly repetitive input that compresses well.
            byte[] text = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("plain text chunk ", 400)));
            byte[] blob = XferBlob.Seal(key, xid, "7", text);

            Assert.Equal(text, XferBlob.Open(key, xid, "7", blob));
            // For this input, bit 0 of byte 4 of the blob is expected to be set.
            Assert.Equal(1, blob[4] & 1);
            Assert.DoesNotContain("plain text", Encoding.ASCII.GetString(blob));
            // Flips bit 0x10 of every byte in turn, so a change anywhere in the blob must make
            // Open return null.
            for (int i = 0; i < blob.Length; i++)
            {
                var t = (byte[])blob.Clone();
                t[i] ^= 0x10;
                Assert.Null(XferBlob.Open(key, xid, "7", t));
            }
            // A wrong name, a wrong xid or a wrong key must each fail just the same.
            Assert.Null(XferBlob.Open(key, xid, "8", blob));
            Assert.Null(XferBlob.Open(key, NewId(), "7", blob));
            Assert.Null(XferBlob.Open(Key(), xid, "7", blob));
        }

        [Fact]
        public void A_stopped_receiver_resumes_from_its_state_without_fetching_a_marked_chunk_again()
        {
            // 20 full chunks plus 5 bytes makes 21 chunks.
            string src = MakeFile("resume.src", 20 * Chunk + 5, 2);
            byte[] key = Key();
            string xid = NewId();
            var store = new FakeXferStore();
            // The sender finishes first, so every chunk is in the store before any receive starts.
            Assert.Equal(XferOutcome.Sent, new XferSender(store, key, xid, src, Fast()).Run(CancellationToken.None).Outcome);

            string dest = Path.Combine(_dir, "resume.out");
            XferResult first;
            using (var cts = new CancellationTokenSource())
            {
                var o = Fast();
                // With one worker, cancelling once 8 chunks are done stops the first receive
                // partway through.
                o.Parallel = 1;
                o.Progress = p => { if (p.Done >= 8) cts.Cancel(); };
                first = new XferReceiver(store, key, xid, dest, false, o).Run(cts.Token);
            }
            Assert.Equal(XferOutcome.Canceled, first.Outcome);
            // A canceled receive leaves no target file, only its state and part files.
            Assert.False(File.Exists(dest));
            XferState st = XferState.Load(XferReceiver.StateOf(dest));
            var marked = Enumerable.Range(0, st.Count).Where(i => XferBits.Get(st.Bits, i)).ToList();
            // At least the 8 chunks reported done are marked, and not all of them.
            Assert.InRange(marked.Count, 8, st.Count - 1);
            // Fetch counts per marked chunk, taken now, so the resumed run can be shown to fetch
            // none of them again.
            var gets = marked.ToDictionary(i => i, i => store.GetsOf(XferC.ChunkName(i)));

            XferResult second = new XferReceiver(store, key, xid, dest, false, Fast()).Run(CancellationToken.None);
            Assert.Equal(XferOutcome.Done, second.Outcome);
            Assert.Equal(Sha(src), Sha(dest));
            Assert.All(marked, i => Assert.Equal(gets[i], store.GetsOf(XferC.ChunkName(i))));
            Assert.False(File.Exists(XferReceiver.StateOf(dest)) || File.Exists(XferReceiver.PartOf(dest)));
        }

        [Fact]
        public async Task A_source_changed_after_its_scan_fails_both_sides_with_changed_and_leaves_no_target()
        {
            string src = MakeFile("changed.src", 6 * Chunk, 3);
            // The manifest is scanned before the edit and handed to the sender. Offset 3*Chunk+9
            // lies in text chunk 3, where the byte is the letter 'f', so writing 0x5A really
            // changes the content.
            var m = XferManifest.Scan(src, Chunk, CancellationToken.None);
            using (var f = new FileStream(src, FileMode.Open, FileAccess.ReadWrite))
            {
                f.Position = 3 * Chunk + 9;
                f.WriteByte(0x5A);
            }
            byte[] key = Key();
            string xid = NewId();
            var store = new FakeXferStore();
            string dest = Path.Combine(_dir, "changed.out");
            var lines = new List<string>();
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
            {
                // The receiver runs on a worker task while the sender runs on the test thread;
                // both use the same store.
                var rcv = Task.Run(() => new XferReceiver(store, key, xid, dest, false, Fast()).Run(cts.Token));
                XferResult sent = new XferSender(store, key, xid, src, Fast(lines), m).Run(cts.Token);
                XferResult got = await rcv;
                Assert.Equal(XferOutcome.Failed, sent.Outcome);
                Assert.Equal("changed", sent.Code);
                Assert.Equal(XferOutcome.Failed, got.Outcome);
                Assert.Equal("changed", got.Code);
                // The receiver learns of the change from the sender's side, and its detail starts
                // with "remote".
                Assert.StartsWith("remote", got.Detail);
            }
            Assert.False(File.Exists(dest));
            Assert.Contains(lines, l => l.StartsWith("XF err changed", StringComparison.Ordinal));
            string why;
            // The sender leaves an "err" object sealed under the same key and xid; parsed, its
            // code is "changed".
            Assert.Equal("changed", XferSignal.ParseErr(XferBlob.Open(key, xid, "err", store.Objects["err"]), out why));
        }

        [Fact]
        public async Task A_session_that_ends_mid_transfer_stops_both_sides_at_once_with_XF_end()
        {
            string src = MakeFile("ended.src", 30 * Chunk, 4);
            // The store begins failing with Ended once its FatalAfter count of 12 is reached.
            var store = new FakeXferStore { Fatal = XferErrKind.Ended, FatalAfter = 12 };
            var lines = new List<string>();
            XferResult[] r;
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                byte[] key = Key();
                string xid = NewId();
                var rcv = Task.Run(() => new XferReceiver(store, key, xid, Path.Combine(_dir, "ended.out"), false, Fast()).Run(cts.Token));
                var snd = Task.Run(() => new XferSender(store, key, xid, src, Fast(lines)).Run(cts.Token));
                r = await Task.WhenAll(snd, rcv);
                // If the 30 s cancel had fired, one side would not have stopped on its own.
                Assert.False(cts.IsCancellationRequested, "ran into the time limit");
            }
            Assert.Equal(XferOutcome.Ended, r[0].Outcome);
            Assert.Equal(XferOutcome.Ended, r[1].Outcome);
            Assert.Equal("XF end", lines.Last());
            // Unlike the changed case, no "err" object is left in the store.
            Assert.False(store.Has("err"));
        }

        /// <summary>The far side: each launch runs the exe's helper as a child process in the test folder.</summary>
        sealed class HelperRunner : IRemoteRunner
        {
            readonly string _dir;
            public readonly List<string> Modes = new List<string>();

            public HelperRunner(string dir) { _dir = dir; }

            /// <summary>
            /// Records each mode it launches. On Windows it runs the exe directly. On Mono it goes
            /// through sh so the child starts in the test folder, where the relative "C:" folder is
            /// created.
            /// </summary>
            public RemoteProc Start(string exe, string mode, string arg, int form, Action<string> onOut, Action<string> onErr)
            {
                lock (Modes) Modes.Add(mode);
                if (!OnMono) return RemoteProc.Start(Exe, mode + " " + arg, onOut, onErr);
                return RemoteProc.Start("/bin/sh", "-c \"cd '" + _dir + "' && exec mono '" + Exe + "' " + mode + " " + arg + "\"",
                                        onOut, onErr);
            }
        }
    }
}
