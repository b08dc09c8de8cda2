/*
 * Declares the product catalogue contract that the sale, purchase, stock and import screens depend
 * on. It covers products, their variants (extra barcodes grouped under one product) and packagings
 * (barcodes that carry a unit factor), plus quick-menu state, bulk setting changes, stock reads
 * and Excel import. A barcode can belong to a product, a variant or a packaging, so several
 * lookups and existence checks exist per level, with ResolveBarcodeAsync as the combined lookup.
 * Most single-record changes return a (success, message) pair. Bulk operations return an affected
 * count or a dedicated result type, which callers check before refreshing their views.
 */
using pos_app.Shared.Helpers;
using pos_app.Models;

namespace pos_app.Shared.Services;

public interface IProductService
{
    /// <summary>
    /// Add and full update both take the whole Product entity. UpdateProductFieldsAsync below is
    /// the partial alternative and returns its own result type instead of a pair.
    /// </summary>
    Task<(bool Success, string Message)> AddProductAsync(Product product);
    Task<(bool success, string message)> UpdateProductAsync(Product product);
    /// <summary>تعديل حقول محددة لمنتج (تحديث جزئي) — تُستخدم من التعديل اليدوي والإكسل.</summary>
    Task<ProductEditResult> UpdateProductFieldsAsync(ProductEdit edit);
    /// <summary>تعيين التصنيف (أو إلغاء التصنيف بـ null) لعدة منتجات — للتصنيف الجماعي.</summary>
    Task<(int affected, string message)> SetCategoryAsync(IReadOnlyCollection<int> productIds, int? categoryId);
    /// <summary>تعيين حد الدفعة الأدنى لكل منتجات القاعدة — null يلغي الحد عن الكل (الزر الشامل).</summary>
    Task<(int affected, string message)> SetMinimumQuantityForAllAsync(double? minimumQuantity);
    /// <summary>تعيين الحد الأدنى بعدد صناديق لكل منتجات القاعدة — قاعدة واحدة للحفظ والاستيراد.</summary>
    Task<(int affected, string message)> SetMinimumBoxesForAllAsync(double boxes);
    /// <summary>تعيين أيام تنبيه الانتهاء على كل منتجات القاعدة — null يرجع للتلقائي.</summary>
    Task<(int affected, string message)> SetExpiryReminderDaysForAllAsync(int? days);
    /// <summary>تثبيت/تغيير فرق هامش ربح لعدة منتجات — يحترم تجاوز المنتج الفردي والمنع.</summary>
    Task<BulkProfitResult> ApplyProfitMarginAsync(IReadOnlyCollection<int> productIds, double marginPercent, bool lockMargin = false);
    /// <summary>
    /// Takes exactly the same arguments as ApplyProfitMarginAsync but returns a ProfitMarginPlan
    /// rather than a BulkProfitResult. A screen can show the plan for a margin and then apply it
    /// with identical inputs.
    /// </summary>
    Task<ProfitMarginPlan> PlanProfitMarginAsync(IReadOnlyCollection<int> productIds, double marginPercent, bool lockMargin = false);
    /// <summary>
    /// Works on the same id collection shape as the margin methods and returns a plain int, the
    /// count reported for the given ids. It is the counterpart of passing lockMargin true.
    /// </summary>
    Task<int> UnlockProfitMarginAsync(IReadOnlyCollection<int> productIds);
    /// <summary>
    /// Two delete overloads: one identifies the product by its barcode string, the other by its
    /// key. Callers holding only a scanned code use the string form.
    /// </summary>
    Task<(bool Success, string Message)> DeleteProductAsync(string barcode);
    Task<(bool success, string message)> DeleteProductAsync(int productId);
    /// <summary>
    /// Both single lookups return null when nothing matches, so callers must handle a missing
    /// product.
    /// </summary>
    Task<Product?> GetProductByBarcodeAsync(string barcode);
    Task<Product?> GetProductByIdAsync(int productId);
    /// <summary>تحليل موحّد للباركود ثلاثة مستويات (منتج / متغيّر / عبوة) — مصدر الحقيقة الوحيد.</summary>
    Task<BarcodeMatch?> ResolveBarcodeAsync(string barcode, bool includeHiddenPackaging = true);
    /// <summary>آخر شراء عملة لكل منتج من الفواتير المعتمدة — خريطة (منتج ← سعر).</summary>
    Task<Dictionary<int, decimal>> GetPurchasePricesAsync(IEnumerable<int> productIds);
    /// <summary>
    /// Deleted products stay retrievable by the barcode they had. This single form returns null
    /// when none exists, and the plural form further down returns the whole set keyed by that
    /// barcode for batch use.
    /// </summary>
    Task<Product?> GetDeletedProductByOriginalBarcodeAsync(string barcode);
    /// <summary>
    /// Variant and adoption operations all report a (success, message) pair. The adopt-product pair
    /// follows the same preview-then-apply pattern as the margin methods: PreviewAdoptProductAsync
    /// returns a ProductAdoptPreview for the same source id that AdoptProductAsync then takes.
    /// </summary>
    Task<(bool Success, string Message)> UpdateVariantNameAsync(int variantId, string name);
    Task<(bool Success, string Message)> AddVariantToGroupAsync(int productId, string barcode, string variantName);
    /// <summary>
    /// excludeProductId lets the product being edited be left out of the ownership check, so its
    /// own barcode is not reported as taken by someone else. Returns null when the barcode has no
    /// other owner.
    /// </summary>
    Task<BarcodeOwnerInfo?> InspectBarcodeAsync(string barcode, int excludeProductId);
    Task<(bool success, string message)> AdoptBarcodeAsync(int targetProductId, string barcode, string variantName);
    Task<ProductAdoptPreview> PreviewAdoptProductAsync(int sourceProductId);
    Task<(bool success, string message)> AdoptProductAsync(int targetProductId, int sourceProductId);
    Task<(bool Success, string Message)> UpdateVariantBarcodeAsync(int variantId, string newBarcode);
    Task<(bool Success, string Message)> UpdateProductBarcodeAsync(int productId, string newBarcode);
    Task<(bool Success, string Message)> DeleteVariantAsync(int variantId);
    /// <summary>
    /// Loads every product. The id- and barcode-based batch reads below exist to avoid this full
    /// load when only a subset or only stock is needed.
    /// </summary>
    Task<List<Product>> GetAllProductsAsync();
    /// <summary>منتجات فعّالة محددة بالهوية — للعروض السريعة في العمليات.</summary>
    Task<List<Product>> GetActiveProductsByIdsAsync(IEnumerable<int> productIds);
    /// <summary>
    /// Plural counterpart of the single deleted-product lookup: one dictionary keyed by original
    /// barcode, so batch work does one query instead of one per barcode.
    /// </summary>
    Task<Dictionary<string, Product>> GetDeletedProductsByOriginalBarcodeAsync();
    /// <summary>الكمية الحالية لقائمة باركودات — دفعة واحدة لتحديث الشبكة دون تحميل كل المنتجات (IsDeleted=0).</summary>
    Task<Dictionary<string, double>> GetStockByBarcodesAsync(IEnumerable<string> barcodes, System.Threading.CancellationToken ct = default);
    /// <summary>لقطة نشاط فعّال واحدة: (معرّف المنتج، باركود المنتج أو متغيّر، له متغيّرات؟، الكمية) — دفعة واحدة بلا تحميل كل المنتجات ولا استعلامات لكل منتج (حد الدفعة الأدنى).</summary>
    Task<List<(int Id, string Barcode, bool HasVariants, double TotalStock)>> GetActiveStockSnapshotAsync();
    /// <summary>
    /// Two search overloads. The second adds an optional category filter and a numberInNames flag
    /// that defaults to false.
    /// </summary>
    Task<List<Product>> SearchProductsAsync(string query);
    Task<List<Product>> SearchProductsAsync(string query, int? categoryId, bool numberInNames = false);
    /// <summary>
    /// Returns the products currently marked for the quick menu; the status setters below change
    /// that marking.
    /// </summary>
    Task<List<Product>> GetQuickListAsync();
    /// <summary>مبيعات رباعية الأسابيع لكل قالب عالق بالقائمة السريعة (أسبوع متحرك
    /// للماضي + جارٍ + للأمام، متوسط موزون): هبوط → ضعفان وثلاثة أسابيع → أسبوعان →
    /// أسبوع واحد ثم يسقط. المفتاح «باركود القائمة|معرّف المتغيّر» (MenuSaleRankKey).
    /// جارٍ وللأمام شاملان الهدر ليسار الترتيب والتنبيه (StockMoveService.IsShrinkage).</summary>
    Task<Dictionary<string, double>> GetQuickMenuSalesRankAsync(int days = 14);
    /// <summary>حفظ الترتيب اليدوي (سحب بين القوالب): دفعة واحدة في معاملة — مخطّطات
    /// الباركود بالترتيب الجديد → ترتيب قالب القائمة (علم التخصيص يتبع ترتيب القالب).
    /// null تُجاوز نافذة التعديلات.</summary>
    Task<(bool success, string message)> SaveQuickMenuOrderAsync(IReadOnlyList<string> orderedBarcodes);
    /// <summary>فحص وجود باركود على منتج أو متغيّر لمنع التكرار عند الإضافة/التعديل.</summary>
    Task<bool> BarcodeExistsAsync(string barcode);
    /// <summary>باركود داخلي (مولّد محلياً) غير مُستخدَم في المنتجات والعبوات، مع احترام
    /// الباركودات المحجوزة غير المحفوظة (وضع التعديل اليدوي). لا يكتب شيئاً.</summary>
    Task<string> NextInternalBarcodeAsync(IEnumerable<string>? additionalUsedBarcodes = null);
    /// <summary>
    /// Quick-menu status can be set by barcode or by product id. The customization call takes a
    /// colour string and an integer order for the same barcode key.
    /// </summary>
    Task<(bool success, string message)> UpdateProductQuickMenuStatusAsync(string barcode, bool isQuick);
    Task<(bool success, string message)> UpdateProductQuickMenuStatusAsync(int productId, bool isQuick);
    Task<(bool success, string message)> UpdateQuickMenuCustomizationAsync(string barcode, string color, int order);
    /// <summary>
    /// Returns the owning product and the matched variant as a pair, and each side is nullable.
    /// Callers must check both rather than assume a match.
    /// </summary>
    Task<(Product? Product, ProductVariant? Variant)> GetProductByVariantBarcodeAsync(string barcode);
    /// <summary>
    /// Reads the variant list for one product. The grouped save and update methods below write the
    /// whole list back together with the product.
    /// </summary>
    Task<List<ProductVariant>> GetProductVariantsAsync(int productId);
    /// <summary>حفظ منتج مجمّع + متغيّراته في ترانسكشن باركود واحد.</summary>
    Task<(bool Success, string Message, int ProductId)> SaveGroupedProductAsync(Product product, List<ProductVariant> variants,
        IReadOnlyCollection<string>? authorizedMoves = null);
    /// <summary>تحديث متغيّرات منتج مجمّع في ترانسكشن واحد (KISS)؛ authorizedMoves
    /// تمرّر تنقلاً مؤكداً مسبقاً فقط للمسودات المحسوبة على جوانبها فرق فعلي
    /// مستلم أو مدفوع (هذه العقدة هي aggregate المتغيّرات).</summary>
    Task<(bool success, string message)> UpdateProductVariantsAsync(int productId, List<ProductVariant> variants,
        IReadOnlyCollection<string>? authorizedMoves = null);
    /// <summary>دمج منتج عادي في منتج مجمّع كمتغيّر فرعي في ترانسكشن واحد.</summary>
    Task<(bool success, string message)> MergeProductIntoGroupAsync(int productId, int groupProductId, string variantName);
    /// <summary>
    /// excludeVariantId follows the same rule as excludePackagingId: the variant being edited is
    /// left out, so keeping its current barcode is not treated as a duplicate.
    /// </summary>
    Task<bool> VariantBarcodeExistsAsync(string barcode, int? excludeVariantId = null);
    /// <summary>
    /// The sold-quantity update takes an int and returns a bare Task with no success flag. This
    /// differs from the double stock quantities used elsewhere in this contract.
    /// </summary>
    Task UpdateVariantSoldQuantityAsync(int variantId, int quantity);
    /// <summary>حذف جميع المتغيرات (Soft Delete) وتحويل المنتج إلى عادي.</summary>
    Task<(bool success, string message)> DeleteAllVariantsAsync(int productId);
    /// <summary>تحويل منتج مجمّع إلى عادي: يغيّر ProductType إلى Normal، يحذف المتغيّرات، ويضيف باركوداً جديداً.</summary>
    Task<(bool success, string message)> ConvertGroupedToNormalProductAsync(int productId, string newBarcode);
    /// <summary>التسلسل الهرمي: forSales=true تعيد الأساس والعبوات المؤهلة للمبيعات بمعامل أكبر من الأساس.</summary>
    Task<List<ProductPackaging>> GetProductPackagingsAsync(int productId, PackagingAudience audience = PackagingAudience.Sales);
    /// <summary>حفظ كل عبوات المنتج في ترانسكشن واحد (حفظ أو لا شيء) — المسح معزول
    /// في الالتزام الفرعي المتداخل، وتعريف القاعدة صفّ واحد
    /// بمعامل 1 على المنتج مباشرة.</summary>
    Task<(bool success, string message)> SaveProductPackagingsAsync(int productId, List<ProductPackaging> packagings,
        decimal? loadedPiecePrice = null);
    /// <summary>عبوة الشراء الافتراضية للمنتج (IsDefaultPurchase=1) — الواحدة بالفهرس الفريد؛ null عند غيابها.</summary>
    Task<ProductPackaging?> GetDefaultPackagingAsync(int productId);
    /// <summary>باركود العبوة (كل العبوات بما فيها المخفية) ← (المنتج، العبوة).</summary>
    Task<(Product? product, ProductPackaging? packaging)> GetProductByPackagingBarcodeAsync(string barcode, PackagingAudience audience = PackagingAudience.Sales); // Any بقيت للشاشات الأخرى (الجرد/التحويلات)
    /// <summary>هل الباركود مستخدم في أي عبوة (excludePackagingId لاستبعاد عبوة الصف الحالي عند التعديل).</summary>
    Task<bool> PackagingBarcodeExistsAsync(string barcode, int? excludePackagingId = null);
    /// <summary>أكبر عامل عبوة لكل منتج (مرئي ونشط ومؤهل للمبيعات) — للعارض والشرائط.</summary>
    Task<Dictionary<int, int>> GetLargestPackagingUnitsAsync(int? productId = null);
    /// <summary>عامل + عدد الباركودات المؤهلة (أكبر عبوة مرئية ونشطة ومؤهلة) لكل منتج —
    /// جسر بيانات جلسة المبيعات، رفيق GetLargestPackagingUnitsAsync بالشروط ذاتها بلا
    /// أي تغيير في سلوك الأحادية الحالية.</summary>
    Task<Dictionary<int, (int Factor, int Barcodes)>> GetPackagingSummaryAsync(int? productId = null);
    /// <summary>أكبر عبوة أساسية معروضة لكل منتج (معرّف العبوة + تفاصيل) — مصدرها الأعمدة
    /// المختزلة على المنتج (مساحة الاختزال)؛ خلو الأعمدة (منتج بلا عبور أبداً) ⇒ لا إدخال
    /// للمنتج. التشكيل متكافئ مع النظام القديم حتى للمالك غير المحدود.</summary>
    Task<Dictionary<int, LargestPack>> GetLargestPacksAsync(IReadOnlyCollection<int>? productIds = null);
    /// <summary>عدد الباركودات المؤهلة لكل منتج (الأساسي + العبوات المنفصلة) —
    /// يقرر عرض حقل الباركود في شاشة التعديل اليدوي للمنتجات المضافة حديثاً.</summary>
    Task<Dictionary<int, int>> GetBarcodeCountsAsync(int? productId = null);
    /// <summary>حقائق قرار الاستيراد لعقدة الجسر.
    /// الصلاحية تأتي مع المعاينة بالقراءة الواحدة ولا تحسم آخر رفض
    /// من العدّاد بل من سجل رفض كان خللاً تكتمه.</summary>
    Task<pos_app.Shared.Helpers.ProductImport.ImportFacts> GetImportFactsAsync();
    /// <summary>استيراد عدّة منتجات دفعة واحدة — فحص الكل ثم حفظ الجدد دفعة واحدة.
    /// confirmedLines: أرقام السطور التي قَبِلَ المستخدم تطبيق تغيير مخاطر فيها
    /// (تخفيض مبيع/تكلفة/حد أدنى/طريقة قياس — الصفحة العاشرة من الوثيقة A).</summary>
    Task<ProductImportResult> ImportProductsAsync(pos_app.Shared.Helpers.ProductImport.ImportFileRead read, string fileName, IReadOnlyCollection<int> confirmedLines);
}
