/*
 * Settings tree in which AppSettings holds one section object per screen or feature, each created
 * with its defaults, so a new instance is complete without loading anything. Most sections are
 * plain property bags whose initializers are the defaults. A few properties use backing fields
 * whose getters or setters replace null with a fresh default, so reading them never yields null.
 * The logic lives in three places: WhatsAppSettings resolves per-event customer notification flags
 * against a master switch, and InventorySettings and PurchasesSettings derive packaging and
 * minimum-quantity defaults from their own flags.
 */
namespace pos_app.Models
{
    /// <summary>
    /// Root object. Every section property starts as a new default instance; apart from Audit,
    /// assigning null to a section leaves it null.
    /// </summary>
    public class AppSettings : SettingsSection
    {
        /// <summary>
        /// Backing field for Audit, filled on first read.
        /// </summary>
        private AuditSettings? _audit;

        public SidebarSettings Sidebar { get; set; } = new SidebarSettings();
        public InventorySettings Inventory { get; set; } = new InventorySettings();
        public SalesSettings Sales { get; set; } = new SalesSettings();
        public ReturnsSettings Returns { get; set; } = new ReturnsSettings();
        public PurchasesSettings Purchases { get; set; } = new PurchasesSettings();
        public CustomersSettings Customers { get; set; } = new CustomersSettings();
        public SuppliersSettings Suppliers { get; set; } = new SuppliersSettings();
        public ExpensesSettings Expenses { get; set; } = new ExpensesSettings();
        public StatisticsSettings Statistics { get; set; } = new StatisticsSettings();
        public TreasurySettings Treasury { get; set; } = new TreasurySettings();
        public InvoicesSettings Invoices { get; set; } = new InvoicesSettings();
        public PermissionsSettings Permissions { get; set; } = new PermissionsSettings();
        public GeneralSettings General { get; set; } = new GeneralSettings();
        public BackupSettings Backup { get; set; } = new BackupSettings();
        public PrintSettings Print { get; set; } = new PrintSettings();
        public LoginSettings Login { get; set; } = new LoginSettings();
        public AccessPermissions Access { get; set; } = new AccessPermissions();
        /// <summary>
        /// Only section with lazy creation: reading Audit after it was set to null returns a new
        /// default AuditSettings and stores it in _audit.
        /// </summary>
        public AuditSettings Audit { get => _audit ??= new AuditSettings(); set => _audit = value; }
        public WhatsAppSettings WhatsApp { get; set; } = new WhatsAppSettings();
    }

    /// <summary>
    /// Configuration for the WhatsApp integration.
    /// </summary>
    public class WhatsAppSettings : SettingsSection
    {
        /// <summary>
        /// Backing fields for the debt reminder maps and the daily counter; their properties
        /// replace null on both read and write.
        /// </summary>
        private Dictionary<int, DateTime>? _debtReminderLastSent;
        private Dictionary<int, PerCustomerDebtReminderConfig>? _debtReminderPerCustomer;
        private WhatsAppDailyCounter? _dailyCounter;

        /// <summary>
        /// Master switch, off by default. It is the fallback for every customer flag left null and
        /// the result for unknown or empty event types.
        /// </summary>
        public bool EnableNotifications { get; set; } = false;
        public int MinIntervalSeconds { get; set; } = 5;
        /// <summary>
        /// Starts empty; each WhatsAppRecipient carries its own opt-in flags.
        /// </summary>
        public List<WhatsAppRecipient> AdminRecipients { get; set; } = new();
        /// <summary>
        /// The nullable customer flags have three states: null inherits EnableNotifications inside
        /// ShouldNotifyCustomer, while true or false overrides it for that event type.
        /// </summary>
        public bool? NotifyCustomerOnCashSale { get; set; } = null;
        public bool? NotifyCustomerOnCreditSale { get; set; } = null;
        public bool? NotifyCustomerOnServiceSale { get; set; } = null;
        public bool? NotifyCustomerOnReturn { get; set; } = null;
        public bool? NotifyCustomerOnPayment { get; set; } = null;
        public bool? NotifyCustomerOnOldDebt { get; set; } = null;

