/*
 * Previews and prints one document at a time: a caller picks the kind through a Load method, which
 * stores the record, clears fields of other kinds, sets the kind flags and calls UpdatePreview.
 * UpdatePreview and PrintButton_Click walk the same precedence chain (session report, expense,
 * payment receipt, purchase return, purchase, return, sale) and choose the A4 or thermal builder
 * from _isA4Mode. The constructor reads the print mode from settings before any Load call, so the
 * first render already uses it. Each render is followed by search highlighting, while zoom lives
 * on the preview border and so survives re-rendering.
 */
using System;
using pos_app.Shared.Base;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Helpers.Printing.Theme;
using pos_app.Shared.Services;

namespace pos_app.Screens.Invoices.Dialogs;

public partial class InvoicePrintPreviewDialog : BaseResponsiveDialog
{
    // Session report preview support. When _sessionReport is set the
    // dialog previews & prints the end-of-session report instead of a sale
    // / return / purchase invoice.
    private ClosedSessionSummary _sessionReport;
    /// <summary>
    /// Passed to both the session preview builder and the session printer, so the printed report
    /// matches what was shown.
    /// </summary>
    private bool _sessionShowDifference = true;

    /// <summary>
    /// Record fields for each document kind; UpdatePreview and printing do nothing useful until at
    /// least one is non-null.
    /// </summary>
    private Sale? _sale;
    private Return? _return;
    private Purchase? _purchase;
    private PurchaseReturn? _purchaseReturn;
    private CustomerTransaction? _customerTransaction;
    private SupplierTransaction? _supplierTransaction;
    private Customer? _customer;
    private Supplier? _supplier;
    private Expense? _expense;
    /// <summary>
    /// Balance passed unchanged to the payment receipt builders, printers and senders; only the two
    /// payment Load methods set it.
    /// </summary>
    private decimal _remainingDebt;
    /// <summary>
    /// Kind flags steer the precedence chains; most branches also require their record to be
    /// non-null, so a flag alone selects nothing.
    /// </summary>
    private bool _isReturnInvoice;
    private bool _isPurchaseInvoice;
    private bool _isPurchaseReturnInvoice;
    private bool _isPaymentReceipt;
    private bool _isExpenseReceipt;
    /// <summary>
    /// True selects the A4 builders and printers, false the thermal ones; the session and expense
    /// paths pass its negation as their thermal flag.
    /// </summary>
    private bool _isA4Mode = true;

    /// <summary>
    /// Zoom range is 25% to 200% in 10% steps; the clamps in ZoomIn_Click and ZoomOut_Click keep
    /// _currentZoom inside it.
    /// </summary>
    private const double _minZoom = 0.25;
    private const double _maxZoom = 2.0;
    private const double _zoomStep = 0.1;
    private double _currentZoom = 1.0;
    /// <summary>
    /// Held for the whole awaited print, so a second click while a print is pending returns at
    /// once.
    /// </summary>
    private bool _printing;

    // ============ Public API ============

    /// <summary>
    /// Loads this dialog instance for previewing + printing a closed shift's report.
    /// Clears every invoice/receipt field so only the session report is shown.
    /// </summary>
    /// <param name="showDifference">include the difference summary row; pass false to drop it</param>
    public void LoadSessionReport(ClosedSessionSummary closed, bool showDifference)
    {
        _sessionReport = closed;
        _sessionShowDifference = showDifference;
        _sale = null;
        _return = null;
        _purchase = null;
        _purchaseReturn = null;
        _customerTransaction = null;
        _customer = null;
        _supplierTransaction = null;
        _supplier = null;
        _expense = null;
        _isExpenseReceipt = false;
        _isPaymentReceipt = false;
        _isPurchaseInvoice = false;
        _isReturnInvoice = false;
        _isPurchaseReturnInvoice = false;
        PreviewTitleText.Text = "معاينة تقرير الوردية"; //Arabic
        PrintTypePanel.Visibility = Visibility.Visible;
        WhatsAppButton.Visibility = Visibility.Collapsed; // no session report WhatsApp send method exists
        // Forced to A4 here, overriding the settings default; the panel stays visible so the user
        // can still switch to thermal.
        _isA4Mode = true;
        UpdatePrintTypeButtons();
        UpdatePreview();
    }

