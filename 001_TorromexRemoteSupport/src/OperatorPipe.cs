using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace Torromex.RemoteSupport
{
    /// <summary>
    /// The operator's ssh ProxyCommand on the support laptop:
    /// pipe --sid &lt;32 hex&gt; --ticket &lt;exp.sig&gt; --url &lt;base&gt;. Carries ssh's stdin and stdout
    /// through a WebSocket at /api/support/operator to the session's sshd.
    /// </summary>
    static class OperatorPipe
    {
        static readonly Regex SidRe = new Regex("^[0-9a-f]{32}\\z", RegexOptions.CultureInvariant);
        static readonly Regex TicketRe = new Regex("^([0-9]{9,11})\\.[A-Za-z0-9_-]{43}\\z", RegexOptions.CultureInvariant);

        public static int Run(string sid, string ticket, string url, TextWriter err)
        {
            // First of all: each keystroke leaves at once.
            ServicePointManager.UseNagleAlgorithm = false;
            Match t = ticket == null ? null : TicketRe.Match(ticket);
            if (sid == null || !SidRe.IsMatch(sid) || t == null || !t.Success || !UrlOk(url))
            {
                err.WriteLine("pipe --sid <32 hex> --ticket <ticket> --url <https://…> — as the panel writes it in the ssh config");
                return 1;
            }
            long exp = long.Parse(t.Groups[1].Value, CultureInfo.InvariantCulture);
            if (exp <= (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds)
            {
                err.WriteLine("انتهت تذكرة الدخول — حدّث «الدعم عن بعد» في اللوحة ثم أعد الاتصال");
                return 1;
            }
            string b = url.TrimEnd('/');
            var ws = new ClientWebSocket();
            try
            {
                ws.Options.SetRequestHeader("x-support-sid", sid);
                ws.Options.SetRequestHeader("Authorization", "Bearer " + ticket);
                ws.ConnectAsync(new Uri((b.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "wss://" + b.Substring(8) : "ws://" + b.Substring(7))
                    + "/api/support/operator"), CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                err.WriteLine("relay: " + e.GetBaseException().Message);
                ws.Dispose();
                return 1;
            }
            Stream input = StdStream.Input(), output = StdStream.Output();
            var up = new Thread(delegate()
            {
                var buf = new byte[32768];
                try
                {
                    int n;
                    while ((n = input.Read(buf, 0, buf.Length)) > 0)
                        ws.SendAsync(new ArraySegment<byte>(buf, 0, n), WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
                    ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "eof", CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (Exception) { try { ws.Abort(); } catch { } }
            }) { IsBackground = true, Name = "pipe-up" };
            up.Start();
            int code = 0;
            var down = new byte[32768];
            try
            {
                while (true)
                {
                    WebSocketReceiveResult r = ws.ReceiveAsync(new ArraySegment<byte>(down), CancellationToken.None).GetAwaiter().GetResult();
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    if (r.Count > 0) { output.Write(down, 0, r.Count); output.Flush(); }
                }
            }
            catch (Exception e)
            {
                err.WriteLine("relay: " + e.GetBaseException().Message);
                code = 1;
            }
            try { ws.Abort(); } catch { }
            ws.Dispose();
            return code;
        }

        /// <summary>An https base without credentials, or the loopback test relay.</summary>
        static bool UrlOk(string url)
        {
            Uri u;
            if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            return u.Scheme == Uri.UriSchemeHttps && u.UserInfo.Length == 0 && u.Query.Length == 0 || Program.LoopbackOnly(url);
        }
    }
}