        /// <summary>
        /// Decides whether a customer should be told about an event given by its Arabic type label.
        /// The checks run in order: empty check, deletion prefix stripped by recursion, return
        /// prefix, then exact labels. Example: with EnableNotifications true and
        /// NotifyCustomerOnCashSale null, the type DeletedNotifyPrefix plus the cash invoice label
        /// has its prefix removed, matches the cash case, and null falls back to true.
        /// </summary>
        public bool ShouldNotifyCustomer(string type)
        {
            // A null flag inherits the given fallback; a set flag wins even when it disagrees with
            // the master switch.
            static bool Resolve(bool? flag, bool fallback) => flag ?? fallback;

            // A null or empty type cannot match any case, so only the master switch decides.
            if (string.IsNullOrEmpty(type)) return EnableNotifications;
            // Ordinal match on the deletion prefix, including its trailing space. The remainder is
            // evaluated as its own type, so a deleted invoice follows the same flag as the invoice
            // itself, and repeated prefixes are stripped one per call.
            if (type.StartsWith(DeletedNotifyPrefix, StringComparison.Ordinal))
                return ShouldNotifyCustomer(type[DeletedNotifyPrefix.Length..]);
            // Prefix rather than exact match, so every label that begins with the return word uses
            // NotifyCustomerOnReturn whatever follows it; this check runs before the switch.
            if (type.StartsWith("مرتجع")) return Resolve(NotifyCustomerOnReturn, EnableNotifications);
            // Exact, case-sensitive label matches; any label not listed falls through to
            // EnableNotifications. Example for the multi-payment label: with cash false, credit
            // null and the master switch on, credit resolves to true, so the result is true.
            return type switch
            {
                "فاتورة نقدية" => Resolve(NotifyCustomerOnCashSale, EnableNotifications),
                "فاتورة آجلة" => Resolve(NotifyCustomerOnCreditSale, EnableNotifications),
                "فاتورة خدمات" => Resolve(NotifyCustomerOnServiceSale, EnableNotifications),
                "سداد" => Resolve(NotifyCustomerOnPayment, EnableNotifications),
                "دين قديم" => Resolve(NotifyCustomerOnOldDebt, EnableNotifications),
                // الفاتورة المركّبة نُبلّغ العميل بها لو كان مفعّلاً على واحد على الأقل
                // من مكوّناتها (نقدي/آجل/خدمات) — نفس مسموحات البدائل المنفصلة.
                "فاتورة دفع متعدد" =>
                    Resolve(NotifyCustomerOnCashSale, EnableNotifications) ||
                    Resolve(NotifyCustomerOnCreditSale, EnableNotifications) ||
                    Resolve(NotifyCustomerOnServiceSale, EnableNotifications),
                _ => EnableNotifications,
            };
        }

        /// <summary>
        /// Translates the English sale kind codes cash, credit, service and mixed into the matching
        /// Arabic labels and delegates to ShouldNotifyCustomer. Any other code, including a
        /// differently cased one, gets the master switch directly.
        /// </summary>
        public bool ShouldNotifyCustomerForSaleKind(string kind)
        {
            return kind switch
            {
                "cash" => ShouldNotifyCustomer("فاتورة نقدية"),
                "credit" => ShouldNotifyCustomer("فاتورة آجلة"),
                "service" => ShouldNotifyCustomer("فاتورة خدمات"),
                "mixed" => ShouldNotifyCustomer("فاتورة دفع متعدد"),
                _ => EnableNotifications,
            };
        }

        public bool? AdvancedView { get; set; } = null;

        /// <summary>
        /// The daily report schedule is kept in 12-hour form with a separate period; the defaults
        /// come from the constants below, giving 12:05 in the AM period.
        /// </summary>
        public bool DailyReportEnabled { get; set; } = false;
        public int DailyReportHour12 { get; set; } = DefaultDailyReportHour12;
        public int DailyReportMinute { get; set; } = DefaultDailyReportMinute;

