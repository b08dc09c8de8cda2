/*
 * Builds what the invoices screen shows from a date-filtered list of sold and returned rows. A
 * caller fills a Snapshot with the rows and the current selections, calls Compute once, and reads
 * everything from the Result: filtered rows, matching deleted rows, bar totals, count, quantity,
 * net and the side summary. AvailableMethods and ServiceTotals read the same rows to build the
 * payment options and the per-service amounts. All filter values are compared as exact strings.
 */
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Invoices.SoldProductsTab;

// محرّك الفلترة/الإجماليات المشترك بين تبويب «المبيعات/المرتجعات» (SalesTab)
// و«كل الأصناف المباعة» (SoldProductsTab).
public static class SoldProductsFilterEngine
{
    /// <summary>
    /// مجموعة خيارات تصفية الدفع المشتقّة من المصدر: الخدمة + أسماء الخدمات.
    /// </summary>
    public static HashSet<string> AvailableMethods(IReadOnlyList<Models.SoldProductDisplayModel> all)
    {
        // A service row with a name adds both the services marker and that name, so the payment
        // bar can offer the group and each service. For example, rows cash, services/X and
        // services/Y give {cash, services, X, Y}. A service row with no name falls to the else
        // branch and adds only the marker.
        var methods = new HashSet<string>();
        foreach (var p in all)
        {
            if (p.RawPaymentMethod == "خدمات" && p.ServiceName != null)
            {
                methods.Add("خدمات");
                methods.Add(p.ServiceName);
            }
            else methods.Add(p.RawPaymentMethod);
        }
        return methods;
    }

    /// <summary>
    /// إجماليات الخدمات حسب اسم الخدمة + الإجمالي الكلي.
    /// </summary>
    public static (List<(string Name, decimal Total)> Services, decimal Total) ServiceTotals(IReadOnlyList<Models.SoldProductDisplayModel> all)
    {
        // Only service rows with a name count here. Both the per-name amounts and the grand total
        // use Total, not NetTotal, so they can differ from the bar totals in Compute.
        var svc = all.Where(p => p.RawPaymentMethod == "خدمات" && p.ServiceName != null).ToList();
        var parts = svc.Select(p => p.ServiceName!).Distinct().OrderBy(n => n)
                       .Select(n => (name: n, total: svc.Where(p => p.ServiceName == n).Sum(p => p.Total))).ToList();
        return (parts, svc.Sum(p => p.Total));
    }

    /// <summary>مطابقة فلتر الدفع مع صفّ: «خدمات» = كل صفوف الخدمة، غيرها = الطريقة على الجذر.</summary>
    public static bool MatchesPayment(string filter, string rawPaymentMethod) =>
        filter == "الكل" || rawPaymentMethod == filter;

    public sealed class Snapshot
    {
        public List<Models.SoldProductDisplayModel> Source = new();      // مرشّح حسب التاريخ، قبل الفلاتر
        public List<Models.SoldProductDisplayModel> Deleted = new();     // صفوف محذوفة
        public string SearchText = string.Empty;
        public string OpFilter = "الكل";
        public string PayFilter = "الكل";
        public string SvcFilter = "الكل";
        public string[] OpValues = Array.Empty<string>();                // الكل / مبيعات / مرتجعات
        public string[] PayValues = Array.Empty<string>();                // الكل / طرق الدفع / خدمات
    }

    public sealed class Result
    {
        public List<Models.SoldProductDisplayModel> Rows = new();
        public List<Models.SoldProductDisplayModel> DeletedRows = new();
        public Dictionary<string, decimal> OpTotals = new();
        public Dictionary<string, decimal> PayTotals = new();
        public decimal NetTotal;
        public int Count;
        public double Quantity;
        public List<(string Label, decimal Amount, bool IsNet)> Summary = new();
    }

