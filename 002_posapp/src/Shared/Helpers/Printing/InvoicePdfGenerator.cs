/*
 * Saves printable documents as PDF by rasterizing WPF pages. Each Save method gets a list of A4
 * grids from a page builder and passes them to BuildPdf. BuildPdf lays out each grid at A4 size,
 * renders it to a 192 DPI JPEG through RenderToImage, and draws that image over the whole of a new
 * A4 PDF page. Only images are drawn, so the PDF pages hold pixels rather than selectable text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using pos_app.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace pos_app.Shared.Helpers.Printing;

/// <summary>
/// إنشاء PDF للفواتير والسندات — كل صفحة A4 تُرسم صورةً وتوضع في صفحة PDF (PdfSharp + WPF).
/// </summary>
public static class InvoicePdfGenerator
{
    const double A4_WIDTH_PX  = 794.0;   // 210mm at 96 DPI
    const double A4_HEIGHT_PX = 1123.0;  // 297mm at 96 DPI

    // 192 DPI (2x) — يجعل ملفات PDF الناتجة أوضح
    // وعلى الرغم من أن حجم الملف في الذاكرة سيكون أكبر، لكن جودة النص تتحسن بشكل ملحوظ
    const double RENDER_DPI = 192.0;


    /// <summary>
    /// Render scale relative to WPF's 96 units per inch; it is 2 at 192 DPI.
    /// </summary>
    const double SCALE = RENDER_DPI / 96.0;

    const int JPEG_QUALITY = 95;

    /// <summary>
    /// إنشاء فاتورة بيع PDF
    /// </summary>
    public static void SaveSaleInvoice(Sale sale, string outputPath)
    {
        if (sale == null) throw new ArgumentNullException(nameof(sale));
        if (string.IsNullOrWhiteSpace(outputPath)) throw new ArgumentException("outputPath required", nameof(outputPath));

        // A missing target folder is created first. A bare file name has an empty directory part
        // and is skipped here.
        var dir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

        var pages = A4InvoiceBuilder.CreateInvoicePages(sale);
        BuildPdf(pages, outputPath);
    }

    /// <summary>
    /// إنشاء فاتورة مرتجع PDF
    /// </summary>
    public static void SaveReturnInvoice(Return returnRecord, string outputPath)
    {
        if (returnRecord == null) throw new ArgumentNullException(nameof(returnRecord));

        var dir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

        var pages = A4InvoiceBuilder.CreateReturnInvoicePages(returnRecord);
        BuildPdf(pages, outputPath);
    }

    public static void SavePurchaseInvoice(Purchase purchase, string outputPath)
    {
        var pages = A4PurchaseInvoiceBuilder.CreateInvoicePages(purchase);
        BuildPdf(pages, outputPath);
    }

    public static void SavePurchaseReturnInvoice(PurchaseReturn ret, string outputPath)
    {
        var pages = A4PurchaseReturnInvoiceBuilder.CreateInvoicePages(ret);
        BuildPdf(pages, outputPath);
    }

    public static void SaveStockTransfer(StockTransfer transfer, string outputPath)
    {
        var pages = StockTransferVoucherBuilder.CreateVoucherPages(transfer);
        BuildPdf(pages, outputPath);
    }

    public static void SaveQuotation(QuotationData data, string outputPath)
        => BuildPdf(QuotationBuilder.CreateQuotation(data), outputPath);

    public static void SaveDeliveryNote(DeliveryNoteData data, string outputPath)
        => BuildPdf(DeliveryNoteBuilder.CreateDeliveryNote(data), outputPath);

    public static void SaveCustomerStatement(Customer c, System.Collections.Generic.IList<StatementEntry> entries,
        System.DateTime from, System.DateTime to, string outputPath)
        => BuildPdf(StatementBuilder.CreateCustomerStatement(c, entries, from, to), outputPath);

    public static void SaveSupplierStatement(Supplier s, System.Collections.Generic.IList<StatementEntry> entries,
        System.DateTime from, System.DateTime to, string outputPath)
        => BuildPdf(StatementBuilder.CreateSupplierStatement(s, entries, from, to), outputPath);

    /// <summary>إنشاء PDF من شبكة بصرية واحدة (A4)</summary>
    public static void SaveSingleVisualPdf(Grid singlePage, string outputPath)
        => BuildPdf(new System.Collections.Generic.List<Grid> { singlePage }, outputPath);

    /// <summary>إنشاء PDF من مجموعة شبكات بصرية (A4 لكل صفحة)</summary>
    public static void SaveMultiPageVisualPdf(IList<Grid> pages, string outputPath)
        => BuildPdf(pages != null ? new System.Collections.Generic.List<Grid>(pages) : new System.Collections.Generic.List<Grid>(), outputPath);

    private static void BuildPdf(System.Collections.Generic.List<Grid> pages, string outputPath)
    {
        using var document = new PdfDocument();
        // The document is titled by its file name (the senders name each file after its kind and number).
        document.Info.Title   = Path.GetFileNameWithoutExtension(outputPath);
        document.Info.Creator = "Torromex";

        var images  = new System.Collections.Generic.List<XImage>();
        // الصور وتدفقاتها تُحرَّر كلها في النهاية حتى لو فشلت إحدى الصفحات
        var streams = new System.Collections.Generic.List<MemoryStream>();
        try
        {
            foreach (var page in pages)
            {
                // Layout is run again at A4 size before rendering, because RenderTargetBitmap
                // draws whatever layout the grid currently has.
                page.Measure(new Size(A4_WIDTH_PX, A4_HEIGHT_PX));
                page.Arrange(new Rect(0, 0, A4_WIDTH_PX, A4_HEIGHT_PX));
                page.UpdateLayout();

                var jpgBytes = RenderToImage(page);      // صورة JPEG للصفحة
                var jpgStream = new MemoryStream();      // MemoryStream للصورة
                jpgStream.Write(jpgBytes, 0, jpgBytes.Length);
                jpgStream.Position = 0;
                streams.Add(jpgStream);
                var ximg = XImage.FromStream(jpgStream); // XImage من MemoryStream
                images.Add(ximg);
                var pdfPage = document.AddPage();        // PdfPage جديد
                pdfPage.Size = PdfSharp.PageSize.A4;

                using var gfx = XGraphics.FromPdfPage(pdfPage);
                // The image is stretched over the full page in points, so the 794 by 1123 layout
                // fills the A4 page whatever the bitmap's pixel size.
                gfx.DrawImage(ximg, 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);
            }

            document.Save(outputPath);
        }
        finally
        {
            // Each dispose is wrapped on its own, so an exception from one does not skip the rest.
            foreach (var img in images)
                try { img.Dispose(); } catch { }
            foreach (var ms in streams)
                try { ms.Dispose(); } catch { }
        }
    }

    private static byte[] RenderToImage(Grid grid)
    {
        // At scale 2 this gives a 1588 by 2246 pixel bitmap for the page.
        var widthPx  = (int)Math.Ceiling(A4_WIDTH_PX  * SCALE);
        var heightPx = (int)Math.Ceiling(A4_HEIGHT_PX * SCALE);

        // Pbgra32 is the pixel format RenderTargetBitmap renders into, so the alpha channel is
        // removed in a separate step.
        var renderBitmap = new RenderTargetBitmap(
            widthPx, heightPx, RENDER_DPI, RENDER_DPI, PixelFormats.Pbgra32);

        renderBitmap.Render(grid);

        // JPEG لا ألفا
        var converted = new FormatConvertedBitmap(renderBitmap, PixelFormats.Bgr24, null, 0);

        using var stream  = new MemoryStream();
        var       encoder = new JpegBitmapEncoder { QualityLevel = JPEG_QUALITY };
        encoder.Frames.Add(BitmapFrame.Create(converted));
        encoder.Save(stream);
        // Returns the encoded JPEG bytes, which BuildPdf copies into its own stream for PdfSharp.
        return stream.ToArray();
    }
}
