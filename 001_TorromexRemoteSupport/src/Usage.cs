/*
 * Converts account expiry times to the seconds value that NetUserSetInfo level 1017 takes. It also
 * reads Windows Security log logon and logoff events for one account. SecurityLogins.Query is a
 * format string for an event-log XPath filter and takes the last seen record id and the account
 * name. DataOf flattens an event's XML into its named Data fields, and Read turns those fields
 * into a LoginEvent or null.
 */
using System;
using System.Management;

namespace Torromex.RemoteSupport {

    internal static class AccountClock {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>SAM's TIMEQ seconds, already floored, as NetUserSetInfo level 1017 wants it.</summary>
        public static uint SamSeconds(DateTime utc) {
            // Local times are converted to UTC, and Unspecified times are taken as already UTC.
            // The result is clamped to 1 through uint.MaxValue-1. Example: 90.9 s after Epoch
            // gives 90, and any time before Epoch gives 1.
            double s = Math.Floor(((utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : DateTime.SpecifyKind(utc, DateTimeKind.Utc)) - Epoch).TotalSeconds);
            if (s < 1) return 1;
            if (s >= uint.MaxValue - 1) return uint.MaxValue - 1;
            return (uint)s;
        }
    }

    internal sealed class LoginEvent {
        public string Kind;        // login | logout
        public string LogonId;
        public DateTime AtUtc;
        public string Process;
    }

    internal static class SecurityLogins {
        public const string Query =
            "*[System[(EventID=4624 or EventID=4634) and EventRecordID > {0}]]" +
            " and *[EventData[Data[@Name='TargetUserName']='{1}']]";

        public static System.Collections.Generic.Dictionary<string, string> DataOf(string xml) {
            var map = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
            try {
                // With no resolver, nothing external is loaded. Malformed XML, including a null
                // input, yields an empty map.
                var doc = new System.Xml.XmlDocument { XmlResolver = null };
                doc.LoadXml(xml ?? "");
                foreach (System.Xml.XmlNode n in doc.GetElementsByTagName("Data")) {
                    var name = n.Attributes?["Name"]?.Value;
                    if (name != null) map[name] = n.InnerText;
                }
            } catch (System.Xml.XmlException) { map.Clear(); }
            return map;
        }

        /// <summary>The event only counts when it names our account.</summary>
        public static LoginEvent Read(int eventId, DateTime atUtc, System.Collections.Generic.IDictionary<string, string> d, string account) {
            string V(string k) { return d != null && d.TryGetValue(k, out var v) ? v : null; }
            var logonId = V("TargetLogonId");
            // Events without a logon id, or naming another user (compared case-insensitively), are
            // ignored.
            if (string.IsNullOrEmpty(logonId) || !string.Equals(V("TargetUserName"), account, StringComparison.OrdinalIgnoreCase)) return null;
            if (eventId == 4634) return new LoginEvent { Kind = "logout", LogonId = logonId, AtUtc = atUtc };
            if (eventId != 4624) return null;
            // A linked logon that is not the elevated half is the same login seen twice.
            var linked = V("TargetLinkedLogonId");
            // An event with no linked id, or a linked id of 0x0, always passes this test.
            if (!string.IsNullOrEmpty(linked) && linked != "0x0" && V("ElevatedToken") != "%%1842") return null;
            var proc = V("ProcessName") ?? "";
            // Keeps only the file name of the process path, e.g. C:\dir\x.exe becomes x.exe; a
            // missing path gives "".
            return new LoginEvent { Kind = "login", LogonId = logonId, AtUtc = atUtc, Process = proc.Substring(proc.LastIndexOf('\\') + 1) };
        }
    }
}
