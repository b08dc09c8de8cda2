/*
 * Reads the system default settings on a thread-pool task, resolving IEmployeeSettingsService from
 * a new DI scope.
 */
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Services;
using System.Threading.Tasks;

namespace pos_app.Screens.Settings
{
    public static class SystemDefaultsLoader
    {
        public static Task<AppSettings> LoadAsync()
        {
            return Task.Run(async () =>
            {
                // The scope is disposed only after the awaited call finishes, so the scoped
                // service outlives the read.
                using var scope = App.ServiceProvider.CreateScope();
                var settings = scope.ServiceProvider.GetRequiredService<IEmployeeSettingsService>();
                return await settings.GetSystemDefaultSettingsAsync();
            });
        }
    }
}