        private string? _dailyReportPeriod;
        /// <summary>
        /// Never returns null: the getter fills a missing backing value with the default period,
        /// and the setter turns null into it.
        /// </summary>
        public string DailyReportPeriod
        {
            get => _dailyReportPeriod ??= DefaultDailyReportPeriod;
            set => _dailyReportPeriod = value ?? DefaultDailyReportPeriod;
        }

        /// <summary>
        /// Shared defaults for the daily report fields; being const, their values are compiled into
        /// every place that uses them.
        /// </summary>
        public const int DefaultDailyReportHour12 = 12;
        public const int DefaultDailyReportMinute = 5;
        public const string DefaultDailyReportPeriod = "AM";

        /// <summary>
        /// Marker prepended to an event type for deletions. Its trailing space is part of the
        /// match, and ShouldNotifyCustomer strips exactly its length.
        /// </summary>
        public const string DeletedNotifyPrefix = "حذف ";

        /// <summary>
        /// Product add, edit, delete and packaging alerts are separate switches, all off by default
        /// and not tied to EnableNotifications in this class.
        /// </summary>
        public bool EnableProductEditAlerts { get; set; } = false;
        public bool EnableProductDeleteAlerts { get; set; } = false;
        public bool EnableProductAddAlerts { get; set; } = false;

        public bool EnableProductPackagingAlerts { get; set; } = false;

        /// <summary>
        /// Plain non-nullable operation flags, all off by default. ShouldNotifyCustomer does not
        /// read them; it uses only the NotifyCustomerOn flags.
        /// </summary>
        public bool NotifyOnCashSale { get; set; } = false;
        public bool NotifyOnCreditSale { get; set; } = false;
        public bool NotifyOnServiceSale { get; set; } = false;
        public bool NotifyOnReturn { get; set; } = false;
        public bool NotifyOnExpense { get; set; } = false;
        public bool NotifyOnCustomerPayment { get; set; } = false;
        public bool NotifyOnOldDebt { get; set; } = false;

        /// <summary>
        /// Global debt reminder schedule: off by default, otherwise every 3 days at 10:00 in the AM
        /// period, in the same 12-hour form as the daily report.
        /// </summary>
        public bool DebtReminderAutoEnabled { get; set; } = false;
        public int DebtReminderEveryDays { get; set; } = 3;
        public int DebtReminderHour12 { get; set; } = 10;
        public int DebtReminderMinute { get; set; } = 0;
        public string DebtReminderPeriod { get; set; } = "AM";
        /// <summary>
        /// Last send time per int key. Never null, since both the getter and the setter swap null
        /// for an empty dictionary.
        /// </summary>
        public Dictionary<int, DateTime> DebtReminderLastSent { get => _debtReminderLastSent ??= new Dictionary<int, DateTime>(); set => _debtReminderLastSent = value ?? new Dictionary<int, DateTime>(); }

        /// <summary>
        /// Default message with brace-wrapped placeholder tokens; this class only stores the text
        /// and performs no substitution.
        /// </summary>
        public string DebtReminderTemplate { get; set; } =
            "السلام عليكم {الاسم}\n" +
            "نذكّركم بأن لديكم ديناً مستحقاً لدى {المحل} بقيمة {الدين} د.ل.\n" +
            "نشكر لكم تعاملكم معنا، ونرجو منكم سداد المبلغ في أقرب وقت ممكن.\n" +
            "لأي استفسار، نحن في خدمتكم.";

        /// <summary>
        /// Per-customer reminder settings keyed by int; like DebtReminderLastSent, it is never
        /// null.
        /// </summary>
        public Dictionary<int, PerCustomerDebtReminderConfig> DebtReminderPerCustomer
        {
            get => _debtReminderPerCustomer ??= new Dictionary<int, PerCustomerDebtReminderConfig>();
            set => _debtReminderPerCustomer = value ?? new Dictionary<int, PerCustomerDebtReminderConfig>();
        }

        /// <summary>
        /// Never null; a null assignment is replaced with a zeroed counter.
        /// </summary>
        public WhatsAppDailyCounter DailyCounter { get => _dailyCounter ??= new WhatsAppDailyCounter(); set => _dailyCounter = value ?? new WhatsAppDailyCounter(); }
    }

