using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Torromex.RemoteSupport;
using Xunit;

namespace Torromex.RemoteSupport.Tests
{
    /// <summary>
    /// The agent's own self-test, run as the program runs it (<c>Torromex.RemoteSupport.exe --selftest
    /// &lt;section&gt;</c>), for the session sections that need no Windows: each must end "N/N OK".
    /// </summary>
    public class SelfTestSectionTests
    {
        static string[] SelfTest(string section)
        {
            string exe = typeof(SessionController).Assembly.Location;
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "--selftest " + section)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = new UTF8Encoding(false),
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000));
                Assert.Equal(0, p.ExitCode);
                return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();
            }
        }

        // Open (request, account clock, sshd config and first start, the open itself),
        // extend / close / relay answers, expiry / logins / security log, resume and the service host.
        [Theory]
        [InlineData("StartArgs")]
        [InlineData("AccountClock")]
        [InlineData("Config")]
        [InlineData("SshdStart")]
        [InlineData("Open")]
        [InlineData("Expiry")]
        [InlineData("Extend")]
        [InlineData("Server")]
        [InlineData("Login")]
        [InlineData("SecurityLogins")]
        [InlineData("Close")]
        [InlineData("Resume")]
        [InlineData("Host")]
        public void Session_section_passes(string section)
        {
            string[] lines = SelfTest(section);
            Assert.Equal("remote-support selftest (F189)", lines.First());
            string last = lines.Last();
            Assert.Matches("^([1-9][0-9]*)/\\1 OK \\(remote-support\\)$", last);
            Assert.DoesNotContain(lines, l => l.StartsWith("  ✗", StringComparison.Ordinal));
        }
    }
}
