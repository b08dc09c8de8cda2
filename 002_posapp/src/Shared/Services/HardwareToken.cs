/*
 * Builds and checks salted hardware tokens: "T1." followed by three dot-separated 16-digit
 * lowercase hex hashes, one each for the CPU, motherboard and disk ids.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using pos_app.Licensing;

namespace pos_app.Shared.Services;

/// <summary>رمز عتاد مملّح: ثلاثة مقاطع مجزّأة للمعالج واللوحة والقرص.</summary>
internal static class HardwareToken
{
    private const string Prefix = "T1.";
    private const int HashLength = 16;

    internal static bool IsToken(string? value)
        => value != null && value.StartsWith(Prefix, StringComparison.Ordinal);

    internal static string Create(HardwareInfo hw, string salt)
        => $"{Prefix}{Hash(hw.CpuId, salt)}.{Hash(hw.MotherboardId, salt)}.{Hash(hw.DiskId, salt)}";

    /// <summary>يكفي تطابق مقطعين من المعروف (أو كلّها إن قلّت عن اثنين).</summary>
    internal static bool Matches(string token, string salt, HardwareInfo hw)
    {
        // Callers must check IsToken first, since a string shorter than the prefix makes Substring
        // throw.
        var parts = token.Substring(Prefix.Length).Split('.', StringSplitOptions.None);
        if (parts.Length != 3) return false;

        var ids = new[] { hw.CpuId, hw.MotherboardId, hw.DiskId };
        var known = 0;
        var matched = 0;
        for (var i = 0; i < parts.Length; i++)
        {
            // Unusable ids are skipped, so only components this machine can report are judged.
            if (!HardwareFingerprint.IsKnown(ids[i])) continue;
            known++;
            if (Hash(ids[i], salt) == parts[i]) matched++;
        }
        // Three known ids need two matches, one known id must match, and with none any three-part
        // token passes.
        return known == 0 || matched >= Math.Min(2, known);
    }

    /// <summary>
    /// Value and salt are joined with '|' and only the first 16 hex digits of the SHA-256 are kept.
    /// </summary>
    private static string Hash(string value, string salt)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value + "|" + salt)))
            .Substring(0, HashLength).ToLowerInvariant();
}
