/*
 * Searches active products by text, barcode and category, lists quick-access items, picks the next
 * internal barcode, adds products, deletes by barcode, and reads or renames variants, all through
 * the shared _context. Both search overloads follow the same two stages: a database candidate load
 * from TryLoadSearchCandidatesAsync, or a full active load when it returns null, then an in-memory
 * match whose rules depend on the query's search type, with results ordered by most recent
 * UpdatedAt. AddProductAsync runs its steps in a fixed order: validate, reject dead barcodes,
 * check duplicates, save, then create the piece packaging once the product has an Id. Add, delete
 * and rename report failures as (false, message) tuples instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Validators;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// خدمات إدارة المنتجات
    /// </summary>
    public partial class ProductService : IProductService
    {
        // ============ ISO 9: العمليات العامة ============

        /// <summary>
        /// بحث متقدم عن المنتجات
        /// دعم البحث العربي والإنجليزي والمنفرد والمتعدد
        /// يبحث في الأسماء والباركود وأسماء وباركودات التنويعات
        /// </summary>
        public async Task<List<Product>> SearchProductsAsync(string query)
        {
            // A blank or whitespace-only query skips all matching and returns the
            // GetAllProductsAsync list.
            if (string.IsNullOrWhiteSpace(query))
                return await GetAllProductsAsync();

            // originalQuery is the trimmed raw text, used for barcode equality and for choosing
            // the search type. searchWords come from Normalize on the untrimmed query, split on
            // space, comma, Arabic comma, hyphen and underscore, with empty parts dropped and the
            // rest lowercased. For example, if Normalize leaves "Milk-Full,1L" unchanged, it
            // becomes "milk", "full", "1l".
            var originalQuery = query.Trim();
            var searchType = ArabicTextHelper.GetSearchType(originalQuery);

            // تقسيم النص إلى كلمات للبحث الجزئي (للبحث العربي)
            var searchWords = ArabicTextHelper.Normalize(query)
                .Split(new[] { ' ', ',', '،', '-', '_' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
                .Where(w => !string.IsNullOrWhiteSpace(w))
                .Select(w => w.ToLower())
                .ToList();

            // Both word sets are built once, before the per-product lambda, so every candidate
            // reuses them.
            var keepAlWords = ArabicTextHelper.SplitKeepAlWords(originalQuery);
            var searchWordsArr = searchWords.ToArray();

            // 1️⃣ جلب المرشحين من الاستعلام؛ إن أُرجع null نسقط إلى تحميل كل الأصناف النشطة بـ-ToList.
            var candidateProducts = await PrefilterSearchCandidatesAsync(searchWords, null, originalQuery, searchType, false);
            // A null result means no prefilter was applied, so every active product is loaded
            // untracked with its Variants and the switch below decides alone.
            candidateProducts ??= await _context.Products
                .AsNoTracking()
                .Include(p => p.Variants)
                .Where(p => p.IsActive)
                .ToListAsync();

            // 2️⃣ البحث الدقيق بـ-ArabicTextHelper بناءً على نوع البحث
            var matchesList = candidateProducts.Where(product =>
            {
                // The search type picks the rule: barcode equality, MatchesWords on names, or
                // both.
                switch (searchType)
                {
                    // A purely numeric query matches only an exact barcode, compared ordinally and
                    // ignoring case. Names are never searched here, so "500" does not match a
                    // product named "Rice 500g". Variant barcodes are checked only for grouped
                    // products that have variants.
                    case ArabicTextHelper.SearchType.NumericOnly:
                        // الأرقام فقط: بحث في الباركود (المساواة التامة) فقط كما طُلب
                        if (product.Barcode.Equals(originalQuery, System.StringComparison.OrdinalIgnoreCase))
                            return true;

                        if (product.IsGrouped && product.Variants != null && product.Variants.Any())
                        {
                            return product.Variants.Any(v => v.Barcode.Equals(originalQuery, System.StringComparison.OrdinalIgnoreCase));
                        }
                        return false;

                    // Arabic text is matched word by word against the product name first, then
                    // against each non-empty VariantName of a grouped product.
                    case ArabicTextHelper.SearchType.Arabic:
                        // عربي: بحث جزئي في العربية (كلمات منفصلة)
                        if (ArabicTextHelper.MatchesWords(product.Name, searchWordsArr, keepAlWords))
                            return true;

                        if (product.IsGrouped && product.Variants != null && product.Variants.Any())
                        {
                            return product.Variants.Any(v => !string.IsNullOrEmpty(v.VariantName) && ArabicTextHelper.MatchesWords(v.VariantName, searchWordsArr, keepAlWords));
                        }
                        return false;

                    // Mixed digits and Latin text can match in three ways, tried in this order:
                    // the product barcode, a variant barcode, then the product name through
                    // MatchesWords.
                    case ArabicTextHelper.SearchType.NumericWithEnglish:
                        // مختلط: بحث على الباركود أو الأسماء الإنجليزية
                        if (product.Barcode.Equals(originalQuery, System.StringComparison.OrdinalIgnoreCase))
                            return true;

                        if (product.IsGrouped && product.Variants != null && product.Variants.Any())
                        {
                            if (product.Variants.Any(v => v.Barcode.Equals(originalQuery, System.StringComparison.OrdinalIgnoreCase)))
                                return true;
                        }

                        return ArabicTextHelper.MatchesWords(product.Name, searchWordsArr, keepAlWords);

                    // Any other search type matches nothing.
                    default:
                        return false;
                }
            })
            .OrderByDescending(p => p.UpdatedAt)
            .ToList();

            // The list is already sorted newest UpdatedAt first. LINQ ordering is stable, so ties
            // keep their candidate order.
            return matchesList;
        }

        /// <summary>
        /// بحث متقدم مع دعم تصفية التصنيف (CategoryId)
        /// </summary>
        public async Task<List<Product>> SearchProductsAsync(string query, int? categoryId, bool numberInNames = false)
        {
            // The flag is reset at the start of every call, so it describes only the latest
            // search.
            LastSearchUsedNumberFallbackForTest = false;

            // The full list is returned only when both the query and the category are absent. A
            // category on its own still goes on to filter.
            if (string.IsNullOrWhiteSpace(query) && !categoryId.HasValue)
                return await GetAllProductsAsync();

            // بدء الاستعلام
            IQueryable<Product> productsQuery = _context.Products
                .AsNoTracking()
                .Include(p => p.Variants)
                .Where(p => p.IsActive);

            // 1️⃣ تطبيق تصفية التصنيف إذا تم تحديده (أو -1 لغير المصنف)
            if (categoryId.HasValue)
            {
                // -1 selects uncategorised products, those with a null CategoryId. Any other value
                // must equal CategoryId exactly.
                if (categoryId.Value == -1)
                {
                    productsQuery = productsQuery.Where(p => p.CategoryId == null);
                }
                else
                {
                    productsQuery = productsQuery.Where(p => p.CategoryId == categoryId.Value);
                }
            }

            // 2️⃣ التحقق مما إذا كان هناك نص بحث مدخل
            if (string.IsNullOrWhiteSpace(query))
            {
                // لا يوجد نص بحث، نعرض المنتجات بناءً على التصنيف فقط مع الترتيب الصحيح
                var productsByCategory = await productsQuery.ToListAsync();
                // A category-only listing is sorted in memory in the same newest-UpdatedAt-first
                // order as text results.
                return productsByCategory.OrderByDescending(p => p.UpdatedAt).ToList();
            }

            // Query parsing is the same as in the single-argument overload: trimmed text for type
            // and barcode, normalized and split lowercase words for name matching.
            var originalQuery = query.Trim();
            var searchType = ArabicTextHelper.GetSearchType(originalQuery);
            var normalizedQuery = ArabicTextHelper.Normalize(query);

            var searchWords = normalizedQuery
                .Split(new[] { ' ', ',', '،', '-', '_' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
                .Where(w => !string.IsNullOrWhiteSpace(w))
                .Select(w => w.ToLower())
                .ToList();

            var keepAlWords = ArabicTextHelper.SplitKeepAlWords(originalQuery);
            var searchWordsArr = searchWords.ToArray();

            // 3️⃣ جلب المرشحين (التصنيف مُضمّن في الاستعلام)؛ null ↦ نسقط إلى أصناف التصنيف بـ-ToList.
            List<Product>? candidateProducts = await TryLoadSearchCandidatesAsync(originalQuery, searchType, searchWords, categoryId);
            // prefiltered keeps the loader's raw result before the fallback replaces a null. The
            // step below uses it to tell whether candidateProducts came from the
            // BuildCategoryFilteredQuery load.
            var prefiltered = candidateProducts;
            // When the loader returns null, candidates come from BuildCategoryFilteredQuery with
            // the same categoryId.
            candidateProducts ??= await BuildCategoryFilteredQuery(categoryId).ToListAsync();

            // 4️⃣ البحث الدقيق بـ-ArabicTextHelper على المرشحين
            var productsList = candidateProducts.Where(product =>
            {
                // The matching rules are identical to the single-argument overload.
                switch (searchType)
                {
                    case ArabicTextHelper.SearchType.NumericOnly:
                        // الأرقام فقط: بحث في الباركود (المساواة التامة) فقط كما طُلب
                        if (product.Barcode.Equals(originalQuery, System.StringComparison.OrdinalIgnoreCase))
                            return true;

                        if (product.IsGrouped && product.Variants != null && product.Variants.Any())
                        {
                            return product.Variants.Any(v => v.Barcode.Equals(originalQuery, System.StringComparison.OrdinalIgnoreCase));
                        }
                        return false;

                    case ArabicTextHelper.SearchType.Arabic:
                        // عربي: بحث جزئي في العربية (كلمات منفصلة)
                        if (ArabicTextHelper.MatchesWords(product.Name, searchWordsArr, keepAlWords))
                            return true;

                        if (product.IsGrouped && product.Variants != null && product.Variants.Any())
                        {
                            return product.Variants.Any(v => !string.IsNullOrEmpty(v.VariantName) && ArabicTextHelper.MatchesWords(v.VariantName, searchWordsArr, keepAlWords));
                        }
                        return false;

                    case ArabicTextHelper.SearchType.NumericWithEnglish:
                        // مختلط: بحث على الباركود أو الأسماء الإنجليزية
                        if (product.Barcode.Equals(originalQuery, System.StringComparison.OrdinalIgnoreCase))
                            return true;

                        if (product.IsGrouped && product.Variants != null && product.Variants.Any())
                        {
                            if (product.Variants.Any(v => v.Barcode.Equals(originalQuery, System.StringComparison.OrdinalIgnoreCase)))
                                return true;
                        }

                        return ArabicTextHelper.MatchesWords(product.Name, searchWordsArr, keepAlWords);

                    default:
                        return false;
                }
            })
            .OrderByDescending(p => p.UpdatedAt)
            .ToList();

            // The name fallback runs only when the caller sets numberInNames, nothing matched, and
            // the query is purely numeric. Example: "500" with no barcode "500" goes to
            // SearchNumberInNamesAsync. The already-loaded list is passed only when it came from
            // BuildCategoryFilteredQuery; a loader-filtered list is replaced by null.
            if (numberInNames && productsList.Count == 0
                && searchType == ArabicTextHelper.SearchType.NumericOnly)
            {
                return await SearchNumberInNamesAsync(originalQuery, searchWords, keepAlWords, categoryId,
                    prefiltered == null ? candidateProducts : null);
            }

            // Without the fallback, an empty list is returned as is.
            return productsList;
        }

        /// <summary>
        /// قائمة السريع: أصناف active && isQuick، مرتبة بـ RowNumber ثم الاسم.
        /// </summary>
        public async Task<List<Product>> GetQuickListAsync()
        {
            // A RowNumber of 0 is sorted as int.MaxValue, so unnumbered items come after numbered
            // ones, and ties are ordered by Name. Example: rows 2, 0, 1 come out as 1, 2, 0.
            return await _context.Products
                .AsNoTracking()
                .Where(p => p.IsActive && p.IsQuick)
                .OrderBy(p => p.RowNumber == 0 ? int.MaxValue : p.RowNumber)
                .ThenBy(p => p.Name)
                .ToListAsync();
        }

        /// <summary>
        /// التحقق من وجود الباركود محليا
        /// </summary>
        public async Task<bool> BarcodeExistsAsync(string barcode)
        {
            // Only active products count here. Variant and packaging barcodes are not checked,
            // unlike in AddProductAsync.
            return await _context.Products.AsNoTracking().AnyAsync(p => p.Barcode == barcode && p.IsActive);
        }

        /// <summary>
        /// الباركود الداخلي التالي للطباعة الجماعية.
        /// يجمع الباركودات المحجوزة مع الإضافية الممرَّرة ثم يولّد التالي منها.
        /// </summary>
        public async Task<string> NextInternalBarcodeAsync(
            IEnumerable<string>? additionalUsedBarcodes = null)
        {
            // Held barcodes and the caller's extra ones go into one list, so InternalBarcode.Next
            // treats barcodes handed out earlier in a batch but not yet saved the same as held
            // ones.
            var used = await GetAllBarcodesAsync();
            if (additionalUsedBarcodes != null)
                used.AddRange(additionalUsedBarcodes);
            return InternalBarcode.Next(used);
        }

        /// <summary>
        /// إضافة منتج جديد مع التحقق بدقة (لا باركود مكرراً: لا صنف ولا تنويع ولا تعبئة).
        /// </summary>
        public async Task<(bool Success, string Message)> AddProductAsync(Product product)
        {
            // Each check returns early on the first failure, so nothing is written until
            // validation, the dead-barcode rule and all three duplicate checks have passed.
            try
            {
                // التحقق من صحة البيانات عبر ProductValidator
                var validation = this.ValidateProduct(product);
                // A failed validation result is returned unchanged, with the validator's own
                // message.
                if (!validation.Success)
                    return validation;

                var barcode = (product.Barcode ?? string.Empty).Trim();
                // A non-null message means the barcode is rejected, and that message is returned
                // to the caller.
                var deadMessage = RejectDeadBarcode(barcode);
                if (deadMessage != null)
                    return (false, deadMessage);

                // التحقق من أن الباركود غير مستعمل من قبل كمنتج
                var existingProduct = await _context.Products.AsNoTracking()
                    .FirstOrDefaultAsync(p => p.Barcode == barcode && p.IsActive);

                // Only active products block the barcode, so a barcode left on a deactivated
                // product can be reused.
                if (existingProduct != null)
                    return (false, "الباركود موجود مسبقاً كمنتج");

                // التحقق من أن الباركود غير مستعمل من قبل كتنويع
                var existingVariant = await _context.ProductVariants.AsNoTracking()
                    .Include(v => v.Product)
                    .FirstOrDefaultAsync(v => v.Barcode == barcode && v.Product.IsActive);

                // A variant blocks the barcode only when its parent product is active.
                if (existingVariant != null)
                    return (false, "الباركود موجود مسبقاً في منتج مجمع");

                // التحقق من أن الباركود غير مستعمل من قبل كتعبئة
                var existingPackaging = await _context.ProductPackagings.AsNoTracking()
                    .Include(p => p.Product)
                    .FirstOrDefaultAsync(p => p.Barcode == barcode && p.Product.IsActive);

                // A packaging blocks the barcode only when its product is active. This is the last
                // of the three duplicate checks.
                if (existingPackaging != null)
                    return (false, "الباركود مستخدم كباركود تعبئة");

                // تحرير الباركود من المحجوزات قبل الإنشاء
                await DeadBarcodeHolders.FreeAsync(_context, new[] { product.Barcode });

                // إنشاء المنتج مباشرة بدون فحص الاتصال بالخادم
                product.CreatedAt = DateTime.Now;
                // Both timestamps use local time.
                product.UpdatedAt = DateTime.Now;
                // IsActive is forced to true whatever the caller set, so the new product appears
                // in searches and duplicate checks.
                product.IsActive = true;

                _context.Products.Add(product);
                // Saving first gives product.Id its database value, which the packaging step below
                // needs.
                await _context.SaveChangesAsync();
                // The piece packaging is created with the product's own SalePrice.
                await EnsurePiecePackagingAsync(product.Id, product.SalePrice); // تعبئة القطعة
                AuditService.Log("ProductCreate", "Product", product.Id, product.Name,
                    new { product.Barcode, product.SalePrice, product.PurchasePrice, product.Quantity });

                // ========== WhatsApp: إشعار إضافة صنف جديد ==========
                try
                {
                    // Notification errors are swallowed, so a failed WhatsApp send never turns a
                    // saved product into a reported failure.
                    var userName = App.CurrentUser?.Username ?? "المدير الافتراضي";
                    WhatsAppService.Instance.NotifyProductAdd(product, userName);
                }
                catch { }

                return (true, "تم إضافة المنتج بنجاح");
            }
            catch (System.Exception ex)
            {
                // تفريغ المتتبّع كي لا يبقى المنتج غير المحفوظ في الذاكرة
                _context.ChangeTracker.Clear();
                // باركود مكرّر: رسالة مقروءة
                var barcodeMsg = BarcodeUniqueMessageOrNull(ex, new[] { product?.Barcode ?? string.Empty });
                // The change tracker is cleared just before this, so the unsaved product is not
                // resubmitted by a later SaveChangesAsync on the same context. A unique-barcode
                // violation is then turned into a readable message.
                if (barcodeMsg != null)
                    return (false, barcodeMsg);

                // انقطاع الاتصال بقاعدة البيانات
                if (DocumentNumberRule.IsConnectionError(DocumentNumberRule.ErrorText(ex)))
                    return (false, "تعذّر الوصول إلى قاعدة البيانات — لم يُضف الصنف. تحقّق من الاتصال ثم أعد المحاولة.");
                // Errors that are neither a duplicate barcode nor a connection failure return the
                // raw exception message.
                return (false, "لم يُضف الصنف: " + ex.Message);
            }
        }

        /// <summary>
        /// حذف منتج بواسطة الباركود
        /// </summary>
        public async Task<(bool Success, string Message)> DeleteProductAsync(string barcode)
        {
            try
            {
                // Selecting an int Id makes FirstOrDefaultAsync return 0 when no active product
                // has the barcode, which the check below treats as not found.
                var productId = await _context.Products.AsNoTracking()
                    .Where(p => p.Barcode == barcode && p.IsActive)
                    .Select(p => p.Id)
                    .FirstOrDefaultAsync();
                if (productId <= 0)
                    return (false, "المنتج غير موجود");

                // The actual removal is delegated to the Id-based overload, and its result is
                // passed through.
                return await DeleteProductAsync(productId);
            }
            catch (System.Exception ex)
            {
                return (false, "خطأ: " + ex.Message);
            }
        }

        // ============ التوابع المساعدة (الخصوصية) ============

        /// <summary>
        /// التحقق من صحة بيانات المنتج
        /// </summary>
        private (bool Success, string Message) ValidateProduct(Product product)
        {
            // The validator's IsValid and ErrorMessage map straight onto the Success and Message
            // tuple.
            var validationResult = _validator.Validate(product);
            return (validationResult.IsValid, validationResult.ErrorMessage);
        }

        /// <summary>
        /// جلب التنويع بباركوده مع منتجه (المنتج النشط فقط)؛ بلا تنويع = (null, null).
        /// </summary>
        public async Task<(Product? Product, ProductVariant? Variant)> GetProductByVariantBarcodeAsync(string barcode)
        {
            // Variants whose parent product is inactive are ignored, just as in the duplicate
            // checks.
            var variant = await _context.ProductVariants
                .AsNoTracking()
                .Include(v => v.Product)
                .FirstOrDefaultAsync(v => v.Barcode == barcode && v.Product.IsActive);

            // Both parts are null together or set together, so callers can test either one.
            return variant != null ? (variant.Product, variant) : (null, null);
        }

        /// <summary>
        /// تعديل اسم التنويع (الاسم الفارغ يزيل التسمية)، بلا تكرار للاسم ضمن المنتج نفسه.
        /// </summary>
        public async Task<(bool Success, string Message)> UpdateVariantNameAsync(int variantId, string? name)
        {
            try
            {
                // This load is tracked, unlike the other queries, so the VariantName change is
                // saved by SaveChangesAsync below.
                var variant = await _context.ProductVariants.FirstOrDefaultAsync(v => v.Id == variantId);
                if (variant == null)
                    return (false, "التنويع غير موجود");

                // A null or whitespace name becomes null, which clears the name. Other names are
                // trimmed.
                var clean = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
                if (clean != null)
                {
                    // لا نوعَين باسم واحد في المنتج نفسه
                    var dup = await _context.ProductVariants.AsNoTracking()
                        .AnyAsync(v => v.ProductId == variant.ProductId && v.Id != variantId && v.VariantName == clean);
                    // Duplicates are checked only among other variants of the same product, by
                    // exact equality. Clearing a name skips the check, so many variants may be
                    // unnamed.
                    if (dup)
                        return (false, $"الاسم «{clean}» مستعمل في نوعٍ آخر بنفس المنتج");
                }

                variant.VariantName = clean;
                await _context.SaveChangesAsync();
                // The message tells the caller whether the name was removed or saved.
                return (true, clean == null ? "أُزيلت التسمية" : "تم الحفظ");
            }
            catch (System.Exception ex)
            {
                return (false, "خطأ: " + ex.Message);
            }
        }
    }
}
