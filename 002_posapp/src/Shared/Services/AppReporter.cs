/*
 * Works out which findings apply to this run, then posts one JSON report per finding to the
 * licensing server from a background task. ReportUnlicensed starts the work and writes any
 * exception to the startup log. ReportIfNeededAsync gathers the shop name, phone and oldest sale
 * date once and reuses them in every report. Each report is a single POST with a 20-second limit,
 * and SendOverride can take the place of the network call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Licensing;
using pos_app.Shared.Security;

namespace pos_app.Shared.Services;

/// <summary>
/// إخطار صاحب البرنامج عند العثور على نسخة السطو (legacy / modified / edition):
/// محاولة واحدة وإغلاق بهدوء عند أي فشل — لا توقف، لا واجهة.
/// </summary>
internal static class AppReporter
{
    internal const string KindLegacy = "legacy";
    internal const string KindModified = "modified";
    internal const string KindEdition = "edition";

    /// <summary>مقعد اختبار يحلّ محلّ العميل — null في الإنتاج.</summary>
    internal static Func<string, Task<bool>>? SendOverride;

    /// <summary>أنواع البلاغ المناسبة لهذا التشغيل.</summary>
    internal static IReadOnlyList<string> ResolveKinds(
        bool legacyDenied, bool fileModified, string? storedEdition, string currentEdition)
    {
        // Findings are independent, so a run can yield zero to three kinds; a denied legacy
        // verdict with stored "server" and current "client" gives ["legacy", "edition"].
        var kinds = new List<string>();
        if (legacyDenied) kinds.Add(KindLegacy);
        if (fileModified) kinds.Add(KindModified);
        // A null or empty stored edition counts as unknown, never as a mismatch.
        if (!string.IsNullOrEmpty(storedEdition) && storedEdition != currentEdition)
            kinds.Add(KindEdition);
        return kinds;
    }

    /// <summary>يعمل في الخلفية؛ يخرج صامتاً عند أي فشل.</summary>
    internal static void ReportUnlicensed()
    {
        // The task is never awaited, so the caller returns at once and failures surface only
        // through the catch below.
        Task.Run(async () =>
        {
            try
            {
                await ReportIfNeededAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                StartupLog.Write("Report", ex.Message);
            }
        });
    }

    private static async Task ReportIfNeededAsync()
    {
        var fileTampered = ProcessIntegrityCheck.IsSignatureInvalid();
        var kinds = ResolveKinds(LegacyLicenceCheck.LastVerdict == LegacyVerdict.Denied, fileTampered,
            ReadStoredEdition(), BuildInfo.Edition());
        // Nothing is gathered or sent when no finding applies.
        if (kinds.Count == 0) return;

        // The hash of pos_app.dll beside the executable is computed only for a modified-file
        // finding; otherwise every payload has an empty file_hash.
        var fileHash = fileTampered
            ? ProcessIntegrityCheck.ComputeFileSha256(Path.Combine(AppContext.BaseDirectory, "pos_app.dll"))
            : "";
        var (business, phone, sales) = GatherLogbook();

        // Sends run one after another; a false result does not stop the rest.
        foreach (var kind in kinds)
        {
            var payload = BuildPayload(kind, FingerprintService.GetHardware(),
                business, phone, sales, fileHash);
            await SendAsync(payload).ConfigureAwait(false);
        }
    }

    /// <summary>الطبعة المحفوظة عند التنصيب، أو null إن لم تُعرف.</summary>
    private static string? ReadStoredEdition()
    {
        try
        {
            var path = AppPaths.ModeFile;
            // A missing setup, a missing file or a failed signature check gives null.
            if (!pos_app.Configuration.DatabaseConfigManager.ConfigExists() || !File.Exists(path) || !ModeFileSignature.Verify(File.ReadAllText(path)))
                return null;

            return ModeStore.Read() switch
            {
                "SERVER" => "server",
                "CLIENT" => "client",
                "STANDALONE" => "single",
                _ => null,
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file access errors are absorbed here; others reach the catch in
            // ReportUnlicensed.
            return null;
        }
    }

    private static (string Business, string Phone, string Sales) GatherLogbook()
    {
        var (business, phone) = Diagnostics.ShopIdentity.Contact();
        var sales = "";
        try
        {
            // A fresh scope gives this background thread its own database context.
            using var scope = App.ServiceProvider.CreateScope();
            // The cast to DateTime? makes Min return null on an empty Sales table instead of
            // throwing, so a shop with no sales sends an empty oldest_sale.
            var min = scope.ServiceProvider.GetRequiredService<pos_app.Data.AppDbContext>()
                .Sales.AsNoTracking().Min(s => (DateTime?)s.CreatedAt);
            sales = min?.ToString("yyyy-MM-dd") ?? "";
        }
        catch (Exception ex)
        {
            // A database failure is only logged; the report still goes out with an empty date.
            StartupLog.Write("Report", "تعذّرت أقدم مبيعة: " + ex.Message);
        }
        return (business, phone, sales);
    }

    /// <summary>
    /// Null text fields become empty strings, so every key is present in the JSON.
    /// </summary>
    internal static string BuildPayload(string kind, HardwareInfo hw,
        string? business, string? phone, string? sales, string? fileHash) =>
        JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["kind"] = kind,
            ["fingerprint"] = new Dictionary<string, string>
            {
                ["cpu"] = hw.CpuId,
                ["mb"] = hw.MotherboardId,
                ["disk"] = hw.DiskId,
            },
            ["device"] = LicenseTrialClient.GetDeviceName(),
            ["business_name"] = business ?? "",
            ["phone"] = phone ?? "",
            ["app_version"] = BuildInfo.Version(),
            ["oldest_sale"] = sales ?? "",
            ["file_hash"] = fileHash ?? "",
        });

    /// <summary>محاولة واحدة فقط — لا إعادة، نافذة 20 ثانية.</summary>
    internal static async Task<bool> SendAsync(string payload)
    {
        if (SendOverride is not null) return await SendOverride(payload).ConfigureAwait(false);
        try
        {
            // On timeout the cancellation is caught below and reported as false.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var body = new StringContent(payload, Encoding.UTF8, "application/json");
            using var res = await License.Http
                .PostAsync(License.BaseUrl() + "/api/license/report", body, cts.Token)
                .ConfigureAwait(false);
            // Any non-success status also returns false.
            return res.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return false;
        }
    }
}
