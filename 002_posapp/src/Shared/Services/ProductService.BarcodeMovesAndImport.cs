/*
 * Moving barcodes between products. A barcode held by another live product is released only when
 * the move was confirmed: if it was the holder's last barcode the holder is absorbed (retired under
 * a merged barcode, its stock and shortage entry carried to the taker); otherwise the barcode
 * alone is detached (a variant removed, or the holder's own barcode replaced by its next one).
 * On top of that sit adopting one barcode or a whole product into a group, merging a product into
 * a group, rewriting a group's variant list and turning a group back into a plain product. Every
 * move runs in one transaction; logging and notices follow the commit.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Helpers.ProductImport;

namespace pos_app.Shared.Services
{
    public partial class ProductService : IProductService
    {
        /// <summary>Frees <paramref name="code"/> from the live product holding it (other than
        /// <paramref name="ownerProductId"/>). Without <paramref name="authorizedMove"/> a held
        /// code is refused. Stages changes only.</summary>
        private async Task<BarcodeRelease> ReleaseFromLiveOwnersAsync(string code, int ownerProductId, bool authorizedMove)
        {
            // An empty release is returned when no other live product holds the code, so callers
            // can add its MovedQuantity and check Any without a special case.
            var release = new BarcodeRelease();
            // The product given as ownerProductId is excluded from the search, so a code the
            // caller already owns never counts as held elsewhere.
            var holder = await FindLiveBarcodeOwnerAsync(code, ownerProductId);
            if (holder == null) return release;
            // Without confirmation nothing is staged. The refusal names the holder through
            // DescribeBarcodeHolder, or uses a fixed fallback word when that returns null.
            if (!authorizedMove)
            {
                release.Success = false;
                release.Message = $"الباركود {code} {DescribeBarcodeHolder(code) ?? "مستعمل"} — {TakenElsewhereHint}";
                return release;
            }

            // FirstAsync is used because the holder was just found, and this tracked load is what
            // the caller's later SaveChangesAsync writes.
            var source = await _context.Products.FirstAsync(p => p.Id == holder.ProductId);
            if (holder.WouldBeEmptied)
            {
                // The holder has nothing left to sell under: it is merged into the taker.
                release.Absorbed.Add(new AbsorbedOwner(source.Id, source.Name, code, source.Quantity));
                // ExecuteDeleteAsync runs at once against the database inside the caller's
                // transaction, while the product edits below stay tracked until the caller saves.
                await _context.ProductVariants.Where(v => v.ProductId == source.Id).ExecuteDeleteAsync();
                // The merged-form barcode replaces the real one, so the original code is no longer
                // held by this retired row and the taker can attach it.
                source.Barcode = DeadBarcode.ForMergedProduct(source.Id, source.Barcode);
                source.IsActive = false;
                source.IsQuick = false;
                source.Quantity = 0;
                source.DeletedAt = DateTime.Now;
                source.UpdatedAt = DateTime.Now;
                return release;
            }

            // Only this code leaves the holder.
            await _context.ProductVariants.Where(v => v.ProductId == source.Id && v.Barcode == code).ExecuteDeleteAsync();
            // The holder keeps its main barcode unless that is the code leaving. For example, main
            // A with variants A and B, moving A: B is promoted, and the record holds A, B and an
            // Others count of 1.
            var promoted = source.Barcode;
            if (SameCode(source.Barcode, code))
            {
                promoted = holder.Others.First();
                source.Barcode = promoted;
            }
            source.UpdatedAt = DateTime.Now;
            // Others.Count is taken from the owner lookup, before this removal is saved.
            release.Detached.Add(new DetachedBarcode(source.Id, source.Name, code, promoted, holder.Others.Count));
            return release;
        }

        /// <summary>Shortage entries of absorbed products follow their stock to the taker.</summary>
        private async Task CarryShortageStateAsync(IEnumerable<BarcodeRelease> releases, int targetProductId)
        {
            // Absorbed ids are gathered from every release at once, so several absorbed products
            // in one move are handled in a single pass.
            var absorbed = releases.SelectMany(r => r.Absorbed).Select(a => a.Id).ToList();
            if (absorbed.Count == 0) return;
            // Only entries not yet purchased move; purchased ones stay with the retired product as
            // history.
            var open = await _context.CustomShortages.Where(s => absorbed.Contains(s.ProductId) && !s.IsPurchased).ToListAsync();
            if (open.Count == 0) return;
            // The target ends with at most one open shortage entry. If it already has one, every
            // carried entry is dropped.
            var targetHas = await _context.CustomShortages.AnyAsync(s => s.ProductId == targetProductId && !s.IsPurchased);
            if (targetHas) _context.CustomShortages.RemoveRange(open);
            else
            {
                // Otherwise the first open entry is re-pointed at the target and the rest are
                // removed. For example, two absorbed products with open entries and a target
                // without one leave one entry, now on the target.
                open[0].ProductId = targetProductId;
                _context.CustomShortages.RemoveRange(open.Skip(1));
            }
            // This saves on its own, so callers call it after their main SaveChangesAsync and
            // before committing.
            await _context.SaveChangesAsync();
        }

        /// <summary>A product that has packs gets its one-piece pack (factor 1 at the piece price).</summary>
        private async Task EnsurePiecePackagingAsync(int productId, decimal salePrice)
        {
            try
            {
                // Only the pack factors are read, untracked, since nothing here changes existing
                // packs.
                var packs = await _context.ProductPackagings.AsNoTracking().Where(k => k.ProductId == productId)
                    .Select(k => k.UnitsCount).ToListAsync();
                // A product without packs gets nothing, and a product that already has a factor-1
                // pack is left as it is.
                if (packs.Count == 0 || packs.Contains(1)) return;
                // SortOrder 0 places the piece pack ahead of packs numbered from 1, such as the
                // import's carton.
                _context.ProductPackagings.Add(new ProductPackaging
                {
                    ProductId = productId, Name = "قطعة", UnitsCount = 1, SalePrice = salePrice,
                    IsActive = true, ShowInPurchases = true, SortOrder = 0,
                });
                await _context.SaveChangesAsync();
            }
            catch (Exception)
            {
                // The piece pack is a convenience; the product itself is saved.
                _context.ChangeTracker.Clear();
            }
        }

        /// <summary>Takes one barcode from the product holding it into the target as a variant.</summary>
        public async Task<(bool success, string message)> AdoptBarcodeAsync(int targetProductId, string barcode, string variantName)
        {
            // A null barcode becomes empty and is refused by the length check.
            var code = (barcode ?? string.Empty).Trim();
            if (code.Length == 0) return (false, "الباركود مطلوب");
            // Codes in the retired (deleted or merged) form are refused before any transaction
            // starts.
            if (RejectDeadBarcode(code) is { } dead) return (false, dead);
            // The release, the new variant, the stock change and the shortage carry-over commit or
            // roll back together.
            using var tx = await _context.Database.BeginTransactionAsync();
            try
            {
                // Only an active target can adopt; an inactive or missing one ends the call, and
                // disposing the uncommitted transaction rolls it back.
                var target = await _context.Products.FirstOrDefaultAsync(p => p.Id == targetProductId && p.IsActive);
                if (target == null) return (false, "المنتج غير موجود");
                // A code already used as a pack barcode cannot become a variant.
                if (await PackagingBarcodeExistsAsync(code)) return (false, $"الباركود {code} مستخدم كباركود تعبئة");
                // Calling adopt counts as the confirmation, so a held code is always released
                // rather than refused.
                var release = await ReleaseFromLiveOwnersAsync(code, targetProductId, authorizedMove: true);
                // MovedQuantity is added to the target, so an absorbed holder's stock is not lost.
                target.Quantity += release.MovedQuantity;
                // A blank variant name is stored as null.
                var clean = string.IsNullOrWhiteSpace(variantName) ? null : variantName.Trim();
                await AttachVariantCoreAsync(target, code, clean);
                target.UpdatedAt = DateTime.Now;
                // The main changes are saved first; CarryShortageStateAsync then saves its own
                // changes within the same transaction.
                await _context.SaveChangesAsync();
                await CarryShortageStateAsync(new[] { release }, targetProductId);
                await tx.CommitAsync();
                // The tracker is cleared after commit so later calls on this context read fresh
                // rows and do not save stale entities.
                _context.ChangeTracker.Clear();
                // Logging happens only after a successful commit, so a rolled-back move is never
                // logged.
                LogRelease(release, targetProductId);
                // When the holder was absorbed, the message names the merged product; otherwise it
                // names the moved code.
                return (true, release.Absorbed.Count > 0
                    ? $"ضُمّ «{release.Absorbed[0].Name}» إلى «{target.Name}» مع مخزونه"
                    : $"نُقل الباركود {code} إلى «{target.Name}»");
            }
            catch (Exception ex)
            {
                // A failing rollback is ignored so the original exception's message is the one
                // reported.
                try { await tx.RollbackAsync(); } catch { }
                // Clearing the tracker drops staged product and variant changes so no later
                // SaveChangesAsync writes them.
                _context.ChangeTracker.Clear();
                // BarcodeUniqueMessageOrNull turns a uniqueness clash on this code into a readable
                // message; any other error falls back to the raw text.
                return (false, BarcodeUniqueMessageOrNull(ex, new[] { code }) ?? "خطأ: " + ex.Message);
            }
        }

        /// <summary>Every barcode of the source becomes a variant of the target; the source is
        /// absorbed with its stock.</summary>
        public async Task<(bool success, string message)> AdoptProductAsync(int targetProductId, int sourceProductId)
        {
            // Self-adoption is refused before any query runs.
            if (targetProductId == sourceProductId) return (false, "لا يُضمّ الصنف إلى نفسه");
            // The source is read untracked; the tracked copy that gets retired is loaded inside
            // ReleaseFromLiveOwnersAsync.
            var source = await _context.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == sourceProductId && p.IsActive);
            if (source == null) return (false, "الصنف المضموم غير موجود — ربما حُذف أو ضُمّ من جهازٍ آخر");
            // The codes to move come from CollectAdoptableBarcodesAsync, each with its own
            // optional name.
            var codes = await CollectAdoptableBarcodesAsync(source.Id, source.Barcode);
            return await AbsorbIntoAsync(targetProductId, source, codes.Select(c => (c.Barcode, c.Name)).ToList());
        }

        /// <summary>The product joins the group as one variant under the given name.</summary>
        public async Task<(bool success, string message)> MergeProductIntoGroupAsync(int productId, int groupProductId, string variantName)
        {
            // Merging a product into itself is refused up front.
            if (productId == groupProductId) return (false, "لا يُضمّ الصنف إلى نفسه");
            var source = await _context.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == productId && p.IsActive);
            if (source == null) return (false, "الصنف غير موجود");
            // A blank variant name falls back to the product's own name.
            var name = string.IsNullOrWhiteSpace(variantName) ? source.Name : variantName.Trim();
            var codes = await CollectAdoptableBarcodesAsync(source.Id, source.Barcode);
            // The source's main barcode takes the chosen name; any other code keeps its own name,
            // or falls back to the chosen one when it has none.
            return await AbsorbIntoAsync(groupProductId, source, codes.Select(c => (c.Barcode, (string?)(SameCode(c.Barcode, source.Barcode) ? name : c.Name ?? name))).ToList());
        }

        /// <summary>
        /// Shared by AdoptProductAsync and MergeProductIntoGroupAsync; every listed code moves with
        /// authorization inside one transaction.
        /// </summary>
        private async Task<(bool success, string message)> AbsorbIntoAsync(int targetProductId, Product source, List<(string Barcode, string? Name)> codes)
        {
            using var tx = await _context.Database.BeginTransactionAsync();
            try
            {
                var target = await _context.Products.FirstOrDefaultAsync(p => p.Id == targetProductId && p.IsActive);
                if (target == null) return (false, "المنتج غير موجود");
                var releases = new List<BarcodeRelease>();
                // Codes are moved one at a time, each with its own release.
                foreach (var (code, name) in codes)
                {
                    var release = await ReleaseFromLiveOwnersAsync(code, targetProductId, authorizedMove: true);
                    // Only releases that freed something are kept for quantity, shortage
                    // carry-over and logging.
                    if (release.Any) releases.Add(release);
                    await AttachVariantCoreAsync(target, code, string.IsNullOrWhiteSpace(name) ? null : name.Trim());
                    // Saving after each code puts the previous code's changes in the database
                    // before the next code is looked up.
                    await _context.SaveChangesAsync();
                }
                // Stock from every absorbed holder is added once, after all codes have moved.
                target.Quantity += releases.Sum(r => r.MovedQuantity);
                target.UpdatedAt = DateTime.Now;
                await _context.SaveChangesAsync();
                await CarryShortageStateAsync(releases, targetProductId);
                await tx.CommitAsync();
                _context.ChangeTracker.Clear();
                foreach (var r in releases) LogRelease(r, targetProductId);
                return (true, $"ضُمّ «{source.Name}» إلى «{target.Name}»");
            }
            catch (Exception ex)
            {
                try { await tx.RollbackAsync(); } catch { }
                _context.ChangeTracker.Clear();
                // A uniqueness clash is matched against all the codes of this merge.
                return (false, BarcodeUniqueMessageOrNull(ex, codes.Select(c => c.Barcode)) ?? "خطأ: " + ex.Message);
            }
        }

        /// <summary>Rewrites a group's variants: names change in place, missing ones go, new ones
        /// come (a code held elsewhere only when its move was confirmed).</summary>
        public async Task<(bool success, string message)> UpdateProductVariantsAsync(int productId, List<ProductVariant> variants,
            IReadOnlyCollection<string>? authorizedMoves = null)
        {
            // Barcodes are trimmed, with null treated as empty, and blank names become null before
            // any check runs.
            var list = (variants ?? new List<ProductVariant>())
                .Select(v => new { v.Id, Barcode = (v.Barcode ?? string.Empty).Trim(), Name = string.IsNullOrWhiteSpace(v.VariantName) ? null : v.VariantName.Trim() })
                .ToList();
            // A group needs at least one variant, so an empty or null list is refused.
            if (list.Count == 0) return (false, "يجب إضافة باركود واحد على الأقل للمجموعة");
            if (list.Any(v => v.Barcode.Length == 0)) return (false, "باركود فارغ");
            // Duplicates are found case-insensitively; for example, "ab8" and "AB8" in one list
            // are refused as one repeated code.
            var dup = list.GroupBy(v => v.Barcode, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
            if (dup != null) return (false, $"الباركود {dup.Key} مكرر");
            // Any code in retired form refuses the whole list before the transaction starts.
            if (list.Any(v => RejectDeadBarcode(v.Barcode) != null))
                return (false, "أحد الباركودات صيغةُ صنفٍ محذوف — لا يُستعمل. اكتب الباركود الأصلي.");

            using var tx = await _context.Database.BeginTransactionAsync();
            try
            {
                var product = await _context.Products.FirstOrDefaultAsync(p => p.Id == productId && p.IsActive);
                if (product == null) return (false, "المنتج غير موجود");
                // Existing variants are loaded tracked so renames and removals are saved by the
                // single SaveChangesAsync below.
                var existing = await _context.ProductVariants.Where(v => v.ProductId == productId).ToListAsync();
                // Variants whose code is missing from the new list are removed, matched with
                // SameCode.
                _context.ProductVariants.RemoveRange(existing.Where(e => !list.Any(v => SameCode(v.Barcode, e.Barcode))));
                var releases = new List<BarcodeRelease>();
                foreach (var v in list)
                {
                    var row = existing.FirstOrDefault(e => SameCode(e.Barcode, v.Barcode));
                    // A code the product already has is only renamed; no release is needed for it.
                    if (row != null) { row.VariantName = v.Name; continue; }
                    // Returning inside the using block disposes the uncommitted transaction, which
                    // rolls back the staged work.
                    if (await PackagingBarcodeExistsAsync(v.Barcode)) return (false, $"الباركود {v.Barcode} مستخدم كباركود تعبئة");
                    // A held code moves only when it appears in authorizedMoves; otherwise the
                    // release refuses it.
                    var release = await ReleaseFromLiveOwnersAsync(v.Barcode, productId,
                        authorizedMove: authorizedMoves != null && authorizedMoves.Contains(v.Barcode));
                    // On refusal the tracker is cleared so the removals and renames staged so far
                    // are not written later.
                    if (!release.Success) { _context.ChangeTracker.Clear(); return (false, release.Message); }
                    if (release.Any) releases.Add(release);
                    _context.ProductVariants.Add(new ProductVariant { ProductId = productId, Barcode = v.Barcode, VariantName = v.Name });
                }
                // The product's own barcode stays one of its variants.
                if (!list.Any(v => SameCode(v.Barcode, product.Barcode))) product.Barcode = list[0].Barcode;
                // The product is marked as a group, and GroupName defaults to the product name
                // only when empty.
                product.IsGrouped = true;
                if (string.IsNullOrWhiteSpace(product.GroupName)) product.GroupName = product.Name;
                // Stock carried from absorbed holders is added to this product.
                product.Quantity += releases.Sum(r => r.MovedQuantity);
                product.UpdatedAt = DateTime.Now;
                await _context.SaveChangesAsync();
                await CarryShortageStateAsync(releases, productId);
                await tx.CommitAsync();
                _context.ChangeTracker.Clear();
                foreach (var r in releases) LogRelease(r, productId);
                // The audit records the final barcode list after commit.
                AuditService.Log("GroupedProductUpdate", nameof(Product), productId, product.Name,
                    new { Variants = list.Select(v => v.Barcode).ToList() });
                return (true, "تم حفظ أنواع المنتج");
            }
            catch (Exception ex)
            {
                try { await tx.RollbackAsync(); } catch { }
                _context.ChangeTracker.Clear();
                return (false, BarcodeUniqueMessageOrNull(ex, list.Select(v => v.Barcode)) ?? "خطأ: " + ex.Message);
            }
        }

        /// <summary>A group becomes a plain product under one barcode; its variants go.</summary>
        public async Task<(bool success, string message)> ConvertGroupedToNormalProductAsync(int productId, string newBarcode)
        {
            // A null or blank new barcode is refused before any database work.
            var code = (newBarcode ?? string.Empty).Trim();
            if (code.Length == 0) return (false, "الباركود مطلوب");
            if (RejectDeadBarcode(code) is { } dead) return (false, dead);
            using var tx = await _context.Database.BeginTransactionAsync();
            try
            {
                var product = await _context.Products.FirstOrDefaultAsync(p => p.Id == productId && p.IsActive);
                if (product == null) return (false, "المنتج غير موجود");
                // Variants are deleted at once inside the transaction; an early return below
                // disposes it and rolls the deletion back.
                await _context.ProductVariants.Where(v => v.ProductId == productId).ExecuteDeleteAsync();
                // The taken check runs only for a code different from the current main one, since
                // keeping one's own barcode needs no check.
                if (!SameCode(code, product.Barcode) && await BarcodeTakenElsewhereAsync(code, productId, null) is { } taken)
                    return (false, taken);
                // The product leaves grouping entirely: the single barcode is set, the group flag
                // is cleared and the group name is dropped.
                product.Barcode = code;
                product.IsGrouped = false;
                product.GroupName = null;
                product.UpdatedAt = DateTime.Now;
                await _context.SaveChangesAsync();
                await tx.CommitAsync();
                _context.ChangeTracker.Clear();
                AuditService.Log("GroupedProductConvert", nameof(Product), productId, product.Name, new { Barcode = code });
                return (true, "صار المنتج صنفاً عادياً");
            }
            catch (Exception ex)
            {
                try { await tx.RollbackAsync(); } catch { }
                _context.ChangeTracker.Clear();
                return (false, BarcodeUniqueMessageOrNull(ex, new[] { code }) ?? "خطأ: " + ex.Message);
            }
        }
        /// <summary>
        /// Adds the file's ready rows as new products. The plan is rebuilt against the stock as it
        /// is now; when its ready lines are no longer the ones the user confirmed, nothing is
        /// written and the new plan comes back. Rows without a barcode get internal ones, missing
        /// categories are created, and a row's carton becomes a pack.
        /// </summary>
        public async Task<ProductImportResult> ImportProductsAsync(ImportFileRead read, string fileName, IReadOnlyCollection<int> confirmedLines)
        {
            // The plan is rebuilt from current stock facts rather than trusting the plan the user
            // reviewed.
            var plan = ImportPlan.Build(fileName, read, await GetImportFactsAsync());
            // When nothing can be added, the file's own error or a default message comes back with
            // the rebuilt plan.
            if (!plan.CanAdd)
                return new ProductImportResult { Message = plan.FileError ?? "لا صفّ جاهز للإضافة", ChangedPlan = plan };
            // Null confirmed lines count as none, which only matches a plan with no ready lines.
            var confirmed = (confirmedLines ?? Array.Empty<int>()).ToHashSet();
            // The comparison ignores order and requires exact equality; for example, confirmed {2,
            // 3, 5} against ready {2, 5} writes nothing.
            if (!confirmed.SetEquals(plan.ReadyLines))
                return new ProductImportResult
                {
                    Message = "تغيّر المخزون منذ مراجعة الملف — راجع الصفوف الجاهزة من جديد ثم أضف",
                    ChangedPlan = plan,
                };

            using var tx = await _context.Database.BeginTransactionAsync();
            try
            {
                var now = DateTime.Now;
                // Facts are read again inside the transaction, and existing categories are keyed
                // by NameKey to their ids.
                var categories = (await GetImportFactsAsync()).Categories.ToDictionary(kv => kv.Key, kv => kv.Value.Id);
                var created = new List<string>();
                // Categories whose key already exists are skipped. Each new one is saved at once
                // so its Id is available for the product rows.
                foreach (var name in plan.NewCategories)
                {
                    var key = ProductImportRules.NameKey(name);
                    if (categories.ContainsKey(key)) continue;
                    var category = new Category { Name = name, CreatedAt = now, UpdatedAt = now };
                    _context.Categories.Add(category);
                    await _context.SaveChangesAsync();
                    categories[key] = category.Id;
                    created.Add(name);
                }

                // Every barcode placed in this import, from the file or generated, is kept and
                // passed to NextInternalBarcodeAsync.
                var issued = new List<string>();
                var added = new List<Product>();
                int generated = 0, withPackaging = 0;
                foreach (var row in plan.Ready)
                {
                    var barcode = row.Barcode;
                    // Only rows with an empty barcode get an internal one; the generated counter
                    // counts these rows.
                    if (barcode.Length == 0)
                    {
                        barcode = await NextInternalBarcodeAsync(issued);
                        generated++;
                    }
                    issued.Add(barcode);
                    var product = new Product
                    {
                        Name = row.Name,
                        Barcode = barcode,
                        PurchasePrice = row.PurchasePrice,
                        SalePrice = row.SalePrice,
                        Quantity = row.Quantity,
                        CategoryId = row.Category.Length > 0 && categories.TryGetValue(ProductImportRules.NameKey(row.Category), out var cid) ? cid : null,
                        IsActive = true,
                        CreatedAt = now,
                        UpdatedAt = now,
                    };
                    _context.Products.Add(product);
                    // Saving per product yields product.Id, which the carton pack below needs.
                    await _context.SaveChangesAsync();
                    // A carton of more than one piece becomes a pack priced at piece price times
                    // count; for example, 2.5 × 12 gives 30, with SortOrder 1.
                    if (row.Packaging > 1)
                    {
                        withPackaging++;
                        _context.ProductPackagings.Add(new ProductPackaging
                        {
                            ProductId = product.Id, Name = "كرتونة", UnitsCount = row.Packaging,
                            SalePrice = row.SalePrice * row.Packaging, IsActive = true, ShowInPurchases = true, SortOrder = 1,
                        });
                        await _context.SaveChangesAsync();
                    }
                    added.Add(product);
                }
                // The import commits before piece packs are added, so a piece-pack failure cannot
                // undo the added products.
                await tx.CommitAsync();
                _context.ChangeTracker.Clear();
                // For each added product that now has a pack, EnsurePiecePackagingAsync adds the
                // factor-1 pack at its sale price.
                foreach (var product in added.Where(p => _context.ProductPackagings.Any(k => k.ProductId == p.Id)))
                    await EnsurePiecePackagingAsync(product.Id, product.SalePrice);
                AuditService.Log("ProductImport", nameof(Product), null, fileName,
                    new { Count = added.Count, Generated = generated, Categories = created });
                return new ProductImportResult
                {
                    Success = true,
                    Message = $"أُضيف {added.Count:N0} صنفاً",
                    Added = added,
                    CreatedCategories = created,
                    GeneratedBarcodes = generated,
                    WithPackaging = withPackaging,
                };
            }
            catch (Exception ex)
            {
                // Nothing from the import stays after rollback; only non-empty file barcodes are
                // checked for a uniqueness clash.
                try { await tx.RollbackAsync(); } catch { }
                _context.ChangeTracker.Clear();
                return new ProductImportResult
                {
                    Message = BarcodeUniqueMessageOrNull(ex, plan.Ready.Select(r => r.Barcode).Where(b => b.Length > 0))
                              ?? "لم يُضف شيء: " + ex.Message,
                };
            }
        }

        /// <summary>The search's database prefilter in the argument order the search paths use.</summary>
        private Task<List<Product>?> TryLoadSearchCandidatesAsync(string originalQuery, ArabicTextHelper.SearchType searchType,
            List<string> searchWords, int? categoryId = null, bool numberInNames = false)
            => PrefilterSearchCandidatesAsync(searchWords, categoryId, originalQuery, searchType, numberInNames);

        private static async Task RollbackQuietlyAsync(Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? transaction)
        {
            // A null transaction is allowed; rollback errors are ignored.
            if (transaction == null) return;
            try { await transaction.RollbackAsync(); } catch { }
        }

        /// <summary>A category clash shows category names rather than ids.</summary>
        private static ProductEditConflict WithForeignKeyNames(ProductEditConflict conflict, Product seen, Product now, Product mine,
            IReadOnlyDictionary<int, string> names)
        {
            // Conflicts on any field other than CategoryId pass through unchanged.
            if (conflict.Field != ProductField.CategoryId) return conflict;
            // An id missing from names, or a null id, shows a fixed no-category text.
            string Name(int? id) => id is int i && names.TryGetValue(i, out var n) ? n : "بلا تصنيف";
            // The with expression builds a copy carrying the three names in place of ids.
            return conflict with { Seen = Name(seen.CategoryId), Now = Name(now.CategoryId), Mine = Name(mine.CategoryId) };
        }

        /// <summary>One bound value of the search prefilter, of the provider's own parameter type.</summary>
        private static System.Data.Common.DbParameter CreateSearchParameter(bool isSqlServer, string name, string value)
            => isSqlServer
                ? new Microsoft.Data.SqlClient.SqlParameter(name, value)
                : new Microsoft.Data.Sqlite.SqliteParameter(name, value);

        /// <summary>Every bound word (@w0, @w1 …) appears in the normalized column.</summary>
        private static string BuildWordsClause(List<string> words, bool isSqlServer, string column)
        {
            // The column is wrapped in the provider's normalizing expression so words are matched
            // against normalized text.
            var normalized = isSqlServer ? SqlNormalizeColumn(column) : SqliteNormalizeColumn(column);
            // SQL Server joins strings with + on N literals and SQLite with ||; {0} becomes the
            // word's index.
            var like = isSqlServer ? " LIKE N'%' + @w{0} + N'%'" : " LIKE '%' || @w{0} || '%'";
            // Words are joined with AND; for two words the result is "(col LIKE …@w0… AND col LIKE
            // …@w1…)".
            return "(" + string.Join(" AND ", words.Select((_, i) => normalized + string.Format(like, i))) + ")";
        }

        /// <summary>The words are in the product's name or in one of its variants' names.</summary>
        private static string BuildNameWordsClause(List<string> words, bool isSqlServer)
            => "(" + BuildWordsClause(words, isSqlServer, "p.Name")
               + " OR EXISTS (SELECT 1 FROM ProductVariants v WHERE v.ProductId = p.Id AND v.VariantName IS NOT NULL AND "
               + BuildWordsClause(words, isSqlServer, "v.VariantName") + "))";

        /// <summary>The piece pack keeps the margin the bulk profit set, at the new piece price.</summary>
        private async Task<bool> SetPieceMarginLockAsync(int productId, decimal marginPercent, decimal salePrice)
        {
            try
            {
                // Every pack of the product with a factor of 1 or less gets the margin and price
                // in one database update; n is the number of rows changed.
                var n = await _context.ProductPackagings.Where(k => k.ProductId == productId && k.UnitsCount <= 1)
                    .ExecuteUpdateAsync(s => s.SetProperty(k => k.LockedMargin, marginPercent).SetProperty(k => k.SalePrice, salePrice));
                // When no piece pack exists, one is added with the locked margin.
                if (n > 0) return true;
                _context.ProductPackagings.Add(new ProductPackaging
                {
                    ProductId = productId, Name = "قطعة", UnitsCount = 1, SalePrice = salePrice, LockedMargin = marginPercent,
                    IsActive = true, ShowInPurchases = true, SortOrder = 0,
                });
                await _context.SaveChangesAsync();
                return true;
            }
            catch (Exception)
            {
                // A failure clears staged changes and reports false instead of throwing.
                _context.ChangeTracker.Clear();
                return false;
            }
        }

        /// <summary>Checks once per process that the packs table answers (the schema upgrade makes
        /// it); a database without it fails here with the query's own error.</summary>
        private async Task EnsurePackagingsTableExistsAsync()
        {
            // The flag is set only after the probe query succeeds, so a missing table makes every
            // call retry and fail.
            if (_packagingsTableKnown) return;
            await _context.ProductPackagings.AsNoTracking().AnyAsync();
            _packagingsTableKnown = true;
        }
    }
}
