/*
 * The hashes that bind a database to this PC: HashString is the SHA-256 of text as lowercase hex,
 * SealHash hashes the three hardware parts (HardwareInfo.ToHashString) with the database's salt, so
 * every part must match, and RandomSalt gives a fresh salt for a first binding.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using pos_app.Licensing;

namespace pos_app.Shared.Services
{
    /// <summary>هاش ربط قاعدة البيانات بعتاد الجهاز.</summary>
    public static class LicenseBindingService
    {
        public static string HashString(string text)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        /// <summary>هاش العتاد مع ملح القاعدة.</summary>
        public static string SealHash(HardwareInfo hardware, string salt)
        {
            return HashString(hardware.ToHashString() + "|" + salt);
        }

        /// <summary>ملح عشوائي من عدد البايتات المطلوب، بصيغة hex.</summary>
        public static string RandomSalt(int bytes)
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
        }
    }
}
