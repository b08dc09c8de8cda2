/*
 * Supplies the flash backup key as bytes, built from two fixed parts.
 */
namespace pos_app.Shared.Services;

/// <summary>Flash backup-key source.</summary>
internal static class FlashBackupKey
{
    private static readonly byte[] KeyA = {0x00 /* placeholder: key part A */};
    private static readonly byte[] KeyB = {0x00 /* placeholder: key part B */};
    /// <summary>
    /// FromHexString throws if the combined string is not even-length hex.
    /// </summary>
    internal static byte[] Get() => System.Convert.FromHexString(KeyCodec.Combine(KeyA, KeyB));
}
