/*
 * Looks up catalogue products against the shared AppDbContext: by barcode, by id, active lists,
 * and deleted products found through their dead-barcode forms. The private helpers support saving
 * code elsewhere in this partial class. They turn a barcode unique-key failure into a message that
 * names the holder, and write bulk edits and barcode releases to AuditService,
 * InventoryAuditEvents and WhatsAppService. Every logging and notification helper swallows its own
 * exceptions, so a failure there never undoes or interrupts the data work that came before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Validators;

namespace pos_app.Shared.Services;

public partial class ProductService : IProductService
{
    private readonly AppDbContext _context;
    private readonly ProductValidator _validator;

    internal const string TakenElsewhereHint = "لسحبه إلى هذا الصنف اكتبه في حقل «ادراج وبحث عن باركود» أعلى نافذة الباركودات — يسألك ثم يسحبه.";

    internal static Func<string, Task> TestHookBeforeVariantInsert;

    private static volatile bool _packagingsTableKnown;

    internal static Func<int, Task> TestHookBeforeReprice;

    private const int LargestPackIdBatch = 500;
    private const int MinimumBoxesIdBatch = 500;

    internal static bool LastSearchUsedNumberFallbackForTest;
    internal static bool SearchPrefilterDisabledForTest;

    public ProductService(AppDbContext context)
    {
        _context = context;
        _validator = new ProductValidator();
    }

    /// <summary>
    /// Wraps the single code in an array so both callers share one DeadBarcodeHolders helper. This
    /// caller passes the product id, while FreeDeadVariantHoldersAsync always passes 0.
    /// </summary>
    private Task<int> FreeDeadProductBarcodeAsync(string code, int productId)
    {
        return DeadBarcodeHolders.FreeAsync(_context, new[] { code }, productId);
    }

    private Task<int> FreeDeadVariantHoldersAsync(IEnumerable<string> codes)
    {
        return DeadBarcodeHolders.FreeAsync(_context, codes, 0);
    }

    /// <summary>
    /// Returns null when the error is not a barcode conflict, so callers can rethrow or handle it
    /// otherwise. Otherwise it detaches every tracked entity, including those whose save just
    /// failed, so a later SaveChanges on this context does not send them again. It then names the
    /// holder of the first code that has one. Any error during the lookups falls through to the
    /// generic message.
    /// </summary>
    private string BarcodeUniqueMessageOrNull(Exception ex, IEnumerable<string> codes = null)
    {
        if (!DocumentNumberRule.IsBarcodeConflictError(DocumentNumberRule.ErrorText(ex)))
        {
            return null;
        }

        try
        {
            _context.ChangeTracker.Clear();
            foreach (var barcode in codes ?? Enumerable.Empty<string>())
            {
                var holder = DescribeBarcodeHolder(barcode);
                if (holder != null)
                {
                    return $"لم يُحفظ شيء: الباركود {barcode} {holder}.";
                }
            }
        }
        catch
        {
        }

        return "لم يُحفظ شيء: أحد الباركودات مستعملٌ في صنفٍ آخر (أُضيف للتوّ من جهازٍ آخر). أعد المحاولة ليُسمّى حامله.";
    }

    /// <summary>
    /// Checks variants first, then products, then packagings, and the first match wins. A code held
    /// by both a variant and a product is therefore reported as the variant. Deleted holders are
    /// reported with their id, and null means no table holds the code.
    /// </summary>
    private string DescribeBarcodeHolder(string code)
    {
        var variant = _context.ProductVariants.AsNoTracking()
            .Where(x => x.Barcode == code)
            .Select(x => new { x.ProductId, x.Product.Name, x.Product.IsActive })
            .FirstOrDefault();
        if (variant != null)
        {
            if (!variant.IsActive)
            {
                return $"نوعٌ في صنفٍ محذوف «{variant.Name}» (رقم {variant.ProductId})";
            }
            return "نوعٌ في «" + variant.Name + "»";
        }

        var product = _context.Products.AsNoTracking()
            .Where(x => x.Barcode == code)
            .Select(x => new { x.Id, x.Name, x.IsActive })
            .FirstOrDefault();
        if (product != null)
        {
            if (!product.IsActive)
            {
                return $"يحمله صنفٌ محذوف «{product.Name}» (رقم {product.Id})";
            }
            return "يحمله الصنف «" + product.Name + "»";
        }

        var packagingProductName = _context.ProductPackagings.AsNoTracking()
            .Where(x => x.Barcode == code)
            .Select(x => x.Product.Name)
            .FirstOrDefault();
        if (packagingProductName == null)
        {
            return null;
        }
        return "باركود تعبئةٍ للصنف «" + packagingProductName + "»";
    }

    /// <summary>
    /// Null counts as empty and case is ignored, so null equals "  " and "abc" equals " ABC ".
    /// </summary>
    private static bool SameCode(string a, string b)
    {
        return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses two separate try blocks so that an audit failure still lets the merge events be raised
    /// for every absorbed product.
    /// </summary>
    private static void LogRelease(BarcodeRelease release, int targetProductId)
    {
        try
        {
            foreach (var detached in release.Detached)
            {
                AuditService.Log("ProductEdit", "Product", detached.SourceId, detached.SourceName,
                    new { detached.Barcode, detached.PromotedBarcode, detached.Remaining, TargetProductId = targetProductId });
            }
            foreach (var absorbed in release.Absorbed)
            {
                AuditService.Log("ProductMergeToGroup", "Product", absorbed.Id, absorbed.Name,
                    new { absorbed.Barcode, TargetProductId = targetProductId, absorbed.Quantity });
            }
        }
        catch
        {
        }

        // Each absorbed product raises one merge event against the target, with its own quantity.
        try
        {
            foreach (var absorbed in release.Absorbed)
            {
                InventoryAuditEvents.RaiseProductMerged(targetProductId, absorbed.Name ?? string.Empty, absorbed.Quantity);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The changed list holds the products as they were before the edit. Each one is cloned and the
    /// edit is applied to the clone, so the original stays intact for the before/after comparison.
    /// Every clone gets the same stamp. One try block covers the whole loop, so an exception stops
    /// the notifications that remain.
    /// </summary>
    private static void NotifyBulk(List<Product> changed, Action<Product> apply, DateTime stamp)
    {
        if (changed.Count == 0)
        {
            return;
        }

        try
        {
            // Used when no user is signed in.
            var username = App.CurrentUser?.Username ?? "المدير الافتراضي";
            foreach (var original in changed)
            {
                var updated = Clone(original);
                apply(updated);
                updated.UpdatedAt = stamp;
                WhatsAppService.Instance.NotifyProductEdit(original, updated, username, null);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes a single audit entry for the whole batch, with no entity id. The entry is skipped
    /// when the count is zero or negative.
    /// </summary>
    private static void AuditBulk(string label, int count, object details)
    {
        if (count <= 0)
        {
            return;
        }

        try
        {
            AuditService.Log("ProductEdit", "Product", null, label, new { Label = label, Count = count, Details = details });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Copies only the listed fields; any other Product property keeps its default value on the
    /// clone.
    /// </summary>
    private static Product Clone(Product p)
    {
        return new Product
        {
            Id = p.Id,
            Name = p.Name,
            Barcode = p.Barcode,
            Quantity = p.Quantity,
            MinimumQuantity = p.MinimumQuantity,
            PurchasePrice = p.PurchasePrice,
            SalePrice = p.SalePrice,
            IsActive = p.IsActive,
            IsGrouped = p.IsGrouped,
            GroupName = p.GroupName,
            IsFixedPrice = p.IsFixedPrice,
            IsQuick = p.IsQuick,
            CategoryId = p.CategoryId,
            ExpiryDay = p.ExpiryDay,
            ExpiryMonth = p.ExpiryMonth,
            ExpiryYear = p.ExpiryYear,
            ExpiryReminderDays = p.ExpiryReminderDays,
            CreatedAt = p.CreatedAt,
            UpdatedAt = p.UpdatedAt
        };
    }

    public async Task<Product> GetProductByBarcodeAsync(string barcode)
    {
        // A blank or whitespace barcode returns null without querying.
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return null;
        }
        return await BarcodeResolver.ResolveProductAsync(_context, barcode);
    }

    public async Task<Product> GetProductByIdAsync(int productId)
    {
        // Ids of zero or below return null without querying.
        if (productId <= 0)
        {
            return null;
        }
        return await _context.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == productId);
    }

    public Task<BarcodeMatch> ResolveBarcodeAsync(string barcode, bool includeHiddenPackaging = true)
    {
        return BarcodeResolver.ResolveAnyAsync(_context, barcode, includeHiddenPackaging);
    }

    public async Task<List<Product>> GetAllProductsAsync()
    {
        // On SQL Server, a single query returns every active product as compressed JSON. Exactly
        // one cell is expected. Any other count, or any error, falls through to the EF query
        // below, which has the same filter and order. SQLite always takes the EF path.
        if (_context.Database.IsSqlServer())
        {
            try
            {
                var cells = await SqlGzJson.QueryCompressedCellsAsync(_context, @"
SELECT COMPRESS((
  SELECT * FROM Products WHERE IsActive = 1
  ORDER BY UpdatedAt DESC
  FOR JSON PATH))", Array.Empty<(string, object)>());
                if (cells.Length == 1)
                {
                    return SqlGzJson.Parse<Product>(cells[0]);
                }
            }
            catch (Exception)
            {
            }
        }

        return await _context.Products.AsNoTracking()
            .Where(p => p.IsActive)
            .OrderByDescending(p => p.UpdatedAt)
            .ToListAsync();
    }

    public async Task<List<Product>> GetActiveProductsByIdsAsync(IEnumerable<int> productIds)
    {
        // A null input gives an empty list. Non-positive ids and duplicates are dropped before the
        // query.
        var ids = productIds?.Where(id => id > 0).Distinct().ToList() ?? new List<int>();
        if (ids.Count == 0)
        {
            return new List<Product>();
        }

        return await _context.Products.AsNoTracking()
            .Where(p => p.IsActive && ids.Contains(p.Id))
            .ToListAsync();
    }

    public async Task<Dictionary<string, Product>> GetDeletedProductsByOriginalBarcodeAsync()
    {
        // Keys compare without regard to case. When two deleted products share an original
        // barcode, the higher id wins: ids 7 and 12 both holding "123" map "123" to product 12. An
        // error returns whatever had been added before it.
        var map = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var deleted = await _context.Products.AsNoTracking()
                .Where(p => !p.IsActive)
                .ToListAsync();
            foreach (var product in deleted)
            {
                // Deleted products whose original barcode cannot be recovered are skipped.
                var original = DeadBarcode.Original(product.Barcode, product.Id);
                if (string.IsNullOrEmpty(original))
                {
                    continue;
                }
                if (!map.TryGetValue(original, out var existing) || product.Id > existing.Id)
                {
                    map[original] = product;
                }
            }
        }
        catch (Exception)
        {
        }
        return map;
    }

    public async Task<Product> GetDeletedProductByOriginalBarcodeAsync(string barcode)
    {
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return null;
        }

        var code = barcode.Trim();
        try
        {
            // Matches three stored forms. For product 42 and code "ABC" they are
            // "_DELETED_42_ABC", "_MERGED_42_ABC" or plain "ABC". The most recently deleted
            // product wins, with ties broken by the higher id.
            var found = await _context.Products.AsNoTracking()
                .Where(p => !p.IsActive &&
                            (p.Barcode == "_DELETED_" + p.Id + "_" + code ||
                             p.Barcode == "_MERGED_" + p.Id + "_" + code ||
                             p.Barcode == code))
                .OrderByDescending(p => p.DeletedAt)
                .ThenByDescending(p => p.Id)
                .FirstOrDefaultAsync();
            // A hit, or a code of 30 characters or fewer, ends the search here, so a miss returns
            // null.
            if (found != null || code.Length <= 30)
            {
                return found;
            }

            // For longer codes, this loads the deleted products whose barcode contains the first
            // 20 characters, then compares each one exactly against the DeadBarcode forms in
            // memory. Order is kept, so the newest match is returned.
            var probe = code.Substring(0, 20);
            var candidates = await _context.Products.AsNoTracking()
                .Where(p => !p.IsActive && p.Barcode.Contains(probe))
                .OrderByDescending(p => p.DeletedAt)
                .ThenByDescending(p => p.Id)
                .ToListAsync();
            return candidates.FirstOrDefault(p =>
                p.Barcode == DeadBarcode.ForDeletedProduct(p.Id, code) ||
                p.Barcode == DeadBarcode.ForMergedProduct(p.Id, code));
        }
        catch (Exception)
        {
            return null;
        }
    }
}
