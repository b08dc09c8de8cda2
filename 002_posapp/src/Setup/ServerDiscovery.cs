/*
 * Finds the shop's SQL Server on the local network the way SQL Server clients do: a broadcast to
 * the SQL Server Browser (UDP 1434, SSRP "CLNT_BCAST_EX"), whose answer lists each instance on
 * the replying machine as "ServerName;..;InstanceName;..;..;". Machines that host the shop's
 * instance name (SQLEXPRESS unless dbconfig.dat says otherwise) are returned by address, in the
 * order they answered; this PC's own addresses are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using pos_app.Configuration;

namespace pos_app.Setup
{
    internal static class ServerDiscovery
    {
        private const int BrowserPort = 1434;
        private const byte ClientBroadcastEx = 0x02;
        private const int ListenMs = 2500;

        /// <summary>The addresses of the machines on this network that host the shop's SQL Server instance.</summary>
        public static IReadOnlyList<string> FindAll()
        {
            var instance = SqlServerDefaults.ResolveInstance();
            var own = new HashSet<string>(DatabaseConfigManager.GetLocalLanIPs());
            var found = new List<string>();
            try
            {
                using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
                udp.Send(new[] { ClientBroadcastEx }, 1, new IPEndPoint(IPAddress.Broadcast, BrowserPort));
                var until = DateTime.UtcNow.AddMilliseconds(ListenMs);
                while (true)
                {
                    var left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) break;
                    udp.Client.ReceiveTimeout = left;
                    IPEndPoint? from = null;
                    byte[] reply;
                    try { reply = udp.Receive(ref from); }
                    catch (SocketException) { break; }
                    var address = from!.Address.ToString();
                    if (own.Contains(address) || found.Contains(address)) continue;
                    if (Instances(reply).Contains(instance, StringComparer.OrdinalIgnoreCase))
                        found.Add(address);
                }
            }
            catch (Exception ex)
            {
                try { pos_app.Shared.Services.StartupLog.Write("ServerDiscovery", ex.Message); } catch { }
            }
            return found;
        }

        /// <summary>
        /// The instance names in an SSRP answer: 0x05, a 2-byte length, then "key;value;" pairs,
        /// each instance ending with ";;".
        /// </summary>
        private static IEnumerable<string> Instances(byte[] reply)
        {
            if (reply.Length < 3 || reply[0] != 0x05) yield break;
            var text = Encoding.ASCII.GetString(reply, 3, reply.Length - 3);
            foreach (var entry in text.Split(";;", StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = entry.Split(';');
                for (var i = 0; i + 1 < parts.Length; i += 2)
                    if (parts[i].Equals("InstanceName", StringComparison.OrdinalIgnoreCase))
                        yield return parts[i + 1];
            }
        }
    }
}
