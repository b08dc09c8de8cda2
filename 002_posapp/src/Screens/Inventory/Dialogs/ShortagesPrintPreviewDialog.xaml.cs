/*
 * Shows the shortage rows as thermal receipt pages inside PagesHost, and lets the user zoom, print
 * them, or send them as a PDF over WhatsApp. The constructor stores the rows and calls Rebuild,
 * which gets Grid pages from BuildPages and wraps at most MaxPreviewPages of them in white,
 * shadowed borders. The zoom buttons and Ctrl plus the mouse wheel all go through SetZoom, which
 * scales the host's layout transform. Printing passes a page factory to the print helper, which
 * supplies the page height. Sending rebuilds every page, with no preview cap, and sends them to
 * each distinct admin phone set to receive reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Helpers.Printing;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs
{
    /// <summary>
    /// معاينة قائمة النواقص بطباعة حراريّة مدمجة، مع التكبير/التصغير والطباعة والإرسال عبر واتساب.
    /// المعاينة لا تزيد على {MaxPreviewPages} صفحة (لا ينطبق على الملف المُرسَل).
    /// </summary>
    public partial class ShortagesPrintPreviewDialog : Window
    {
        /// <summary>عدد الصفحات المعروضة في المعاينة كحدّ أقصى (لا ينطبق على الملف المُرسَل).</summary>
        private const int MaxPreviewPages = 30;

        private const double MinZoom = 0.3;
        private const double MaxZoom = 2.0;
        private const double ZoomStep = 0.1;

        /// <summary>
        /// Never null after construction; CurrentRows hands out copies, so the callers below work
        /// on their own lists.
        /// </summary>
        private readonly List<ShortageReportRow> _allRows;

        private const bool _thermal = true;      // حراريّة فقط
        private const bool _merged  = true;      // مدمج

        /// <summary>أقصى ارتفاع لصفحة الطابعة الحراريّة (يُحسب مرة واحدة).</summary>
        private double _thermalPageHeight;

        /// <summary>
        /// Set while an asynchronous print runs, so a second click returns at once instead of
        /// starting another job.
        /// </summary>
        private bool _printing;

        public ShortagesPrintPreviewDialog() : this(new List<ShortageReportRow>()) { }

        public ShortagesPrintPreviewDialog(List<ShortageReportRow> rows)
        {
            InitializeComponent();
            // A null list becomes empty, so the dialog still opens, with printing and sending
            // disabled.
            _allRows = rows ?? new List<ShortageReportRow>();
            // Runs after InitializeComponent because Rebuild uses PagesHost and the buttons.
            Rebuild();
        }

        /// <summary>الصفوف المعروضة حاليًا: نسخة من جميع الصفوف.</summary>
        private List<ShortageReportRow> CurrentRows() => _allRows.ToList();

        /// <summary>صفحات المعاينة والملف المرسل.</summary>
        private List<Grid> BuildPages() => BuildPages(CurrentRows(), _merged, ThermalHeight());

        private static List<Grid> BuildPages(List<ShortageReportRow> rows, bool merged, double thermalHeight)
        {
            // تُبنى أولًا صفحة واحدة بلا تقسيم؛ إن تجاوزت الارتفاع المتاح تُقسَّم على عدة صفحات.
            var first = ShortagesReportBuilder.CreateThermalPages(rows, merged, 0);
            // The pass with height 0 yields one unsplit page. Its DesiredSize plus a 40 margin is
            // compared to the paper height: for example, 900 + 40 <= 1000 keeps the single page,
            // while 980 + 40 rebuilds the pages split at thermalHeight. This reads first[0], so
            // the builder must return at least one page.
            if (first[0].DesiredSize.Height + 40 <= thermalHeight)
                return first;
            return ShortagesReportBuilder.CreateThermalPages(rows, merged, thermalHeight);
        }

        /// <summary>ارتفاع ورقة الحراريّة المتاحة — يُحسب مرة واحدة.</summary>
        private double ThermalHeight()
        {
            // Zero or less means not yet computed, so the helper is called only until it gives a
            // positive height.
            if (_thermalPageHeight <= 0) _thermalPageHeight = PrintHelperExtensions.ThermalMaxPageHeight();
            return _thermalPageHeight;
        }

        private void Rebuild()
        {
            // Old pages are removed first so that repeated rebuilds do not stack pages.
            PagesHost.Children.Clear();

            // With no rows, nothing is previewed and both actions stay disabled.
            if (CurrentRows().Count == 0)
            {
                PrintButton.IsEnabled = false;
                WhatsAppButton.IsEnabled = false;
                return;
            }

            PrintButton.IsEnabled = true;
            WhatsAppButton.IsEnabled = true;

            var pages = BuildPages();
            int previewCount = 0;

            foreach (var page in pages)
            {
                // All pages are still built; only the first 30 are shown.
                if (previewCount >= MaxPreviewPages) break;

                var border = new Border
                {
                    Background = Brushes.White,
                    Child      = page,
                    Margin     = new Thickness(0, 0, 0, 18),
                    Effect     = new DropShadowEffect
                    {
                        Color      = Colors.Black,
                        BlurRadius = 16,
                        ShadowDepth = 0,
                        Opacity    = 0.3
                    }
                };
                PagesHost.Children.Add(border);
                previewCount++;
            }
        }

        // ========== إدارة التكبير والتصغير ==========

        private double _zoom = 1.0;

        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            SetZoom(_zoom + 0.1);
        }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            SetZoom(_zoom - 0.1);
        }

        private void SetZoom(double z)
        {
            // Clamps to the range 0.3 to 2.0, so at 2.0 another step stays at 2.0. The label
            // rounds the value to the nearest percent, so 1.3 shows as "130%".
            _zoom = Math.Max(0.3, Math.Min(z, 2.0));
            ZoomTransform.ScaleX = _zoom;
            ZoomTransform.ScaleY = _zoom;
            ZoomPercentage.Text = $"{(int)Math.Round(_zoom * 100)}%";
        }

        private void PreviewScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Zooms only when Ctrl alone is held. Marking the event handled stops the wheel from
            // also scrolling; otherwise the wheel scrolls as usual.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                SetZoom(_zoom + (e.Delta > 0 ? 0.1 : -0.1));
                e.Handled = true;
            }
        }

        private async void Print_Click(object sender, RoutedEventArgs e)
        {
            if (_printing) return;
            _printing = true;
            PrintButton.IsEnabled = false;

            try
            {
                // Rows and the merge flag go into locals so the factory captures a fixed snapshot.
                // The helper calls it with its own page height h.
                var rows = CurrentRows();
                bool merged = _merged;
                await PrintHelperExtensions.PrintThermalReportAsync(h => ShortagesReportBuilder.CreateThermalPages(rows, merged, h),
                    "قائمة النواقص");
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"خطأ في الطباعة:\n{ex.Message}", "خطأ");
            }
            finally
            {
                _printing = false;
                // Re-enabled only when rows exist, in line with Rebuild.
                PrintButton.IsEnabled = _allRows.Count > 0;
            }
        }

        private async void WhatsApp_Click(object sender, RoutedEventArgs e)
        {
            // Keeps only recipients flagged for the daily report who have a non-blank phone, trims
            // the numbers and removes duplicates. A null recipient list gives an empty list.
            var recipients = WhatsAppCentralSettings.Get().AdminRecipients?
                .Where(r => r.ReceiveDailyReport && !string.IsNullOrWhiteSpace(r.Phone))
                .Select(r => r.Phone.Trim())
                .Distinct()
                .ToList() ?? new List<string>();
            if (recipients.Count == 0)
            {
                DialogHelper.ShowWarning(
                    "لا يوجد مسؤولون معيَّنون لاستقبال التقارير.\n\n" +
                    "أضِفهم من: الإعدادات ← واتساب ← المستلِمون (مع تفعيل «استقبال التقرير»).",
                    "تحذير");
                return;
            }

            // The snapshot supplies the item count and the number of distinct category names for
            // the message text.
            var snapshot = CurrentRows();
            WhatsAppButton.IsEnabled = false;
            try
            {
                var pdfName = $"قائمة-النواقص-{DateTime.Now:yyyyMMdd-HHmm}.pdf";
                var msg = $"🧾 *قائمة النواقص*\n\n• {snapshot.Count} صنف" +
                          $"\n• {snapshot.Select(r => r.CategoryName).Distinct().Count()} تصنيف" +
                          $"\n• {DateTime.Now:yyyy-MM-dd HH:mm}" +
                          $"\n\nمنظومة المنارة";
                // BuildPages reads the rows again and builds every page, not just the previewed
                // ones.
                await WhatsAppDocumentSender.SendVisualPagesToManyAsync(BuildPages(), pdfName, msg, recipients, this);
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"تعذّر الإرسال:\n{ex.Message}", "خطأ");
            }
            finally { WhatsAppButton.IsEnabled = true; }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
