/*
 * The rows the analytics reports (AnalyticsReportsBuilder) print: low and out-of-stock products,
 * products near expiry, debt ageing by party, profit by category and by employee, and the activity
 * log.
 */
namespace pos_app.Shared.Helpers.Printing
{
    /// <summary>صنفٌ وصل حدّه الأدنى أو نفد.</summary>
    public class LowStockRow
    {
        public string Barcode { get; set; } = "";
        public string Name { get; set; } = "";
        public double Quantity { get; set; }
        public double MinimumQuantity { get; set; }
        public decimal SalePrice { get; set; }
    }

    /// <summary>صنفٌ قريب الانتهاء، ورأس المال المعرّض للخسارة فيه.</summary>
    public class ExpiringRow
    {
        public string Barcode { get; set; } = "";
        public string Name { get; set; } = "";
        public double Quantity { get; set; }
        public DateTime ExpiryDate { get; set; }
        public int DaysUntilExpiry { get; set; }
        public decimal CapitalAtRisk { get; set; }
    }

    /// <summary>أعمار ديون طرفٍ واحد (زبون أو مورّد) في أربع فترات.</summary>
    public class AgingRow
    {
        public string Name { get; set; } = "";
        public string? Phone { get; set; }
        public decimal Bucket0to30 { get; set; }
        public decimal Bucket31to60 { get; set; }
        public decimal Bucket61to90 { get; set; }
        public decimal Bucket91Plus { get; set; }
        public decimal Total { get; set; }
    }

    /// <summary>ربح تصنيفٍ واحد في الفترة.</summary>
    public class CategoryProfitRow
    {
        public string Category { get; set; } = "";
        public int ProductCount { get; set; }
        public double QtySold { get; set; }
        public decimal Revenue { get; set; }
        public decimal Profit { get; set; }
        public double Margin { get; set; }
    }

    /// <summary>مبيعات موظّفٍ واحد وربحها في الفترة.</summary>
    public class EmployeeProfitRow
    {
        public string Username { get; set; } = "";
        public int InvoiceCount { get; set; }
        public decimal TotalSales { get; set; }
        public decimal Profit { get; set; }
        public decimal AvgInvoice { get; set; }
    }

    /// <summary>سطرٌ من سجلّ النشاط.</summary>
    public class ActivityLogRow
    {
        public DateTime Timestamp { get; set; }
        public string Username { get; set; } = "";
        public string Action { get; set; } = "";
        public string EntityType { get; set; } = "";
        public string EntityName { get; set; } = "";
        public string Details { get; set; } = "";
    }
}
