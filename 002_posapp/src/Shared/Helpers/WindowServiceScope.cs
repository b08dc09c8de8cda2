/*
 * For creates a child scope from App.ServiceProvider and disposes it when the window raises
 * Closed. Scoped services resolved through the returned provider, such as a database context,
 * therefore live as long as that window. Each call creates a separate scope, so two calls on one
 * window resolve separate scoped instances, and both are disposed at close.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace pos_app.Shared.Helpers
{
    /// <summary>
    /// نَطاق (Scope) خَدَمات مُخَصَّص لِكُل نافِذة، لِمَنع بَقاء الخَدَمات (مِثل DbContext)
    /// في الذاكِرة طيلة عُمر البَرنامَج.
    ///
    /// كُل نافِذة تَأخذ خَدَماتها من <see cref="For"/> فَيُنشأ <b>نَطاق فَرعي</b>
    /// (CreateScope) حَصري بِعُمر تِلك النافِذة.
    ///
    /// الاستِخدام في نافِذة WPF:
    /// <code>var services = WindowServiceScope.For(this);
    ///  var db = services.GetRequiredService&lt;PosContext&gt;();
    ///  var vm = services.GetRequiredService&lt;FooViewModel&gt;();</code>
    /// يُتخلَّص من النَّطاق وخَدَماته عند <c>Closed</c>.
    /// </summary>
    public static class WindowServiceScope
    {
        /// <summary>
        /// يُسجِّل مع النافِذة نَطاقاً فَرعيّاً مُخَصَّصاً ويُعيد مُزوِّد خَدَماته. النَّطاق يَنتهي
        /// عِندما تُغلَق النافِذة. استِدعاء مُتكرِّر على نافِذة واحِدة يُنشئ نَطاقاً جَديداً في كُل مَرَّة.
        /// </summary>
        public static IServiceProvider For(Window window)
        {
            // The caller receives the new scope's provider. Anything resolved from it must not be
            // used after the window closes, because the scope is disposed then.
            var scope = App.ServiceProvider.CreateScope();
            // Disposal is tied to Closed, which fires after closing has completed, so code running
            // during Closing can still use the services.
            window.Closed += (_, _) => scope.Dispose();
            return scope.ServiceProvider;
        }
    }
}