    /// <summary>
    /// Per-customer reminder entry: its own AutoEnabled flag, defaulting to false, plus nullable
    /// schedule fields, where null stores no override for that part.
    /// </summary>
    public class PerCustomerDebtReminderConfig
    {
        public bool AutoEnabled { get; set; } = false;
        public int? EveryDaysOverride { get; set; }
        public int? Hour12Override { get; set; }
        public int? MinuteOverride { get; set; }
        public string? PeriodOverride { get; set; }
    }

    /// <summary>
    /// Day-scoped message count. DateLocal starts at DateTime.MinValue with Count 0, so a new
    /// counter has no day recorded yet.
    /// </summary>
    public class WhatsAppDailyCounter
    {
        public DateTime DateLocal { get; set; } = DateTime.MinValue;
        public int Count { get; set; } = 0;
    }

    /// <summary>
    /// Admin recipient whose three receive flags all default to true, so a newly added recipient
    /// gets daily reports, operations and product alerts until these are turned off.
    /// </summary>
    public class WhatsAppRecipient
    {
        public string Name { get; set; } = "";
        public string Phone { get; set; } = "";
        public bool ReceiveDailyReport { get; set; } = true;
        public bool ReceiveOperations { get; set; } = true;
        public bool ReceiveProductAlerts { get; set; } = true;
    }

    /// <summary>
    /// Every sidebar entry is shown by default.
    /// </summary>
    public class SidebarSettings : SettingsSection
    {
        public bool ShowInventory { get; set; } = true;
        public bool ShowSales { get; set; } = true;
        public bool ShowReturns { get; set; } = true;
        public bool ShowSuppliers { get; set; } = true;
        public bool ShowCustomers { get; set; } = true;
        public bool ShowExpenses { get; set; } = true;
        public bool ShowInvoices { get; set; } = true;
        public bool ShowTreasury { get; set; } = true;
        public bool ShowStatistics { get; set; } = true;
    }

    /// <summary>
    /// Inventory screen options plus packaging, expiry and minimum-quantity defaults for new
    /// products.
    /// </summary>
    public class InventorySettings : SettingsSection
    {
        public bool ShowAddProductButton { get; set; } = true;
        public bool ShowEditProductButton { get; set; } = true;
        public bool ShowDeleteProductButton { get; set; } = true;
        public bool ShowTransferButton { get; set; } = true;
        public bool ShowDamagedButton { get; set; } = true;
        public bool ShowPrintButton { get; set; } = true;
        public bool ShowBulkEditProfitButton { get; set; } = true;
        public bool ShowAuditButton { get; set; } = true;
        public bool ShowLowStockButton { get; set; } = true;
        /// <summary>
        /// The categories button is the only inventory button hidden by default.
        /// </summary>
        public bool ShowCategoriesButton { get; set; } = false;
        public bool ShowQuantityColumn { get; set; } = true;
        public bool ShowPurchasePriceColumn { get; set; } = true;
        public bool ShowProfitColumn { get; set; } = true;
        public bool ShowQuickMenuColumn { get; set; } = true;
        public bool ShowCheckboxColumn { get; set; } = true;
        public bool ShowBarcodeColumn { get; set; } = true;
        public bool ShowTotalBarDetails { get; set; } = true;

        /// <summary>
        /// Transfer packaging is tri-state, with null meaning no choice stored, while the
        /// damaged-goods option is a plain false default.
        /// </summary>
        public bool? TransferUseLargestPackaging { get; set; } = null;
        public bool DamagedUseLargestPackaging { get; set; } = false;

        public bool EnablePackaging { get; set; } = false;
        public bool QuantityByLargestPackaging { get; set; } = false;
        public bool ShowExpiryDate { get; set; } = false;
        public bool ShowMinimumQuantityField { get; set; } = false;
        public bool ProductDialogUseLargestPackaging { get; set; } = false;
        /// <summary>
        /// Decimal step for price rounding, 0.25 by default; no rounding happens in this class.
        /// </summary>
        public decimal PriceRoundingValue { get; set; } = 0.25m;
        /// <summary>
        /// Stored as a double; zero or below turns off the new-product minimum suggestion.
        /// </summary>
        public double DefaultMinimumQuantity { get; set; } = 5;
        public int DefaultExpiryReminderDays { get; set; } = 30;

