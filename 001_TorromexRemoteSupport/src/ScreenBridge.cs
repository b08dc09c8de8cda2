using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.ServiceProcess;

namespace Torromex.RemoteSupport
{
    /// <summary>
    /// `screen-bridge`, the almscreen ssh subsystem: writes a fresh screen
    /// request, asks the service (command 131) to start a host in the console
    /// session, checks the host is this agent running as SYSTEM, writes the
    /// prologue and then carries the pipe both ways over ssh's stdio.
    /// </summary>
    internal static class ScreenBridge
    {
        public const int ScreenCommand = 131;
        public const int ConnectWaitMs = 25000;

        public const int ExitOk = 0;
        public const int ExitError = 1;
        public const int ExitArgs = 2;

        public static int Run(string[] args)
        {
            if (args.Length != 1) return ExitArgs;
            TextWriter err = Console.Error;
            string myExe = typeof(global::Torromex.RemoteSupport.Program).Assembly.Location;
            Paths p = Paths.ForThisExe();
            string nonce = NewNonce();
            try
            {
                AtomicFile.Write(p.ScreenReq, ScreenRequestFile.Build(nonce, DateTime.UtcNow));
            }
            catch (Exception e) { err.WriteLine("screen: cannot write the request: " + e.GetType().Name); return ExitError; }
            try
            {
                using (ServiceController sc = new ServiceController("TorromexRemoteSupport")) sc.ExecuteCommand(ScreenCommand);
            }
            catch (Exception e) { err.WriteLine("screen: the service did not take the request: " + e.GetType().Name); return ExitError; }
            NamedPipeClientStream pipe;
            try { pipe = ScreenPipe.Connect(ScreenPipe.NameOf(nonce), ConnectWaitMs); }
            catch (Exception e) { err.WriteLine("screen: pipe: " + e.GetType().Name); return ExitError; }
            if (pipe == null) { err.WriteLine("screen: no screen host (is anyone signed in at the console?)"); return ExitError; }
            using (pipe)
            {
                string refused = ScreenPipe.CheckPeer(pipe, true, myExe, "S-1-5-18");
                if (refused != null) { err.WriteLine("screen: refused host: " + refused); return ExitError; }
                Stream sout = StdStream.Output();
                Stream sin = StdStream.Input();
                sout.Write(Torromex.Screen.ScreenWire.Prologue, 0, Torromex.Screen.ScreenWire.Prologue.Length);
                sout.Flush();
                ScreenPipe.Pump(sin, sout, pipe);
            }
            return ExitOk;
        }

        /// <summary>32 lowercase hex characters from the system RNG.</summary>
        private static string NewNonce()
        {
            byte[] b = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }
    }
}
