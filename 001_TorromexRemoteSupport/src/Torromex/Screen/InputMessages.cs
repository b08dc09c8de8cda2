/*
 * Carries viewer input to the agent as 'I' message bodies. InputEvent holds one move, button,
 * wheel, key, text or release-all event, made by its factory methods. InputBatch gathers 1 to 255
 * such events under a 16-bit sequence number. Frame writes the batch through WireWriter,
 * little-endian, with one letter-led record per event, and passes it to ScreenFrames.Build. Decode
 * reads the same layout back and throws ScreenProtocolException with code 6 at the first field out
 * of range, unknown letter, or text past the batch cap.
 */
using System;
using System.Collections.Generic;

namespace Torromex.Screen {
    internal enum InputKind { Move, Button, Wheel, Key, Text, Special }

    /// <summary>
    /// One viewer input event. Positions are pixels of the selected monitor;
    /// buttons are 1 left, 2 right, 3 middle, 4 and 5 the side buttons.
    /// SinceMs is the viewer-measured gap since this button's previous
    /// event, 65535 when unknown.
    /// </summary>
    internal sealed class InputEvent
    {
        /// <summary>
        /// Kind decides which of the fields below Frame writes; the rest keep their defaults and
        /// are ignored for that event.
        /// </summary>
        public InputKind Kind;
        public int X, Y;
        public int Button;
        public bool Down;
        public int SinceMs;
        public int Delta;
        public bool Horizontal;
        public int Vk, Scan;
        public bool Extended;
        public string Text;

        /// <summary>
        /// Moves carry no SinceMs, so it stays 0 rather than the 65535 "unknown" value.
        /// </summary>
        public static InputEvent Move(int x, int y)
        {
            return new InputEvent { Kind = InputKind.Move, X = x, Y = y };
        }
        public static InputEvent Btn(int button, bool down, int x, int y, int since)
        {
            return new InputEvent { Kind = InputKind.Button, Button = button, Down = down, X = x, Y = y, SinceMs = since };
        }
        public static InputEvent KeyOf(int vk, int scan, bool down, bool extended)
        {
            return new InputEvent { Kind = InputKind.Key, Vk = vk, Scan = scan, Down = down, Extended = extended };
        }
        public static InputEvent TextOf(string text)
        {
            // A null text becomes empty, so Frame never has to handle null from this factory; an
            // empty text still frames as a 't' record of length 0.
            return new InputEvent { Kind = InputKind.Text, Text = text ?? "" };
        }
        public static InputEvent WheelBy(int delta, bool horizontal, int x, int y)
        {
            return new InputEvent { Kind = InputKind.Wheel, Delta = delta, Horizontal = horizontal, X = x, Y = y };
        }
        public static InputEvent ReleaseAll()
        {
            // No fields are set: Frame's default case writes this kind, and any other kind it has
            // no case for, as 'x' with ReleaseAllCode.
            return new InputEvent { Kind = InputKind.Special };
        }
    }

    /// <summary>
    /// An 'I' message: a 16-bit sequence the agent acks with K, an event
    /// count of 1 to 255, then the events, each led by a letter:
    /// m x y · b button down x y since · w delta horizontal x y ·
    /// k vk scan flags(1 down, 2 extended) · t count units · x code(1 release all).
    /// </summary>
    internal sealed class InputBatch
    {
        public const int MaxEvents = 255;
        public const int MaxTextUnits = 4096;
        public const int ReleaseAllCode = 1;

        public int Seq;
        public readonly List<InputEvent> Events = new List<InputEvent>();

        /// <summary>
        /// True as soon as one event is not a move; false for an empty batch or a batch of moves
        /// only.
        /// </summary>
        public bool HasNonMove
        {
            get
            {
                foreach (InputEvent e in Events) if (e.Kind != InputKind.Move) return true;
                return false;
            }
        }