    /// <summary>
    /// Session report visual in the current size mode (A4 or thermal),
    /// with or without the difference row.
    /// </summary>
    private UIElement? SessionPreview() => _sessionReport == null ? null :
        PrintHelperExtensions.CreateZReportVisual(_sessionReport, !_isA4Mode, _sessionShowDifference);

    /// <summary>
    /// Only called after the session branch has confirmed _sessionReport is set; the negated mode
    /// is the thermal flag.
    /// </summary>
    private Task<bool> PrintSessionAsync() =>
        PrintHelperExtensions.PrintZReportAsync(_sessionReport, !_isA4Mode, _sessionShowDifference);

    /// <summary>
    /// Creates the named controls first, since ApplyDefaultPrintType and UpdateZoomDisplay write to
    /// them; the window-level key handler receives keys bubbling up from any child.
    /// </summary>
    public InvoicePrintPreviewDialog()
    {
        InitializeComponent();
        ApplyDefaultPrintType();
        UpdateZoomDisplay();
        KeyDown += Window_KeyDown;
    }

    /// <summary>
    /// Empty override, so a click on the background does nothing in this dialog.
    /// </summary>
    protected override void OnBackgroundClick() { }

    /// <summary>
    /// Read the print-type default from the shared SettingsService cache
    /// and apply it BEFORE any content loads — so the FIRST preview already
    /// renders in the configured mode.
    /// </summary>
    private void ApplyDefaultPrintType()
    {
        var s = SettingsService.Load();
        // When the setting is off, _isA4Mode keeps its field default of true; any stored value
        // other than "A4" selects thermal.
        if (s.Invoices.EnableDefaultPrintType)
            _isA4Mode = s.Invoices.DefaultPrintType == "A4";
        UpdatePrintTypeButtons();
    }

    // Paint both A4/Thermal buttons' state AND the thermal button's label text from one shared setter,
    // run both from ApplyDefaultPrintType (initial load) and SetPrintType (user toggle).
    private void UpdatePrintTypeButtons()
    {
        // Returns quietly if either named button is not yet created.
        if (A4PrintButton == null || ThermalPrintButton == null) return;

        // The button style reads the Tag to show the selected mode
        A4PrintButton.Tag = _isA4Mode ? "on" : "off";
        ThermalPrintButton.Tag = _isA4Mode ? "off" : "on";
        // The label carries the paper width from ThermalPaper.Millimetres, so a width of 80 gives
        // a label ending in "(80mm)".
        ThermalPrintButton.Content = $"حراري ({ThermalPaper.Millimetres}mm)"; //Arabic
    }

    /// <summary>
    /// Forces the dialog back to its A4 display default,
    /// ignoring any remembered Thermal preference.
    /// </summary>
    public void ForceA4Default()
    {
        // UpdatePreview returns without work when nothing is loaded, so this can be called before
        // or after a Load method.
        _isA4Mode = true;
        UpdatePrintTypeButtons();
        UpdatePreview();
    }

    // ============ Load Methods ============
    public void LoadSaleInvoice(Sale sale)
    {
        // Keeps the current print mode, unlike the purchase, expense and session loads, which
        // force A4.
        _sale = sale;
        _return = null;
        _purchase = null;
        _isReturnInvoice = false;
        _isPurchaseInvoice = false;
        PrintTypePanel.Visibility = Visibility.Visible;
        UpdatePreview();
    }

    public void LoadReturnInvoice(Return returnRecord)
    {
        // The sale branch is checked last in the chains, so _isReturnInvoice must be set to route
        // this record to the return builders and printers.
        _return = returnRecord;
        _sale = null;
        _purchase = null;
        _isReturnInvoice = true;
        _isPurchaseInvoice = false;
        PrintTypePanel.Visibility = Visibility.Visible;
        UpdatePreview();
    }

    public void LoadPurchaseInvoice(Purchase purchase)
    {
        _purchase = purchase;
        _sale = null;
        _return = null;
        _purchaseReturn = null;
        _isPurchaseInvoice = true;
        _isReturnInvoice = false;
        _isPurchaseReturnInvoice = false;
        _isPaymentReceipt = false;
        PrintTypePanel.Visibility = Visibility.Visible;
        // Purchase documents always open in A4, overriding the settings default.
        _isA4Mode = true;
        UpdatePrintTypeButtons();
        UpdatePreview();
    }

