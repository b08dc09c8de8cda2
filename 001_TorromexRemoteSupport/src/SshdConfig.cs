/*
 * Produces the text of an OpenSSH server configuration for a support session. It sets a fixed
 * port, IPv4 only, public-key login for a single allowed user, and all forwarding and tunnelling
 * off. It also declares two subsystems: sftp, and a screen bridge run by the agent executable.
 * Build takes its file paths from Paths and joins the lines with CRLF, and the final empty entry
 * makes the text end with a line break.
 */
namespace Torromex.RemoteSupport {

    internal static class SshdConfig {
        /// <summary>
        /// Quotes a path and turns backslashes into forward slashes, e.g. C:\x\y becomes "C:/x/y".
        /// </summary>
        private static string Q(string path) { return "\"" + path.Replace('\\', '/') + "\""; }

        /// <summary>
        /// Example: exe C:\a\b.exe with args "screen-bridge" gives the system directory's cmd.exe,
        /// then /c "C:/a/b.exe" screen-bridge.
        /// </summary>
        public static string Subsystem(string exe, string args) {
            // OpenSSH execs this value with CreateProcess, which does not resolve
            // the PATH extensions, so the interpreter is given here explicitly.
            return System.IO.Path.Combine(System.Environment.SystemDirectory, "cmd.exe")
                 + " /c " + Q(exe) + (args == null ? "" : " " + args);
        }

        public static string Build(Paths p) {
            var lines = new[] {
                "# Torromex Remote Support (F189) - written by the agent on every open; edits are overwritten.",
                "Port " + 3322,
                "AddressFamily inet",
                "HostKey " + Q(p.HostKey),
                "AuthorizedKeysFile " + Q(p.AuthorizedKeys),
                "PubkeyAuthentication yes",
                "PasswordAuthentication no",
                "KbdInteractiveAuthentication no",
                "AuthenticationMethods publickey",
                "PermitEmptyPasswords no",
                "AllowUsers ralvarexsupport",
                "AllowTcpForwarding no",
                "AllowStreamLocalForwarding no",
                "AllowAgentForwarding no",
                "PermitTunnel no",
                "X11Forwarding no",
                "GatewayPorts no",
                "PermitUserEnvironment no",
                "MaxAuthTries 3",
                "MaxSessions 8",
                "LoginGraceTime 30",
                "ClientAliveInterval 30",
                "ClientAliveCountMax 4",
                "LogLevel INFO",
                "Subsystem sftp " + Subsystem(p.SftpServer, null),
                "Subsystem almscreen " + Subsystem(p.AgentExe, "screen-bridge"),
                "",
            };
            return string.Join("\r\n", lines);
        }
    }
}