        /// <summary>
        /// القيمة الموصى بها لحقل "الحد الأدنى" في نافذة إضافة المنتج الجديد:
        /// تُرجِع DefaultMinimumQuantity إن كانت > 0، وإلا null (عندها لا تُوضع قيمة).
        /// </summary>
        public double? NewProductMinimumQuantity()
        {
            // Example: 5 returns 5, while 0 or -2 return null and leave the field empty.
            if (DefaultMinimumQuantity <= 0) return null;
            return DefaultMinimumQuantity;
        }

        /// <summary>نفس القيمة مضروبةً بعدد قطع الصندوق لو كان الحد الأدنى بحجم الصندوق
        /// وعدد القطع > 1.</summary>
        public double? NewProductMinimumQuantity(int boxUnits)
        {
            // Null propagates, so a disabled minimum stays disabled for any box size.
            var v = NewProductMinimumQuantity();
            if (!v.HasValue) return null;
            // Multiplies only when both packaging flags are on and the box holds more than one
            // unit. Example: a minimum of 5 with boxUnits 12 gives 60; with boxUnits 1 or 0, or
            // either flag off, the result stays 5.
            return (MinimumInBoxes() && boxUnits > 1) ? v.Value * boxUnits : v.Value;
        }

        /// <summary>هل "الحد الأدنى" القيمة الافتراضية لنافذة الإضافة بحجم الصندوق (BoxUnits)
        /// أم وحدة البيع؟ يعتمد هذا المستوى على نفس إعداداتها لحقل الكمية، لذا نكتفي
        /// بهذين الإعدادين فقط بدل إضافة خيار جديد في نافذة الإعدادات.</summary>
        public bool MinimumInBoxes() => EnablePackaging && ProductDialogUseLargestPackaging;
    }

    /// <summary>
    /// Sales screen options. Price editing, the extra product buttons and the shortages and cards
    /// buttons start off, while negative stock is allowed by default.
    /// </summary>
    public class SalesSettings : SettingsSection
    {
        public bool AllowPriceEdit { get; set; } = false;
        public bool ShowAddProductButton { get; set; } = false;
        public bool ShowEditProductPen { get; set; } = false;
        public bool EnableTypedQuantity { get; set; } = true;
        public bool ShowCreditButton { get; set; } = true;
        public bool ShowServicesButton { get; set; } = true;
        public bool ShowStockQuantity { get; set; } = true;
        public bool ShowQuickMenuButton { get; set; } = true;
        public bool ShowShortagesButton { get; set; } = false;
        public bool ShowCardsButton { get; set; } = false;
        public bool AllowNegativeStock { get; set; } = true;
        public bool AutoPrintAfterPayment { get; set; } = false;
        /// <summary>
        /// The oil-change feature and largest-packaging use are tri-state, with null meaning no
        /// explicit choice is stored.
        /// </summary>
        public bool? OilChangeFeatureEnabled { get; set; } = null;
        /// <summary>
        /// The print type is a free string defaulting to A4; no validation happens here.
        /// </summary>
        public string AutoPrintType { get; set; } = "A4";
        public bool EnableSounds { get; set; } = true;
        public bool ShowInvoiceQueue { get; set; } = true;

        public bool EnableDiscount { get; set; } = true;
        public bool EnableSplitPayment { get; set; } = true;
        public bool? UseLargestPackaging { get; set; } = null;
        public bool QuickMenuCategoriesAutoSort { get; set; } = true;
        public bool QuickMenuProductsAutoSort { get; set; } = true;
    }

    /// <summary>
    /// Returns screen options, mostly mirroring SalesSettings with the same defaults.
    /// </summary>
    public class ReturnsSettings : SettingsSection
    {
        public bool AllowPriceEdit { get; set; } = false;
        public bool EnableTypedQuantity { get; set; } = true;
        public bool ShowCreditButton { get; set; } = true;
        public bool ShowServicesButton { get; set; } = true;
        public bool ShowStockQuantity { get; set; } = true;
        public bool ShowQuickMenuButton { get; set; } = true;
        public bool AutoPrintAfterReturn { get; set; } = false;
        public bool EnableSounds { get; set; } = true;
        public string AutoPrintType { get; set; } = "A4";

