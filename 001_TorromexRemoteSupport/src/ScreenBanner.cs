using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Torromex.RemoteSupport
{
    /// <summary>
    /// The on-screen notice shown for as long as the screen is watched: a
    /// topmost red strip at the top of the primary monitor that takes no
    /// focus. It lives on its own thread with its own message loop.
    /// </summary>
    internal sealed class ScreenBanner
    {
        public const string Text = "الدعم الفنّي يشاهد هذه الشاشة الآن  ·  Remote support is viewing this screen";

        private const int WS_POPUP = unchecked((int)0x80000000), WS_VISIBLE = 0x10000000;
        private const int WS_EX_TOPMOST = 0x8, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
        private const int WM_DESTROY = 0x2, WM_PAINT = 0xF, WM_CLOSE = 0x10, WM_APP_STOP = 0x8001;
        private const int SW_SHOWNOACTIVATE = 4;
        private const uint DT_CENTER = 0x1, DT_VCENTER = 0x4, DT_SINGLELINE = 0x20, DT_NOPREFIX = 0x800;

        private readonly ManualResetEventSlim _shown = new ManualResetEventSlim();
        private Thread _t;
        private IntPtr _hwnd;
        private volatile bool _ok;
        private WndProc _proc;   // kept alive while the window exists

        public void Start()
        {
            _t = new Thread(Run) { IsBackground = true, Name = "screen-banner" };
            _t.SetApartmentState(ApartmentState.STA);
            _t.Start();
        }

        public bool WaitShown(int ms)
        {
            return _shown.Wait(ms) && _ok;
        }

        public void Stop()
        {
            IntPtr h = _hwnd;
            if (h != IntPtr.Zero) PostMessage(h, WM_APP_STOP, IntPtr.Zero, IntPtr.Zero);
            if (_t != null) _t.Join(2000);
        }

        private void Run()
        {
            try
            {
                _proc = Proc;
                IntPtr inst = GetModuleHandle(null);
                string cls = "TorromexScreenBanner" + Environment.TickCount;
                WNDCLASSEX wc = new WNDCLASSEX
                {
                    cbSize = Marshal.SizeOf(typeof(WNDCLASSEX)),
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
                    hInstance = inst,
                    hCursor = LoadCursor(IntPtr.Zero, (IntPtr)32512),
                    lpszClassName = cls,
                };
                if (RegisterClassEx(ref wc) == 0) { _shown.Set(); return; }
                int sw = GetSystemMetrics(0);
                int w = Math.Min(sw, 640), h = 30;
                _hwnd = CreateWindowEx(WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE, cls, "Torromex remote support",
                    WS_POPUP | WS_VISIBLE, (sw - w) / 2, 0, w, h, IntPtr.Zero, IntPtr.Zero, inst, IntPtr.Zero);
                if (_hwnd == IntPtr.Zero) { _shown.Set(); return; }
                ShowWindow(_hwnd, SW_SHOWNOACTIVATE);
                UpdateWindow(_hwnd);
                _ok = IsWindowVisible(_hwnd);
                _shown.Set();
                MSG m;
                while (GetMessage(out m, IntPtr.Zero, 0, 0) > 0)
                {
                    if (m.message == WM_APP_STOP) { DestroyWindow(_hwnd); continue; }
                    TranslateMessage(ref m);
                    DispatchMessage(ref m);
                }
            }
            catch (Exception)
            {
                _ok = false;
                _shown.Set();
            }
            finally { _hwnd = IntPtr.Zero; }
        }

        private IntPtr Proc(IntPtr hwnd, int msg, IntPtr w, IntPtr l)
        {
            switch (msg)
            {
                case WM_PAINT:
                    {
                        PAINTSTRUCT ps;
                        IntPtr dc = BeginPaint(hwnd, out ps);
                        RECT r;
                        GetClientRect(hwnd, out r);
                        IntPtr brush = CreateSolidBrush(0x001C1CB9);   // COLORREF is 0x00BBGGRR
                        FillRect(dc, ref r, brush);
                        DeleteObject(brush);
                        SetBkMode(dc, 1);
                        SetTextColor(dc, 0x00FFFFFF);
                        DrawText(dc, Text, -1, ref r, DT_CENTER | DT_VCENTER | DT_SINGLELINE | DT_NOPREFIX);
                        EndPaint(hwnd, ref ps);
                        return IntPtr.Zero;
                    }
                case WM_CLOSE:
                    // Only Stop takes the notice down; the user cannot close it while watched.
                    return IntPtr.Zero;
                case WM_DESTROY:
                    PostQuitMessage(0);
                    return IntPtr.Zero;
            }
            return DefWindowProc(hwnd, msg, w, l);
        }

        private delegate IntPtr WndProc(IntPtr hwnd, int msg, IntPtr w, IntPtr l);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WNDCLASSEX
        {
            public int cbSize, style; public IntPtr lpfnWndProc; public int cbClsExtra, cbWndExtra;
            public IntPtr hInstance, hIcon, hCursor, hbrBackground; public string lpszMenuName, lpszClassName; public IntPtr hIconSm;
        }
        [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)]
        private struct MSG { public IntPtr hwnd; public int message; public IntPtr wParam, lParam; public int time; public POINT pt; }
        [StructLayout(LayoutKind.Sequential)]
        private struct PAINTSTRUCT
        {
            public IntPtr hdc; public bool fErase; public RECT rcPaint; public bool fRestore, fIncUpdate;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] rgbReserved;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassEx(ref WNDCLASSEX wc);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowEx(int exStyle, string cls, string name, int style, int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hwnd, int cmd);
        [DllImport("user32.dll")] private static extern bool UpdateWindow(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool DestroyWindow(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetMessage(out MSG m, IntPtr hwnd, uint min, uint max);
        [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG m);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr DispatchMessage(ref MSG m);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] private static extern void PostQuitMessage(int code);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr DefWindowProc(IntPtr hwnd, int msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] private static extern IntPtr BeginPaint(IntPtr hwnd, out PAINTSTRUCT ps);
        [DllImport("user32.dll")] private static extern bool EndPaint(IntPtr hwnd, ref PAINTSTRUCT ps);
        [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr hwnd, out RECT r);
        [DllImport("user32.dll")] private static extern int FillRect(IntPtr dc, ref RECT r, IntPtr brush);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int DrawText(IntPtr dc, string text, int n, ref RECT r, uint format);
        [DllImport("user32.dll")] private static extern IntPtr LoadCursor(IntPtr inst, IntPtr name);
        [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateSolidBrush(int colour);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] private static extern int SetBkMode(IntPtr dc, int mode);
        [DllImport("gdi32.dll")] private static extern int SetTextColor(IntPtr dc, int colour);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string name);
    }
}
