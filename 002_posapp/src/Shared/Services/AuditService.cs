/*
 * Writes audit rows into the AuditLog table with raw SQL inserts, tagging each with the acting
 * user and the source 'Desktop'. Log and LogAs start the write without waiting, and LogAsync
 * awaits the same path. All three go through LogInternalAsync, which takes the user from explicit
 * arguments or App.CurrentUser, turns the details into JSON unless they are already a string,
 * opens its own context and swallows any failure into LastError. LogWithContextAsync repeats the
 * insert on a context the caller owns and lets errors reach the caller. FieldChange and
 * MultipleChanges shape details objects, and Actions and Entities hold the stored string values.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// The class is static, so ContextFactoryOverride and LastError are shared across the whole
    /// process. Setting the override redirects every later write from any caller. LastError keeps
    /// only the most recent swallowed failure: the next one overwrites it, and a successful write
    /// never clears it.
    /// </summary>
    public static class AuditService
    {
        /// <summary>اختبار فقط — مُصنع سياق بديل بدلاً من حاوية الخدمات.</summary>
        internal static Func<AppDbContext>? ContextFactoryOverride { get; set; }

        /// <summary>اختبار — آخر خطأ بُلع في المسار الافتراضي (يبقي الإخفاء صامتاً عند الإنتاج).</summary>
        internal static string? LastError { get; private set; }

        /// <summary>
        /// تسجيل عملية في سجل التدقيق — بدون رفع خطأ. أي إخفاق يُبتلع.
        /// يقبل string أو أي object (يحوّله لـ JSON تلقائياً عبر JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        /// كي لا يتحوّل العربي لـ \uXXXX.
        /// </summary>
        public static void Log(string action, string entityType, int? entityId = null, string? entityName = null, object? details = null)
            => _ = LogInternalAsync(action, entityType, entityId, entityName, details);

        /// <summary>نسخة غير متزامنة — أدق عند الحاجة لانتظار الكتابة.</summary>
        public static async Task LogAsync(string action, string entityType, int? entityId = null, string? entityName = null, object? details = null)
            => await LogInternalAsync(action, entityType, entityId, entityName, details);

        /// <summary>
        /// تُنفّذ الإدراج عبر نفس DbContext الممرّر (بدلاً من الاعتماد على App.ServiceProvider.CreateScope).
        /// مفيدة لاختبارات الـ automation لأنها تكتب في قاعدة الاختبار المؤقتة بشفافية.
        /// </summary>
        public static async Task LogWithContextAsync(AppDbContext context, string action, string entityType, int? entityId = null, string? entityName = null, object? details = null)
        {
            // Unlike LogInternalAsync there is no override pair here, so rows written through this
            // method always carry App.CurrentUser, and both user values stay null when nobody is
            // logged in.
            int? userId = App.CurrentUser?.Id;
            string? userName = App.CurrentUser?.Username;
            string? detailsJson = null;
            if (details != null)
            {
                // A string is stored as given, without JSON quoting, so Details may hold plain
                // text or JSON the caller already built. Any other object is serialized; for
                // example, FieldChange("SalePrice", 10, 12) becomes
                // {"field":"SalePrice","oldValue":10,"newValue":12}.
                if (details is string s) detailsJson = s;
                else detailsJson = JsonSerializer.Serialize(details, new JsonSerializerOptions
                {
                    WriteIndented = false,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                });
            }
            // ExecuteSqlRawAsync turns the {0} to {6} placeholders into database parameters rather
            // than pasting in text, so the argument order must match the column list. Nothing here
            // catches, so a failed insert throws to the caller, and the context is left open for
            // the caller to dispose.
            await context.Database.ExecuteSqlRawAsync(@"INSERT INTO AuditLog (Action, EntityType, EntityId, EntityName, Details, UserId, UserName, Source)
                  VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, 'Desktop')",
                action, entityType, entityId, entityName,
                detailsJson, userId, userName);
        }

        /// <summary>
        /// تسجيل بهوية مستخدم صراحةً — بدلاً من الاعتماد على App.CurrentUser (المستخدم الحالي).
        /// ضروري عند مزامنة الهواتف: كل طلب API يعرف userId/userName الهاتف الذي أرسل الـ batch،
        /// فتظهر عملية البيع/الاسترجاع من الهاتف بهويته في سجل التدقيق.
        /// </summary>
        public static void LogAs(int userId, string userName, string action, string entityType, int? entityId = null, string? entityName = null, object? details = null)
            => _ = LogInternalAsync(action, entityType, entityId, entityName, details, userId, userName);

        /// <summary>
        /// Shared body of Log, LogAsync and LogAs. The optional override pair lets LogAs attribute
        /// a row to an identity other than the desktop login; every other caller leaves both null.
        /// </summary>
        private static async Task LogInternalAsync(string action, string entityType, int? entityId, string? entityName, object? details, int? overrideUserId = null, string? overrideUserName = null)
        {
            // Serialization, scope creation and the insert all sit inside the try, so the returned
            // task never faults. Log and LogAs can therefore discard it, and LogAsync callers
            // cannot tell from the task whether the row was written.
            try
            {
                // The id and the name fall back independently, each to App.CurrentUser when its
                // own override is null. With no override and no login, both stay null.
                int? userId = overrideUserId ?? App.CurrentUser?.Id;
                string? userName = overrideUserName ?? App.CurrentUser?.Username;

                string? detailsJson = null;
                if (details != null)
                {
                    // This follows the same rule as LogWithContextAsync, so both paths store
                    // identical Details for identical input. For example, MultipleChanges(a, b)
                    // becomes {"changes":[a,b]}, with each change serialized as its own nested
                    // object.
                    if (details is string s) detailsJson = s;
                    else detailsJson = JsonSerializer.Serialize(details, new JsonSerializerOptions
                    {
                        WriteIndented = false,
                        // Encode Arabic directly so مثال "تغيير السعر" يصير "تغيير السعر" مش \uXXXX.
                        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                    });
                }

                // With an override set, no scope is created and scope is null, which a using
                // declaration permits. Otherwise a fresh DI scope supplies its own AppDbContext,
                // so a write started by Log and still running after Log returns does not share a
                // context with the caller's work.
                using var scope = ContextFactoryOverride == null ? App.ServiceProvider.CreateScope() : null;
                // The context is disposed when the method ends, whichever branch produced it, so
                // ContextFactoryOverride must hand back a new instance on each call rather than a
                // shared one.
                using var context = ContextFactoryOverride != null
                    ? ContextFactoryOverride()
                    : scope!.ServiceProvider.GetRequiredService<AppDbContext>();
                // This is the same parameterized insert, with the same column order, as
                // LogWithContextAsync; the two statements must change together when columns
                // change.
                await context.Database.ExecuteSqlRawAsync(@"INSERT INTO AuditLog (Action, EntityType, EntityId, EntityName, Details, UserId, UserName, Source)
                      VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, 'Desktop')",
                    action, entityType, entityId, entityName,
                    detailsJson, userId, userName);
            }
            catch (Exception ex)
            {
                // سلوك الإنتاج ثابت (تبليع)؛ الخطأ يُحفظ للاختبارات.
                LastError = ex.ToString();
            }
        }

        /// <summary>
        /// helper لبناء تفاصيل الحقل — يرجع object جاهز للمرور إلى Log.
        /// </summary>
        public static object FieldChange(string field, object? oldValue, object? newValue)
            => new { field, oldValue, newValue };

        /// <summary>
        /// helper لتغييرات متعددة في الكيان نفسه.
        /// </summary>
        public static object MultipleChanges(params object[] changes)
            => new { changes };

        /// <summary>أشهر الـ Actions — ثوابت نص بدل typos يدوية.</summary>
        public static class Actions
        {
            /// <summary>
            /// Each value equals its constant's name and is the text written to the Action column.
            /// Changing a value changes what new rows store, while rows already written keep the
            /// old text.
            /// </summary>
            public const string Sale = "Sale";
            public const string SaleVoid = "SaleVoid";
            public const string SalePriceEdit = "SalePriceEdit";
            public const string Return = "Return";
            public const string ReturnPriceEdit = "ReturnPriceEdit";
            public const string ProductCreate = "ProductCreate";
            public const string ProductEdit = "ProductEdit";
            /// <summary>حفظ منتج من الشاشة بدون أي تغيير فعلي.</summary>
            public const string ProductEditNoChange = "ProductEditNoChange";
            public const string ProductDelete = "ProductDelete";
            // تغييرات فردية على حقل من شاشة "تعديل منتج"
            public const string PurchasePriceChange = "PurchasePriceChange";
            public const string SalePriceChange = "SalePriceChange";
            public const string QuantityChange = "QuantityChange";
            public const string ExpiryChange = "ExpiryChange";
            public const string MinimumQtyChange = "MinimumQtyChange";
            public const string ProductNameChange = "ProductNameChange";
            public const string CustomShortageAdd = "CustomShortageAdd";
            public const string CustomShortageRemove = "CustomShortageRemove";
            public const string CustomShortageAssignSupplier = "CustomShortageAssignSupplier";
            public const string CustomShortageDefer = "CustomShortageDefer";   // 🤝 أُجّل
            public const string CustomShortageUndefer = "CustomShortageUndefer"; // ↩️ استرجع إلى غير المفعّل
            public const string LowStockRemove = "LowStockRemove"; // 🚫 إزالة سجل نقص مخزون نهائياً
            public const string AuditStart = "AuditStart";
            public const string AuditComplete = "AuditComplete";
            public const string Purchase = "Purchase";
            public const string PurchaseEdit = "PurchaseEdit";
            public const string DocumentDelete = "DocumentDelete";   // حذف فاتورة بضاعة/مرتجع شراء
            public const string DocumentEdit = "DocumentEdit";       // تعديل فاتورة
            public const string DocumentMoved = "DocumentMoved";     // نقل فاتورة إلى فرع آخر
            public const string PurchaseReturn = "PurchaseReturn";
            public const string Expense = "Expense";
            public const string ExpenseDelete = "ExpenseDelete";
            public const string UserCreate = "UserCreate";
            public const string UserEdit = "UserEdit";
            public const string UserDelete = "UserDelete";
            public const string PermissionChange = "PermissionChange";
            public const string MobileSeedNoticeSeen = "MobileSeedNoticeSeen";
            public const string Login = "Login";
            public const string Logout = "Logout";
            public const string CustomerCreate = "CustomerCreate";
            public const string CustomerEdit = "CustomerEdit";
            public const string CustomerDelete = "CustomerDelete";
            public const string CustomerDebt = "CustomerDebt";
            public const string CustomerPayment = "CustomerPayment";
            public const string SupplierCreate = "SupplierCreate";
            public const string SupplierEdit = "SupplierEdit";
            public const string SupplierPayment = "SupplierPayment";
            public const string SupplierDelete = "SupplierDelete";
            public const string BranchCreate = "BranchCreate";
            public const string BranchEdit = "BranchEdit";
            public const string BranchDelete = "BranchDelete";
            public const string CardDenominationCreate = "CardDenominationCreate";
            public const string CardDenominationEdit = "CardDenominationEdit";
            public const string CardDenominationDelete = "CardDenominationDelete";
            public const string CardImport = "CardImport";
            public const string CardSale = "CardSale";
            public const string CardReservationCancel = "CardReservationCancel";
            public const string CardPrint = "CardPrint";
            public const string GroupedProductCreate = "GroupedProductCreate";
            public const string GroupedProductUpdate = "GroupedProductUpdate";
            public const string ProductMergeToGroup = "ProductMergeToGroup";
            public const string ProductConvertToNormal = "ProductConvertToNormal";
            public const string ProductVariantsDelete = "ProductVariantsDelete";
            public const string ProductPackagingSave = "ProductPackagingSave";
            public const string ProductQuickMenuUpdate = "ProductQuickMenuUpdate";
            public const string AuditUpdate = "AuditUpdate";
            public const string AuditDelete = "AuditDelete";
            public const string AuditItemSave = "AuditItemSave";
            public const string AuditItemDelete = "AuditItemDelete";
            public const string AuditApply = "AuditApply";
            public const string AuditPhonePaired = "AuditPhonePaired";
            public const string AuditPhoneRevoked = "AuditPhoneRevoked";
            public const string AuditPhoneRole = "AuditPhoneRole";
            public const string AuditCountReplaced = "AuditCountReplaced";
            public const string AuditCountRepriced = "AuditCountRepriced";
            public const string SettingsUpdate = "SettingsUpdate";
            public const string ServiceCreate = "ServiceCreate";
            public const string ServiceEdit = "ServiceEdit";
            public const string ServiceDelete = "ServiceDelete";
            public const string CatalogCreate = "CatalogCreate";
            public const string CatalogEdit = "CatalogEdit";
            public const string CatalogDelete = "CatalogDelete";
            public const string DrawerFloatUpdate = "DrawerFloatUpdate";
            public const string StockTransfer = "StockTransfer";
            public const string DamagedGoods = "DamagedGoods";
            public const string SessionOpen = "SessionOpen";
            public const string SessionClose = "SessionClose";
            public const string SessionEdit = "SessionEdit";
            /// <summary>إدخال منتجات من مزامنة الموبايل.</summary>
            public const string MobileProductSync = "MobileProductSync";
            public const string MobileSaleSync = "MobileSaleSync";
            public const string MobileReturnSync = "MobileReturnSync";
        }

        /// <summary>
        /// These are the values for the EntityType column, paired with an Action. For example, a
        /// branch deletion is logged as Action "BranchDelete" with EntityType "Branch".
        /// </summary>
        public static class Entities
        {
            public const string Product = "Product";
            public const string Sale = "Sale";
            public const string Return = "Return";
            public const string Purchase = "Purchase";
            public const string PurchaseReturn = "PurchaseReturn";
            public const string Expense = "Expense";
            public const string User = "User";
            public const string Customer = "Customer";
            public const string Supplier = "Supplier";
            public const string CustomShortage = "CustomShortage";
            public const string InventoryAudit = "InventoryAudit";
            public const string StockTransfer = "StockTransfer";
            public const string DamagedGoods = "DamagedGoods";
            public const string Session = "Session";
            public const string System = "System";
            public const string Branch = "Branch";
            public const string Card = "Card";
            public const string CardDenomination = "CardDenomination";
            public const string CardBatch = "CardBatch";
            public const string InventoryAuditItem = "InventoryAuditItem";
            public const string Settings = "Settings";
            public const string Sync = "Sync";
            public const string ProductVariant = "ProductVariant";
            public const string ProductPackaging = "ProductPackaging";
            public const string Service = "Service";
            public const string ProductCatalog = "ProductCatalog";
        }
    }
}
