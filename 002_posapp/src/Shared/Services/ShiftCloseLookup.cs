/*
 * Asks the treasury service, inside a fresh DI scope, for the last till-close date. It returns
 * null when there is no service provider, no registered service, or any exception.
 */
using Microsoft.Extensions.DependencyInjection;

namespace pos_app.Shared.Services;

/// <summary>
/// يقرأ موعد آخر إغلاق يوميّة من الخزينة.
/// </summary>
public static class ShiftCloseLookup
{
    /// <summary>تاريخ آخر إغلاق قام به الموظف الحالي (null إن لم يوجد أو تعذّرت القراءة).</summary>
    public static Task<DateTime?> CurrentUserLastCloseAsync() => LastCloseOfAsync(App.CurrentUser?.Id);

    public static async Task<DateTime?> LastCloseOfAsync(int? userId)
    {
        try
        {
            if (App.ServiceProvider == null) return null;
            using var scope = App.ServiceProvider.CreateScope();
            var treasuryService = scope.ServiceProvider.GetService<ITreasuryService>();
            // A user id that is zero, negative or null is passed on as null.
            return treasuryService == null ? null : await treasuryService.GetLastCloseDateAsync(userId > 0 ? userId : null);
        }
        catch
        {
            return null;
        }
    }
}
