/*
 * Looks up the drawer impact of a movement for a window that holds no database context: opens its
 * own DI scope on a pool thread and asks DrawerLedger.ImpactAsync. A missing service provider
 * gives an impact with no closed shift, so the caller asks no drawer question.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;

namespace pos_app.Shared.Services.Drawer;

/// <summary>أثر حركةٍ على الدرج لنافذةٍ لا تملك سياق قاعدة البيانات.</summary>
public static class DrawerImpactGateway
{
    public static async Task<DrawerImpact> ForAsync(decimal delta, int? ownerUserId, DateTime documentDate)
    {
        var sp = App.ServiceProvider;
        if (sp == null)
            return new DrawerImpact(delta, DrawerLedger.Owner(ownerUserId), documentDate, null);
        return await Task.Run(async () =>
        {
            using var scope = sp.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            return await DrawerLedger.ImpactAsync(context, delta, ownerUserId, documentDate);
        });
    }
}
