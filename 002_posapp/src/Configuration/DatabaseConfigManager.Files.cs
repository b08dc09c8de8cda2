/*
 * File side of DatabaseConfigManager: writes dbconfig.dat through a temporary file and a replace,
 * so a crash mid-write leaves the old file rather than a torn one.
 */
using System.IO;

namespace pos_app.Configuration
{
    public static partial class DatabaseConfigManager
    {
        /// <summary>
        /// Writes bytes to path atomically: to path + ".tmp" first, then moves it over the old file.
        /// A hidden/system old file is made normal first, since File.Replace and File.Move refuse it.
        /// </summary>
        private static void ReplaceFile(string path, byte[] bytes)
        {
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, bytes);
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }
    }
}
