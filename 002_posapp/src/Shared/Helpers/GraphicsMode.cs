/*
 * Decides once per process whether the UI runs in light graphics mode. It checks a mode file
 * beside the app first, then the WPF rendering tier and the remote-session flag. IsLow caches the
 * result and Override bypasses it. StripContainerShadows reads IsLow and removes shared shadow
 * effects from an element tree.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Shared.Helpers;

/// <summary>
/// قرار وضع الرسوميات: كامل | خفيف — لا وسطاً.
/// </summary>
public static class GraphicsMode
{
    private static bool? _isLow;
    internal static bool? Override { get; set; }    // وضع صريح يغلب القرار التلقائي

    public static bool IsLow
    {
        get
        {
            if (Override.HasValue)
            {
                return Override.Value;
            }
            // Override is read on every call, so setting or clearing it takes effect at once and
            // leaves the cached decision alone.
            return _isLow ??= Decide();
        }
    }

    /// <summary>سبب القرار الأخير، للسجل.</summary>
    public static string Reason { get; private set; } = "";

    private static bool Decide()
    {
        // ملف واحد يفرض الوضع بذاته: APP_DIR\graphics.mode = low|full.
        try
        {
            var file = Path.Combine(AppContext.BaseDirectory, "graphics.mode");
            if (File.Exists(file))
            {
                // The file decides outright only if it holds low or full, in any case and with
                // whitespace allowed; other content or a read error falls through to detection.
                var mode = File.ReadAllText(file).Trim().ToLowerInvariant();
                if (mode is "low" or "full")
                {
        Reason = $"ملف graphics.mode = {mode}";
                    Log(mode == "low");
                    return mode == "low";
                }
            }
        }
        catch { }
        int tier = -1;
        var remote = false;
        // The tier sits in the high word: 0x00010000 shifts to 1, which means light. A failed
        // query leaves -1, which gives full mode outside a remote session.
        try { tier = RenderCapability.Tier >> 16; } catch { }
        try { remote = SystemParameters.IsRemoteSession; } catch { }
        // Tier أقل من 2 = رسم برمجيّ أو تسريع جزئيّ؛ الجلسة البعيدة خفيفة دائماً.
        bool low = tier is >= 0 and < 2 || remote;
        Reason = $"Tier {tier} · RDP {(remote ? "نعم" : "لا")}";
        Log(low);
        return low;
    }

    private static void Log(bool low)
    {
        try
        {
            AppLog.Info("Graphics", "وضع الرسوميات: " + (low ? "خفيف (بلا ضبابية ولا ظلال حاويات)" : "كامل")
                + " — " + Reason);
        }
        catch { }
    }

    internal static readonly string[] ContainerShadowKeys = { "ShadowSmall", "ShadowMedium", "ShadowLarge" };

    /// <summary>
    /// يزيل ظلال الحاويات من الشجرة المنطقيّة في الوضع الخفيف، ويُرجع عدد ما أُزيل.
    /// </summary>
    public static int StripContainerShadows(DependencyObject root)
    {
        if (!IsLow || Application.Current is not { } app)
        {
            return 0;
        }
        // Only keys that resolve to an Effect count. An element matches only when its Effect is
        // that same instance, so locally defined shadows stay.
        var shadows = ContainerShadowKeys.Select(k => app.TryFindResource(k))
            .OfType<System.Windows.Media.Effects.Effect>().ToHashSet();
        int count = 0;
        var stack = new System.Collections.Generic.Stack<object>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            object o = stack.Pop();
            if (o is UIElement ue && ue.Effect is { } e && shadows.Contains(e))
            {
                ue.Effect = null;
                count++;
            }
            if (o is DependencyObject d)
            {
                // Logical children can be plain objects such as strings; only DependencyObjects
                // are searched further, and template parts outside the logical tree are not
                // reached.
                foreach (var child in LogicalTreeHelper.GetChildren(d).Cast<object>())
                {
                    if (child is not null)
                    {
                        stack.Push(child);
                    }
                }
            }
        }
        return count;
    }
}
