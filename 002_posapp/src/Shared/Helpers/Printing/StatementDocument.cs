/*
 * Holds the statement rows and the A4 page wrappers a viewer binds to. StatementEntry rows can
 * carry line items and an invoice breakdown, and StatementEntryList adds period balances to a list
 * of rows. PaginatedStatement keeps only a page count and a delegate that builds a page Grid from
 * an index. CreatePageItems wraps each index in a StatementPageItem, which builds its Grid the
 * first time it is read and later reports size changes when the zoom changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using pos_app.Shared.Services;

namespace pos_app.Shared.Helpers.Printing;

/// <summary>One entry in a statement.</summary>
public class StatementEntry
{
    public DateTime Date { get; set; }
    public string Time { get; set; } = "";
    public string DocumentNumber { get; set; } = "";
    public string TypeLabel { get; set; } = "";
    public string Description { get; set; } = "";
    public string Notes { get; set; } = "";
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public decimal Balance { get; set; }

    /// <summary>When true, Debit/Credit columns are hidden from the transaction table.
    /// The row stays in the entries list so period-based opening/closing queries
    /// continue to surface the balance impact.  Use for technical adjustments
    /// such as stock-take FIX_NEG rows where the MIN(Debit, PreBalance) math
    /// would otherwise produce a misleading ledger impact.</summary>
    public bool IsInformational { get; set; }
    public bool IsMulti { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Items has no initializer, so it stays null unless a caller assigns a list; code that reads
    /// it must allow for null.
    /// </summary>
    public List<StatementEntryItem> Items { get; set; }
    public bool ShowItems { get; set; }

    // Invoice-detail breakdown (from Invoices.RouteSalesTypeId + ServiceFee).
    // HasInvoiceBreakdown = false means the invoice columns should be shown
    // as "—" (invoice not found / deleted).
    public bool HasInvoiceBreakdown { get; set; }
    public decimal InvGross { get; set; }
    public decimal InvDiscount { get; set; }
    public decimal InvCash { get; set; }
    public decimal InvCredit { get; set; }
    public decimal InvService { get; set; }
}

/// <summary>
/// Wrapper around List&lt;StatementEntry&gt; that also carries the SQL period
/// balances. Allows the page built from a filtered subset (Invoices/Payments
/// only) to show the same opening balance, period debit/credit totals and
/// closing balance as the unfiltered statement. Consumers that iterate or
/// query the entries continue to work unchanged.
/// </summary>
public sealed class StatementEntryList : List<StatementEntry>
{
    /// <summary>
    /// Null when no period balances were attached; the list then carries only its rows.
    /// </summary>
    public LedgerPeriodBalances? PeriodBalances { get; set; }
    public bool IsFilteredSubset { get; set; }
}

public class StatementEntryItem
{
    public string ProductName { get; set; } = "";
    public double Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Total { get; set; }
    public string? PackagingLabel { get; set; }
    public string? PackagingNote { get; set; }
}

/// <summary>Paginated statement wrapper.</summary>
public sealed class PaginatedStatement
{
    /// <summary>
    /// Receives a page index from 0 to PageCount - 1 and returns a new Grid; it is called on every
    /// BuildPage call, because caching happens only in StatementPageItem.
    /// </summary>
    private readonly Func<int, Grid> _buildPage;

    public int PageCount { get; }

    /// <summary>
    /// Internal, so only code in this assembly can create a statement, and it must supply a page
    /// count that matches what the delegate can build.
    /// </summary>
    internal PaginatedStatement(int pageCount, Func<int, Grid> buildPage)
    {
        PageCount = pageCount;
        _buildPage = buildPage;
    }

    public Grid BuildPage(int index) => _buildPage(index);

    /// <summary>Create item wrappers so the page control can re-zoom live.</summary>
    public List<StatementPageItem> CreatePageItems(double zoom)
    {
        // Creating the wrappers does not build any pages, so this stays cheap even for long
        // statements.
        var items = new List<StatementPageItem>(PageCount);
        for (var i = 0; i < PageCount; i++)
            items.Add(new StatementPageItem(this, i, zoom));
        return items;
    }
}

/// <summary>
/// Wraps a single statement page so the page size can be changed without
/// rebuilding the grid; the page is built lazily on first access.
/// </summary>
public sealed class StatementPageItem : INotifyPropertyChanged
{
    private readonly PaginatedStatement _src;
    private readonly int _index;
    private double _zoom;
    private Grid? _visual;

    public StatementPageItem(PaginatedStatement src, int index, double zoom)
    {
        _src = src;
        _index = index;
        _zoom = zoom;
    }

    /// <summary>
    /// The first read calls BuildPage and stores the Grid, and later reads return that same Grid. A
    /// zoom change therefore never rebuilds the page.
    /// </summary>
    public Grid? Visual => _visual ?? (_visual = _src.BuildPage(_index));

    /// <summary>794 px A4 width × zoom.</summary>
    public double PageWidth => 794d * _zoom;

    /// <summary>1123 px A4 height × zoom.</summary>
    public double PageHeight => 1123d * _zoom;

    public void SetZoom(double zoom)
    {
        // The tolerance stops a repeated or nearly equal zoom such as 1.0 then 1.00005 from
        // raising change events and re-laying out every page.
        if (Math.Abs(_zoom - zoom) < 0.0001) return;
        _zoom = zoom;
        // Both size properties are announced because they depend only on _zoom; Visual is not,
        // since the Grid itself is unchanged.
        OnPropertyChanged(nameof(PageWidth));
        OnPropertyChanged(nameof(PageHeight));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
