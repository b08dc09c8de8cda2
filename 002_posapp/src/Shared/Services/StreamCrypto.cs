/*
 * Encrypts a stream with AES-GCM under a 32-byte key into a self-describing chunked format, and
 * decrypts it back. The output starts with the 8-byte magic, a random 12-byte nonce base and the
 * chunk size. Records of length, ciphertext and 16-byte tag follow. Each chunk's nonce and
 * associated data come from its index, and the associated data also flags the final chunk, so
 * reordered, dropped or appended chunks fail authentication. PushbackReader lets both directions
 * look one byte ahead to tell which chunk is last.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace pos_app.Shared.Services;

public static class StreamCrypto
{
    /// <summary>
    /// Both directions accept chunk sizes from 4 KiB to 64 MiB; the default is 8 MiB.
    /// </summary>
    public const int DefaultChunkSize = 8 * 1024 * 1024;
    private const int MaxChunkSize = 64 * 1024 * 1024;
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("ALMENC2\0");

    /// <summary>ترويسة الملف: Magic(8) + nonceBase(12) + chunkSize(4).</summary>
    public static bool IsStreamFormat(ReadOnlySpan<byte> head)
    {
        // Only the magic is compared: input shorter than 8 bytes is rejected, and whatever follows
        // the magic is ignored.
        if (head.Length < Magic.Length) return false;
        for (int i = 0; i < Magic.Length; i++)
            if (head[i] != Magic[i]) return false;
        return true;
    }

    public static void EncryptFile(string srcPath, string dstPath, byte[] key, int chunkSize = DefaultChunkSize)
    {
        using var src = new FileStream(srcPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        using var dst = new FileStream(dstPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        Encrypt(src, dst, key, chunkSize);
        // The flush to disk runs before the using declarations dispose the streams.
        dst.Flush(flushToDisk: true);
    }

    public static void DecryptFile(string srcPath, string dstPath, byte[] key)
    {
        using var src = new FileStream(srcPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        using var dst = new FileStream(dstPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        Decrypt(src, dst, key);
        dst.Flush(flushToDisk: true);
    }

    /// <summary>
    /// تشفير تدفّقيّ: كتل AES-GCM بحجم chunkSize، nonce مشتقّ من nonceBase^فهرس،
    /// AAD = Magic + فهرس(8 بايت LE) + علم «آخر جزء»(1). الجزء غير الأخير جزء كامل
    /// يليه بايت واحد على الأقل، فلا يُكتب جزء فارغ زائد بعد آخر جزء كامل.
    /// </summary>
    public static void Encrypt(Stream src, Stream dst, byte[] key, int chunkSize = DefaultChunkSize)
    {
        ValidateKey(key);
        if (chunkSize < 4 * 1024 || chunkSize > MaxChunkSize)
            throw new ArgumentOutOfRangeException(nameof(chunkSize));

        // A fresh random nonce base per call keeps nonces from repeating across files encrypted
        // with the same key.
        var nonceBase = RandomNumberGenerator.GetBytes(12);

        dst.Write(Magic, 0, Magic.Length);
        dst.Write(nonceBase, 0, 12);
        WriteUInt32LE(dst, (uint)chunkSize);

        using var aes = new AesGcm(key, 16);
        var reader = new PushbackReader(src);
        var inBuf = new byte[chunkSize];
        var ctBuf = new byte[chunkSize];
        var tag = new byte[16];

        for (long index = 0; ; index++)
        {
            int n = reader.ReadFull(inBuf, chunkSize);
            // A chunk is last when the source ran short or no byte follows. Because of the peek,
            // input of an exact multiple of chunkSize ends on a full chunk, and empty input
            // produces one empty final chunk.
            bool isLast = n < chunkSize || !reader.TryPeek();

            aes.Encrypt(NonceFor(nonceBase, index), inBuf.AsSpan(0, n), ctBuf.AsSpan(0, n), tag, AadFor(index, isLast));
            WriteUInt32LE(dst, (uint)n);
            dst.Write(ctBuf, 0, n);
            dst.Write(tag, 0, 16);

            if (isLast) break;
        }
    }

    public static void Decrypt(Stream src, Stream dst, byte[] key)
    {
        ValidateKey(key);

        var magic = new byte[Magic.Length];
        var reader = new PushbackReader(src);
        // The header must be complete and carry the magic before any chunk is read.
        if (reader.ReadFull(magic, magic.Length) != magic.Length || !IsStreamFormat(magic))
            throw new CryptographicException("ليست صيغة ALMENC2");

        var nonceBase = new byte[12];
        if (reader.ReadFull(nonceBase, 12) != 12)
            throw new CryptographicException("ترويسة تالفة");
        uint chunkSize = reader.ReadUInt32LE();
        if (chunkSize < 4 * 1024 || chunkSize > MaxChunkSize)
            throw new CryptographicException("حجم جزء غير صالح");

        using var aes = new AesGcm(key, 16);
        var ctBuf = new byte[chunkSize];
        var ptBuf = new byte[chunkSize];
        var tag = new byte[16];

        for (long index = 0; ; index++)
        {
            uint clen = reader.ReadUInt32LE();
            // A length above the header's chunk size is rejected before any read, which bounds
            // every read to the buffers.
            if (clen > chunkSize) throw new CryptographicException("طول جزء غير صالح");

            if (reader.ReadFull(ctBuf, (int)clen) != (int)clen)
                throw new CryptographicException("ملف مبتور (جزء ناقص)");
            if (reader.ReadFull(tag, 16) != 16)
                throw new CryptographicException("ملف مبتور (وسم ناقص)");

            // Last-ness depends on whether any byte follows the tag. A file cut after a non-final
            // chunk decrypts that chunk with the last flag set and fails, and trailing bytes make
            // the true last chunk fail.
            bool isLast = !reader.TryPeek();
            try
            {
                // Plaintext is written only after its chunk authenticates.
                aes.Decrypt(NonceFor(nonceBase, index), ctBuf.AsSpan(0, (int)clen), tag, ptBuf.AsSpan(0, (int)clen), AadFor(index, isLast));
            }
            catch (CryptographicException)
            {
                throw new CryptographicException($"فشل تحقق الجزء {index} — مفتاح خاطئ أو ملف معبوث به/مبتور");
            }

            dst.Write(ptBuf, 0, (int)clen);
            if (isLast) break;
        }
    }

    private static byte[] NonceFor(byte[] baseNonce, long index)
    {
        var nonce = new byte[12];
        Buffer.BlockCopy(baseNonce, 0, nonce, 0, 12);
        // Only the low 32 bits of the index are XORed, little-endian, into the last four nonce
        // bytes; for example, index 1 flips the low bit of byte 8.
        uint x = (uint)index;
        nonce[8] ^= (byte)(x & 0xFF);
        nonce[9] ^= (byte)((x >> 8) & 0xFF);
        nonce[10] ^= (byte)((x >> 16) & 0xFF);
        nonce[11] ^= (byte)((x >> 24) & 0xFF);
        return nonce;
    }

    private static byte[] AadFor(long index, bool isLast)
    {
        var aad = new byte[Magic.Length + 8 + 1];
        Buffer.BlockCopy(Magic, 0, aad, 0, Magic.Length);
        ulong x = (ulong)index;
        // The index is written as 8 little-endian bytes after the magic, followed by the flag
        // byte, for 17 bytes in total.
        for (int i = 0; i < 8; i++) aad[Magic.Length + i] = (byte)(x >> (8 * i));
        aad[Magic.Length + 8] = isLast ? (byte)1 : (byte)0;
        return aad;
    }

    private static void ValidateKey(byte[] key)
    {
        if (key == null || key.Length != 32)
            throw new CryptographicException("مفتاح التشفير غير صالح (يجب 32 بايت)");
    }

    private static void WriteUInt32LE(Stream s, uint v)
    {
        Span<byte> b = stackalloc byte[4];
        b[0] = (byte)v; b[1] = (byte)(v >> 8); b[2] = (byte)(v >> 16); b[3] = (byte)(v >> 24);
        s.Write(b);
    }

    private sealed class PushbackReader
    {
        private readonly Stream _s;
        /// <summary>
        /// -1 means no byte is held back; any other value is the peeked byte, which the next
        /// ReadFull returns first.
        /// </summary>
        private int _pending = -1;
        public PushbackReader(Stream s) => _s = s;

        public bool TryPeek()
        {
            if (_pending >= 0) return true;
            int b = _s.ReadByte();
            if (b < 0) return false;
            _pending = b;
            return true;
        }

        public int ReadFull(byte[] buf, int count)
        {
            int total = 0;
            if (_pending >= 0 && count > 0)
            {
                buf[0] = (byte)_pending;
                _pending = -1;
                total = 1;
            }
            while (total < count)
            {
                int n = _s.Read(buf, total, count - total);
                // Reading stops at the end of the stream, so a count below the request shows
                // callers the data was cut short.
                if (n <= 0) break;
                total += n;
            }
            return total;
        }

        public uint ReadUInt32LE()
        {
            var b = new byte[4];
            if (ReadFull(b, 4) != 4) throw new EndOfStreamException("ملف مبتور");
            return (uint)b[0] | ((uint)b[1] << 8) | ((uint)b[2] << 16) | ((uint)b[3] << 24);
        }
    }
}
