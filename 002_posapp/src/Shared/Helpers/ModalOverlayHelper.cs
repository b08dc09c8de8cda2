/*
 * Blurs the window behind a modal dialog and can dim it with a dark layer, then undoes both when
 * the dialog closes. EnableModalBlur only attaches Loaded and Closed handlers, which share the
 * owner, its previous effect and the overlay through captured locals. It must therefore run before
 * ShowDialog, which is the order ShowDialogWithBlur follows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace pos_app.Shared.Helpers
{
    /// <summary>
    /// مساعد موحّد: عند فتح الدياليوج تُضبّب نافذة الـ owner (أو النافذة الرئيسية)،
    /// و(اختيارياً) تُضاف طبقةٌ داكنةٌ شفيفةٌ فوق جذرها، ويُعاد كل شيء عند الإغلاق.
    /// </summary>
    public static class ModalOverlayHelper
    {
        public static bool? ShowDialogWithBlur(Window dialog, Window? owner = null)
        {
            // The owner is set before the handlers run, so Loaded uses it instead of falling back
            // to the main window.
            if (owner != null) dialog.Owner = owner;
            EnableModalBlur(dialog);
            return dialog.ShowDialog();
        }

        public static void EnableModalBlur(this Window dialog, bool addOverlay = true)
        {
            Effect? prevEffect = null;
            Grid? overlay = null;
            Panel? root = null;
            Window? owner = null;

            dialog.Loaded += (s, e) =>
            {
                owner = dialog.Owner ?? Application.Current?.MainWindow;
                // With no owner, the dialog itself as owner, or a hidden owner, nothing changes,
                // and the null owner also makes Closed skip restoring.
                if (owner == null || ReferenceEquals(owner, dialog) || !owner.IsVisible)
                {
                    owner = null;
                    return;
                }

                prevEffect = owner.Effect;
                // When no blur is created, the previous effect is assigned back, so the owner
                // keeps its look.
                owner.Effect = CreateOwnerBlur() ?? prevEffect;

                if (addOverlay)
                {
                    // الطبقة تُضاف إلى جذر محتوى الـ owner إن كان لوحةً، فوق كل عناصره
                    if (owner.Content is Panel p)
                    {
                        root = p;
                        overlay = new Grid
                        {
                            Background = new SolidColorBrush(Color.FromArgb(0x8C, 0x00, 0x00, 0x00)),
                            IsHitTestVisible = false
                        };
                        // Spanning int.MaxValue rows and columns covers every cell when the root
                        // is a Grid. The high z-index draws the overlay above its siblings, and
                        // turning off hit testing keeps it from taking input.
                        Grid.SetRowSpan(overlay, int.MaxValue);
                        Grid.SetColumnSpan(overlay, int.MaxValue);
                        Panel.SetZIndex(overlay, 10_000);
                        p.Children.Add(overlay);
                    }
                }
            };

            dialog.Closed += (s, e) =>
            {
                if (owner != null)
                    owner.Effect = prevEffect;
                if (overlay != null && root != null)
                    root.Children.Remove(overlay);
            };
        }

        // في الوضع الاقتصادي لا تمويه خلفيّ
        internal static Effect? CreateOwnerBlur()
            => GraphicsMode.IsLow ? null : new BlurEffect { Radius = 6, KernelType = KernelType.Gaussian };
    }
}
