/*
 * Checks a legacy licence file against the database and records the outcome in LastVerdict.
 * Evaluate leaves the verdict Pending when no usable file exists or a step throws. It gives Proven
 * only when the stored binding passes, or is not checked, and some sale predates LegacyCutoff.
 * Every other case gives Denied with a log entry.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Licensing;
using pos_app.Models;

namespace pos_app.Shared.Services;

internal static class LegacyLicenceCheck
{
    // ── فحصُ الترخيص القديم ────────────────────
    /// <summary>حصيلةُ آخر فحص.</summary>
    internal static LegacyVerdict LastVerdict { get; private set; } = LegacyVerdict.Pending;

    /// <summary>تاريخُ الحدّ: وجودُ مبيعاتٍ قبله دليلٌ على ترخيصٍ قديم.</summary>
    internal static readonly DateTime LegacyCutoff = new DateTime(2026, 10, 1);

    /// <summary>يُعيد الحصيلةَ إلى الانتظار.</summary>
    internal static void ResetVerdict()
    {
        LastVerdict = LegacyVerdict.Pending;
    }

    /// <summary>
    /// يفحص ملفَّ الترخيص القديم إن وُجِد: ربطُ الجهاز المحفوظ ووجودُ مبيعاتٍ قبل تاريخ الحدّ.
    /// <para>إن تعذّر الفحص بقيت الحصيلةُ معلَّقة.</para>
    /// </summary>
    internal static void Evaluate(AppDbContext db, bool checkBinding)
    {
        // Reset first so that an early return or an exception never leaves the previous call's
        // verdict in place.
        LastVerdict = LegacyVerdict.Pending;
        try
        {
            if (!HasLegacyLicenceFile()) return;
            // With no settings row, FirstOrDefault yields null, which IsBindingValid rejects.
            var bindingValid = !checkBinding || IsBindingValid((from s in db.CompanySettings.AsNoTracking() select s.MachineBindingHash).FirstOrDefault());
            var hasOldSales = (from s in db.Sales.AsNoTracking() where s.CreatedAt < LegacyCutoff select s).Any();
            LastVerdict = bindingValid && hasOldSales ? LegacyVerdict.Proven : LegacyVerdict.Denied;
            if (LastVerdict == LegacyVerdict.Denied) StartupLog.Write("LegacyLicence", $"ترخيصٌ قديم بلا دليل: ربط قياسي={bindingValid}، مبيعات قديمة={hasOldSales}");
        }
        catch (Exception ex)
        {
            // تعذّرَ الاستعلام — تبقى الحصيلةُ معلَّقةً لا محجوبة.
            LastVerdict = LegacyVerdict.Pending;
            StartupLog.Write("LegacyLicence", "تعذّر الفحص: " + ex.Message);
        }
    }

    private static bool HasLegacyLicenceFile()
    {
        var path = vcwqoxnk.vrrjjzzf;
        if (!File.Exists(path)) return false;
        var content = File.ReadAllText(path);
        // Blank content counts as no file, and so does content for which vifydzdd.vkmrjumk returns
        // true.
        return !string.IsNullOrWhiteSpace(content) && !vifydzdd.vkmrjumk(content);
    }

    private static bool IsBindingValid(string bindingHash)
    {
        return !string.IsNullOrEmpty(bindingHash) && !vosntxvf.vqzgzsen(bindingHash);
    }
}
