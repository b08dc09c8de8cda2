/*
 * Forces chosen display switches on after settings are read, so stored false values for them have
 * no effect. EnforceAlwaysVisible covers a fixed set across every section and skips any section
 * that is null. ShowInventoryBarButtons covers six inventory toolbar buttons that the first method
 * does not touch. KeepInventoryBarButtonsOfOlderRow applies the toolbar rule only to stored JSON
 * written before those switches existed. It tells the two apart by whether the key
 * ShowDamagedButton appears under the Inventory section, and JSON that has the key keeps its
 * stored choices.
 */
using pos_app.Models;

namespace pos_app.Shared.Services;

/// <summary>
/// قواعد إجبارية على ظهور أزرار معيّنة — تُطبَّق بعد تحميل الإعدادات
/// بحيث لا يستطيع أحد جعلها غير ظاهرة.
/// الخصائص المعفاة من الإخفاء:
///
/// المخزون:
///   - تعديل المنتج (ShowEditProductButton)
///   - حذف المنتج (ShowDeleteProductButton)
///   - زر الطباعة (ShowPrintButton)
///   - عمود الكمية (ShowQuantityColumn)
///   - عمود الشراء (ShowPurchasePriceColumn)
///   - عمود الربح (ShowProfitColumn)
///   - القائمة السريعة (ShowQuickMenuColumn)
///   - عمود الاختيار (ShowCheckboxColumn)
///   - عمود الباركود (ShowBarcodeColumn)
///   - تفاصيل الشريط السفلي (ShowTotalBarDetails)
///
/// المبيعات (SaleWindow):
///   - قائمة الفواتير المعلّقة (ShowInvoiceQueue)
///   - القائمة السريع (ShowQuickMenuButton)
///   - الآجل (ShowCreditButton)
///   - الخدمات (ShowServicesButton)
///   - الدفع المقسوم (EnableSplitPayment)
///   - الخصم (EnableDiscount)
///
/// المرتجعات (ReturnWindow):
///   - القائمة السريع (ShowQuickMenuButton)
///   - الآجل (ShowCreditButton)
///   - الخدمات (ShowServicesButton)
///   - الدفع المقسوم (EnableSplitPayment)
///   - الخصم (EnableDiscount)
///
/// العملاء (CustomerTreasuryView):
///   - إضافة دين قديم (ShowAddOldDebtButton)
///   - طباعة كشف حساب (ShowPrintStatementButton)
///   - عمود الهاتف (ShowPhoneColumn)
///   - عمود الرصيد (ShowBalanceColumn)
///   - الرصيد الإجمالي (ShowTotalBalance)
///   - نموذج الإضافة (ShowAddForm)
///   - عمود التعديل (ShowEditColumn)
///   - زر الدفع (ShowPayButton)
///   - فلتر التاريخ (ShowDateFilter)
///   - زر تذكير الديون (ShowWhatsAppDebtReminder)
///
/// الموردين (SuppliersView):
///   - الآجل (ShowCreditButton)
///   - الخدمات (ShowServicesButton)
///   - إضافة دين قديم (ShowAddOldDebtButton)
///   - طباعة كشف حساب (ShowPrintStatementButton)
///   - عمود الهاتف (ShowPhoneColumn)
///   - عمود الرصيد (ShowBalanceColumn)
///   - الرصيد الإجمالي (ShowTotalBalance)
///   - زر شراء جديد (ShowNewPurchaseButton)
///   - زر مرتجع شراء (ShowPurchaseReturnButton)
///   - نموذج الإضافة (ShowAddForm)
///   - عمود التعديل (ShowEditColumn)
///   - زر الدفع (ShowPayButton)
///   - فلتر التاريخ (ShowDateFilter)
///
/// المصروفات (ExpensesView):
///   - زر إضافة مصروف (ShowAddExpenseButton)
///   - عمود التعديل (ShowEditColumn)
///   - عمود الحذف (ShowDeleteColumn)
///   - المبلغ الإجمالي (ShowTotalAmount)
///
/// الإحصائيات (StatisticsView):
///   - فلتر الفئة (ShowCategoryFilter)
/// الجرد (InventoryAuditView):
///   - زر تطبيق كل الفوارق (ShowApplyAllButton)
///   - زر الصفرية (ShowZeroQuantitiesButton)
///   - عمود القيمة الشرائية (ShowPurchaseValueColumn)
///   - زر تعديل الجرد (ShowEditAuditButton)
/// الفواتير (InvoicesView):
///   - عمود الطباعة (ShowPrintColumn)
///   - الشريط الملخص (ShowSummaryBar)
///   - فلتر وسيلة الدفع (ShowPaymentMethodFilter)
///   - عمود الهاتف (ShowPhoneColumn)
///   - عمود عدد المنتجات (ShowProductCountColumn)
/// </summary>
public static class SettingsVisibilityPolicy
{
    /// <summary>
    /// A null settings object or null section is skipped without error. Each section that is
    /// present gets its listed flags set to true, whatever was loaded. Repeated calls give the same
    /// result since it only assigns true, which matters because Load runs it on the shared object
    /// every time.
    /// </summary>
    public static void EnforceAlwaysVisible(AppSettings? s)
    {
        if (s == null) return;

        if (s.Inventory != null)
        {
            s.Inventory.ShowEditProductButton = true;
            s.Inventory.ShowDeleteProductButton = true;
            s.Inventory.ShowPrintButton = true;
            s.Inventory.ShowQuantityColumn = true;
            s.Inventory.ShowPurchasePriceColumn = true;
            s.Inventory.ShowProfitColumn = true;
            s.Inventory.ShowQuickMenuColumn = true;
            s.Inventory.ShowCheckboxColumn = true;
            s.Inventory.ShowBarcodeColumn = true;
            s.Inventory.ShowTotalBarDetails = true;
        }

        // Sales and Returns share the same switches, except ShowInvoiceQueue, which only Sales
        // gets.
        if (s.Sales != null)
        {
            s.Sales.ShowInvoiceQueue = true;
            s.Sales.ShowQuickMenuButton = true;
            s.Sales.ShowCreditButton = true;
            s.Sales.ShowServicesButton = true;
            s.Sales.EnableSplitPayment = true;
            s.Sales.EnableDiscount = true;
        }

        if (s.Returns != null)
        {
            s.Returns.ShowQuickMenuButton = true;
            s.Returns.ShowCreditButton = true;
            s.Returns.ShowServicesButton = true;
            s.Returns.EnableSplitPayment = true;
            s.Returns.EnableDiscount = true;
        }

        // Customers get the WhatsApp debt reminder, which Suppliers below does not.
        if (s.Customers != null)
        {
            s.Customers.ShowAddOldDebtButton = true;
            s.Customers.ShowPrintStatementButton = true;
            s.Customers.ShowPhoneColumn = true;
            s.Customers.ShowBalanceColumn = true;
            s.Customers.ShowTotalBalance = true;
            s.Customers.ShowAddForm = true;
            s.Customers.ShowEditColumn = true;
            s.Customers.ShowPayButton = true;
            s.Customers.ShowDateFilter = true;
            s.Customers.ShowWhatsAppDebtReminder = true;
        }

        // Suppliers get the customer switches without the reminder, plus the credit, services,
        // new-purchase and purchase-return buttons.
        if (s.Suppliers != null)
        {
            s.Suppliers.ShowCreditButton = true;
            s.Suppliers.ShowServicesButton = true;
            s.Suppliers.ShowAddOldDebtButton = true;
            s.Suppliers.ShowPrintStatementButton = true;
            s.Suppliers.ShowPhoneColumn = true;
            s.Suppliers.ShowBalanceColumn = true;
            s.Suppliers.ShowTotalBalance = true;
            s.Suppliers.ShowNewPurchaseButton = true;
            s.Suppliers.ShowPurchaseReturnButton = true;
            s.Suppliers.ShowAddForm = true;
            s.Suppliers.ShowEditColumn = true;
            s.Suppliers.ShowPayButton = true;
            s.Suppliers.ShowDateFilter = true;
        }

        // Only the four expense switches listed are forced; any other expense flag keeps its
        // loaded value.
        if (s.Expenses != null)
        {
            s.Expenses.ShowAddExpenseButton = true;
            s.Expenses.ShowEditColumn = true;
            s.Expenses.ShowDeleteColumn = true;
            s.Expenses.ShowTotalAmount = true;
        }

        if (s.Statistics != null)
        {
            s.Statistics.ShowCategoryFilter = true;
        }

        // The audit buttons and purchase-value column are forced here, separately from the
        // inventory toolbar's audit button.
        if (s.Audit != null)
        {
            s.Audit.ShowApplyAllButton = true;
            s.Audit.ShowZeroQuantitiesButton = true;
            s.Audit.ShowPurchaseValueColumn = true;
            s.Audit.ShowEditAuditButton = true;
        }

        // The invoice phone column is forced separately from the customer and supplier phone
        // columns.
        if (s.Invoices != null)
        {
            s.Invoices.ShowPrintColumn = true;
            s.Invoices.ShowSummaryBar = true;
            s.Invoices.ShowPaymentMethodFilter = true;
            s.Invoices.ShowPhoneColumn = true;
            s.Invoices.ShowProductCountColumn = true;
        }
    }

