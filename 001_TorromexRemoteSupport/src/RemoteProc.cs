/*
 * Runs an external program with no window, passes each line of its standard output and standard
 * error to caller callbacks, and kills it on disposal. Start attaches the line handlers before
 * starting the process, closes standard input at once, then begins asynchronous reads. Each
 * handler sets its own end event on the closing null line. Wait uses those events so that the last
 * buffered lines have reached the callbacks before it reports exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Torromex.RemoteSupport
{
    /// <summary>
    /// عملية تُقرأ مخرجاتها سطراً سطراً، وتُقتل عند التخلّص منها.
    /// </summary>
    internal sealed class RemoteProc : IDisposable
    {
        private readonly Process _p;
        /// <summary>
        /// Set when the output reader delivers its closing null line. Wait blocks on it for up to
        /// five seconds after the process exits.
        /// </summary>
        private readonly ManualResetEventSlim _outEof = new ManualResetEventSlim();
        private readonly ManualResetEventSlim _errEof = new ManualResetEventSlim();

        private RemoteProc(Process p) { _p = p; }

        public static RemoteProc Start(string file, string args, Action<string> onOut, Action<string> onErr)
        {
            var p = new Process { StartInfo = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false),
            }};
            var rp = new RemoteProc(p);
            // A null Data ends the stream. Any other line goes through Safe, so an exception
            // thrown by the callback does not stop the reader.
            p.OutputDataReceived += (s, e) => { if (e.Data == null) rp._outEof.Set(); else Safe(onOut, e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data == null) rp._errEof.Set(); else Safe(onErr, e.Data); };
            p.Start();
            try { p.StandardInput.Close(); } catch (IOException) { }
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return rp;
        }

        /// <summary>خطأ في معالج سطرٍ لا يوقف القراءة.</summary>
        private static void Safe(Action<string> a, string line)
        {
            try { if (a != null) a(line); } catch (Exception) { }
        }

        public bool Wait(TimeSpan t)
        {
            // WaitForExit takes an int, so the span is clamped to 0..int.MaxValue milliseconds.
            // For example, a negative span polls once with 0 ms.
            if (!_p.WaitForExit((int)Math.Max(0, Math.Min(int.MaxValue, t.TotalMilliseconds)))) return false;
            _outEof.Wait(5000);
            _errEof.Wait(5000);
            return true;
        }

        /// <summary>
        /// -1 when the process has no exit code to read.
        /// </summary>
        public int ExitCode { get { try { return _p.ExitCode; } catch (InvalidOperationException) { return -1; } } }

        public void Kill() { try { if (!_p.HasExited) _p.Kill(); } catch (Exception) { } }

        public void Dispose()
        {
            Kill();
            try { _p.WaitForExit(5000); } catch (Exception) { }
            _p.Dispose();
        }
    }
}
