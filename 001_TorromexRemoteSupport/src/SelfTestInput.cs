/*
 * Provides a fake IInputSink. It turns each mouse, key and Unicode call into one text line in Log,
 * keeps the timestamp of every mouse call in Times, and reports a settable Tick as the current
 * tick.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using Torromex.Screen;

namespace Torromex.RemoteSupport
{
    // Input sink fake
    internal static partial class SelfTest
    {
        // records input calls instead of sending them
        private sealed class FakeSink : IInputSink
        {
            public uint Tick = 100000u;
            public readonly List<string> Log = new List<string>();
            public readonly List<uint> Times = new List<uint>();
            /// <summary>
            /// Returns Tick as the test last set it; the value never advances on its own.
            /// </summary>
            public uint TickNow() { return Tick; }
            /// <summary>
            /// Flags are printed in hex, so x = 5, y = 7, f = 1, d = 0 logs "M 5 7 1 0".
            /// </summary>
            public void Mouse(int x, int y, uint f, int d, uint t) { Log.Add("M " + x + " " + y + " " + f.ToString("X") + " " + d); Times.Add(t); }
            public void Key(ushort vk, ushort scan, uint f) { Log.Add("K " + vk + " " + scan + " " + f); }
            public void Unicode(char c, bool up) { Log.Add("U " + (int)c + (up ? " up" : " down")); }
        }

    }
}
