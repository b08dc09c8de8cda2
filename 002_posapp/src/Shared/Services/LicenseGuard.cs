/*
 * Runs a self-rescheduling background check that decides whether the running app is licensed and,
 * after two failed checks in a row, logs the event and kills its own process. Start arms a
 * one-shot timer whose callback, Check, calls IsUnlicensed. That method tries two signed licence
 * files, then the signed check of the guard assembly and its file manifest, and last a legacy
 * encrypted licence combined with the sales database. Signatures are checked by an in-file ECDSA
 * and SHA-256 implementation whose keys and constants are XOR-masked byte arrays, unmasked at call
 * time. Check results use 0 for pass, 1 for "could not read" and 2 for fail, and the static
 * _strictMode flag widens the manifest check from a sample to every line.
 */
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32.SafeHandles;
using pos_app.Data;
using pos_app.Licensing;
using pos_app.Models;

namespace pos_app.Shared.Services;

/// <summary>
/// All state is static, so one guard runs per process, and the timer callback is the only caller of
/// Check.
/// </summary>
internal static class LicenseGuard
{
    /// <summary>
    /// Stays 0 until Start first runs; it is swapped to 1 with Interlocked so only one timer is
    /// ever created.
    /// </summary>
    private static int _started;
    /// <summary>
    /// Set to 1 after a failed check or when the marker file exists at start. A second failure
    /// while it is 1 terminates the app, and a passing check resets it to 0.
    /// </summary>
    private static int _strictMode;
    /// <summary>
    /// One-shot timer with an infinite period; every run of Check re-arms it with Change, so two
    /// checks never overlap.
    /// </summary>
    private static Timer? _timer;
    /// <summary>
    /// Opened by the module initializer and kept open for the process lifetime so CheckIntegrity
    /// can hash the assembly through it; it stays null if opening failed.
    /// </summary>
    private static FileStream? _assemblyStream;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", EntryPoint = "GetSystemFirmwareTable")]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[]? buffer, uint size);