    /// <summary>
    /// يُظهر أزرار شريط أدوات المخزون: إضافة منتج، الربح والسعر، الجرد، منخفض، نقل، تالف.
    /// </summary>
    public static void ShowInventoryBarButtons(AppSettings? s)
    {
        // Skips a null settings object or null Inventory section and touches no other section.
        // Because these six are absent from EnforceAlwaysVisible, SettingsService applies them
        // only on a fresh file read, and per-user settings keep their own values for them.
        if (s?.Inventory == null) return;
        s.Inventory.ShowAddProductButton = true;
        s.Inventory.ShowBulkEditProfitButton = true;
        s.Inventory.ShowAuditButton = true;
        s.Inventory.ShowLowStockButton = true;
        s.Inventory.ShowTransferButton = true;
        s.Inventory.ShowDamagedButton = true;
    }

    /// <summary>
    /// الصفّ المخزَّن قبل وجود مفاتيح أزرار المخزون تُظهَر فيه الأزرار؛ أما ما كُتب بها فيبقى على خياراته.
    /// </summary>
    public static void KeepInventoryBarButtonsOfOlderRow(AppSettings? s, string? storedJson)
    {
        // Empty or whitespace JSON returns early and leaves the flags as loaded. Otherwise,
        // {"Inventory":{"ShowDamagedButton":false}} keeps false, while {"Inventory":{}} turns all
        // six buttons on.
        if (s?.Inventory == null || string.IsNullOrWhiteSpace(storedJson)) return;
        if (!WrittenWithInventoryBarSwitches(storedJson)) ShowInventoryBarButtons(s);
    }

    /// <summary>هل يحوي قسم المخزون في الصفّ المخزَّن مفتاح زر التالف؟</summary>
    private static bool WrittenWithInventoryBarSwitches(string storedJson)
    {
        try
        {
            // The raw text is parsed rather than the bound object, because after binding a missing
            // key cannot be told from a stored value.
            using var document = System.Text.Json.JsonDocument.Parse(storedJson);
            // An array or scalar at the root counts as an older row, so the buttons get forced on.
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return false;

            foreach (var section in document.RootElement.EnumerateObject())
            {
                // Section names match case-insensitively, and an Inventory entry whose value is
                // not an object is skipped. Duplicate Inventory keys are each checked.
                if (section.Value.ValueKind != System.Text.Json.JsonValueKind.Object
                    || !string.Equals(section.Name, "Inventory", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Only the presence of ShowDamagedButton matters, not its value; the other five
                // toolbar keys are not looked at.
                foreach (var entry in section.Value.EnumerateObject())
                    if (string.Equals(entry.Name, "ShowDamagedButton", StringComparison.OrdinalIgnoreCase))
                        return true;
            }
            return false;
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON is treated as an older row. Exceptions of other types are not caught
            // here.
            return false;
        }
    }
}
