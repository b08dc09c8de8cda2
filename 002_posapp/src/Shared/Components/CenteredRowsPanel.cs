using System;
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Shared.Components;

/// <summary>
/// Wrapping panel that centres each row of tiles independently, so the last row
/// (the remainder) sits in the middle of the pad instead of hugging the edge.
/// </summary>
/// <remarks>
/// WrapPanel packs every row from the left; there is no setting that centres an
/// uneven remainder. Grid columns would centre rows, but they share one width
/// across the whole pad, which leaves equal gaps around, not between.
///
/// A custom panel owns the arrange step, so it can put each row wherever it likes.
/// Every child gets the same <see cref="ItemWidth"/>.
/// </remarks>
public sealed class CenteredRowsPanel : Panel
{
    public static readonly DependencyProperty ItemWidthProperty =
        DependencyProperty.Register(nameof(ItemWidth), typeof(double), typeof(CenteredRowsPanel),
            new FrameworkPropertyMetadata(168.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty MaxColumnsProperty =
        DependencyProperty.Register(nameof(MaxColumns), typeof(int), typeof(CenteredRowsPanel),
            new FrameworkPropertyMetadata(5, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double ItemWidth
    {
        get => (double)GetValue(ItemWidthProperty);
        set => SetValue(ItemWidthProperty, value);
    }

    public int MaxColumns
    {
        get => (int)GetValue(MaxColumnsProperty);
        set => SetValue(MaxColumnsProperty, value);
    }

    private double _rowHeight;

    protected override Size MeasureOverride(Size availableSize)
    {
        // Give every child an unconstrained height but the fixed column width, and
        // take the tallest as the row height.
        var childConstraint = new Size(ItemWidth, double.PositiveInfinity);
        double rowHeight = 0;
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(childConstraint);
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
        }
        _rowHeight = rowHeight;

        int count = InternalChildren.Count;
        int columns = Math.Max(1, MaxColumns);
        int rows = (count + columns - 1) / columns;
        return new Size(
            double.IsInfinity(availableSize.Width) ? Math.Min(count, columns) * ItemWidth
                                                   : availableSize.Width,
            rows * rowHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        int count = InternalChildren.Count;
        int columns = Math.Max(1, MaxColumns);

        for (int i = 0; i < count; i++)
        {
            int row = i / columns;
            int colsInRow = Math.Min(columns, count - row * columns);

            // Centre the partial row rather than the whole pad.
            double x = (finalSize.Width - colsInRow * ItemWidth) / 2.0;
            InternalChildren[i].Arrange(
                new Rect(x + (i % columns) * ItemWidth, row * _rowHeight, ItemWidth, _rowHeight));
        }
        return finalSize;
    }
}
