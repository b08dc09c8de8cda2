/*
 * Holds the three hardware parts as strings. ToHashString joins them with '|' so field boundaries
 * count, then returns the SHA-256 of that text as lowercase hex.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace pos_app.Licensing
{
    /// <summary>بصمةُ عتاد الجهاز: المعالج واللوحة الأم والقرص.</summary>
    public class HardwareInfo
    {
        public string CpuId { get; set; } = string.Empty;
        public string MotherboardId { get; set; } = string.Empty;
        public string DiskId { get; set; } = string.Empty;

        public string ToHashString()
        {
            using (var sha = SHA256.Create())
            {
                var combined = $"{CpuId}|{MotherboardId}|{DiskId}";
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(combined))).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
