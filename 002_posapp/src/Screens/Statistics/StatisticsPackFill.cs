/*
 * Tags statistics rows with each product's largest pack: ApplyAsync returns early unless pack mode
 * is on, LoadAsync fetches packs for all distinct product ids in one call, and Apply writes the
 * name and units onto every row, where an empty map from a failed fetch clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Services;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Screens.Statistics;

/// <summary>
/// تعبئة PackName/PackUnits في صفوف الإحصائيات لكي ينسّق المحوّل العرض بالصناديق
/// فقط عندما يكون وضع التعبئة العالمي مفعّلاً (PackQuantityMode.On) وتوجد تعبئة فعلية.
/// عند تعطيل التعبئة أو فشل الجلب يبقى الشكل التقليدي كما هو.
/// </summary>
internal static class StatisticsPackFill
{
    /// <summary>
    /// يجلب أكبر تعبئة لكل صنف دفعة واحدة، ثم يعبّئ الصفوف.
    /// </summary>
    public static async Task ApplyAsync(IReadOnlyCollection<ProductSalesStatistics> rows)
    {
        // When pack mode is off or there are no rows, Apply never runs, so the rows keep whatever
        // pack fields they already had.
        if (!PackQuantityMode.On || rows.Count == 0) return;
        var packs = await LoadAsync(rows);
        Apply(rows, packs);
    }

    /// <summary>
    /// يجلب أكبر تعبئة لأصناف الصفوف في نطاق خدمات مستقل. عند فشل الجلب تُعاد خريطة فارغة
    /// فيبقى الشكل التقليدي.
    /// </summary>
    public static async Task<Dictionary<int, LargestPack>> LoadAsync(IReadOnlyCollection<ProductSalesStatistics> rows)
    {
        try
        {
            // Ids of zero or below are dropped and duplicates are merged, so rows for the same
            // product share one lookup.
            var ids = rows.Where(r => r.ProductId > 0)
                .Select(r => r.ProductId).Distinct().ToList();
            if (ids.Count == 0) return new Dictionary<int, LargestPack>();
            // A fresh scope gives the product service its own scoped dependencies, and it is
            // disposed once the awaited call finishes.
            using var scope = App.ServiceProvider.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<IProductService>()
                .GetLargestPacksAsync(ids);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Statistics", "تعذّر جلب تعبئات الأصناف للعرض بالصندوق", ex);
            return new Dictionary<int, LargestPack>();
        }
    }

    /// <summary>يعبّئ PackName/PackUnits في الصفوف من خريطة التعبئات المعطاة.</summary>
    public static void Apply(IEnumerable<ProductSalesStatistics> rows,
        IReadOnlyDictionary<int, LargestPack> packs)
    {
        foreach (var r in rows)
        {
            // A pack counts only when it holds more than one unit. For example, Units 12 gives
            // PackUnits 12, while Units 1 or a missing entry gives a null name and 0.
            LargestPack? pack = r.ProductId > 0
                && packs.TryGetValue(r.ProductId, out var p) && p.Units > 1
                    ? p : null;
            r.PackName = pack?.Name;
            r.PackUnits = pack?.Units ?? 0;
        }
    }
}
