/*
 * Starts a new copy of the running executable with a fixed argument, then ends the current
 * process. A test hook can replace the whole sequence.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace pos_app.Shared.Services
{
    public static class AppRestart
    {
        // حقن للاختبارات.
        internal static Action? Override;

        public static void RestartNow()
        {
            if (Override != null) { Override(); return; }
            try
            {
                // With no process path nothing is started, but the current process still ends.
                var path = Environment.ProcessPath; // هنا تطبيقنا يقيناً
                if (!string.IsNullOrEmpty(path))
                    Process.Start(new ProcessStartInfo(path, "--after-license-stop")
                    {
                        UseShellExecute = false,
                        WorkingDirectory = AppContext.BaseDirectory
                    });
            }
            catch (Exception ex)
            {
                // Start failures are only logged, and logging errors are ignored.
                try { StartupLog.Write("AppRestart", ex.Message); } catch { }
            }

            // Shuts WPF down normally when the main window is in place, and otherwise exits at
            // once with code 0.
            if (Application.Current?.MainWindow is pos_app.MainWindow)
                Application.Current.Shutdown();
            else
                Environment.Exit(0);
        }
    }
}
