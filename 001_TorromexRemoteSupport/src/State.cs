/*
 * Holds the agent's session state and writes text files. AgentState has two serialized forms.
 * PublicView builds a display dictionary that leaves out the key and auth, shows only the first
 * eight characters of Sid as "ref", and includes Internet, Lan and Error. PrivateJson and
 * FromPrivate round-trip the fields needed to restore a session. Internet, Lan, Error and HostKey
 * are not in the private form, so a restored state starts with their defaults. AtomicFile writes
 * to a temporary file and then swaps it into place instead of rewriting the target.
 */
using System;
using System.Collections.Generic;

namespace Torromex.RemoteSupport {

    internal sealed class AgentState {
        public string Status = "closed";
        public DateTime? ExpiresUtc;
        public DateTime? OpenedUtc;
        public string Internet = "offline";
        public string[] Lan = new string[0];
        public DateTime? LastLoginUtc;
        public string LastLoginFrom;
        public string LastLoginVia;
        public int Logins;
        public string Error = "";
        public string Sid;
        public string Key;
        public string AuthJson;
        public string MetaJson;
        public string HostKey;

        public bool IsOpen { get { return Status == "open"; } }

        public object PublicView(DateTime nowUtc) {
            return new Dictionary<string, object> {
                { "v", 1 },
                { "status", Status },
                { "expiresLocal", ExpiresUtc.HasValue ? Json.IsoLocal(ExpiresUtc.Value) : null },
                { "ttlSec", ExpiresUtc.HasValue && IsOpen ? Math.Max(0, (int)(ExpiresUtc.Value - nowUtc).TotalSeconds) : 0 },
                { "internet", Internet },
                { "lan", Lan },
                { "lastLogin", LastLoginUtc.HasValue
                    ? (object)new Dictionary<string, object> {
                        { "at", Json.IsoLocal(LastLoginUtc.Value) },
                        { "from", LastLoginFrom ?? "" },
                        { "via", LastLoginVia ?? "" },
                    } : null },
                { "logins", Logins },
                { "error", Error ?? "" },
                { "ref", Sid != null && Sid.Length >= 8 ? Sid.Substring(0, 8) : "" },
                { "updated", Json.IsoLocal(nowUtc) },
            };
        }

        public string PrivateJson() {
            return Json.Write(new Dictionary<string, object> {
                { "v", 1 },
                { "status", Status },
                { "sid", Sid },
                { "key", Key },
                { "auth", AuthJson },
                { "meta", MetaJson },
                { "expiresUtc", ExpiresUtc.HasValue ? Json.Iso(ExpiresUtc.Value) : null },
                { "openedUtc", OpenedUtc.HasValue ? Json.Iso(OpenedUtc.Value) : null },
                { "lastLoginUtc", LastLoginUtc.HasValue ? Json.Iso(LastLoginUtc.Value) : null },
                { "lastLoginFrom", LastLoginFrom },
                { "lastLoginVia", LastLoginVia },
                { "logins", Logins },
            });
        }

        public static AgentState FromPrivate(string json) {
            var m = Json.Obj(json);
            // Unparseable JSON gives null. Missing fields fall back to "closed", to null, or to
            // zero logins.
            if (m == null) return null;
            return new AgentState {
                Status = Json.Str(m, "status") ?? "closed",
                Sid = Json.Str(m, "sid"),
                Key = Json.Str(m, "key"),
                AuthJson = Json.Str(m, "auth"),
                MetaJson = Json.Str(m, "meta"),
                ExpiresUtc = Json.Utc(m, "expiresUtc"),
                OpenedUtc = Json.Utc(m, "openedUtc"),
                LastLoginUtc = Json.Utc(m, "lastLoginUtc"),
                LastLoginFrom = Json.Str(m, "lastLoginFrom"),
                LastLoginVia = Json.Str(m, "lastLoginVia"),
                Logins = (int)(Json.Num(m, "logins") ?? 0),
            };
        }
    }

    internal static class AtomicFile {
        public static void Write(string path, string text) {
            var tmp = path + ".tmp";
            // Writes UTF-8 without a byte-order mark.
            System.IO.File.WriteAllText(tmp, text, new System.Text.UTF8Encoding(false));
            // An existing target is replaced by the temp file with metadata errors ignored; on a
            // first write the temp file is simply renamed.
            if (System.IO.File.Exists(path)) System.IO.File.Replace(tmp, path, null, true);
            else System.IO.File.Move(tmp, path);
        }
    }
}
