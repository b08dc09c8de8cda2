/*
 * Loads the settings of the logged-in user within a time limit, for the start and for a re-login
 * from the header bar.
 */
using System;
using System.Threading.Tasks;
using pos_app.Shared.Services;

namespace pos_app;

public partial class App
{
    /// <summary>
    /// Loads the settings of the current user (SettingsService.LoadForCurrentUserAsync) and waits
    /// at most timeoutMs. Returns true when they loaded in time; when the load finishes later,
    /// onLate runs then (on the UI thread when there is one).
    /// </summary>
    public static bool LoadCurrentUserSettingsBounded(string step, Action onLate, int timeoutMs)
    {
        StartupLog.Write("▶ بدء: " + step);
        var load = Task.Run(SettingsService.LoadForCurrentUserAsync);
        bool inTime;
        try
        {
            inTime = load.Wait(timeoutMs);
        }
        catch (AggregateException ex)
        {
            StartupLog.Write("✘ فشل: " + step, ex.GetBaseException().Message);
            throw ex.GetBaseException();
        }
        if (inTime)
        {
            StartupLog.Write("✓ نجح: " + step);
            return true;
        }
        StartupLog.Write($"⏱ تجاوز المهلة ({timeoutMs}ms): {step} — يُكمل في الخلفية");
        load.ContinueWith(t =>
        {
            if (t.Status != TaskStatus.RanToCompletion)
            {
                StartupLog.Write("✘ فشل متأخر: " + step, t.Exception?.GetBaseException().Message ?? t.Status.ToString());
                return;
            }
            StartupLog.Write("✓ اكتمل متأخراً: " + step);
            var dispatcher = Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
                dispatcher.BeginInvoke(onLate);
            else
                onLate();
        }, TaskScheduler.Default);
        return false;
    }
}
