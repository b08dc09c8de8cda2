/*
 * Provides SHA-256 hex hashing, password-based AES-256-CBC encryption and decryption, random key
 * generation and a hardware hash. Encrypt and Decrypt share DeriveKey, which runs PBKDF2 over the
 * password with a salt built from two byte arrays. Encrypt's output, Base64 of the IV followed by
 * the ciphertext, is exactly the input Decrypt splits apart, so the two must keep the same layout
 * and key settings.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// Key derivation and encryption utilities (SHA256 + AES-256-CBC).
    /// </summary>
    public static class VerificationService
    {
        /// <summary>
        /// Salt composed from the two salt parts below.
        /// </summary>
        private static string AccountSalt => Secrets.Combine(Salt, SaltB);

        /// <summary>
        /// Combined by Secrets.Combine into AccountSalt. Changing either array changes every
        /// derived key, and text encrypted earlier can then no longer be decrypted.
        /// </summary>
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("SALT_PART_A_PLACEHOLDER");
        private static readonly byte[] SaltB = Encoding.UTF8.GetBytes("SALT_PART_B_PLACEHOLDER");

        /// <summary>
        /// Returns the lowercase hex SHA256 of the input, or empty string when null/empty.
        /// </summary>
        public static string ComputeSha256Hex(string input)
        {
            // Null and empty input both give "", so "" cannot be told apart from an empty value.
            if (string.IsNullOrEmpty(input)) return string.Empty;
            using var sha = SHA256.Create();
            // Produces 64 lowercase hex characters, the 32 hash bytes with BitConverter's dashes
            // removed.
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// AES-256-CBC encrypt. Returns empty string on null/empty input or failure.
        /// </summary>
        public static string Encrypt(string plainText, string password)
        {
            // Empty input and any failure both return "", so callers cannot tell them apart from
            // the result alone.
            if (string.IsNullOrEmpty(plainText)) return string.Empty;
            try
            {
                byte[] cipher, iv, merged;
                using (var aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    // A 32-byte key from PBKDF2 matches the 256-bit key size set just above.
                    aes.Key = DeriveKey(password, 32);
                    // A fresh random IV on each call means the same text and password give
                    // different output every time.
                    aes.GenerateIV();
                    iv = aes.IV;

                    using var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                    using (var buffer = new MemoryStream())
                    {
                        // The writer and crypto stream are disposed before ToArray, which flushes
                        // the final padded block. Reading the buffer inside this block would lose
                        // it.
                        using (var cryptoStream = new CryptoStream(buffer, encryptor, CryptoStreamMode.Write))
                        using (var writer = new StreamWriter(cryptoStream))
                        {
                            writer.Write(plainText);
                        }
                        cipher = buffer.ToArray();
                    }
                }

                // Layout is the 16-byte IV followed by the ciphertext, and Decrypt splits it at
                // that same boundary.
                merged = new byte[iv.Length + cipher.Length];
                Buffer.BlockCopy(iv, 0, merged, 0, iv.Length);
                Buffer.BlockCopy(cipher, 0, merged, iv.Length, cipher.Length);
                return Convert.ToBase64String(merged);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// AES-256-CBC decrypt. Returns empty string on null/empty input or failure.
        /// </summary>
        public static string Decrypt(string cipherText, string password)
        {
            if (string.IsNullOrEmpty(cipherText)) return string.Empty;
            try
            {
                // Invalid Base64 throws FormatException, which is caught below and yields "".
                var merged = Convert.FromBase64String(cipherText);
                using var aes = Aes.Create();
                aes.KeySize = 256;
                aes.Key = DeriveKey(password, 32);

                // AES has a 128-bit block size, so the IV is 16 bytes. Input shorter than 16 bytes
                // makes the cipher array length negative, which throws and returns "".
                var iv = new byte[aes.BlockSize / 8];
                var cipher = new byte[merged.Length - iv.Length];
                Buffer.BlockCopy(merged, 0, iv, 0, iv.Length);
                Buffer.BlockCopy(merged, iv.Length, cipher, 0, cipher.Length);

                aes.IV = iv;

                using var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                using var buffer = new MemoryStream(cipher);
                using var cryptoStream = new CryptoStream(buffer, decryptor, CryptoStreamMode.Read);
                using var reader = new StreamReader(cryptoStream);
                // A wrong password or altered data usually fails padding removal here, which
                // throws and returns "".
                return reader.ReadToEnd();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static byte[] DeriveKey(string password, int length)
        {
            // The salt is rebuilt from AccountSalt on each call, and the 100000 SHA-256 iterations
            // make every Encrypt and Decrypt call noticeably slow.
            var salt = Encoding.UTF8.GetBytes(AccountSalt);
            using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, 100000, HashAlgorithmName.SHA256);
            return pbkdf2.GetBytes(length);
        }

        /// <summary>
        /// Returns length random bytes as Base64, so the default 32 bytes give a 44-character
        /// string.
        /// </summary>
        public static string GenerateRandomKey(int length = 32)
        {
            var bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return Convert.ToBase64String(bytes);
        }

        public static string ComputeHardwareHash(pos_app.Licensing.HardwareInfo hardware, string suffix)
        {
            // Hashes the same "cpu|motherboard|disk" form used for device keys, with "|suffix"
            // appended, and keeps all 64 hex characters.
            return ComputeSha256Hex($"{hardware.CpuId}|{hardware.MotherboardId}|{hardware.DiskId}|{suffix}");
        }
    }
}
