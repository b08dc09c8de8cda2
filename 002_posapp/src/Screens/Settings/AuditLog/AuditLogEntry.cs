/*
 * Turns a stored audit row into display values for the Audit Log page. The raw columns are plain
 * settable properties, and every Arabic label, icon glyph, chip colour and formatted timestamp is
 * a read-only property computed from them on each read. Action feeds both the label table and the
 * colour table. These are independent switches, so a key can have an Arabic label yet fall to the
 * grey fallback colour, as SupplierDebt, PasswordChange, AuditPhoneRole and the Category keys do.
 * The class raises no change notifications, so computed values follow the raw ones only when a
 * binding reads them again.
 */

namespace pos_app.Screens.Settings.AuditLog;

/// <summary>
/// Read-only projection of an audit log row for display in the
/// Audit Log page — a flat, display-oriented shape.
///
/// The UI is RTL Arabic-first, so the localized <see cref="ActionArabic"/> /
/// <see cref="SourceArabic"/> / colors are computed here in C# rather than wired
/// through XAML converters.
/// </summary>
public class AuditLogEntry
{
    /// <summary>
    /// Row identity, held as long, while the EntityId and UserId references are nullable ints.
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// Stored English action key, matched exactly and case-sensitively by ActionArabic and
    /// ActionColor. Tracing two keys: ProductDelete gives حذف منتج on red #DC2626, and SupplierDebt
    /// gives دين مورد on grey #6B7280 because only the label table lists it. An unknown or
    /// differently cased key, including the empty default, shows as itself on grey. ExpenseUpdate
    /// and ExpenseEdit share one label and one colour, and several groups share a colour, so colour
    /// alone does not identify an action.
    /// </summary>
    public string Action { get; set; } = "";
    /// <summary>
    /// Shown as stored; none of the computed properties read it.
    /// </summary>
    public string EntityType { get; set; } = "";
    /// <summary>
    /// Null is allowed and passes through unchanged; no computed property depends on it.
    /// </summary>
    public int? EntityId { get; set; }
    /// <summary>
    /// Display text only, never used for lookups here.
    /// </summary>
    public string EntityName { get; set; } = "";
    /// <summary>
    /// Kept as the raw stored text; this class does not parse or split it.
    /// </summary>
    public string Details { get; set; } = "";
    /// <summary>
    /// Nullable like EntityId, and it is not used to derive UserName or any other value in this
    /// class.
    /// </summary>
    public int? UserId { get; set; }
    public string UserName { get; set; } = "";
    /// <summary>
    /// Source of TimeFormatted, DateFormatted and DateTimeFormatted; it is formatted as stored,
    /// with no time-zone conversion in this class.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Source key. Desktop, Mobile and API are recognised, and Mobile and API collapse to the same
    /// الموبايل label and the same glyph. Any other value, including the empty default, shows as
    /// itself with the neutral fallback glyph.
    /// </summary>
    public string Source { get; set; } = "";
    /// <summary>
    /// Shown as stored; no computed property uses it.
    /// </summary>
    public string DeviceInfo { get; set; } = "";