        public byte[] Frame()
        {
            // The count is sent in one byte, so 256 events would go out as 0; the range is
            // therefore checked before anything is written.
            if (Events.Count < 1 || Events.Count > MaxEvents)
            {
                throw new ScreenProtocolException("input batch of " + Events.Count + " events", 6);
            }
            // The initial size covers the header and the largest fixed record (a button, 9 bytes);
            // text records beyond it make the writer grow.
            WireWriter w = new WireWriter(16 + Events.Count * 9);
            // Only the low 16 bits of Seq are sent, e.g. 65537 goes out as 1.
            w.U16(Seq & 0xffff);
            w.U8(Events.Count);
            foreach (InputEvent e in Events)
            {
                switch (e.Kind)
                {
                    case InputKind.Move:
                        w.U8('m'); w.U16(e.X); w.U16(e.Y);
                        break;
                    case InputKind.Button:
                        // Order must match Decode exactly: button, down, x, y, then since, 9 bytes
                        // with the letter.
                        w.U8('b'); w.U8(e.Button); w.U8(e.Down ? 1 : 0); w.U16(e.X); w.U16(e.Y); w.U16(e.SinceMs);
                        break;
                    case InputKind.Wheel:
                        // Delta keeps only its low 16 bits, so -120 is written as 0x88 0xFF;
                        // Decode reads this one field with S16 while the others use unsigned
                        // reads.
                        w.U8('w'); w.U16(e.Delta); w.U8(e.Horizontal ? 1 : 0); w.U16(e.X); w.U16(e.Y);
                        break;
                    case InputKind.Key:
                        // Down and extended share one flags byte, e.g. an extended key press is 3
                        // and a plain release is 0.
                        w.U8('k'); w.U16(e.Vk); w.U16(e.Scan); w.U8((e.Down ? 1 : 0) | (e.Extended ? 2 : 0));
                        break;
                    case InputKind.Text:
                        string t = e.Text ?? "";
                        w.U8('t'); w.U16(t.Length);
                        // Each UTF-16 code unit goes out unchanged, surrogate halves included, so
                        // the length counts units, not characters.
                        for (int i = 0; i < t.Length; i++) w.U16(t[i]);
                        break;
                    default:
                        w.U8('x'); w.U8(ReleaseAllCode);
                        break;
                }
            }
            return ScreenFrames.Build((byte)'I', w);
        }

        public static InputBatch Decode(byte[] body)
        {
            WireReader r = new WireReader(body, 0, body.Length);
            InputBatch b = new InputBatch { Seq = r.U16() };
            int n = r.U8();
            // An empty batch is refused; the one-byte count cannot exceed 255, so no upper bound
            // is checked here.
            if (n < 1)
            {
                throw new ScreenProtocolException("empty input batch", 6);
            }
            int units = 0;
            for (int i = 0; i < n; i++)
            {
                int kind = r.U8();
                switch (kind)
                {
                    case 'm':
                        b.Events.Add(InputEvent.Move(r.U16(), r.U16()));
                        break;
                    case 'b':
                        {
                            int button = r.U8(), down = r.U8();
                            int x = r.U16(), y = r.U16(), since = r.U16();
                            // Values are read before they are checked, so a bad button such as 6,
                            // or a down byte of 2, fails the whole batch.
                            if (button < 1 || button > 5 || down > 1)
                            {
                                throw new ScreenProtocolException("bad button", 6);
                            }
                            b.Events.Add(InputEvent.Btn(button, down == 1, x, y, since));
                        }
                        break;
                    case 'w':
                        {
                            int delta = r.S16(), horizontal = r.U8();
                            int x = r.U16(), y = r.U16();
                            if (horizontal > 1)
                            {
                                throw new ScreenProtocolException("bad wheel", 6);
                            }
                            b.Events.Add(InputEvent.WheelBy(delta, horizontal == 1, x, y));
                        }
                        break;
                    case 'k':
                        {
                            int vk = r.U16(), scan = r.U16(), flags = r.U8();
                            // vk 0 and 255 are not keys; only the down and extended flags exist.
                            if (vk < 1 || vk > 254 || (flags & ~3) != 0)
                            {
                                throw new ScreenProtocolException("bad key", 6);
                            }
                            b.Events.Add(InputEvent.KeyOf(vk, scan, (flags & 1) != 0, (flags & 2) != 0));
                        }
                        break;
                    case 't':
                        {
                            int len = r.U16();
                            // Units add up across every 't' event in the batch: two texts of 3000
                            // units give 6000, so the second is refused before its characters are
                            // read.
                            units += len;
                            // The cap is on the whole batch and is checked before the units are read.
                            if (units > MaxTextUnits)
                            {
                                throw new ScreenProtocolException("text too long", 6);
                            }
                            r.Need(len * 2);
                            char[] c = new char[len];
                            for (int k = 0; k < len; k++) c[k] = (char)r.U16();
                            b.Events.Add(InputEvent.TextOf(new string(c)));
                        }
                        break;
                    case 'x':
                        // Only code 1 exists; any other code fails the batch.
                        if (r.U8() != ReleaseAllCode)
                        {
                            throw new ScreenProtocolException("bad special", 6);
                        }
                        b.Events.Add(InputEvent.ReleaseAll());
                        break;
                    default:
                        // An unknown letter fails the whole batch, and the events decoded before
                        // it are discarded with it.
                        throw new ScreenProtocolException("bad input event", 6);
                }
            }
            r.End();
            return b;
        }
    }
}