        public bool EnableDiscount { get; set; } = true;
        public bool EnableSplitPayment { get; set; } = true;
        public bool? UseLargestPackaging { get; set; } = null;
    }

    /// <summary>
    /// Purchase options; new products are added automatically by default.
    /// </summary>
    public class PurchasesSettings : SettingsSection
    {
        public bool AutoAddNewProducts { get; set; } = true;

        public bool? UseLargestPackaging { get; set; } = null;

        /// <summary>
        /// Null resolves to true, so purchases use the largest packaging unless it is explicitly
        /// set to false.
        /// </summary>
        public bool UsesLargestPackaging() => UseLargestPackaging ?? true;
    }

    /// <summary>
    /// Customer screen options. VisibleCustomerIds starts empty and pairs with
    /// EnableSelectedCustomersOnly, which is off by default.
    /// </summary>
    public class CustomersSettings : SettingsSection
    {
        public bool EnableSelectedCustomersOnly { get; set; } = false;
        public bool ShowAddOldDebtButton { get; set; } = true;
        public bool ShowPrintStatementButton { get; set; } = true;
        public bool ShowPhoneColumn { get; set; } = true;
        public bool ShowBalanceColumn { get; set; } = true;
        public bool ShowTotalBalance { get; set; } = true;
        public bool ShowAddForm { get; set; } = true;
        public bool ShowEditColumn { get; set; } = true;
        public bool ShowPayButton { get; set; } = true;
        public bool ShowDateFilter { get; set; } = true;
        public List<int> VisibleCustomerIds { get; set; } = new List<int>();

        public bool ShowWhatsAppDebtReminder { get; set; } = true;
    }

    /// <summary>
    /// Supplier counterpart of CustomersSettings, with VisibleSupplierIds starting empty and the
    /// selection filter off.
    /// </summary>
    public class SuppliersSettings : SettingsSection
    {
        public bool EnableSelectedSuppliersOnly { get; set; } = false;
        public bool ShowCreditButton { get; set; } = true;
        public bool ShowServicesButton { get; set; } = true;
        public bool ShowAddOldDebtButton { get; set; } = true;
        public bool ShowPrintStatementButton { get; set; } = true;
        public bool ShowPhoneColumn { get; set; } = true;
        public bool ShowBalanceColumn { get; set; } = true;
        public bool ShowTotalBalance { get; set; } = true;
        public bool ShowNewPurchaseButton { get; set; } = true;
        public bool ShowPurchaseReturnButton { get; set; } = true;
        public bool ShowAddForm { get; set; } = true;
        public bool ShowEditColumn { get; set; } = true;
        public bool ShowPayButton { get; set; } = true;
        public bool ShowDateFilter { get; set; } = true;
        public List<int> VisibleSupplierIds { get; set; } = new List<int>();
    }

    /// <summary>
    /// Expense screen options, all shown by default.
    /// </summary>
    public class ExpensesSettings : SettingsSection
    {
        public bool ShowAddExpenseButton { get; set; } = true;
        public bool ShowEditColumn { get; set; } = true;
        public bool ShowDeleteColumn { get; set; } = true;
        public bool ShowTotalAmount { get; set; } = true;
    }

    /// <summary>
    /// Treasury options; the admin password is required by default.
    /// </summary>
    public class TreasurySettings : SettingsSection
    {
        public bool ShowExpectedAmount { get; set; } = true;
        public bool ShowDifference { get; set; } = true;
        public bool RequireAdminPassword { get; set; } = true;
        public bool ShowSessionSummary { get; set; } = true;
        public bool ShowEditSessionButton { get; set; } = true;
        public bool ShowSessionHistory { get; set; } = true;
    }

