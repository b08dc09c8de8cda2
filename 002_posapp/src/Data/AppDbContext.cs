/*
 * Entity Framework Core context for the store database: each DbSet exposes one table, and
 * OnModelCreating takes the column, key and relationship rules for every table from a separate
 * configuration class. Both SaveChanges overrides make two passes over the change tracker before
 * calling the base save. One pass stamps UpdatedAt on edited rows and the other cleans variant
 * names, so whatever those passes change is written in the same save. Whoever builds the options
 * chooses the database provider; the design-time factory at the end builds a SQLite context for
 * migration tooling.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Data.Configurations;
using Microsoft.EntityFrameworkCore.Design;

namespace pos_app.Data
{
    /// <summary>
    /// Like any DbContext, an instance tracks the entities it loads until it is disposed and must
    /// not be used from several threads at once. Every entity type behind the DbSets below has a
    /// matching configuration applied in OnModelCreating.
    /// </summary>
    public class AppDbContext : DbContext
    {
        // Main Tables
        public DbSet<Product> Products { get; set; }
        public DbSet<ProductVariant> ProductVariants { get; set; }
        public DbSet<ProductPackaging> ProductPackagings { get; set; }
        public DbSet<ProductBarcode> ProductBarcodes { get; set; }
        public DbSet<SupplierProductCode> SupplierProductCodes { get; set; }

        // v1.18.0 — الشراء الذكي (مسودات AI) + ذاكرة البصمة الدائمة.
        public DbSet<AiPurchaseDraft> AiPurchaseDrafts { get; set; }
        public DbSet<AiPurchaseDraftLine> AiPurchaseDraftLines { get; set; }
        public DbSet<AiScanCapture> AiScanCaptures { get; set; }
        /// <summary>
        /// Unlike its neighbours, this property name is singular, so queries reach the table as
        /// ProductHistory rather than a plural form.
        /// </summary>
        public DbSet<ProductHistory> ProductHistory { get; set; }
        public DbSet<Category> Categories { get; set; }
        public DbSet<ProductCatalog> ProductCatalogs { get; set; }

        // Inventory Audit Tables
        public DbSet<InventoryAudit> InventoryAudits { get; set; }
        public DbSet<InventoryAuditItem> InventoryAuditItems { get; set; }

        // Sales Tables
        public DbSet<Sale> Sales { get; set; }
        public DbSet<SaleItem> SaleItems { get; set; }

        // Returns Tables
        public DbSet<Return> Returns { get; set; }
        public DbSet<ReturnItem> ReturnItems { get; set; }

        // Purchases Tables
        public DbSet<Purchase> Purchases { get; set; }
        public DbSet<PurchaseItem> PurchaseItems { get; set; }

        // Purchase Returns Tables
        public DbSet<PurchaseReturn> PurchaseReturns { get; set; }
        public DbSet<PurchaseReturnItem> PurchaseReturnItems { get; set; }

        // Customer & Supplier Tables
        public DbSet<Customer> Customers { get; set; }
        public DbSet<CustomerTransaction> CustomerTransactions { get; set; }

        // Vehicle Tables
        public DbSet<Vehicle> Vehicles { get; set; }

        // Oil Change Record Tables
        public DbSet<OilChangeRecord> OilChangeRecords { get; set; }

        public DbSet<Supplier> Suppliers { get; set; }
        public DbSet<SupplierTransaction> SupplierTransactions { get; set; }

        // Expense Tables
        public DbSet<Expense> Expenses { get; set; }
        public DbSet<RecurringExpense> RecurringExpenses { get; set; }

        // Service Tables
        public DbSet<Service> Services { get; set; }

        // Users & Authentication
        public DbSet<User> Users { get; set; }
        public DbSet<UserPermission> UserPermissions { get; set; }

        // Mobile App Users & Permissions
        public DbSet<MobileUser> MobileUsers { get; set; }
        public DbSet<MobileUserPermission> MobileUserPermissions { get; set; }

        // Settings
        public DbSet<CompanySettings> CompanySettings { get; set; }
        public DbSet<EmployeeSettings> EmployeeSettings { get; set; }

        // Cash Register Reconciliation
        public DbSet<CashRegisterSession> CashRegisterSessions { get; set; }
        /// <summary>
        /// These four sets hold stock transfers and damaged goods with their line items; they sit
        /// under the cash register heading only by placement.
        /// </summary>
        public DbSet<StockTransfer> StockTransfers { get; set; }
        public DbSet<StockTransferItem> StockTransferItems { get; set; }
        public DbSet<DamagedGoods> DamagedGoods { get; set; }
        public DbSet<DamagedGoodsItem> DamagedGoodsItems { get; set; }

        // Branch & Custom Shortage & SMS
        public DbSet<Branch> Branches { get; set; }
        public DbSet<CustomShortage> CustomShortages { get; set; }

        // SMS Tables
        public DbSet<SmsLog> SmsLogs { get; set; }

        // Card Recharge Tables
        public DbSet<TelecomCompany> TelecomCompanies { get; set; }
        public DbSet<CardDenomination> CardDenominations { get; set; }
        public DbSet<CardBatch> CardBatches { get; set; }
        public DbSet<Card> Cards { get; set; }

        // v1.10.0: الحصائل العملية للجرد الدوري (نبضات منتج/فرع مقفلة من أجهزة النسخة الموبايل)
        public DbSet<ProductPulseSnapshot> ProductPulses { get; set; }

        // v1.10.0: التوقّعات المختومة المرسلة من أجهزة النسخة الموبايل (وقت الجرد + صدر النوبة)
        public DbSet<ProductExpectation> ProductExpectations { get; set; }

        // v1.10.0: سجل أجهزة الجرد الموبايل (مُسمّى، شارات، خصم وضع الالتقاط)
        public DbSet<StocktakeDevice> StocktakeDevices { get; set; }

        // v1.10.0: أعداد الأجهزة المستبدلة بالتوحيد العددي + المتروكة العائلة
        public DbSet<StocktakeReplacedCount> StocktakeReplacedCounts { get; set; }

        // v1.10.0: مراسي أجهزة الجرد (خط أساس نسخة الهاتف للتصدير)
        public DbSet<DeviceAnchor> DeviceAnchors { get; set; }

        // v1.17.0: سجلّ المستندات المحذوفة (لتوحيد صادر الحذف)
        public DbSet<DeletedDocument> DeletedDocuments { get; set; }

        // v1.19.0: سجلّ التسويات اليدوية لدرج الكاش
        public DbSet<DrawerAdjustment> DrawerAdjustments { get; set; }

        /// <summary>
        /// The context takes its options instead of configuring itself in OnConfiguring, so the
        /// connection string and provider come from the caller; the design-time factory below is
        /// one such caller.
        /// </summary>
        public AppDbContext(DbContextOptions<AppDbContext> options)
            : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // DbContext's own OnModelCreating adds nothing, but calling it first keeps any base
            // behaviour ahead of the configurations.
            base.OnModelCreating(modelBuilder);

            // Apply configurations
            modelBuilder.ApplyConfiguration(new ProductConfiguration());
            // Each configuration class owns the mapping for one entity type. All of them are
            // collected before the model is used, so call order matters only where two
            // configurations set the same facet of a type, and then the later call wins.
            modelBuilder.ApplyConfiguration(new ProductVariantConfiguration());
            modelBuilder.ApplyConfiguration(new ProductPackagingConfiguration());
            modelBuilder.ApplyConfiguration(new ProductBarcodeConfiguration());
            modelBuilder.ApplyConfiguration(new ProductPulseSnapshotConfiguration());
            modelBuilder.ApplyConfiguration(new ProductExpectationConfiguration());
            modelBuilder.ApplyConfiguration(new StocktakeDeviceConfiguration());
            modelBuilder.ApplyConfiguration(new StocktakeReplacedCountConfiguration());
            modelBuilder.ApplyConfiguration(new DeviceAnchorConfiguration());
            modelBuilder.ApplyConfiguration(new DeletedDocumentConfiguration());
            modelBuilder.ApplyConfiguration(new DrawerAdjustmentConfiguration());
            modelBuilder.ApplyConfiguration(new SupplierProductCodeConfiguration());
            // v1.18.0 — الشراء الذكي + ذاكرة البصمة الدائمة.
            modelBuilder.ApplyConfiguration(new AiPurchaseDraftConfiguration());
            modelBuilder.ApplyConfiguration(new AiPurchaseDraftLineConfiguration());
            modelBuilder.ApplyConfiguration(new AiScanCaptureConfiguration());
            modelBuilder.ApplyConfiguration(new ProductHistoryConfiguration());
            modelBuilder.ApplyConfiguration(new CategoryConfiguration());
            modelBuilder.ApplyConfiguration(new ProductCatalogConfiguration());
            modelBuilder.ApplyConfiguration(new InventoryAuditConfiguration());
            modelBuilder.ApplyConfiguration(new InventoryAuditItemConfiguration());
            modelBuilder.ApplyConfiguration(new SaleConfiguration());
            modelBuilder.ApplyConfiguration(new SaleItemConfiguration());
            modelBuilder.ApplyConfiguration(new ReturnConfiguration());
            modelBuilder.ApplyConfiguration(new ReturnItemConfiguration());
            modelBuilder.ApplyConfiguration(new PurchaseConfiguration());
            modelBuilder.ApplyConfiguration(new PurchaseItemConfiguration());
            modelBuilder.ApplyConfiguration(new PurchaseReturnConfiguration());
            modelBuilder.ApplyConfiguration(new PurchaseReturnItemConfiguration());
            modelBuilder.ApplyConfiguration(new CustomerConfiguration());
            modelBuilder.ApplyConfiguration(new CustomerTransactionConfiguration());
            modelBuilder.ApplyConfiguration(new SupplierConfiguration());
            modelBuilder.ApplyConfiguration(new SupplierTransactionConfiguration());
            modelBuilder.ApplyConfiguration(new ExpenseConfiguration());
            modelBuilder.ApplyConfiguration(new RecurringExpenseConfiguration());
            modelBuilder.ApplyConfiguration(new ServiceConfiguration());
            modelBuilder.ApplyConfiguration(new UserConfiguration());
            modelBuilder.ApplyConfiguration(new UserPermissionConfiguration());
            modelBuilder.ApplyConfiguration(new MobileUserConfiguration());
            modelBuilder.ApplyConfiguration(new MobileUserPermissionConfiguration());
            modelBuilder.ApplyConfiguration(new CompanySettingsConfiguration());
            modelBuilder.ApplyConfiguration(new EmployeeSettingsConfiguration());
            modelBuilder.ApplyConfiguration(new CashRegisterSessionConfiguration());
            modelBuilder.ApplyConfiguration(new StockTransferConfiguration());
            modelBuilder.ApplyConfiguration(new StockTransferItemConfiguration());
            modelBuilder.ApplyConfiguration(new DamagedGoodsConfiguration());
            modelBuilder.ApplyConfiguration(new DamagedGoodsItemConfiguration());
            modelBuilder.ApplyConfiguration(new BranchConfiguration());
            modelBuilder.ApplyConfiguration(new CustomShortageConfiguration());
            modelBuilder.ApplyConfiguration(new SmsLogConfiguration());
            modelBuilder.ApplyConfiguration(new TelecomCompanyConfiguration());
            modelBuilder.ApplyConfiguration(new CardDenominationConfiguration());
            modelBuilder.ApplyConfiguration(new CardBatchConfiguration());
            modelBuilder.ApplyConfiguration(new CardConfiguration());

            // Vehicle Tables
            modelBuilder.ApplyConfiguration(new VehicleConfiguration());
            // Removing any of these calls would leave that table mapped by EF conventions alone,
            // which would change the schema the next migration generates.
            modelBuilder.ApplyConfiguration(new OilChangeRecordConfiguration());
        }

        /// <summary>
        /// Both passes only edit values on tracked entities, so the base SaveChangesAsync detects
        /// those edits and writes them in the same transaction as the caller's own changes.
        /// </summary>
        public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            UpdateTimestamps();
            SanitizeVariantNames();
            return base.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Synchronous twin of SaveChangesAsync, with the same two passes in the same order. The
        /// passes touch disjoint types (ProductVariant is not in the timestamp list), so swapping
        /// them would not change what is saved.
        /// </summary>
        public override int SaveChanges()
        {
            UpdateTimestamps();
            SanitizeVariantNames();
            return base.SaveChanges();
        }
        /// <summary>
        /// صمّام شبكة أمان: يُزيل أي إيموجي من حقل نكهة/حجم المتغيّر قبل الحفظ.
        /// </summary>
        private void SanitizeVariantNames()
        {
            // With automatic change detection on, Entries<ProductVariant>() first runs change
            // detection, so a variant whose name was edited in place already shows as Modified
            // here.
            foreach (var entry in ChangeTracker.Entries<ProductVariant>())
            {
                // Deleted and Unchanged variants are left alone; only rows about to be inserted or
                // updated get their name cleaned.
                if (entry.State is EntityState.Added or EntityState.Modified)
                {
                    var name = entry.Entity.VariantName;
                    // Null, empty and whitespace-only names are skipped before StripEmoji is
                    // called, so the helper never sees them.
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    var clean = pos_app.Shared.Helpers.VariantFlavorHelper.StripEmoji(name);
                    // The name is replaced only when the stripped text is non-blank and differs
                    // under ordinal comparison. A name made only of emoji would strip to blank, so
                    // it keeps its original value instead of being saved empty. A name with
                    // nothing to strip compares equal and is not reassigned.
                    if (!string.IsNullOrWhiteSpace(clean) && !string.Equals(clean, name, StringComparison.Ordinal))
                        entry.Entity.VariantName = clean;
                }
            }
        }

        /// <summary>
        /// Sets UpdatedAt to local DateTime.Now on each Modified entity of the listed types. Added
        /// rows are not stamped here, so a new row's UpdatedAt is whatever the caller or the
        /// entity's defaults gave it, and Deleted rows are ignored.
        /// </summary>
        private void UpdateTimestamps()
        {
            // The Where is deferred, so the state filter runs as the foreach enumerates. Setting
            // UpdatedAt does not move an entry out of the Modified state.
            var entries = ChangeTracker
                .Entries()
                .Where(e => e.State == EntityState.Modified);

            // Each branch reads DateTime.Now separately, so several rows saved together can carry
            // stamps a few ticks apart rather than one shared value.
            foreach (var entry in entries)
            {
                // The chain stops at the first matching type. An entity of any type not named
                // here, such as SaleItem or Branch, passes through with no stamp, so giving
                // another entity an UpdatedAt column also needs a branch in this chain.
                if (entry.Entity is Product product)
                {
                    product.UpdatedAt = DateTime.Now;
                }
                else if (entry.Entity is InventoryAudit audit)
                {
                    audit.UpdatedAt = DateTime.Now;
                }
                else if (entry.Entity is Sale sale)
                {
                    sale.UpdatedAt = DateTime.Now;
                }
                else if (entry.Entity is Return returnEntry)
                {
                    returnEntry.UpdatedAt = DateTime.Now;
                }
                else if (entry.Entity is Purchase purchase)
                {
                    purchase.UpdatedAt = DateTime.Now;
                }
                else if (entry.Entity is PurchaseReturn purchaseReturn)
                {
                    purchaseReturn.UpdatedAt = DateTime.Now;
                }
                else if (entry.Entity is Customer customer)
                {
                    customer.UpdatedAt = DateTime.Now;
                }
                else if (entry.Entity is Supplier supplier)
                {
                    supplier.UpdatedAt = DateTime.Now;
                }
                else if (entry.Entity is Expense expense)
                {
                    expense.UpdatedAt = DateTime.Now;
                }
                else if (entry.Entity is Service service)
                {
                    service.UpdatedAt = DateTime.Now;
                }
                else if (entry.Entity is User user)
                {
                    user.UpdatedAt = DateTime.Now;
                }
                else if (entry.Entity is UserPermission userPermission)
                {
                    userPermission.UpdatedAt = DateTime.Now;
                }
                else if (entry.Entity is Vehicle vehicle)
                {
                    vehicle.UpdatedAt = DateTime.Now;
                }
                else if (entry.Entity is CompanySettings companySettings)
                {
                    companySettings.UpdatedAt = DateTime.Now;
                }
                else if (entry.Entity is EmployeeSettings empSettings)
                {
                    empSettings.UpdatedAt = DateTime.Now;
                }
                else if (entry.Entity is Category category)
                {
                    category.UpdatedAt = DateTime.Now;
                }
                else if (entry.Entity is StockTransfer st)
                {
                    st.UpdatedAt = DateTime.Now;
                }
                else if (entry.Entity is DamagedGoods dg)
                {
                    dg.UpdatedAt = DateTime.Now;
                }
            }
        }
    }

    // For Design-Time services (Migrations)
    public class AppDbContextFactory : IDesignTimeDbContextFactory<AppDbContext>
    {
        /// <summary>
        /// EF Core tooling calls this when it needs a context outside the running app, for example
        /// to add a migration; the args passed by the tool are not used.
        /// </summary>
        public AppDbContext CreateDbContext(string[] args)
        {
            var optionsBuilder = new DbContextOptionsBuilder<AppDbContext>();
            // A relative Data Source resolves against the tool's working directory, so running
            // migrations from another folder points at a different pos.db.
            optionsBuilder.UseSqlite("Data Source=pos.db");
            return new AppDbContext(optionsBuilder.Options);
        }
    }
}
