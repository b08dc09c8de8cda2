/*
 * Handles the purchase side of the service: it issues the next unused monthly purchase number,
 * reads purchase lists and per-day totals for the screens, and prepares the pieces an invoice edit
 * needs. For an edit, LoadPurchaseForEditAsync reads the stored invoice untracked and ToSnapshot
 * turns it into the before view. BuildAfterSnapshot then validates the edited screen rows into the
 * after view. The price, dead-product, newer-purchase and ledger readers supply per-product and
 * per-invoice facts to compare against. AttachVariantsAsync is the only method here that changes
 * entities: it adds ProductVariant rows and turns the host product into a grouped one, but never
 * saves, so the caller must save through the shared _context.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Screens.Invoices.Models;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.PurchaseEdit;

namespace pos_app.Shared.Services;

public partial class PurchaseService : IPurchaseService
{
    /// <summary>
    /// يلحق باركودات إضافية بصنفٍ قائم، مع حماية ثنائية: يحجز الباركود من صنف
    /// ميت أولاً، ويتحقق من وجود كل باركود قبل إدراجه حتى لا يسقط الحفظ كلّه
    /// بخطأ UNIQUE. الصنف يصير مجمّعاً تلقائياً لأنّه صار يمثّل عدّة باركودات.
    /// </summary>
    private async Task AttachVariantsAsync(
        Product host,
        IEnumerable<(string Barcode, string? Size)> variants)
    {
        // نظّف وأزِل التكرار وغير الصالح مسبقاً.
        var wanted = variants
            .Select(v => (Barcode: (v.Barcode ?? string.Empty).Trim(), v.Size))
            .Where(v => v.Barcode.Length > 0)
            .GroupBy(v => v.Barcode, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        // When nothing is left after cleaning, the host stays untouched: it is not made grouped
        // and its own barcode is not added as a variant.
        if (wanted.Count == 0) return;

        // Frees the wanted barcodes and the host's own barcode, passing host.Id, before anything
        // is read or added, so the inserts below do not find those barcodes held by another
        // product.
        await DeadBarcodeHolders.FreeAsync(
            _context,
            wanted.Select(w => w.Barcode).Append(host.Barcode),
            host.Id);

        // ما على الصنف اليوم + ما في قاعدة البيانات فعلياً.
        var existing = await _context.ProductVariants.AsNoTracking()
            .Where(v => v.ProductId == host.Id)
            .Select(v => v.Barcode)
            .ToListAsync();
        // Compares case-insensitively, like the grouping of wanted, so a stored "abc" blocks a new
        // "ABC". The set also grows as rows are added below, so one call never inserts the same
        // barcode twice.
        var have = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);

        // الإضافة لصنفٍ عادي تحوّله إلى مجمّع.
        if (!host.IsGrouped)
        {
            host.IsGrouped = true;
            // An existing group name is kept; only a blank one falls back to the product name.
            if (string.IsNullOrWhiteSpace(host.GroupName))
                host.GroupName = host.Name;
            host.UpdatedAt = DateTime.Now;
        }

        // أبقِ باركود الصنف نفسه حيّاً كمتغيّر افتراضي.
        var own = (host.Barcode ?? string.Empty).Trim();
        // The product's own barcode is added with no variant name only when it is non-empty, not
        // dead, not already a variant, and not among the wanted barcodes. In that last case the
        // loop below adds it with the size given there instead.
        if (own.Length > 0 && !DeadBarcode.IsDead(own) && !have.Contains(own)
            && !wanted.Any(w => string.Equals(w.Barcode, own, StringComparison.OrdinalIgnoreCase)))
        {
            await _context.ProductVariants.AddAsync(new ProductVariant
            {
                ProductId = host.Id,
                Barcode = own,
                VariantName = null,
                SoldQuantity = 0
            });
            have.Add(own);
        }

        foreach (var (barcode, size) in wanted)
        {
            // A barcode already on the product is skipped, not updated, so a new size sent for an
            // existing barcode is not applied.
            if (have.Contains(barcode)) continue;
            await _context.ProductVariants.AddAsync(new ProductVariant
            {
                ProductId = host.Id,
                Barcode = barcode,
                VariantName = string.IsNullOrWhiteSpace(size) ? null : size.Trim(),
                SoldQuantity = 0
            });
            have.Add(barcode);
        }
    }

    /// <summary>
    /// يولّد رقم فاتورة شراء جديداً ببادئة الشهر الحالي، متجنّباً الأرقام المستخدمة.
    /// </summary>
    public async Task<string> GenerateInvoiceNumberAsync()
    {
        // The prefix is built from "P" and the current local month, so only this month's numbers
        // are considered taken.
        return await NextFreeInvoiceNumberAsync(DocumentNumberRule.MonthPrefix("P", DateTime.Now));
    }

    /// <summary>
    /// أوّل رقم شراء حرّ بهذه البادئة الشهرية، بعد استبعاد أرقام المشتريات
    /// وقيود الموردين وأرقام المستندات المحذوفة.
    /// </summary>
    private async Task<string> NextFreeInvoiceNumberAsync(string monthPrefix)
    {
        // Purchase numbers and supplier transaction numbers are both counted as taken under the
        // same prefix, so a new purchase number matches neither.
        var purchaseNumbers = await _context.Purchases.AsNoTracking()
            .Where(p => p.PurchaseNumber.StartsWith(monthPrefix))
            .Select(p => p.PurchaseNumber)
            .ToListAsync();
        var transactionNumbers = await _context.SupplierTransactions.AsNoTracking()
            .Where(t => t.TransactionNumber.StartsWith(monthPrefix))
            .Select(t => t.TransactionNumber)
            .ToListAsync();
        // Numbers of deleted documents with this prefix also count as taken, so a deleted
        // document's number is not handed out again.
        var sameMonth = (await DocumentDelete.DeletedDocumentNumbers.WithPrefixAsync(_context, monthPrefix))
            .ToHashSet(StringComparer.Ordinal);
        // Ordinal comparison: a number is taken only on an exact, case-sensitive match.
        var taken = purchaseNumbers.Concat(transactionNumbers).Concat(sameMonth)
            .ToHashSet(StringComparer.Ordinal);
        // HighestSequence reads the largest sequence among the taken numbers for this prefix.
        // NextFree starts from it and is given taken.Contains to test each candidate.
        var lastSequence = DocumentNumberRule.HighestSequence(monthPrefix, taken);
        return DocumentNumberRule.NextFree(monthPrefix, lastSequence, taken.Contains);
    }

    /// <summary>
    /// نماذج عرض سجل المشتريات ضمن الفترة المحدّدة، ولمستخدمٍ معيّن اختيارياً.
    /// </summary>
    public async Task<List<InvoiceDisplayModel>> GetPurchasesDisplayModelsAsync(DateTime? fromDate, DateTime? toDate, int? userId = null)
    {
        // The list rows are built by GetPurchasesForInvoices, which fills every column the
        // invoices screen shows.
        return await GetPurchasesForInvoices(userId, fromDate, toDate);
    }

    /// <summary>
    /// بيانات المشتريات اليومية مجمّعة حسب اليوم.
    /// يعيد القائمة مرتّبة (الأحدث أولاً).
    /// </summary>
    public async Task<List<(DateTime Date, decimal Total)>> GetPurchasesChartDataAsync(DateTime? fromDate, DateTime? toDate)
    {
        // Only the day key and the amount are fetched; the grouping below happens in memory.
        var rows = await _context.Purchases.AsNoTracking()
            .Where(p => fromDate == null || p.PurchaseDate >= fromDate.Value)
            .Where(p => toDate == null || p.PurchaseDate <= toDate.Value)
            .Select(p => new { Key = p.PurchaseDate.Date, p.TotalAmount })
            .ToListAsync();

        // Rows that share a day key merge into one point, and the key itself becomes the date.
        // Example: purchases of 100 and 50 on the same day give one entry totalling 150.
        return rows
            .GroupBy(p => p.Key)
            .Select(g => (
                Date: g.First().Key,
                Total: g.Sum(p => p.TotalAmount)))
            .OrderByDescending(g => g.Date)
            .ToList();
    }

    /// <summary>
    /// يقرأ حالة سعر الصنف: آخر سعر بيع معروف، وسعره المسجّل على البطاقة،
    /// وهل هو ثابت السعر، وهل هو مجمّع.
    /// </summary>
    private async Task<PurchaseService.ProductPriceState> ReadProductStateAsync(int productId)
    {
        // For a missing product the state has a product price of 0 and is neither fixed-price nor
        // grouped. The last known sale price is still read for the id.
        var product = await _context.Products.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == productId);
        var isFixedPrice = product?.IsFixedPrice == true;
        return new PurchaseService.ProductPriceState(productId, product?.Barcode ?? string.Empty,
            product?.Name ?? string.Empty, product?.Quantity ?? 0, product?.PurchasePrice ?? 0m,
            product?.SalePrice ?? 0m, isFixedPrice);
    }

    /// <summary>
    /// يطابق ما تعرضه الشاشة عند قراءة الفاتورة فيها: البيع بالعلبة يقسم سعر
    /// العلبة على القطع، والوحدة المثبَّتة تستبدله بسعر بطاقة قطعتها.
    /// </summary>
    private static Task<decimal> ApplyInvoiceSalePricingAsync(
        PurchaseInvoiceItemViewModel invoiceItem,
        PurchaseService.ProductPriceState old)
    {
        // Zero or negative packaging units count as one piece, so there is no division by zero.
        // Example: a box of 12 with SalePrice 30 gives 2.50 per piece.
        var pieces = invoiceItem.PackagingUnits > 0 ? invoiceItem.PackagingUnits : 1;
        var salePrice = Math.Round(invoiceItem.SalePrice / pieces, 2);
        // Only fixed-price products use a card price. The packaging with UnitsCount 1 and a
        // positive price wins. Failing that, a multi-piece row with a positive PieceSalePrice uses
        // it. If neither applies, the divided price stays.
        if (old.IsFixedPrice && invoiceItem.AvailablePackagings is { Count: > 0 })
        {
            var pieceProfile = invoiceItem.AvailablePackagings
                .FirstOrDefault(p => p.UnitsCount == 1);
            if (pieceProfile is { SalePrice: > 0 })
                salePrice = Math.Round(pieceProfile.SalePrice, 2);
            else if (pieces > 1 && invoiceItem.PieceSalePrice > 0)
                salePrice = Math.Round(invoiceItem.PieceSalePrice, 2);
        }
        // Rounds again to two decimals, so every path returns the same precision.
        return Task.FromResult(Math.Round(salePrice, 2));
    }

    /// <summary>يحمّل الفاتورة كاملة (بنودها + الخدمة) بلا تتبّع.</summary>
    private async Task<Purchase?> LoadPurchaseForEditAsync(int purchaseId)
    {
        // Read without tracking, so the loaded invoice and its items can be compared freely
        // without the context recording changes to them.
        return await _context.Purchases.AsNoTracking()
            .Include(p => p.Items)
            .Include(p => p.Service)
            .FirstOrDefaultAsync(p => p.Id == purchaseId);
    }

    /// <summary>
    /// النسخة «قبل» من فاتورة مخزّنة، وبنودها مرتّبة بترتيب إدراجها.
    /// </summary>
    private static PurchaseSnapshot ToSnapshot(Purchase p) => new()
    {
        PurchaseId = p.Id,
        Number = p.PurchaseNumber,
        PaymentMethod = PurchaseEditPlanner.NormalizeMethod(p.PaymentMethod),
        Total = p.TotalAmount,
        Cash = p.CashAmount,
        Credit = p.CreditAmount,
        Service = p.ServiceAmount,
        ServiceId = p.ServiceId,
        ServiceName = p.Service?.Name,
        Notes = p.Notes,
        Lines = p.Items.OrderBy(i => i.Id).Select(i => new PurchaseLineSnapshot
        {
            ProductId = i.ProductId,
            Barcode = i.ProductBarcode,
            Name = i.ProductName,
            Quantity = (decimal)i.Quantity,
            PackagingUnits = i.PackagingUnits > 0 ? i.PackagingUnits : 1,
            PackagingName = i.PackagingName,
            PackagingId = i.PackagingId,
            PackPrice = i.PurchasePrice
        }).ToList()
    };

    /// <summary>
    /// النسخة «بعد» من واجهة التعديل. يتحقق من كل سطر، ويعطي كل سطر جديد
    /// غير مربوط بصنف معرّفاً مؤقّتاً سالباً. يُرجع سبب الرفض إن وجد، وخريطة
    /// سعر بيع القطعة لكل صنف جديد مُعرَّفة بمعرّفه المؤقّت.
    /// </summary>
    private static (bool Ok, string? Problem, PurchaseSnapshot? After, Dictionary<int, decimal> MarketPrices)
        BuildAfterSnapshot(
            Purchase purchase,
            IEnumerable<PurchaseInvoiceItemViewModel>? items,
            string? notes,
            PaymentChange? payment,
            IReadOnlySet<int>? deadProductIds = null,
            IReadOnlySet<int>? createdProductIds = null)
    {
        // marketPrices is returned on every path, rejections included, so the caller always gets a
        // dictionary.
        var marketPrices = new Dictionary<int, decimal>();
        var rows = items?.ToList();
        // A null or empty item list is rejected at once, before any line is checked.
        if (rows == null || rows.Count == 0)
            return (false, "لا توجد منتجات في الفاتورة", null, marketPrices);
        // Payment fields come from payment when one is given and otherwise keep the stored values.
        // ServiceId and ServiceName follow payment even when it sets them to null. Total is filled
        // only after every line passes.
        var after = new PurchaseSnapshot
        {
            PurchaseId = purchase.Id,
            Number = purchase.PurchaseNumber,
            PaymentMethod = payment != null
                ? PurchaseEditPlanner.NormalizeMethod(payment.Method)
                : PurchaseEditPlanner.NormalizeMethod(purchase.PaymentMethod),
            Cash = payment?.Cash ?? purchase.CashAmount,
            Credit = payment?.Credit ?? purchase.CreditAmount,
            Service = payment?.Service ?? purchase.ServiceAmount,
            ServiceId = payment != null ? payment.ServiceId : purchase.ServiceId,
            ServiceName = payment != null ? payment.ServiceName : purchase.Service?.Name,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim()
        };
        var problems = new List<string>();
        var lineNumber = 0;
        // Temporary ids count down from -1, so they never clash with real positive product ids.
        // The first unlinked new line gets -1, the second -2.
        var tempId = 0;
        foreach (var item in rows)
        {
            lineNumber++;
            var line = string.IsNullOrWhiteSpace(item.ProductName)
                ? $"السطر {lineNumber}"
                : item.ProductName;
            // A null, zero or negative ProductId all mean the line is not tied to a product.
            int? productId = item.ProductId is > 0
                ? item.ProductId.Value
                : null;
            var isFreshLine = false;
            // This path runs only when no created-product set is passed. When one is passed, new
            // products already exist and are recognised by id in the else branch instead.
            if (productId == null && createdProductIds == null && IsFreshNewLine(item))
            {
                // سطر جديد: أيّ نقص فيه يُعاد إلى الشاشة قبل إنشاء صنفه.
                var problem = NewLineProblem(item);
                if (problem != null)
                {
                    problems.Add(line + ": " + problem);
                    // A new line with a problem is reported once and skipped, so its other checks
                    // are not run.
                    continue;
                }
                // A new line linked to an existing product takes that product's id and is not
                // marked as a new product.
                if (item is { IsLinkedToProduct: true, LinkedToProductId: > 0 })
                {
                    productId = item.LinkedToProductId!.Value;
                }
                else
                {
                    productId = --tempId;
                    isFreshLine = true;
                    var pieces = item.PackagingUnits > 0 ? item.PackagingUnits : 1;
                    // The per-piece sale price for the product still to be created is keyed by its
                    // temporary id. Example: SalePrice 24 over 6 pieces gives 4.00.
                    marketPrices[productId.Value] = Math.Round(item.SalePrice / pieces, 2);
                }
            }
            else if (productId is { } createdOrLinkedId
                     && createdProductIds?.Contains(createdOrLinkedId) == true)
                isFreshLine = true;
            // Reached by lines with no usable id that are not fresh new lines. When
            // createdProductIds is given, this also covers every unlinked line.
            if (productId == null)
            {
                problems.Add(line + ": غير مربوطٍ بصنفٍ في المخزون "
                    + "— اختر الصنف من المخزون أو أضفه بزرّ «منتج جديد»");
                continue;
            }
            // Dead products skip the sale-price check and take their name and barcode from the
            // stored line. The other checks still apply, and all problems are collected rather
            // than stopping at the first.
            var productIsDead = deadProductIds?.Contains(productId.Value) == true;
            if (item.Quantity <= 0)
                problems.Add(line + ": الكمية يجب أن تكون أكبر من صفر");
            if (item.UnitPrice <= 0)
                problems.Add(line + ": سعر الشراء يجب أن يكون أكبر من صفر");
            if (!productIsDead && item.SalePrice <= 0)
                problems.Add(line + ": سعر البيع يجب أن يكون أكبر من صفر");
            if (item.PackagingUnits <= 0)
                problems.Add(line + ": قطع التعبئة غير صالحة");
            // The first stored line for this product on the original invoice. It is null when the
            // product is not dead or is not on the invoice.
            var deadProduct = productIsDead
                ? purchase.Items.FirstOrDefault(i => i.ProductId == productId.Value)
                : null;
            var invoiceBarcode = item.Barcode ?? string.Empty;
            // A dead barcode from the screen is resolved this way. If there is no stored line, or
            // the stored barcode is also dead, DeadBarcode.Original for this product id is used,
            // and the screen value is kept when that returns null. Otherwise the stored line's
            // barcode replaces it.
            if (DeadBarcode.IsDead(invoiceBarcode)
                && (deadProduct == null || DeadBarcode.IsDead(deadProduct.ProductBarcode)))
                invoiceBarcode = (DeadBarcode.Original(invoiceBarcode, productId.Value)
                              ?? invoiceBarcode);
            else if (DeadBarcode.IsDead(invoiceBarcode))
                invoiceBarcode = deadProduct!.ProductBarcode;
            // A line that failed a value check is still added, but once any problem exists the
            // whole after view is dropped.
            after.Lines.Add(new PurchaseLineSnapshot
            {
                ProductId = productId.Value,
                IsNewProduct = isFreshLine,
                Barcode = invoiceBarcode,
                Name = (productIsDead && deadProduct != null ? deadProduct.ProductName : item.ProductName)
                    ?? string.Empty,
                Quantity = item.Quantity,
                PackagingUnits = item.PackagingUnits > 0 ? item.PackagingUnits : 1,
                PackagingName = string.IsNullOrWhiteSpace(item.PackagingName)
                    ? "قطعة" : item.PackagingName,
                PackagingId = item.PackagingId,
                PackPrice = item.UnitPrice,
                // سعر البيع بالقطعة يُعتمد في هذا السطر فقط حين تغيّر فعلاً.
                PieceSalePrice = !productIsDead && item.IsSalePriceEdited
                    ? item.PieceSalePrice
                    : null
            });
        }
        // Every collected problem is shown as its own bullet under one heading.
        if (problems.Count > 0)
            return (false, "لا يمكن حفظ التعديل بسبب:\n• " + string.Join("\n• ", problems),
                null, marketPrices);
        // The total is the sum of the line totals, rounded to three decimals.
        after.Total = Math.Round(after.Lines.Sum(l => l.LineTotal), 3);
        return (true, string.Empty, after, marketPrices);
    }

    /// <summary>
    /// هل هذا السطر <b>جديد</b> ينشئ منتجه؟ موسوم بـ <c>IsNewProduct</c>
    /// ولا يحمل رقم صنفٍ موجباً.
    /// </summary>
    internal static bool IsFreshNewLine(PurchaseInvoiceItemViewModel item)
        => item.IsNewProduct && item.ProductId.GetValueOrDefault() <= 0;

    /// <summary>
    /// لكل صنف: آخر سعر بيع معروف، وسعر البيع المسجّل على بطاقته.
    /// </summary>
    private async Task<(Dictionary<int, decimal> Snapshot, Dictionary<int, decimal> Unit)>
        CurrentProductStateAsync(IEnumerable<int> productIds)
    {
        // Duplicate ids are removed, so each product is read once.
        var ids = productIds.Distinct().ToList();
        var rows = await _context.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.SalePrice, p.Quantity })
            .ToListAsync();
        var snapshot = rows.ToDictionary(r => r.Id, r => r.SalePrice);
        // The second map is the stock in pieces. Ids with no product row are absent from both.
        var unit = rows.ToDictionary(r => r.Id, r => (decimal)r.Quantity);
        return (snapshot, unit);
    }

    /// <summary>
    /// لكل صنف: أحدث بند شراء يحمل باركوداً ميتاً يعود إلى باركود الصنف
    /// الأصلي، أو null إن لم يوجد.
    /// </summary>
    private async Task<Dictionary<int, (int PurchaseId, string Barcode, decimal PurchasePrice)?>>
        DeadProductsAsync(IEnumerable<int> productIds)
    {
        var ids = productIds.Distinct().ToList();
        // باركودات الأصناف: نقبل الباركود الميت فقط حين يكشف الباركود «الأصلي»
        // صاحب البند — غيره يُتجاهل.
        var originals = await _context.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.Barcode })
            .ToDictionaryAsync(p => p.Id, p => p.Barcode ?? string.Empty);
        // Sorted newest purchase first, then newest item, so the first row the loop accepts for
        // each product is its latest.
        var parsed = await (from i in _context.PurchaseItems.AsNoTracking()
                            where ids.Contains(i.ProductId)
                                  && (i.ProductBarcode.StartsWith(DeadBarcode.DeletedPrefix)
                                      || i.ProductBarcode.StartsWith(DeadBarcode.MergedPrefix))   // IsDead, as SQL
                            orderby i.PurchaseId descending, i.Id descending
                            select new
                            {
                                ProductId = (int)i.ProductId!,
                                i.PurchaseId,
                                Barcode = i.ProductBarcode!,
                                i.PurchasePrice
                            }).ToListAsync();
        var result = new Dictionary<int, (int, string, decimal)?>();
        // Every requested id gets an entry, so the lookups below never miss a key. Null means no
        // matching dead-barcode line was found.
        foreach (var id in ids) result[id] = null;
        foreach (var r in parsed)
        {
            if (result[r.ProductId] != null) continue; // الأحدث فقط
            // When the product has no row in originals, this check is skipped and the row is
            // accepted.
            if (originals.TryGetValue(r.ProductId, out var orig)
                && DeadBarcode.Original(r.Barcode, r.ProductId) != orig)
                continue; // الميت تخصّ صنفاً آخر
            result[r.ProductId] = (r.PurchaseId, r.Barcode, r.PurchasePrice);
        }
        return result;
    }

    /// <summary>معرّفات الأصناف التي اشتُريت في فاتورة أحدث من هذه.</summary>
    private async Task<HashSet<int>> ProductsWithNewerPurchaseAsync(
        Purchase purchase, IEnumerable<int> productIds)
    {
        var ids = productIds.Distinct().ToList();
        // An item counts as newer only when its purchase has a higher id, so the order comes from
        // ids, not dates.
        var rows = await _context.PurchaseItems.AsNoTracking()
            .Where(i => ids.Contains((int)i.ProductId!) && i.PurchaseId > purchase.Id)
            .Select(i => (int)i.ProductId!)
            .ToListAsync();
        // Repeats collapse in the set. An empty set means none of the products was bought in a
        // later purchase.
        return new HashSet<int>(rows);
    }

    /// <summary>
    /// قيود المورّد الخاصة بهذه الفاتورة: أوّل قيد آجل، وأوّل قيد نقدي،
    /// وأوّل قيد خدمات.
    /// </summary>
    private async Task<PurchaseLedgerRows> LoadLedgerRowsAsync(int purchaseId)
    {
        // Sorted by id, so each FirstOrDefault below picks the earliest row of its kind.
        var transactions = await _context.SupplierTransactions.AsNoTracking()
            .Where(t => t.PurchaseId == purchaseId)
            .OrderBy(t => t.Id)
            .ToListAsync();
        // The credit row matches either of two type labels. Any kind with no row comes back as
        // null.
        return new PurchaseLedgerRows(
            transactions.FirstOrDefault(t => t.TransactionType == "شراء آجل" || t.TransactionType == "آجل"),
            transactions.FirstOrDefault(t => t.TransactionType == "شراء نقدي"),
            transactions.FirstOrDefault(t => t.TransactionType == "شراء خدمات"));
    }
}
