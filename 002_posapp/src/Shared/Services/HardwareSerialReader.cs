/*
 * Reads two hardware identifiers through Win32 calls: the baseboard serial from the raw SMBIOS
 * firmware table and the serial of the first physical disk from a storage descriptor. Each reader
 * returns an empty string when the call fails, the data is malformed or a listed interop exception
 * occurs, instead of throwing. The parsing is split into ParseBaseboardSerial and ParseDiskSerial,
 * which take plain byte arrays, separate from the native calls.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// Reads the baseboard serial from the raw SMBIOS table and the serial of the first physical disk.
    /// </summary>
    internal static class HardwareSerialReader
    {
        private const uint RsmbProvider = 1381190978u;
        private const uint IoctlStorageQueryProperty = 2954240u;
        /// <summary>
        /// The raw SMBIOS buffer starts with an 8-byte header, so the first structure begins at
        /// this offset.
        /// </summary>
        private const int SmbiosHeaderSize = 8;
        private const uint FileShareReadWrite = 3u;
        private const uint OpenExisting = 3u;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[]? buffer, uint size);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] input, int inputSize, byte[] output, int outputSize, out int returned, IntPtr overlapped);

        internal static string GetBaseboardSerial()
        {
            try
            {
                // First call with a null buffer and size 0 returns the size needed, and the second
                // call fills a buffer of that size. A 0 from either call means failure and yields
                // "".
                var size = GetSystemFirmwareTable(RsmbProvider, 0u, null, 0u);
                if (size == 0u)
                {
                    return "";
                }
                var table = new byte[(int)size];
                return GetSystemFirmwareTable(RsmbProvider, 0u, table, size) == 0u ? "" : ParseBaseboardSerial(table);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is Win32Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Walks the SMBIOS structures to the baseboard (type 2) and returns its serial,
        /// falling back to the product string when the serial is empty or "None".
        /// </summary>
        internal static string ParseBaseboardSerial(byte[] table)
        {
            // The offset += 2 step skips the double-zero terminator that ends each structure's
            // string set. The inner while loop leaves offset on the first of those two zero bytes.
            for (int offset = SmbiosHeaderSize; offset + 4 <= table.Length; offset += 2)
            {
                int type = table[offset];
                int length = table[offset + 1];
                // A formatted length below 4 cannot hold even the structure header, so parsing
                // stops rather than looping on corrupt data.
                if (length < 4)
                {
                    return "";
                }
                int stringsStart = offset + length;
                if (stringsStart > table.Length)
                {
                    return "";
                }
                // Type 2 is the baseboard. Length must be at least 8 so that offset + 7, the
                // serial string index, lies within the formatted area; offset + 5 holds the
                // product string index.
                if (type == 2 && length >= 8)
                {
                    var serial = ReadSmbiosString(table, stringsStart, table[offset + 7]);
                    // An empty serial or the literal "None" falls back to the product string,
                    // which can itself be "".
                    if (serial.Length <= 0 || serial == "None")
                    {
                        return ReadSmbiosString(table, stringsStart, table[offset + 5]);
                    }
                    return serial;
                }
                // Type 127 marks the end of the table, reached here without finding a baseboard.
                if (type == 127)
                {
                    return "";
                }
                // Jumps past the formatted area and scans the strings until two consecutive zero
                // bytes are found.
                offset = stringsStart;
                while (offset + 1 < table.Length && (table[offset] != 0 || table[offset + 1] != 0))
                {
                    offset++;
                }
            }
            return "";
        }

        /// <summary>
        /// SMBIOS strings are zero-terminated and numbered from 1, and index 0 means no string. For
        /// example, with "ABC\0XY\0\0" at start, index 2 returns "XY" and index 3 returns "".
        /// </summary>
        private static string ReadSmbiosString(byte[] table, int start, int index)
        {
            if (index == 0)
            {
                return "";
            }
            int position = start;
            int current = 1;
            while (position < table.Length && table[position] != 0)
            {
                // A string with no terminator before the end of the buffer is treated as missing.
                int end = Array.IndexOf<byte>(table, 0, position);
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

        internal static string GetDiskSerial()
        {
            try
            {
                // Access 0 opens the drive for device queries only, without read access. The
                // handle is disposed when the method returns.
                using var handle = CreateFileW(@"\\.\PhysicalDrive0", 0u, FileShareReadWrite, IntPtr.Zero, OpenExisting, 0u, IntPtr.Zero);
                if (handle.IsInvalid)
                {
                    return "";
                }
                // 1024 bytes of room for the descriptor. The byte count actually written,
                // returned, is passed to the parser so that it ignores the unused tail.
                var output = new byte[1024];
                return DeviceIoControl(handle, IoctlStorageQueryProperty, new byte[12], 12, output, output.Length, out var returned, IntPtr.Zero)
                    ? ParseDiskSerial(output, returned)
                    : "";
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is Win32Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Reads the serial string at the SerialNumberOffset of a storage device descriptor.
        /// </summary>
        internal static string ParseDiskSerial(byte[] descriptor, int returned)
        {
            // At least 28 bytes are needed so that the 4-byte serial offset at byte 24 is fully
            // present.
            if (returned < 28)
            {
                return "";
            }
            int serialOffset = BitConverter.ToInt32(descriptor, 24);
            // An offset of 0 means the device reports no serial, and an offset at or past returned
            // lies outside the written data.
            if (serialOffset <= 0 || serialOffset >= returned)
            {
                return "";
            }
            // The terminator search is limited to the returned bytes. For example, with
            // serialOffset 100 and the first zero at 120, bytes 100 to 119 are read; with no zero,
            // the string runs to returned.
            int end = Array.IndexOf<byte>(descriptor, 0, serialOffset, returned - serialOffset);
            return Encoding.ASCII.GetString(descriptor, serialOffset, (end < 0 ? returned : end) - serialOffset).Trim();
        }
    }
}
