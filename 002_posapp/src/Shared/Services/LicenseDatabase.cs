/*
 * Writes and reads an encrypted barcode catalogue file. BuildCatalog derives a 40-byte block per
 * barcode with PBKDF2 from a fresh file salt plus a built-in pepper. It seals the row with AES-GCM
 * under the first 32 bytes, and writes frames sorted by the last 8 bytes behind a plain JSON
 * header. CatalogIndex.Load parses the same layout into a tag-to-offset table. Find derives the
 * key again from a barcode to reach and open only that frame. Writer and reader must agree on the
 * magic, FormatVersion, salt and tag sizes and the pepper arrays, or existing files stop opening.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using pos_app.Shared.Catalog;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// قاعدة الكتالوج المشفّرة — كل باركود له مفتاحه.
    /// المفتاح لكل باركود = PBKDF2(الباركود، الملح + سرّ مُضمَّن في البرنامج)، ويُشفَّر به
    /// صفٌّ واحد بـ AES-GCM، وآخر 8 بايت من المشتقّ وسمٌ يُفهرَس به الصفّ.
    /// 
    /// صيغة الملف:
    ///   ALMCAT2\0 | format:int32 | salt:16 | metaLen:int32 | meta-JSON (نص واضح) | count:int32 |
    ///   لكل صفّ: tag:8 | frameLen:int32 | [nonce:12 | gcm-tag:16 | ct]
    /// </summary>
    public static class LicenseDatabase
    {
        /// <summary>
        /// Written right after the magic; Load rejects any other value, so changing it makes every
        /// older catalogue unreadable.
        /// </summary>
        public const int FormatVersion = 2;
        /// <summary>
        /// Each DeriveKey call pays this many PBKDF2-SHA256 rounds: once per unique barcode when
        /// building, and once per Find.
        /// </summary>
        private const int Iterations = 20000;
        private const int SaltBytes = 16;
        /// <summary>
        /// Must stay 8, because tags are stored and looked up as a ulong.
        /// </summary>
        private const int TagBytes = 8;
        private const int KeyBytes = 32;
        private const int AesNonceBytes = 12;
        private const int AesTagBytes = 16;

        /// <summary>مسار قاعدة الكتالوج المُجمَّعة مع البرنامج.</summary>
        public static string CatalogPath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Catalog", "catalog.db");

        /// <summary>
        /// Eight bytes including the trailing NUL; IsCatalogFile and Load compare this exact
        /// sequence.
        /// </summary>
        private static readonly byte[] CatalogMagic = Encoding.ASCII.GetBytes("ALMCAT2\0");

        // سرّ مُضمَّن من جزأين يُدمجان بـ XOR عند اشتقاق المفاتيح.
        private static readonly byte[] _generation = new byte[32];

        /// <summary>
        /// Neither pepper array is written to the file, so a catalogue opens only with the same two
        /// arrays it was built with.
        /// </summary>
        private static readonly byte[] _growthPad = new byte[32];

        /// <summary>هل الملف موجود ويبدأ بتوقيع ملف الكتالوج.</summary>
        public static bool IsCatalogFile(string path)
        {
            // Checks only the magic bytes; a file with the right magic but another format version
            // passes here and is rejected by Load.
            if (!File.Exists(path)) return false;
            using var stream = File.OpenRead(path);
            var header = new byte[CatalogMagic.Length];
            return stream.Read(header, 0, header.Length) == header.Length && header.SequenceEqual(CatalogMagic);
        }

        /// <summary>اشتقاق مفتاح الصفّ ووسمه من الباركود والملح.</summary>
        internal static byte[] DeriveKey(string barcode, byte[] salt)
        {
            // Byte-wise XOR of the two arrays; appended after the 16-byte salt it forms a 48-byte
            // PBKDF2 salt.
            var pepper = _generation.Zip(_growthPad, (a, b) => (byte)(a ^ b));
            return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(barcode), salt.Concat(pepper).ToArray(),
                Iterations, HashAlgorithmName.SHA256, KeyBytes + TagBytes);
        }

        /// <summary>وسم الصفّ = البايتات الثمانية بعد المفتاح.</summary>
        internal static ulong TagOf(byte[] key) => BitConverter.ToUInt64(key, KeyBytes);

        /// <summary>
        /// بناء ملف الكتالوج المشفّر من قائمة أصناف.
        /// حقول الصفّ مشفّرة في الملف ولا تُقرأ من دون الباركود.
        /// </summary>
        public static void BuildCatalog(IReadOnlyList<CatalogItem> rows, string path, IReadOnlyDictionary<string, string>? meta = null)
        {
            // A new random salt per build, so rebuilding the same rows yields different keys, tags
            // and file bytes.
            var salt = RandomNumberGenerator.GetBytes(SaltBytes);
            var frames = new List<(byte[] Tag, byte[] Frame)>();
            var barcodes = new HashSet<string>(StringComparer.Ordinal);
            int items = 0, barcodeRows = 0;
            foreach (var item in rows)
            {
                // Mutates the caller's items: Ids are 1-based in input order and count items with
                // no barcode too. For example, rows A (no barcode) and B give A.Id=1 and B.Id=2.
                item.Id = ++items;
                if (item.Barcodes.Count == 0) continue;   // بلا باركود لا يُخزَّن
                // Counts items with at least one barcode, even if all their barcodes were
                // duplicates; this becomes meta "items".
                barcodeRows++;
                for (int i = 0; i < item.Barcodes.Count; i++)
                {
                    var barcode = item.Barcodes[i].Barcode;
                    // Ordinal comparison, first occurrence wins: a later item sharing a barcode is
                    // not stored under it, and "ab" and "AB" stay separate.
                    if (!barcodes.Add(barcode)) continue;     // باركودٌ واحدٌ لا يُرصَد إلا مرة واحدة
                    var key = DeriveKey(barcode, salt);
                    // The stored tag is bytes 32–39 of the derived block, the same bytes TagOf
                    // reads at lookup.
                    frames.Add((key.AsSpan(KeyBytes).ToArray(), SealFrame(CatalogRow.Of(item, i), key)));
                }
            }

            // Caller entries are copied first, so the reserved keys below overwrite caller values
            // that use the same names.
            var meta2 = new Dictionary<string, string>(meta ?? new Dictionary<string, string>())
            {
                ["format"] = FormatVersion.ToString(CultureInfo.InvariantCulture),
                ["built_at"] = DateTime.UtcNow.ToString("o"),
                ["items"] = barcodeRows.ToString(CultureInfo.InvariantCulture),
                ["barcodes"] = frames.Count.ToString(CultureInfo.InvariantCulture),
                ["internal"] = string.Join(",", barcodes.Where(InternalBarcode.IsInternal)),
            };

            // The full file is written to a .tmp sibling and then moved over the target, so an
            // exception while writing leaves any existing catalogue in place.
            var tmp = path + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var writer = new BinaryWriter(File.Create(tmp)))
            {
                var metaJson = JsonSerializer.SerializeToUtf8Bytes(meta2);
                // The write order must mirror CatalogIndex.Load: magic, version, salt, meta
                // length, meta JSON, count, then tag, length and frame for each row.
                writer.Write(CatalogMagic);
                writer.Write(FormatVersion);
                writer.Write(salt);
                writer.Write(metaJson.Length);
                writer.Write(metaJson);
                writer.Write(frames.Count);
                // الترتيب بالوسم لا بالباركود: ترتيب الإدخال لا يترك أثراً في الملف.
                foreach (var f in frames.OrderBy(f => Convert.ToHexString(f.Tag), StringComparer.Ordinal))
                {
                    writer.Write(f.Tag);
                    writer.Write(f.Frame.Length);
                    writer.Write(f.Frame);
                }
            }
            File.Move(tmp, path, overwrite: true);
        }

        /// <summary>
        /// Frame layout is nonce(12), GCM tag(16), then ciphertext of the same length as the row
        /// JSON; each frame gets its own random nonce.
        /// </summary>
        private static byte[] SealFrame(CatalogRow row, byte[] key)
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(row);
            var nonce = RandomNumberGenerator.GetBytes(AesNonceBytes);
            var tag = new byte[16];
            var cipher = new byte[plain.Length];
            // Only the first 32 bytes serve as the AES-256 key; the 8 index-tag bytes never enter
            // the cipher.
            using var aes = new AesGcm(key.AsSpan(0, KeyBytes), 16);
            aes.Encrypt(nonce, plain, cipher, tag);
            return nonce.Concat(tag).Concat(cipher).ToArray();
        }

        /// <summary>كشف صفّ — null إن لم يُفكّ الصفّ بهذا المفتاح (أو الفهرس تالف).</summary>
        internal static CatalogHit? OpenFrame(byte[] data, int offset, int length, byte[] key)
        {
            // A wrong key raises a tag-mismatch CryptographicException. A frame shorter than 28
            // bytes gives a negative slice length, raising ArgumentOutOfRangeException, which is
            // an ArgumentException. Both cases return null.
            try
            {
                var nonce = data.AsSpan(offset, AesNonceBytes);
                var tag = data.AsSpan(offset + AesNonceBytes, AesTagBytes);
                var cipher = data.AsSpan(offset + AesNonceBytes + AesTagBytes, length - AesNonceBytes - AesTagBytes);
                var plain = new byte[cipher.Length];
                using var aes = new AesGcm(key.AsSpan(0, KeyBytes), 16);
                aes.Decrypt(nonce, cipher, tag, plain);
                var row = JsonSerializer.Deserialize<CatalogRow>(plain);
                // A frame whose JSON is the literal null also yields null.
                return row?.ToHit();
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                                       or System.Text.Json.JsonException or ArgumentException)
            {
                // الصفّ مطبوخٌ لباركودٍ آخر يصطدم بالوسم — قيمة لا يفكّها هذا المفتاح.
                return null;
            }
        }

        /// <summary>تحميل الفهرس كله في الذاكرة.</summary>
        public static CatalogIndex LoadIndex(string path) =>
            CatalogIndex.Load(File.ReadAllBytes(path), CatalogMagic, SaltBytes, TagBytes);

        /// <summary>البيانات الوصفية لملف كتالوج.</summary>
        public static Dictionary<string, string> Meta(string path) => LoadIndex(path).Meta;
    }
}

namespace pos_app.Shared.Catalog
{
    /// <summary>فهرس كتالوج محمّل في الذاكرة.</summary>
    public sealed class CatalogIndex
    {
        /// <summary>
        /// Holds the whole file; row offsets in _rows point into it, so the bytes must outlive the
        /// index.
        /// </summary>
        private byte[] _data = Array.Empty<byte>();
        private byte[] _salt = Array.Empty<byte>();
        private readonly Dictionary<ulong, (int Off, int Len)> _rows = new();

        public Dictionary<string, string> Meta { get; private set; } = new();
        /// <summary>
        /// Falls back to 0 when "items" is missing or not an integer.
        /// </summary>
        public int ItemCount => int.TryParse(Meta.GetValueOrDefault("items"), out var c) ? c : 0;

        /// <summary>الباركودات الداخلية المسجّلة في هذا الفهرس (meta["internal"]).</summary>
        public List<string> InternalBarcodes => (Meta.GetValueOrDefault("internal", "") ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

        internal static CatalogIndex Load(byte[] data, byte[] magic, int saltBytes, int tagBytes)
        {
            if (data.Length < magic.Length + 12 || !data.AsSpan(0, magic.Length).SequenceEqual(magic))
                throw new InvalidDataException("ليس ملف كتالوج");
            int at = magic.Length;
            // Reads a 4-byte integer at the cursor and advances it; every header and frame field
            // is consumed in write order.
            int Int() { var v = BitConverter.ToInt32(data, at); at += 4; return v; }
            if (Int() != LicenseDatabase.FormatVersion) throw new InvalidDataException("صيغة كتالوجٍ أخرى");
            var index = new CatalogIndex { _data = data, _salt = data.AsSpan(at, saltBytes).ToArray() };
            at += saltBytes;
            int metaLen = Int();
            // A meta JSON of null gives an empty dictionary, so Meta is never null.
            index.Meta = JsonSerializer.Deserialize<Dictionary<string, string>>(data.AsSpan(at, metaLen)) ?? new();
            at += metaLen;
            int count = Int();
            for (int i = 0; i < count; i++)
            {
                ulong tag = BitConverter.ToUInt64(data, at);
                at += tagBytes;
                int len = Int();
                // If two barcodes share an 8-byte tag, only the first frame is reachable. Looking
                // up the second barcode opens the first frame with the wrong key, and OpenFrame
                // returns null.
                index._rows.TryAdd(tag, (at, len));   // وسم مكرّر في الملف → يُؤخذ أوّله
                at += len;
            }
            return index;
        }

        /// <summary>بحث باركود واحد في الفهرس.</summary>
        public CatalogHit? Find(string barcode)
        {
            // Every lookup repeats the full PBKDF2 derivation. An unknown barcode produces a tag
            // missing from _rows and returns null without trying any decryption.
            var key = LicenseDatabase.DeriveKey(barcode, _salt);
            return _rows.TryGetValue(LicenseDatabase.TagOf(key), out var row)
                ? LicenseDatabase.OpenFrame(_data, row.Off, row.Len, key) : null;
        }
    }
}