    /// <summary>Arabic action label. Actions without an Arabic translation pass
    /// through unchanged.</summary>
    public string ActionArabic => Action switch
    {
        // Auth
        "Login"                  => "تسجيل دخول",
        "Logout"                 => "تسجيل خروج",

        // POS
        "Sale"                   => "بيع",
        "SaleVoid"               => "إلغاء فاتورة",
        "SalePriceEdit"          => "تعديل سعر بيع",
        "Return"                 => "مرتجع",
        "ReturnPriceEdit"        => "تعديل سعر مرتجع",

        // Products
        "ProductCreate"          => "إضافة منتج",
        "ProductEdit"            => "تعديل منتج",
        "ProductEditNoChange"    => "حفظ بدون تعديل",
        "ProductDelete"          => "حذف منتج",
        "PurchasePriceChange"    => "تغيير سعر شراء",
        "SalePriceChange"        => "تغيير سعر بيع",
        "QuantityChange"         => "تعديل كمية",        // stock movement
        "ExpiryChange"           => "تغيير صلاحية",
        "MinimumQtyChange"       => "تغيير حد أدنى",
        "ProductNameChange"      => "تغيير اسم منتج",
        "ProductQuickMenuUpdate" => "تحديث القائمة السريعة",

        // Grouped products
        "GroupedProductCreate"   => "إنشاء منتج مجمع",
        "GroupedProductUpdate"   => "تعديل منتج مجمع",
        "ProductMergeToGroup"    => "دمج منتج في مجموعة",
        "ProductConvertToNormal" => "تحويل لمنتج عادي",
        "ProductVariantsDelete"  => "حذف تنويعات",
        "ProductPackagingSave"   => "حفظ تعبئات",

        // Purchases
        "Purchase"               => "مشتريات",
        "PurchaseEdit"           => "تعديل فاتورة شراء",
        "PurchaseReturn"         => "مرتجع مشتريات",
        "DocumentDelete"         => "حذف مستند محفوظ",
        "DocumentEdit"           => "تعديل مستند محفوظ",
        "DocumentMoved"          => "نقل مستند إلى صاحب آخر",

        // Expenses
        "Expense"                => "مصروف",
        "ExpenseUpdate"          => "تعديل مصروف",
        "ExpenseEdit"            => "تعديل مصروف",
        "ExpenseDelete"          => "حذف مصروف",

        // Contacts
        "CustomerCreate"         => "إضافة عميل",
        "CustomerEdit"           => "تعديل عميل",
        "CustomerDelete"         => "حذف عميل",
        "CustomerDebt"           => "دين عميل",
        "CustomerPayment"        => "دفعة عميل",
        "SupplierCreate"         => "إضافة مورد",
        "SupplierEdit"           => "تعديل مورد",
        "SupplierDelete"         => "حذف مورد",
        "SupplierPayment"        => "دفعة مورد",
        "SupplierDebt"           => "دين مورد",

        // Users (managed from the Users screen)
        "UserCreate"             => "إنشاء مستخدم",
        "UserEdit"               => "تعديل مستخدم",
        "UserDelete"             => "حذف مستخدم",
        "PermissionChange"       => "تغيير صلاحيات",
        "PasswordChange"         => "تغيير كلمة مرور",
        "LoginSettingChange"     => "تغيير إعداد الدخول",

        // Seed-user retirement and the admin's acknowledgement of its notice;
        // both actions are included so their entries render in Arabic instead of
        // as snake text.
        "DISABLE_SEED_USER"      => "إيقاف حساب الهاتف القديم",
        "MobileSeedNoticeSeen"   => "قرأ المدير تنبيه حساب الهاتف القديم",

        // Branches
        "BranchCreate"           => "إضافة فرع",
        "BranchEdit"             => "تعديل فرع",
        "BranchDelete"           => "حذف فرع",

        // Cards
        "CardDenominationCreate" => "إضافة فئة كرت",
        "CardDenominationEdit"   => "تعديل فئة كرت",
        "CardDenominationDelete" => "حذف فئة كرت",
        "CardImport"             => "استيراد كروت",
        "CardSale"               => "بيع كرت",
        "CardReservationCancel"  => "إلغاء حجز كرت",
        "CardPrint"              => "طباعة كرت",

        // Audit sessions (الجرد)
        "AuditStart"             => "بدء جرد",
        "AuditUpdate"            => "تعديل جرد",
        "AuditDelete"            => "حذف جرد",
        "AuditItemSave"          => "حفظ بند جرد",
        "AuditItemDelete"        => "حذف بند جرد",
        "AuditApply"             => "مطابقة جرد",
        "AuditCountReplaced"     => "استبدال عدّة جرد",
        "AuditCountRepriced"     => "تعديل سعر عدّة جرد",
        "AuditPhonePaired"       => "اقتران هاتف جرد",
        "AuditPhoneRevoked"      => "فصل هاتف جرد",
        "AuditPhoneRole"         => "صلاحية هاتف جرد",
        "AuditComplete"          => "إتمام جرد",

        // Hotel services (الخدمات)
        "ServiceCreate"          => "إضافة خدمة",
        "ServiceEdit"            => "تعديل خدمة",
        "ServiceDelete"          => "حذف خدمة",

        // Hotel catalog categories (تصنيفات الكتالوج — الإعدادات)
        "CategoryCreate"         => "إضافة تصنيف",
        "CategoryEdit"           => "تعديل تصنيف",
        "CategoryDelete"         => "حذف تصنيف",

        // Catalog (رفوف الفندق — غرف وخدمات، منفصل عن المخزون)
        "CatalogCreate"          => "إضافة للكتالوج",
        "CatalogEdit"            => "تعديل الكتالوج",
        "CatalogDelete"          => "حذف من الكتالوج",

        // Mobile / API
        "MobileProductSync"      => "مزامنة منتجات",
        "MobileSaleSync"         => "مزامنة مبيعات",
        "MobileReturnSync"       => "مزامنة مرتجعات",

        // Inventory
        "StockTransfer"          => "تحويل مخزون",
        "DamagedGoods"           => "توالف",            // تسوية التوالف

        // Custom shortages (الجرد — النواقص)
        "CustomShortageAdd"               => "إضافة نقص",
        "CustomShortageRemove"            => "إزالة نقص",
        "CustomShortageAssignSupplier"    => "ربط نقص بمورد",
        "CustomShortageDefer"             => "تأجيل نقص",
        "CustomShortageUndefer"           => "إلغاء تأجيل نقص",
        "LowStockRemove"                  => "إزالة نقص عام",

        // Sessions (الصناديق والورديات)
        "SessionOpen"            => "فتح صندوق",
        "SessionClose"           => "إغلاق صندوق",
        "SessionEdit"            => "تعديل وردية",
        "DrawerFloatUpdate"      => "تحديث عهدة صرف",

        // Settings
        "SettingsUpdate"         => "تحديث إعدادات",

        // Fallback: return original action key
        _                        => Action
    };