    public static Result Compute(Snapshot s, Func<string, int> paymentMethodOrder)
    {
        var r = new Result();

        // 1) مصفّاة للعرض
        IEnumerable<Models.SoldProductDisplayModel> view = s.Source;
        // The filters chain lazily and run only when ToList materialises them. The search text is
        // parsed once and reused for every row.
        if (!string.IsNullOrWhiteSpace(s.SearchText))
        {
            var q = SmartSearch.Parse(s.SearchText);
            view = view.Where(p => SmartSearch.Matches(q,
                new[] { p.ProductBarcode, p.InvoiceNumber, p.CustomerPhone },
                new[] { p.ProductName, p.CustomerName }));
        }
        if (s.OpFilter != "الكل") view = view.Where(p => p.OperationType == s.OpFilter);
        if (s.PayFilter != "الكل") view = view.Where(p => MatchesPayment(s.PayFilter, p.RawPaymentMethod));
        // The service filter narrows rows only while the payment filter is the services method. A
        // service selection left over under another payment filter is ignored.
        if (s.SvcFilter != "الكل" && s.PayFilter == "خدمات") view = view.Where(p => p.ServiceName == s.SvcFilter);
        // Shown rows are ordered newest first, and steps 3 and 4 read only this list.
        r.Rows = view.OrderByDescending(p => p.DateTime).ToList();

        // 1-bis) الصفوف المحذوفة المطابقة لنفس الفلاتر. `Deleted` فارغة في تبويب
        // المبيعات/المرتجعات فيكون العدّ صفرًا.
        IEnumerable<Models.SoldProductDisplayModel> view2 = s.Deleted;
        if (!string.IsNullOrWhiteSpace(s.SearchText))
        {
            var dq = SmartSearch.Parse(s.SearchText);
            view2 = view2.Where(p => SmartSearch.Matches(dq,
                new[] { p.ProductBarcode, p.InvoiceNumber, p.CustomerPhone },
                new[] { p.ProductName, p.CustomerName }));
        }
        if (s.OpFilter != "الكل") view2 = view2.Where(p => p.OperationType == s.OpFilter);
        if (s.PayFilter != "الكل") view2 = view2.Where(p => MatchesPayment(s.PayFilter, p.RawPaymentMethod));
        if (s.SvcFilter != "الكل" && s.PayFilter == "خدمات") view2 = view2.Where(p => p.ServiceName == s.SvcFilter);
        // Deleted rows pass the same four filters but keep their source order and feed no totals.
        r.DeletedRows = view2.ToList();

        // 2) إجماليات شريطي الفلترة (من المصدر + الفلاتر المحدّدة)
        foreach (var v in s.OpValues)
            r.OpTotals[v] = v == "الكل" ? s.Source.Sum(p => p.NetTotal) : s.Source.Where(p => p.OperationType == v).Sum(p => p.NetTotal);
        // The bar totals ignore the search text. Each operation total covers all source rows of
        // that type, and each payment total covers the source rows left after the operation filter
        // only. When the operation filter is all, afterOp is the source list itself.
        var afterOp = s.OpFilter == "الكل" ? s.Source : s.Source.Where(p => p.OperationType == s.OpFilter).ToList();
        foreach (var v in s.PayValues)
            r.PayTotals[v] = v == "الكل" ? afterOp.Sum(p => p.NetTotal) : afterOp.Where(p => MatchesPayment(v, p.RawPaymentMethod)).Sum(p => p.NetTotal);

        // 3) الإجمالي الصافي + العدد + الكميات على الصفوف المعروضة
        var shown = r.Rows;
        r.NetTotal = shown.Sum(p => p.NetTotal);
        r.Count = shown.Count;
        r.Quantity = shown.Sum(p => p.Quantity);

        // 4) بانل الملخّص الجانبي حسب الفلاتر
        if (s.OpFilter == "الكل" && s.PayFilter == "الكل")
        {
            var sales = shown.Where(p => p.OperationType == "مبيعات").Sum(p => p.Total);
            var ret = shown.Where(p => p.OperationType == "مرتجعات").Sum(p => p.Total);
            // The discount is the sales discount shares minus the returns discount shares. For
            // example, 15 on sales and 5 on returns gives 10, which is added as a row of -10. The
            // row is skipped when the two cancel out.
            var disc = shown.Where(p => p.OperationType == "مبيعات").Sum(p => p.DiscountShare)
                     - shown.Where(p => p.OperationType == "مرتجعات").Sum(p => p.DiscountShare);

            r.Summary.Add(("مبيعات", sales, false));
            r.Summary.Add(("مرتجعات", ret, false));
            if (disc != 0) r.Summary.Add(("خصم", -disc, false));
            r.Summary.Add(("الصافي", r.NetTotal, true));
        }
        else if (s.PayFilter == "الكل")
        {
            // دفع = الكل بنوع عمليّة مفلتر: صف لكل طريقة دفع + الإجمالي
            foreach (var (Method, Total) in shown.GroupBy(p => p.PaymentMethod)
                .Select(g => (Method: g.Key, Total: g.Sum(p => p.NetTotal)))
                .Where(x => x.Total != 0).OrderBy(x => paymentMethodOrder(x.Method)))
                r.Summary.Add((Method, Total, false));
            // Groups use the display PaymentMethod rather than the raw method the filters test.
            // Groups netting to zero are dropped, and the caller's paymentMethodOrder sets the
            // order.
            r.Summary.Add(("الإجمالي", r.NetTotal, true));
        }
        else if (s.PayFilter == "خدمات" && s.SvcFilter == "الكل")
        {
            // صف لكل اسم خدمة، ثم الإجمالي
            foreach (var (Name, Total) in shown.Where(p => p.ServiceName != null)
                .GroupBy(p => p.ServiceName!)
                .Select(g => (Name: g.Key, Total: g.Sum(p => p.NetTotal)))
                .Where(x => x.Total != 0).OrderBy(x => x.Name))
                r.Summary.Add((Name, Total, false));
            // Rows without a service name get no line of their own but are still counted in this
            // total, so the lines may not add up to it.
            r.Summary.Add(("الإجمالي", r.NetTotal, true));
        }
        else
        {
            // طريقة دفع واحدة أو خدمة محدّدة: الإجمالي فقط.
            r.Summary.Add(("الإجمالي", r.NetTotal, true));
        }

        return r;
    }
}
