/*
 * Builds the end-of-shift cash report as a laid-out WPF Grid in two layouts: a fixed A4 page and a
 * receipt-width strip whose height follows its content. Both layouts take the same
 * ClosedSessionSummary and draw the same signed movement lines from Lines. They also use the same
 * rounding test to decide whether the expected amount changed after closing, and the same 0.01
 * threshold to judge the counted difference. The cashier name comes from the user loaded with the
 * session, then from a database lookup, then from a fixed fallback label. Each builder measures
 * and arranges its root before returning it, so callers receive an element that already has its
 * size.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Helpers.Printing.Theme;
using pos_app.Shared.Services;
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Helpers.Printing;

/// <summary>
/// تقرير إغلاق الشيفت (Z-Report).
/// الصيغة: عهدة افتتاحية + وارد - صادر = المتوقع
/// </summary>
public static class CashSessionReportBuilder
{
    /// <summary>
    /// ثوابت مشتركة بين تقرير A4 والتقرير الحراري.
    /// </summary>
    internal const string CorrectedLabel = "الفَرق بعد التصحيح";
    internal const string LateCountLabel = "تغييرات بعد الإغلاق";

    /// <summary>
    /// Returns the eight fixed movement lines plus a legacy-adjustment line that appears only when
    /// the total is non-zero. That line stores the absolute amount, and the sign sets the
    /// direction: an adjustment of -30 becomes (30, Inflow false) and is drawn with a minus.
    /// </summary>
    internal static List<(string Label, decimal Amount, bool Inflow)> Lines(SessionSummary s)
    {
        var lines = EightLines(s);
        // تعديلات قديمة: الإشارة تحدد الاتجاه (وارد أو صادر)
        if (s.TotalDrawerAdjustments != 0)
            lines.Add(("تعديلات قديمة", System.Math.Abs(s.TotalDrawerAdjustments), s.TotalDrawerAdjustments > 0));
        return lines;
    }

    /// <summary>
    /// Adds the amount counted in another shift on top of the session lines, using the same sign
    /// rule. For example, MovedElsewhere = 45 becomes (45, Inflow true). A zero value adds no line,
    /// so the list has eight to ten entries.
    /// </summary>
    internal static List<(string Label, decimal Amount, bool Inflow)> Lines(ClosedSessionSummary closed)
    {
        var lines = Lines(closed.Summary);
        // ما حُسب في وردية أخرى: الإشارة تحدد الاتجاه
        if (closed.MovedElsewhere != 0)
            lines.Add(("حُسب في وردية أخرى", System.Math.Abs(closed.MovedElsewhere), closed.MovedElsewhere > 0));
        return lines;
    }

    /// <summary>
    /// Always yields all eight entries in this fixed order, including those with a zero amount.
    /// Both report layouts print them in this order.
    /// </summary>
    static List<(string Label, decimal Amount, bool Inflow)> EightLines(SessionSummary s) =>
    [
        ("مبيعات نقدية", s.TotalCashSales, true),
        ("سدادات الزبائن", s.TotalCustomerPayments, true),        // سداد زبون: يزيد الخزينة
        ("مرتجعات مشتريات", s.TotalCashPurchaseReturns, true),    // مرتجع مشتريات نقدي: نقد وارد
        ("مرتجعات نقدية", s.TotalCashReturns, false),
        ("مصروفات نقدية", s.TotalExpenses, false),
        ("مشتريات نقدية", s.TotalCashPurchases, false),
        ("سدادات الموردين", s.TotalSupplierPayments, false),
        ("ديون قديمة نقدية", s.TotalCashOldDebts, false),
    ];

    /// <summary>تقرير Z بمقاس A4</summary>
    public static Grid CreateReport(ClosedSessionSummary closed, bool showDifference = true)
    {
        // Root size 794 by 1123 is A4 at 96 device-independent pixels per inch. The Measure and
        // Arrange calls near the end use the same size.
        var session = closed.Session;
        var root = new Grid
        {
            Width = 794,
            Height = 1123,
            Background = new SolidColorBrush(InvoiceTheme.Colors.White),
            FlowDirection = System.Windows.FlowDirection.RightToLeft
        };

        var inner = new StackPanel
        {
            Margin = new Thickness(40, 28, 40, 28)
        };

        inner.Children.Add(InvoiceComponents.Header());
        inner.Children.Add(InvoiceComponents.DocumentTitle("تَقرير إغلاق شِفت (Z-Report)", InvoiceComponents.DocColor.Brand));

        // Falls back to a database lookup only when no user object was loaded with the session. If
        // the lookup also yields nothing, the fixed fallback label is shown.
        var userLabel = session.User?.Username ?? ResolveUserName(session.UserId);
        // With no previous close, the start column shows a fixed text instead of a date.
        inner.Children.Add(InvoiceComponents.MetadataRow(
            ("الكاشير", userLabel ?? "مدير النظام"),
            ("بِداية الشِّفت", closed.PreviousClose is { } pc
                ? InvoiceTheme.DateTime(pc)
                : "بداية النظام"),
            ("نِهاية الشِّفت", InvoiceTheme.DateTime(session.PeriodEnd))));

        inner.Children.Add(InvoiceComponents.SectionHeader("حِساب الدُّرج", "💵", InvoiceComponents.DocColor.Brand));
        inner.Children.Add(BuildEquation(closed));

        inner.Children.Add(InvoiceComponents.SectionHeader("المُحاسبة النِّهائية", "🧮",
            InvoiceComponents.DocColor.Success));
        inner.Children.Add(BuildFinalReconciliation(closed));

        // When showDifference is false, the coloured difference box is left out. The counted
        // amount still appears in the reconciliation cells.
        if (showDifference) inner.Children.Add(BuildDifferenceBox(closed));

        // Notes that are null, empty or only whitespace add nothing to the page.
        if (!string.IsNullOrWhiteSpace(session.Notes))
        {
            var notesStack = new StackPanel();
            notesStack.Children.Add(InvoiceTheme.TextSingle("📝 مُلاحظات:", 10, FontWeights.Bold,
                InvoiceTheme.Colors.TextSecondary, TextAlignment.Right));
            notesStack.Children.Add(InvoiceTheme.Text(session.Notes, 12, null,
                InvoiceTheme.Colors.TextPrimary, InvoiceTheme.AutoAlign(session.Notes)));
            inner.Children.Add(new Border
            {
                Background = new SolidColorBrush(InvoiceTheme.Colors.HeaderBg),
                BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 0, 0, 8),
                Child = notesStack
            });
        }

        inner.Children.Add(InvoiceComponents.SignatureRow(["تَوقيع الكاشير", "تَوقيع المُحاسب", "تَوقيع المُدير"]));
        inner.Children.Add(InvoiceComponents.PageFooter(1, 1));

        // The grid is never placed in a window. Measure, Arrange and UpdateLayout give it and its
        // children their final sizes and positions here, before it is returned.
        root.Children.Add(inner);
        root.Measure(new Size(794, 1123));
        root.Arrange(new Rect(0, 0, 794, 1123));
        root.UpdateLayout();
        return root;
    }

    // معادلة العُهدة والدفعات: (افتتاحي + وارد - صادر = متوقّع) — لون كل سطر من اتجاهه
    static UIElement BuildEquation(ClosedSessionSummary closed)
    {
        var session = closed.Session;
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The opening float always comes first with a plus sign, ahead of the movement lines.
        AddEqRow("عهدة الصرف", "+", session.DrawerFloat, InvoiceTheme.Colors.Success, bold: false, ref stack);
        foreach (var (label, amount, inflow) in Lines(closed))
            AddEqRow(label, inflow ? "+" : "−", amount, inflow ? InvoiceTheme.Colors.Success : InvoiceTheme.Colors.Danger, bold: false, ref stack);
        stack.Children.Add(new Border { Height = 1.5, Background = new SolidColorBrush(InvoiceTheme.Colors.TextSecondary), Margin = new Thickness(0, 4, 0, 4) });
        // سطر المتوقَّع: عند تغيّره بعد الإغلاق يُعرض المتوقّع بحساب اليوم مع سطر يوضّح الفرق
        var shifted = System.Math.Round(closed.ShiftChange, 2) != 0;
        AddEqRow(shifted ? "المتوقّع بحساب اليوم" : "المبلغ المتوقع",
            "=", closed.ExpectedForShift, InvoiceTheme.Colors.BrandPrimary, bold: true, ref stack);
        // Shows the expected amount at closing and the signed change. The format "+#,0.00;-#,0.00"
        // turns 12.5 into +12.50 and -3 into -3.00. The reason text depends on whether a
        // correction exists and whether the undocumented late amount is non-zero after rounding.
        if (shifted)
            stack.Children.Add(InvoiceTheme.Text($"المتوقّع وقت الإغلاق {InvoiceTheme.Currency(session.ExpectedAmount)} — تغيّر بعده {closed.ShiftChange.ToString("+#,0.00;-#,0.00")} " + DrawerRules.LateReason(closed.HasCorrection, System.Math.Round(closed.UndocumentedLate, 2) != 0),
                10, null, InvoiceTheme.Colors.Warning, TextAlignment.Left));
        // The corrected difference is appended to the late-changes line only when a correction
        // exists.
        if (closed.LateCount > 0)
            stack.Children.Add(InvoiceTheme.Text(DrawerRules.LateTitle(closed.LateCount) + (closed.HasCorrection ? " — الفرق بعد التصحيح: " + DrawerRules.DifferenceWords(closed.CorrectedDifference) : string.Empty),
                10, null, InvoiceTheme.Colors.Warning, TextAlignment.Left));
        return stack;
    }

    // المحاسبة النهائية: 3 خلايا: العهدة الافتتاحية والمتوقع والفعلي
    static UIElement BuildFinalReconciliation(ClosedSessionSummary closed)
    {
        var session = closed.Session;
        var shifted = System.Math.Round(closed.ShiftChange, 2) != 0;
        // Three equal star columns hold the float, the expected amount and the counted amount.
        var desc = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        desc.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        desc.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        desc.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var c1 = InvoiceComponents.InfoCell("العُهدة الافتتاحية", InvoiceTheme.Currency(session.DrawerFloat), InvoiceTheme.Colors.TextSecondary, bold: true, TextAlignment.Center);
        // These margins leave an 8-pixel gap between neighbouring cells (4 plus 4) and no gap at
        // the outer edges.
        if (c1 is FrameworkElement f1) f1.Margin = new Thickness(0, 0, 4, 0);
        Grid.SetColumn(c1, 0); desc.Children.Add(c1);
        // This cell always shows the amount expected at closing, session.ExpectedAmount. The
        // equation line above may show ExpectedForShift instead. Only the label changes when
        // shifted.
        var c2 = InvoiceComponents.InfoCell(shifted ? "المُتَوقَّع وقت الإغلاق" : "المُتَوقَّع في الخَزينة", InvoiceTheme.Currency(session.ExpectedAmount), InvoiceTheme.Colors.BrandPrimary, bold: true, TextAlignment.Center);
        if (c2 is FrameworkElement f2) f2.Margin = new Thickness(4, 0, 4, 0);
        Grid.SetColumn(c2, 1); desc.Children.Add(c2);
        var c3 = InvoiceComponents.InfoCell("الفِعلي المَعدود", InvoiceTheme.Currency(session.ActualAmount), InvoiceTheme.Colors.Success, bold: true, TextAlignment.Center);
        if (c3 is FrameworkElement f3) f3.Margin = new Thickness(4, 0, 0, 0);
        Grid.SetColumn(c3, 2); desc.Children.Add(c3);
        return desc;
    }

    // صندوق الفرق: أخضر (مطابق) / برتقالي (زيادة) / أحمر (نقص)
    static UIElement BuildDifferenceBox(ClosedSessionSummary closed){
        var session = closed.Session;
        // The three cases are checked in order, so anything under 0.01 in either direction counts
        // as balanced. For example, 0.005 is balanced rather than surplus, and -0.02 is a
        // shortage.
        bool balanced = System.Math.Abs(session.Difference) < 0.01m;
        bool surplus = session.Difference > 0;
        System.Windows.Media.Color boxBg, boxBorder, textColor;
        string differenceLine;
        if (balanced) { boxBg = InvoiceTheme.Colors.SuccessBg; textColor = InvoiceTheme.Colors.Success; boxBorder = InvoiceTheme.Colors.Success; differenceLine = "✓ مُطابِق تَماماً — لا فَرق"; }
        else if (surplus) { boxBg = InvoiceTheme.Colors.WarningBg; textColor = InvoiceTheme.Colors.Warning; boxBorder = InvoiceTheme.Colors.Warning; differenceLine = "⚠\uFE0F زِيادة في الخَزينة: + " + InvoiceTheme.Currency(session.Difference); }
        else { boxBg = InvoiceTheme.Colors.DangerBg; textColor = InvoiceTheme.Colors.Danger; boxBorder = InvoiceTheme.Colors.Danger; differenceLine = "⚠\uFE0F نَقص في الخَزينة: " + InvoiceTheme.Currency(session.Difference); }

        var diffStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        // The box always reports the difference at closing. When a correction exists, the heading
        // says so and a second line gives the corrected difference.
        diffStack.Children.Add(InvoiceTheme.TextSingle(closed.HasCorrection ? "الفَرق عند الإغلاق" : "الفَرق", 14, FontWeights.Bold,
            InvoiceTheme.Colors.TextSecondary, TextAlignment.Center));
        diffStack.Children.Add(InvoiceTheme.TextSingle(differenceLine, 24, FontWeights.Bold, textColor, TextAlignment.Center));
        if (closed.HasCorrection)
            diffStack.Children.Add(InvoiceTheme.TextSingle(CorrectedLabel + ": " + DrawerRules.DifferenceWords(closed.CorrectedDifference), 14, FontWeights.Bold, InvoiceTheme.Colors.TextPrimary, TextAlignment.Center));

        return new Border
        {
            Background = new SolidColorBrush(boxBg),
            BorderBrush = new SolidColorBrush(boxBorder),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 8, 0, 8),
            Child = diffStack
        };
    }

    /// <summary>
    /// عنوان صندوق الفرق في التقرير الحراري: مُطابِق · زيادة · نقص.
    /// عند التصحيح يُميَّز أنّه «عند الإغلاق»
    /// </summary>
    internal static string DifferenceTitle(decimal difference) =>
        System.Math.Abs(difference) < 0.01m ? "الفَرق: مُطابِق ✓"
        : difference > 0 ? "الفَرق: زيادة"
        : "الفَرق: نقص";

    /// <summary>
    /// With a correction, the leading word of the title is replaced by its at-closing form. Every
    /// title from the overload above starts with that word, so the replacement always applies.
    /// </summary>
    internal static string DifferenceTitle(decimal difference, bool corrected) =>
        corrected
            ? DifferenceTitle(difference).Replace("الفَرق", "الفَرق عند الإغلاق")
            : DifferenceTitle(difference);

    /// <summary>تقرير Z حراري</summary>
    public static Grid CreateThermalReport(ClosedSessionSummary closed, bool showDifference = true)
    {
        var session = closed.Session;
        // Only the width is fixed. The height comes from measuring the content, as done at the end
        // of this method.
        var root = new Grid
        {
            Width = ThermalComponents.Width,
            Background = new SolidColorBrush(InvoiceTheme.Colors.White),
            FlowDirection = System.Windows.FlowDirection.RightToLeft
        };

        var stack = new StackPanel { Margin = ThermalComponents.ContentMargin };

        stack.Children.Add(ThermalComponents.Header());
        stack.Children.Add(ThermalComponents.Separator(4, 4));
        stack.Children.Add(ThermalComponents.Title("Z-Report", InvoiceComponents.DocColor.Brand));

        // Uses the same cashier-name fallback chain as the A4 report.
        var userLabel = session.User?.Username ?? ResolveUserName(session.UserId);
        stack.Children.Add(ThermalComponents.InfoLine("الكاشير", userLabel ?? "مدير النظام"));
        stack.Children.Add(ThermalComponents.InfoLine("البِداية", closed.PreviousClose is { } pc
            ? InvoiceTheme.DateTime(pc)
            : "بداية النظام"));
        stack.Children.Add(ThermalComponents.InfoLine("النِّهاية", InvoiceTheme.DateTime(session.PeriodEnd)));
        stack.Children.Add(ThermalComponents.Separator(4, 2));

        // العهدة ثم أسطر الحركة، لكل سطر إشارة اتجاهه
        stack.Children.Add(ThermalComponents.InfoLine("عهدة الصرف", "+ " + InvoiceTheme.Currency(session.DrawerFloat)));
        foreach (var (label, amount, inflow) in Lines(closed))
            stack.Children.Add(ThermalComponents.InfoLine(label,
                (inflow ? "+ " : "− ") + InvoiceTheme.Currency(amount)));
        stack.Children.Add(ThermalComponents.Separator(4, 2));
        // السطر الأول = المتوقّع «اليوم»؛ المتوقع وقت الإغلاق في سطر موضّح عند تغيّره
        bool shifted = System.Math.Round(closed.ShiftChange, 2) != 0;
        stack.Children.Add(ThermalComponents.InfoLine(shifted ? "= المتوقّع اليوم" : "= المتوقّع",
            InvoiceTheme.Currency(closed.ExpectedForShift), FontWeights.Bold));
        if (shifted)
            stack.Children.Add(ThermalComponents.InfoLine("وقت الإغلاق", InvoiceTheme.Currency(session.ExpectedAmount)));
        // عدد التغييرات بعد الإغلاق إن وُجدت
        if (closed.LateCount > 0)
            stack.Children.Add(ThermalComponents.InfoLine(LateCountLabel, closed.LateCount.ToString()));
        // The counted amount is printed whether or not the difference box is shown.
        stack.Children.Add(ThermalComponents.InfoLine("الفِعلي", InvoiceTheme.Currency(session.ActualAmount), FontWeights.Bold));

        if (showDifference)
        {
            // صندوق الفرق
            stack.Children.Add(ThermalComponents.Separator(4, 4));
            // Uses the same thresholds as the A4 box: under 0.01 is Success, positive is Warning,
            // otherwise Danger.
            var diffColor = System.Math.Abs(session.Difference) < 0.01m
                ? InvoiceComponents.DocColor.Success
                : session.Difference > 0 ? InvoiceComponents.DocColor.Warning
                : InvoiceComponents.DocColor.Danger;
            // The total is given as an absolute value, so the direction is carried only by the
            // title and colour. A difference of -15 prints 15 with the shortage title in the
            // danger colour.
            stack.Children.Add(ThermalComponents.TotalSection(System.Math.Abs(session.Difference), title: DifferenceTitle(session.Difference, closed.HasCorrection), color: diffColor));
            // عند التصحيح يُضاف سطر الفرق المُصحَّح
            if (closed.HasCorrection)
                stack.Children.Add(ThermalComponents.InfoLine(CorrectedLabel,
                    DrawerRules.DifferenceWords(closed.CorrectedDifference), FontWeights.Bold));
        }
        stack.Children.Add(ThermalComponents.Footer());

        root.Children.Add(stack);
        // Measuring with infinite height lets the content report its natural height. Arrange then
        // uses that DesiredSize, so the receipt is exactly as tall as its lines.
        root.Measure(new Size(ThermalComponents.Width, double.PositiveInfinity));
        root.Arrange(new Rect(0, 0, ThermalComponents.Width, root.DesiredSize.Height));
        root.UpdateLayout();
        return root;
    }

    /// <summary>
    /// اسم الكاشير للتقرير من «معرّف المستخدم» عند غياب المستخدم المحمَّل مع الوردية.
    /// </summary>
    private static string? ResolveUserName(int? userId)
    {
        // The pattern "is not > 0" matches both null and non-positive ids. These return null
        // without touching the database.
        if (userId is not > 0) return null;
        try
        {
            // A new scope gives a DbContext of its own, which is disposed when the method returns.
            // AsNoTracking keeps this one read-only lookup out of change tracking.
            using var scope = App.ServiceProvider.CreateScope();
            // FirstOrDefault yields null when no user has that id, so the name is null as well.
            return scope.ServiceProvider.GetRequiredService<pos_app.Data.AppDbContext>()
                .Users.AsNoTracking().FirstOrDefault(u => u.Id == userId.Value)?.Username;
        }
        catch
        {
            // Any failure during the lookup, including a missing service or a database error,
            // yields null. The report then prints the fallback cashier label instead of failing.
            return null; // عرض الاسم لا يعطّل الطباعة
        }
    }

    // سطر معادلة: تسمية | علامة ملوّنة | مبلغ بوزن أعلى للسطر الفاعل
    static void AddEqRow(string label, string sign, decimal amount,
        System.Windows.Media.Color color, bool bold, ref StackPanel stack)
    {
        // Columns: the label takes the remaining width, the sign takes 28 pixels and the amount
        // takes 150 pixels. The label keeps the default column 0.
        var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        var lbl = InvoiceTheme.TextSingle(label, 12, bold ? FontWeights.Bold : FontWeights.Normal,
            InvoiceTheme.Colors.TextPrimary, TextAlignment.Left);
        var sg = InvoiceTheme.TextSingle(sign, 14, FontWeights.Bold, color, TextAlignment.Center);
        // The amount font is 15 for the bold result line and 13 for ordinary lines. The amount is
        // always bold, while the label is bold only on the result line.
        var amt = InvoiceTheme.TextSingle(InvoiceTheme.Currency(amount), 12 + (bold ? 3 : 1),
            FontWeights.Bold, color, TextAlignment.Left);
        Grid.SetColumn(sg, 1);
        Grid.SetColumn(amt, 2);
        row.Children.Add(lbl);
        row.Children.Add(sg);
        row.Children.Add(amt);
        stack.Children.Add(row);
    }
}
