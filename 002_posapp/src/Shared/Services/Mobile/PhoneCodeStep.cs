/*
 * Runs the mobile code update once for the installed app and appends a timestamped outcome line,
 * followed by the updater's log lines, to code-update.log inside mobile-runtime. Nothing happens
 * when mobile-runtime is absent, and every error is swallowed so the calling background thread
 * never sees an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace pos_app.Shared.Services.Mobile;

/// <summary>
/// محطة التطبيق العادي: تُستدعى عند فتحه بعد الترقية أو التثبيت، وتحدّث كود خدمة الموبايل
/// من مجلد phone-code المشحون. تسجّل نتيجتها في ملف يُراجع وحده؛ لا إشعارات حرجة.
/// </summary>
public static class PhoneCodeStep
{
    /// <summary>لخيط خلفية في التطبيق: لا يلمس الواجهة، ويكتب التقرير في السجل.</summary>
    public static void Run(string appDir)
    {
        try
        {
            var root = Path.Combine(appDir, "mobile-runtime");
            if (!Directory.Exists(root)) return;
            var lines = new List<string>();
            var outcome = MobileCodeUpdater.Run(MobileCodeUpdater.ForInstalledApp(appDir), lines.Add);
            lines.Insert(0, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {outcome}");
            File.AppendAllLines(Path.Combine(root, "code-update.log"), lines);
        }
        catch { }
    }
}
