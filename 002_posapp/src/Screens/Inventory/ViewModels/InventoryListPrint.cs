/*
 * Turns the given rows and grid columns into print, preview and share content, and lets the user
 * hide columns. The hidden choice is saved under ReportId. The full report is built once in the
 * constructor. Report and Build derive a trimmed copy from the currently unchecked columns on
 * every call. Each toggle saves the hidden set and raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Helpers.Printing;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.ViewModels;

/// <summary>
/// طباعة قائمة الجرد ومعاينتها ومشاركتها: ما يُطبع ويُصدَّر هو ما يعرضه الجدول — صفوفه
/// وأعمدته، مع إخفاء أعمدة يختارها المستخدم ويُحفظ اختياره لهذا التقرير.
/// <see cref="Columns"/> و <see cref="Changed"/> واجهة اختيار الأعمدة المشتركة.
/// </summary>
public sealed class InventoryListPrint : IReportColumnsChoice
{
    public const string ReportId = "inventory-list";
    public const string NothingToPrintMessage = "لا أصناف في الجدول الآن — لا شيء يُطبع";

    private readonly InventoryListReport _full;

    public InventoryListPrint(IReadOnlyList<Product> rows, IReadOnlyList<string> gridColumns,
        IReadOnlyList<string> filterParts, DateTime printedAt)
    {
        // Built once with every grid column; hiding only subtracts through Without, so showing a
        // column again needs no rebuild.
        _full = InventoryListReport.Build(rows.ToList(), gridColumns.ToList(), null, filterParts.ToList(), printedAt);
        var hidden = ReportColumnsStore.Hidden(ReportId);
        // Initial check state comes from the saved hidden keys, and each column's Locked flag
        // passes through.
        Columns = _full.Columns
            .Select(c => new ReportColumnChoice(c.Key, c.Header, !hidden.Contains(c.Key), c.Locked))
            .ToList();
        foreach (var choice in Columns)
            choice.Toggled = OnToggled;
    }

    public IReadOnlyList<ReportColumnChoice> Columns { get; }
    public event EventHandler? Changed;

    /// <summary>المفاتيح المخفية الآن في القائمة، تُحذف من المطبوع والمصدَّر.</summary>
    public IReadOnlyList<string> Hidden => Columns.Where(c => !c.IsChecked).Select(c => c.Key).ToList();

    public InventoryListReport Report => _full.Without(Hidden);

    public ReportPreviewContent Build()
    {
        var report = Report;
        return new ReportPreviewContent(InventoryListReportBuilder.Source(report), report.DocName, report.WhatsAppCaption);
    }

    private void OnToggled(ReportColumnChoice _)
    {
        // All current keys are saved along with the hidden ones.
        ReportColumnsStore.SaveHidden(ReportId, Columns.Select(c => c.Key), Hidden);
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
