/*
 * Sends the WhatsApp notifications that follow a document deletion and raises the screen refresh
 * events. NotifyAsync reads the WhatsApp settings, from the test hook if one is set or otherwise
 * from SettingsService. It then decides whether a customer message is due. Only when a customer
 * message or the deletion alert is needed does it open a data context, to read the company name
 * and, for customers, the stored phone and name. RaiseEvents is called separately and reads only
 * the plan's snapshot. When the customer test sink is set, the deletion alert is never sent.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Events;

namespace pos_app.Shared.Services.DocumentDelete
{
    /// <summary>
    /// الإشعارات بعد حذف مستند:
    ///  1) رسالة تلقائية للزبون عبر واتساب — حسب إعدادات إشعارات الزبائن.
    ///  2) إشعار الحذف عبر واتساب — حسب خيار تنبيهات الحذف.
    /// ثم تُطلق أحداث تحديث الواجهة.
    /// </summary>
    public static class DocumentDeleteNotifier
    {
        #region خطافات الاختبار

        /// <summary>لالتقاط رسائل الزبائن المتجهة للإرسال الخارجي في الاختبارات (الرسالة تمر عبر DocumentDeleteRules.CustomerMessageBody).</summary>
        internal static Action<string, string, string, string> CustomerSinkForTest { get; set; }
            = null;

        /// <summary>
        /// لعزل قراءة إعدادات واتساب عن ملف الإعدادات في الاختبارات.
        /// </summary>
        internal static Func<WhatsAppSettings> SettingsForTest { get; set; }
            = null;

        /// <summary>
        /// لتزويد الاختبارات بسياق بيانات يُقرأ منه اسم الشركة (لأن App.ServiceProvider غالبًا غير مهيّأ
        /// في بيئة الاختبار). يُتخلَّص من السياق الناتج بعد القراءة.
        /// </summary>
        internal static Func<AppDbContext> ContextFactoryForTest { get; set; }
            = null;

        #endregion

        /// <summary>يرسل الإشعارات المعنية بهذا الحذف بعد الحفظ.</summary>
        public static async Task NotifyAsync(DocumentDeletePlan plan)
        {
            var snapshot = plan.Snapshot;
            var settings = (SettingsForTest?.Invoke()) ?? SettingsService.Load().WhatsApp;

            // ── رسالة الزبون التلقائية (نوع الحدث مفعَّل) ──
            string customerEvent = DocumentDeleteRules.CustomerNotifyType(snapshot);
            // All four conditions must hold. The rules must yield an event type, the party must be
            // a customer with an id, and that event type must be enabled. A supplier document
            // therefore never produces a customer message, even when its event type is enabled.
            bool customerAlert = customerEvent != null
                                 && snapshot.PartyType == "Customer"
                                 && snapshot.PartyId.HasValue
                                 && settings.ShouldNotifyCustomer(customerEvent);

            // Without either message the method returns without touching the database.
            if (customerAlert || settings.EnableProductDeleteAlerts)
            {
                string phone = null;
                // Starts from the snapshot name so that a name still exists when no context is
                // available or the customer row is missing.
                string name = snapshot.PartyName;
                string companyName = null;

                AppDbContext db = null;
                IServiceScope svcScope = null;
                try
                {
                    // The test factory wins over the application provider. If neither exists, db
                    // stays null, so phone and company name stay null but the messages are still
                    // sent.
                    if (ContextFactoryForTest != null)
                        db = ContextFactoryForTest();
                    else if (App.ServiceProvider != null)
                    {
                        svcScope = App.ServiceProvider.CreateScope();
                        db = svcScope.ServiceProvider.GetRequiredService<AppDbContext>();
                    }

                    if (db != null)
                    {
                        // The company name is read for both messages, not only for the customer
                        // one.
                        var company = await db.CompanySettings.AsNoTracking().FirstOrDefaultAsync();
                        companyName = company?.CompanyName;

                        if (customerAlert)
                        {
                            int pid = snapshot.PartyId.Value;
                            var party = await db.Customers.AsNoTracking()
                                .Where(x => x.Id == pid)
                                .Select(x => new { x.Phone, x.Name })
                                .FirstOrDefaultAsync();
                            phone = party?.Phone;
                            // The stored name replaces the snapshot name only when it is not null.
                            // The phone stays null if no customer has that id.
                            if (party?.Name != null) name = party.Name;
                        }
                    }
                }
                finally
                {
                    // Only a context from the test factory is disposed here. A context resolved
                    // from the scope is released when the scope is disposed on the next line.
                    if (ContextFactoryForTest != null)
                        db?.Dispose();
                    svcScope?.Dispose();
                }

                if (customerAlert)
                {
                    string text = DocumentDeleteRules.CustomerMessageBody(snapshot);
                    // The sink receives the same values as the real send, except the company name.
                    if (CustomerSinkForTest != null)
                        CustomerSinkForTest(phone, name ?? string.Empty, customerEvent, text);
                    else
                        WhatsAppService.Instance.NotifyCustomerDocumentDeleted(phone, name ?? string.Empty, customerEvent, text, companyName);
                }

                if (settings.EnableProductDeleteAlerts && CustomerSinkForTest == null)
                {
                    // "Supplier" selects the supplier label, and any other party type gets the
                    // customer label. The snapshot's party name is passed, not the name reloaded
                    // from the database.
                    WhatsAppService.Instance.NotifyDocumentDeleted(
                        plan.Title, snapshot.Number, snapshot.PartyType == "Supplier" ? "المورد" : "الزبون",
                        snapshot.PartyName, snapshot.Total, snapshot.Effects, snapshot.Warnings,
                        App.CurrentUser?.Username, companyName);
                }
            }
        }

        /// <summary>يطلق أحداث تحديث الواجهة بعد الحذف.</summary>
        public static void RaiseEvents(DocumentDeletePlan plan)
        {
            var snapshot = plan.Snapshot;
            // The products refresh fires only when the snapshot recorded stock or price entries.
            if (snapshot.Stock.Count > 0 || snapshot.Prices.Count > 0)
                InventoryEvents.RaiseProductsChanged();
            DocumentEvents.RaiseDocumentDeleted(snapshot.Kind, snapshot.Id, snapshot.Number);
            // A party type other than Customer or Supplier raises no party refresh.
            if (snapshot.PartyType == "Customer")
                CustomerEvents.RaiseCustomersChanged();
            else if (snapshot.PartyType == "Supplier")
                SupplierEvents.RaiseSuppliersChanged();
        }
    }
}
