/*
 * Runs the work that follows a saved sale, and supplies monthly invoice numbers and product sales
 * statistics for SalesService. The post-sale tail runs in the background and goes in a fixed
 * order. It first raises a customers-changed event for a registered customer. It then classifies
 * the sale as cash, credit, service or mixed and sends WhatsApp notices to the customer and to
 * admins, built from the item snapshot, any oil-change data and the customer's net debt for today.
 * Last, it reloads the sale and raises the sale-completed event. Every database read in the tail
 * uses its own short-lived scope from App.ServiceProvider instead of the instance _context.
 * Invoice numbers are never reused after a permanent delete, and statistics try a SQL Server query
 * before falling back to an in-memory path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Events;
using pos_app.Shared.Services.Diagnostics;
using pos_app.Screens.Invoices.Models;

namespace pos_app.Shared.Services
{
    public partial class SalesService : ISalesService
    {

        /// <summary>
        /// ما بعد إتمام البيع والحفظ — في الخلفية فقط.
        /// <para>كل معالج داخله محاط بـ <c>try/catch</c> ذاتياً؛ الغلاف الخارجي يضمن عدم رمي شيء مطلقاً.</para>
        /// </summary>
        private static async Task RunPostSaleTailAsync(
            Sale sale,
            string invoiceNumber,
            List<SaleItem> itemsSnapshot,
            string paymentMethod,
            int? customerId,
            int? serviceId,
            decimal cashAmount,
            decimal creditAmount,
            decimal serviceAmount,
            OilChangeInvoicePayload? oilChange)
        {
            // The outer catch logs through AppLog.Error and swallows the exception, so nothing
            // here ever reaches the caller. Both notification branches have their own catch, so a
            // failed message still lets the sale-completed event at the end be raised.
            try
            {
                // تحديث أرصدة العملاء في القوائم المفتوحة (الصندوق/السداد/الدفتر).
                if (customerId.HasValue && customerId.Value > 0)
                {
                    // Only an id above zero counts as a registered customer; a null, zero or
                    // negative id goes to the walk-in branch, which raises no customer event.
                    CustomerEvents.RaiseCustomersChanged();
                }

                // ── إشعار واتساب ──
                // المطلوب: يجب أن يتم إرسال رسائل الواتساب في جميع حالات البيع (نقدي أو آجل أو خدمات).
                if (customerId.HasValue && customerId.Value > 0)
                {
                    // حالات البيع: نقدي أو آجل أو خدمات أو مختلط.
                    int positiveSplits = 0;
                    // Counts how many of the three amounts are positive; two or more make the sale
                    // "mixed", whatever paymentMethod says.
                    if (cashAmount > 0) positiveSplits++;
                    if (creditAmount > 0) positiveSplits++;
                    if (serviceAmount > 0) positiveSplits++;
                    string? notifKind = null;
                    // Order matters: mixed is checked first, then credit, then the payment method
                    // string, and cash amount last. For example, cash 50 and credit 30 give
                    // "mixed", while credit 30 alone gives "credit" even if paymentMethod is
                    // "نقدي".
                    if (positiveSplits >= 2)
                    {
                        notifKind = "mixed";
                    }
                    else if (creditAmount > 0)
                    {
                        notifKind = "credit";
                    }
                    else if (paymentMethod == "خدمات")
                    {
                        notifKind = "service";
                    }
                    else if (paymentMethod == "نقدي")
                    {
                        notifKind = "cash";
                    }
                    else if (cashAmount > 0)
                    {
                        notifKind = "cash";
                    }

                    // A null kind means none of the rules matched, for example all amounts zero
                    // with an unrecognised payment method; then nothing is sent for this customer.
                    if (notifKind != null)
                    {
                        try
                        {
                            var devSettings = SettingsService.Load();
                            bool waEnabled = devSettings.WhatsApp.ShouldNotifyCustomerForSaleKind(notifKind);
                            var wa = devSettings.WhatsApp;
                            // Admins count only if at least one recipient takes operations
                            // messages and has a non-blank phone. A null recipient list compares
                            // as null, not true, so it also yields false.
                            bool hasAdmins =
                                wa.AdminRecipients?.Any(r => r.ReceiveOperations && !string.IsNullOrWhiteSpace(r.Phone)) == true;
                            bool notifyAdmin = hasAdmins && notifKind switch
                            {
                                "cash" => wa.NotifyOnCashSale,
                                "credit" => wa.NotifyOnCreditSale,
                                "service" => wa.NotifyOnServiceSale,
                                "mixed" => wa.NotifyOnCashSale || wa.NotifyOnCreditSale || wa.NotifyOnServiceSale,
                                _ => false,
                            };

                            // The database is opened only when a customer message or an admin
                            // message is wanted. Inside the switch below, only the customer
                            // messages are gated on waEnabled.
                            if (waEnabled || notifyAdmin)
                            {
                                // A fresh scope gives this background work its own AppDbContext,
                                // separate from the one that saved the sale.
                                using var notifScope = App.ServiceProvider.CreateScope();
                                var notifDb = notifScope.ServiceProvider.GetRequiredService<AppDbContext>();

                                var customer = await notifDb.Customers
                                    .AsNoTracking()
                                    .FirstOrDefaultAsync(c => c.Id == customerId.Value);

                                // If the customer row is no longer found, no customer or admin
                                // message is sent for this sale.
                                if (customer != null)
                                {
                                    // بيانات إضافية لرسالة الواتساب: الشركة + الأصناف + الخدمة + المتبقي.
                                    var companyRow = await notifDb.CompanySettings.AsNoTracking().FirstOrDefaultAsync();
                                    string? companyName = companyRow?.CompanyName;

                                    // قائمة الأصناف الفعلية من الفاتورة.
                                    string waItems = string.Join("\n",
                                        itemsSnapshot.Select(i =>
                                        {
                                            // A quantity of exactly 1 shows no multiplier. G29
                                            // prints the decimal without trailing zeros, so 2.50
                                            // shows as "× 2.5", while Total always shows two
                                            // decimals.
                                            string qtyPart = i.Quantity == 1 ? "" : $" (× {i.Quantity:G29})";
                                            return $"   • {i.ProductName}{qtyPart} — {i.Total:N2} د.ل";
                                        }));

                                    // صف تغيير الزيت (فقط إن تحدّد في هذه الفاتورة باللوحة الجانبية).
                                    string? oilChangeText = null;
                                    // The oil-change line is built only when a vehicle name is
                                    // given and the odometer is above zero. The next-change
                                    // reading and the filter list are each added only when
                                    // present.
                                    if (oilChange != null
                                        && !string.IsNullOrWhiteSpace(oilChange.VehicleName)
                                        && oilChange.CurrentOdometer > 0)
                                    {
                                        // Any unit other than "mi" is shown as kilometres.
                                        string unit = oilChange.DistanceUnit == "mi" ? "ميل" : "كم";
                                        var sb0 = new System.Text.StringBuilder();
                                        sb0.Append($"🛢️ {oilChange.VehicleName}");
                                        sb0.Append($" — العدّاد {oilChange.CurrentOdometer:N0} {unit}");
                                        if (oilChange.NextChangeOdometer.HasValue)
                                        {
                                            sb0.Append($" — التغيير القادم {oilChange.NextChangeOdometer.Value:N0} {unit}");
                                        }
                                        var changedList = new List<string>();
                                        if (oilChange.ChangedOilFilter) changedList.Add("فلتر زيت");
                                        if (oilChange.ChangedAirFilter) changedList.Add("فلتر هواء");
                                        if (changedList.Count > 0)
                                            sb0.Append($" — تم تغيير: {string.Join(" + ", changedList)}");
                                        oilChangeText = sb0.ToString();
                                    }

                                    // الرصيد المتبقي له في نفس اليوم.
                                    var today = DateTime.Today;
                                    var tomorrow = today.AddDays(1);
                                    // The window runs from midnight today up to, but not
                                    // including, midnight tomorrow, in local time, so every
                                    // transaction dated today is counted.
                                    var todayTxns = await notifDb.CustomerTransactions
                                        .AsNoTracking()
                                        .Where(t => t.CustomerId == customerId.Value
                                                 && t.TransactionDate >= today
                                                 && t.TransactionDate < tomorrow)
                                        .ToListAsync();
                                    // Debt-raising transaction types are summed here, and payments
                                    // and credit returns in the next sum. For example, a credit
                                    // sale of 150 plus an old debt of 50, minus a repayment of 80,
                                    // gives a net debt of 120 for today. Types in neither list are
                                    // ignored.
                                    decimal todayDebitSum = todayTxns
                                        .Where(t => t.TransactionType == "آجل"
                                                 || t.TransactionType == "بيع آجل"
                                                 || t.TransactionType == "دين قديم")
                                        .Sum(t => t.Amount);
                                    decimal todayCreditSum = todayTxns
                                        .Where(t => t.TransactionType == "مرتجع آجل"
                                                 || t.TransactionType == "سداد"
                                                 || t.TransactionType == "سداد نقدي"
                                                 || t.TransactionType == "سداد خدمات")
                                        .Sum(t => t.Amount);
                                    decimal todayNetDebt = todayDebitSum - todayCreditSum;

                                    string? serviceName = null;
                                    // The service name is only looked up when a service is part of
                                    // the sale and a serviceId was given; otherwise serviceName
                                    // stays null.
                                    if ((notifKind == "service" || (notifKind == "mixed" && serviceAmount > 0)) && serviceId.HasValue)
                                    {
                                        serviceName = await notifDb.Services
                                            .AsNoTracking()
                                            .Where(s => s.Id == serviceId.Value)
                                            .Select(s => s.Name)
                                            .FirstOrDefaultAsync();
                                    }

                                    switch (notifKind)
                                    {
                                        case "mixed":
                                            // In a mixed sale, today's net debt is passed only
                                            // when part of it was on credit; otherwise null is
                                            // passed.
                                            if (waEnabled)
                                            {
                                                WhatsAppService.Instance.NotifyMixedSale(
                                                    customer.Phone, customer.Name,
                                                    sale.TotalAmount, cashAmount, creditAmount, serviceAmount,
                                                    serviceName, customer.Balance,
                                                    companyName: companyName, itemsText: waItems,
                                                    todayNetDebt: creditAmount > 0 ? todayNetDebt : (decimal?)null,
                                                    oilChangeText: oilChangeText);
                                            }
                                            // Admin messages carry the invoice number and the
                                            // customer's name and balance, which the customer
                                            // messages do not.
                                            WhatsAppService.Instance.NotifyAdminMixedSale(invoiceNumber, sale.TotalAmount, cashAmount, creditAmount, serviceAmount, serviceName, customer.Name, customer.Balance, waItems, companyName);
                                            break;
                                        case "credit":
                                            if (waEnabled)
                                            {
                                                WhatsAppService.Instance.NotifyCreditSale(
                                                    customer.Phone, customer.Name, creditAmount, customer.Balance,
                                                    companyName: companyName, itemsText: waItems,
                                                    todayNetDebt: todayNetDebt,
                                                    oilChangeText: oilChangeText);
                                            }
                                            WhatsAppService.Instance.NotifyAdminCreditSale(invoiceNumber, creditAmount, customer.Name, customer.Balance, waItems, companyName);
                                            break;
                                        case "cash":
                                            if (waEnabled)
                                            {
                                                WhatsAppService.Instance.NotifyCashSale(
                                                    customer.Phone, customer.Name, sale.TotalAmount, customer.Balance,
                                                    companyName: companyName, itemsText: waItems,
                                                    todayNetDebt: todayNetDebt,
                                                    oilChangeText: oilChangeText);
                                            }
                                            WhatsAppService.Instance.NotifyAdminCashSale(invoiceNumber, sale.TotalAmount, customer.Name, waItems, companyName);
                                            break;
                                        case "service":
                                            if (waEnabled)
                                            {
                                                WhatsAppService.Instance.NotifyServiceSale(
                                                    customer.Phone, customer.Name, sale.TotalAmount, customer.Balance,
                                                    companyName: companyName, itemsText: waItems,
                                                    serviceName: serviceName,
                                                    todayNetDebt: todayNetDebt,
                                                    oilChangeText: oilChangeText);
                                            }
                                            WhatsAppService.Instance.NotifyAdminServiceSale(invoiceNumber, sale.TotalAmount, customer.Name, serviceName, waItems, companyName, customer.Balance);
                                            break;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // لا نمنع الحفظ إذا فشل الإشعار.
                            System.Diagnostics.Debug.WriteLine($"[WhatsApp sale notify] {ex.Message}");
                        }
                    }
                }
                else
                {
                    // 🆕 عميل عابر (لا يوجد عميل مسجل): إرسال رسالة واتساب إلى المشرفين.
                    // نلتقط اسم الشركة فقط لإضافته في نص الإشعار.
                    try
                    {
                        // A walk-in sale has no customer to message, so only admin notices are
                        // sent. Company name, service name and items are gathered the same way as
                        // in the branch above.
                        string? companyName;
                        // إنشاء Scope لقراءة إعدادات الشركة.
                        using (var notifScope = App.ServiceProvider.CreateScope())
                        {
                            var notifDb = notifScope.ServiceProvider.GetRequiredService<AppDbContext>();
                            var settings = await notifDb.CompanySettings.AsNoTracking().FirstOrDefaultAsync();
                            companyName = settings?.CompanyName;
                        }

                        // قائمة الأصناف.
                        string waItems = string.Join("\n",
                            itemsSnapshot.Select(i =>
                            {
                                string qtyPart = i.Quantity == 1 ? "" : $" (× {i.Quantity:G29})";
                                return $"   • {i.ProductName}{qtyPart} — {i.Total:N2} د.ل";
                            }));

                        int positiveSplitsAdmin = 0;
                        if (cashAmount > 0) positiveSplitsAdmin++;
                        if (creditAmount > 0) positiveSplitsAdmin++;
                        if (serviceAmount > 0) positiveSplitsAdmin++;

                        string? serviceName = null;
                        // The service name is read for a mixed split or a "خدمات" payment, each in
                        // its own scope, which is disposed once the name is read.
                        if ((positiveSplitsAdmin >= 2 || paymentMethod == "خدمات") && serviceId.HasValue)
                        {
                            using var svcScope = App.ServiceProvider.CreateScope();
                            var svcDb = svcScope.ServiceProvider.GetRequiredService<AppDbContext>();
                            serviceName = await svcDb.Services
                                .AsNoTracking()
                                .Where(s => s.Id == serviceId.Value)
                                .Select(s => s.Name)
                                .FirstOrDefaultAsync();
                        }

                        // Same precedence as the registered-customer branch: mixed, then credit,
                        // then payment method, then cash amount. Customer name and balance are
                        // passed as null, or as "—" and 0 for credit.
                        if (positiveSplitsAdmin >= 2)
                        {
                            WhatsAppService.Instance.NotifyAdminMixedSale(invoiceNumber, sale.TotalAmount, cashAmount, creditAmount, serviceAmount, serviceName, null, null, waItems, companyName);
                        }
                        else if (creditAmount > 0)
                        {
                            WhatsAppService.Instance.NotifyAdminCreditSale(invoiceNumber, creditAmount, "—", 0, waItems, companyName);
                        }
                        else if (paymentMethod == "نقدي")
                        {
                            WhatsAppService.Instance.NotifyAdminCashSale(invoiceNumber, sale.TotalAmount, null, waItems, companyName);
                        }
                        else if (paymentMethod == "خدمات")
                        {
                            WhatsAppService.Instance.NotifyAdminServiceSale(invoiceNumber, sale.TotalAmount, null, serviceName, waItems, companyName);
                        }
                        else if (cashAmount > 0)
                        {
                            WhatsAppService.Instance.NotifyAdminCashSale(invoiceNumber, sale.TotalAmount, null, waItems, companyName);
                        }
                    }
                    catch (Exception ex)
                    {
                        // لا نمنع الحفظ إذا فشل الإشعار.
                        System.Diagnostics.Debug.WriteLine($"[WhatsApp sale notify guest] {ex.Message}");
                    }
                }

                // تحديث الواجهات المفتوحة (قوائم المبيعات/الموبايل) بدون تمرير الفاتورة مع الحدث (تجنب Track grandchild).
                using var evScope = App.ServiceProvider.CreateScope();
                var evDb = evScope.ServiceProvider.GetRequiredService<AppDbContext>();
                // The sale is re-read untracked with its Customer and Service, so event handlers
                // get a detached copy rather than the entity the caller saved.
                var saleForEv = await evDb.Sales.AsNoTracking()
                    .Include(s => s.Customer)
                    .Include(s => s.Service)
                    .FirstOrDefaultAsync(s => s.Id == sale.Id);
                // If the sale cannot be found, for example because it was removed in the meantime,
                // no sale-completed event is raised.
                if (saleForEv != null)
                {
                    SalesEvents.RaiseSaleCompleted(saleForEv);
                }
            }
            catch (Exception ex)
            {
                // The log entry names the sale Id and records that the sale itself stayed saved,
                // since only this after-work failed.
                AppLog.Error(
                    "Sales",
                    $"ذيل ما بعد البيع (الفاتورة {sale.Id}) — البيع نفسه محفوظ",
                    ex);
            }
        }

        /// <summary>يولّد رقم الفاتورة القادم (بصيغة S-yyyyMM-XXXXX).</summary>
        private async Task<string> GenerateInvoiceNumberAsync()
        {
            // Uses local time, so the month in the prefix follows the machine's clock.
            string yearMonth = DateTime.Now.ToString("yyyyMM");
            string prefix = "S-" + yearMonth + "-";

            var lastInvoice = await _context.Sales
                .AsNoTracking()
                .Where(s => s.InvoiceNumber.StartsWith(prefix))
                .OrderByDescending(s => s.InvoiceNumber)
                .FirstOrDefaultAsync();

            int nextNumber = 1;
            // لا تعِد استخدام رقم فاتورة كان محذوفاً نهائياً (Recycle-Bin policy): نبدأ
            // من أكبر قيمة بين (آخر فاتورة موجودة + 1) و(أعلى رقم محذوف نهائياً + 1).
            if (lastInvoice != null && int.TryParse(lastInvoice.InvoiceNumber.Substring(prefix.Length), out int last))
            {
                // The suffix after the prefix is parsed as an integer. If it does not parse,
                // numbering restarts from 1 before the deleted-number check.
                nextNumber = last + 1;
            }
            // Taking the larger of the two keeps permanently deleted numbers from being issued
            // again. For example, a last suffix of 42 gives 43, but if 45 was deleted the result
            // is 46.
            int deletedHighest = await pos_app.Shared.Services.DocumentDelete.DeletedDocumentNumbers.HighestSequenceAsync(_context, prefix);
            if (deletedHighest >= nextNumber)
            {
                nextNumber = deletedHighest + 1;
            }
            // D5 pads to five digits, so 46 becomes "00046" after the prefix. The padding also
            // keeps string ordering in step with numeric ordering while suffixes stay five digits.
            return $"{prefix}{nextNumber:D5}";
        }

        public Task<List<ProductSalesStatistics>> GetProductSalesStatisticsAsync(DateTime? fromDate, DateTime? toDate)
        {
            // Both bounds are cut to whole days. The end becomes the midnight after toDate, so a
            // toDate at 14:30 still counts the rest of that day; a null bound stays null.
            var from = fromDate.HasValue ? fromDate.Value.Date : (DateTime?)null;
            var toExclusive = toDate.HasValue ? toDate.Value.Date.AddDays(1) : (DateTime?)null;
            return ProductSalesStatisticsAsync(from, toExclusive, null);
        }

        /// <summary>
        /// إحصائيات الأصناف داخل شريحة فترة (ساعة من اليوم، يوم أسبوع أو يوم شهر) — نفس
        /// حساب الفترة مقيّداً بالشريحة.
        /// </summary>
        public Task<List<ProductSalesStatistics>> GetProductSalesStatisticsAsync(SalesSlice slice)
            => ProductSalesStatisticsAsync(slice.From, slice.To, slice);

        /// <summary>
        /// فواتير البيع التي تقف خلف شريحة: فواتير الأيام التي تغطيها نافذة الشريحة، ما طابق منها الشريحة.
        /// </summary>
        public async Task<List<InvoiceDisplayModel>> GetSliceInvoicesAsync(SalesSlice slice)
        {
            // The display rows are read by whole days; the slice then keeps its own hours and days.
            var lastDay = slice.To > slice.From ? slice.To.AddTicks(-1).Date : slice.From.Date;
            var rows = await GetSalesDisplayModelsAsync(null, slice.From.Date, lastDay);
            return rows.Where(r => slice.Matches(r.DateTime)).ToList();
        }

        // حساب الإحصائيات من جهة SQL Server نفسه بدلاً من سحب الفواتير (وبنودها) إلى الذاكرة.
        // نبقي مسار الذاكرة احتياطاً لأي فشل غير متوقع في ترجمة SQL.
        private async Task<List<ProductSalesStatistics>> ProductSalesStatisticsAsync(DateTime? from, DateTime? toExclusive, SalesSlice slice)
        {
            // Only SQL Server gets the server-side query. Other providers, such as SQLite, always
            // use the in-memory path.
            if (_context.Database.IsSqlServer())
            {
                try
                {
                    return await GetProductSalesStatisticsServerSideAsync(from, toExclusive, slice);
                }
                catch (Exception ex)
                {
                    // A failed server-side query is written only to debug output, and execution
                    // falls through to the in-memory calculation with the same bounds and slice.
                    System.Diagnostics.Debug.WriteLine($"[ProductSalesStatistics SQL] {ex.Message}");
                }
            }

            return await GetProductSalesStatisticsClientSideAsync(from, toExclusive, slice);
        }
    }
}
