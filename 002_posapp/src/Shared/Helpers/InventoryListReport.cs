/*
 * Builds the printable inventory list model. Build resolves the columns through PrintedColumns and
 * fills one cell string per product and column by calling each column's Cell with the 1-based row
 * number. It also joins the non-blank filter parts into a caption and computes the totals. Without
 * returns a new report with some columns dropped from both Columns and every cell row, while
 * sharing the products, filter text, print time and totals. Summary, ShowsNegativeNote and
 * WhatsAppCaption read those totals, and show quantity and purchase value only when their columns
 * are present.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using pos_app.Models;
using pos_app.Shared.Services;

namespace pos_app.Shared.Helpers;

/// <summary>
/// [طباعة قائمة المخزون] — نموذج مجردٌ تقاربه التذكرة والفاتورة A4 معاً.
/// صف واحد لكل منتج — لا رأسَ بطول الصفحة ولا مجموعَ لكل مجموعة — إجماليٌّ واحد في الفوتر.
/// </summary>
public sealed class InventoryListReport
{
    public const string Title = "قائمة المخزون";
    public const string NothingFiltered = "كل الأصناف";
    public const string QuantityLabel = "كمية المخزون";
    public const string CountLabel = "المنتجات";
    public const string PurchaseValueLabel = "إجمالي الشراء";
    public const string NegativeNote =
        "إجمالي الشراء = قيمة الموجود بسعر الشراء — الأصناف بكميةٍ سالبة لا تُحسب فيه";
    // علامة الاتجاه من اليسار لليمين — تُثبّت اتجاه رقمٍ سالب في سطرٍ عربيّ.
    public const string Lrm = "\u200E";

    /// <summary>
    /// <paramref name="columns"/> = الأعمدة الموردة، <paramref name="cells"/> لكل منتج بالترتيب —
    /// خليةٌ واحدة يطبعها ما يبني البنّاء من <see cref="InventoryListColumns"/>.
    /// </summary>
    private InventoryListReport(
        IReadOnlyList<Product> products,
        IReadOnlyList<InventoryListColumn> columns,
        IReadOnlyList<string[]> cells,
        string filterText,
        System.DateTime printedAt,
        InventoryTotals totals = null)
    {
        Products = products;
        Columns = columns;
        Cells = cells;
        FilterText = filterText;
        PrintedAt = printedAt;
        // When no totals are passed, as from Build, they are computed from the products. Without
        // passes the existing totals so that the copy does not recompute them.
        Totals = totals ?? InventoryTotals.Of(products);
    }

    /// <summary>
    /// نسخةٌ بأعمدةٍ مُسقطة بالمفاتيح — الأعمدة المقفلة لا تُسقط أبداً.
    /// </summary>
    public InventoryListReport Without(System.Collections.Generic.IReadOnlyCollection<string> hidden)
    {
        // keep holds indices into Columns, so the same index selects both the column and its cell
        // in each row, keeping the two aligned. Locked columns are kept even if listed as hidden,
        // and a null hidden set keeps every column.
        var keep = new System.Collections.Generic.List<int>();
        for (var c = 0; c < Columns.Count; c++)
            if (Columns[c].Locked || hidden == null || !hidden.Contains(Columns[c].Key)) keep.Add(c);

        // Each row is copied into a new array, so the source report's cells are left unchanged.
        var rows = Cells.Select(row => keep.Select(i => row[i]).ToArray()).ToList();
        return new InventoryListReport(
            Products, keep.Select(i => Columns[i]).ToList(), rows, FilterText, PrintedAt, Totals);
    }

    public IReadOnlyList<Product> Products { get; }
    public IReadOnlyList<InventoryListColumn> Columns { get; }
    public IReadOnlyList<string[]> Cells { get; }
    public string FilterText { get; }
    public System.DateTime PrintedAt { get; }
    public InventoryTotals Totals { get; }

    public bool Has(string key) => Columns.Any(c => c.Key == key);

    public static InventoryListReport Build(
        IReadOnlyList<Product> rows,
        IEnumerable<string> gridColumns,
        IReadOnlyCollection<string> hidden,
        IReadOnlyList<string> filterParts,
        System.DateTime printedAt)
    {
        // A null product list becomes empty, which gives zero rows, a count of 0 and an empty cell
        // table.
        rows ??= System.Array.Empty<Product>();
        var columns = PrintedColumns(gridColumns, hidden);

        // خليةٌ واحدة لكل زوجٍ (منتج، عمود).
        var cells = new string[rows.Count][];
        for (var r = 0; r < rows.Count; r++)
        {
            var row = new string[columns.Count];
            for (var c = 0; c < columns.Count; c++)
                row[c] = columns[c].Cell(rows[r], r + 1);
            cells[r] = row;
        }

        // المعايير الفعّالة فقط — الفارغة لا تدخل في وصف الفلتر.
        var active = (filterParts ?? System.Array.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        // For example, the parts "", "Drinks" and " " leave only "Drinks". Two active parts are
        // joined with a middle dot, and none at all gives NothingFiltered.
        var filter = active.Count == 0 ? NothingFiltered : string.Join(" · ", active);

        // Totals are left out here, so the constructor computes them from the same rows.
        return new InventoryListReport(rows, columns, cells, filter, printedAt);
    }

    /// <summary>
    /// أعمدة الطباعة في ترتيب الشاشة: الظاهر مع <see cref="InventoryListColumn.Locked"/>.
    /// تكرارُ المفتاح والعمود المجهول يُتخطّيان، وعمود الاسم يُلحق بالجدول إن غاب.
    /// </summary>
    public static IReadOnlyList<InventoryListColumn> PrintedColumns(
        IEnumerable<string> gridColumns, IReadOnlyCollection<string> hidden)
    {
        // seen records each recognised key even when it is hidden, so a repeated key is skipped
        // and the Name check below still sees a listed name.
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        var result = new System.Collections.Generic.List<InventoryListColumn>();
        foreach (var key in gridColumns ?? System.Array.Empty<string>())
        {
            var column = InventoryListColumns.Of(key);
            // The null check comes before seen.Add, so unknown keys are never recorded.
            if (column is null || !seen.Add(key)) continue;
            if (column.Locked || hidden == null || !hidden.Contains(key)) result.Add(column);
        }
        // If the grid lists no Name column, it is appended last, so every printout has the product
        // name. For example, the keys Barcode, Barcode and an unknown key give Barcode, then Name.
        if (!seen.Contains(InventoryListColumns.Name))
            result.Add(InventoryListColumns.Of(InventoryListColumns.Name));
        return result;
    }

    /// <summary>
    /// بطاقة الملخّص في الفوتر — الكمية وقيمة الشراء تظهران مع أعمدتهما فقط.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<(string Label, string Value)> Summary
    {
        get
        {
            var rows = new System.Collections.Generic.List<(string, string)>
            {
                (CountLabel, Totals.Count.ToString("N0", En))
            };
            // In pack mode the quantity line shows the box and piece split from the totals.
            // Otherwise it shows the rounded raw total through QuantityTotalText.
            if (Has(InventoryListColumns.Quantity))
                rows.Add((QuantityLabel, PackQuantityMode.On
                    ? PackQuantity.TotalText(Totals.Boxes, Totals.RestPieces)
                    : QuantityTotalText(Totals.Quantity)));
            if (Has(InventoryListColumns.PurchasePrice))
                rows.Add((PurchaseValueLabel, Totals.PurchaseValue.ToString("N2", En)));
            return rows;
        }
    }

    /// <summary>الملاحظة لا تظهر في فاتورةٍ ليست فيها خانةٌ واحدة سالبة.</summary>
    public bool ShowsNegativeNote => Has(InventoryListColumns.PurchasePrice) && Totals.NegativeCount > 0;

    public static string QuantityTotalText(double quantity)
    {
        // ناتجٌ سالبٌ يُلفّ بعلامتَي LRM كي لا ينقلب «-125» إلى «125-» في سطرٍ عربيّ.
        var value = System.Math.Round(quantity, 3).ToString("#,0.###", En);
        // The format "#,0.###" drops trailing zeros, so 1234.50 prints as "1,234.5" and 3.0 prints
        // as "3". Only a leading minus sign triggers the LRM wrapping.
        if (value.StartsWith('-')) value = Lrm + value + Lrm;
        // القطعة لا تظلّ من غير تسميةٍ في وضع التعبئة.
        return PackQuantityMode.On ? value + " قطعة" : value;
    }

    /// <summary>اسم الملف (PDF) — عنوان الفاتورة لا اسمها.</summary>
    public string DocName => Title;

    /// <summary>وصف الإرسال عبر الواتساب.</summary>
    public string WhatsAppCaption =>
        $"📋 *{Title}*\n• {FilterText}\n• " + string.Join(" · ", Summary.Select(s => $"{s.Label}: {s.Value}"))
        + "\n\nمنظومة المنارة";

    /// <summary>
    /// One fixed en-US culture formats every count and amount in the summary, so the footer reads
    /// the same on any machine.
    /// </summary>
    private static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");
}
