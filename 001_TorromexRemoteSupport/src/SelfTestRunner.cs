/*
 * Helps start child processes and talk to their standard streams. StdPipes builds stdin/stdout
 * pipe pairs either from named pipes, with the child's ends overlapped and the parent's blocking,
 * or from anonymous pipes. The parent can then write input, read an exact number of output bytes
 * and close its write end to signal end of input. ShellRunner launches the remote command through
 * cmd or PowerShell with one of several quoting forms. MovedWindowsRunner points the command's
 * cmd.exe path at a folder that does not exist. SelfRun holds an exit code and the output lines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading;
using Torromex.Screen;

namespace Torromex.RemoteSupport
{
    // Remote shell runner strategies and parent/child stdin/stdout transcript
    internal static partial class SelfTest
    {
        /// <summary>
        /// Holds the bytes a read produced, or the exception it threw.
        /// </summary>
        private sealed class ReadBox
        {
            public byte[] Value;
            public Exception Error;
        }

        // stdin/stdout pipe pairs for a child process: named pipes like Win32-OpenSSH, or anonymous pipes
        private sealed class StdPipes : IDisposable
        {
            /// <summary>
            /// These are the standard handle ids that GetStdHandle and SetStdHandle take.
            /// </summary>
            public const int STD_INPUT_HANDLE = -10;
            public const int STD_OUTPUT_HANDLE = -11;
            /// <summary>
            /// These are Win32 values: PIPE_ACCESS_INBOUND, FILE_FLAG_OVERLAPPED,
            /// PIPE_REJECT_REMOTE_CLIENTS, GENERIC_WRITE and OPEN_EXISTING. The same 0x40000000
            /// means overlapped in mode and flag arguments and write access in the access argument.
            /// </summary>
            const uint InBound = 1u;
            const uint Overlapped = 0x40000000u;
            const uint RejectRemote = 8u;
            const uint GenericWrite = 0x40000000u;
            const uint OpenExisting = 3u;
            public IntPtr ChildIn;
            public IntPtr ChildOut;
            IntPtr _parentIn;
            IntPtr _parentOut;

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern IntPtr GetStdHandle(int which);
            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool SetStdHandle(int which, IntPtr h);
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            static extern IntPtr CreateNamedPipeW(string name, uint openMode, uint pipeMode, uint maxInstances, uint outBuf, uint inBuf, uint timeout, IntPtr sa);
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr sa, uint disposition, uint flags, IntPtr template);
            [DllImport("kernel32.dll", SetLastError = true)]
            static extern bool CreatePipe(out IntPtr read, out IntPtr write, IntPtr sa, uint size);
            [DllImport("kernel32.dll", SetLastError = true)]
            static extern bool WriteFile(IntPtr h, byte[] buf, int count, out int done, IntPtr ov);
            [DllImport("kernel32.dll", SetLastError = true)]
            static extern bool ReadFile(IntPtr h, byte[] buf, int count, out int done, IntPtr ov);
            [DllImport("kernel32.dll", SetLastError = true)]
            static extern bool CloseHandle(IntPtr h);

            /// <summary>
            /// Treats both null and INVALID_HANDLE_VALUE (-1) as failure. The error code is
            /// available because the imports set SetLastError.
            /// </summary>
            static IntPtr Ok(IntPtr h, string what)
            {
                if (h != IntPtr.Zero && h != new IntPtr(-1)) return h;
                throw new Win32Exception(Marshal.GetLastWin32Error(), what);
            }

            /// <summary>
            /// For stdin, the child gets the inbound, overlapped server end and the parent opens
            /// the client end for writing. For stdout, the parent keeps an inbound blocking server
            /// end and the child gets the client end, opened for writing with the overlapped flag.
            /// Each name carries a fresh GUID, each pipe allows one instance with 4096-byte
            /// buffers, and each client open has to follow its CreateNamedPipeW.
            /// </summary>
            public static StdPipes LikeWin32OpenSsh()
            {
                var p = new StdPipes();
                string inName = @"\\.\pipe\alm-e192-in-" + Guid.NewGuid().ToString("N");
                p.ChildIn = Ok(CreateNamedPipeW(inName, InBound | Overlapped, RejectRemote, 1u, 4096u, 4096u, 0u, IntPtr.Zero), "CreateNamedPipe in");
                p._parentIn = Ok(CreateFileW(inName, GenericWrite, 0u, IntPtr.Zero, OpenExisting, 0u, IntPtr.Zero), "CreateFile in");
                string outName = @"\\.\pipe\alm-e192-out-" + Guid.NewGuid().ToString("N");
                p._parentOut = Ok(CreateNamedPipeW(outName, InBound, RejectRemote, 1u, 4096u, 4096u, 0u, IntPtr.Zero), "CreateNamedPipe out");
                p.ChildOut = Ok(CreateFileW(outName, GenericWrite, 0u, IntPtr.Zero, OpenExisting, Overlapped, IntPtr.Zero), "CreateFile out");
                return p;
            }

            /// <summary>
            /// CreatePipe returns the read end first. The child reads stdin from ChildIn while the
            /// parent writes _parentIn, and the parent reads _parentOut while the child writes
            /// ChildOut.
            /// </summary>
            public static StdPipes Anonymous()
            {
                var p = new StdPipes();
                if (!CreatePipe(out p.ChildIn, out p._parentIn, IntPtr.Zero, 4096u))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CreatePipe in");
                if (!CreatePipe(out p._parentOut, out p.ChildOut, IntPtr.Zero, 4096u))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CreatePipe out");
                return p;
            }

            /// <summary>
            /// Makes a blocking write of the whole array; a short write also throws.
            /// </summary>
            public void ParentWrite(byte[] b)
            {
                int done;
                if (!WriteFile(_parentIn, b, b.Length, out done, IntPtr.Zero) || done != b.Length)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "parent write");
            }

            // reads until count bytes arrived; returns what was read if the pipe ends first
            public byte[] ParentReadExactly(int count)
            {
                // Reads at most 8192 bytes per call and never past count. A failed or empty read
                // ends the loop, so a child that writes 5 of 10 bytes and closes yields a 5-byte
                // array.
                var result = new byte[count];
                var buf = new byte[8192];
                int got = 0;
                while (got < count)
                {
                    int n;
                    if (!ReadFile(_parentOut, buf, Math.Min(buf.Length, count - got), out n, IntPtr.Zero) || n <= 0)
                        return result.Take(got).ToArray();
                    Buffer.BlockCopy(buf, 0, result, got, n);
                    got += n;
                }
                return result;
            }

            /// <summary>
            /// Closing the parent's write end lets the child see end of input. Zeroing the field
            /// stops Dispose from closing the handle a second time.
            /// </summary>
            public void CloseParentWrite()
            {
                if (_parentIn != IntPtr.Zero) { CloseHandle(_parentIn); _parentIn = IntPtr.Zero; }
            }

            /// <summary>
            /// Closes each handle that is still non-zero and then zeroes all four, so a second
            /// Dispose does nothing.
            /// </summary>
            public void Dispose()
            {
                foreach (var h in new[] { ChildIn, ChildOut, _parentIn, _parentOut })
                    if (h != IntPtr.Zero) CloseHandle(h);
                ChildIn = ChildOut = _parentIn = _parentOut = IntPtr.Zero;
            }
        }

        // runs the remote command through cmd or PowerShell with different quoting
        private sealed class ShellRunner : IRemoteRunner
        {
            readonly Shell _k;
            public ShellRunner(Shell k) { _k = k; }
            /// <summary>
            /// Builds the command text with XferOperator.RemoteCommand and then wraps it by shell
            /// kind. CmdVerbatim puts it after /c unchanged, and CmdWrapped adds one pair of outer
            /// quotes that cmd's /c handling may strip. PsEscaped passes the whole text as one
            /// quoted -c argument via ArgQuote, and any other value gives it to PowerShell raw.
            /// </summary>
            public RemoteProc Start(string exe, string mode, string arg, int form, Action<string> onOut, Action<string> onErr)
            {
                var p = XferOperator.RemoteCommand(exe, mode, arg, form);
                switch (_k)
                {
                    case Shell.CmdVerbatim: return RemoteProc.Start(CmdExe, "/c " + p, onOut, onErr);
                    case Shell.CmdWrapped: return RemoteProc.Start(CmdExe, "/c \"" + p + "\"", onOut, onErr);
                    case Shell.PsEscaped: return RemoteProc.Start(PsExe, "-NoProfile -c " + XferOperator.ArgQuote(p), onOut, onErr);
                    default: return RemoteProc.Start(PsExe, "-NoProfile -c " + p, onOut, onErr);
                }
            }
        }

        // runs the remote command with its cmd.exe path pointing into a missing Windows folder
        private sealed class MovedWindowsRunner : IRemoteRunner
        {
            /// <summary>
            /// Eight hex characters of a new GUID give a folder name that does not exist. The path
            /// is fixed once for the whole process.
            /// </summary>
            public static readonly string Missing = @"C:\NoWindows-" + Guid.NewGuid().ToString("N").Substring(0, 8) + @"\System32\cmd.exe";
            public RemoteProc Start(string exe, string mode, string arg, int form, Action<string> onOut, Action<string> onErr)
            {
                // Only that exact spelling of the path is replaced, because string.Replace
                // compares ordinally and is case-sensitive. The outer shell is still CmdExe.
                return RemoteProc.Start(CmdExe, "/c " + XferOperator.RemoteCommand(exe, mode, arg, form).Replace(@"C:\Windows\System32\cmd.exe", Missing), onOut, onErr);
            }
        }

        // exit code and output lines of a run
        private sealed class SelfRun { public int Code; public List<string> Lines; public override string ToString() { return Code + ":" + string.Join("|", Lines); } }
    }
}
