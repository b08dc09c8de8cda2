/*
 * Manages a product's extra barcodes, which are stored as variant rows. Every write method first
 * trims the barcode and rejects empty or dead-format codes. It then opens a transaction on the
 * shared _context, checks who owns the barcode, and finishes with SaveChangesAsync, CommitAsync
 * and then an audit entry. On any exception the methods roll back and clear the change tracker, so
 * staged entities do not leak into later calls on the same context. The exception becomes a
 * barcode-specific message when BarcodeUniqueMessageOrNull returns one, and "error: " plus the
 * exception text otherwise. A product's own barcode is mirrored by one of its variants, and the
 * product-level and variant-level updates keep the two values equal.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services
{
    public partial class ProductService : IProductService
    {
        /// <summary>
        /// من يملك هذا الباركود الآن أصلاً في منتج حيٍّ آخر، ومن أيّ نوع هو.
        /// </summary>
        private async Task<string?> BarcodeTakenElsewhereAsync(
            string code, int ownerProductId, int? excludeVariantId)
        {
            // The checks run in a fixed order and the first match supplies the message; a null
            // result means the code is free for ownerProductId. This first check covers the
            // product's own variants. Passing excludeVariantId skips the row being edited; null
            // checks every row.
            if (await _context.ProductVariants
                    .AsNoTracking()
                    .AnyAsync(v => v.ProductId == ownerProductId && v.Barcode == code
                                   && (excludeVariantId == null || v.Id != excludeVariantId)))
                return "هذا الباركود موجود في هذا المنتج بالفعل";

            // Only active products other than the owner count, so a deactivated product's base
            // barcode never blocks the code.
            var base_ = await _context.Products.AsNoTracking()
                .FirstOrDefaultAsync(p => p.Barcode == code && p.IsActive && p.Id != ownerProductId);
            if (base_ != null)
                return $"الباركود مستعمل كصنفٍ مستقل: «{base_.Name}».{Environment.NewLine}{TakenElsewhereHint}";

            // Include loads the owning product so its name can appear in the message, and only
            // variants of active products count.
            var sibling = await _context.ProductVariants.AsNoTracking()
                .Include(v => v.Product)
                .FirstOrDefaultAsync(v => v.Barcode == code && v.Product.IsActive
                                       && v.ProductId != ownerProductId);
            if (sibling != null)
                return $"الباركود موجود في مجموعة: «{sibling.Product.Name}».{Environment.NewLine}{TakenElsewhereHint}";

            // Checked last, so a barcode held both as a variant and as a packaging barcode reports
            // the variant owner.
            if (await PackagingBarcodeExistsAsync(code))
                return "الباركود مستعمل كباركود تعبئة لصنفٍ آخر";

            return null;
        }

        /// <summary>
        /// Callers test the result with "is { } dead", so a non-null message means refuse and null
        /// means continue.
        /// </summary>
        private static string? RejectDeadBarcode(string code)
            => DeadBarcode.IsDead(code) ? "هذا الباركود يخصّ صنفاً محذوفاً" : null;

        /// <summary>
        /// إضافة تنويع إلى منتج موجود — المنتج العادي يصير مجموعة، وباركوده الأصلي يبقى تنويعاً له.
        /// </summary>
        public async Task<(bool Success, string Message)> AddVariantToGroupAsync(
            int productId, string barcode, string? variantName)
        {
            // The transaction is opened before any read, so the checks and the inserts commit or
            // roll back together. ownBarcode lives outside try so the catch block can still use
            // it.
            using var tx = await _context.Database.BeginTransactionAsync();
            string? ownBarcode = null;
            try
            {
                // A null barcode is treated as empty and rejected just below.
                var code = (barcode ?? string.Empty).Trim();
                if (code.Length == 0) return (false, "الباركود مطلوب");
                if (RejectDeadBarcode(code) is { } dead) return (false, dead);

                // Loaded with tracking because AttachVariantCoreAsync changes IsGrouped and
                // GroupName, and SaveChangesAsync must persist those changes.
                var product = await _context.Products
                    .FirstOrDefaultAsync(p => p.Id == productId && p.IsActive);
                if (product == null) return (false, "المنتج غير موجود");
                ownBarcode = product.Barcode;

                if (await BarcodeTakenElsewhereAsync(code, productId, null) is { } taken)
                    return (false, taken);

                // A blank name becomes null, and the name-clash check only runs for non-null
                // names, so a product may hold several unnamed variants.
                var clean = string.IsNullOrWhiteSpace(variantName) ? null : variantName.Trim();
                if (clean != null && await _context.ProductVariants.AsNoTracking()
                        .AnyAsync(v => v.ProductId == productId && v.VariantName == clean))
                    return (false, $"الاسم «{clean}» مستعمل في نوعٍ آخر بنفس المنتج");

                var promoted = await AttachVariantCoreAsync(product, code, clean);

                // When set, the hook is awaited after every check and before the save.
                if (TestHookBeforeVariantInsert != null)
                    await TestHookBeforeVariantInsert(code); // الفراغ بين الفحص والإدراج للاختبار

                await _context.SaveChangesAsync();
                await tx.CommitAsync();
                // The audit entry is written only after commit, and its action name depends on
                // whether the product was just promoted to a group.
                AuditService.Log(promoted ? "GroupedProductCreate" : "GroupedProductUpdate",
                    nameof(ProductVariant), productId, null,
                    new { ProductId = productId, Barcode = code, VariantName = clean, Promoted = promoted });

                return (true, promoted ? "صار المنتج مجموعة، وأُضيف النوع" : "أُضيف النوع");
            }
            catch (Exception ex)
            {
                // Rollback errors are swallowed. Clearing the tracker detaches the promoted
                // product and any staged variants so the next save does not insert them.
                try { await tx.RollbackAsync(); } catch { }
                _context.ChangeTracker.Clear();
                // Both the new code and the product's own barcode can be inserted as variants, so
                // a unique violation on either one can be mapped to a specific message.
                var probe = new List<string?> { (barcode ?? string.Empty).Trim() };
                if (!string.IsNullOrWhiteSpace(ownBarcode)) probe.Add(ownBarcode.Trim());
                return (false, BarcodeUniqueMessageOrNull(ex, probe) ?? "خطأ: " + ex.Message);
            }
        }

        /// <summary>
        /// Stages changes only and never saves; the caller's SaveChangesAsync persists them.
        /// Returns true when a plain product was turned into a group.
        /// </summary>
        private async Task<bool> AttachVariantCoreAsync(Product product, string code, string? cleanName)
        {
            // Dead holders are freed for both codes that may be inserted here: the new one and the
            // product's own.
            await FreeDeadVariantHoldersAsync(new[] { code, product.Barcode ?? string.Empty });

            var promoted = false;
            if (!product.IsGrouped)
            {
                product.IsGrouped = true;
                // A blank GroupName falls back to the product name; an existing GroupName is kept.
                if (string.IsNullOrWhiteSpace(product.GroupName)) product.GroupName = product.Name;
                promoted = true;
            }

            // باركوده الأصلي يصير تنويعاً أيضاً
            var own = (product.Barcode ?? string.Empty).Trim();
            // The own barcode becomes a variant only if it is non-empty, not dead, different from
            // the new code and not already a variant. Example: a plain product with barcode "A"
            // gains "B", which gives variants A (unnamed) and B. Adding "A" to the same plain
            // product inserts only one row, because own equals code.
            if (own.Length > 0 && RejectDeadBarcode(own) == null && own != code
                && !await _context.ProductVariants.AsNoTracking()
                     .AnyAsync(v => v.ProductId == product.Id && v.Barcode == own))
                _context.ProductVariants.Add(new ProductVariant
                {
                    ProductId = product.Id, Barcode = own, VariantName = null, SoldQuantity = 0
                });

            // The requested variant is always staged, starting with SoldQuantity 0.
            _context.ProductVariants.Add(new ProductVariant
            {
                ProductId = product.Id, Barcode = code, VariantName = cleanName, SoldQuantity = 0
            });
            return promoted;
        }

        /// <summary>
        /// Read-only classification with no transaction. The order is: empty gives Free, then Dead,
        /// then Here, then a live owner, then Packaging, and Free otherwise.
        /// </summary>
        public async Task<BarcodeOwnerInfo> InspectBarcodeAsync(string barcode, int excludeProductId)
        {
            var code = (barcode ?? string.Empty).Trim();
            var info = new BarcodeOwnerInfo { Barcode = code, Kind = BarcodeOwnerKind.Free };
            if (code.Length == 0) return info;

            if (RejectDeadBarcode(code) != null) { info.Kind = BarcodeOwnerKind.Dead; return info; }

            // كان هذا المنتجُ يمتلكه فلا يُعدّ «قفزاً» أصلاً
            if (excludeProductId > 0)
            {
                // Runs only for a positive excludeProductId, so an unsaved product never gets
                // Here. A match on either a variant or the active product's base barcode counts.
                var hereVariant = await _context.ProductVariants.AsNoTracking()
                    .FirstOrDefaultAsync(v => v.ProductId == excludeProductId && v.Barcode == code);
                var here = await _context.Products.AsNoTracking()
                    .FirstOrDefaultAsync(p => p.Id == excludeProductId && p.Barcode == code && p.IsActive);
                if (hereVariant != null || here != null)
                {
                    info.Kind = BarcodeOwnerKind.Here;
                    info.ProductId = excludeProductId;
                    info.VariantName = hereVariant?.VariantName;
                    return info;
                }
            }

            // When another live owner holds the code, WouldBeEmptied chooses Standalone over OtherGroup.
            // SourceVariantCount adds the hijacked barcode to the owner's others, so two others
            // gives 3.
            var hijack = await FindLiveBarcodeOwnerAsync(code, excludeProductId);
            if (hijack != null)
            {
                info.Kind = hijack.WouldBeEmptied ? BarcodeOwnerKind.Standalone : BarcodeOwnerKind.OtherGroup;
                info.ProductId = hijack.ProductId;
                info.ProductName = hijack.Name;
                info.VariantName = hijack.VariantName;
                info.Quantity = hijack.Quantity;
                info.SalePrice = hijack.SalePrice;
                info.SourceVariantCount = hijack.Others.Count + 1;
                return info;
            }

            // Packaging is reported only when no live product or variant owns the code.
            if (await PackagingBarcodeExistsAsync(code))
                info.Kind = BarcodeOwnerKind.Packaging;
            return info;
        }

        /// <summary>
        /// The transaction is opened only after the cheap validation and may therefore stay null.
        /// finally disposes it only when it exists.
        /// </summary>
        public async Task<(bool Success, string Message)> UpdateVariantBarcodeAsync(int variantId, string newBarcode)
        {
            var code = (newBarcode ?? string.Empty).Trim();
            Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? tx = null;
            try
            {
                if (code.Length == 0) return (false, "الباركود مطلوب");
                if (RejectDeadBarcode(code) is { } dead) return (false, dead);
                tx = await _context.Database.BeginTransactionAsync();

                var variant = await _context.ProductVariants.FirstOrDefaultAsync(v => v.Id == variantId);
                if (variant == null) return (false, "التنويع غير موجود");
                // An ordinal match returns success without touching anything. The open transaction
                // is just disposed, which leaves nothing written.
                if (string.Equals(variant.Barcode, code, StringComparison.Ordinal))
                    return (true, "بلا تغيير");

                var product = await _context.Products.FirstOrDefaultAsync(p => p.Id == variant.ProductId && p.IsActive);
                if (product == null) return (false, "المنتج غير موجود");

                // الفحص الشامل
                if (await BarcodeTakenElsewhereAsync(code, variant.ProductId, variantId) is { } taken)
                    return (false, taken);

                // The same-product check has already excluded this variant's own row through
                // variantId, so keeping the same barcode on a sibling is still refused.
                await FreeDeadVariantHoldersAsync(new[] { code });

                // تغيير باركود التنويع الأساسي هو تغيير باركود المنتج أيضاً
                var isOwn = string.Equals(product.Barcode, variant.Barcode, StringComparison.Ordinal);
                // isOwn compares against the variant's old barcode, so it must be computed before
                // the assignment below. When it is true, the product-level holders of the new code
                // are freed as well.
                if (isOwn) await FreeDeadProductBarcodeAsync(code, product.Id);
                var old = variant.Barcode;
                variant.Barcode = code;
                if (isOwn) product.Barcode = code;
                // The variant and, when isOwn, the product barcode are saved in one
                // SaveChangesAsync so they never disagree.
                await _context.SaveChangesAsync();
                await tx.CommitAsync();

                AuditService.Log("GroupedProductUpdate", nameof(ProductVariant), variant.ProductId, null,
                    new { VariantId = variantId, OldBarcode = old, NewBarcode = code, isOwn });
                return (true, isOwn ? "تغيّر الباركود الأساسي للمنتج" : "تغيّر الباركود");
            }
            catch (Exception ex)
            {
                // Handles a null tx, since an exception can occur before the transaction is
                // opened.
                await RollbackQuietlyAsync(tx);
                _context.ChangeTracker.Clear();
                return (false, BarcodeUniqueMessageOrNull(ex, new[] { code }) ?? "خطأ: " + ex.Message);
            }
            finally { tx?.Dispose(); }
        }

        /// <summary>
        /// الباركود الأساسي للمنتج كله — لا للتنويع.
        /// </summary>
        public async Task<(bool Success, string Message)> UpdateProductBarcodeAsync(int productId, string newBarcode)
        {
            // Changes the base barcode and the variant that mirrors it, inside one transaction.
            var code = (newBarcode ?? string.Empty).Trim();
            Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? tx = null;
            try
            {
                if (code.Length == 0) return (false, "الباركود مطلوب");
                if (RejectDeadBarcode(code) is { } dead) return (false, dead);
                tx = await _context.Database.BeginTransactionAsync();

                var product = await _context.Products.FirstOrDefaultAsync(p => p.Id == productId && p.IsActive);
                if (product == null) return (false, "المنتج غير موجود");
                // Ordinal equality means nothing changes, and the uncommitted transaction is
                // discarded on dispose.
                if (string.Equals(product.Barcode, code, StringComparison.Ordinal)) return (true, "بلا تغيير");

                if (await BarcodeTakenElsewhereAsync(code, productId, null) is { } taken)
                    return (false, taken);
                // The new code will appear both as the product barcode and as a variant barcode,
                // so dead holders of both kinds are freed.
                await FreeDeadProductBarcodeAsync(code, productId);
                await FreeDeadVariantHoldersAsync(new[] { code });

                var old = product.Barcode;
                // The variant query below still finds the old value because it reads the database,
                // not the in-memory product. Example: product "A" with variant "A" becomes "C" in
                // both places; a plain product with no such variant changes only the product row.
                product.Barcode = code;
                // التنويع الأساسي تنويعٌ كأيّ آخر
                var ownVariant = await _context.ProductVariants
                    .FirstOrDefaultAsync(v => v.ProductId == productId && v.Barcode == old);
                if (ownVariant != null) ownVariant.Barcode = code;
                await _context.SaveChangesAsync();
                await tx.CommitAsync();

                AuditService.Log("GroupedProductUpdate", nameof(Product), productId, null,
                    new { Product = productId, OldBarcode = old, NewBarcode = code });
                return (true, "تغيّر الباركود الأساسي");
            }
            catch (Exception ex)
            {
                await RollbackQuietlyAsync(tx);
                _context.ChangeTracker.Clear();
                return (false, BarcodeUniqueMessageOrNull(ex, new[] { code }) ?? "خطأ: " + ex.Message);
            }
            finally { tx?.Dispose(); }
        }

        /// <summary>
        /// Deletes one variant with a single SaveChangesAsync and no explicit transaction. The
        /// product is read untracked and without an IsActive filter.
        /// </summary>
        public async Task<(bool Success, string Message)> DeleteVariantAsync(int variantId)
        {
            try
            {
                var variant = await _context.ProductVariants.FirstOrDefaultAsync(v => v.Id == variantId);
                if (variant == null) return (false, "التنويع غير موجود");
                var product = await _context.Products.AsNoTracking()
                    .FirstOrDefaultAsync(p => p.Id == variant.ProductId);
                if (product == null) return (false, "المنتج غير موجود");

                // الباركود الأساسي لا يُحذف من هنا أبداً
                if (string.Equals(product.Barcode, variant.Barcode, StringComparison.Ordinal))
                    return (false, $"هذا هو الباركود الأساسي للمنتج — لا يُحذف.{Environment.NewLine}لتغييره عدّله في مكانه، ولإزالة المنتج كلّه استعمل حذف المنتج.");

                // The barcode is captured before removal so the audit entry can record it.
                var gone = variant.Barcode;
                _context.ProductVariants.Remove(variant);
                await _context.SaveChangesAsync();
                AuditService.Log("ProductVariantsDelete", nameof(ProductVariant), variant.ProductId, null,
                    new { VariantId = variantId, gone, Product = variant.ProductId });
                return (true, "حُذف النوع");
            }
            catch (Exception ex)
            {
                // Errors are reported only as raw exception text.
                return (false, "خطأ: " + ex.Message);
            }
        }

        public async Task<List<ProductVariant>> GetProductVariantsAsync(int productId)
        {
            // Returns untracked rows ordered by Id, or an empty list when the product has none.
            return await _context.ProductVariants
                .AsNoTracking()
                .Where(v => v.ProductId == productId)
                .OrderBy(v => v.Id)
                .ToListAsync();
        }

        public async Task<(bool Success, string Message, int ProductId)> SaveGroupedProductAsync(
            Product product, List<ProductVariant> variants,
            IReadOnlyCollection<string>? authorizedMoves = null)
        {
            // This method will use the single _context for transactions
            using var transaction = await _context.Database.BeginTransactionAsync();
            

            try
            {
                // The transaction is already open; returning early disposes it without writing
                // anything.
                if (variants == null || variants.Count == 0)
                    return (false, "يجب إضافة باركود واحد على الأقل للمجموعة", 0);

                // Validate unique barcodes within the group itself
                var duplicateBarcodes = variants
                    .GroupBy(v => v.Barcode)
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key)
                    .ToList();

                // Duplicates are compared on the untrimmed values. Example: ["A","B","A"] reports
                // "A".
                if (duplicateBarcodes.Any())
                    return (false, $"الباركودات التالية مكررة: {string.Join(", ", duplicateBarcodes)}", 0);

                // The dead-format check trims each barcode, unlike the duplicate check above.
                if (variants.Any(v => RejectDeadBarcode((v.Barcode ?? string.Empty).Trim()) != null))
                    return (false, "أحد الباركودات صيغةُ صنفٍ محذوف — لا يُستعمل. اكتب الباركود الأصلي.", 0);

                // Captured before the loop so every barcode's dead holders can be freed later in a
                // single call.
                var variantBarcodes = variants.Select(v => v.Barcode).ToList();

                var releases = new List<BarcodeRelease>();
                foreach (var variant in variants)
                {
                    // A barcode listed in authorizedMoves is passed as an allowed move. Owner id 0
                    // is used because the new product has no Id yet.
                    var moved = authorizedMoves != null && authorizedMoves.Contains(variant.Barcode);
                    var release = await ReleaseFromLiveOwnersAsync(variant.Barcode, 0, authorizedMove: moved);
                    if (!release.Success)
                    {
                        // A failed release may already have staged changes to other owners, so the
                        // tracker is cleared before returning.
                        _context.ChangeTracker.Clear();
                        return (false, release.Message, 0);
                    }
                    // Only releases that actually took something are kept for quantity, shortage
                    // and logging.
                    if (release.Any) releases.Add(release);

                    if (await _context.ProductPackagings.AsNoTracking()
                            .AnyAsync(p => p.Barcode == variant.Barcode && p.Product.IsActive))
                    {
                        _context.ChangeTracker.Clear();
                        return (false, $"الباركود {variant.Barcode} مستخدم كباركود تعبئة", 0);
                    }
                }

                // Quantity moved from previous owners is added to the new product. Example: 5 on
                // the form plus releases of 3 and 2 gives 10.
                var releasedQuantity = releases.Sum(r => r.MovedQuantity);
                // ToList takes the snapshot now, so the audit records the absorbed owners as they
                // were before the saves below.
                var frozen = releases
                    .SelectMany(r => r.Absorbed)
                    .Select(a => new { a.Id, a.Name, a.Barcode, a.Quantity })
                    .ToList();
                await DeadBarcodeHolders.FreeAsync(_context, variantBarcodes);

                product.IsGrouped = true;
                // الاسم الجديد يصير اسم المجموعة الجديدة
                product.GroupName = product.Name;
                // The first variant's barcode becomes the base barcode, which DeleteVariantAsync
                // will then refuse to delete.
                product.Barcode = variants.First().Barcode;
                product.Quantity = product.Quantity + releasedQuantity;
                product.CreatedAt = DateTime.Now;
                product.UpdatedAt = DateTime.Now;
                product.IsActive = true;

                _context.Products.Add(product);
                // The first save generates product.Id, which the variant rows need as their
                // ProductId.
                await _context.SaveChangesAsync();

                foreach (var variant in variants)
                {
                    // Resetting Id to 0 makes EF insert new rows even if the caller's objects
                    // carried ids.
                    variant.Id = 0;
                    variant.ProductId = product.Id;
                    variant.SoldQuantity = 0;
                    _context.ProductVariants.Add(variant);
                }
                await _context.SaveChangesAsync();

                // Runs with the new Id before commit, so it shares the transaction with the
                // inserts.
                await CarryShortageStateAsync(releases, product.Id);

                await transaction.CommitAsync();

                // Release logging and the piece packaging run after commit, outside the
                // transaction.
                foreach (var r in releases) LogRelease(r, product.Id);

                await EnsurePiecePackagingAsync(product.Id, product.SalePrice);

                AuditService.Log("GroupedProductCreate", nameof(Product), product.Id, product.Name,
                    new
                    {
                        variantsCount = variants.Count,
                        variantBarcodes = variants.Select(v => v.Barcode).ToList(),
                        releasedOwners = frozen,
                        releasedQuantity,
                        totalQuantity = product.Quantity
                    });

                // تنبيه واتساب عند إنشاء المجموعة (لا يعطّل الحفظ)
                try
                {
                    // Notification errors are swallowed, so the save still reports success.
                    var u = App.CurrentUser?.Username ?? "المدير الافتراضي";
                    WhatsAppService.Instance.NotifyProductAdd(product, u, actorOverride: null);
                }
                catch { }
                return (true, "تم حفظ المنتج المجمع بنجاح", product.Id);
            }
            catch (Exception ex)
            {
                // Rolling back undoes the releases and inserts together, and clearing the tracker
                // drops the staged entities.
                try { await transaction.RollbackAsync(); } catch { }
                _context.ChangeTracker.Clear();
                product.Id = 0; // الصنف المرفوض لا يُعاد حفظه بمعرّفه القديم
                return (false, BarcodeUniqueMessageOrNull(ex, variants?.Select(v => v.Barcode)) ?? "خطأ: " + ex.Message, 0);
            }
        }
    }
}
