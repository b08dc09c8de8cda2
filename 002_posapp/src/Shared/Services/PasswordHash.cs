/*
 * Hashes and checks staff passwords with PBKDF2-SHA256, using a random 16-byte salt and a 32-byte
 * key, in a text format that `Format` validates. `Hash` may append a session binding as a fifth
 * segment. `Verify` parses the iterations, salt and key from a matching string, re-derives the key
 * and compares in fixed time. Any string that does not match the format is compared as plaintext
 * through SHA-256 digests.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace pos_app.Shared.Services
{
    // PBKDF2-SHA256 password hashing. Stored as
    //   pbkdf2$<iterations>$<salt-base64url>$<key-base64url>[$<session-binding>]
    // with no '+' or '=' inside a segment.
    //
    // The optional 5th segment binds the login to a token (SessionBinding).
    // Hashes without it are still valid.
    public static class PasswordHash
    {
        public const int Iterations = 600_000;
        private const int SaltBytes = 16;
        private const int KeyBytes = 32;

        /// <summary>
        /// 16 salt bytes make 22 unpadded base64url characters and 32 key bytes make 43. Iterations
        /// take 5 to 7 digits. `\z` rejects a trailing newline, which `$` would allow.
        /// </summary>
        private static readonly Regex Format = new(
            @"^pbkdf2\$([0-9]{5,7})\$([A-Za-z0-9_-]{22})\$([A-Za-z0-9_-]{43})" +
            @"(?:\$([0-9a-f]{16}))?\z",
            RegexOptions.CultureInvariant);

        public static bool IsHash(string? stored) => stored is not null && Format.IsMatch(stored);

        public static string Hash(string password, string? sessionBinding = null)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(SaltBytes);
            string hash = Compose(password, salt, Iterations);
            // Only a 16-character lowercase hex binding, like SessionBinding's output, keeps the
            // result matching `Format`.
            return string.IsNullOrEmpty(sessionBinding) ? hash : $"{hash}${sessionBinding}";
        }

        internal static string Compose(string password, byte[] salt, int iterations) =>
            $"pbkdf2${iterations}${ToBase64Url(salt)}${ToBase64Url(Derive(password, salt, iterations))}";

        // Accepts a pbkdf2 hash OR a legacy plaintext row; constant time in both.
        public static bool Verify(string password, string? stored)
        {
            // An empty password never verifies, even against an empty stored value.
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(stored)) return false;
            Match match = Format.Match(stored);
            // Anything outside the format, including a malformed hash, is treated as a plaintext
            // password.
            if (!match.Success) return SameText(password, stored);

            // The stored iteration count is used, so hashes made with other counts still verify;
            // the binding group is not checked here.
            int iterations = int.Parse(match.Groups[1].Value);
            byte[] expected = Derive(password, FromBase64Url(match.Groups[2].Value), iterations);
            byte[] actual = FromBase64Url(match.Groups[3].Value);
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }

        // PBKDF2 at 600k iterations is deliberately slow, so it runs on the
        // thread pool to keep the calling thread free.
        public static Task<bool> VerifyAsync(string password, string? stored) =>
            IsHash(stored) ? Task.Run(() => Verify(password, stored)) : Task.FromResult(Verify(password, stored));

        // The 5th segment: an HMAC of the token's id and the stored hash under
        // the shared JWT secret, as 16 lowercase hex characters. Write and
        // verify use this one expression, so the two can never drift.
        public static string SessionBinding(string jwtSecret, int tokenId, string stored) =>
            Convert.ToHexString(HMACSHA256.HashData(
                Encoding.UTF8.GetBytes(jwtSecret), Encoding.UTF8.GetBytes($"{tokenId}:{stored}"))).ToLowerInvariant()[..16];

        /// <summary>
        /// The password is encoded as UTF-8 bytes; the key is always KeyBytes (32) long.
        /// </summary>
        private static byte[] Derive(string password, byte[] salt, int iterations) =>
            Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations,
                HashAlgorithmName.SHA256, KeyBytes);

        /// <summary>
        /// Hashing both sides first gives equal 32-byte inputs, so the comparison time does not
        /// depend on the text lengths.
        /// </summary>
        private static bool SameText(string a, string b) =>
            CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(Encoding.UTF8.GetBytes(a)),
                SHA256.HashData(Encoding.UTF8.GetBytes(b)));

        /// <summary>
        /// Standard base64 of 16 bytes ends in "==". Trimming leaves 22 characters, and '+' and '/'
        /// become '-' and '_'.
        /// </summary>
        private static string ToBase64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static byte[] FromBase64Url(string text)
        {
            string padded = text.Replace('-', '+').Replace('_', '/');
            // Restores the trimmed padding: a length of 22 gives (4 − 2) % 4 = 2 added '=', and a
            // length of 24 gives none.
            padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
            return Convert.FromBase64String(padded);
        }
    }
}