    /// <summary>Arabic source label. Desktop ↔ النظام, Mobile ↔ الموبايل.</summary>
    public string SourceArabic => Source switch
    {
        // Mobile calls use "API" / "Mobile" interchangeably in audit rows; both
        // surface in the UI as "الموبايل".
        "Desktop" => "النظام",
        "Mobile"  => "الموبايل",
        "API"     => "الموبايل",
        _         => Source
    };

    /// <summary>Segoe Fluent icon glyph for the source. Mobile and API share the
    /// same glyph; unknown sources fall back to a neutral one.</summary>
    public string SourceIcon => Source switch
    {
        "Desktop" => "\uE977",
        "Mobile"  => "\uE8EA",
        "API"     => "\uE8EA",
        _         => "\uE713"
    };

    /// <summary>Hex color used for the action chip background + foreground. Picked
    /// per intent (info / success / warning / danger / neutral) so the log reads at
    /// a glance.</summary>
    public string ActionColor => Action switch
    {
        // Auth — slate-blue (informational)
        "Login" or "Logout"      => "#6366F1",

        // POS — green for sales, dark green for void, red for returns
        "Sale" or "CardSale"     => "#059669",
        "SaleVoid" or "SalePriceEdit" => "#047857",
        "Return" or "ReturnPriceEdit" => "#DC2626",

        // Product creation — primary-blue
        "ProductCreate" or "GroupedProductCreate"
                                 => "#2563EB",

        // Product edits — amber (mutating)
        "GroupedProductUpdate" or "ProductEdit" or "ProductEditNoChange"
        or "ProductMergeToGroup" or "ProductConvertToNormal" or "ProductQuickMenuUpdate"
                                 => "#D97706",

        // Destructive — red
        "ProductDelete" or "ProductVariantsDelete"
                                 => "#DC2626",

        // Packaging — sky-blue (logistics, distinct from product mgmt)
        "ProductPackagingSave"   => "#0284C7",

        // Product price/field changes — amber (mutating)
        "SalePriceChange" or "PurchasePriceChange" or "QuantityChange"
        or "ExpiryChange" or "MinimumQtyChange" or "ProductNameChange"
                                 => "#D97706",

        // Purchases lifecycle
        "Purchase"               => "#7C3AED",   // شراء — violet (new purchase invoice)
        "PurchaseEdit"           => "#B45309",   // تعديل فاتورة شراء — amber-brown (document edit)
        "PurchaseReturn"         => "#BE185D",   // مرتجع مشتريات — pink

        // Documents — saved invoice deletion/editing/moving
        "DocumentDelete"         => "#DC2626",
        "DocumentEdit"           => "#B45309",
        "DocumentMoved"          => "#B45309",

        // Expenses — orange (financial debit, distinct from product edits)
        "ExpenseDelete" or "ExpenseUpdate" or "ExpenseEdit" or "Expense"
                                 => "#EA580C",

        // Contacts — cyan for customers, rose for suppliers
        "CustomerPayment" or "CustomerCreate" or "CustomerDelete"
        or "CustomerEdit" or "CustomerDebt"
                                 => "#0891B2",
        "SupplierPayment" or "SupplierCreate" or "SupplierDelete"
        or "SupplierEdit"        => "#BE185D",

        // Users — indigo
        "UserEdit" or "PermissionChange" or "UserCreate" or "UserDelete"
                                 => "#4F46E5",

        // Branches — lime (structural)
        "BranchCreate" or "BranchDelete" or "BranchEdit"
                                 => "#65A30D",

        // Cards — purple (distinct accent for a niche feature)
        "CardDenominationEdit" or "CardDenominationCreate" or "CardDenominationDelete"
        or "CardReservationCancel" or "CardImport" or "CardPrint"
                                 => "#7C3AED",

        // Audit sessions — cyan (inventory accounting)
        "AuditItemSave" or "AuditComplete" or "AuditItemDelete" or "AuditUpdate"
        or "AuditDelete" or "AuditPhonePaired" or "AuditPhoneRevoked" or "AuditStart"
        or "AuditApply" or "AuditCountReplaced" or "AuditCountRepriced"
                                 => "#0891B2",

        // Hotel services — blue (catalogue data, like products)
        "ServiceCreate" or "ServiceDelete" or "ServiceEdit"
                                 => "#2563EB",

        // Catalog — slate (catalogue data, separate from stock)
        "CatalogCreate" or "CatalogDelete" or "CatalogEdit"
                                 => "#475569",

        // Mobile sync — green for products, blue for sales, orange for returns
        "MobileProductSync"      => "#16A34A",
        "MobileSaleSync"         => "#2563EB",
        "MobileReturnSync"       => "#EA580C",

        // Inventory movements — lime (stock-related)
        "StockTransfer" or "CustomShortageRemove" or "LowStockRemove"
        or "CustomShortageAdd"   => "#65A30D",

        // Damaged goods — amber
        "DamagedGoods"           => "#D97706",

        // Sessions — copper/gold (cash drawer)
        "SessionOpen" or "SessionEdit" or "SessionClose" or "DrawerFloatUpdate"
                                 => "#B45309",

        // Settings — slate
        "SettingsUpdate"         => "#475569",

        // Fallback — grey
        _                        => "#6B7280"
    };

    // Display helpers — the grid shows time / date separately.
    public string TimeFormatted => CreatedAt.ToString("hh:mm:ss tt");
    /// <summary>
    /// These format strings use the current culture, because ToString is called without one. The tt
    /// designator and the / date separator therefore come from that culture, and hh is a 12-hour
    /// clock, so 14:05:09 renders as 02:05:09 followed by the afternoon designator.
    /// DateTimeFormatted below drops the seconds and keeps two spaces between date and time.
    /// </summary>
    public string DateFormatted => CreatedAt.ToString("yyyy/MM/dd");

    /// <summary>Combined date + time for the detail panel header.</summary>
    public string DateTimeFormatted => CreatedAt.ToString("yyyy/MM/dd  hh:mm tt");
}
