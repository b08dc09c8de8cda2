using System;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace Torromex.RemoteSupport
{
    /// <summary>The one exe: the service (no arguments, started by the SCM) and its commands.</summary>
    static class Program
    {
        static readonly Regex Loopback = new Regex("^http://127\\.0\\.0\\.1:([0-9]{1,5})/?\\z", RegexOptions.CultureInvariant);

        static int Main(string[] args)
        {
            string cmd = args.Length > 0 ? args[0] : null;
            switch (cmd)
            {
                case null:
                    // The SCM's start; the start parameters ("open <chunks>") reach OnStart.
                    ServiceBase.Run(new AgentService());
                    return 0;
                case "--selftest": return SelfTest.Run(args.Length > 1 ? args[1] : null);
                case "screen-bench": return SelfTest.Bench(args);
                case "screen-golden": return SelfTest.Golden(args);
                case "screen-host": return ScreenHost.Run(args);
                case "screen-bridge": return ScreenBridge.Run(args);
                case "push":
                case "pull": return XferOperator.Run(args);
                case "xfer-recv":
                case "xfer-send":
                case "xfer-probe": return XferRun.Helper(args);
                case "pipe": return Pipe(args);
                case "install": return Registrar.Install(Console.Out);
                case "uninstall": return Registrar.Uninstall(Console.Out);
                default:
                    Console.Error.WriteLine("Torromex.RemoteSupport.exe [--selftest [section] | install | uninstall | push | pull | pipe | screen-bench | screen-golden]");
                    return 2;
            }
        }

        /// <summary>pipe --sid &lt;sid&gt; --ticket &lt;ticket&gt; --url &lt;url&gt;, as the panel writes it in ProxyCommand.</summary>
        static int Pipe(string[] args)
        {
            string sid = null, ticket = null, url = null;
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--sid") sid = args[i + 1];
                else if (args[i] == "--ticket") ticket = args[i + 1];
                else if (args[i] == "--url") url = args[i + 1];
                else { sid = null; break; }
            }
            return OperatorPipe.Run(sid, ticket, url, Console.Error);
        }

        /// <summary>The only relay a test may point at: http://127.0.0.1:&lt;port&gt;, nothing else (no name, no user, no TLS).</summary>
        internal static bool LoopbackOnly(string url)
        {
            Match m = url == null ? null : Loopback.Match(url);
            int port;
            return m != null && m.Success && int.TryParse(m.Groups[1].Value, out port) && port >= 1 && port <= 65535;
        }
    }
}
