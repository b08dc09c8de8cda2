/*
 * Builds the WPF elements that make up a thermal-paper receipt, from the shop header through
 * titled bands, label/value lines, item lines and the total block to the footer. Every public
 * builder returns a fresh element, and most first check ThermalPaper.IsNarrow. On narrow paper,
 * NaturalWidth measures the pieces against ThermalPaper.ContentWidth, and the layout stays on one
 * line when they fit or moves to a wrapped or stacked form when they do not. Header alone reads
 * data, taking company settings from the database through its own dependency-injection scope.
 * Paper values are read when each element is built, so a later change of paper affects only
 * elements built after it.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;

namespace pos_app.Shared.Helpers.Printing.Theme
{
    /// <summary>
    /// Stateless builder; the only member it keeps is the NarrowGap constant, and everything else
    /// comes from ThermalPaper and InvoiceTheme at call time.
    /// </summary>
    public static class ThermalComponents
    {
        /// <summary>
        /// Spacing added between two measured widths when deciding whether a narrow-paper pair fits
        /// on one line, as in NarrowInfoLine and NarrowProductLine.
        /// </summary>
        private const double NarrowGap = 6;

        /// <summary>
        /// Read through on every access, so it always reflects the current ThermalPaper setting.
        /// </summary>
        public static double Width => ThermalPaper.Width;

        /// <summary>
        /// A new Thickness on each access, with the start side from MarginStart, the end side from
        /// MarginHorizontal and a fixed 6 above and below.
        /// </summary>
        public static Thickness ContentMargin =>
            new(ThermalPaper.MarginStart, 6, ThermalPaper.MarginHorizontal, 6);

        /// <summary>
        /// Centred stack of the optional logo, the company name, then address and phones when they
        /// are present.
        /// </summary>
        public static UIElement Header()
        {
            pos_app.Models.CompanySettings? settings = null;
            try
            {
                // The scope and its context live only for this one read, and any failure here (no
                // provider, no database, an error on the query) leaves settings null so the header
                // still prints.
                using var scope = App.ServiceProvider.CreateScope();
                var context = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                // Only the first settings row is used, and an empty table gives null.
                settings = context.CompanySettings.FirstOrDefault();
            }
            catch
            {
                // Print without company branding when settings are unavailable.
            }

            var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

            // The pattern rejects both a null and an empty logo, and the fixed 60×60 box with
            // Uniform stretch keeps the picture's aspect ratio inside it.
            if (settings?.Logo is { Length: > 0 })
            {
                var logo = new Image
                {
                    Source = ByteArrayToImage(settings.Logo),
                    Width = 60,
                    Height = 60,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                panel.Children.Add(logo);
            }

            // The fixed fallback name is used only when settings or CompanyName is null; an empty
            // name is printed as it stands.
            panel.Children.Add(Line(settings?.CompanyName ?? "منظومة المنارة", 13, FontWeights.Bold, InvoiceTheme.Colors.TextPrimary, TextAlignment.Center));

            if (!string.IsNullOrWhiteSpace(settings?.Address))
            {
                panel.Children.Add(InvoiceTheme.Text(settings.Address!, 9, color: InvoiceTheme.Colors.TextSecondary, align: TextAlignment.Center, wrap: false));
            }

            if (!string.IsNullOrWhiteSpace(settings?.Phones))
            {
                // Goes through Line, so narrow paper gets the non-single-line text block while
                // wide paper gets TextSingle.
                panel.Children.Add(Line("📞 " + settings.Phones, 9, color: InvoiceTheme.Colors.TextSecondary, align: TextAlignment.Center));
            }

            return panel;
        }

        /// <summary>
        /// Brand and any value not listed map to BrandPrimary, and the same accent colours both the
        /// rules and the title text.
        /// </summary>
        public static UIElement Title(string title, InvoiceComponents.DocColor color = InvoiceComponents.DocColor.Brand)
        {
            Color accent = color switch
            {
                InvoiceComponents.DocColor.Success => InvoiceTheme.Colors.Success,
                InvoiceComponents.DocColor.Danger => InvoiceTheme.Colors.Danger,
                InvoiceComponents.DocColor.Warning => InvoiceTheme.Colors.Warning,
                _ => InvoiceTheme.Colors.BrandPrimary
            };

            // Top and bottom rules only, with no side borders, so the band spans the paper width.
            var band = new Border
            {
                BorderBrush = new SolidColorBrush(accent),
                BorderThickness = new Thickness(0, 1.5, 0, 1.5),
                Padding = new Thickness(0, 4, 0, 4),
                Margin = new Thickness(0, 6, 0, 6),
                Child = Line(title, 14, FontWeights.Bold, accent, TextAlignment.Center)
            };

            return band;
        }

        /// <summary>
        /// Narrow paper is handed to NarrowInfoLine in full, and the grid below is used only on
        /// wide paper.
        /// </summary>
        public static UIElement InfoLine(string label, string value, FontWeight? valueWeight = null, bool wrapValue = false, bool highlight = false)
        {
            // A highlighted line prints its value bold.
            if (highlight) valueWeight ??= FontWeights.Bold;
            if (ThermalPaper.IsNarrow)
            {
                return NarrowInfoLine(label, value, valueWeight);
            }

            // Because the grid flows right to left, column 0 (the label, sized to its content)
            // sits at the right edge and the value takes all the remaining width.
            var grid = new Grid { Margin = new Thickness(0, 1, 0, 1), FlowDirection = FlowDirection.RightToLeft };

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var labelBlock = InvoiceTheme.TextSingle(label + ":", 10, FontWeights.SemiBold, InvoiceTheme.Colors.TextSecondary, TextAlignment.Right);
            Grid.SetColumn(labelBlock, 0);

            // wrapValue switches the value from TextSingle to Text; the weight defaults to Normal
            // in either case.
            var valueBlock = wrapValue
                ? InvoiceTheme.Text(value, 10, valueWeight ?? FontWeights.Normal, InvoiceTheme.Colors.TextPrimary, TextAlignment.Left, wrap: true)
                : InvoiceTheme.TextSingle(value, 10, valueWeight ?? FontWeights.Normal, InvoiceTheme.Colors.TextPrimary, TextAlignment.Left);
            Grid.SetColumn(valueBlock, 1);

            grid.Children.Add(labelBlock);
            grid.Children.Add(valueBlock);

            return grid;
        }

        /// <summary>
        /// The packaging tag is worked out first so the narrow path, which skips FullNameRow, still
        /// shows it under the name.
        /// </summary>
        public static UIElement ProductLine(int index, string name, double qty, decimal unitPrice, decimal total, string? packaging = null)
        {
            var tag = PackagingTag(packaging);

            if (ThermalPaper.IsNarrow)
            {
                return NarrowProductLine(index, name, qty, unitPrice, total, tag);
            }

            var panel = new StackPanel { Margin = new Thickness(0, 2, 0, 2), FlowDirection = FlowDirection.RightToLeft };
            panel.Children.Add(FullNameRow(index, name, tag));

            // LeftToRight overrides the panel's right-to-left flow, so column 0 with the total is
            // at the left and the quantity × price detail is at the right, each half taking equal
            // width.
            var grid = new Grid { FlowDirection = FlowDirection.LeftToRight };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var total0 = InvoiceTheme.TextSingle(InvoiceTheme.Money(total), 10, FontWeights.Bold, InvoiceTheme.Colors.TextPrimary, TextAlignment.Left);
            Grid.SetColumn(total0, 0);
            grid.Children.Add(total0);

            var detail = InvoiceTheme.TextSingle(InvoiceTheme.QtySmart(qty) + " × " + InvoiceTheme.Money(unitPrice), 9, color: InvoiceTheme.Colors.TextMuted, align: TextAlignment.Right);
            Grid.SetColumn(detail, 1);
            grid.Children.Add(detail);

            panel.Children.Add(grid);
            return panel;
        }

        /// <summary>
        /// The item's number and name on a single line when they fit together with the
        /// packaging tag; otherwise the wrapped layout is used.
        /// </summary>
        private static UIElement FullNameRow(int index, string name, string? tag)
        {
            // Example: index 3 gives a prefix of the formatted 3 followed by ". ", and the bold
            // width of that prefix is counted separately from the name.
            var prefix = InvoiceTheme.Int(index) + ". ";
            // The 4 matches the tag block's left margin set below, so the measurement covers the
            // space the tag really takes.
            var tagWidth = tag == null ? 0 : 4 + NaturalWidth(tag, 9);
            // The extra 1 is slack, so a row that only just fits is still sent to the wrapped
            // layout rather than risking a clipped last glyph.
            var oneLine = NaturalWidth(prefix, 10, FontWeights.Bold)
                + NaturalWidth(name, 10, FontWeights.SemiBold)
                + tagWidth + 1;
            // Only a strictly larger width switches layout, so a sum equal to ContentWidth still
            // prints on one line.
            if (oneLine > ThermalPaper.ContentWidth)
            {
                return WrappedNameRow(index, name, tag);
            }

            // Children are added number, name, tag, and in right-to-left flow that puts the number
            // at the right edge with the tag last on the left.
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                FlowDirection = FlowDirection.RightToLeft,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            row.Children.Add(InvoiceTheme.TextSingle(prefix, 10, FontWeights.Bold, InvoiceTheme.Colors.TextSecondary, TextAlignment.Right));
            row.Children.Add(InvoiceTheme.Text(name, 10, FontWeights.SemiBold, InvoiceTheme.Colors.TextPrimary, TextAlignment.Right, wrap: false));
            if (tag != null)
            {
                var tagBlock = InvoiceTheme.TextSingle(tag, 9, color: InvoiceTheme.Colors.TextMuted, align: TextAlignment.Right);
                tagBlock.Margin = new Thickness(4, 0, 0, 0);
                tagBlock.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(tagBlock);
            }

            return row;
        }

        public static string? PackagingTag(string? packaging)
        {
            // NumberStyles.Integer accepts surrounding spaces and a sign, but null, non-numeric
            // text, 1, zero and negative counts all give null, so single pieces carry no tag; "12"
            // yields the fixed word followed by 12 formatted through InvoiceTheme.Int.
            if (!int.TryParse(packaging, NumberStyles.Integer, InvoiceTheme.NumberCulture, out int packets) || packets <= 1)
            {
                return null;
            }

            return "تعبئة " + InvoiceTheme.Int(packets);
        }

        public static UIElement PackagedItemsHeader()
        {
            // On narrow paper the packaging travels with the item name, so no header is printed.
            if (ThermalPaper.IsNarrow)
            {
                // A collapsed element rather than null, so callers can add the result to a panel
                // unconditionally.
                return new Border { Visibility = Visibility.Collapsed };
            }

            // Sharing ColumnsGrid with PackagedItemLine is what keeps the four headings aligned
            // over their values.
            var grid = ColumnsGrid();

            AddCell(grid, 0, "الإجمالي", HorizontalAlignment.Left, InvoiceTheme.Colors.TextSecondary, FontWeights.Bold);
            AddCell(grid, 1, "السِّعر", HorizontalAlignment.Center, InvoiceTheme.Colors.TextSecondary, FontWeights.Bold);
            AddCell(grid, 2, "العَدَد", HorizontalAlignment.Center, InvoiceTheme.Colors.TextSecondary, FontWeights.Bold);
            AddCell(grid, 3, "التَّعبئة", HorizontalAlignment.Right, InvoiceTheme.Colors.TextSecondary, FontWeights.Bold);

            var header = new Border
            {
                BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderStrong),
                BorderThickness = new Thickness(0, 0, 0, 0.6),
                Padding = new Thickness(0, 0, 0, 2),
                Margin = new Thickness(0, 0, 0, 3),
                Child = grid
            };

            return header;
        }

        public static UIElement PackagedItemLine(int index, string name, string? packaging, double qty, decimal unitPrice, decimal total)
        {
            if (ThermalPaper.IsNarrow)
            {
                // On narrow paper, packaging reaches the line only through PackagingTag, so
                // non-numeric packaging text or a count of 1 is not shown there.
                return NarrowProductLine(index, name, qty, unitPrice, total, PackagingTag(packaging));
            }

            var panel = new StackPanel { Margin = new Thickness(0, 2, 0, 4), FlowDirection = FlowDirection.RightToLeft };
            // The tag is left off the name row here because packaging has its own column on wide
            // paper.
            panel.Children.Add(FullNameRow(index, name, null));

            var grid = ColumnsGrid();
            grid.Margin = new Thickness(0, 1, 0, 0);

            AddCell(grid, 0, InvoiceTheme.Money(total), HorizontalAlignment.Left, InvoiceTheme.Colors.TextPrimary, FontWeights.Bold, 10);
            AddCell(grid, 1, InvoiceTheme.Money(unitPrice), HorizontalAlignment.Center, InvoiceTheme.Colors.TextSecondary);
            AddCell(grid, 2, InvoiceTheme.QtySmart(qty), HorizontalAlignment.Center, InvoiceTheme.Colors.TextSecondary);
            // Blank or whitespace packaging shows the fixed fallback word; other text is passed
            // through InvoiceTheme.Truncate with 12 as the limit.
            AddCell(grid, 3, InvoiceTheme.Truncate(string.IsNullOrWhiteSpace(packaging) ? "قطعة" : packaging, 12), HorizontalAlignment.Right, InvoiceTheme.Colors.TextMuted);

            panel.Children.Add(grid);
            return panel;
        }

        private static Grid ColumnsGrid()
        {
            // LeftToRight keeps column 0 (total) at the left and column 3 (packaging) at the right
            // whatever the parent's flow direction.
            var grid = new Grid { FlowDirection = FlowDirection.LeftToRight };

            // The star weights add up to 5.6, so on a 280-wide content area the total column gets
            // 280 × 1.8 / 5.6 = 90 and the quantity column 45.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.8, GridUnitType.Star) }); // الإجمالي
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) }); // السعر
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star) }); // العدد
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) }); // التعبئة

            return grid;
        }

        private static void AddCell(Grid grid, int column, string text, HorizontalAlignment align, Color color, FontWeight? weight = null, double? fontSize = null)
        {
            // The text always aligns Right inside its block, and the cell position comes only from
            // HorizontalAlignment; with no size given the cell is set at 9.
            var block = InvoiceTheme.TextSingle(text, fontSize ?? 9, weight, color, TextAlignment.Right);
            block.HorizontalAlignment = align;
            Grid.SetColumn(block, column);
            grid.Children.Add(block);
        }

        public static UIElement TotalSection(decimal finalAmount, decimal? discount = null, string? amountInWords = null, InvoiceComponents.DocColor color = InvoiceComponents.DocColor.Success, string? finalLabel = null,
            string? totalLabel = null, string? title = null)
        {
            finalLabel ??= totalLabel ?? title;
            // Brand and any value not listed map to Success, unlike Title, where Brand maps to
            // BrandPrimary.
            Color accent = color switch
            {
                InvoiceComponents.DocColor.Danger => InvoiceTheme.Colors.Danger,
                InvoiceComponents.DocColor.Warning => InvoiceTheme.Colors.Warning,
                _ => InvoiceTheme.Colors.Success
            };

            var panel = new StackPanel();

            // A null, zero or negative discount prints no breakdown at all; otherwise finalAmount
            // is taken as already discounted, so final 90 with discount 10 shows 100 before the
            // discount.
            if (discount.HasValue && discount.Value > 0)
            {
                decimal beforeDiscount = finalAmount + discount.Value;
                panel.Children.Add(InfoLine("المجموع قبل الخصم", InvoiceTheme.Currency(beforeDiscount)));
                panel.Children.Add(InfoLine("الخصم", "− " + InvoiceTheme.Currency(discount.Value)));
            }

            // The grand total is the one figure that must never be cut: the label and the
            // number sit side by side on a single line, and on narrow paper the number is
            // fitted to the paper rather than trimmed.
            string label = finalLabel ?? "الإجمالي";
            string number = InvoiceTheme.Currency(finalAmount);
            bool narrow = ThermalPaper.IsNarrow;
            // Only narrow paper shrinks the number, from 14 down toward 9 in half-point steps
            // through FitSize; wide paper always uses 14.
            double numberSize = narrow ? FitSize(number, 14, ThermalPaper.ContentWidth, FontWeights.Bold, min: 9) : 14;
            // The 8 matches the spacer width added below, and the label and number are stacked
            // only on narrow paper when label, gap and the shrunken number together still exceed
            // the content width.
            bool stacked = narrow && NaturalWidth(label, 11, FontWeights.Bold) + 8 + NaturalWidth(number, numberSize, FontWeights.Bold) > ThermalPaper.ContentWidth;

            var row = new StackPanel
            {
                Orientation = stacked ? Orientation.Vertical : Orientation.Horizontal,
                FlowDirection = FlowDirection.RightToLeft,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 4)
            };

            var labelBlock = InvoiceTheme.TextSingle(label, 11, FontWeights.Bold, InvoiceTheme.Colors.TextPrimary, TextAlignment.Right);
            labelBlock.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(labelBlock);

            if (!stacked)
            {
                // The spacer is skipped when stacked, because in the vertical layout it would only
                // add an empty row.
                row.Children.Add(new Border { Width = 8 });
            }

            var value = InvoiceTheme.TextSingle(number, numberSize, FontWeights.Bold, accent, TextAlignment.Right);
            if (narrow)
            {
                // Both blocks have trimming turned off on narrow paper so neither the label nor
                // the amount can be cut with an ellipsis.
                labelBlock.TextTrimming = value.TextTrimming = TextTrimming.None;
            }

            // Set on the block itself, so it holds even if the surrounding flow changes.
            value.FlowDirection = FlowDirection.RightToLeft;
            value.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(value);

            var band = new Border
            {
                BorderBrush = new SolidColorBrush(accent),
                BorderThickness = new Thickness(0, 1.5, 0, 1.5),
                Padding = new Thickness(0, 4, 0, 4),
                Margin = new Thickness(0, 4, 0, 0),
                Child = row
            };
            panel.Children.Add(band);

            // IsNullOrEmpty lets through text made only of whitespace, which then prints as a
            // blank line.
            if (!string.IsNullOrEmpty(amountInWords))
            {
                var words = InvoiceTheme.Text(amountInWords, 9, color: InvoiceTheme.Colors.TextMuted, align: TextAlignment.Center, wrap: false);
                words.Margin = new Thickness(0, 4, 0, 0);
                panel.Children.Add(words);
            }

            return panel;
        }

        public static UIElement Separator(double topMargin = 4, double bottomMargin = 4, double thickness = 0.6)
        {
            // A filled border, 0.6 high unless a thickness is given, with no width set, so it
            // stretches across the available width as a rule.
            return new Border
            {
                Height = thickness,
                Background = new SolidColorBrush(InvoiceTheme.Colors.BorderStrong),
                Margin = new Thickness(0, topMargin, 0, bottomMargin)
            };
        }

        /// <summary>
        /// A rule, then the thank-you line (the fixed default when null is passed), then the fixed
        /// system-name line.
        /// </summary>
        public static UIElement Footer(string? thankYou = null)
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(0, 6, 0, 0),
                Children =
                {
                    Separator(2, 4),
                    Line(thankYou ?? "شُكراً لِتَعامُلِكُم مَعَنا", 9, FontWeights.SemiBold, InvoiceTheme.Colors.TextSecondary, TextAlignment.Center),
                    InvoiceTheme.TextSingle("منظومة المنارة", 9, color: InvoiceTheme.Colors.TextMuted, align: TextAlignment.Center)
                }
            };

            return panel;
        }

        public static BitmapImage? ByteArrayToImage(byte[]? imageData)
        {
            // Null and empty input return null before any decoding is attempted.
            if (imageData == null || imageData.Length == 0)
            {
                return null;
            }

            try
            {
                var image = new BitmapImage();
                using var ms = new MemoryStream(imageData);
                ms.Position = 0;
                image.BeginInit();
                image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                // OnLoad reads the whole stream during EndInit, which is what allows the
                // MemoryStream to be disposed when the try block ends.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
                // Freezing makes the bitmap read-only so it can be used from a thread other than
                // the one that created it.
                image.Freeze();
                return image;
            }
            catch
            {
                // Any decoding error gives null instead of an exception, so a damaged logo never
                // stops printing.
                return null;
            }
        }

        /// <summary>
        /// The width <paramref name="text"/> takes when set on a single line, including
        /// trailing whitespace. Used to decide whether a line can stay together.
        /// </summary>
        internal static double NaturalWidth(string? text, double size, FontWeight? weight = null, FontFamily? family = null)
        {
            // The default font family and Normal weight are used when none is given, so
            // measurements match the InvoiceTheme text blocks only if those use the same family.
            var typeface = new Typeface(family ?? InvoiceTheme.FontFamily, FontStyles.Normal, weight ?? FontWeights.Normal, FontStretches.Normal);
            // Null text is measured as an empty string, giving 0; the brush has no effect on
            // width.
            var formatted = new FormattedText(
                text ?? "",
                InvoiceTheme.NumberCulture,
                FlowDirection.RightToLeft,
                typeface,
                size,
                Brushes.Black,
                pixelsPerDip: 1);
            return formatted.WidthIncludingTrailingWhitespace;
        }

        /// <summary>
        /// Largest size at or below <paramref name="size"/>, never under <paramref name="min"/>,
        /// at which the text fits in <paramref name="width"/> on one line.
        /// </summary>
        internal static double FitSize(string? text, double size, double width, FontWeight? weight = null, double min = 9, FontFamily? family = null)
        {
            // Example: starting at 14 with min 9, the loop tries 14, 13.5, 13 and so on, and stops
            // at the first size that fits or at 9 even if the text is still too wide.
            while (size > min && NaturalWidth(text, size, weight, family) > width)
            {
                size -= 0.5;
            }

            return size;
        }

        /// <summary>
        /// One text that must read as a whole: it wraps when it outgrows its column and is
        /// never trimmed.
        /// </summary>
        internal static TextBlock Whole(string? text, double size, FontWeight? weight, Color color, TextAlignment align = TextAlignment.Right)
        {
            // Wrapping is turned on and trimming off, so a text too wide for its column breaks
            // onto further lines and is never cut short.
            var block = InvoiceTheme.Text(text, size, weight, color, align, wrap: true);
            block.TextTrimming = TextTrimming.None;
            return block;
        }

        private static TextBlock Line(string text, double size, FontWeight? weight = null, Color color = default, TextAlignment align = TextAlignment.Right)
        {
            // The choice between the two InvoiceTheme builders rests only on IsNarrow; callers get
            // a TextBlock either way.
            return ThermalPaper.IsNarrow
                ? InvoiceTheme.Text(text, size, weight, color, align, wrap: false)
                : InvoiceTheme.TextSingle(text, size, weight, color, align);
        }

        /// <summary>
        /// A label/value pair for narrow paper: when both fit together the pair keeps its
        /// one-line look; otherwise the label keeps its own line and the full value sits on
        /// the next.
        /// </summary>
        private static UIElement NarrowInfoLine(string label, string value, FontWeight? valueWeight)
        {
            string labelText = label + ":";
            var weight = FontWeights.SemiBold;

            // Example: a 60-wide label, the 6 gap and a 100-wide value make 166, which fits a
            // 180-wide content area and keeps the grid; at 120 wide the value would give 186 and
            // the stacked form is used.
            if (NaturalWidth(labelText, 10, weight) + NarrowGap + NaturalWidth(value, 10, valueWeight) <= ThermalPaper.ContentWidth)
            {
                var grid = new Grid { Margin = new Thickness(0, 1, 0, 1), FlowDirection = FlowDirection.RightToLeft };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Whole in both columns means that even when the measurement was close, a column
                // that runs short wraps instead of trimming.
                var labelBlock = Whole(labelText, 10, weight, InvoiceTheme.Colors.TextSecondary);
                var valueBlock = Whole(value, 10, valueWeight ?? FontWeights.Normal, InvoiceTheme.Colors.TextPrimary, TextAlignment.Left);
                Grid.SetColumn(valueBlock, 1);

                grid.Children.Add(labelBlock);
                grid.Children.Add(valueBlock);
                return grid;
            }

            // The label gets its own line, and the value goes on the next line with the full width
            // to itself.
            var stack = new StackPanel { Margin = new Thickness(0, 1, 0, 1), FlowDirection = FlowDirection.RightToLeft };
            stack.Children.Add(Whole(labelText, 10, weight, InvoiceTheme.Colors.TextSecondary));
            stack.Children.Add(Whole(value, 10, valueWeight ?? FontWeights.Normal, InvoiceTheme.Colors.TextPrimary, TextAlignment.Left));
            return stack;
        }

        /// <summary>
        /// The item label when it does not fit on one line: the number in its own column and
        /// the name, with the packaging tag below it, in the column beside it.
        /// </summary>
        private static UIElement WrappedNameRow(int index, string name, string? tag)
        {
            // Right-to-left flow puts column 0, sized to the number, at the right edge, and the
            // name column takes the rest.
            var grid = new Grid { FlowDirection = FlowDirection.RightToLeft };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var number = Whole(InvoiceTheme.Int(index) + ". ", 10, FontWeights.Bold, InvoiceTheme.Colors.TextSecondary, TextAlignment.Right);
            Grid.SetColumn(number, 0);

            var label = new StackPanel();
            label.Children.Add(Whole(name, 10, FontWeights.SemiBold, InvoiceTheme.Colors.TextPrimary, TextAlignment.Left));
            if (tag != null)
            {
                // The tag goes under the name rather than beside it, so a long name never competes
                // with it for width.
                label.Children.Add(Whole(tag, 9, null, InvoiceTheme.Colors.TextMuted, TextAlignment.Left));
            }

            Grid.SetColumn(label, 1);
            grid.Children.Add(number);
            grid.Children.Add(label);
            return grid;
        }

        /// <summary>
        /// Narrow items always use the wrapped name row, with no one-line measurement, and the tag
        /// (if any) goes under the name.
        /// </summary>
        private static UIElement NarrowProductLine(int index, string name, double qty, decimal unitPrice, decimal total, string? tag)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 2, 0, 3), FlowDirection = FlowDirection.RightToLeft };
            panel.Children.Add(WrappedNameRow(index, name, tag));

            string money = InvoiceTheme.Money(total);
            string detail = InvoiceTheme.QtySmart(qty) + " × " + InvoiceTheme.Money(unitPrice);

            // Both blocks are built before the fit test so the same elements, with the same
            // alignments, serve either layout.
            var totalBlock = Whole(money, 10, FontWeights.Bold, InvoiceTheme.Colors.TextPrimary, TextAlignment.Left);
            var detailBlock = Whole(detail, 9, null, InvoiceTheme.Colors.TextMuted, TextAlignment.Left);
            totalBlock.HorizontalAlignment = HorizontalAlignment.Left;
            detailBlock.HorizontalAlignment = HorizontalAlignment.Right;

            // Money is measured bold at 10 and the detail at normal weight 9, the same settings
            // the blocks use, plus NarrowGap between them.
            if (NaturalWidth(money, 10, FontWeights.Bold) + NarrowGap + NaturalWidth(detail, 9) <= ThermalPaper.ContentWidth)
            {
                // Left-to-right flow puts the total, sized to its content, at the left, and the
                // detail fills the rest aligned to the right.
                var row = new Grid { FlowDirection = FlowDirection.LeftToRight };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(detailBlock, 1);
                row.Children.Add(totalBlock);
                row.Children.Add(detailBlock);
                panel.Children.Add(row);
            }
            else
            {
                // When the two do not fit side by side, the detail comes first and the total goes
                // on the line below it.
                var stack = new StackPanel { FlowDirection = FlowDirection.LeftToRight };
                stack.Children.Add(detailBlock);
                stack.Children.Add(totalBlock);
                panel.Children.Add(stack);
            }

            return panel;
        }
    }
}
