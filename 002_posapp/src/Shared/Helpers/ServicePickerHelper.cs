/*
 * Builds one button per service inside a panel, each wrapped in its own Grid cell, then cycles
 * through and restyles those buttons. Render replaces all existing children. Buttons reads them
 * back by unwrapping each cell. Next picks a neighbour by matching the service stored in each
 * button's Tag. ApplySelection resets every button before highlighting one. The other methods
 * therefore work on whatever the latest Render produced.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using pos_app.Models;

namespace pos_app.Shared.Helpers;

/// <summary>
/// يرسم أزرار الخدمات في أي Panel ويتنقّل بينها ويطبّق نمط الاختيار.
/// </summary>
public static class ServicePickerHelper
{
    public static void Render(Panel panel, IReadOnlyList<Service> services,
        Style normalStyle, RoutedEventHandler onClick, double height,
        string keyHint = "Tab")
    {
        panel.Children.Clear();
        // The key hint badge appears only when there is more than one service to cycle through,
        // and then only on the first cell.
        var showHint = !string.IsNullOrEmpty(keyHint) && services.Count > 1;
        for (int i = 0; i < services.Count; i++)
        {
            var b = new Button
            {
                Content = services[i].Name,
                Style = normalStyle,
                Height = height,
                MinWidth = 80,
                FontSize = 12,
                Tag = services[i]
            };
            b.Click += onClick;
            // Each button sits in its own Grid so the badge can overlay it in the same cell;
            // Buttons relies on this wrapping to find the button again.
            var cell = new Grid { Margin = new Thickness(8, 8, 8, 4) };
            cell.Children.Add(b);
            if (showHint && i == 0) cell.Children.Add(KeyBadge(keyHint));
            panel.Children.Add(cell);
        }
    }

    /// <summary>الأزرار في ترتيبها — تلفّ المغلّفات المجمّعة.</summary>
    public static List<Button> Buttons(Panel panel)
    {
        var list = new List<Button>();
        foreach (var child in panel.Children)
        {
            if (child is Button b) { list.Add(b); continue; }
            // For a nested panel only its first button counts, so the badge or any other extra
            // child never adds an entry or a duplicate.
            if (child is Panel p)
                foreach (var inner in p.Children)
                    if (inner is Button ib) { list.Add(ib); break; }
        }
        return list;
    }

    /// <summary>الزر التالي/السابق للاختيار الحالي — تدوير إذا لم يكن بينها.</summary>
    public static Button? Next(Panel panel, Service? current, bool backwards)
    {
        var buttons = Buttons(panel);
        if (buttons.Count == 0) return null;
        int i = -1;
        if (current != null)
            for (int k = 0; k < buttons.Count; k++)
                if (buttons[k].Tag == current) { i = k; break; }
        // With no match, cycling starts at the first button going forward or the last going
        // backward. Otherwise adding Count before the modulo keeps the index non-negative: with 3
        // buttons, i = 0 and backwards, (0 - 1 + 3) % 3 = 2.
        int n = i < 0
            ? (backwards ? buttons.Count - 1 : 0)
            : (i + (backwards ? -1 : 1) + buttons.Count) % buttons.Count;
        return buttons[n];
    }

    /// <summary>الزر المختار بنمط الاختيار، وباقي الأزرار بالنمط العادي.</summary>
    public static void ApplySelection(Panel panel, Button selected, Style normalStyle, Style selectedStyle)
    {
        foreach (var b in Buttons(panel)) b.Style = normalStyle;
        selected.Style = selectedStyle;
    }

    /// <summary>شارة مفتاح الاختصار المعلّقة على الزر.</summary>
    public static Border KeyBadge(string key)
    {
        var badge = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(4, 2, 4, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(-6, -6, 0, 0),
            IsHitTestVisible = false
        };
        badge.Child = new TextBlock
        {
            Text = key,
            FontSize = 9,
            FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily("Consolas"),
            Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xa3, 0xb8))
        };
        // The Z-index draws the badge above the button in the shared cell, and hit testing is off
        // so clicks still reach the button.
        Panel.SetZIndex(badge, 10);
        return badge;
    }
}
