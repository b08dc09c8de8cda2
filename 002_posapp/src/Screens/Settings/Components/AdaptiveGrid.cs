/*
 * Lays out visible children in equal-width columns. The number of columns follows the available
 * width, the minimum column width and the gap, and is capped by MaxColumns. MeasureOverride and
 * ArrangeOverride both get the column count from ColumnsFor and the width from ColumnWidth, so the
 * two passes agree. ArrangeOverride places each child using the DesiredSize from the measure pass.
 * Each row is as tall as its tallest child. Collapsed children take no cell.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Settings.Components
{
    /// <summary>
    /// صاندوق متجاوب يرتّب بطاقاته في أعمدة تتكيّف مع العرض المتاح.
    /// أعرض نافذة يضع المزيد من الأعمدة في الصف الواحد، وأضيق نافذة
    /// تجمعها في عمود واحد تلقائياً. يحل بديل WrapPanel الذي يحشر كل
    /// عنصر عند حدٍّ ثابت للعرض بصرف النظر عن عرض الشاشة.
    /// </summary>
    public class AdaptiveGrid : Panel
    {
        /// <summary>
        /// AffectsMeasure on all three properties means changing any of them re-runs measure, and
        /// arrange after it.
        /// </summary>
        public static readonly DependencyProperty MinColumnWidthProperty =
            DependencyProperty.Register(nameof(MinColumnWidth), typeof(double),
                typeof(AdaptiveGrid), new FrameworkPropertyMetadata(330.0,
                    FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty MaxColumnsProperty =
            DependencyProperty.Register(nameof(MaxColumns), typeof(int),
                typeof(AdaptiveGrid), new FrameworkPropertyMetadata(2,
                    FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty GapProperty =
            DependencyProperty.Register(nameof(Gap), typeof(double),
                typeof(AdaptiveGrid), new FrameworkPropertyMetadata(14.0,
                    FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>أدنى عرض مقبول للعمود الواحد.</summary>
        public double MinColumnWidth
        {
            get => (double)GetValue(MinColumnWidthProperty);
            set => SetValue(MinColumnWidthProperty, value);
        }

        /// <summary>أقصى عدد أعمدة — بطاقات الإعدادات ثابتة الارتفاع، فزيادته عن اثنين تُفلطحها.</summary>
        public int MaxColumns
        {
            get => (int)GetValue(MaxColumnsProperty);
            set => SetValue(MaxColumnsProperty, value);
        }

        public double Gap
        {
            get => (double)GetValue(GapProperty);
            set => SetValue(GapProperty, value);
        }

        /// <summary>أعمدة يطيقها عرضٌ مُعطى — دالة نقية للاختبار.</summary>
        public int ColumnsFor(double width)
        {
            int max = Math.Max(1, MaxColumns);
            if (double.IsInfinity(width) || double.IsNaN(width)) return max;
            // Adding one Gap to the width lets n columns share n-1 gaps. With the defaults, 700
            // gives (700+14)/(330+14) = 2.07, floored to 2; 600 gives 614/344 = 1.78, which
            // becomes 1. The result is clamped to between 1 and max, and max is at least 1 even
            // when MaxColumns is 0 or negative.
            return Math.Clamp((int)Math.Floor((width + Gap) / (MinColumnWidth + Gap)), 1, max);
        }

        /// <summary>
        /// Unbounded width, as inside a horizontally scrolling parent, falls back to
        /// MinColumnWidth. Otherwise the width left after the gaps is split evenly: 700 with 2
        /// columns gives (700-14)/2 = 343. Max(0) stops the result going negative when the gaps
        /// exceed the width.
        /// </summary>
        private double ColumnWidth(double width, int columns) =>
            double.IsInfinity(width)
                ? MinColumnWidth
                : Math.Max(0, (width - Gap * (columns - 1)) / columns);

        protected override Size MeasureOverride(Size availableSize)
        {
            int columns = ColumnsFor(availableSize.Width);
            double columnWidth = ColumnWidth(availableSize.Width, columns);
            double height = 0, rowHeight = 0;
            int inRow = 0;
            foreach (UIElement child in InternalChildren)
            {
                // A collapsed child takes no cell, so the cards after it move up into its place.
                if (child.Visibility == Visibility.Collapsed) continue;
                child.Measure(new Size(columnWidth, double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
                // When a row fills, its tallest child is added to the total height. Gap is applied
                // only between columns, never between rows.
                if (++inRow == columns) { height += rowHeight; rowHeight = 0; inRow = 0; }
            }
            // Adds the last row even when it is only partly filled.
            height += rowHeight;
            // Under unbounded width the panel reports the natural width of its columns; otherwise
            // it claims the whole available width.
            double width = double.IsInfinity(availableSize.Width)
                ? columnWidth * columns + Gap * (columns - 1)
                : availableSize.Width;
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            int columns = ColumnsFor(finalSize.Width);
            double columnWidth = ColumnWidth(finalSize.Width, columns);
            double y = 0, rowHeight = 0;
            int inRow = 0;
            var row = new System.Collections.Generic.List<UIElement>(columns);

            // Places cell i at x = i * (columnWidth + Gap) with the child's own desired height,
            // moves y down by the row's tallest height, then resets the row state.
            void Flush()
            {
                for (int i = 0; i < row.Count; i++)
                    row[i].Arrange(new Rect(i * (columnWidth + Gap), y,
                        columnWidth, row[i].DesiredSize.Height));
                y += rowHeight;
                row.Clear();
                rowHeight = 0;
                inRow = 0;
            }

            foreach (UIElement child in InternalChildren)
            {
                if (child.Visibility == Visibility.Collapsed) continue;
                row.Add(child);
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
                if (++inRow == columns) Flush();
            }
            // Places the final row when the number of children is not a multiple of the column
            // count.
            if (row.Count > 0) Flush();
            return finalSize;
        }
    }
}
