/*
 * Sends text straight to a Windows printer queue as a RAW document (winspool), bypassing the
 * driver's page layout: the plain-text path of a receipt printer.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace pos_app.Shared.Helpers
{
    /// <summary>
    /// Opens the named queue, starts a one-page RAW document, writes the text's UTF-8 bytes, then
    /// ends the page and document and closes the printer in reverse order. Each nested finally
    /// undoes only a step that succeeded. A failed step, or a missing winspool library or entry
    /// point, gives false rather than an exception.
    /// </summary>
    public static class RawPrinterHelper
    {
        /// <summary>
        /// Sequential Unicode layout so the fields marshal as Win32 DOC_INFO_1; their order must
        /// not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class DocInfo1
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string DocName = "Receipt";
            /// <summary>
            /// Left null, so the job goes to the printer's port rather than to a file.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)] public string OutputFile;
            /// <summary>
            /// RAW makes the spooler pass the bytes to the printer unchanged, with no driver
            /// rendering.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)] public string DataType = "RAW";
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string printerName, out System.IntPtr handle, System.IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(System.IntPtr handle);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int StartDocPrinter(System.IntPtr handle, int level, [In] DocInfo1 docInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(System.IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(System.IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(System.IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(System.IntPtr handle, byte[] bytes, int count, out int written);

        /// <summary>True when every byte of the text reached the printer's queue.</summary>
        public static bool SendStringToPrinter(string printerName, string text)
        {
            if (string.IsNullOrWhiteSpace(printerName) || text is null) return false;
            // Encoded once before opening the printer; GetBytes adds no byte-order mark.
            var bytes = Encoding.UTF8.GetBytes(text);
            try
            {
                if (!OpenPrinter(printerName, out var handle, System.IntPtr.Zero)) return false;
                try
                {
                    // Level 1 tells the spooler the structure is DOC_INFO_1; a return of 0 means
                    // no job was started.
                    if (StartDocPrinter(handle, 1, new DocInfo1()) == 0) return false;
                    try
                    {
                        if (!StartPagePrinter(handle)) return false;
                        try
                        {
                            // A short write counts as failure: for 10 bytes with 7 written, the
                            // result is false.
                            return WritePrinter(handle, bytes, bytes.Length, out var written) && written == bytes.Length;
                        }
                        finally { EndPagePrinter(handle); }
                    }
                    finally { EndDocPrinter(handle); }
                }
                finally { ClosePrinter(handle); }
            }
            catch (System.DllNotFoundException)
            {
                // winspool.drv cannot be loaded, as on a system without it.
                return false;
            }
            catch (System.EntryPointNotFoundException)
            {
                return false;
            }
        }
    }
}
