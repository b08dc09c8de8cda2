/*
 * At startup, offers to restore the newest cloud backup onto a single-PC installation whose local
 * database has no sales, then restarts the app once the restore is staged. Each guard returns
 * silently, and any failure other than cancellation is written to StartupLog rather than shown.
 */
using pos_app.Setup;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services;

/// <summary>
/// Offers the newest cloud backup when the local database has no sales,
/// and stages a restore after the user agrees.
/// </summary>
public static class NewPcRestoreOffer
{
    /// <summary>Bounds a slow or unavailable cloud connection during startup.</summary>
    private static readonly TimeSpan ListLimit = TimeSpan.FromSeconds(10);

    public static async Task TryAsync(Action<string> report, CancellationToken ct)
    {
        try
        {
            // Proceeds only in SinglePc mode, with cloud backup configured, and when the local
            // database counts zero sales.
            if (CloudBackupService.CurrentMode() != "SinglePc")
                return;
            if (!CloudBackupService.IsConfigured)
                return;
            if (CloudBackupService.CountSalesIn(CloudBackupService.DbPath) != 0)
                return;

            // The linked source cancels the listing after ten seconds or when ct fires, whichever
            // comes first.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(ListLimit);
            var list = (await CloudBackupService.ListBackupsAsync(limit.Token)).Item1;
            var newest = list?.OrderByDescending(i => i.Uploaded).FirstOrDefault();
            // ct is checked again so that no dialog appears after the caller has cancelled.
            if (newest == null || ct.IsCancellationRequested)
                return;

            bool accepted = DialogHelper.ConfirmDefaultAction(
                "لمحلّك نسخة محفوظة في السحابة:\n" +
                $"نسخة يوم {newest.Uploaded:yyyy-MM-dd} الساعة {newest.Uploaded:HH:mm} · الحجم {DatabaseRecoveryViewModel.SizeText(newest.Size)}\n\n" +
                "هذا الجهاز بلا مبيعات. الاسترجاع يضع بيانات النسخة مكان ما عليه الآن، ثم يُعاد تشغيل البرنامج.",
                "استرجاع بيانات المحل", "استرجاع النسخة", "المتابعة بلا استرجاع");

            if (!accepted)
                return;

            // Staging progress messages are forwarded to report.
            var result = await CloudBackupService.StageRestoreAsync(newest.Key, new Progress<string>(report), ct);
            if (!result.Success)
            {
                report("تعذّر الاسترجاع: " + result.Error + "\nيمكنك المحاولة من شاشة النسخ الاحتياطي.");
                return;
            }

            report("جهّزنا النسخة، ويُعاد تشغيل البرنامج الآن...");
            AppRestart.RestartNow();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // The log write is itself wrapped, so a logging failure cannot escape startup.
            try { StartupLog.Write("NewPcRestoreOffer", ex.Message); } catch { }
        }
    }
}
