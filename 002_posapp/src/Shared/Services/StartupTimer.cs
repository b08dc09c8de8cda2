/*
 * Marks points of the start-up in startup.log, measured from the start of the process, so the
 * log shows how long the start took before the main window was built.
 */
using System.Diagnostics;

namespace pos_app.Shared.Services;

public static class StartupTimer
{
    /// <summary>Writes the time from process start to the creation of the main window.</summary>
    public static void MarkWindowCreated()
    {
        double ms;
        try { ms = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds; }
        catch { ms = -1; }
        StartupLog.Write($"MainWindow: إنشاء النافذة الرئيسية ({ms:F0}ms من بدء العملية)");
    }
}
