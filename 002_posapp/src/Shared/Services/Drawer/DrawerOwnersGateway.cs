/*
 * Builds the owner list the drawer question offers: every active user read through IUserService,
 * followed by one manager entry with a null id. Tests swap the read through ListForTest; otherwise
 * each call opens its own DI scope. A missing service provider or any failure yields an empty
 * list, so DrawerQuestion.AsksDrawer is false and no drawer choice is shown.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Shared.Services.Drawer;

/// <summary>
/// The named drawers a sale / payment can be charged to — the people who open a shift:
/// all ACTIVE users plus the system manager (owner id null).
///
/// Why a gateway and not an inline call: the question DIALOG is pure and tested, the
/// window only gathers data. Resolving the window's owners list there would mean the
/// dialog can't be unit-tested without a database (tests replace the loader; production
/// reads it here, once per window open — never inside a row loop).
///
/// The manager row is added EXPLICITLY. A bare "all active users" list would hide the
/// money whenever the manager is the one who made the sale. When no user at all is active
/// the list stays empty, so the question simply never asks which drawer.
/// </summary>
public static class DrawerOwnersGateway
{
    /// <summary>Tests replace the database read with this.</summary>
    internal static System.Func<Task<List<DrawerOwner>>>? ListForTest { get; set; }

    public static async Task<List<DrawerOwner>> ListAsync()
    {
        // The test loader sits outside the try, so its exceptions reach the caller instead of
        // turning into an empty list.
        if (ListForTest != null) return await ListForTest();
        try
        {
            return await Task.Run(async () =>
            {
                var sp = App.ServiceProvider;
                if (sp == null) return new List<DrawerOwner>();
                using var scope = sp.CreateScope();
                var employees = await scope.ServiceProvider.GetRequiredService<IUserService>().GetAllEmployeesAsync();
                var users = new List<DrawerOwner>();
                foreach (var e in employees)
                    if (e.IsActive) users.Add(new DrawerOwner(e.Id, e.Username));
                // With no active user the manager row is not added either, so the list stays empty
                // rather than holding a lone manager.
                if (users.Count == 0) return users;
                // Appended last, so QuestionFor's fallback default (the first owner) is an active
                // user, never the manager.
                users.Add(new DrawerOwner(null, DrawerRules.ManagerName));
                return users;
            });
        }
        catch (System.Exception ex)
        {
            // A tenant with no readable users gets the question without a drawer choice.
            try { AppLog.Warn("Drawer", "تعذّرت قراءة أصحاب الأدراج — يُسأل بلا اختيار درج", ex); } catch { }
            return new List<DrawerOwner>();
        }
    }
}
