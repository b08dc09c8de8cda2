/*
 * Joins the two parts of a fixed key into one text, part A then part B; FlashBackupKey reads the
 * result as hex.
 */
using System.Text;

namespace pos_app.Shared.Services;

internal static class KeyCodec
{
    internal static string Combine(byte[] partA, byte[] partB)
        => Encoding.UTF8.GetString(partA) + Encoding.UTF8.GetString(partB);
}
