/*
 * A shelf label: product name, barcode bars with the code under them, and optionally the price
 * and the expiry date, laid out at the label's size in millimetres. The bars come from ZXing's
 * one-dimensional writers: EAN-13 or EAN-8 for codes that are valid ones, Code 128 for the rest.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace pos_app.Shared.Helpers.Printing;

/// <summary>What one label shows and at what size.</summary>
public sealed class BarcodeLabelData
{
    public string Name { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public string? Expiry { get; set; }
    public double WidthMm { get; set; } = 35;
    public double HeightMm { get; set; } = 25;
    public bool ShowPrice { get; set; } = true;
    public bool ShowExpiry { get; set; }
}

/// <summary>Picks the symbology of a code and turns it into bars.</summary>
public static class BarcodeRenderer
{
    public enum Symbology { Ean13, Ean8, Code128 }

    /// <summary>Millimetres in device-independent pixels (1/96 inch).</summary>
    public static double Mm(double mm) => mm * 96.0 / 25.4;

    /// <summary>EAN-13 or EAN-8 when the code is all digits of that length with a right check digit.</summary>
    public static Symbology Pick(string? code)
    {
        code ??= string.Empty;
        if (IsEan(code, 13)) return Symbology.Ean13;
        if (IsEan(code, 8)) return Symbology.Ean8;
        return Symbology.Code128;
    }

    private static bool IsEan(string code, int length)
    {
        if (code.Length != length) return false;
        foreach (var c in code)
            if (c is < '0' or > '9') return false;
        int sum = 0;
        // Weights 3 and 1 alternate from the digit next to the check digit.
        for (int i = length - 2, w = 3; i >= 0; i--, w = 4 - w)
            sum += (code[i] - '0') * w;
        return (10 - sum % 10) % 10 == code[length - 1] - '0';
    }

    /// <summary>The modules of the code, true for a bar.</summary>
    public static bool[] Modules(string code) => Pick(code) switch
    {
        Symbology.Ean13 => new ZXing.OneD.EAN13Writer().encode(code),
        Symbology.Ean8 => new ZXing.OneD.EAN8Writer().encode(code),
        _ => new ZXing.OneD.Code128Writer().encode(code),
    };

    /// <summary>The bars drawn across the given width and height.</summary>
    public static FrameworkElement Bars(string code, double width, double height)
    {
        var canvas = new Canvas { Width = width, Height = height, Background = Brushes.White };
        if (string.IsNullOrEmpty(code))
            return canvas;
        var modules = Modules(code);
        if (modules.Length == 0)
            return canvas;
        var module = width / modules.Length;
        for (int i = 0; i < modules.Length; i++)
        {
            if (!modules[i]) continue;
            int run = 1;
            while (i + run < modules.Length && modules[i + run]) run++;
            var bar = new Rectangle { Width = run * module, Height = height, Fill = Brushes.Black };
            Canvas.SetLeft(bar, i * module);
            canvas.Children.Add(bar);
            i += run - 1;
        }
        return canvas;
    }
}

/// <summary>Builds the label element that the preview shows and the printer prints.</summary>
public static class BarcodeLabelBuilder
{
    public static FrameworkElement Build(BarcodeLabelData data)
    {
        var width = BarcodeRenderer.Mm(data.WidthMm);
        var height = BarcodeRenderer.Mm(data.HeightMm);
        var pad = BarcodeRenderer.Mm(1);

        var panel = new DockPanel { LastChildFill = true, Margin = new Thickness(pad) };
        var name = new TextBlock
        {
            Text = data.Name ?? string.Empty, FontWeight = FontWeights.Bold, FontSize = Math.Max(7, height / 9),
            TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            FlowDirection = FlowDirection.RightToLeft,
        };
        DockPanel.SetDock(name, Dock.Top);
        panel.Children.Add(name);

        var bottom = new DockPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        if (data.ShowPrice)
        {
            var price = new TextBlock
            {
                Text = data.Price.ToString("0.###", CultureInfo.InvariantCulture), FontWeight = FontWeights.Bold,
                FontSize = Math.Max(7, height / 8),
            };
            DockPanel.SetDock(price, Dock.Left);
            bottom.Children.Add(price);
        }
        if (data.ShowExpiry && !string.IsNullOrEmpty(data.Expiry))
        {
            bottom.Children.Add(new TextBlock
            {
                Text = "EXP " + data.Expiry, FontSize = Math.Max(6, height / 11),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            });
        }
        panel.Children.Add(bottom);

        var code = new TextBlock
        {
            Text = data.Barcode ?? string.Empty, FontSize = Math.Max(6, height / 11), TextAlignment = TextAlignment.Center,
        };
        DockPanel.SetDock(code, Dock.Bottom);
        panel.Children.Add(code);

        // The bars take what is left between the name and the code line.
        var barsHeight = Math.Max(BarcodeRenderer.Mm(5), height * 0.45);
        panel.Children.Add(BarcodeRenderer.Bars(data.Barcode ?? string.Empty, width - 2 * pad, barsHeight));

        return new Border { Width = width, Height = height, Background = Brushes.White, Child = panel };
    }
}
