using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// خدمة التشفير والفك باستخدام AES-256
    /// تستخدم لتشفير الأسعار والتكاليف والأرقام الحساسة
    /// </summary>
    public class EncryptionService
    {
        // مفتاح التشفير (يجب أن يكون 32 حرف للـ AES-256)
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("REPLACE_WITH_32_BYTE_SECRET_KEY!");
        
        // Vector التهيئة الثابت (16 حرف) — للقيم القديمة المحفوظة بلا بادئة فقط
        private static readonly byte[] IV = Encoding.UTF8.GetBytes("REPLACE_16B_IV!!");

        // بادئة الصيغة الحالية: Vector عشوائي لكل قيمة ثم النص المشفر، Base64 بعد البادئة
        private const string RandomIvPrefix = "v2:";

        /// <summary>
        /// تشفير نص عادي إلى نص مشفر
        /// </summary>
        public static string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return string.Empty;

            try
            {
                using var aes = Aes.Create();
                aes.Key = Key;
                aes.GenerateIV();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using var ms = new MemoryStream();
                ms.Write(aes.IV, 0, aes.IV.Length);
                using var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);
                using (var sw = new StreamWriter(cs))
                {
                    sw.Write(plainText);
                }

                return RandomIvPrefix + Convert.ToBase64String(ms.ToArray());
            }
            catch
            {
                return plainText; // في حالة الخطأ، إرجاع النص الأصلي
            }
        }

        /// <summary>
        /// فك تشفير نص مشفر إلى نص عادي
        /// </summary>
        public static string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                return string.Empty;

            try
            {
                using var aes = Aes.Create();
                aes.Key = Key;
                aes.IV = IV;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                byte[] bytes;
                if (cipherText.StartsWith(RandomIvPrefix, StringComparison.Ordinal))
                {
                    // الصيغة الحالية: أول 16 بايت هي الـ Vector
                    var all = Convert.FromBase64String(cipherText.Substring(RandomIvPrefix.Length));
                    aes.IV = all[..16];
                    bytes = all[16..];
                }
                else
                {
                    // قيمة قديمة بالـ Vector الثابت
                    bytes = Convert.FromBase64String(cipherText);
                }

                var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                using var ms = new MemoryStream(bytes);
                using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
                using var sr = new StreamReader(cs);

                return sr.ReadToEnd();
            }
            catch
            {
                return cipherText; // في حالة الخطأ، إرجاع النص المشفر
            }
        }

        /// <summary>
        /// تشفير رقم عشري
        /// </summary>
        public static string EncryptDecimal(decimal value)
        {
            return Encrypt(value.ToString("F3"));
        }

        /// <summary>
        /// فك تشفير رقم عشري
        /// </summary>
        public static decimal DecryptDecimal(string encryptedValue)
        {
            var decrypted = Decrypt(encryptedValue);
            if (decimal.TryParse(decrypted, out var result))
                return result;
            return 0m;
        }
    }
}