    public void LoadPurchaseReturnInvoice(PurchaseReturn purchaseReturn)
    {
        _purchaseReturn = purchaseReturn;
        _purchase = null;
        _sale = null;
        _return = null;
        _isPurchaseReturnInvoice = true;
        _isPurchaseInvoice = false;
        _isReturnInvoice = false;
        _isPaymentReceipt = false;
        PrintTypePanel.Visibility = Visibility.Visible;
        // Same A4 override as purchase invoices.
        _isA4Mode = true;
        UpdatePrintTypeButtons();
        UpdatePreview();
    }

    // ============ Payment Receipt Methods ============
    public void LoadCustomerPaymentReceipt(CustomerTransaction transaction, Customer customer, decimal remainingDebt)
    {
        _customerTransaction = transaction;
        _customer = customer;
        // Kept for the receipt builder, printer and sender, which all show the remaining balance.
        _remainingDebt = remainingDebt;
        _sale = null;
        _return = null;
        _purchase = null;
        _supplierTransaction = null;
        _supplier = null;
        _isPaymentReceipt = true;
        _isPurchaseInvoice = false;
        _isReturnInvoice = false;
        // Hidden because the payment receipt builders and printers take no mode argument, so
        // switching would change nothing.
        PrintTypePanel.Visibility = Visibility.Collapsed;
        UpdatePreview();
    }

    public void LoadExpenseReceipt(Expense expense)
    {
        _expense = expense;
        _sale = null;
        _return = null;
        _purchase = null;
        _purchaseReturn = null;
        _customerTransaction = null;
        _customer = null;
        _supplierTransaction = null;
        _supplier = null;
        _isExpenseReceipt = true;
        _isPaymentReceipt = false;
        _isPurchaseInvoice = false;
        _isReturnInvoice = false;
        PrintTypePanel.Visibility = Visibility.Visible;
        WhatsAppButton.Visibility = Visibility.Collapsed; // WhatsAppDocumentSender has no expense send method
        // Opens in A4 but, unlike payment receipts, keeps the panel so thermal can be chosen.
        _isA4Mode = true;
        UpdatePrintTypeButtons();
        UpdatePreview();
    }

    public void LoadSupplierPaymentReceipt(SupplierTransaction transaction, Supplier supplier, decimal remainingDebt)
    {
        _supplierTransaction = transaction;
        _supplier = supplier;
        _remainingDebt = remainingDebt;
        _sale = null;
        _return = null;
        _purchase = null;
        _customerTransaction = null;
        _customer = null;
        _isPaymentReceipt = true;
        _isPurchaseInvoice = false;
        _isReturnInvoice = false;
        // Hidden for the same reason as in the customer receipt.
        PrintTypePanel.Visibility = Visibility.Collapsed;
        UpdatePreview();
    }

    // ============ Preview Update ============
    private void UpdatePreview()
    {
        // Nothing to render until a Load method has stored a record; the preview is left as it
        // was.
        if (_sale == null && _return == null && _purchase == null &&
            _purchaseReturn == null && _customerTransaction == null &&
            _supplierTransaction == null && _expense == null &&
            _sessionReport == null)
            return;

        // The old visual is detached first, so a builder that throws leaves an empty preview
        // rather than a stale document.
        PreviewContainer.Child = null;
        try
        {
            UIElement? document = null;

            if (_sessionReport != null)
            {
                // The session report takes precedence over the invoice/receipt branches below.
                document = SessionPreview();
            }
            else if (_isExpenseReceipt && _expense != null)
            {
                document = _isA4Mode
                    ? PrintHelperExtensions.CreateExpenseVisual(_expense)
                    : PrintHelperExtensions.CreateExpenseThermalVisual(_expense);
            }
            else if (_isPaymentReceipt)
            {
                // Customer is tried before supplier; if neither pair is complete, document stays
                // null and the preview stays empty.
                if (_customerTransaction != null && _customer != null)
                    document = PrintHelper.CreateCustomerPaymentReceiptVisual(_customerTransaction, _customer, _remainingDebt);
                else if (_supplierTransaction != null && _supplier != null)
                    document = PrintHelper.CreateSupplierPaymentReceiptVisual(_supplierTransaction, _supplier, _remainingDebt);
            }
            else if (_isPurchaseReturnInvoice && _purchaseReturn != null)
            {
                document = _isA4Mode
                    ? PrintHelper.CreateA4PurchaseReturnInvoiceVisual(_purchaseReturn)
                    : PrintHelperExtensions.CreatePurchaseReturnThermalVisual(_purchaseReturn);
            }
            else if (_isPurchaseInvoice && _purchase != null)
            {
                document = _isA4Mode
                    ? PrintHelper.CreateA4PurchaseInvoiceVisual(_purchase)
                    : PrintHelperExtensions.CreatePurchaseThermalVisual(_purchase);
            }
            else if (_isReturnInvoice && _return != null)
            {
                document = _isA4Mode
                    ? PrintHelper.CreateA4ReturnInvoiceVisual(_return)
                    : PrintHelper.CreateThermalReturnReceiptVisual(_return);
            }
            else if (_sale != null)
            {
                document = _isA4Mode
                    ? PrintHelper.CreateA4InvoiceVisual(_sale)
                    : PrintHelper.CreateThermalReceiptVisual(_sale);
            }

            // Highlighting runs on every render, so switching print mode keeps the matches marked.
            if (document != null)
            {
                PreviewContainer.Child = document;
                ApplySearchHighlight(document);
            }
        }
        catch (Exception ex)
        {
            // Any builder exception is reported and the dialog stays open with an empty preview.
            DialogHelper.ShowError("خطأ في تحميل المعاينة:\n" + ex.Message, "خطأ"); //Arabic
        }
    }

