using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Torromex.RemoteSupport
{
    // Small fixtures the sections share: link-test state, the operator end-to-end case, probe pickers
    internal static partial class SelfTest
    {
        /// <summary>LinkChecks' state: the clock origin, the sink, the relay's log lines and the "link down" signal.</summary>
        private sealed class LinkCheckState
        {
            public long t0;
            public LinkSink sink;
            public List<string> lines;
            public ManualResetEventSlim linkDown;

            /// <summary>The relay's log: kept for Dump, and "link down" is signalled.</summary>
            public void Log(string line)
            {
                if (lines != null) lock (lines) lines.Add(line);
                if (linkDown != null && line != null && line.StartsWith("link down", StringComparison.Ordinal)) linkDown.Set();
            }

            public string Dump()
            {
                string log = lines == null ? "" : string.Join(" | ", Snapshot());
                return (sink != null ? "streams: " + sink.Trace + " · " : "") + "log: " + log;
            }

            List<string> Snapshot() { lock (lines) return lines.ToList(); }

            /// <summary>The relay's own silence rule, sec seconds after t0.</summary>
            public bool DeadAfterSilence(int sec) { return Relay.Silent(t0, t0 + sec * TimeSpan.TicksPerSecond); }
        }

        /// <summary>One regex match handed by reference to GroupValue.</summary>
        private struct MatchScope
        {
            public Match m;
        }

        /// <summary>The host has put out at least n frames (hello, acks, chunks): its start is behind it.</summary>
        private static bool Has(HostRig r, int frames) { return r.Frames().Count >= frames; }

        /// <summary>The shell form the operator's own probe picks through runner.</summary>
        private static int PickFormWith(IRemoteRunner runner, string exe, XferHost host, TimeSpan t, CancellationToken ct)
        {
            var o = new XferOperatorOptions { Runner = runner, Exe = exe, ProbeTimeout = t, Out = delegate(string l) { }, StateDir = XPath("probe-state") };
            return new XferOperator(o, host, null, ct).ProbeForm();
        }

        private static int PickFormIn(Shell k, string exe, XferHost host, TimeSpan t, CancellationToken ct)
        {
            return PickFormWith(new ShellRunner(k), exe, host, t, ct);
        }

        /// <summary>What the remote command of a form starts with: the shell it names, before " /c".</summary>
        private static string CommandHead(string exe, XferHost host, string probeB64, int form)
        {
            string cmd = XferOperator.RemoteCommand(exe, "xfer-probe", probeB64, form);
            int c = cmd.IndexOf(" /c ", StringComparison.Ordinal);
            return c < 0 ? cmd : cmd.Substring(0, c);
        }

        /// <summary>The operator end to end: XferOperator.Command against FakeXferHttp, remote side run by LocalRunner.</summary>
        private sealed class XferCase
        {
            public FakeXferHttp srv;
            public string sid, alias, cfg, stateDir, fresh, all;
            public List<string> lines;
            public LocalRunner runner;
            public List<KeyValuePair<string, string>> secrets;
            int _argsBefore;

            public int Run(string verb, string first, string second, CancellationToken ct)
            {
                lock (runner.Args) _argsBefore = runner.Args.Count;
                var o = new XferOperatorOptions
                {
                    Runner = runner,
                    StateDir = stateDir,
                    Out = delegate(string l) { lock (lines) lines.Add(l); },
                };
                return XferOperator.Command(verb, first, second, false, alias, cfg, o, ct);
            }

            /// <summary>The transfer id the last Run handed to the remote side.</summary>
            public string LastXid()
            {
                List<string> args;
                lock (runner.Args) args = runner.Args.Skip(_argsBefore).ToList();
                for (int i = args.Count - 1; i >= 0; i--)
                {
                    if (args[i].StartsWith("xfer-probe ", StringComparison.Ordinal)) continue;
                    string why;
                    XferArgs a = XferArgs.Decode(args[i].Substring(args[i].IndexOf(' ') + 1), out why);
                    if (a != null) return a.Xid;
                }
                // No transfer reached the remote side: an id no server knows.
                return "";
            }

            public string LastLine() { lock (lines) return lines.LastOrDefault(); }

            public string Tail() { lock (lines) return string.Join(" ‖ ", lines.Skip(Math.Max(0, lines.Count - 4))); }

            /// <summary>Resume files the operator keeps between runs.</summary>
            public int OpenStates() { return Directory.Exists(stateDir) ? Directory.GetFiles(stateDir, "*.json").Length : 0; }

            /// <summary>
            /// The closing line of a fresh transfer: the whole size, the speed its own time gives,
            /// what went over the line, and the hash of the file; null when it says all that.
            /// </summary>
            public string Report(string verb, string path, long wire, double sec)
            {
                string line = LastLine() ?? "";
                long size = new FileInfo(path).Length;
                Match m = Regex.Match(line, "^تمّ " + Regex.Escape(verb) + ": " + Regex.Escape(Mb(size))
                    + " م\\.ب في ([0-9.]+) ثانية · سرعة الأصل ([0-9.]+) م\\.ب/ث · مرّ على الخطّ " + Regex.Escape(Mb(wire))
                    + " م\\.ب · البصمة مطابقة في الطرفين: " + ShaManaged(path).Substring(0, 12) + "\\z");
                if (!m.Success) return line;
                double took = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                double rate = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                if (took <= 0 || took > sec + 0.05) return "time " + took + " > " + sec.ToString("0.00", CultureInfo.InvariantCulture) + ": " + line;
                // Both figures are rounded to one decimal.
                double want = size / 1048576.0 / took;
                if (Math.Abs(rate - want) > 0.1 + want * 0.05 / took) return "rate " + rate + " ≠ " + want.ToString("0.00", CultureInfo.InvariantCulture) + ": " + line;
                return null;
            }

            /// <summary>The panel refreshes: the config gets the fresh ticket, and the relay knows it.</summary>
            public void Renew()
            {
                File.WriteAllText(cfg, BuildConfig(srv.Base, new[] { sid, fresh }));
                lock (srv.Tickets) srv.Tickets.Add(fresh);
            }

            public void AddSecret(string kind, string value)
            {
                if (!string.IsNullOrEmpty(value)) secrets.Add(new KeyValuePair<string, string>(kind, value));
            }

            public bool Leaked(KeyValuePair<string, string> s) { return all != null && all.Contains(s.Value); }
        }
    }
}
