/*
 * Stores, for each report id, the hidden column keys in one JSON file in the user's local
 * application data folder. Every read and write runs under one lock. Each save reads the whole
 * file, merges the change and rewrites it, and any failure is silently ignored, so an unreadable
 * file counts as no hidden columns.
 */
using System.IO;
using System.Text.Json;

namespace pos_app.Shared.Services
{
    public static class ReportColumnsStore
    {
        /// <summary>
        /// When set, this path replaces the default file location for every read and write.
        /// </summary>
        internal static string? PathOverrideForTest;
        private static string FilePath
            => PathOverrideForTest ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torromex", "report-columns.json");

        private static readonly object Gate = new object();

        /// <summary>
        /// Returns a new set on each call, so callers can change it without touching stored data;
        /// an unknown report id gives an empty set.
        /// </summary>
        public static HashSet<string> Hidden(string reportId)
        {
            lock (Gate)
            {
                try
                {
                    return ReadAll().TryGetValue(reportId, out var list)
                        ? new HashSet<string>(list, StringComparer.Ordinal)
                        : new HashSet<string>(StringComparer.Ordinal);
                }
                catch (Exception) { return new HashSet<string>(StringComparer.Ordinal); }
            }
        }

        public static void SaveHidden(string reportId, IEnumerable<string> offered, IEnumerable<string> hiddenNow)
        {
            lock (Gate)
            {
                try
                {
                    var all = ReadAll();
                    var offeredSet = new HashSet<string>(offered, StringComparer.Ordinal);
                    // Keeps stored keys that this call's offered list doesn't mention, so columns
                    // that weren't shown keep their state. Example: stored {A,B}, offered {A,C},
                    // hiddenNow {C} gives {B,C}.
                    var keep = all.TryGetValue(reportId, out var prev)
                        ? prev.Where(k => !offeredSet.Contains(k))
                        : Enumerable.Empty<string>();
                    all[reportId] = keep.Concat(hiddenNow).Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal).ToList();

                    var path = FilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // Writing to a temporary file and then moving it over the target means a
                    // reader never sees a half-written file.
                    var tmp = path + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
                    File.Move(tmp, path, overwrite: true);
                }
                catch (Exception) { }
            }
        }

        private static Dictionary<string, List<string>> ReadAll()
        {
            var path = FilePath;
            if (!File.Exists(path)) return new Dictionary<string, List<string>>(StringComparer.Ordinal);
            var text = File.ReadAllText(path);
            // A file that cannot be read stops a save; one that does not parse counts as empty, so
            // the next save replaces it.
            Dictionary<string, List<string>>? obj;
            try { obj = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(text); }
            catch (JsonException) { obj = null; }
            // Entries whose list is null are dropped, so every returned value can be used
            // without null checks.
            return obj == null ? new Dictionary<string, List<string>>(StringComparer.Ordinal) : new Dictionary<string, List<string>>(obj.Where(kv => kv.Value != null), StringComparer.Ordinal);
        }
    }
}
