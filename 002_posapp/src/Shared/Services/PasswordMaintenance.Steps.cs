/*
 * The two start-up steps RunAsync calls. DisableSeedAccountAsync stops every active phone account
 * that still holds the seed account's value and notes it in AuditLog under the account's id (with
 * PhoneSeenNote when a phone has already worked with it), which SeedAccountAttention reads back.
 * HashDesktopPasswordsAsync hashes the plain desktop passwords (Users and the administrator's in
 * CompanySettings) when CanStoreHashAsync allows it, binding each to its phone token id when the
 * phone API's JWT secret is there.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;

namespace pos_app.Shared.Services;

public static partial class PasswordMaintenance
{
    private static async Task DisableSeedAccountAsync(AppDbContext ctx, SeedAccount seed)
    {
        var active = await ctx.MobileUsers.Where(u => u.IsActive).ToListAsync();
        foreach (var user in active)
        {
            if (!await HoldsSeedValueAsync(user.Username, user.Password, seed)) continue;
            user.IsActive = false;
            await ctx.SaveChangesAsync();

            var seen = (await ctx.Database.SqlQueryRaw<int>(
                "SELECT COUNT(*) AS \"Value\" FROM AuditLog WHERE UserId = {0} AND Source IN ('Mobile', 'API')", user.Id)
                .ToListAsync()).FirstOrDefault() > 0;
            await AuditService.LogWithContextAsync(ctx, "UserEdit", "User", user.Id, user.DisplayName,
                new { Note = seen ? StopNote + " " + PhoneSeenNote : StopNote });
        }
    }

    private static async Task HashDesktopPasswordsAsync(AppDbContext ctx, string appDir)
    {
        if (!await CanStoreHashAsync(ctx, appDir)) return;
        var jwt = ReadJwtSecret(appDir);

        foreach (var user in await ctx.Users.ToListAsync())
            if (NeedsHash(user.Password))
                user.Password = await HashKeepingSessionAsync(user.Password, jwt, DesktopTokenBase + user.Id);

        var settings = await ctx.CompanySettings.FirstOrDefaultAsync();
        if (settings != null && NeedsHash(settings.AdminPassword))
            settings.AdminPassword = await HashKeepingSessionAsync(settings.AdminPassword!, jwt, DesktopAdminTokenId);

        await ctx.SaveChangesAsync();
    }
}
