/*
 * Captures a supplier's barcodes one scan at a time and saves them as one numbered batch through
 * the draft service. Each Enter in the scan box looks up the product and its largest pack, then
 * either adds a new row at the top of the grid or raises the repeat count of an existing row.
 * After every change, RenumberAndSummarise restamps scan order and rebuilds the totals. Save sends
 * the rows oldest-first and exposes the batch number and row count to the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using pos_app.Models;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Purchases.Dialogs
{
    /// <summary>
    /// Out-of-band barcode capture. Barcodes are scanned into the plain box here
    /// — no supplier page, no invoice navigation — and saved as ONE numbered batch when the
    /// operator presses Save.
    /// </summary>
    public partial class ScanCaptureDialog : BaseResponsiveDialog
    {
        /// <summary>
        /// Both services stay null when the parameterless constructor is used alone, so every scan
        /// is stored as unknown and Save stops with an error.
        /// </summary>
        private readonly IProductService? _productService;
        private readonly IAiPurchaseDraftService? _draftService;
        private readonly int _supplierId;
        /// <summary>
        /// Newest scan sits at index 0, which is what Undo and the renumbering rely on.
        /// </summary>
        private readonly ObservableCollection<ScanRow> _rows = new ObservableCollection<ScanRow>();

        public int SavedCount { get; private set; }
        public int SavedBatchNo { get; private set; }

        public ScanCaptureDialog()
        {
            InitializeComponent();
            ScansGrid.ItemsSource = _rows;
        }

        public ScanCaptureDialog(int supplierId, string supplierName,
                                 IProductService productService, IAiPurchaseDraftService draftService) : this()
        {
            _supplierId = supplierId;
            _productService = productService;
            _draftService = draftService;
            SupplierLabel.Text = supplierName ?? string.Empty;
            // Focus is set on Loaded because the box cannot take focus before the window is shown.
            Loaded += (_, _) => ScanBox.Focus();
        }

        private async void ScanBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            var code = ScanBox.Text?.Trim() ?? string.Empty;
            // The box is cleared before the await, so the scanner can send the next code while the
            // lookup is still running.
            ScanBox.Clear();            // always cleared — next scan is instant
            if (string.IsNullOrWhiteSpace(code)) return;

            // Product + root pack snapshot. The pack resolve is gated by the same flag as the
            // invoice box.
            Product? product = null;
            LargestPack? pack = null;
            if (_productService != null)
            {
                try
                {
                    product = await _productService.GetProductByBarcodeAsync(code);
                    // The pack is fetched only for a known product, and only while pack-quantity
                    // mode is on; otherwise PackUnits stays 0.
                    if (product != null && PackQuantityMode.On)
                    {
                        var packs = await _productService.GetLargestPacksAsync(new[] { product.Id });
                        if (packs.TryGetValue(product.Id, out var lp)) pack = lp;
                    }
                }
                catch (Exception) { /* never block a scan on a lookup failure — stored as unknown */ }
            }

            // Matching is ordinal and ignores case, so "ab12" and "AB12" count as one row.
            var existing = _rows.FirstOrDefault(r => string.Equals(r.Barcode, code, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.Times += 1;                       // repeated scan → ×N
                ScansGrid.Items.Refresh();
                // The error sound tells the operator the code was already in the list; the row
                // stays where it is.
                SoundManager.PlayError();
            }
            else
            {
                var row = new ScanRow
                {
                    ScanOrder   = _rows.Count + 1,
                    Barcode     = code,
                    ProductId   = product?.Id,
                    ProductName = product?.Name,
                    Stock       = product?.Quantity,
                    PackUnits   = pack?.Units ?? 0,
                    PackName    = pack?.Name,
                    Times       = 1
                };
                _rows.Insert(0, row);
                SoundManager.PlayScanBeep();
            }
            RenumberAndSummarise();
            ScanBox.Focus();
        }

        /// <summary>Re-stamps scan_order from the current on-screen order (oldest = 1).</summary>
        private void RenumberAndSummarise()
        {
            // Counts from the bottom of the grid. For rows [C, B, A] with C the newest, A gets 1,
            // B gets 2 and C gets 3.
            for (int i = 0; i < _rows.Count; i++) _rows[_rows.Count - 1 - i].ScanOrder = i + 1;
            // The total is scans, not rows: two rows with Times 1 and 3 show 4.
            CountLabel.Text = _rows.Sum(r => r.Times).ToString();

            var unknown = _rows.Count(r => r.IsUnknown);
            var repeats = _rows.Count(r => r.IsRepeat);
            // The summary shows the row count, the number of rows scanned more than once and the
            // number of unresolved barcodes, leaving out any part that is zero.
            var parts = new List<string> { $"{_rows.Count} صنفاً" };
            if (repeats > 0) parts.Add($"{repeats} مكرّر");
            if (unknown > 0) parts.Add($"{unknown} باركود غير معروف");
            SummaryLabel.Text = string.Join("  ·  ", parts);
            ScansGrid.Items.Refresh();
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            if (_rows.Count == 0) return;
            // Index 0 is the newest row. A repeated code is removed whole, not reduced by one.
            _rows.RemoveAt(0);          // the newest scan
            RenumberAndSummarise();
            ScanBox.Focus();
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_rows.Count == 0)
            {
                DialogHelper.ShowWarning("لم تُمسح أي باركودات بعد.", "تحذير");
                return;
            }
            SaveButton.IsEnabled = false;
            try
            {
                if (_draftService == null)
                {
                    DialogHelper.ShowError("تعذّر الوصول إلى خدمة الالتقاط.", "خطأ");
                    return;
                }
                // Rows are sent in ascending scan order, oldest first, and each row carries its
                // repeat count as ScanCount.
                var ordered = _rows.OrderBy(r => r.ScanOrder).Select(r => new AiScanCapture
                {
                    SupplierId  = _supplierId,
                    ScanOrder   = r.ScanOrder,
                    Barcode     = r.Barcode,
                    ProductId   = r.ProductId,
                    ProductName = r.ProductName,
                    ScanCount   = r.Times
                }).ToList();
                SavedBatchNo = await _draftService.SaveScanBatchAsync(_supplierId, ordered);
                // SavedCount counts distinct rows, not total scans.
                SavedCount = ordered.Count;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open with its rows kept, so the operator can retry.
                DialogHelper.ShowError("تعذّر حفظ القائمة: " + ex.Message, "خطأ");
            }
            finally
            {
                SaveButton.IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>One captured scan line (barcode + resolved product + count).</summary>
        public class ScanRow
        {
            public int ScanOrder { get; set; }
            public string Barcode { get; set; } = string.Empty;
            public int? ProductId { get; set; }
            public string? ProductName { get; set; }
            public double? Stock { get; set; }     // current stock of the unit that was scanned
            /// <summary>
            /// StockText receives this value as given, including 0 when no pack was resolved.
            /// </summary>
            public int PackUnits { get; set; }     // root-pack multiplier; 0|1 = no pack
            public string? PackName { get; set; }  // pack label ("صندوق 12")
            public bool IsUnknown => ProductId == null;
            public bool IsRepeat => Times > 1;
            /// <summary>
            /// A null ProductName, which is every unknown barcode, shows the fallback label.
            /// </summary>
            public string DisplayName => ProductName ?? "؟ باركود غير معروف في المخزون";

            // Snapshot of the scanned unit when it was scanned, rendered consistently with the
            // invoice grid via the shared helper.
            public string StockText => Stock.HasValue
                ? PurchaseBoxStock.StockText(
                    Stock.Value,
                    PackUnits,
                    PackName,
                    PackQuantityMode.On,                       // snapshot is gated like the invoice grid
                    "0.##",
                    System.Globalization.CultureInfo.CurrentCulture)
                : "—";

            /// <summary>
            /// The count is shown only for repeats, for example "×3"; a single scan shows nothing.
            /// </summary>
            public string TimesText => Times <= 1 ? string.Empty : $"×{Times}";
            public int Times { get; set; } = 1;
        }
    }
}
