/*
 * The product card's plain writes and reads: saving a card field by field (refusing fields that
 * changed under the user), bulk category, minimum and reminder settings, removing a product
 * (its barcode retired so the real value can be reused), the quick menu, variants' small writes,
 * and a product's packagings (read per audience, saved as a whole list, looked up by barcode).
 * Bulk writes load the rows they change, save once, then notify and audit the batch.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services
{
    public partial class ProductService : IProductService
    {
        /// <summary>Whole-card save of the form's fields (the count included).</summary>
        public async Task<(bool success, string message)> UpdateProductAsync(Product product)
        {
            // Every field in AllFields is requested and Seen is left unset, so no conflict check
            // runs and the form's values are written over current ones.
            var result = await UpdateProductFieldsAsync(new ProductEdit
            {
                ProductId = product.Id,
                Fields = ProductEditRule.AllFields.Aggregate(ProductField.None, (a, f) => a | f),
                Values = product,
            });
            return (result.Success, result.Message);
        }

        /// <summary>
        /// Writes only the requested fields. With a seen row, a field that changed since the card
        /// opened (and differs from what was typed) is refused unless forced.
        /// </summary>
        public async Task<ProductEditResult> UpdateProductFieldsAsync(ProductEdit edit)
        {
            try
            {
                // Only active products are edited; a missing or deleted one is reported as
                // possibly removed from another device.
                var product = await _context.Products.FirstOrDefaultAsync(p => p.Id == edit.ProductId && p.IsActive);
                if (product == null)
                    return new ProductEditResult { Message = "الصنف غير موجود — ربما حُذف من جهازٍ آخر" };

                var fields = edit.Fields;
                if (edit.Seen != null)
                {
                    // Forced fields are removed from the mask before checking, so a forced field
                    // is written even when it changed meanwhile.
                    var conflicts = ProductEditRule.Conflicts(fields & ~edit.Force, edit.Seen, product, edit.Values);
                    if (conflicts.Count > 0)
                        return new ProductEditResult
                        {
                            Message = ProductEditRule.ConflictQuestion(product.Name, conflicts),
                            Conflicts = await EnrichForeignKeyNamesAsync(edit.Seen, product, edit.Values, conflicts),
                        };
                }

                // The barcode is checked only when requested: it must not be empty, and a new code
                // must not be held elsewhere.
                if ((fields & ProductField.Barcode) != 0)
                {
                    var code = (edit.Values.Barcode ?? string.Empty).Trim();
                    if (code.Length == 0) return new ProductEditResult { Message = "الباركود مطلوب" };
                    if (!SameCode(code, product.Barcode))
                    {
                        var taken = await BarcodeTakenElsewhereAsync(code, product.Id, null);
                        if (taken != null) return new ProductEditResult { Message = taken };
                    }
                    // The trimmed code is written back into Values so Differing and Copy compare
                    // and store the trimmed form.
                    edit.Values.Barcode = code;
                }

                // The before-snapshot is taken ahead of Copy and feeds the result and the edit
                // notice.
                var before = ProductEditRule.Snapshot(product);
                // Differing narrows the mask to fields whose typed value differs from the stored
                // one, so unchanged fields are neither written nor audited.
                var written = ProductEditRule.Differing(edit.Values, product, fields);
                ProductEditRule.Copy(written, edit.Values, product);
                var stamp = DateTime.Now;
                // UpdatedAt moves only when a field actually changed.
                if (written != ProductField.None) product.UpdatedAt = stamp;
                decimal? oldPackPrice = null;
                if (edit.PackSale != null)
                {
                    var units = edit.PackSale.Units;
                    // The old pack price is read before ApplyPackSaleAsync changes it. When no
                    // pack of that factor exists, the piece falls back to the product's sale price
                    // and any other factor to 0.
                    oldPackPrice = await _context.ProductPackagings.AsNoTracking()
                        .Where(p => p.ProductId == product.Id && p.UnitsCount == units)
                        .Select(p => (decimal?)p.SalePrice).FirstOrDefaultAsync() ?? (units <= 1 ? product.SalePrice : 0m);
                    // The product takes the fixed-price flag returned here, and for a factor of 1
                    // or less also the returned piece price.
                    var (_, fixedNow, pieceSale) = await ApplyPackSaleAsync(product.Id, edit.PackSale, stamp);
                    product.IsFixedPrice = fixedNow;
                    if (units <= 1) product.SalePrice = pieceSale;
                    product.UpdatedAt = stamp;
                }
                await _context.SaveChangesAsync();
                if (edit.PackSale != null)
                    AfterPackSaleWritten(product, edit.PackSale, oldPackPrice ?? 0m, edit.Actor);

                // Audit and notice run only for real field changes, and their failures are
                // swallowed after the save has succeeded.
                if (written != ProductField.None)
                {
                    try
                    {
                        AuditService.Log("ProductEdit", "Product", product.Id, product.Name,
                            new { Fields = written.ToString(), Actor = edit.Actor });
                        WhatsAppService.Instance.NotifyProductEdit(before, ProductEditRule.Snapshot(product),
                            edit.Actor ?? App.CurrentUser?.Username ?? "المدير الافتراضي", null);
                    }
                    catch { }
                }
                return new ProductEditResult
                {
                    Success = true, Message = "تم حفظ الصنف", Written = written,
                    Before = before, After = ProductEditRule.Snapshot(product),
                };
            }
            catch (Exception ex)
            {
                // The tracker is cleared so a failed edit's staged values are not written by a
                // later save.
                _context.ChangeTracker.Clear();
                var unique = BarcodeUniqueMessageOrNull(ex, new[] { edit.Values.Barcode });
                if (unique != null) return new ProductEditResult { Message = unique };
                // A connection failure gets its own message telling the user nothing was saved.
                if (DocumentNumberRule.IsConnectionError(DocumentNumberRule.ErrorText(ex)))
                    return new ProductEditResult { Message = "تعذّر الوصول إلى قاعدة البيانات — لم يُحفظ الصنف. تحقّق من الاتصال ثم أعد المحاولة." };
                return new ProductEditResult { Message = "لم يُحفظ الصنف: " + ex.Message };
            }
        }

        public async Task<(int affected, string message)> SetCategoryAsync(IReadOnlyCollection<int> productIds, int? categoryId)
        {
            // A null or empty id list does nothing and reports zero.
            if (productIds == null || productIds.Count == 0) return (0, "لم يُحدَّد صنف");
            try
            {
                var ids = productIds.Distinct().ToList();
                // Duplicate ids collapse, and products already in the category are skipped. With
                // EF's C# null semantics, a null category skips products already without one.
                var rows = await _context.Products.Where(p => ids.Contains(p.Id) && p.IsActive && p.CategoryId != categoryId).ToListAsync();
                // Copies are taken before the change so the notice gets the before-state.
                var changed = rows.Select(Clone).ToList();
                var stamp = DateTime.Now;
                foreach (var p in rows) { p.CategoryId = categoryId; p.UpdatedAt = stamp; }
                await _context.SaveChangesAsync();
                // The before-copies go to NotifyBulk with the same assignment and stamp.
                NotifyBulk(changed, p => p.CategoryId = categoryId, stamp);
                AuditBulk("تغيير الفئة", rows.Count, new { CategoryId = categoryId });
                return (rows.Count, $"نُقل {rows.Count} صنفاً إلى الفئة");
            }
            catch (Exception ex)
            {
                _context.ChangeTracker.Clear();
                // -1 marks a failure, distinct from 0 affected.
                return (-1, "تعذّر تغيير الفئة: " + ex.Message);
            }
        }

        public async Task<(int affected, string message)> SetMinimumQuantityForAllAsync(double? minimumQuantity)
        {
            try
            {
                // Only active products whose minimum differs are loaded, so the count reports real
                // changes.
                var rows = await _context.Products.Where(p => p.IsActive && p.MinimumQuantity != minimumQuantity).ToListAsync();
                var changed = rows.Select(Clone).ToList();
                var stamp = DateTime.Now;
                foreach (var p in rows) { p.MinimumQuantity = minimumQuantity; p.UpdatedAt = stamp; }
                await _context.SaveChangesAsync();
                NotifyBulk(changed, p => p.MinimumQuantity = minimumQuantity, stamp);
                AuditBulk("الحد الأدنى لكل الأصناف", rows.Count, new { MinimumQuantity = minimumQuantity });
                return (rows.Count, $"تم تحديث الحد الأدنى لـ {rows.Count} صنفاً");
            }
            catch (Exception ex)
            {
                _context.ChangeTracker.Clear();
                return (-1, "تعذّر تحديث الحد الأدنى: " + ex.Message);
            }
        }

        /// <summary>Minimum in boxes: each product with a pack gets the boxes times its largest
        /// pack's pieces; a product without packs gets the number in pieces.</summary>
        public async Task<(int affected, string message)> SetMinimumBoxesForAllAsync(double boxes)
        {
            try
            {
                // Largest pack factors are read once; products without packs are absent from the
                // map.
                var largest = await GetLargestPackagingUnitsAsync();
                var ids = await _context.Products.AsNoTracking().Where(p => p.IsActive).Select(p => p.Id).ToListAsync();
                var stamp = DateTime.Now;
                var changed = new List<Product>();
                var minimumOf = new Dictionary<int, double>();
                // Products are loaded and saved in batches of MinimumBoxesIdBatch ids, with one
                // save per batch.
                foreach (var batch in ids.Chunk(MinimumBoxesIdBatch))
                {
                    var rows = await _context.Products.Where(p => batch.Contains(p.Id)).ToListAsync();
                    foreach (var p in rows)
                    {
                        // For example, 2 boxes with a largest pack of 24 gives 48; a product
                        // without packs, or with a largest factor of 1, gets 2.
                        var minimum = boxes * (largest.TryGetValue(p.Id, out var units) && units > 1 ? units : 1);
                        // Products already at that minimum are skipped and not counted.
                        if (p.MinimumQuantity == minimum) continue;
                        changed.Add(Clone(p));
                        minimumOf[p.Id] = minimum;
                        p.MinimumQuantity = minimum;
                        p.UpdatedAt = stamp;
                    }
                    await _context.SaveChangesAsync();
                }
                // The per-product minimums are looked up by id, since each product gets its own
                // value.
                NotifyBulk(changed, p => p.MinimumQuantity = minimumOf[p.Id], stamp);
                AuditBulk("الحد الأدنى بالصناديق لكل الأصناف", changed.Count, new { Boxes = boxes });
                return (changed.Count, $"تم تحديث الحد الأدنى لـ {changed.Count} صنفاً");
            }
            catch (Exception ex)
            {
                _context.ChangeTracker.Clear();
                return (-1, "تعذّر تحديث الحد الأدنى: " + ex.Message);
            }
        }

        public async Task<(int affected, string message)> SetExpiryReminderDaysForAllAsync(int? days)
        {
            try
            {
                // Null days is a valid setting and is matched with the same null-aware comparison.
                var rows = await _context.Products.Where(p => p.IsActive && p.ExpiryReminderDays != days).ToListAsync();
                var changed = rows.Select(Clone).ToList();
                var stamp = DateTime.Now;
                foreach (var p in rows) { p.ExpiryReminderDays = days; p.UpdatedAt = stamp; }
                await _context.SaveChangesAsync();
                NotifyBulk(changed, p => p.ExpiryReminderDays = days, stamp);
                AuditBulk("تذكير الصلاحية لكل الأصناف", rows.Count, new { Days = days });
                return (rows.Count, $"تم تحديث تذكير الصلاحية لـ {rows.Count} صنفاً");
            }
            catch (Exception ex)
            {
                _context.ChangeTracker.Clear();
                return (-1, "تعذّر تحديث تذكير الصلاحية: " + ex.Message);
            }
        }

        /// <summary>Frees the margin lock of the products' packs; returns how many packs.</summary>
        public async Task<int> UnlockProfitMarginAsync(IReadOnlyCollection<int> productIds)
        {
            if (productIds == null || productIds.Count == 0) return 0;
            var ids = productIds.Distinct().ToList();
            // Only packs that carry a lock or a locked margin are updated; the count is of packs,
            // not products.
            var n = await _context.ProductPackagings
                .Where(k => ids.Contains(k.ProductId) && (k.PriceLocked || k.LockedMargin != null))
                .ExecuteUpdateAsync(s => s.SetProperty(k => k.PriceLocked, false).SetProperty(k => k.LockedMargin, (decimal?)null));
            AuditBulk("فك قفل هامش الربح", n, new { Products = ids.Count });
            return n;
        }

        /// <summary>Removes a product: it stops being active and its barcode is retired so the real
        /// code can be given to another product; its sales history stays.</summary>
        public async Task<(bool success, string message)> DeleteProductAsync(int productId)
        {
            try
            {
                // Only an active product can be removed; an inactive or missing one is reported as
                // not found.
                var product = await _context.Products.FirstOrDefaultAsync(p => p.Id == productId && p.IsActive);
                if (product == null) return (false, "المنتج غير موجود");
                var original = product.Barcode;
                var stamp = DateTime.Now;
                product.IsActive = false;
                // The product also leaves the quick menu.
                product.IsQuick = false;
                product.DeletedAt = stamp;
                product.UpdatedAt = stamp;
                // The retired barcode replaces the real one so the real code is free; the audit
                // below records the original.
                product.Barcode = DeadBarcode.ForDeletedProduct(product.Id, original);
                await _context.SaveChangesAsync();
                try { AuditService.Log("ProductDelete", "Product", product.Id, product.Name, new { Barcode = original }); } catch { }
                return (true, $"تم حذف المنتج «{product.Name}»");
            }
            catch (Exception ex)
            {
                _context.ChangeTracker.Clear();
                return (false, "خطأ: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // Quick menu
        // ------------------------------------------------------------------

        /// <summary>Units sold per barcode over the last days, for ordering the quick menu.</summary>
        public async Task<Dictionary<string, double>> GetQuickMenuSalesRankAsync(int days = 14)
        {
            // For example, days 14 starts 13 days before today, so today is included; a days value
            // below 1 counts as 1, today only.
            var from = DateTime.Today.AddDays(-Math.Max(1, days) + 1);
            // Sale lines without a barcode are left out.
            var rows = await _context.SaleItems.AsNoTracking()
                .Where(i => i.Sale!.SaleDate >= from && i.ProductBarcode != null && i.ProductBarcode != "")
                .Select(i => new { i.ProductBarcode, i.Quantity, i.PackagingUnits })
                .ToListAsync();
            return rows.GroupBy(r => r.ProductBarcode)
                .ToDictionary(g => g.Key, g => g.Sum(r => r.Quantity * Math.Max(1, r.PackagingUnits)));
        }

        /// <summary>Numbers the quick menu in the given order (1, 2, …).</summary>
        public async Task<(bool success, string message)> SaveQuickMenuOrderAsync(IReadOnlyList<string> orderedBarcodes)
        {
            try
            {
                var codes = (orderedBarcodes ?? Array.Empty<string>()).ToList();
                // Only active products whose barcode is exactly in the list are numbered; others
                // keep their RowNumber.
                var rows = await _context.Products.Where(p => p.IsActive && codes.Contains(p.Barcode)).ToListAsync();
                // Numbering follows list position from 1; a repeated barcode takes its first
                // position.
                foreach (var p in rows) p.RowNumber = codes.IndexOf(p.Barcode) + 1;
                await _context.SaveChangesAsync();
                return (true, "تم حفظ ترتيب القائمة السريعة");
            }
            catch (Exception ex)
            {
                _context.ChangeTracker.Clear();
                return (false, "تعذّر حفظ الترتيب: " + ex.Message);
            }
        }

        public async Task<(bool success, string message)> UpdateProductQuickMenuStatusAsync(string barcode, bool isQuick)
        {
            // A missing product yields the default id 0, which the check below treats as not
            // found.
            var id = await _context.Products.AsNoTracking().Where(p => p.Barcode == barcode && p.IsActive)
                .Select(p => p.Id).FirstOrDefaultAsync();
            return id > 0 ? await UpdateProductQuickMenuStatusAsync(id, isQuick) : (false, "المنتج غير موجود");
        }

        public async Task<(bool success, string message)> UpdateProductQuickMenuStatusAsync(int productId, bool isQuick)
        {
            // The flag is set directly in the database; zero rows changed means no active product
            // with that id.
            var n = await _context.Products.Where(p => p.Id == productId && p.IsActive)
                .ExecuteUpdateAsync(s => s.SetProperty(p => p.IsQuick, isQuick));
            return n == 0
                ? (false, "المنتج غير موجود")
                : (true, isQuick ? "أُضيف الصنف إلى القائمة السريعة" : "أُزيل الصنف من القائمة السريعة");
        }

        public async Task<(bool success, string message)> UpdateQuickMenuCustomizationAsync(string barcode, string color, int order)
        {
            // Color and order are written together, to every active product with that exact
            // barcode.
            var n = await _context.Products.Where(p => p.Barcode == barcode && p.IsActive)
                .ExecuteUpdateAsync(s => s.SetProperty(p => p.QuickMenuColor, color).SetProperty(p => p.RowNumber, order));
            return n == 0 ? (false, "المنتج غير موجود") : (true, "تم حفظ تخصيص الصنف");
        }

        // ------------------------------------------------------------------
        // Variants
        // ------------------------------------------------------------------

        public Task<bool> VariantBarcodeExistsAsync(string barcode, int? excludeVariantId = null)
        {
            // The check is on the trimmed code; excludeVariantId lets a variant be checked against
            // all others.
            var code = (barcode ?? string.Empty).Trim();
            return _context.ProductVariants.AsNoTracking()
                .AnyAsync(v => v.Barcode == code && (excludeVariantId == null || v.Id != excludeVariantId.Value));
        }

        public async Task UpdateVariantSoldQuantityAsync(int variantId, int quantity)
        {
            // The increment runs in SQL without a read; a negative quantity lowers the count.
            await _context.ProductVariants.Where(v => v.Id == variantId)
                .ExecuteUpdateAsync(s => s.SetProperty(v => v.SoldQuantity, v => v.SoldQuantity + quantity));
        }

        public async Task<(bool success, string message)> DeleteAllVariantsAsync(int productId)
        {
            try
            {
                // n is the number of variants deleted, and zero gets its own message.
                var n = await _context.ProductVariants.Where(v => v.ProductId == productId).ExecuteDeleteAsync();
                return (true, n == 0 ? "لا خيارات لهذا الصنف" : $"حُذف {n} خياراً");
            }
            catch (Exception ex)
            {
                return (false, "تعذّر حذف الخيارات: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // Packagings
        // ------------------------------------------------------------------

        private static IQueryable<ProductPackaging> ForAudience(IQueryable<ProductPackaging> q, PackagingAudience audience) => audience switch
        {
            PackagingAudience.Sales => q.Where(k => k.IsActive),
            PackagingAudience.Purchases => q.Where(k => k.ShowInPurchases),
            _ => q,
        };

        /// <summary>
        /// Packs are ordered by SortOrder, then factor, then id, so packs with the same SortOrder
        /// keep a stable order.
        /// </summary>
        public Task<List<ProductPackaging>> GetProductPackagingsAsync(int productId, PackagingAudience audience = PackagingAudience.Sales)
            => ForAudience(_context.ProductPackagings.AsNoTracking().Where(k => k.ProductId == productId), audience)
                .OrderBy(k => k.SortOrder).ThenBy(k => k.UnitsCount).ThenBy(k => k.Id)
                .ToListAsync();

        /// <summary>Replaces a product's packagings with the given list (matched by id), refusing
        /// a barcode another product, variant or pack already holds. With the piece price the
        /// screen loaded, a piece price changed elsewhere meanwhile refuses the save.</summary>
        public async Task<(bool success, string message)> SaveProductPackagingsAsync(int productId, List<ProductPackaging> packagings,
            decimal? loadedPiecePrice = null)
        {
            try
            {
                var product = await _context.Products.FirstOrDefaultAsync(p => p.Id == productId && p.IsActive);
                if (product == null) return (false, "الصنف غير موجود");
                // A piece price changed on another device since the window opened refuses the
                // save.
                if (loadedPiecePrice.HasValue && loadedPiecePrice.Value != product.SalePrice)
                    return (false, "تغيّر سعر القطعة لهذا الصنف من جهازٍ آخر بعد فتح النافذة — أغلقها وأعد فتحها ثم احفظ");
                var list = packagings ?? new List<ProductPackaging>();
                // Names and barcodes are trimmed on the caller's own objects, blank barcodes
                // become null, and factors below 1 are refused.
                foreach (var k in list)
                {
                    k.Name = (k.Name ?? string.Empty).Trim();
                    k.Barcode = string.IsNullOrWhiteSpace(k.Barcode) ? null : k.Barcode.Trim();
                    if (k.UnitsCount < 1) return (false, $"عدد القطع في «{k.Name}» يجب أن يكون 1 على الأقل");
                }
                var codes = list.Where(k => k.Barcode != null).Select(k => k.Barcode!).ToList();
                // Duplicate pack barcodes are found case-insensitively within the list.
                if (codes.Count != codes.Distinct(StringComparer.OrdinalIgnoreCase).Count())
                    return (false, "باركود مكرر بين التعبئات");
                foreach (var k in list.Where(k => k.Barcode != null))
                {
                    // A pack cannot reuse the product's main barcode.
                    if (SameCode(k.Barcode!, product.Barcode)) return (false, $"باركود «{k.Barcode}» هو باركود الصنف نفسه");
                    // A barcode held by another pack is refused unless this same pack of this
                    // product already holds it.
                    if (await PackagingBarcodeExistsAsync(k.Barcode!, k.Id > 0 ? k.Id : null)
                        && !await _context.ProductPackagings.AnyAsync(x => x.Id == k.Id && x.ProductId == productId && x.Barcode == k.Barcode))
                        return (false, $"باركود «{k.Barcode}» مستعمل لتعبئة أخرى");
                    // BarcodeTakenElsewhereAsync also refuses codes held by other products or
                    // variants.
                    var holder = await BarcodeTakenElsewhereAsync(k.Barcode!, productId, null);
                    if (holder != null) return (false, holder);
                }

                await using var tx = await _context.Database.BeginTransactionAsync();
                // Existing packs missing from the list by id are removed.
                var existing = await _context.ProductPackagings.Where(k => k.ProductId == productId).ToListAsync();
                var keep = list.Where(k => k.Id > 0).Select(k => k.Id).ToHashSet();
                _context.ProductPackagings.RemoveRange(existing.Where(k => !keep.Contains(k.Id)));
                var order = 0;
                foreach (var k in list)
                {
                    order++;
                    // An id with no existing row here is treated as a new pack.
                    var row = k.Id > 0 ? existing.FirstOrDefault(x => x.Id == k.Id) : null;
                    if (row == null)
                    {
                        row = new ProductPackaging { ProductId = productId };
                        _context.ProductPackagings.Add(row);
                    }
                    row.Name = k.Name;
                    row.UnitsCount = k.UnitsCount;
                    row.SalePrice = k.SalePrice;
                    row.Barcode = k.Barcode;
                    row.IsDefault = k.IsDefault;
                    row.IsActive = k.IsActive;
                    row.ShowInPurchases = k.ShowInPurchases;
                    row.IsDefaultPurchases = k.IsDefaultPurchases;
                    row.LockedMargin = k.LockedMargin;
                    row.PriceLocked = k.PriceLocked;
                    // SortOrder follows list position from 1; for example, a list of piece then
                    // carton gives 1 and 2.
                    row.SortOrder = order;
                }
                product.UpdatedAt = DateTime.Now;
                await _context.SaveChangesAsync();
                await tx.CommitAsync();
                _context.ChangeTracker.Clear();
                try { AuditService.Log("PackagingSave", "Product", productId, product.Name, new { Count = list.Count }); } catch { }
                return (true, "تم حفظ التعبئات");
            }
            catch (Exception ex)
            {
                _context.ChangeTracker.Clear();
                // A uniqueness clash is matched against the submitted pack barcodes.
                var unique = BarcodeUniqueMessageOrNull(ex, packagings?.Select(k => k.Barcode).Where(b => b != null));
                return (false, unique ?? "تعذّر حفظ التعبئات: " + ex.Message);
            }
        }

        /// <summary>The product's default purchase pack, or null.</summary>
        public Task<ProductPackaging?> GetDefaultPackagingAsync(int productId)
            => _context.ProductPackagings.AsNoTracking()
                .Where(k => k.ProductId == productId && k.IsDefaultPurchases)
                .OrderBy(k => k.SortOrder).ThenBy(k => k.Id)
                .FirstOrDefaultAsync();

        public async Task<(Product? product, ProductPackaging? packaging)> GetProductByPackagingBarcodeAsync(string barcode,
            PackagingAudience audience = PackagingAudience.Sales)
        {
            var code = (barcode ?? string.Empty).Trim();
            // An empty code finds nothing; otherwise an exact match is searched among packs
            // visible to the audience whose product is active.
            if (code.Length == 0) return (null, null);
            var pack = await ForAudience(_context.ProductPackagings.AsNoTracking(), audience)
                .Include(k => k.Product)
                .FirstOrDefaultAsync(k => k.Barcode == code && k.Product != null && k.Product.IsActive);
            return pack == null ? (null, null) : (pack.Product, pack);
        }

        public Task<bool> PackagingBarcodeExistsAsync(string barcode, int? excludePackagingId = null)
        {
            var code = (barcode ?? string.Empty).Trim();
            // excludePackagingId lets a pack's own barcode pass the check.
            return _context.ProductPackagings.AsNoTracking()
                .AnyAsync(k => k.Barcode == code && (excludePackagingId == null || k.Id != excludePackagingId.Value));
        }

        /// <summary>Pieces of each product's largest pack (products without packs are absent).</summary>
        public async Task<Dictionary<int, int>> GetLargestPackagingUnitsAsync(int? productId = null)
            => (await GetPackagingSummaryAsync(productId)).ToDictionary(kv => kv.Key, kv => kv.Value.Factor);
    }
}