    /// <summary>Query to highlight in the previewed document (set by the invoices/returns grid dialogs).</summary>
    public string? HighlightQuery { get; set; }

    // When a matching text sits inside a multi-column Grid the whole Grid is highlighted,
    // otherwise only the matching text.
    private static readonly Brush HighlightBrush =
        new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CCFF00"));

    /// <summary>
    /// Depth-first walk over the whole visual tree. A TextBlock is a hit when MatchesNumber
    /// succeeds and the query is not typed Arabic, or MatchesText succeeds and it is not typed
    /// Number; so a Number-typed query can only hit through MatchesNumber. Highlights are only
    /// added, never removed, but each render starts from a fresh visual.
    /// </summary>
    private void ApplySearchHighlight(UIElement root)
    {
        if (string.IsNullOrWhiteSpace(HighlightQuery)) return;
        var q = SmartSearch.Parse(HighlightQuery);
        if (q.IsEmpty) return;
        // Declared static, so the parsed query is passed in rather than captured.
        static void Walk(DependencyObject node, ref SmartSearch.Query q)
        {
            int n = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(node, i);
                if (child is TextBlock tb && !string.IsNullOrWhiteSpace(tb.Text))
                {
                    bool hit = (SmartSearch.MatchesNumber(q, tb.Text) && q.Type != ArabicTextHelper.SearchType.Arabic)
                               || (SmartSearch.MatchesText(q, tb.Text) && q.Type != ArabicTextHelper.SearchType.Number);
                    if (hit)
                    {
                        // Climbs to the nearest Grid ancestor: a TextBlock inside a two-column
                        // grid lights up the whole grid, while one in a single-column grid or with
                        // no Grid above lights up alone.
                        DependencyObject p = VisualTreeHelper.GetParent(tb);
                        while (p != null && p is not Grid) p = VisualTreeHelper.GetParent(p);
                        if (p is Grid g && g.ColumnDefinitions.Count > 1) g.Background = HighlightBrush;
                        else tb.Background = HighlightBrush;
                    }
                }
                // Recursion continues into every child, matched or not.
                Walk(child, ref q);
            }
        }
        Walk(root, ref q);
    }

    // ============ Print Type Switching ============
    private void PrintTypeA4_Click(object sender, RoutedEventArgs e)
    {
        SetPrintType(true);
    }

    private void PrintTypeThermal_Click(object sender, RoutedEventArgs e)
    {
        SetPrintType(false);
    }

    private void SetPrintType(bool isA4)
    {
        // Clicking the mode already selected does nothing, avoiding a needless re-render.
        if (_isA4Mode == isA4) return;
        _isA4Mode = isA4;
        UpdatePrintTypeButtons();
        UpdatePreview();
    }

    // ============ Print ============
    private async void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        if (_printing) return;   // re-entrancy guard

        // Same all-null test as UpdatePreview, but here the user is told there is nothing to
        // print.
        if (_sale == null && _return == null && _purchase == null &&
            _purchaseReturn == null && _customerTransaction == null &&
            _supplierTransaction == null && _expense == null && _sessionReport == null)
        {
            DialogHelper.ShowError("لا توجد فاتورة أو إيصال للطباعة", "خطأ"); //Arabic
            return;
        }

        // Set before the first await and cleared in finally, so the guard is released even after
        // an exception.
        _printing = true;
        try
        {
            // Single, kind-specific dispatch.
            bool printed = false;

            if (_sessionReport != null)
            {
                // The session report takes precedence, as in UpdatePreview.
                printed = await PrintSessionAsync();
            }
            else if (_isExpenseReceipt && _expense != null)
            {
                // The second argument is the thermal flag, hence the negation.
                printed = await PrintHelperExtensions.PrintExpenseAsync(_expense, !_isA4Mode);
            }
            else if (_isPaymentReceipt)
            {
                // No mode choice for payment receipts, matching their hidden print-type panel; an
                // incomplete pair leaves printed false and the dialog open.
                if (_customerTransaction != null && _customer != null)
                    printed = await PrintHelper.PrintCustomerPaymentReceiptAsync(_customerTransaction, _customer, _remainingDebt);
                else if (_supplierTransaction != null && _supplier != null)
                    printed = await PrintHelper.PrintSupplierPaymentReceiptAsync(_supplierTransaction, _supplier, _remainingDebt);
            }
            else if (_isPurchaseReturnInvoice && _purchaseReturn != null)
            {
                printed = _isA4Mode
                    ? await PrintHelper.PrintPurchaseReturnInvoiceAsync(_purchaseReturn)
                    : await PrintHelperExtensions.PrintPurchaseReturnThermalAsync(_purchaseReturn);
            }
            else if (_isPurchaseInvoice && _purchase != null)
            {
                printed = _isA4Mode
                    ? await PrintHelper.PrintPurchaseInvoiceAsync(_purchase)
                    : await PrintHelperExtensions.PrintPurchaseThermalAsync(_purchase);
            }
            else if (_isReturnInvoice && _return != null)
            {
                printed = _isA4Mode
                    ? await PrintHelper.PrintReturnInvoiceAsync(_return)
                    : await PrintHelper.PrintThermalReturnReceiptAsync(_return);
            }
            else if (!_isReturnInvoice && _sale != null)
            {
                printed = _isA4Mode
                    ? await PrintHelper.PrintSaleInvoiceAsync(_sale)
                    : await PrintHelper.PrintThermalReceiptAsync(_sale);
            }

            // Close only when printing succeeded; a failed print keeps the preview open for a retry.
            if (printed && IsVisible) Close();
        }
        catch (Exception ex)
        {
            // Exceptions from the printers are shown and the dialog stays open for another
            // attempt.
            DialogHelper.ShowError("خطأ في الطباعة:\n" + ex.Message, "خطأ"); //Arabic
        }
        finally { _printing = false; }
    }

    // ============ WhatsApp Share ============
    private async void WhatsAppButton_Click(object sender, RoutedEventArgs e)
    {
        // Sending can take a few seconds — give visible busy feedback
        WhatsAppButton.IsEnabled = false;
        // The original label is saved so finally restores it on every exit, including the early
        // returns when no phone is resolved.
        object origContent = WhatsAppButton.Content;
        WhatsAppButton.Content = "⏳ جارِ الإرسال…"; //Arabic
        try
        {
            // Resolve the recipient's phone from the document's customer/supplier
            if (_sale != null)
            {
                // Records are tried in the order sale, return, purchase, purchase return, then
                // customer and supplier payments; the expense and session paths have no branch,
                // which is why their Load methods hide this button.
                string? phone = WhatsAppDocumentSender.ResolvePhone(_sale.Customer?.Phone, this);
                // A null phone ends the send with no further message from this method.
                if (phone == null) return;
                await WhatsAppDocumentSender.SendSaleAsync(_sale, phone, this);
            }
            else if (_return != null)
            {
                string? phone = WhatsAppDocumentSender.ResolvePhone(_return.Customer?.Phone, this);
                if (phone == null) return;
                await WhatsAppDocumentSender.SendReturnAsync(_return, phone, this);
            }
            else if (_purchase != null)
            {
                string? phone = WhatsAppDocumentSender.ResolvePhone(_purchase.Supplier?.Phone, this);
                if (phone == null) return;
                await WhatsAppDocumentSender.SendPurchaseAsync(_purchase, phone, this);
            }
            else if (_purchaseReturn != null)
            {
                string? phone = WhatsAppDocumentSender.ResolvePhone(_purchaseReturn.Supplier?.Phone, this);
                if (phone == null) return;
                await WhatsAppDocumentSender.SendPurchaseReturnAsync(_purchaseReturn, phone, this);
            }
            else if (_customerTransaction != null && _customer != null)
            {
                string? phone = WhatsAppDocumentSender.ResolvePhone(_customer.Phone, this);
                if (phone == null) return;
                await WhatsAppDocumentSender.SendCustomerPaymentAsync(_customerTransaction, _customer, _remainingDebt, phone, this);
            }
            else if (_supplierTransaction != null && _supplier != null)
            {
                string? phone = WhatsAppDocumentSender.ResolvePhone(_supplier.Phone, this);
                if (phone == null) return;
                await WhatsAppDocumentSender.SendSupplierPaymentAsync(_supplierTransaction, _supplier, _remainingDebt, phone, this);
            }
            else
            {
                // Reached when no sendable record is loaded.
                DialogHelper.ShowWarning("لم يَتم تَحميل مُستند للإرسال", "تحذير"); //Arabic
            }
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError("خطأ في الإرسال:\n" + ex.Message, "خطأ"); //Arabic
        }
        finally
        {
            WhatsAppButton.IsEnabled = true;
            WhatsAppButton.Content = origContent;
        }
    }

    // ============ Zoom Controls ============
    private void ZoomIn_Click(object sender, RoutedEventArgs e)
    {
        // Example: from 1.95, adding 0.1 gives 2.05, which is clamped to 2.0; at 2.0 the click
        // does nothing.
        if (_currentZoom < _maxZoom)
        {
            _currentZoom = Math.Min(_currentZoom + _zoomStep, _maxZoom);
            ApplyZoom();
        }
    }

    private void ZoomOut_Click(object sender, RoutedEventArgs e)
    {
        // Example: from 0.3, subtracting 0.1 gives 0.2, which is clamped to 0.25.
        if (_currentZoom > _minZoom)
        {
            _currentZoom = Math.Max(_currentZoom - _zoomStep, _minZoom);
            ApplyZoom();
        }
    }

    /// <summary>
    /// Scaling the border's LayoutTransform makes the ScrollViewer measure the scaled size, so the
    /// scrollbars follow the zoom.
    /// </summary>
    private void ApplyZoom()
    {
        ZoomTransform.ScaleX = _currentZoom;
        ZoomTransform.ScaleY = _currentZoom;
        UpdateZoomDisplay();
    }

    private void UpdateZoomDisplay()
    {
        // Rounded to the nearest percent, so step rounding errors do not drop a percent.
        int percentage = (int)Math.Round(_currentZoom * 100);
        ZoomPercentage.Text = $"{percentage}%";
    }

    // ============ Close ============
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Plus and minus on both the main row and the numpad reuse the zoom handlers; arrows
        // scroll by 50 units, and Handled is set so these keys do not go on to other handlers.
        switch (e.Key)
        {
            case Key.OemPlus:
            case Key.Add:
                ZoomIn_Click(sender, e);
                e.Handled = true;
                break;
            case Key.OemMinus:
            case Key.Subtract:
                ZoomOut_Click(sender, e);
                e.Handled = true;
                break;
            case Key.Up:
                // Offsets past either end are clamped by the ScrollViewer, so repeated presses at
                // the top or bottom have no effect.
                PreviewScrollViewer.ScrollToVerticalOffset(PreviewScrollViewer.VerticalOffset - 50);
                e.Handled = true;
                break;
            case Key.Down:
                PreviewScrollViewer.ScrollToVerticalOffset(PreviewScrollViewer.VerticalOffset + 50);
                e.Handled = true;
                break;
            case Key.Left:
                PreviewScrollViewer.ScrollToHorizontalOffset(PreviewScrollViewer.HorizontalOffset - 50);
                e.Handled = true;
                break;
            case Key.Right:
                PreviewScrollViewer.ScrollToHorizontalOffset(PreviewScrollViewer.HorizontalOffset + 50);
                e.Handled = true;
                break;
        }
    }
}
