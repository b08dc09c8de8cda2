/*
 * Shows one checkbox row per product variant, all checked unless a preselection is given, and
 * reports which variant labels were chosen when OK is pressed. The labels come from
 * VariantFlavorHelper. BuildRows turns _variants into _lines and the visible rows, and UpdateCount
 * keeps the counter and the OK button in step with the checked boxes. Renaming a variant saves it
 * through IProductService, changes the shared variant object and rebuilds the rows. The static
 * AskIfNeeded is the entry point: it skips the dialog for simple products and turns the result
 * into a storable flavor string, or null when every variant is chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Inventory.Dialogs
{
    /// <summary>
    /// يُعرض قبل الحفظ في قائمة النقص عندما يحوي المنتج أكثر من متغيّر (نوع × باركود).
    ///
    /// يعرض جميع متغيّرات المنتج مع خانة اختيار لكل واحد؛ **كل المتغيّرات محدّدة افتراضياً**.
    /// التاجر يُلغي تحديد ما لا حاجة له.
    ///
    /// الخرج:
    ///   • <see cref="SelectedFlavors"/> — عناوين الأنواع المختارة.
    ///   • <see cref="AllSelected"/>      — true إذا اختيرت كل المتغيّرات (تُخزَّن الكمية كعدد فقط).
    /// التسمية مشتركة مع الجرد عبر <see cref="VariantFlavorHelper"/>، لذا العناوين متطابقة.
    /// </summary>
    public partial class ShortageVariantsDialog : Window
    {
        /// <summary>
        /// Holds the caller's own objects, so a rename in EditName_Click also changes VariantName
        /// in the list the caller passed in.
        /// </summary>
        private readonly List<ProductVariant> _variants;
        /// <summary>
        /// Index n matches _variants[n] and FlavorsHost item n, because BuildRows clears and
        /// refills all three together in the same order.
        /// </summary>
        private readonly List<Line> _lines = new();

        /// <summary>ضبط الاسم فعلاً (للتحديث المباشر).</summary>
        public bool NamesChanged { get; private set; }

        /// <summary>
        /// Ties one variant to its checkbox, label and row border, so search, counting and OK can
        /// read state without walking the visual tree.
        /// </summary>
        private sealed class Line
        {
            public ProductVariant Variant = null!;
            public CheckBox Box = null!;
            public TextBlock Label = null!;
            public Border Row = null!;
        }

        /// <summary>
        /// Holds the display label texts of the checked rows, not the raw VariantName values.
        /// </summary>
        public List<string> SelectedFlavors { get; private set; } = new();
        /// <summary>
        /// Starts as true and is only recomputed in Ok_Click, so it means something only after
        /// DialogResult is true.
        /// </summary>
        public bool AllSelected { get; private set; } = true;

        [Obsolete("XAML self-test only")]
        public ShortageVariantsDialog() { InitializeComponent(); }

        public ShortageVariantsDialog(string productName, List<ProductVariant> variants,
                                      IEnumerable<string>? preSelected = null)
        {
            InitializeComponent();
            ProductText.Text = productName;
            _variants = variants;
            // Preselected names lose their emoji and are compared ignoring case, matching how
            // BuildRows strips each display label before the lookup; null means check every row.
            var pre = preSelected != null
                ? preSelected.Select(VariantFlavorHelper.StripEmoji)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase)
                : null;
            // BuildRows must run first, because UpdateCount counts the entries in _lines.
            BuildRows(pre);
            UpdateCount();
        }

        // ── بناء القائمة ──
        private void BuildRows(HashSet<string>? preSelected)
        {
            // العناوين من النظام المشترك (نفس الجرد) — لا تكرار في منطق التسمية.
            var labels = VariantFlavorHelper.BuildLabels(
                _variants.Select(v => (v.VariantName, v.Barcode)), forPrint: false);
            var displays = new List<string>();
            int i = 0;
            foreach (var v in _variants)
            {
                // Labels are matched to variants by position; if BuildLabels returns fewer labels
                // than variants, the extra rows fall back to BarcodeTail (for example, 3 variants
                // and 2 labels means the third row shows its barcode tail).
                displays.Add(i < labels.Count ? labels[i] : VariantFlavorHelper.BarcodeTail(v.Barcode));
                i++;
            }

            // لا اختيار مسبق ⇒ كل المتغيّرات محدّدة؛ اختيار مسبق ⇒ تحديد ما ورد فيه فقط.
            var checks = new List<bool>();
            // An empty set, unlike null, leaves every box unchecked; a set holding "x" checks only
            // rows whose stripped label equals "x", ignoring case.
            for (int n = 0; n < _variants.Count; n++)
                checks.Add(preSelected == null || preSelected.Contains(VariantFlavorHelper.StripEmoji(displays[n])));

            // Both collections are cleared before the rebuild so a rename does not append
            // duplicate rows.
            FlavorsHost.Items.Clear();
            _lines.Clear();
            for (int n = 0; n < _variants.Count; n++)
            {
                var v = _variants[n];
                var line = new Line { Variant = v };

                // صف: ☑  اسم النوع  ·  الباركود (الطول مقصود — التاجر يفرّق به بين المتغيّرات)
                var grid = new Grid();
                // Columns are: checkbox, the label taking the remaining width, the barcode, then
                // the name button.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                line.Box = new CheckBox
                {
                    IsChecked = checks[n],
                    VerticalAlignment = VerticalAlignment.Center,
                    Cursor = Cursors.Hand
                };
                // Each box change recounts, so SetAll triggers UpdateCount once per box whose
                // state actually flips.
                line.Box.Checked += (_, _) => UpdateCount();
                line.Box.Unchecked += (_, _) => UpdateCount();
                Grid.SetColumn(line.Box, 0);
                grid.Children.Add(line.Box);

                line.Label = new TextBlock
                {
                    Text = displays[n],
                    FontSize = 13,
                    FontWeight = string.IsNullOrWhiteSpace(v.VariantName) || VariantFlavorHelper.IsPlaceholder(v.VariantName)
                        ? FontWeights.Normal : FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x41, 0x55)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(line.Label, 1);
                grid.Children.Add(line.Label);

                var code = new TextBlock
                {
                    Text = v.Barcode,                                   // الباركود كاملاً
                    FontSize = 10.5,
                    FontFamily = new FontFamily("Consolas"),
                    Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 6, 0),
                    FlowDirection = FlowDirection.LeftToRight
                };
                Grid.SetColumn(code, 2);
                grid.Children.Add(code);

                // تسمية نوع الباركود من شاشة الفاتورة: تعديل لمن له اسم، إضافة لمن لا اسم له
                bool named = !string.IsNullOrWhiteSpace(v.VariantName) && !VariantFlavorHelper.IsPlaceholder(v.VariantName);
                var nameBtn = new Button
                {
                    Content = named ? "✎" : "＋",
                    ToolTip = named ? "تعديل اسم النوع" : "إضافة اسم لهذا الباركود",
                    Tag = v, Width = 30, Height = 26, FontSize = 13, Cursor = Cursors.Hand,
                    Background = new SolidColorBrush(named ? Color.FromRgb(0xF1, 0xF5, 0xF9) : Color.FromRgb(0xDC, 0xFC, 0xE7)),
                    BorderBrush = new SolidColorBrush(named ? Color.FromRgb(0xCB, 0xD5, 0xE1) : Color.FromRgb(0x86, 0xEF, 0xAC)),
                    Foreground = new SolidColorBrush(named ? Color.FromRgb(0x47, 0x55, 0x69) : Color.FromRgb(0x15, 0x80, 0x3D)),
                    BorderThickness = new Thickness(1)
                };
                nameBtn.Click += EditName_Click;
                Grid.SetColumn(nameBtn, 3);
                grid.Children.Add(nameBtn);

                line.Row = new Border
                {
                    Padding = new Thickness(8, 6, 8, 6),
                    Margin = new Thickness(2, 1, 2, 1),
                    CornerRadius = new CornerRadius(6),
                    Child = grid,

                    Background = Brushes.Transparent
                };

                _lines.Add(line);
                FlavorsHost.Items.Add(line.Row);
            }
        }

        // ── بحث عن متغيّر بالباركود أو بالاسم: تمييز + تمرير + حالة الوجود ──
        private void Search_Changed(object sender, TextChangedEventArgs e)
        {
            // The query is trimmed; an empty query shows the hint, hides the clear button and
            // hides the result banner.
            string q = SearchBox.Text.Trim();
            SearchHint.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            ClearSearchButton.Visibility = q.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

            // Every highlight is reset on each keystroke, so at most one row stays highlighted.
            foreach (var l in _lines) l.Row.Background = Brushes.Transparent;

            if (q.Length == 0) { SearchResult.Visibility = Visibility.Collapsed; return; }

            // Tiers in priority order are an exact barcode match, then a barcode substring, then a
            // VariantName substring, each taking the first row in list order. For example, "123"
            // against barcodes "9123" then "123" picks "123". Label text is not searched, so a row
            // with no name is found only by its barcode.
            var hit = _lines.FirstOrDefault(l =>
                          string.Equals(l.Variant.Barcode, q, StringComparison.OrdinalIgnoreCase))
                      ?? _lines.FirstOrDefault(l =>
                          (l.Variant.Barcode ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))
                      ?? _lines.FirstOrDefault(l =>
                          (l.Variant.VariantName ?? "").Contains(q, StringComparison.OrdinalIgnoreCase));

            if (hit != null)
            {
                hit.Row.Background = new SolidColorBrush(Color.FromRgb(0xFE, 0xF0, 0x8A)); // أصفر واضح
                // Scrolls ListScroller so the matched row is visible.
                hit.Row.BringIntoView();
                SearchResult.Background = new SolidColorBrush(Color.FromRgb(0xDC, 0xFC, 0xE7));
                SearchResultText.Foreground = new SolidColorBrush(Color.FromRgb(0x15, 0x80, 0x3D));
                SearchResultText.Text = $"✓ موجود: {hit.Label.Text}  ({hit.Variant.Barcode})";
                SearchResult.Visibility = Visibility.Visible;
            }
            else
            {
                SearchResult.Background = new SolidColorBrush(Color.FromRgb(0xFE, 0xE2, 0xE2));
                SearchResultText.Foreground = new SolidColorBrush(Color.FromRgb(0xB9, 0x1C, 0x1C));
                SearchResultText.Text = "المنتج غير موجود في المخزون";
                SearchResult.Visibility = Visibility.Visible;
            }
        }

        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the text raises Search_Changed, which removes the highlight and the banner.
            SearchBox.Text = string.Empty;
            SearchBox.Focus();
        }

        // ── تسمية / تعديل نوع الباركود مباشرة من شاشة الفاتورة ──
        private async void EditName_Click(object sender, RoutedEventArgs e)
        {
            // Only the per-row name buttons carry a ProductVariant in Tag.
            if (sender is not Button btn || btn.Tag is not ProductVariant variant) return;
            // A placeholder counts as no name, so the input starts empty and the title reads "add"
            // instead of "edit".
            var current = VariantFlavorHelper.IsPlaceholder(variant.VariantName) ? string.Empty : variant.VariantName ?? string.Empty;

            var dlg = new pos_app.Screens.Customers.Dialogs.TextInputDialog(
                string.IsNullOrWhiteSpace(current) ? "إضافة اسم نوع" : "تعديل اسم النوع",
                "الباركود: " + variant.Barcode + "\nاتركه فارغاً لإزالة الاسم",
                current) { Owner = this };
            // Cancelling leaves the data and the rows unchanged.
            if (dlg.ShowDialog() != true) return;

            string input = dlg.Value;
            try
            {
                // A new DI scope is made for each save, and the service is disposed with it when
                // the method ends.
                using var scope = App.ServiceProvider.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<pos_app.Shared.Services.IProductService>();
                var (ok, error) = await service.UpdateVariantNameAsync(variant.Id, input);
                if (!ok)
                {
                    // On failure nothing local is changed and the rows stay as they were.
                    Shared.Helpers.DialogHelper.ShowError(error, "خطأ");
                    return;
                }
                // Mirrors the saved value locally: blank input clears the name to null, other
                // input is stored without emoji.
                variant.VariantName = string.IsNullOrWhiteSpace(input) ? null : VariantFlavorHelper.StripEmoji(input);
                // Tells the caller that names changed, so it can refresh its own view.
                NamesChanged = true;

                // أعِد البناء مع الحفاظ على التحديد الحالي.
                var pre = _lines.Where(l => l.Box.IsChecked == true)
                                .Select(l => VariantFlavorHelper.StripEmoji(l.Label.Text)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // The selection is carried over by label text, so a row stays checked only if its
                // label reads the same after the rename.
                BuildRows(pre);
                UpdateCount();
            }
            catch (Exception ex)
            {
                // Any exception from the scope or the service is shown to the user; the rows and
                // the selection are left untouched.
                Shared.Helpers.DialogHelper.ShowError("تعذّر حفظ الاسم: " + ex.Message, "خطأ");
            }
        }

        // ── العدّادات والأزرار ──
        private void UpdateCount()
        {
            // OK is disabled and dimmed when no box is checked.
            int n = _lines.Count(l => l.Box.IsChecked == true);
            CountText.Text = $"{n} من {_lines.Count}";
            OkButton.IsEnabled = n > 0;
            OkButton.Opacity = n > 0 ? 1 : 0.55;
        }

        private void All_Click(object sender, RoutedEventArgs e) => SetAll(true);
        private void None_Click(object sender, RoutedEventArgs e) => SetAll(false);

        private void SetAll(bool on)
        {
            foreach (var l in _lines) l.Box.IsChecked = on;
            UpdateCount();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Blank labels are dropped before counting, so AllSelected is true only when every row
            // is checked and none of their labels is blank.
            var selected = _lines.Where(l => l.Box.IsChecked == true)
                                 .Select(l => l.Label.Text)
                                 .Where(s => !string.IsNullOrWhiteSpace(s))
                                 .ToList();
            SelectedFlavors = selected;
            if (selected.Count == 0) return; // الزر معطل أصلاً عند صفر، دفاع إضافي

            AllSelected = selected.Count == _lines.Count;
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// يفتح الحوار فقط إذا كان المنتج مجمّعاً ومتغيّراته أكثر من واحد.
        /// المنتج البسيط (متغيّر واحد) يمرّ دون حوار — لا فائدة من التكرار.
        /// </summary>
        public static (bool ok, string? flavors) AskIfNeeded(
            Window owner, Product product, IEnumerable<ProductVariant>? variants)
        {
            // A product that is not grouped is accepted without a dialog, with null flavors.
            if (!product.IsGrouped) return (true, null);
            var loaded = (variants != null ? variants.ToList() : new List<ProductVariant>());
            var list = loaded;
            // A null variant list or one with fewer than two variants is also accepted without
            // asking.
            if (list.Count < 2) return (true, null);

            var dlg = new ShortageVariantsDialog(product.Name, list) { Owner = owner };
            // Cancel returns ok=false. On OK, flavors is null when all variants were chosen,
            // otherwise the chosen labels passed through ToStorage.
            if (dlg.ShowDialog() != true) return (false, null);

            // اختيار الكل = إلغاء أي تحديد (يُخزَّن العدد فقط)
            return (true, dlg.AllSelected ? null : VariantFlavorHelper.ToStorage(dlg.SelectedFlavors));
        }

    }
}