    /// <summary>
    /// Inventory audit options, all shown by default.
    /// </summary>
    public class AuditSettings : SettingsSection
    {
        public bool ShowApplyAllButton { get; set; } = true;
        public bool ShowZeroQuantitiesButton { get; set; } = true;
        public bool ShowPurchaseValueColumn { get; set; } = true;
        public bool ShowEditAuditButton { get; set; } = true;
    }

    /// <summary>
    /// Invoice screen tabs and columns. Transfers have separate show and hide flags, both false by
    /// default, and a default print type string sits alongside its own enable flag, which is off by
    /// default.
    /// </summary>
    public class InvoicesSettings : SettingsSection
    {
        public bool ShowSalesTab { get; set; } = true;
        public bool ShowPurchasesTab { get; set; } = true;
        public bool ShowDebtsTab { get; set; } = true;
        public bool ShowSoldProductsTab { get; set; } = true;
        public bool ShowPrintColumn { get; set; } = true;
        public bool ShowSummaryBar { get; set; } = true;
        public bool ShowPaymentMethodFilter { get; set; } = true;
        public bool ShowPhoneColumn { get; set; } = true;
        public bool ShowProductCountColumn { get; set; } = true;
        public bool ShowTransfersTab { get; set; } = false;
        public bool HideTransfersTab { get; set; } = false;
        public bool EnableDefaultPrintType { get; set; } = false;
        public string DefaultPrintType { get; set; } = "A4";
    }

    public class StatisticsSettings : SettingsSection
    {
        public bool ShowCategoryFilter { get; set; } = true;
    }

    public class PermissionsSettings : SettingsSection
    {
        public bool RequireAdminPasswordForSensitiveOperations { get; set; } = true;
    }

    /// <summary>
    /// Appearance and currency; the currency label defaults to a short Arabic abbreviation.
    /// </summary>
    public class GeneralSettings : SettingsSection
    {
        public bool DarkMode { get; set; } = false;
        public string CurrencyName { get; set; } = "د.ل";
    }

    /// <summary>
    /// Printer names start empty. Thermal paper width is in millimetres (80 by default), and labels
    /// are 35 by 25 millimetres.
    /// </summary>
    public class PrintSettings : SettingsSection
    {
        public string ThermalPrinter { get; set; } = "";
        public string A4Printer { get; set; } = "";
        public string LabelPrinter { get; set; } = "";
        public int ThermalPaperMm { get; set; } = 80;
        public double LabelWidthMm { get; set; } = 35.0;
        public double LabelHeightMm { get; set; } = 25.0;
        public bool LabelShowPrice { get; set; } = true;
        public bool LabelShowExpiry { get; set; } = true;
        public string StoreName { get; set; } = "";
        public string DefaultPrinter { get; set; } = "";
    }

    /// <summary>
    /// Login screen options; DisabledEmployeeIds starts empty.
    /// </summary>
    public class LoginSettings : SettingsSection
    {
        public bool ShowAdmin { get; set; } = true;
        public List<int> DisabledEmployeeIds { get; set; } = new List<int>();
    }

    /// <summary>
    /// Staff access rights. Sales, returns, invoices and adding or editing customers are allowed by
    /// default; every other screen, price edit and stock view starts denied.
    /// </summary>
    public class AccessPermissions : SettingsSection
    {
        public bool CanAccessSales { get; set; } = true;
        public bool CanAccessReturns { get; set; } = true;
        public bool CanAccessInventory { get; set; } = false;
        public bool CanAccessPurchases { get; set; } = false;
        public bool CanAccessCustomers { get; set; } = false;
        public bool CanAccessExpenses { get; set; } = false;
        public bool CanAccessInvoices { get; set; } = true;
        public bool CanAccessTreasury { get; set; } = false;
        public bool CanAccessStatistics { get; set; } = false;
        public bool CanAccessSettings { get; set; } = false;
        public bool CanAddCustomer { get; set; } = true;
        public bool CanEditCustomer { get; set; } = true;
        public bool CanEditSalePrice { get; set; } = false;
        public bool CanViewStock { get; set; } = false;
        public bool CanEditReturnPrice { get; set; } = false;
        public bool CanViewReturnStock { get; set; } = false;
    }
}
