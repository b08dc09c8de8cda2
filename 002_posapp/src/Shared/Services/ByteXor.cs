/*
 * XORs data with key byte by byte, up to the shorter length, and decodes the result as UTF-8.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace pos_app.Shared.Services;

internal static class ByteXor
{
    internal static string XorDecode(byte[] data, byte[] key)
    {
        return Encoding.UTF8.GetString(data.Zip(key, (dataByte, keyByte) => (byte)(dataByte ^ keyByte)).ToArray());
    }
}
