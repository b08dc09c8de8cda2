/*
 * Appends timestamped lines to phone-stocktake.log beside the executable, or to PathOverride when
 * it is set. Writes are serialized by one lock, and any failure is swallowed, so logging never
 * throws to the caller.
 */
using System.IO;
using System.Text;

namespace pos_app.Shared.Services.PhoneStocktake;

/// <summary>
/// Minimal append-only log beside the exe. Diagnostics only: never reads user data, rotates at 2 MB.
/// </summary>
public static class PhoneStocktakeLog
{
    private static readonly string LogPath =
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "phone-stocktake.log");
    private static readonly object Lock = new();
    private const long MaxBytes = 2 * 1024 * 1024;

    /// <summary>Test seam: redirect away from `BaseDirectory`.</summary>
    internal static string? PathOverride;

    public static void Write(string message)
    {
        try
        {
            var path = PathOverride ?? LogPath;
            lock (Lock)
            {
                try
                {
                    var fi = new FileInfo(path);
                    // Once the file passes 2 MB (2,097,152 bytes), it is moved to .old, replacing
                    // any previous one, so at most two files exist; the append below then starts a
                    // new file.
                    if (fi.Exists && fi.Length > MaxBytes)
                        File.Move(path, path + ".old", overwrite: true);
                }
                catch { }
                // Each call writes one line: local time with milliseconds, a bar, then the
                // message.
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} | {message}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch { }
    }
}
