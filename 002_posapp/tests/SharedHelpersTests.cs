using ClosedXML.Excel;
using pos_app.Shared.Helpers;
using pos_app.Shared.Helpers.ProductImport;
using Xunit;

namespace pos_app.Tests;

/// <summary>
/// The product import from Excel (Shared/Helpers/ProductImport) as the import dialog drives it:
/// the template the shop downloads, filled and read back (ProductExcelFile.Read → ProductImportRules),
/// checked against the stock (ImportPlan.Build), and the rejected rows written out and read again.
/// ClosedXML runs here; no WPF.
/// </summary>
public sealed class SharedHelpersTests
{
    private static readonly string[] Categories = { "ألبان" };

    /// <summary>The template with rows written in, as a shop fills it in Excel.</summary>
    private static byte[] Filled(Action<IXLWorksheet> fill)
    {
        using var wb = new XLWorkbook(new MemoryStream(ProductExcelFile.TemplateBytes(Categories)));
        fill(wb.Worksheet(ProductImportRules.ProductsSheetName));
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    private static void Row(IXLWorksheet ws, int r, object barcode, string name, double buy, double sell,
        object packaging = null, object quantity = null, string category = null)
    {
        if (barcode is string s) ws.Cell(r, 1).Value = s; else if (barcode is double d) ws.Cell(r, 1).Value = d;
        ws.Cell(r, 2).Value = name;
        ws.Cell(r, 3).Value = buy;
        ws.Cell(r, 4).Value = sell;
        if (packaging is double p) ws.Cell(r, 5).Value = p;
        if (quantity is double q) ws.Cell(r, 6).Value = q;
        if (category is not null) ws.Cell(r, 7).Value = category;
    }

    [Fact]
    public void Import_round_trip_template_to_plan_to_rejected_file_and_back()
    {
        var bytes = Filled(ws =>
        {
            Row(ws, 2, "00123", "حليب كامل", 4.25, 5, 12.0, 24.0, "ألبان");
            // A number shown with its leading zeros by an all-zero format keeps them as the barcode.
            Row(ws, 3, 456.0, "عصير برتقال", 3, 2, category: "مشروبات");
            ws.Cell(3, 1).Style.NumberFormat.Format = "00000";
            Row(ws, 4, "6281007000011", "ماء صغير", 1, 1.5);
        });

        var read = ProductExcelFile.Read(bytes);
        Assert.Null(read.FileError);
        Assert.Equal(3, read.Rows.Count);
        var milk = read.Rows[0];
        Assert.Equal(("00123", "حليب كامل", 4.25m, 5m, 12, 24.0, "ألبان"),
            (milk.Barcode, milk.Name, milk.PurchasePrice, milk.SalePrice, milk.Packaging, milk.Quantity, milk.Category));
        Assert.Empty(milk.Errors);
        Assert.Equal("00456", read.Rows[1].Barcode);
        Assert.Contains(read.Rows[1].Errors, e => e.Contains("أقل من «سعر الشراء»"));

        var plan = ImportPlan.Build("products.xlsx", read, new ImportFacts
        {
            LiveBarcodes = new Dictionary<string, string> { ["6281007000011"] = "ماء قديم" },
            Categories = new Dictionary<string, (int, string)> { [ProductImportRules.NameKey("ألبان")] = (1, "ألبان") },
        });
        Assert.Equal(new[] { "حليب كامل" }, plan.Ready.Select(r => r.Name));
        Assert.Equal(new[] { 3, 4 }, plan.Rejected.Select(r => r.Line));
        Assert.StartsWith("الباركود 6281007000011 موجود في المخزون", plan.Rejected[1].Text);
        // "مشروبات" stood only on a rejected row, so no category is announced as new.
        Assert.Empty(plan.NewCategories);

        // The rejected rows go back to the shop in the shape they were read, and read the same again.
        var again = ProductExcelFile.Read(ProductExcelFile.RejectedBytes(Categories, plan.Rejected));
        Assert.Null(again.FileError);
        Assert.Equal(new[] { "00456", "6281007000011" }, again.Rows.Select(r => r.Barcode));
        Assert.Equal(new[] { 3m, 1m }, again.Rows.Select(r => r.PurchasePrice));
        Assert.Equal(read.Rows[1].Errors, again.Rows[0].Errors);
    }

    [Fact]
    public void Import_merged_name_cell_is_reported_on_the_row_it_covers()
    {
        var read = ProductExcelFile.Read(Filled(ws =>
        {
            Row(ws, 2, "111", "شاي أحمر", 2, 3);
            Row(ws, 3, "222", "", 2, 3);
            ws.Range("B2:B3").Merge();
        }));

        Assert.Null(read.FileError);
        Assert.Empty(read.Rows[0].Errors);
        var covered = Assert.Single(read.Rows[1].Errors);
        Assert.Contains("مدموجة مع السطر 2", covered);
    }

    [Fact]
    public void Import_headers_written_with_full_width_brackets_still_match_their_columns()
    {
        var read = ProductExcelFile.Read(Filled(ws =>
        {
            foreach (var cell in ws.Row(1).CellsUsed())
                cell.Value = cell.GetString().Replace("(", "（").Replace(")", "）");
            Row(ws, 2, "111", "أرز", 2, 3);
        }));

        Assert.Null(read.FileError);
        var rice = Assert.Single(read.Rows);
        Assert.Equal(("111", "أرز", 2m, 3m), (rice.Barcode, rice.Name, rice.PurchasePrice, rice.SalePrice));
    }

    [Fact]
    public void Import_totals_row_is_refused_not_added_as_a_product()
    {
        var read = ProductExcelFile.Read(Filled(ws =>
        {
            Row(ws, 2, "111", "أرز", 2, 3, quantity: 5.0);
            Row(ws, 3, "222", "سكر", 2, 3, quantity: 7.0);
            ws.Cell(4, 2).Value = "المجموع";
            ws.Cell(4, 3).Value = 4;
            ws.Cell(4, 4).Value = 6;
            ws.Cell(4, 6).FormulaA1 = "SUM(F2:F3)";
        }));

        Assert.Null(read.FileError);
        var totals = read.Rows[2];
        Assert.Contains(totals.Errors, e => e.Contains("سطر المجموع"));
        Assert.Contains(totals.Errors, e => e.Contains("سطر مجموعٍ لا صنف"));
    }

    /// <summary>
    /// The scan gate of the input fields: a scanner's burst ending in Enter is a scan handed
    /// on with its Enter; a person's slower typing goes back into the field as typed.
    /// </summary>
    [Fact]
    public void Scan_gate_tells_a_scanner_burst_from_typing()
    {
        var gate = new FieldScanGate();
        foreach (var (ch, i) in "6281007".Select((c, i) => (c, i)))
            Assert.Equal(FieldScanGate.Kind.Hold, gate.OnChar(ch.ToString(), 1000 + i * 8).Kind);
        var scan = gate.OnEnter();
        Assert.Equal((FieldScanGate.Kind.Scan, "6281007", true), (scan.Kind, scan.Text, scan.Submit));

        Assert.Equal(FieldScanGate.Kind.Hold, gate.OnChar("ش", 5000).Kind);
        var typed = gate.OnChar("ا", 5180);
        Assert.Equal((FieldScanGate.Kind.Release, "ش", true), (typed.Kind, typed.Text, typed.HoldsCurrent));
        var rest = gate.Flush();
        Assert.Equal((FieldScanGate.Kind.Release, "ا"), (rest.Kind, rest.Text));
    }
}
