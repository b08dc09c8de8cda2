/*
 * Supplies frozen WPF brushes for the header bar, keyed by role and state, from two theme
 * dictionaries built once when the type initializes. Get chooses the light or dark dictionary from
 * UseLight on each call. It tries the exact key, then the role's wildcard entry, and otherwise
 * returns a transparent brush. Build fills a dictionary through small local helpers for solid,
 * vertical, horizontal and radial brushes, adds the theme-specific entries, then adds entries
 * shared by both themes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace pos_app.Shared.Components
{
    /// <summary>
    /// لوحة ألوان شريط الهوية: فرشاة لكل مفتاح «الدور|الحالة» في الوضعين الداكن والفاتح،
    /// مع احتياط «الدور|*» حين لا توجد حالة مطابقة.
    /// </summary>
    public static class HeaderPalette
    {
        /// <summary>
        /// Read on every Get, so switching it affects only brushes fetched afterwards; brushes
        /// already handed out keep their colours.
        /// </summary>
        internal static bool UseLight;

        /// <summary>
        /// For example, Get("body", "unlit") has no exact entry and falls back to body|*, while
        /// Get("chipBg", "lit") finds neither chipBg|lit nor chipBg|* and returns Transparent.
        /// </summary>
        public static Brush Get(string role, string state)
        {
            var theme = UseLight ? Light : Dark;
            if (theme.TryGetValue(role + "|" + state, out var brush)) return brush;
            if (theme.TryGetValue(role + "|*", out brush)) return brush;
            return Brushes.Transparent;
        }

        static Dictionary<string, Brush> Build(bool dark)
        {
            // The ordinal comparer makes keys case-sensitive, so role and state must match the
            // spelling here exactly. The helpers assign through the indexer, so a repeated key
            // overwrites the earlier brush.
            var b = new Dictionary<string, Brush>(StringComparer.Ordinal);
            void S(string key, string color) => b[key] = Freeze(new SolidColorBrush(C(color)));
            // An angle of 90 runs the gradient vertically, from the top colour down to the bottom
            // colour.
            void V(string key, string top, string bottom) => b[key] = Freeze(new LinearGradientBrush(C(top), C(bottom), 90));
            // Horizontal left-to-right brush that is symmetric: the edge colour sits at both ends
            // and the mid colour at the centre.
            void H(string key, string edge, string mid) => b[key] = Freeze(new LinearGradientBrush(
                new GradientStopCollection {
                    new GradientStop(C(edge), 0.0), new GradientStop(C(mid), 0.5), new GradientStop(C(edge), 1.0) },
                new System.Windows.Point(0, 0), new System.Windows.Point(1, 0)));
            // A radial fade to the same colour at zero alpha. For #70FBBF24, Substring(3) drops
            // the # and the two alpha digits, giving #00FBBF24, so the input must carry an alpha
            // pair after the #.
            void Glow(string key, string color) => b[key] = Freeze(new RadialGradientBrush(C(color), C("#00" + color.Substring(3))));

            if (dark)
            {
                // قاع الشريط
                S("bg|*", "#1A1A2E");
                // Eight-digit values are #AARRGGBB, so #99FFFFFF is white at partial opacity.
                S("text|*", "#FFFFFF");
                S("textDim|*", "#99FFFFFF");
                // سطر التاريخ
                S("date|*", "#A8C5C7");
                // الزمن كأنه زجاج عائم
                V("glass|*", "#22FFFFFF", "#11FFFFFF");
                S("glassBorder|*", "#3FFFFFFF");
                S("separator|*", "#4DFFFFFF");
                S("logoutBg|*", "#26FFFFFF");
                S("body|lit", "#FFFFFF"); S("body|*", "#8E96A8");
                S("rays|lit", "#F59E0B"); S("rays|*", "#6B7385");
                // halo|* has alpha 00 and is fully transparent, so the glow is visible only in the
                // lit state.
                Glow("halo|lit", "#70FBBF24"); S("halo|*", "#00" + "000000");
                S("name|lit", "#FFFFFF"); S("name|*", "#B4BAC6");
                S("accentText|lit", "#F59E0B"); S("accentText|*", "#8E96A8");
                S("accent|lit", "#F59E0B"); S("accent|*", "#9AA3B5");
                S("onAccent|*", "#1F2937");
                // lit, unlit and alert each have their own entry here, with no state|* fallback,
                // so any other state resolves to Transparent.
                S("state|lit", "#FCD34D"); S("state|unlit", "#B4BAC6"); S("state|alert", "#FCA5A5");
                H("pillBorder|lit", "#80F59E0B", "#F59E0B");
                H("pillBorder|*", "#5594A3B8", "#94A3B8");
                H("line|lit", "#00F59E0B", "#F59E0B");
                H("line|unlit", "#0094A3B8", "#94A3B8");
                H("line|alert", "#00EF4444", "#EF4444");
                // شارة الرخصة
                S("chipBg|trial", "#1FFFFFFF"); S("chipBorder|trial", "#40FFFFFF"); S("chipText|trial", "#E5E7EB"); S("chipIcon|trial", "#CBD5E1");
                S("chipBg|warn", "#33F59E0B"); S("chipBorder|warn", "#B3F59E0B"); S("chipText|warn", "#FDE68A"); S("chipIcon|warn", "#FBBF24");
                S("chipBg|locked", "#40EF4444"); S("chipBorder|locked", "#CCF87171"); S("chipText|locked", "#FEE2E2"); S("chipIcon|locked", "#FCA5A5");
                // locked overrides the action colours, and every other state falls back to
                // actionBg|* and actionText|*.
                S("actionBg|locked", "#EF4444"); S("actionText|locked", "#FFFFFF");
                S("actionBg|*", "#F59E0B"); S("actionText|*", "#1F2937");
                // شارة المسار
                S("routeBg|local", "#1F22C55E"); S("routeBorder|local", "#5522C55E"); S("routeDot|local", "#22C55E"); S("routeText|local", "#FFFFFF");
                S("routeBg|vpn", "#2EF59E0B"); S("routeBorder|vpn", "#99F59E0B"); S("routeDot|vpn", "#F59E0B"); S("routeText|vpn", "#FDE68A");
                S("routeBg|down", "#40EF4444"); S("routeBorder|down", "#CCF87171"); S("routeDot|down", "#F87171"); S("routeText|down", "#FEE2E2");
            }
            else
            {
                S("bg|*", "#FFFFFF");
                S("text|*", "#1A1A2E");
                S("textDim|*", "#6B7280");
                S("date|*", "#64748B");
                V("glass|*", "#F8FAFC", "#F1F5F9");
                S("glassBorder|*", "#E2E8F0");
                S("separator|*", "#E2E8F0");
                S("logoutBg|*", "#E2E8F0");
                S("body|lit", "#1A1A2E"); S("body|*", "#A3AAB8");
                S("rays|lit", "#F59E0B"); S("rays|*", "#CBD5E1");
                Glow("halo|lit", "#55FBBF24"); S("halo|*", "#00" + "000000");
                S("name|lit", "#1A1A2E"); S("name|*", "#9CA3AF");
                S("accentText|lit", "#D97706"); S("accentText|*", "#A3AAB8");
                S("accent|lit", "#F59E0B"); S("accent|*", "#B8C0CC");
                S("onAccent|*", "#1F2937");
                S("state|lit", "#B45309"); S("state|unlit", "#6B7280"); S("state|alert", "#DC2626");
                H("pillBorder|lit", "#80F59E0B", "#F59E0B");
                H("pillBorder|*", "#55CBD5E1", "#94A3B8");
                H("line|lit", "#00F59E0B", "#F59E0B");
                H("line|unlit", "#0094A3B8", "#94A3B8");
                H("line|alert", "#00EF4444", "#EF4444");
                S("chipBg|trial", "#F1F5F9"); S("chipBorder|trial", "#CBD5E1"); S("chipText|trial", "#334155"); S("chipIcon|trial", "#64748B");
                S("chipBg|warn", "#FEF3C7"); S("chipBorder|warn", "#F59E0B"); S("chipText|warn", "#92400E"); S("chipIcon|warn", "#D97706");
                S("chipBg|locked", "#FEE2E2"); S("chipBorder|locked", "#F87171"); S("chipText|locked", "#991B1B"); S("chipIcon|locked", "#DC2626");
                S("actionBg|locked", "#DC2626"); S("actionText|locked", "#FFFFFF");
                S("actionBg|*", "#F59E0B"); S("actionText|*", "#1F2937");
                S("routeBg|local", "#DCFCE7"); S("routeBorder|local", "#86EFAC"); S("routeDot|local", "#16A34A"); S("routeText|local", "#166534");
                S("routeBg|vpn", "#FEF3C7"); S("routeBorder|vpn", "#FCD34D"); S("routeDot|vpn", "#D97706"); S("routeText|vpn", "#92400E");
                S("routeBg|down", "#FEE2E2"); S("routeBorder|down", "#F87171"); S("routeDot|down", "#DC2626"); S("routeText|down", "#991B1B");
            }

            // طابع مشترك في الوضعين
            V("seal|*", "#FDE68A", "#F59E0B");

            // شارة التحديث في الوضعين
            S("updateBg|*", "#F59E0B");
            S("updateBorder|*", "#FBBF24");
            S("updateText|*", "#1F2937");

            return b;
        }

        /// <summary>
        /// ColorConverter parses the #RRGGBB and #AARRGGBB forms used here; a malformed string
        /// would throw while the static dictionaries are being built.
        /// </summary>
        static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);
        /// <summary>
        /// A frozen brush is read-only and usable from any thread, which is why one shared instance
        /// can be returned for every Get.
        /// </summary>
        static Brush Freeze(Brush b) { b.Freeze(); return b; }

        /// <summary>
        /// Both themes are built up front, so switching UseLight costs only a choice between two
        /// existing dictionaries.
        /// </summary>
        static readonly Dictionary<string, Brush> Dark = Build(true);
        static readonly Dictionary<string, Brush> Light = Build(false);
    }
}