    [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl")]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] input, int inputSize, byte[] output, int outputSize, out int returned, nint overlapped);

    /// <summary>
    /// Turns a masked byte array into text; every path, property name and sentinel value in this
    /// class goes through here.
    /// </summary>
    private static string Decode(byte[] masked)
    {
        return Encoding.UTF8.GetString(Unmask(masked));
    }

    private static string HashHex(string value)
    {
        // Empty input stays empty instead of becoming the hash of nothing, so a hardware value
        // that could not be read is skipped by the comparisons that test IsNullOrEmpty.
        return value.Length != 0
            ? Convert.ToHexString(Sha256(new MemoryStream(Encoding.UTF8.GetBytes(value))))
            : "";
    }

    /// <summary>
    /// Reports whether the install is still within 45 days of the earliest of three timestamps: the
    /// first-run time from TrialStore, the creation time of one named file, and the creation time
    /// of the base directory. Each source is tried on its own and its failure ignored; if none
    /// could be read, known stays false and the method returns true.
    /// </summary>
    private static bool IsInGracePeriod(string baseDirectory, DateTime now)
    {
        // Starting from now means a timestamp in the future never moves earliest forward.
        DateTime earliest = now;
        bool known = false;
        try
        {
            DateTime? firstRunUtc = TrialStore.Read().FirstRunUtc;
            known = true;
            if (firstRunUtc != null)
            {
                DateTime firstRun = (DateTime)firstRunUtc;
                if (firstRun < earliest)
                {
                    earliest = firstRun;
                }
            }
        }
        catch
        {
        }
        try
        {
            string text = Path.Combine(baseDirectory, Decode([174, 250, 63, 45, 222, 19]));
            if (File.Exists(text))
            {
                DateTime fileCreated = File.GetCreationTimeUtc(text);
                known = true;
                if (fileCreated < earliest)
                {
                    earliest = fileCreated;
                }
            }
        }
        catch
        {
        }
        try
        {
            DateTime directoryCreated = Directory.GetCreationTimeUtc(baseDirectory);
            known = true;
            if (directoryCreated < earliest)
            {
                earliest = directoryCreated;
            }
        }
        catch
        {
        }
        // Example: an earliest timestamp 44 days before now passes, and one 46 days before now
        // fails.
        return !known || now - earliest < TimeSpan.FromDays(45.0);
    }

    /// <summary>
    /// Reads a board serial from the firmware table. A first call with a null buffer returns the
    /// needed size and the second call fills the buffer. Any failure, truncated structure or
    /// exception yields an empty string.
    /// </summary>
    private static string BoardSerial()
    {
        try
        {
            uint size = GetSystemFirmwareTable(1381190978u, 0u, null, 0u);
            if (size == 0)
            {
                return "";
            }
            byte[] table = new byte[size];
            if (GetSystemFirmwareTable(1381190978u, 0u, table, size) == 0)
            {
                return "";
            }
            int offset;
            // Structures start after an 8-byte header. The +2 step skips the double zero that ends
            // each structure's string set, because the scan below leaves offset on the first of
            // those two bytes.
            for (offset = 8; offset + 4 <= table.Length; offset += 2)
            {
                int type = table[offset];
                int length = table[offset + 1];
                // A formatted length under 4 cannot even hold the header, so the walk stops
                // instead of looping on corrupt data.
                if (length < 4)
                {
                    return "";
                }
                int stringsStart = offset + length;
                if (stringsStart > table.Length)
                {
                    return "";
                }
                // A type 2 structure must be at least 8 bytes long for the string index at
                // offset+7 to exist.
                if (type == 2 && length >= 8)
                {
                    string serial = SmbiosString(table, stringsStart, table[offset + 7]);
                    // Falls back to the string indexed at offset+5 when the first string is empty
                    // or equals the masked sentinel.
                    return serial.Length > 0 && serial != Decode([144, 250, 34, 102]) ? serial : SmbiosString(table, stringsStart, table[offset + 5]);
                }
                // Type 127 ends the table.
                if (type == 127)
                {
                    break;
                }
                // Scans from the start of the string set to the first pair of zero bytes.
                offset = stringsStart;
                while (offset + 1 < table.Length && (table[offset] != 0 || table[offset + 1] != 0))
                {
                    offset++;
                }
            }
            return "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Example: the bytes 01 02 03 04 give 0x01020304.
    /// </summary>
    private static uint ReadUInt32BigEndian(byte[] buffer, int offset)
    {
        return (uint)((buffer[offset] << 24) | (buffer[offset + 1] << 16) | (buffer[offset + 2] << 8) | buffer[offset + 3]);
    }

    /// <summary>
    /// Returns the index-th string (1-based) of the zero-terminated strings starting at start;
    /// index 0 means no string and gives empty. Example: index 2 skips the first string and returns
    /// the second, trimmed. An empty string (a lone zero) ends the set, so an index past the last
    /// string returns empty.
    /// </summary>
    private static string SmbiosString(byte[] table, int start, int index)
    {
        if (index == 0)
        {
            return "";
        }
        int position = start;
        int current = 1;
        while (position < table.Length && table[position] != 0)
        {
            int end = Array.IndexOf(table, (byte)0, position);
            if (end < 0)
            {
                return "";
            }
            if (current == index)
            {
                return Encoding.ASCII.GetString(table, position, end - position).Trim();
            }
            position = end + 1;
            current++;
        }
        return "";
    }

    /// <summary>
    /// Verifies an ECDSA signature (r, s) over hash using the curve values unmasked below. Points
    /// are held in Jacobian coordinates (x = X/Z², y = Y/Z³), with Z = 0 as the point at infinity.
    /// The public key's X and Y are read from bytes 27–58 and 59–90, so publicKey must hold at
    /// least 91 bytes, the same bytes IsUnlicensed imports as SubjectPublicKeyInfo. The method
    /// computes u1·G + u2·Q in one pass over 256 bits using a precomputed G + Q, then compares the
    /// affine x, reduced mod order, with r.
    /// </summary>
    private static bool VerifyEcdsa(byte[] publicKey, byte[] hash, BigInteger r, BigInteger s)
    {
        BigInteger prime = ToBigInteger(Unmask(
        [
            33, 106, 179, 252, 186, 113, 40, 222, 150, 77, 4, 187, 114, 41, 224, 151, 78, 5, 188, 115,
            213, 30, 103, 176, 249, 66, 139, 212, 29, 102, 175, 248
        ]));
        BigInteger order = ToBigInteger(Unmask(
        [
            33, 106, 179, 252, 186, 113, 40, 223, 105, 178, 251, 68, 141, 214, 31, 104, 242, 227, 70, 222,
            141, 246, 6, 203, 245, 4, 190, 233, 30, 250, 117, 86
        ]));
        // r and s must lie in [1, order−1]; zero or out-of-range values reject before any point
        // arithmetic.
        if (r.IsZero || s.IsZero || r >= order || s >= order)
        {
            return false;
        }
        // Computes s^(order−2) mod order, which serves as s⁻¹ for a prime order.
        BigInteger sInverse = BigInteger.ModPow(s, order - 2, order);
        BigInteger u1 = ToBigInteger(hash) * sInverse % order;
        BigInteger u2 = r * sInverse % order;
        (BigInteger a, BigInteger b, BigInteger c) generator = (ToBigInteger(Unmask(
        [
            181, 130, 157, 241, 91, 93, 106, 152, 110, 241, 226, 94, 17, 141, 160, 101, 57, 6, 193, 242, 7,
            10, 171, 239, 242, 28, 77, 110, 58, 1, 146, 145
        ])), ToBigInteger(Unmask(
        [
            145, 118, 14, 225, 68, 107, 87, 68, 24, 170, 239, 241, 14, 38, 126, 129, 101, 203, 143, 36, 65,
            208, 198, 129, 205, 11, 52, 67, 213, 38, 1, 242
        ])), BigInteger.One);
        (BigInteger a, BigInteger b, BigInteger c) keyPoint = (ToBigInteger(publicKey.AsSpan(27, 32)), ToBigInteger(publicKey.AsSpan(59, 32)), BigInteger.One);
        (BigInteger, BigInteger, BigInteger) sum = PointAdd(generator, keyPoint, prime);
        (BigInteger, BigInteger, BigInteger) result = (BigInteger.Zero, BigInteger.One, BigInteger.Zero);
        // Doubles once per bit, then adds G, Q or G+Q depending on that bit of u1 and u2. Example:
        // if bit 255 is set only in u2, the first step leaves result equal to Q.
        for (int bit = 255; bit >= 0; bit--)
        {
            result = PointDouble(result, prime);
            bool flag = !(u1 >> bit).IsEven;
            bool flag2 = !(u2 >> bit).IsEven;
            if (flag && flag2)
            {
                result = PointAdd(result, sum, prime);
            }
            else if (flag)
            {
                result = PointAdd(result, generator, prime);
            }
            else if (flag2)
            {
                result = PointAdd(result, keyPoint, prime);
            }
        }
        // A sum at infinity cannot match any r.
        if (result.Item3.IsZero)
        {
            return false;
        }
        // Only x is needed, so Z⁻² is enough; it is computed as (Z²)^(p−2) mod p.
        BigInteger zInverseSquared = BigInteger.ModPow(result.Item3 * result.Item3 % prime, prime - 2, prime);
        // x is reduced mod order before the comparison with r.
        return result.Item1 * zInverseSquared % prime % order == r;
    }

    /// <summary>
    /// Reads the bytes as an unsigned big-endian integer, so a leading 0x00, as in a DER-encoded r
    /// or s, does not change the value.
    /// </summary>
    private static BigInteger ToBigInteger(ReadOnlySpan<byte> bytes)
    {
        return new BigInteger(bytes, isUnsigned: true, isBigEndian: true);
    }

    /// <summary>
    /// BigInteger % keeps the dividend's sign. Example: -3 % 7 is -3, so 4 is returned.
    /// </summary>
    private static BigInteger Mod(BigInteger value, BigInteger modulus)
    {
        BigInteger bigInteger = value % modulus;
        if (bigInteger.Sign >= 0)
        {
            return bigInteger;
        }
        return bigInteger + modulus;
    }

    /// <summary>
    /// Doubles a Jacobian point using the slope term 3(X−Z²)(X+Z²), which equals 3X² + aZ⁴ only for
    /// curve coefficient a = −3. The point at infinity doubles to itself.
    /// </summary>
    private static (BigInteger X, BigInteger Y, BigInteger Z) PointDouble((BigInteger X, BigInteger Y, BigInteger Z) point, BigInteger prime)
    {
        if (point.Z.IsZero)
        {
            return point;
        }
        BigInteger bigInteger = point.Z * point.Z % prime;
        BigInteger bigInteger2 = point.Y * point.Y % prime;
        BigInteger bigInteger3 = point.X * bigInteger2 % prime;
        BigInteger bigInteger4 = Mod(3 * (point.X - bigInteger) * (point.X + bigInteger), prime);
        BigInteger bigInteger5 = Mod(bigInteger4 * bigInteger4 - 8 * bigInteger3, prime);
        // (Y+Z)² − Y² − Z² equals 2YZ, which is the new Z.
        BigInteger bigInteger6 = Mod((point.Y + point.Z) * (point.Y + point.Z) - bigInteger2 - bigInteger, prime);
        return (bigInteger5, Mod(bigInteger4 * (4 * bigInteger3 - bigInteger5) - 8 * bigInteger2 * bigInteger2, prime), bigInteger6);
    }

    /// <summary>
    /// Adds two Jacobian points; if either is at infinity, the other is returned.
    /// </summary>
    private static (BigInteger X, BigInteger Y, BigInteger Z) PointAdd((BigInteger X, BigInteger Y, BigInteger Z) first, (BigInteger X, BigInteger Y, BigInteger Z) second, BigInteger prime)
    {
        if (first.Z.IsZero)
        {
            return second;
        }
        if (second.Z.IsZero)
        {
            return first;
        }
        BigInteger bigInteger = first.Z * first.Z % prime;
        BigInteger bigInteger2 = second.Z * second.Z % prime;
        BigInteger bigInteger3 = first.X * bigInteger2 % prime;
        BigInteger bigInteger4 = second.X * bigInteger % prime;
        BigInteger bigInteger5 = first.Y * bigInteger2 % prime * second.Z % prime;
        BigInteger bigInteger6 = second.Y * bigInteger % prime * first.Z % prime;
        BigInteger bigInteger7 = Mod(bigInteger4 - bigInteger3, prime);
        BigInteger bigInteger8 = Mod(bigInteger6 - bigInteger5, prime);
        // Equal x means the general formula would divide by zero. Opposite points (different y)
        // sum to infinity, and identical points are sent to PointDouble.
        if (bigInteger7.IsZero)
        {
            if (!bigInteger8.IsZero)
            {
                return (BigInteger.Zero, BigInteger.One, BigInteger.Zero);
            }
            return PointDouble(first, prime);
        }
        BigInteger bigInteger9 = bigInteger7 * bigInteger7 % prime;
        BigInteger bigInteger10 = bigInteger7 * bigInteger9 % prime;
        BigInteger bigInteger11 = bigInteger3 * bigInteger9 % prime;
        BigInteger bigInteger12 = Mod(bigInteger8 * bigInteger8 - bigInteger10 - 2 * bigInteger11, prime);
        return (bigInteger12, Mod(bigInteger8 * (bigInteger11 - bigInteger12) - bigInteger5 * bigInteger10, prime), first.Z * second.Z % prime * bigInteger7 % prime);
    }

    /// <summary>
    /// Runs one SHA-256 compression step on the 64 bytes at offset. It expands them into the
    /// 64-word schedule, runs 64 rounds with the given constants, and adds the result into state in
    /// place, so callers keep one state across blocks.
    /// </summary>
    private static void Sha256Block(uint[] state, uint[] constants, uint[] schedule, byte[] data, int offset)
    {
        for (int i = 0; i < 16; i++)
        {
            schedule[i] = ReadUInt32BigEndian(data, offset + (4 * i));
        }
        for (int j = 16; j < 64; j++)
        {
            uint num = schedule[j - 15];
            uint num2 = schedule[j - 2];
            schedule[j] = unchecked(schedule[j - 16] + (uint)((BitOperations.RotateRight(num, 7) ^ BitOperations.RotateRight(num, 18) ^ (num >> 3)) + schedule[j - 7] + (BitOperations.RotateRight(num2, 17) ^ BitOperations.RotateRight(num2, 19) ^ (num2 >> 10))));
        }
        uint num3 = state[0];
        uint num4 = state[1];
        uint num5 = state[2];
        uint num6 = state[3];
        uint num7 = state[4];
        uint num8 = state[5];
        uint num9 = state[6];
        uint num10 = state[7];
        for (int k = 0; k < 64; k++)
        {
            uint num11 = unchecked(num10 + (uint)((BitOperations.RotateRight(num7, 6) ^ BitOperations.RotateRight(num7, 11) ^ BitOperations.RotateRight(num7, 25)) + ((num7 & num8) ^ (~num7 & num9)) + constants[k] + schedule[k]));
            uint num12 = unchecked((BitOperations.RotateRight(num3, 2) ^ BitOperations.RotateRight(num3, 13) ^ BitOperations.RotateRight(num3, 22)) + ((num3 & num4) ^ (num3 & num5) ^ (num4 & num5)));
            num10 = num9;
            num9 = num8;
            num8 = num7;
            num7 = unchecked(num6 + num11);
            num6 = num5;
            num5 = num4;
            num4 = num3;
            num3 = unchecked(num11 + num12);
        }
        state[0] = unchecked(state[0] + num3);
        state[1] = unchecked(state[1] + num4);
        state[2] = unchecked(state[2] + num5);
        state[3] = unchecked(state[3] + num6);
        state[4] = unchecked(state[4] + num7);
        state[5] = unchecked(state[5] + num8);
        state[6] = unchecked(state[6] + num9);
        state[7] = unchecked(state[7] + num10);
    }

    /// <summary>
    /// Runs when the module is first loaded, before any method of this class, so the handle on the
    /// assembly file exists before any check. FileShare lets other code read, write or delete the
    /// file while it is held; any failure leaves the field null.
    /// </summary>
    [ModuleInitializer]
    internal static void OpenAssemblyStream()
    {
        try
        {
            _assemblyStream = new FileStream(typeof(LicenseGuard).Assembly.Location, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        }
        catch
        {
        }
    }

    /// <summary>
    /// XORs byte i with the low byte of 222 + 183·i. Example: i = 0 uses 222, i = 1 uses 405 mod
    /// 256 = 149, and i = 2 uses 588 mod 256 = 76. The same call both masks and unmasks, and it
    /// always returns a new array.
    /// </summary>
    private static byte[] Unmask(byte[] masked)
    {
        byte[] array = new byte[masked.Length];
        for (int i = 0; i < masked.Length; i++)
        {
            array[i] = (byte)(masked[i] ^ (byte)(222 + (i * 183)));
        }
        return array;
    }

    /// <summary>
    /// Lists the file paths of the native modules loaded in this process; any failure yields an
    /// empty list.
    /// </summary>
    private static IEnumerable<string> LoadedModulePaths()
    {
        try
        {
            using Process process = Process.GetCurrentProcess();
            // ToArray materialises the paths before the using disposes the Process.
            return process.Modules.Cast<ProcessModule>().Select((ProcessModule m) => m.FileName ?? "").ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Dynamic assemblies and assemblies loaded without a file have no usable location and are
    /// skipped.
    /// </summary>
    private static IEnumerable<string> LoadedAssemblyPaths()
    {
        return from a in AppDomain.CurrentDomain.GetAssemblies()
               where !a.IsDynamic && a.Location.Length > 0
               select a.Location;
    }

    /// <summary>
    /// Recognises the older licence format: base64 of a 16-byte IV followed by AES ciphertext under
    /// a PBKDF2-derived key (100,000 SHA-256 iterations, 32 bytes). The text is accepted only if it
    /// decrypts, parses as JSON and its root has one named property. Any exception, including input
    /// shorter than 16 bytes or a padding error, returns false.
    /// </summary>
    private static bool IsLegacyLicense(string encoded)
    {
        try
        {
            byte[] array = Convert.FromBase64String(encoded);
            using Aes aes = Aes.Create();
            aes.Key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes("LEGACY_LICENSE_PASSPHRASE_PLACEHOLDER"), Encoding.UTF8.GetBytes("LEGACY_LICENSE_SALT_PLACEHOLDER"), 100000, HashAlgorithmName.SHA256, 32);
            aes.IV = array[..16];
            using ICryptoTransform cryptoTransform = aes.CreateDecryptor();
            byte[] array2 = cryptoTransform.TransformFinalBlock(array, 16, array.Length - 16);
            using JsonDocument jsonDocument = JsonDocument.Parse(array2);
            JsonElement rootElement = jsonDocument.RootElement;
            return rootElement.TryGetProperty(Decode([
                150, 244, 62, 103, 205, 16, 90, 186, 223, 35, 98, 212
            ]), out var _);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs an EF Core query against the sales table and returns true if any sale was created
    /// before the fixed cutoff date; nothing is changed, so tracking is off.
    /// </summary>
    private static bool HasSalesBeforeCutoff(AppDbContext db)
    {
        return db.Sales.AsNoTracking().Any((Sale s) => s.CreatedAt < new DateTime(2026, 10, 1));
    }

    /// <summary>
    /// Accepts either the raw 64-byte r‖s form (isDer false) or a minimal DER SEQUENCE of two
    /// INTEGERs with single-byte lengths.
    /// </summary>
    private static bool VerifySignature(byte[] publicKey, byte[] hash, byte[] signature, bool isDer)
    {
        if (!isDer)
        {
            return signature.Length == 64 && VerifyEcdsa(publicKey, hash, ToBigInteger(signature.AsSpan(0, 32)), ToBigInteger(signature.AsSpan(32, 32)));
        }
        // Requires tag 0x30, a length byte equal to the remaining bytes, and tag 0x02 for r.
        // Example: two 32-byte integers give 2 + (2+32) + (2+32) = 70 bytes, so signature[1] must
        // be 68.
        if (signature.Length < 8 || signature[0] != 48 || signature[1] != signature.Length - 2 || signature[2] != 2)
        {
            return false;
        }
        int rLength = signature[3];
        int sHeader = 4 + rLength;
        // s starts right after r's bytes. Example: an rLength of 33 (a leading zero) gives sHeader
        // = 37.
        if (sHeader + 2 > signature.Length || signature[sHeader] != 2)
        {
            return false;
        }
        int sLength = signature[sHeader + 1];
        // Trailing bytes after s, or an s that runs past the end, reject the signature.
        if (sHeader + 2 + sLength != signature.Length)
        {
            return false;
        }
        return VerifyEcdsa(publicKey, hash, ToBigInteger(signature.AsSpan(4, rLength)), ToBigInteger(signature.AsSpan(sHeader + 2, sLength)));
    }

    /// <summary>
    /// Streams the input through Sha256Block and returns the 32-byte digest, big-endian. Round
    /// constants and the initial state come from the two masked tables. The stream is read from its
    /// current position to its end and is not disposed.
    /// </summary>
    private static byte[] Sha256(Stream input)
    {
        byte[] array = Unmask(
        [
            156, 31, 99, 155, 203, 70, 108, 78, 35, 141, 255, 116, 155, 156, 59, 50, 119, 83, 126, 40, 115, 16,
            137, 190, 148, 130, 246, 143, 73, 133, 14, 210, 102, 114, 134, 123, 136, 210, 83, 190, 82, 28, 97,
            37, 7, 5, 189, 180, 92, 91, 193, 39, 138, 31, 201, 209, 125, 65, 82, 172, 3, 226, 193, 147, 122, 206,
            101, 2, 149, 143, 175, 25, 89, 204, 89, 189, 22, 229, 1, 155, 35, 44, 80, 92, 160, 213, 220, 165,
            154, 205, 157, 55, 212, 160, 152, 29, 230, 11, 189, 241, 242, 32, 14, 18, 134, 238, 131, 147, 173,
            144, 255, 240, 40, 69, 87, 224, 31, 38, 169, 168, 160, 151, 119, 154, 150, 16, 217, 192, 121, 162,
            198, 6, 20, 234, 137, 103, 91, 225, 233, 199, 161, 145, 109, 4, 171, 143, 79, 167, 220, 11, 18, 116,
            7, 255, 61, 133, 240, 107, 252, 2, 156, 74, 68, 194, 178, 203, 238, 116, 52, 230, 239, 107, 21, 229,
            17, 84, 127, 247, 244, 202, 92, 216, 254, 139, 146, 19, 225, 14, 82, 147, 16, 23, 7, 113, 77, 85,
            228, 134, 4, 23, 241, 197, 51, 183, 134, 217, 156, 98, 183, 89, 240, 0, 36, 249, 114, 197, 29, 97,
            126, 36, 74, 247, 255, 180, 138, 58, 238, 205, 162, 52, 43, 144, 50, 165, 92, 207, 30, 142, 2, 191,
            254, 155, 35, 105, 238, 81, 212, 132, 152, 36, 55, 188, 196, 200, 8, 213
        ]);
        byte[] array2 = Unmask(
        [
            180, 156, 170, 100, 1, 22, 134, 90, 170, 35, 247, 201, 215, 102, 21, 173, 31, 11, 238, 12, 177, 228,
            240, 195, 25, 62, 173, 128, 185, 121, 157, 30
        ]);
        uint[] array3 = new uint[64];
        uint[] array4 = new uint[8];
        uint[] array5 = new uint[64];
        for (int i = 0; i < 64; i++)
        {
            array3[i] = ReadUInt32BigEndian(array, 4 * i);
        }
        for (int j = 0; j < 8; j++)
        {
            array4[j] = ReadUInt32BigEndian(array2, 4 * j);
        }
        byte[] array6 = new byte[65536];
        long num = 0L;
        int num2 = 0;
        int num3;
        // num counts total bytes for the length field; num2 is the number of unhashed bytes at the
        // front of the buffer.
        while ((num3 = input.Read(array6, num2, array6.Length - num2)) > 0)
        {
            num += num3;
            num2 += num3;
            // Rounds down to a multiple of 64. Example: 150 buffered bytes hash two blocks and
            // keep 22, which are moved to the front for the next read.
            int num4 = num2 & -64;
            for (int k = 0; k < num4; k += 64)
            {
                Sha256Block(array4, array3, array5, array6, k);
            }
            Buffer.BlockCopy(array6, num4, array6, 0, num2 - num4);
            num2 -= num4;
        }
        // Padding is a 0x80 byte, then zeros, then the bit length in the last 8 bytes. If at most
        // 56 bytes are used after the 0x80, the length fits in the same block; otherwise a second
        // block is needed. Example: 3 input bytes give num2 = 4 and one block ending in the length
        // 24, while 60 leftover bytes give 61 and two blocks.
        array6[num2++] = 128;
        int num5 = ((num2 <= 56) ? 64 : 128);
        Array.Clear(array6, num2, num5 - num2);
        long num6 = num * 8;
        for (int l = 1; l <= 8; l++)
        {
            array6[num5 - l] = (byte)(num6 >> 8 * (l - 1));
        }
        for (int m = 0; m < num5; m += 64)
        {
            Sha256Block(array4, array3, array5, array6, m);
        }
        byte[] array7 = new byte[32];
        // Writes each state word out big-endian.
        for (int n = 0; n < 8; n++)
        {
            array7[4 * n] = (byte)(array4[n] >> 24);
            array7[4 * n + 1] = (byte)(array4[n] >> 16);
            array7[4 * n + 2] = (byte)(array4[n] >> 8);
            array7[4 * n + 3] = (byte)array4[n];
        }
        return array7;
    }

    /// <summary>
    /// True only when the file sits directly in the directory, not in a subfolder; the comparison
    /// ignores case and a trailing separator.
    /// </summary>
    private static bool IsInDirectory(string path, string directory)
    {
        return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(path) ?? ""), directory, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks a signed manifest whose lines are "hash name" and returns 2 for any of these: the
    /// manifest or its signature cannot be read or does not verify; there are fewer than 6 lines; a
    /// checked file's hash differs; a loaded assembly is unlisted or outside the base directory; a
    /// native module in the base directory is unlisted. Otherwise it returns the worst of 0 and 1
    /// from the file checks.
    /// </summary>
    private static int CheckManifest(string baseDirectory, byte[] publicKey, string assemblyFileName)
    {
        string text = Path.Combine(baseDirectory, Decode([174, 250, 63, 92, 219, 1, 88, 241, 229, 40, 101, 215]));
        byte[] array;
        byte[] signature;
        try
        {
            array = File.ReadAllBytes(text);
            // The signature is base64 text in a sibling file named as the manifest path plus a
            // masked suffix.
            signature = Convert.FromBase64String(File.ReadAllText(text + Decode([240, 230, 37, 100])).Trim());
        }
        catch
        {
            return 2;
        }
        // The DER signature is checked over SHA-256 of the exact manifest bytes before any line is
        // trusted.
        if (!VerifySignature(publicKey, Sha256(new MemoryStream(array)), signature, isDer: true))
        {
            return 2;
        }
        string[] lines = Encoding.UTF8.GetString(array).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 6)
        {
            return 2;
        }
        int count = lines.Length - 6;
        int start = ((count > 0) ? Random.Shared.Next(count) : 0);
        IEnumerable<int> source = ((_strictMode != 0) ? Enumerable.Range(0, lines.Length) : Enumerable.Range(0, 6).Concat(Enumerable.Range(0, Math.Min(5, count)).Select((int k) => 6 + ((start + k) % count))));
        int result = 0;
        foreach (int item in source)
        {
            string[] parts = lines[item].Split(' ', 2);
            int state = CheckFileHash(Path.Combine(baseDirectory, parts[1]), parts[0]);
            // A mismatch stops the check at once; an unreadable file (1) only raises the result.
            if (state == 2)
            {
                return 2;
            }
            result = Math.Max(result, state);
        }
        // Maps every listed name to its hash, ignoring case in names; a repeated name keeps its
        // last hash.
        Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string[] entries = lines;
        foreach (string line in entries)
        {
            string[] parts = line.Split(' ', 2);
            dictionary[parts[1]] = parts[0];
        }
        // The guard assembly gets an empty hash because CheckIntegrity verifies it by its own
        // signature; an entry with an empty hash is never rehashed below.
        dictionary[assemblyFileName] = "";
        string value = Path.TrimEndingDirectorySeparator(baseDirectory);
        HashSet<string> hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each loaded assembly must be listed and sit directly in the base directory. Its name is
        // recorded so the module pass does not hash it again.
        foreach (string assemblyPath in LoadedAssemblyPaths())
        {
            if (!dictionary.ContainsKey(Path.GetFileName(assemblyPath)) || !IsInDirectory(assemblyPath, value))
            {
                return 2;
            }
            hashSet.Add(Path.GetFileName(assemblyPath));
        }
        // Native modules outside the base directory are ignored. Those inside must be listed and,
        // unless already covered as assemblies, are hashed.
        foreach (string modulePath in LoadedModulePaths())
        {
            if (!IsInDirectory(modulePath, value))
            {
                continue;
            }
            string fileName = Path.GetFileName(modulePath);
            if (!dictionary.TryGetValue(fileName, out var expectedHash))
            {
                return 2;
            }
            if (expectedHash.Length != 0 && !hashSet.Contains(fileName))
            {
                int state = CheckFileHash(modulePath, expectedHash);
                if (state == 2)
                {
                    return 2;
                }
                result = Math.Max(result, state);
            }
        }
        return result;
    }

    /// <summary>
    /// Hashes the file with the in-file SHA-256 and compares the hex text ignoring case: 0 on a
    /// match, 2 on a mismatch, 1 if the file cannot be opened or read. The sharing flags let the
    /// file stay open elsewhere, including in this process.
    /// </summary>
    private static int CheckFileHash(string path, string expectedHash)
    {
        try
        {
            using FileStream source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            return string.Equals(Convert.ToHexString(Sha256(source)), expectedHash, StringComparison.OrdinalIgnoreCase) ? 0 : 2;
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// Compares the licence's three hardware fields with hashes of the locally read CPU, board and
    /// disk values. A field counts as a mismatch only when the licence value is present and not
    /// placeholder-prefixed, the local hash is not empty, and the two differ; two or more
    /// mismatches return true. A missing or non-object hardware property returns false.
    /// </summary>
    private static bool HardwareMismatch(JsonElement payload)
    {
        if (!payload.TryGetProperty(Decode([184, 252, 34, 100, 223, 3, 88, 173, 255, 35, 112]), out var hardware) || hardware.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        string[] hashes = HardwareHashes();
        string[] keys = [Decode([189, 229, 57]), Decode([179, 247]), Decode([186, 252, 63, 104])];
        string placeholder = Decode([139, 219, 7, 77, 245, 38, 102, 128]);
        int mismatches = 0;
        for (int i = 0; i < keys.Length; i++)
        {
            string? licensed = (hardware.TryGetProperty(keys[i], out var value) && value.ValueKind == JsonValueKind.String) ? value.GetString() : null;
            if (!string.IsNullOrEmpty(licensed) && !licensed.StartsWith(placeholder, StringComparison.Ordinal) && !string.IsNullOrEmpty(hashes[i]) && !string.Equals(licensed, hashes[i], StringComparison.OrdinalIgnoreCase))
            {
                mismatches++;
            }
        }
        return mismatches >= 2;
    }

    /// <summary>
    /// Rejects a licence only when the hardware mismatches and the integrity check also fails
    /// outright; a 1 from CheckIntegrity or any exception lets the licence stand.
    /// </summary>
    private static bool IsTamperedLicense(string baseDirectory, JsonElement payload)
    {
        try
        {
            return HardwareMismatch(payload) && CheckIntegrity(baseDirectory) == 2;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Appends a timestamped line to a log file and writes an empty marker file; each step fails
    /// silently on its own. The marker is the same file InitialDelay looks for and Check deletes,
    /// so a restart after a violation begins in strict mode with a short delay.
    /// </summary>
    private static void RecordViolation(string baseDirectory)
    {
        try
        {
            string path = Path.Combine(baseDirectory, Decode([173, 225, 45, 113, 206, 4, 88, 241, 250, 34, 99]));
            // Uses local time, formatted with a masked format string.
            File.AppendAllText(path, DateTime.Now.ToString(Decode([167, 236, 53, 122, 151, 60, 101, 242, 242, 41, 36, 243, 58, 19, 141, 250, 116, 118, 207])) + Decode([254, 233, 108, 64, 142, 64]) + Environment.NewLine);
        }
        catch
        {
        }
        try
        {
            File.WriteAllBytes(Path.Combine(baseDirectory, Decode([168, 252, 41, 116, 148, 18, 73, 188, 254, 40])), Array.Empty<byte>());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns null for a missing file or any read error, which IsValidLicense treats like empty
    /// text.
    /// </summary>
    private static string? ReadText(string baseDirectory, string fileName)
    {
        try
        {
            string path = Path.Combine(baseDirectory, fileName);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true when the app should be treated as unlicensed. If a fixed data block verifies
    /// against the embedded signature under the licence key, it returns true without reading any
    /// file. Otherwise a valid non-machine or machine licence file returns false. Failing that, a
    /// clean integrity check, or an unreadable one within the grace period, returns false. The last
    /// chance is a legacy activation.
    /// </summary>
    private static bool IsUnlicensed(string baseDirectory, DateTime now)
    {
        using ECDsa eCDsa = ECDsa.Create();
        eCDsa.ImportSubjectPublicKeyInfo(LicensePublicKey(), out var _);
        byte[] data = Unmask(
        [
            24, 246, 190, 217, 237, 118, 141, 177, 56, 164, 32, 90, 48, 80, 179, 107, 191, 14, 108, 243, 55,
            84, 253, 3
        ]);
        byte[] signature = Unmask(
        [
            8, 200, 252, 28, 32, 252, 42, 108, 194, 182, 241, 205, 154, 94, 192, 108, 163, 181, 38, 96, 156,
            70, 236, 115, 93, 79, 251, 47, 160, 127, 102, 44, 93, 151, 50, 71, 215, 24, 67, 159, 251, 10, 127,
            188, 61, 202, 145, 51, 24, 109, 248, 243, 252, 79, 25, 236, 215, 155, 34, 180, 193, 21, 180, 46
        ]);
        if (eCDsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        {
            return true;
        }
        byte[] publicKey = LicensePublicKey();
        // The first file is accepted only as a non-machine licence and the second only as a
        // machine licence.
        if (IsValidLicense(baseDirectory, publicKey, ReadText(baseDirectory, Decode([178, 252, 47, 102, 212, 2, 77, 241, 250, 36, 103])), now, isMachineLicense: false) || IsValidLicense(baseDirectory, publicKey, ReadText(baseDirectory, Decode([170, 231, 37, 98, 214, 95, 68, 182, 245])), now, isMachineLicense: true))
        {
            return false;
        }
        int state = CheckIntegrity(baseDirectory);
        // State 2 never passes here; state 1 passes only inside the 45-day window.
        if (state == 0 || (state == 1 && IsInGracePeriod(baseDirectory, now)))
        {
            return false;
        }
        return !HasLegacyActivation(baseDirectory);
    }

    /// <summary>
    /// A licence file is JSON holding a payload string and a base64 signature, in the raw 64-byte
    /// form over SHA-256 of the payload's UTF-8 bytes. The payload is then parsed and must pass, in
    /// order, the kind check, expiry, hardware match, the disk match for machine licences, and the
    /// tamper check. A missing property, bad base64 or bad JSON throws and returns false.
    /// </summary>
    private static bool IsValidLicense(string baseDirectory, byte[] publicKey, string? licenseJson, DateTime now, bool isMachineLicense)
    {
        if (string.IsNullOrWhiteSpace(licenseJson))
        {
            return false;
        }
        try
        {
            using JsonDocument jsonDocument = JsonDocument.Parse(licenseJson);
            string text = jsonDocument.RootElement.GetProperty(Decode([174, 244, 53, 111, 213, 16, 76])).GetString() ?? "";
            byte[] signature = Convert.FromBase64String((jsonDocument.RootElement.GetProperty(Decode([173, 252, 43])).GetString() ?? "").Trim());
            if (!VerifySignature(publicKey, Sha256(new MemoryStream(Encoding.UTF8.GetBytes(text))), signature, isDer: false))
            {
                return false;
            }
            using JsonDocument jsonDocument2 = JsonDocument.Parse(text);
            JsonElement rootElement = jsonDocument2.RootElement;
            // A payload whose kind equals the masked value is a machine licence. Anything else,
            // including no kind at all, is not, and the result must agree with isMachineLicense.
            string? kind = (rootElement.TryGetProperty(Decode([181, 252, 34, 103]), out var value) ? value.GetString() : null);
            if (string.Equals(kind, Decode([170, 231, 37, 98, 214]), StringComparison.OrdinalIgnoreCase) != isMachineLicense)
            {
                return false;
            }
            return IsWithinExpiry(rootElement, now, isMachineLicense) && HardwareMatches(rootElement) && (!isMachineLicense || DiskMatches(rootElement)) && !IsTamperedLicense(baseDirectory, rootElement);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Counts only a non-JSON text in the first licence file that decrypts as a legacy licence. It
    /// then passes only if the database holds a sale from before the cutoff, and a database error
    /// also counts as passing.
    /// </summary>
    private static bool HasLegacyActivation(string baseDirectory)
    {
        string? text = ReadText(baseDirectory, Decode([178, 252, 47, 102, 212, 2, 77, 241, 250, 36, 103]));
        // All-whitespace text is caught by IsNullOrWhiteSpace first, so TrimStart()[0] always has
        // a character.
        if (string.IsNullOrWhiteSpace(text) || text.TrimStart()[0] == '{' || !IsLegacyLicense(text.Trim()))
        {
            return false;
        }
        try
        {
            return HasEarlySales();
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Kills the current process at once; no shutdown handlers run.
    /// </summary>
    private static void Terminate()
    {
        Process.GetCurrentProcess().Kill();
    }

    /// <summary>
    /// Timer callback. A first failure sets strict mode, re-arms after RecheckDelay and returns
    /// before the normal reschedule. A failure while strict records the violation and terminates. A
    /// pass clears strict mode and removes the marker file. Exceptions are swallowed so the timer
    /// is always re-armed.
    /// </summary>
    private static void Check()
    {
        try
        {
            string text = AppDomain.CurrentDomain.BaseDirectory;
            if (IsUnlicensed(text, DateTime.UtcNow))
            {
                if (_strictMode == 0)
                {
                    _strictMode = 1;
                    _timer?.Change(RecheckDelay(), Timeout.InfiniteTimeSpan);
                    return;
                }
                RecordViolation(text);
                Terminate();
                return;
            }
            _strictMode = 0;
            File.Delete(Path.Combine(text, Decode([168, 252, 41, 116, 148, 18, 73, 188, 254, 40])));
        }
        catch
        {
        }
        try
        {
            // Next(5) gives 0–4, so the next check comes 4 to 8 hours later.
            _timer?.Change(TimeSpan.FromHours(4 + Random.Shared.Next(5)), Timeout.InfiniteTimeSpan);
        }
        catch
        {
        }
    }

    /// <summary>
    /// With the marker file present, the first check runs 30–89 seconds after start and in strict
    /// mode; otherwise it runs 10–81 minutes after start.
    /// </summary>
    private static TimeSpan InitialDelay()
    {
        bool flag = false;
        try
        {
            flag = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Decode([168, 252, 41, 116, 148, 18, 73, 188, 254, 40])));
        }
        catch
        {
        }
        if (flag)
        {
            Interlocked.Exchange(ref _strictMode, 1);
            return TimeSpan.FromSeconds(30 + Random.Shared.Next(60));
        }
        return TimeSpan.FromMinutes(10 + Random.Shared.Next(72));
    }

    /// <summary>
    /// Next(10) gives 0–9, so the recheck comes 5 to 14 minutes later.
    /// </summary>
    private static TimeSpan RecheckDelay()
    {
        return TimeSpan.FromMinutes(5 + Random.Shared.Next(10));
    }

    /// <summary>
    /// Repeated calls do nothing. Only the first call creates the timer, and InitialDelay, which
    /// may set strict mode, is evaluated as the timer is created.
    /// </summary>
    internal static void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 0)
        {
            try
            {
                _timer = new Timer((object? state) =>
                {
                    Check();
                }, null, InitialDelay(), Timeout.InfiniteTimeSpan);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Opens a device path with no access rights and read/write sharing, sends one IOCTL with a
    /// zeroed 12-byte input, and reads a serial string from the reply. The reply must be at least
    /// 28 bytes, and the int at offset 24 gives the string's start, which must lie inside the
    /// returned bytes. The string runs to the first zero byte or the end of the data and is
    /// trimmed; any failure yields empty.
    /// </summary>
    private static string DiskSerial()
    {
        try
        {
            using SafeFileHandle hDevice = CreateFileW(Decode([130, 201, 98, 95, 234, 25, 81, 172, 255, 46, 101, 215, 54, 91, 137, 225, 43, 53]), 0u, 3u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
            if (hDevice.IsInvalid)
            {
                return "";
            }
            byte[] array = new byte[1024];
            if (!DeviceIoControl(hDevice, 2954240u, new byte[12], 12, array, array.Length, out var returned, IntPtr.Zero) || returned < 28)
            {
                return "";
            }
            int num = BitConverter.ToInt32(array, 24);
            if (num <= 0 || num >= returned)
            {
                return "";
            }
            int num2 = Array.IndexOf(array, (byte)0, num, returned - num);
            return Encoding.ASCII.GetString(array, num, ((num2 < 0) ? returned : num2) - num).Trim();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Joins EDX and EAX as 16 hex digits. Example: eax 0x12 and edx 0xAB give 000000AB00000012. A
    /// set top bit in ECX gives empty instead.
    /// </summary>
    private static string FormatCpuId(int eax, int ecx, int edx)
    {
        if (ecx >= 0)
        {
            return $"{edx:X8}{eax:X8}";
        }
        return "";
    }

    /// <summary>
    /// Returns empty on processors without X86Base, such as Arm.
    /// </summary>
    private static string CpuId()
    {
        try
        {
            if (!System.Runtime.Intrinsics.X86.X86Base.IsSupported)
            {
                return "";
            }
            var (eax, _, ecx, edx) = System.Runtime.Intrinsics.X86.X86Base.CpuId(1, 0);
            return FormatCpuId(eax, ecx, edx);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Uses a new DI scope so the DbContext is disposed after the single query.
    /// </summary>
    private static bool HasEarlySales()
    {
        using IServiceScope scope = App.ServiceProvider.CreateScope();
        return HasSalesBeforeCutoff(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    /// <summary>
    /// Returns 2 when certain masked environment variables or AppContext data are set, when a
    /// loaded assembly's name contains either of two masked substrings, or when the guard
    /// assembly's file name is not the expected one. It then verifies the guard assembly's DER
    /// signature with the manifest key and finishes with CheckManifest, returning the worse result.
    /// Read errors give 1 rather than 2.
    /// </summary>
    private static int CheckIntegrity(string baseDirectory)
    {
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(Decode([154, 218, 24, 77, 255, 37, 119, 140, 194, 12, 86, 239, 39, 121, 191, 223, 1, 74, 247, 32]))))
        {
            return 2;
        }
        if (AppContext.GetData(Decode([141, 193, 13, 81, 238, 36, 120, 128, 222, 2, 75, 240, 33])) is string text && text.Length > 0)
        {
            return 2;
        }
        string? text2 = Environment.GetEnvironmentVariable(Decode([157, 218, 30, 70, 249, 61, 122, 128, 211, 3, 69, 249, 62, 108, 191, 199, 28, 74, 250, 58, 102, 168, 214, 8]));
        // This variable passes only when unset or equal to one specific value.
        if (!string.IsNullOrEmpty(text2) && text2 != Decode([238]))
        {
            return 2;
        }
        string value = Decode([150, 244, 62, 110, 213, 31, 81]);
        string value2 = Decode([147, 250, 34, 108, 247, 30, 76]);
        Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
        foreach (Assembly assembly in assemblies)
        {
            string text3 = assembly.GetName().Name ?? "";
            if (text3.Contains(value, StringComparison.OrdinalIgnoreCase) || text3.Contains(value2, StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }
        }
        string location = typeof(LicenseGuard).Assembly.Location;
        string path = Decode([174, 250, 63, 92, 219, 1, 88, 241, 242, 33, 104]);
        // A renamed assembly, or one loaded without a file (empty Location), fails.
        if (string.IsNullOrEmpty(location) || !string.Equals(Path.GetFileName(location), path, StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }
        string path2 = Path.Combine(baseDirectory, path);
        byte[] array = ManifestPublicKey();
        byte[] array2;
        try
        {
            array2 = Convert.FromBase64String(File.ReadAllText(path2 + Decode([240, 230, 37, 100])).Trim());
        }
        catch
        {
            return 2;
        }
        int num = 0;
        try
        {
            // Uses the stream opened at module load if it exists, otherwise opens the file now and
            // disposes it afterwards. Position is reset because an earlier check leaves the shared
            // stream at its end.
            FileStream? cached = _assemblyStream;
            using FileStream? owned = cached == null ? new FileStream(path2, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete) : null;
            FileStream fileStream = cached ?? owned!;
            fileStream.Position = 0L;
            if (!VerifySignature(array, Sha256(fileStream), array2, isDer: true))
            {
                return 2;
            }
        }
        catch
        {
            // A read or hash failure on the assembly lowers the result to 1 so the manifest result
            // still counts.
            num = 1;
        }
        try
        {
            // Math.Max keeps the worse of the assembly and manifest results.
            return Math.Max(num, CheckManifest(baseDirectory, array, path));
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// Manifest signing key, in the same byte layout VerifyEcdsa reads coordinates from.
    /// </summary>
    private static byte[] ManifestPublicKey()
    {
        return Unmask(
        [
            238, 204, 124, 16, 188, 118, 2, 89, 222, 131, 57, 185, 115, 47, 232, 189, 200, 77, 114, 78, 41, 224,
            159, 76, 68, 189, 112, 114, 28, 71, 201, 235, 236, 213, 133, 125, 239, 6, 134, 249, 44, 23, 178, 110,
            178, 234, 46, 130, 71, 13, 5, 132, 183, 37, 169, 9, 8, 6, 32, 105, 35, 135, 155, 246, 127, 179, 4,
            88, 83, 129, 14, 90, 22, 96, 162, 73, 248, 183, 55, 131, 2, 174, 71, 245, 18, 144, 117, 116, 214,
            242, 173
        ]);
    }

    /// <summary>
    /// Licence signing key, used both by the .NET ECDsa import in IsUnlicensed and by VerifyEcdsa.
    /// </summary>
    private static byte[] LicensePublicKey()
    {
        return Unmask(
        [
            238, 204, 124, 16, 188, 118, 2, 89, 222, 131, 57, 185, 115, 47, 232, 189, 200, 77, 114, 78, 41, 224,
            159, 76, 68, 189, 112, 43, 41, 97, 23, 113, 133, 28, 159, 20, 105, 107, 42, 43, 243, 146, 190, 248,
            95, 240, 217, 220, 6, 15, 196, 35, 105, 241, 155, 209, 105, 202, 98, 243, 206, 157, 3, 58, 172, 112,
            216, 104, 117, 70, 19, 199, 53, 75, 116, 26, 139, 56, 187, 18, 190, 236, 65, 240, 5, 133, 20, 157,
            183, 64, 133
        ]);
    }

    /// <summary>
    /// The order is CPU, board, disk, matching the key order in HardwareMismatch; DiskMatches uses
    /// index 2.
    /// </summary>
    private static string[] HardwareHashes()
    {
        return [HashHex(CpuId()), HashHex(BoardSerial()), HashHex(DiskSerial())];
    }

    /// <summary>
    /// Compares the licence's hardware fields with the values from FingerprintService.GetHardware.
    /// Only pairs where both sides are present and neither starts with the placeholder are
    /// compared. It passes with at least two matches or when every compared pair matches, so zero
    /// comparable pairs also passes. Example: three compared with one match fails, and one compared
    /// with one match passes.
    /// </summary>
    private static bool HardwareMatches(JsonElement payload)
    {
        if (!payload.TryGetProperty(Decode([184, 252, 34, 100, 223, 3, 88, 173, 255, 35, 112]), out var hardware) || hardware.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        HardwareInfo info = FingerprintService.GetHardware();
        string placeholder = Decode([139, 219, 7, 77, 245, 38, 102, 128]);
        int compared = 0;
        int matched = 0;
        foreach (var (key, actual) in new (string Key, string? Actual)[]
        {
            (Decode([189, 229, 57]), info.CpuId),
            (Decode([179, 247]), info.MotherboardId),
            (Decode([186, 252, 63, 104]), info.DiskId)
        })
        {
            string? licensed = (hardware.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String) ? value.GetString() : null;
            if (!string.IsNullOrEmpty(licensed) && !string.IsNullOrEmpty(actual) && !licensed.StartsWith(placeholder, StringComparison.Ordinal) && !actual.StartsWith(placeholder, StringComparison.Ordinal))
            {
                compared++;
                if (string.Equals(licensed, actual, StringComparison.OrdinalIgnoreCase))
                {
                    matched++;
                }
            }
        }
        return matched >= 2 || matched == compared;
    }

    /// <summary>
    /// Used only for machine licences. Any missing, placeholder or unreadable value on either side,
    /// or an exception, passes; otherwise the licensed disk value must equal the local disk hash.
    /// </summary>
    private static bool DiskMatches(JsonElement payload)
    {
        try
        {
            if (!payload.TryGetProperty(Decode([184, 252, 34, 100, 223, 3, 88, 173, 255, 35, 112]), out var value) || value.ValueKind != JsonValueKind.Object)
            {
                return true;
            }
            string? text = (value.TryGetProperty(Decode([186, 252, 63, 104]), out var value2) && value2.ValueKind == JsonValueKind.String) ? value2.GetString() : null;
            string text2 = HardwareHashes()[2];
            string value3 = Decode([139, 219, 7, 77, 245, 38, 102, 128]);
            if (string.IsNullOrEmpty(text) || text.StartsWith(value3, StringComparison.Ordinal))
            {
                return true;
            }
            if (string.IsNullOrEmpty(text2) || text2.StartsWith(value3, StringComparison.Ordinal))
            {
                return true;
            }
            return string.Equals(text, text2, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// A missing or unparsable expiry fails machine licences and passes others. Otherwise the
    /// licence holds until expiry plus grace plus 3 days, where grace is 0 for machine licences and
    /// 14 for others unless the payload gives an integer grace, clamped to 0–36500. Example: a
    /// non-machine licence with no grace field stays valid 17 days past its expiry, and a machine
    /// licence 3 days.
    /// </summary>
    private static bool IsWithinExpiry(JsonElement payload, DateTime now, bool isMachineLicense)
    {
        string? expires = (payload.TryGetProperty(Decode([187, 237, 60, 106, 200, 20, 91, 158, 226]), out var value) ? value.GetString() : null);
        if (string.IsNullOrWhiteSpace(expires))
        {
            return !isMachineLicense;
        }
        DateTime result;
        // Parsing assumes UTC when no offset is given and converts to UTC, matching the UtcNow
        // that Check passes in.
        if (!DateTime.TryParse(expires, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result))
        {
            return !isMachineLicense;
        }
        // Years at or above the fixed threshold are treated as never expiring.
        if (result.Year >= 2099)
        {
            return true;
        }
        int num = (isMachineLicense ? 0 : 14);
        if (!isMachineLicense && payload.TryGetProperty(Decode([185, 231, 45, 96, 223, 53, 73, 166, 229]), out var value2) && value2.TryGetInt32(out var value3))
        {
            num = Math.Clamp(value3, 0, 36500);
        }
        return now <= result.AddDays(num + 3);
    }
}
