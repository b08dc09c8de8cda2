/*
 * Supplies the shared formats for a chunked, encrypted file transfer between two helpers through a
 * relay. XferManifest.Scan hashes the file and each chunk, and those hashes, with ChunkLen and
 * ChunkIndex, fix how the file splits into objects named 0..19999. XferBlob seals every object
 * with AES-CBC and an HMAC bound to the transfer id and the object name. The receiver records the
 * chunks it has written as XferBits in an XferState saved atomically beside the partial file, and
 * its need, done and err signals are small JSON bodies. XferArgs carries one helper's validated
 * settings as base64url JSON in a single argument.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Torromex.RemoteSupport
{
    /// <summary>أسماء القطع والترميز المشترك بين طرفي النقل.</summary>
    internal static class XferC
    {
        /// <summary>Chunk names run 0..19999, so a transfer holds at most this many chunks.</summary>
        public const int MaxChunks = 20000;

        /// <summary>
        /// Anchored with \A and \z, so the whole string must be exactly 32 lowercase hex
        /// characters, with no trailing newline allowed.
        /// </summary>
        public static readonly Regex HexId = new Regex("\\A[0-9a-f]{32}\\z", RegexOptions.CultureInvariant);
        /// <summary>Same form as the panel's ticket: expiry seconds, a dot, 43 base64url characters.</summary>
        public static readonly Regex TokenRe = new Regex("\\A[0-9]{9,11}\\.[A-Za-z0-9_-]{43}\\z", RegexOptions.CultureInvariant);

        /// <summary>
        /// Invariant culture keeps the digits ASCII, so the name round-trips through ChunkIndex,
        /// e.g. 42 to "42" to 42.
        /// </summary>
        public static string ChunkName(int i) { return i.ToString(CultureInfo.InvariantCulture); }

        /// <summary>-1 unless the name is a chunk: ASCII digits, no leading zero, below MaxChunks.</summary>
        public static int ChunkIndex(string name)
        {
            // At most five digits, since the highest index is 19999; this also keeps v from
            // overflowing. A leading zero is refused so "007" cannot be a second name for 7, while
            // "0" itself passes.
            if (string.IsNullOrEmpty(name) || name.Length > 5 || (name.Length > 1 && name[0] == '0')) return -1;
            int v = 0;
            foreach (char ch in name)
            {
                if (ch < '0' || ch > '9') return -1;
                v = v * 10 + (ch - '0');
            }
            // For example, "19999" gives 19999 and "20000" gives -1.
            return v < MaxChunks ? v : -1;
        }

        public static int ChunkLen(long size, int chunk, int i)
        {
            // The long product avoids int overflow at high indexes (19999 times 8 MiB passes
            // 2^31). The last chunk is the remainder: size 300000 with chunk 131072 gives chunk 2
            // a length of 37856.
            return (int)Math.Min(chunk, size - (long)i * chunk);
        }

        public static bool ValidName(string name)
        {
            // Accepts the manifest name "m", the three signal names, and canonical chunk numbers.
            return name == "m" || name == "need" || name == "done" || name == "err" || ChunkIndex(name) >= 0;
        }

        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            // Lowercase and two digits per byte, the form IsSha and HexId accept.
            foreach (byte x in b) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public static string B64Url(byte[] b)
        {
            // Standard base64 with the padding removed and '+' and '/' swapped for '-' and '_'.
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>Null when the text is not unpadded base64url.</summary>
        public static byte[] FromB64Url(string s)
        {
            // A length of 1 mod 4 cannot encode a whole byte, so it is refused before any
            // decoding.
            if (s == null || s.Length % 4 == 1) return null;
            foreach (char ch in s)
                if (!(ch >= 'A' && ch <= 'Z' || ch >= 'a' && ch <= 'z' || ch >= '0' && ch <= '9' || ch == '-' || ch == '_'))
                    return null;
            string t = s.Replace('-', '+').Replace('_', '/');
            // Padding is restored for the standard decoder: a 22-character string gets "==", and a
            // 24-character string gets none.
            t += new string('=', (4 - t.Length % 4) % 4);
            try { return Convert.FromBase64String(t); }
            catch (FormatException) { return null; }
        }

        /// <summary>UTF-8 JSON object, or null.</summary>
        public static Dictionary<string, object> ObjOf(byte[] utf8)
        {
            if (utf8 == null) return null;
            // The decoder is strict, so invalid UTF-8 throws a DecoderFallbackException, an
            // ArgumentException, and yields null.
            try { return Json.Obj(new UTF8Encoding(false, true).GetString(utf8)); }
            catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// No byte-order mark is emitted, so the bytes begin with the JSON itself.
        /// </summary>
        public static byte[] Utf8(object o) { return new UTF8Encoding(false).GetBytes(Json.Write(o)); }

        /// <summary>Printable ASCII only, at most max characters: safe for XF lines and the console.</summary>
        public static string Ascii(string s, int max)
        {
            if (s == null) return "";
            var sb = new StringBuilder(Math.Min(s.Length, max));
            foreach (char ch in s)
            {
                if (sb.Length >= max) break;
                // Control characters and anything above ASCII become '?', e.g. "é\n" gives "??",
                // and output stops at max characters.
                sb.Append(ch >= ' ' && ch < 127 ? ch : '?');
            }
            return sb.ToString();
        }
    }

    internal static class XferIo
    {
        public static string HashFile(string path)
        {
            // Others may keep reading or even delete the file while it is hashed; the 64 KiB
            // buffer sets the read size.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1 << 16))
            using (var sha = SHA256.Create())
                return XferC.Hex(sha.ComputeHash(fs));
        }

        public static bool TryDelete(string path)
        {
            // Any exception counts as failure; File.Delete on a missing file in an existing folder
            // does not throw, so that case returns true.
            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception) { return false; }
        }

        private static bool Held(IOException e)
        {
            // 32 sharing violation, 33 lock violation, 1175..1177 File.Replace could not move the
            // files (the target is open elsewhere).
            int code = e.HResult & 0xFFFF;
            // The low 16 bits of HResult hold the Windows error code.
            return code == 32 || code == 33 || (code >= 1175 && code <= 1177);
        }

        /// <summary>Maps a file-system error to a code the other side and the operator explain.</summary>
        public static XferFail Fail(Exception e, string where)
        {
            var f = e as XferFail;
            if (f != null) return f;
            string detail = where + " " + e.GetType().Name;
            // A missing folder counts as "nofile" only for the source; elsewhere it falls through
            // to "io".
            if (e is FileNotFoundException || (e is DirectoryNotFoundException && where == "source"))
                return new XferFail("nofile", detail);
            if (e is UnauthorizedAccessException) return new XferFail("locked", detail);
            var io = e as IOException;
            if (io != null)
            {
                int code = io.HResult & 0xFFFF;
                if (Held(io)) return new XferFail("locked", detail);
                // Windows codes 112 (disk full) and 39 (handle disk full) both mean no space left.
                if (code == 112 || code == 39) return new XferFail("nodisk", detail);
            }
            return new XferFail("io", detail);
        }

        public static int ReadExact(Stream s, byte[] buf, int len)
        {
            int got = 0;
            // Stream.Read may return fewer bytes than asked, so it loops; a result below len means
            // the stream ended first.
            while (got < len)
            {
                int n = s.Read(buf, got, len - got);
                if (n <= 0) break;
                got += n;
            }
            return got;
        }

        /// <summary>Written beside the target first, then swapped in, so a reader never sees half.</summary>
        public static void WriteAtomic(string path, byte[] data)
        {
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, data);
            // File.Replace swaps an existing target with no backup and ignores metadata merge
            // errors; a fresh target is simply moved into place.
            if (File.Exists(path)) File.Replace(tmp, path, null, true);
            else File.Move(tmp, path);
        }

        /// <summary>
        /// An exclusive lock file that disappears on release, or null while another holder has it.
        /// </summary>
        public static IDisposable TryLock(string path)
        {
            try
            {
                // FileShare.None makes a second open fail with a sharing violation, which Held
                // turns into null; DeleteOnClose removes the file when the returned stream is
                // disposed.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1,
                                      FileOptions.DeleteOnClose);
            }
            catch (IOException e) when (Held(e)) { return null; }
            // A lock file being deleted by its last holder refuses opens until it is gone.
            catch (UnauthorizedAccessException) when (File.Exists(path)) { return null; }
        }
    }

    /// <summary>A bit per chunk, lowest bit first.</summary>
    internal static class XferBits
    {
        /// <summary>
        /// Byte i&gt;&gt;3, bit i&amp;7: chunk 10 is bit 2 (mask 4) of byte 1.
        /// </summary>
        public static bool Get(byte[] bits, int i) { return (bits[i >> 3] & (1 << (i & 7))) != 0; }

        public static void Set(byte[] bits, int i, bool on)
        {
            if (on) bits[i >> 3] |= (byte)(1 << (i & 7));
            else bits[i >> 3] &= (byte)~(1 << (i & 7));
        }

        public static int Count(byte[] bits, int count)
        {
            int n = 0;
            // Only the first count bits are read, so padding bits in the last byte never change
            // the total.
            for (int i = 0; i < count; i++) if (Get(bits, i)) n++;
            return n;
        }

        public static bool All(byte[] bits, int count) { return Count(bits, count) == count; }

        public static byte[] Invert(byte[] bits, int count)
        {
            // A new array: bits past count stay 0, e.g. count 10 gives 2 bytes and 6 clear padding
            // bits.
            var r = new byte[(count + 7) / 8];
            for (int i = 0; i < count; i++) Set(r, i, !Get(bits, i));
            return r;
        }
    }

    /// <summary>إشارات الطرفين في المخزن: done وneed وerr (نصوص JSON تُختم كالقطع).</summary>
    internal static class XferSignal
    {
        public static byte[] Done(string sha, long size)
        {
            return XferC.Utf8(new Dictionary<string, object> { { "sha", sha }, { "size", size } });
        }

        public static byte[] Need(string sha, byte[] bits)
        {
            return XferC.Utf8(new Dictionary<string, object> { { "sha", sha }, { "bits", XferC.B64Url(bits) } });
        }

        public static byte[] Err(string code, string why)
        {
            // The reason is cut to 200 printable ASCII characters before it is sent.
            return XferC.Utf8(new Dictionary<string, object> { { "code", code }, { "why", XferC.Ascii(why, 200) } });
        }

        public static bool ParseDone(byte[] raw, out string sha, out long size)
        {
            var o = XferC.ObjOf(raw);
            sha = Json.Str(o, "sha");
            // A missing size becomes -1, so ParseDone returns false.
            size = Json.Num(o, "size") ?? -1;
            return XferManifest.IsSha(sha) && size >= 0;
        }

        /// <summary>The needed-chunk bits, or null when unreadable or sized for another count.</summary>
        public static byte[] ParseNeed(byte[] raw, int count, out string sha)
        {
            var o = XferC.ObjOf(raw);
            sha = Json.Str(o, "sha");
            byte[] bits = XferC.FromB64Url(Json.Str(o, "bits"));
            // The bit array must match the chunk count exactly, e.g. 10 chunks need 2 bytes.
            return bits != null && bits.Length == (count + 7) / 8 && XferManifest.IsSha(sha) ? bits : null;
        }

        /// <summary>The error code, or null.</summary>
        public static string ParseErr(byte[] raw, out string why)
        {
            var o = XferC.ObjOf(raw);
            why = Json.Str(o, "why");
            string code = Json.Str(o, "code");
            // The code must be 1 to 20 lowercase letters; why is passed back unfiltered.
            return code != null && Regex.IsMatch(code, "\\A[a-z]{1,20}\\z") ? code : null;
        }
    }

    /// <summary>
    /// Sealed object: "ALXB", a flags byte (bit 0 = gzip), a 16-byte IV, AES-256-CBC ciphertext,
    /// then HMAC-SHA256 over the transfer id, the object name and everything before it
    /// (encrypt-then-MAC). The 64-byte key is 32 bytes for AES and 32 for the MAC.
    /// </summary>
    internal static class XferBlob
    {
        private static readonly byte[] Magic = { (byte)'A', (byte)'L', (byte)'X', (byte)'B' };
        /// <summary>
        /// Head is the four magic bytes plus the flags byte.
        /// </summary>
        private const int Head = 5, IvLen = 16, TagLen = 32;
        /// <summary>The largest chunk an XferArgs allows; nothing opened inflates past it.</summary>
        private const int MaxPlain = 8 << 20;

        public static byte[] Seal(byte[] key, string xid, string name, byte[] data)
        {
            return Seal(key, xid, name, data, 0, data.Length);
        }

        public static byte[] Seal(byte[] key, string xid, string name, byte[] data, int offset, int count)
        {
            if (key == null || key.Length != 64) throw new ArgumentException("key");
            byte flags = 0;
            byte[] plain = new byte[count];
            // The plain bytes are copied first, so the caller's buffer is never changed, even when
            // compression replaces them.
            Buffer.BlockCopy(data, offset, plain, 0, count);
            if (count > 0)
            {
                byte[] z;
                using (var ms = new MemoryStream())
                {
                    // leaveOpen keeps ms usable after the gzip stream is disposed, and disposing
                    // it writes the gzip trailer before ToArray runs.
                    using (var g = new GZipStream(ms, CompressionLevel.Fastest, true)) g.Write(plain, 0, count);
                    z = ms.ToArray();
                }
                // Compressed only when it saves at least 8%.
                if (z.Length <= count * 0.92)
                {
                    plain = z;
                    flags = 1;
                }
            }
            byte[] iv = new byte[IvLen];
            // A fresh random IV for every seal, so sealing the same chunk twice gives different
            // bytes.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);
            byte[] ct;
            using (var aes = NewAes(key))
            using (var enc = aes.CreateEncryptor(aes.Key, iv))
                ct = enc.TransformFinalBlock(plain, 0, plain.Length);
            // PKCS7 always adds 1 to 16 bytes: 100 plain bytes give 112 bytes of ciphertext and a
            // blob of 5+16+112+32 = 165 bytes.
            byte[] blob = new byte[Head + IvLen + ct.Length + TagLen];
            Buffer.BlockCopy(Magic, 0, blob, 0, 4);
            blob[4] = flags;
            Buffer.BlockCopy(iv, 0, blob, Head, IvLen);
            Buffer.BlockCopy(ct, 0, blob, Head + IvLen, ct.Length);
            // The tag covers magic, flags, IV and ciphertext, everything before the tag itself.
            byte[] tag = Tag(key, xid, name, blob, blob.Length - TagLen);
            Buffer.BlockCopy(tag, 0, blob, blob.Length - TagLen, TagLen);
            return blob;
        }

        /// <summary>The plain bytes, or null on any change, another key, xid or name.</summary>
        public static byte[] Open(byte[] key, string xid, string name, byte[] blob)
        {
            // The blob must hold at least one cipher block, the least PKCS7 can produce.
            if (key == null || key.Length != 64 || blob == null || blob.Length < Head + IvLen + 16 + TagLen) return null;
            if ((blob.Length - Head - IvLen - TagLen) % 16 != 0) return null;
            for (int i = 0; i < 4; i++) if (blob[i] != Magic[i]) return null;
            // Only bit 0 (gzip) may be set in the flags byte.
            if ((blob[4] & ~1) != 0) return null;
            byte[] tag = Tag(key, xid, name, blob, blob.Length - TagLen);
            int diff = 0;
            // Every byte is compared with no early exit, so the time taken does not depend on
            // where the tags first differ.
            for (int i = 0; i < TagLen; i++) diff |= tag[i] ^ blob[blob.Length - TagLen + i];
            // The MAC is checked before any decryption or inflation is tried.
            if (diff != 0) return null;
            byte[] iv = new byte[IvLen];
            Buffer.BlockCopy(blob, Head, iv, 0, IvLen);
            byte[] plain;
            try
            {
                using (var aes = NewAes(key))
                using (var dec = aes.CreateDecryptor(aes.Key, iv))
                    plain = dec.TransformFinalBlock(blob, Head + IvLen, blob.Length - Head - IvLen - TagLen);
            }
            catch (CryptographicException) { return null; }
            if ((blob[4] & 1) == 0) return plain;
            try
            {
                using (var g = new GZipStream(new MemoryStream(plain), CompressionMode.Decompress))
                using (var ms = new MemoryStream())
                {
                    byte[] buf = new byte[1 << 16];
                    int n;
                    while ((n = g.Read(buf, 0, buf.Length)) > 0)
                    {
                        // Inflation stops at MaxPlain, so a small blob cannot expand past the
                        // largest chunk allowed.
                        if (ms.Length + n > MaxPlain) return null;
                        ms.Write(buf, 0, n);
                    }
                    return ms.ToArray();
                }
            }
            catch (InvalidDataException) { return null; }
            catch (IOException) { return null; }
        }

        private static Aes NewAes(byte[] key)
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            byte[] k = new byte[32];
            // Only the first 32 key bytes go to AES; Tag uses the last 32.
            Buffer.BlockCopy(key, 0, k, 0, 32);
            aes.Key = k;
            return aes;
        }

        private static byte[] Tag(byte[] key, string xid, string name, byte[] blob, int len)
        {
            byte[] mk = new byte[32];
            Buffer.BlockCopy(key, 32, mk, 0, 32);
            byte[] bx = Encoding.UTF8.GetBytes(xid ?? ""), bn = Encoding.UTF8.GetBytes(name ?? "");
            using (var h = new HMACSHA256(mk))
            {
                // Each bound string goes in with its length, so xid "ab"+name "c" never equals
                // xid "a"+name "bc".
                foreach (byte[] part in new[] { BitConverter.GetBytes(bx.Length), bx, BitConverter.GetBytes(bn.Length), bn })
                    h.TransformBlock(part, 0, part.Length, null, 0);
                // Only the first len bytes of the blob are hashed, which leaves out the tag slot.
                h.TransformFinalBlock(blob, 0, len);
                return h.Hash;
            }
        }
    }

    /// <summary>مؤن الملف: حجمه وبصمته وبصمة كل قطعة.</summary>
    internal sealed class XferManifest
    {
        public string Name;
        public long Size;
        public int Chunk;
        public int Count;
        public string Sha;
        public string[] Hashes;

        /// <summary>
        /// Exactly 64 lowercase hex characters, the form Hex gives a SHA-256 digest.
        /// </summary>
        public static bool IsSha(string s) { return s != null && s.Length == 64 && s.All(ch => ch >= '0' && ch <= '9' || ch >= 'a' && ch <= 'f'); }

        /// <summary>
        /// Ceiling division: size 0 gives 0 chunks, and size 1 with chunk 65536 gives 1.
        /// </summary>
        private static long CountFor(long size, int chunk) { return (size + chunk - 1) / chunk; }

        public static XferManifest Scan(string path, int chunk, CancellationToken ct, Action<long> progress = null)
        {
            // Writers are allowed, so the file may change under the scan; Size is fixed at open,
            // and only the first Size bytes are hashed.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
                                           1 << 16, FileOptions.SequentialScan))
            {
                long size = fs.Length;
                long count = CountFor(size, chunk);
                if (count > XferC.MaxChunks) throw new XferFail("toobig", size + " bytes");
                var hashes = new string[count];
                // At least one byte, so an empty file still gets a buffer while its loop never
                // runs.
                byte[] buf = new byte[Math.Max(1, (int)Math.Min(chunk, size))];
                using (var whole = SHA256.Create())
                using (var part = SHA256.Create())
                {
                    for (int i = 0; i < count; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        int len = XferC.ChunkLen(size, chunk, i);
                        // A file that shrank after Length was read fails as "changed" instead of
                        // hashing a short chunk.
                        if (XferIo.ReadExact(fs, buf, len) != len) throw new XferFail("changed", "source shorter");
                        hashes[i] = XferC.Hex(part.ComputeHash(buf, 0, len));
                        // The whole-file hash takes the same bytes in order, so one read serves
                        // both hashes.
                        whole.TransformBlock(buf, 0, len, null, 0);
                        // Progress reports the bytes hashed so far, e.g. chunk 2 of 131072-byte
                        // chunks reports 262144 + len.
                        if (progress != null) progress((long)i * chunk + len);
                    }
                    whole.TransformFinalBlock(new byte[0], 0, 0);
                    return new XferManifest
                    {
                        Name = Path.GetFileName(path), Size = size, Chunk = chunk, Count = (int)count,
                        Sha = XferC.Hex(whole.Hash), Hashes = hashes,
                    };
                }
            }
        }

        public byte[] ToJson()
        {
            return XferC.Utf8(new Dictionary<string, object>
            {
                { "v", 1 }, { "name", Name }, { "size", Size }, { "chunk", Chunk }, { "count", Count },
                { "sha", Sha }, { "hashes", Hashes },
            });
        }

        /// <summary>Null unless every field holds and count = ceil(size / chunk).</summary>
        public static XferManifest Parse(byte[] raw)
        {
            var o = XferC.ObjOf(raw);
            if (o == null) return null;
            long? size = Json.Num(o, "size"), chunk = Json.Num(o, "chunk"), count = Json.Num(o, "count");
            string sha = Json.Str(o, "sha");
            object h;
            var list = o.TryGetValue("hashes", out h) ? h as System.Collections.IEnumerable : null;
            // Chunk is range-checked before the int cast, and count must equal the ceiling of size
            // over chunk. A lone string is excluded because a string is itself enumerable.
            if (size == null || size < 0 || chunk == null || chunk < 1 || chunk > XferArgs.MaxChunk || count == null
                || count != CountFor(size.Value, (int)chunk.Value) || count > XferC.MaxChunks || !IsSha(sha) || list == null || list is string)
                return null;
            // Entries that are not strings become null, and the IsSha check below refuses them.
            var hashes = list.Cast<object>().Select(x => x as string).ToArray();
            if (hashes.Length != count || !hashes.All(IsSha)) return null;
            return new XferManifest
            {
                Name = Json.Str(o, "name"), Size = size.Value, Chunk = (int)chunk.Value, Count = (int)count.Value,
                Sha = sha, Hashes = hashes,
            };
        }
    }

    /// <summary>حالة استئناف المستلم (.almx): أيّ القطع كُتبت في الملف الجزئي.</summary>
    internal sealed class XferState
    {
        public string Sha;
        public long Size;
        public int Chunk;
        public int Count;
        public byte[] Bits;
        public Dictionary<string, object> Extra = new Dictionary<string, object>();

        public static XferState For(XferManifest m)
        {
            // All bits start clear: no chunk has been written yet.
            return new XferState { Sha = m.Sha, Size = m.Size, Chunk = m.Chunk, Count = m.Count, Bits = new byte[(m.Count + 7) / 8] };
        }

        public bool Matches(XferManifest m)
        {
            // Only the whole-file hash and the geometry are compared, not the per-chunk hashes.
            return m != null && Sha == m.Sha && Size == m.Size && Chunk == m.Chunk && Count == m.Count;
        }

        /// <summary>Null when missing, unreadable or inconsistent: the caller starts over.</summary>
        public static XferState Load(string path)
        {
            byte[] raw;
            try
            {
                // Any read failure, like a missing file, returns null so the caller starts over.
                if (!File.Exists(path)) return null;
                raw = File.ReadAllBytes(path);
            }
            catch (Exception) { return null; }
            var o = XferC.ObjOf(raw);
            if (o == null || Json.Num(o, "v") != 1) return null;
            var st = new XferState
            {
                Sha = Json.Str(o, "sha"),
                Size = Json.Num(o, "size") ?? -1,
                Chunk = (int)(Json.Num(o, "chunk") ?? 0),
                Count = (int)(Json.Num(o, "count") ?? -1),
                Bits = XferC.FromB64Url(Json.Str(o, "bits")),
                Extra = Json.Obj(o, "extra") ?? new Dictionary<string, object>(),
            };
            // Bits must be exactly ceil(Count/8) bytes, matching what For creates.
            return XferManifest.IsSha(st.Sha) && st.Size >= 0 && st.Chunk > 0 && st.Count >= 0 && st.Bits != null
                && st.Bits.Length == (st.Count + 7) / 8 ? st : null;
        }

        public void Save(string path)
        {
            // Saved through WriteAtomic, so a crash leaves either the old state or the new one,
            // never a partial file.
            XferIo.WriteAtomic(path, XferC.Utf8(new Dictionary<string, object>
            {
                { "v", 1 }, { "sha", Sha }, { "size", Size }, { "chunk", Chunk }, { "count", Count },
                { "bits", XferC.B64Url(Bits) }, { "extra", Extra },
            }));
        }
    }

    /// <summary>
    /// وسائط المساعد على الجهاز: JSON بـbase64url في وسيطٍ واحد، يُتحقّق من كل حقلٍ قبل أي عمل.
    /// </summary>
    internal sealed class XferArgs
    {
        /// <summary>
        /// Chunks from 64 KiB to 8 MiB and 1 to 8 parallel transfers.
        /// </summary>
        public const int MinChunk = 64 << 10, MaxChunk = 8 << 20, MaxParallel = 8;
        /// <summary>
        /// The relay origins a helper may talk to: the service's own and the name the self-test
        /// gives the relay (.example never resolves); a local test relay passes Program.LoopbackOnly.
        /// </summary>
        private static readonly string[] Relays = { "https://admin.torromex.com", "https://admin.helpdesk-portal.example" };

        public string Url, Sid, Xid, Token, Path;
        public byte[] Key;
        public bool Replace;
        public int Chunk, Parallel;

        public static bool UrlOk(string url)
        {
            // Only an exact match with a listed origin passes, or a URL accepted by
            // Program.LoopbackOnly.
            return url != null && (Array.IndexOf(Relays, url) >= 0 || Program.LoopbackOnly(url));
        }

        /// <summary>A drive-letter path to a file: no UNC, device, stream, wildcard or empty part.</summary>
        public static bool AbsolutePath(string p)
        {
            // The shortest accepted path has 4 characters, such as a drive, colon, slash and one
            // name character.
            if (p == null || p.Length < 4 || p.Length > 260) return false;
            char d = p[0];
            if (!(d >= 'A' && d <= 'Z' || d >= 'a' && d <= 'z') || p[1] != ':' || (p[2] != '\\' && p[2] != '/')) return false;
            foreach (string part in p.Substring(3).Split('\\', '/'))
            {
                // Empty parts refuse doubled or trailing separators such as "C:\dir\", and "." and
                // ".." parts are refused too.
                if (part.Length == 0 || part == "." || part == "..") return false;
                foreach (char ch in part)
                    if (ch < ' ' || ":*?\"<>|".IndexOf(ch) >= 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the first 8 characters, or the string itself (even null) when it is already that
        /// short.
        /// </summary>
        public static string Short(string xid) { return xid == null || xid.Length <= 8 ? xid : xid.Substring(0, 8); }

        public string Encode()
        {
            // One-letter keys keep the encoded argument short; Decode reads the same letters.
            return XferC.B64Url(XferC.Utf8(new Dictionary<string, object>
            {
                { "u", Url }, { "s", Sid }, { "x", Xid }, { "t", Token }, { "k", Key == null ? null : XferC.B64Url(Key) },
                { "p", Path }, { "r", Replace }, { "c", Chunk }, { "j", Parallel },
            }));
        }

        /// <summary>Null with the first refused field in why.</summary>
        public static XferArgs Decode(string s, out string why)
        {
            // "size" stays the reason when the text is empty, over 4096 characters, or not a
            // base64url JSON object.
            why = "size";
            if (string.IsNullOrEmpty(s) || s.Length > 4096) return null;
            var o = XferC.ObjOf(XferC.FromB64Url(s));
            if (o == null) return null;
            var a = new XferArgs
            {
                Url = Json.Str(o, "u"), Sid = Json.Str(o, "s"), Xid = Json.Str(o, "x"), Token = Json.Str(o, "t"),
                Key = XferC.FromB64Url(Json.Str(o, "k")), Path = Json.Str(o, "p"),
            };
            long? chunk = Json.Num(o, "c"), par = Json.Num(o, "j");
            bool? replace = Json.Bool(o, "r");
            // Fields are checked in a fixed order and why names the first one that fails, e.g. a
            // valid URL with a bad sid gives "sid".
            if (!UrlOk(a.Url)) why = "url";
            else if (a.Sid == null || !XferC.HexId.IsMatch(a.Sid)) why = "sid";
            else if (a.Xid == null || !XferC.HexId.IsMatch(a.Xid)) why = "xid";
            else if (a.Token == null || !XferC.TokenRe.IsMatch(a.Token)) why = "token";
            else if (a.Key == null || a.Key.Length != 64) why = "key";
            else if (!AbsolutePath(a.Path)) why = "path";
            else if (chunk == null || chunk < MinChunk || chunk > MaxChunk) why = "chunk";
            else if (par == null || par < 1 || par > MaxParallel) why = "parallel";
            else if (replace == null) why = "replace";
            else
            {
                why = null;
                // The casts are safe because both numbers were range-checked above.
                a.Chunk = (int)chunk.Value;
                a.Parallel = (int)par.Value;
                a.Replace = replace.Value;
                return a;
            }
            return null;
        }

        public static string EncodeProbe(string nonce)
        {
            return XferC.B64Url(XferC.Utf8(new Dictionary<string, object> { { "n", nonce } }));
        }

        /// <summary>The probe nonce (32 lowercase hex), or null.</summary>
        public static string DecodeProbe(string s)
        {
            // Input over 256 characters is refused before decoding; the nonce must then match
            // HexId exactly.
            if (s == null || s.Length > 256) return null;
            string n = Json.Str(XferC.ObjOf(XferC.FromB64Url(s)), "n");
            return n != null && XferC.HexId.IsMatch(n) ? n : null;
        }
    }
}
