/*
 * Exercises the screen-sharing code against in-memory fakes: a hand-driven clock, a sink that logs
 * injected input, a fixed 130 x 70 screen, and a blocking stream that feeds viewer bytes to the
 * host's read loop. The main test calls ScreenHostCore.Step by hand and parses everything written
 * so far into type-and-body frames. It replays update chunks into a ScreenCanvas and sends acks
 * back until a chunk marks the picture complete and the input batch is acknowledged. Other tests
 * check the SelfTest golden recordings, the canvas's and input decoder's refusals, the inflate
 * size limits, the error reply to an unknown message and the pacer's window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torromex.RemoteSupport;
using Torromex.Screen;
using Xunit;

namespace Torromex.RemoteSupport.Tests
{
    /// <summary>
    /// Screen sharing on fakes: the host core streaming a screen the viewer's
    /// canvas rebuilds and taking the viewer's input, the golden recordings,
    /// and the protocol's refusals.
    /// </summary>
    public class ScreenTests
    {
        /// <summary>
        /// Time moves only when a test adds to T, so host timing is repeatable; the main loop adds
        /// 10 ms per step.
        /// </summary>
        sealed class Clock : IClock { public long T = 1000; public long NowMs { get { return T; } } }

        sealed class Sink : IInputSink
        {
            public readonly List<string> Log = new List<string>();
            /// <summary>
            /// A constant tick, so anything the host stamps with it does not vary between runs.
            /// </summary>
            public uint TickNow() { return 5000u; }
            /// <summary>
            /// Only flags are logged for mouse events, and vk plus flags for keys; the lock is
            /// needed because ReadLoop injects from its own thread.
            /// </summary>
            public void Mouse(int x, int y, uint f, int d, uint t) { lock (Log) Log.Add("M " + f.ToString("X")); }
            public void Key(ushort vk, ushort scan, uint f) { lock (Log) Log.Add("K " + vk + " " + f); }
            public void Unicode(char c, bool up) { lock (Log) Log.Add("U " + (int)c); }
        }

        /// <summary>One 130 x 70 monitor: edge tiles on both axes, a few colours and some noise.</summary>
        sealed class Screen : IScreenSource
        {
            public readonly int[] Img = new int[130 * 70];
            public Screen()
            {
                var rnd = new Random(5);
                // Rows 0 to 39 are flat colour that changes every 16 columns, rows 40 to 69 are
                // seeded noise, so every run sees the same picture. Example: i = 20 is row 0,
                // column 20, giving 0x204060 + 1 * 0x10 = 0x204070.
                for (int i = 0; i < Img.Length; i++) Img[i] = (i / 130) < 40 ? 0x204060 + (i % 130 / 16) * 0x10 : rnd.Next(0x1000000);
            }
            public ScreenGeometry Geometry { get { return new ScreenGeometry { MonWidth = 130, MonHeight = 70, VdWidth = 130, VdHeight = 70 }; } }
            public int MonitorCount { get { return 1; } }
            public int Current { get { return 0; } }
            public void Select(int monitor) { }
            public ScreenFrame Capture(ScreenFrame reuse)
            {
                // Reuses the caller's frame when given one, which must already hold 130 * 70
                // pixels or Array.Copy throws.
                var f = reuse ?? new ScreenFrame { Px = new int[Img.Length] };
                Array.Copy(Img, f.Px, Img.Length);
                f.Width = 130; f.Height = 70; f.CursorX = 3; f.CursorY = 4; f.Shape = 1;
                return f;
            }
        }

        /// <summary>Viewer bytes for the host's read loop, ended on demand.</summary>
        sealed class Feed : Stream
        {
            readonly System.Collections.Concurrent.BlockingCollection<byte[]> _q = new System.Collections.Concurrent.BlockingCollection<byte[]>();
            byte[] _cur; int _pos;
            public void Add(byte[] b) { _q.Add(b); }
            public void End() { _q.CompleteAdding(); }
            public override int Read(byte[] buffer, int offset, int count)
            {
                // Blocks until a chunk is queued; TryTake with -1 waits indefinitely and returns
                // false only after End with an empty queue, which this Read reports as end of
                // stream (0).
                while (_cur == null || _pos >= _cur.Length) { if (!_q.TryTake(out _cur, -1)) return 0; _pos = 0; }
                // A read can return fewer bytes than asked, as a network stream might; the rest of
                // the chunk is served on later calls.
                int n = Math.Min(count, _cur.Length - _pos);
                Buffer.BlockCopy(_cur, _pos, buffer, offset, n); _pos += n; return n;
            }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { return 0; } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
            public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
        }

        static List<KeyValuePair<byte, byte[]>> Frames(byte[] data)
        {
            var l = new List<KeyValuePair<byte, byte[]>>();
            var ms = new MemoryStream(data);
            byte t; byte[] body;
            while (ScreenFrames.TryRead(ms, ScreenFrames.DefaultIncomingMax, out t, out body)) l.Add(new KeyValuePair<byte, byte[]>(t, body));
            return l;
        }

        static byte[] Chunk(uint seq, int flags, int w, int h, WireWriter ops, int count)
        {
            var body = new WireWriter(256);
            // RawLen is the uncompressed op length, or 0 when there are no ops.
            new ChunkHeader { Seq = seq, Flags = flags, Width = w, Height = h, OpCount = count, RawLen = count > 0 ? ops.Length : 0 }.Write(body);
            // Only a chunk with ops gets a deflated body after the header.
            if (count > 0) { var z = ScreenCodec.Deflate(ops.Raw, ops.Length, false); body.Bytes(z, 0, z.Length); }
            return body.ToArray();
        }

        [Fact]
        public void Host_streams_the_screen_the_canvas_rebuilds_and_injects_and_acks_viewer_input()
        {
            var screen = new Screen(); var sink = new Sink(); var clock = new Clock();
            var output = new MemoryStream(); var input = new Feed();
            var core = new ScreenHostCore(output, screen, sink, clock, null);
            core.Start();
            var reader = new System.Threading.Thread(() => core.ReadLoop(input)) { IsBackground = true };
            reader.Start();
            // The viewer first takes control, then sends batch seq 7 with key 0x41 (scan 30) down
            // and then up; the host should inject both and ack 7.
            input.Add(new ViewerStateMsg { Control = true }.Frame());
            var batch = new InputBatch { Seq = 7 };
            batch.Events.Add(InputEvent.KeyOf(0x41, 30, true, false));
            batch.Events.Add(InputEvent.KeyOf(0x41, 30, false, false));
            input.Add(batch.Frame());

            var canvas = new ScreenCanvas();
            int seen = 0; uint acked = 0;
            bool complete = false, gotAck = false;
            // At most 2000 steps of 10 ms each; the loop ends once a chunk carries flag 8 and an
            // ack for seq 7 has come back.
            for (int step = 0; step < 2000 && !(complete && gotAck); step++)
            {
                core.Step();
                clock.T += 10;
                var frames = Frames(output.ToArray());
                for (; seen < frames.Count; seen++)
                {
                    var f = frames[seen];
                    // 'K' frames carry input acks and 'U' frames carry screen chunks; every other
                    // frame type is skipped here.
                    if (f.Key == 'K') gotAck |= ScreenCore.AckSeq(f.Value) == 7;
                    if (f.Key != 'U') continue;
                    var h = canvas.Apply(f.Value);
                    // complete follows the newest chunk, so it is true at the end only if the last
                    // chunk applied had flag 8.
                    complete = (h.Flags & 8) != 0;
                    acked = h.Seq;
                }
                // Acks the newest applied chunk every step; the pacer test below shows sending
                // stalls until an ack frees the window.
                if (acked != 0) input.Add(SmallMsg.Ack(acked));
                System.Threading.Thread.Sleep(1);
            }
            // Ending the feed makes Read return 0, letting ReadLoop return so its thread can be
            // joined.
            input.End();
            reader.Join(2000);

            // The first frame the host writes must be the hello, type 'H'.
            Assert.Equal((byte)'H', Frames(output.ToArray())[0].Key);
            Assert.True(complete, "no chunk said the picture is complete");
            Assert.Equal(screen.Img, canvas.Px);
            Assert.True(gotAck, "the input batch was not acked");
            // The key-down event arrives with flags 0 and the key-up with flags 2, in batch order.
            lock (sink.Log) Assert.Equal(new[] { "K 65 0", "K 65 2" }, sink.Log.ToArray());
        }

        [Fact]
        public void Screen_golden_writes_the_six_recordings()
        {
            string dir = Path.Combine(Path.GetTempPath(), "screen-golden-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Golden takes the command name and the output folder, and 0 means success.
                Assert.Equal(0, SelfTest.Golden(new[] { "screen-golden", dir }));
                var names = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray();
                // Eighteen files are expected, and each .als stem is read below with its matching
                // .px and .r.
                Assert.Equal(18, names.Length);
                foreach (var als in names.Where(n => n.EndsWith(".als")))
                {
                    string stem = Path.Combine(dir, Path.GetFileNameWithoutExtension(als));
                    byte[] rec = File.ReadAllBytes(stem + ".als");
                    // Each recording starts with the wire prologue; the framed messages after it
                    // begin with the hello that gives the picture size.
                    Assert.Equal(ScreenWire.Prologue, rec.Take(ScreenWire.Prologue.Length).ToArray());
                    var frames = Frames(rec.Skip(ScreenWire.Prologue.Length).ToArray());
                    var hello = HelloMsg.Decode(frames[0].Value);
                    // The recorded chunks, replayed on a fresh canvas, end on the picture in .px.
                    var canvas = new ScreenCanvas();
                    foreach (var f in frames.Skip(1)) canvas.Apply(f.Value);
                    byte[] px = File.ReadAllBytes(stem + ".px");
                    // The .px layout is width and height as int32, then width * height int32
                    // pixels, read with BitConverter in the machine's byte order.
                    Assert.Equal(hello.Width, BitConverter.ToInt32(px, 0));
                    Assert.Equal(hello.Height, BitConverter.ToInt32(px, 4));
                    int[] last = new int[hello.Width * hello.Height];
                    Buffer.BlockCopy(px, 8, last, 0, last.Length * 4);
                    Assert.Equal(last, canvas.Px);
                    byte t; byte[] body;
                    Assert.True(ScreenFrames.TryRead(new MemoryStream(File.ReadAllBytes(stem + ".r")), 65536, out t, out body));
                    var r = ResumeMsg.Decode(body);
                    // The .r file holds one framed resume message whose hashes must equal those
                    // computed from the replayed canvas.
                    Assert.Equal(ResumeMsg.Of(canvas.Px, hello.Width, hello.Height).Hashes, r.Hashes);
                }
            }
            finally { try { Directory.Delete(dir, true); } catch (IOException) { } }
        }

        [Fact]
        public void Canvas_refuses_a_skipped_sequence_a_tile_outside_the_picture_and_an_empty_cache_slot()
        {
            var none = new WireWriter(16);
            var c = new ScreenCanvas();
            // Order matters: a fresh canvas refuses a chunk without flag 1, seq 1 with flag 1 then
            // sets the 130 x 70 size, and seq 3 is refused because 2 was skipped.
            Assert.Throws<ScreenProtocolException>(() => c.Apply(Chunk(1, 0, 0, 0, none, 0)));
            c.Apply(Chunk(1, 1, 130, 70, none, 0));
            Assert.Throws<ScreenProtocolException>(() => c.Apply(Chunk(3, 0, 0, 0, none, 0)));
            // Raw bytes for one type-1 op that the canvas must refuse as outside the 130 x 70
            // picture; it goes out as seq 2 because the refused seq 3 did not advance the canvas.
            var outside = new WireWriter(16); outside.U8(1); outside.U16(6); outside.U8(3); outside.U8(0); outside.U8(1); outside.U8(2); outside.U8(3);
            Assert.Throws<ScreenProtocolException>(() => c.Apply(Chunk(2, 0, 0, 0, outside, 1)));
            // A type-2 op that reads from a cache slot; canvas d has cached nothing, so it must
            // refuse the op.
            var empty = new WireWriter(16); empty.U8(2); empty.U16(0); empty.U16(9);
            var d = new ScreenCanvas(); d.Apply(Chunk(1, 1, 130, 70, none, 0));
            Assert.Throws<ScreenProtocolException>(() => d.Apply(Chunk(2, 0, 0, 0, empty, 1)));
        }

        [Fact]
        public void Inflate_takes_only_the_declared_length_and_never_more_than_256_KiB()
        {
            var raw = new byte[3000];
            new Random(1).NextBytes(raw);
            var z = ScreenCodec.Deflate(raw, raw.Length, true);
            // Inflate needs the exact declared length: one byte short or one byte over both throw.
            Assert.Equal(raw, ScreenCodec.Inflate(z, 0, z.Length, raw.Length));
            Assert.Throws<ScreenProtocolException>(() => ScreenCodec.Inflate(z, 0, z.Length, raw.Length - 1));
            Assert.Throws<ScreenProtocolException>(() => ScreenCodec.Inflate(z, 0, z.Length, raw.Length + 1));
            // 1 MiB of zeros deflates to a tiny body; inflating it under a 256 KiB limit must
            // throw, and asking for 262145 bytes, one past 256 KiB, is refused even for valid
            // data.
            var bomb = ScreenCodec.Deflate(new byte[1 << 20], 1 << 20, false);
            Assert.Throws<ScreenProtocolException>(() => ScreenCodec.Inflate(bomb, 0, bomb.Length, 262144));
            Assert.Throws<ScreenProtocolException>(() => ScreenCodec.Inflate(z, 0, z.Length, 262145));
        }

        [Fact]
        public void An_unknown_viewer_message_is_answered_with_error_6_and_ends_the_session()
        {
            var output = new MemoryStream(); var input = new Feed();
            var core = new ScreenHostCore(output, new Screen(), new Sink(), new Clock(), null);
            core.Start();
            // 0x5A is a message type the host does not accept; End lets ReadLoop return right
            // after it.
            input.Add(ScreenFrames.Build(0x5A));
            input.End();
            core.ReadLoop(input);
            Assert.Equal("rejected", core.StopReason);
            // After the rejection Step returns a negative value, and the single 'E' frame's first
            // body byte is the error code 6.
            Assert.True(core.Step() < 0);
            var e = Frames(output.ToArray()).Single(f => f.Key == 'E');
            Assert.Equal(6, e.Value[0]);
        }

        [Fact]
        public void Input_decoding_refuses_button_zero_and_unknown_events()
        {
            var b = new InputBatch { Seq = 1 };
            b.Events.Add(InputEvent.Btn(0, true, 1, 1, 65535));
            byte[] f = b.Frame();
            // Skip(5) drops the frame header to leave just the body, where button 0 must be
            // refused; the second body ends in an unknown event tag.
            Assert.Throws<ScreenProtocolException>(() => InputBatch.Decode(f.Skip(5).ToArray()));
            Assert.Throws<ScreenProtocolException>(() => InputBatch.Decode(new byte[] { 1, 0, 1, (byte)'z' }));
        }

        [Fact]
        public void Pacer_holds_a_full_minimum_window_until_the_ack()
        {
            var p = new ScreenPacer();
            // An empty pacer lets even a 4 MiB send through.
            Assert.True(p.CanSend(1 << 22, 0));
            // Sending a full MinWindow for seq 1 blocks even a 1-byte send until OnAck(1) brings
            // Inflight back to 0.
            p.OnSend(1, ScreenPacer.MinWindow, 0, false);
            Assert.False(p.CanSend(1, 1));
            p.OnAck(1, 300);
            Assert.Equal(0, p.Inflight);
            Assert.True(p.CanSend(1 << 22, 301));
        }
    }
}
