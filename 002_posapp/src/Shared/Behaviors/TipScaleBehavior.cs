/*
 * Enlarges a ToolTip by the zoom its target is drawn at. Setting FollowTarget hooks Opened, and
 * each opening calls Apply, which reads ScaleOf for the PlacementTarget and sets a uniform
 * LayoutTransform. Because ScaleOf never returns below 1, a tooltip is never shrunk.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace pos_app.Shared.Behaviors;

/// <summary>
/// Scales a ToolTip to follow the zoom of the element it belongs to. The
/// transform is set on the ToolTip's <c>LayoutTransform</c> and refreshed each
/// time the ToolTip opens, from the total scale between its placement target
/// and the target's root visual.
///
/// Attach to the <c>ToolTip</c> itself:
/// <code>
/// &lt;ToolTip Content="…" local:TipScaleBehavior.FollowTarget="True"/&gt;
/// </code>
/// </summary>
public static class TipScaleBehavior
{
    public static readonly DependencyProperty FollowTargetProperty =
        DependencyProperty.RegisterAttached(
            "FollowTarget",
            typeof(bool),
            typeof(TipScaleBehavior),
            new PropertyMetadata(false, OnFollowTargetChanged));

    public static bool GetFollowTarget(DependencyObject obj) => (bool)obj.GetValue(FollowTargetProperty);
    public static void SetFollowTarget(DependencyObject obj, bool value) => obj.SetValue(FollowTargetProperty, value);

    /// <summary>
    /// Ceiling on the tooltip scale.
    /// </summary>
    public const double MaxScale = 1.8;

    private static void OnFollowTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ToolTip tip) return;
        // Unhooking first keeps a second true from adding the handler twice, and lets false remove
        // it.
        tip.Opened -= OnOpened;
        if ((bool)e.NewValue)
            tip.Opened += OnOpened;
    }

    private static void OnOpened(object sender, RoutedEventArgs e)
    {
        if (sender is ToolTip tip) Apply(tip);
    }

    /// <summary>
    /// Sets the tooltip's own transform from its target's current zoom scale.
    /// </summary>
    public static void Apply(ToolTip tip)
    {
        double scale = ScaleOf(tip.PlacementTarget);
        // Scales within 0.0001 of 1 get the shared Identity transform instead of a new
        // ScaleTransform.
        tip.LayoutTransform = scale <= 1.0001d ? Transform.Identity : new ScaleTransform(scale, scale);
    }

    /// <summary>
    /// Total scale between an element and its root visual, measured by
    /// transforming a horizontal segment. Returns 1 when the element is missing,
    /// not rendered, or the scale can't be computed; otherwise clamps the
    /// result between 1 and <see cref="MaxScale"/>.
    /// </summary>
    public static double ScaleOf(UIElement target)
    {
        // A null target or one that isn't shown in a presentation source has no root, so the scale
        // falls back to 1.
        Visual? root = target is null ? null : PresentationSource.FromVisual(target)?.RootVisual;
        if (root is null) return 1d;

        try
        {
            GeneralTransform transform = target.TransformToAncestor(root);
            Point origin = transform.Transform(new Point(0, 0));
            Point across = transform.Transform(new Point(100, 0));
            // Example: at 1.25 zoom (0,0) maps to (0,0) and (100,0) to (125,0), giving 125 / 100 =
            // 1.25; a scale of 2.5 is clamped to 1.8, and a 90° rotation gives about 0, which is
            // raised to 1.
            double scale = Math.Abs(across.X - origin.X) / 100d;
            return double.IsFinite(scale) ? Math.Clamp(scale, 1d, MaxScale) : 1d;
        }
        catch (InvalidOperationException)
        {
            return 1d;
        }
    }
}
