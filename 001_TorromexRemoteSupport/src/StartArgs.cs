/*
 * Parses the payload of the "open" command. JoinOpen joins the tokens after "open" back into one
 * base64 string. Parse decodes that string as UTF-8 JSON, keeps the "auth" object as re-serialized
 * JSON, and copies only the allow-listed meta keys. On any rejection, Parse returns null and puts
 * a user-facing message in error.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Torromex.RemoteSupport {

    /// <summary>
    /// The "open" argument carries the secrets, so it is user-supplied input: it is size
    /// checked and allow-listed before anything is written to disk or run.
    /// </summary>
    internal sealed class StartArgs {
        public static readonly string[] MetaKeys =
            { "shop_name", "shop_phone", "app_version", "edition", "role" };

        public string AuthJson;
        public Dictionary<string, string> Meta = new Dictionary<string, string>();

        public static StartArgs Parse(string b64, out string error) {
            error = null;
            // Input may be at most 32 KiB of base64 and 16 KiB once decoded; empty, oversized or
            // malformed input is rejected before any JSON parsing.
            if (string.IsNullOrEmpty(b64) || b64.Length > 32 * 1024) { error = "طلب الفتح غير صالح"; return null; }
            byte[] raw;
            try { raw = Convert.FromBase64String(b64); } catch { error = "طلب الفتح غير صالح"; return null; }
            if (raw.Length > 16 * 1024) { error = "طلب الفتح أكبر من المسموح"; return null; }

            var root = Json.Obj(Encoding.UTF8.GetString(raw));
            if (root == null) { error = "طلب الفتح غير صالح"; return null; }

            var args = new StartArgs();
            var auth = Json.Obj(root, "auth");
            // A missing or empty auth object leaves AuthJson null.
            if (auth != null && auth.Count > 0) args.AuthJson = Json.Write(auth);

            var meta = Json.Obj(root, "meta");
            if (meta != null) {
                foreach (var k in MetaKeys) {
                    var v = Json.Str(meta, k);
                    // Values longer than 120 characters are cut to their first 120; keys not in
                    // MetaKeys are ignored.
                    if (v != null) args.Meta[k] = v.Length > 120 ? v.Substring(0, 120) : v;
                }
            }
            return args;
        }

        /// <summary>Joins the tokens after "open" into one argument.</summary>
        public static string JoinOpen(string[] args) {
            if (args == null || args.Length < 2 || args[0] != "open") return null;
            var sb = new StringBuilder();
            for (int i = 1; i < args.Length; i++) {
                // A null token, or one that would push the total past 32 KiB, returns "" rather
                // than null, and Parse rejects that as empty.
                if (args[i] == null || sb.Length + args[i].Length > 32 * 1024) return "";
                sb.Append(args[i]);
            }
            return sb.ToString();
        }
    }
}
