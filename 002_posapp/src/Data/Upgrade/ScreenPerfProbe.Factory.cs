/*
 * Static helper that measures the first open of the register's main screens.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Services;
using pos_app.Shared.Services.Drawer;

namespace pos_app.Data.Upgrade
{
    /// <summary>
    /// Measures the first open of the register's main screens.
    /// </summary>
    public static partial class ScreenPerfProbe
    {
        /// <summary>
        /// Adapts a delegate to IDbContextFactory&lt;AppDbContext&gt;, so each CreateDbContext call
        /// returns whatever the supplied function builds.
        /// </summary>
        private sealed class Factory : IDbContextFactory<AppDbContext>
        {
            private readonly Func<AppDbContext> _make;
            public Factory(Func<AppDbContext> make) { _make = make; }
            public AppDbContext CreateDbContext() => _make();
        }
    }
}
