using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Torromex.RemoteSupport
{
    /// <summary>
    /// The named pipe between the screen host (server, SYSTEM in the console
    /// session) and the bridge (client, under sshd). The server is the first
    /// and only instance of its name, overlapped both ways, refuses network
    /// clients and carries the DACL it is given. Each end checks the other is
    /// this same executable.
    /// </summary>
    internal static class ScreenPipe
    {
        private const uint PIPE_ACCESS_DUPLEX = 0x3;
        private const uint FILE_FLAG_FIRST_PIPE_INSTANCE = 0x00080000;
        private const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        private const uint PIPE_REJECT_REMOTE_CLIENTS = 0x8;
        private const int Buffer = 65536;

        public static string NameOf(string nonce)
        {
            return "torromex-screen-" + nonce;
        }

        public static NamedPipeServerStream CreateServer(string name, string sddl)
        {
            IntPtr sd;
            if (!ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, 1, out sd, IntPtr.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES
                {
                    nLength = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES)),
                    lpSecurityDescriptor = sd,
                };
                SafePipeHandle h = CreateNamedPipe(@"\\.\pipe\" + name,
                    PIPE_ACCESS_DUPLEX | FILE_FLAG_FIRST_PIPE_INSTANCE | FILE_FLAG_OVERLAPPED,
                    PIPE_REJECT_REMOTE_CLIENTS, 1, Buffer, Buffer, 0, ref sa);
                if (h.IsInvalid)
                {
                    int e = Marshal.GetLastWin32Error();
                    h.Dispose();
                    throw new Win32Exception(e);
                }
                return new NamedPipeServerStream(PipeDirection.InOut, true, false, h);
            }
            finally { LocalFree(sd); }
        }

        /// <summary>True once a client is connected; false after ms without one.</summary>
        public static bool WaitClient(NamedPipeServerStream server, int ms)
        {
            try
            {
                return server.WaitForConnectionAsync().Wait(ms) && server.IsConnected;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Connect within ms, waiting for the server to appear; null on timeout.
        /// A refusal by the pipe's DACL throws UnauthorizedAccessException.
        /// </summary>
        public static NamedPipeClientStream Connect(string name, int ms)
        {
            NamedPipeClientStream c = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                c.Connect(ms);
                return c;
            }
            catch (TimeoutException) { c.Dispose(); return null; }
            catch (Exception) { c.Dispose(); throw; }
        }

        public static int PeerPid(PipeStream pipe, bool isClient)
        {
            uint pid;
            bool ok = isClient
                ? GetNamedPipeServerProcessId(pipe.SafePipeHandle, out pid)
                : GetNamedPipeClientProcessId(pipe.SafePipeHandle, out pid);
            return ok ? (int)pid : -1;
        }

        /// <summary>
        /// Null when the process at the other end runs "exe" (and, when sid is
        /// given, runs as that account); otherwise why not.
        /// </summary>
        public static string CheckPeer(PipeStream pipe, bool isClient, string exe, string sid)
        {
            int pid = PeerPid(pipe, isClient);
            if (pid <= 0) return "peer unknown";
            IntPtr h = ScreenLaunch.OpenProcess(ScreenLaunch.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return "peer unknown";
            try
            {
                if (!ScreenLaunch.SamePath(ScreenLaunch.ImagePath(h), exe)) return "peer is not the agent";
                if (sid != null && !string.Equals(UserOf(h), sid, StringComparison.OrdinalIgnoreCase)) return "peer is not SYSTEM";
                return null;
            }
            finally { ScreenLaunch.CloseHandle(h); }
        }

        private static string UserOf(IntPtr process)
        {
            IntPtr token;
            if (!OpenProcessToken(process, 0x0008 /* TOKEN_QUERY */, out token)) return null;
            try
            {
                GetTokenInformation(token, 1 /* TokenUser */, IntPtr.Zero, 0, out int need);
                if (need <= 0) return null;
                IntPtr buf = Marshal.AllocHGlobal(need);
                try
                {
                    if (!GetTokenInformation(token, 1, buf, need, out need)) return null;
                    // TOKEN_USER starts with SID_AND_ATTRIBUTES, whose first field points at the SID.
                    return new SecurityIdentifier(Marshal.ReadIntPtr(buf)).Value;
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            finally { ScreenLaunch.CloseHandle(token); }
        }

        /// <summary>
        /// Both directions at once: input to the pipe on a background thread,
        /// the pipe to output here. The end of input closes the pipe so the
        /// host sees it; the end of the pipe returns once all it sent is out.
        /// </summary>
        public static void Pump(Stream input, Stream output, PipeStream pipe)
        {
            Thread up = new Thread(() =>
            {
                byte[] b = new byte[Buffer];
                try
                {
                    int n;
                    while ((n = input.Read(b, 0, b.Length)) > 0) { pipe.Write(b, 0, n); pipe.Flush(); }
                }
                catch (Exception) { }
                try { pipe.Dispose(); } catch (Exception) { }
            }) { IsBackground = true, Name = "screen-up" };
            up.Start();
            byte[] d = new byte[Buffer];
            try
            {
                int n;
                while ((n = pipe.Read(d, 0, d.Length)) > 0) { output.Write(d, 0, n); output.Flush(); }
            }
            catch (Exception) { }
            try { output.Flush(); } catch (Exception) { }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SECURITY_ATTRIBUTES { public int nLength; public IntPtr lpSecurityDescriptor; public bool bInheritHandle; }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string sddl, uint revision, out IntPtr sd, IntPtr size);
        [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr mem);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafePipeHandle CreateNamedPipe(string name, uint openMode, uint pipeMode, uint maxInstances, uint outBuffer, uint inBuffer, uint timeout, ref SECURITY_ATTRIBUTES sa);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint pid);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetTokenInformation(IntPtr token, int cls, IntPtr info, int length, out int needed);
    }
}
