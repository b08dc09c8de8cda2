/*
 * File side of SettingsService: appsettings.json is written to a temporary file beside it and then
 * moved over it, so a crash mid-write leaves the old file rather than a torn one.
 */
using System.IO;
using System.Text;

namespace pos_app.Shared.Services;

public partial class SettingsService
{
    private static void WriteTempThenReplace(string json)
    {
        var temp = SettingsFilePath + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var bytes = new UTF8Encoding(false).GetBytes(json);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
        File.Move(temp, SettingsFilePath, true);
    }
}
