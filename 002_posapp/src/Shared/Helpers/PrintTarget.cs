/*
 * Base class for a printer destination. Subclasses supply the device operations: writing a visual
 * or paginated document, setting page size, reading printable and maximum heights, stretching
 * media and forcing one copy. The public methods lay out WPF elements, wrap several pages into a
 * FixedDocument or a paginator, and route every device call through Spool. Spool moves the shared
 * Beat to the time limit allowed for that call, then back to the build limit once the call returns
 * or throws. SentAnything becomes true only after a write returns without throwing.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using pos_app.Shared.Helpers.Printing.Theme;

namespace pos_app.Shared.Helpers;

/// <summary>
/// interface to print document 
/// </summary>
public abstract class PrintTarget
{
    public string PrinterName { get; protected set; } = "";    
    public int Copies { get; internal set; } = 1;
    /// <summary>
    /// / flag record print active and send printer 
    /// </summary>
    public bool SentAnything { get; private set; }
    /// <summary>
    /// A4 size in WPF device-independent units, at 96 per inch, which is roughly 210 by 297
    /// millimetres.
    /// </summary>
    public const double A4Width = 794, A4Height = 1123;


    protected abstract void WriteVisual(Visual visual, string documentName);
    protected abstract void WriteDocument(DocumentPaginator paginator, string documentName);
    protected abstract void ApplyPageSize(double width, double height);
    protected abstract double ReadPrintableAreaHeight();
    protected abstract double ReadMaxPageHeight();
    protected abstract bool Stretch(double mediaWidth, double need);
    protected abstract void ForceSingleCopy();
    

    public void Page(Visual visual, string documentName)
    {
        Spool(() => { WriteVisual(visual, documentName); return true; }, SendLimitMs);
        // Set only after Spool returns, so a write that throws leaves SentAnything unchanged.
        SentAnything = true;
    }

    public void Receipt(FrameworkElement receipt, string documentName, double? width = null)
    {
        var paper = width ?? ThermalPaper.Width;
        // The receipt is measured at the paper width with unlimited height, so its height follows
        // its content.
        receipt.Measure(new Size(paper, double.PositiveInfinity));
        receipt.Arrange(new Rect(receipt.DesiredSize));
        receipt.UpdateLayout();
        // Adds 20 to the content height. For example, 280 wide and 600 tall content gives a 280 by
        // 620 page, and the page size is applied before the receipt is written.
        var height = receipt.DesiredSize.Height + 20;

        Spool(() => { ApplyPageSize(paper, height); return true; },
              PrintDoor.CheckLimitMs);
        Page(receipt, documentName);
    }

    public void Pages(IList<Grid> pages, string documentName, bool arrange = false)
    {
        if (pages is null || pages.Count == 0) return;

        // When requested, each grid is laid out at A4 size first, which pages not yet measured
        // need.
        if (arrange)
            foreach (var p in pages)
            {
                p.Measure(new Size(A4Width, A4Height));
                p.Arrange(new Rect(0, 0, A4Width, A4Height));
                p.UpdateLayout();
            }

        // A single page is written directly as a visual, without building a FixedDocument.
        if (pages.Count == 1)
        {
            Page(pages[0], documentName);
            return;
        }

        var doc = new FixedDocument();
        foreach (var grid in pages)
        {
            var fixedPage = new FixedPage { Width = A4Width, Height = A4Height };
            // A WPF element can have only one parent, so the grid is removed from any panel it
            // already sits in before being added to the FixedPage.
            if (grid.Parent is System.Windows.Controls.Panel parent)
                parent.Children.Remove(grid);   
            fixedPage.Children.Add(grid);
            FixedPage.SetLeft(grid, 0);
            FixedPage.SetTop(grid, 0);
            doc.Pages.Add(new PageContent { Child = fixedPage });
        }

        // The time limit grows with the page count: the send limit plus one page limit for each
        // page.
        var limit = SendLimitMs + pages.Count * PrintDoor.PageLimitMs;
        Spool(() => { WriteDocument(doc.DocumentPaginator, documentName); return true; }, limit);
        SentAnything = true;
    }

    public void Stream(DocumentPaginator paginator, string documentName, Action<int>? onPage = null)
    {
        var perPage = PrintDoor.BuildLimitMs + SendLimitMs;
        // The wrapper moves the Beat for every page requested, so the time limit applies per page
        // instead of to the whole job. onPage receives 1-based page numbers.
        var beating = new BeatingPaginator(paginator, n => { Beat.Move(perPage); onPage?.Invoke(n + 1); });
        Spool(() => { WriteDocument(beating, documentName); return true; }, perPage);
        SentAnything = true;
    }
    


    public void Label(FrameworkElement label, double width, double height, string documentName)
    {
        // A failure to set the label page size is ignored and the label is still printed.
        try { Spool(() => { ApplyPageSize(width, height); return true; }, PrintDoor.CheckLimitMs); }
        catch { }

        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = new Size(width, height);
        var page = new FixedPage { Width = width, Height = height };
        page.Children.Add(label);
        page.Measure(new Size(width, height));
        page.Arrange(new Rect(0, 0, width, height));
        page.UpdateLayout();

        var content = new PageContent();
        ((IAddChild)content).AddChild(page);
        doc.Pages.Add(content);

        Spool(() => { WriteDocument(doc.DocumentPaginator, documentName); return true; }, SendLimitMs);
        SentAnything = true;
    }

    public void Labels(Func<FrameworkElement> build, double width, double height, string documentName)
    {
        // A single copy prints one label. For more copies, the driver is set to one copy and the
        // paginator repeats the label Copies times instead.
        if (Copies <= 1)
        {
            Label(build(), width, height, documentName);
            return;
        }

        try { Spool(() => { ApplyPageSize(width, height); return true; }, PrintDoor.CheckLimitMs); }
        catch { }
        Spool(() => { ForceSingleCopy(); return true; }, PrintDoor.CheckLimitMs);

        // build is called once per page, so each label page gets its own fresh element.
        var pager = new LabelCopiesPaginator(build, Copies, new Size(width, height));
        Stream(pager, documentName);
    }

    /// <summary>
    /// / retrieve printer capabilitiy 
    /// </summary>
    public double PrintableAreaHeight => Spool(ReadPrintableAreaHeight, PrintDoor.CheckLimitMs);

    public double MaxPageHeight() => Spool(ReadMaxPageHeight, PrintDoor.CheckLimitMs);

    public bool TryStretch(double mediaWidth, double need) => Spool(() => Stretch(mediaWidth, need), PrintDoor.CheckLimitMs);

    // ───────────────────────────────────── internals ─────────────────────────────────────
    internal PrintDoor.Beat Beat = PrintDoor.Beat.None;
    internal int SendLimitMs = PrintDoor.SendLimitMs;

    T Spool<T>(Func<T> call, int limitMs)
    {
        // The Beat is set to this call's limit before the call. The finally block restores the
        // build limit even when the call throws.
        Beat.Move(limitMs);
        try { return call(); }
        finally { Beat.Move(PrintDoor.BuildLimitMs); }
    }

    private sealed class BeatingPaginator(DocumentPaginator inner, Action<int> onPage) : DocumentPaginator
    {
        public override DocumentPage GetPage(int pageNumber)
        {
            onPage(pageNumber);
            return inner.GetPage(pageNumber);
        }

        public override bool IsPageCountValid => inner.IsPageCountValid;
        public override int PageCount => inner.PageCount;
        public override Size PageSize { get => inner.PageSize; set => inner.PageSize = value; }
        public override IDocumentPaginatorSource Source => inner.Source;
    }

    private sealed class LabelCopiesPaginator(Func<FrameworkElement> build, int count, Size size) : DocumentPaginator
    {
        public override DocumentPage GetPage(int pageNumber)
        {
            // Page numbers outside 0 to count-1 return DocumentPage.Missing.
            if (pageNumber < 0 || pageNumber >= count) return DocumentPage.Missing;

            var host = new System.Windows.Controls.Canvas
            {
                Width = size.Width,
                Height = size.Height,
                Children = { build() }
            };
            host.Measure(size);
            host.Arrange(new Rect(size));
            host.UpdateLayout();

            return new DocumentPage(host, size, new Rect(size), new Rect(size));
        }

        public override bool IsPageCountValid => true;
        public override int PageCount => count;
        /// <summary>
        /// The label size is fixed, so assignments to PageSize are ignored.
        /// </summary>
        public override Size PageSize { get => size; set { } }
        public override IDocumentPaginatorSource? Source => null;
    }
}
