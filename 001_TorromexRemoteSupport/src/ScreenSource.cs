using System;
using System.Diagnostics;

namespace Torromex.RemoteSupport
{
    /// <summary>
    /// One capture of the selected monitor: 0xRRGGBB pixels row by row, the
    /// cursor relative to the monitor and a small cursor shape id.
    /// </summary>
    internal sealed class ScreenFrame
    {
        public int[] Px;
        public int Width, Height;
        public int Monitor;
        public bool Secure;
        public int CursorX, CursorY, Shape;
        public long AtMs;
    }

    internal interface IFrameSource
    {
        /// <summary>
        /// Capture into "reuse" when its buffer fits, else into a new frame.
        /// </summary>
        ScreenFrame Capture(ScreenFrame reuse);
    }

    internal interface IScreenSource : IFrameSource
    {
        ScreenGeometry Geometry { get; }
        int MonitorCount { get; }
        int Current { get; }
        void Select(int monitor);
    }

    internal interface IClock
    {
        long NowMs { get; }
    }

    internal sealed class SystemClock : IClock
    {
        private readonly Stopwatch _sw = Stopwatch.StartNew();
        public long NowMs { get { return _sw.ElapsedMilliseconds; } }
    }

    /// <summary>
    /// Where viewer input goes: absolute mouse events (0..65535 over the
    /// virtual desktop), key events by vk and scan code, and UTF-16 units.
    /// </summary>
    internal interface IInputSink
    {
        uint TickNow();
        void Mouse(int x, int y, uint flags, int data, uint time);
        void Key(ushort vk, ushort scan, uint flags);
        void Unicode(char c, bool up);
    }

    /// <summary>Viewer-side reading of what the host core writes.</summary>
    internal static class ScreenCore
    {
        /// <summary>The input sequence a K message acknowledges.</summary>
        public static int AckSeq(byte[] body)
        {
            return Torromex.Screen.SmallMsg.DecodeInputAck(body);
        }
    }
}
