/*
 * Resolves scanned cart or invoice lines, each a barcode plus an optional product id, to active
 * Product rows and builds the error text for lines that cannot be resolved. ResolveAsync runs up
 * to three batched queries in order: active products by id, active products by barcode, then
 * variant barcodes of active parent products. Each stage only tries codes that the earlier stages
 * left unresolved. CheckCartAsync passes the lines to ResolveAsync, and for the first barcode
 * missing from the result it returns MissingMessageAsync, which looks for an inactive product to
 * choose the deleted wording.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services;

/// <summary>
/// حلّ سطور السلّة/الفاتورة إلى منتجاتها <b>الحيّة</b> قبل الحفظ.
///
/// خلفيّة الخطأ: قد تختلف قيمة الباركود المحفوظة في سطر السلّة عن باركود المنتج في
/// قاعدة البيانات، فإذا بُحث بـ<c>Barcode == تلك القيمة</c> فقط لم يتطابق، فتظهر
/// «المنتج … غير موجود في قاعدة البيانات». هنا يُعتمد أوّلاً معرّف الصنف النشط، ثم
/// البحث بالباركود مع ترجيح التطابق الحرفيّ، ثم باركودات المتغيّرات لصنفٍ أبٍ نشط،
/// ويُعاد المنتج <b>من قاعدة البيانات</b>.
/// </summary>
public static class LiveProductResolver
{
    /// <summary>
    /// علامة خطأ «صنف محذوف» الموحَّدة (أداة الصيانة 1.9.1): تُفرِّق رسالة «موجود
    /// لكنّه مؤرشف/محذوف» عن «غير موجود إطلاقاً» في <see cref="MissingMessageAsync"/>.
    /// </summary>
    public const string DeletedMarker = "حُذف من المخزون";

    /// <summary>
    /// نتيجة الحلّ: المنتج الحيّ + الباركود الذي يجب حفظه على السطر.
    /// المنتجات هنا مقروءة بلا تتبّع (AsNoTracking).
    /// </summary>
    public sealed class Resolved
    {
        /// <summary>
        /// ResolveAsync never stores null here, because every entry it adds carries a product it
        /// has already checked.
        /// </summary>
        public Product? Product { get; init; }

        /// <summary>
        /// الباركود الذي يُحفظ على السطر: باركود السطر نفسه إذا طابق باركود الصنف أو
        /// باركود أحد متغيّراته، وإلّا باركود الصنف الحيّ. المنتجات غير النشطة لا تصل أبداً.
        /// </summary>
        public string SaveBarcode { get; init; } = string.Empty;
    }

    // ---------------- الباركود: مطابقة بالمنطوق ----------------

    private static bool SameCode(string? a, string? b)
        => string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

    // ---------------- الحلّ الجماعيّ ----------------

    /// <summary>حلّ قائمة الأسطر (باركودٌ + معرّف صنفٍ) دفعةً واحدة.</summary>
    public static async Task<Dictionary<string, Resolved>> ResolveAsync(
        AppDbContext context, IEnumerable<(string Barcode, int ProductId)> lines)
    {
        // Lines with empty barcodes are dropped, and the rest are grouped by exact, case-sensitive
        // barcode. Each group keeps the first positive product id, or 0 if there is none. Example:
        // ("abc",0) and ("abc",7) give one want ("abc",7), while "ABC" forms its own group.
        var wants = lines
            .Where(l => !string.IsNullOrEmpty(l.Barcode))
            .GroupBy(l => l.Barcode, StringComparer.Ordinal)
            .Select(g => (Code: g.Key, ProductId: g.Select(x => x.ProductId).FirstOrDefault(id => id > 0)))
            .ToList();
        // Keys are the exact barcode strings passed in, so a lookup has to use the same string, as
        // CheckCartAsync does.
        var map = new Dictionary<string, Resolved>(StringComparer.Ordinal);
        if (wants.Count == 0) return map;

        // ① الأساس: المعرّف الباقي — الصنف النشط بمعرّفه.
        var ids = wants.Where(w => w.ProductId > 0).Select(w => w.ProductId).Distinct().ToList();
        if (ids.Count > 0)
        {
            var ownById = (await context.Products.AsNoTracking()
                .Where(p => p.IsActive && ids.Contains(p.Id)).ToListAsync()).ToDictionary(p => p.Id);
            // Wants whose id has no active product fall through to the barcode stages below.
            var owned = wants.Where(w => w.ProductId > 0 && ownById.ContainsKey(w.ProductId)).ToList();
            // Only lines whose barcode differs from the product's own, after trimming and ignoring
            // case, need the variant lookup.
            var drifted = owned.Where(w => !SameCode(ownById[w.ProductId].Barcode, w.Code)).ToList();
            var variantCodes = new HashSet<(int ProductId, string Code)>();
            if (drifted.Count > 0)
            {
                var fIds = drifted.Select(f => f.ProductId).Distinct().ToList();
                var fCodes = drifted.Select(f => f.Code).Distinct().ToList();
                // A single query covers every drifted id and every drifted code together. The
                // per-line set check below then pairs each code with its own product's variants.
                var variants = await context.ProductVariants.AsNoTracking()
                    .Where(v => fIds.Contains(v.ProductId) && fCodes.Contains(v.Barcode))
                    .Select(v => new { v.ProductId, v.Barcode }).ToListAsync();
                // Codes are stored upper-cased so the set check matches regardless of letter case.
                foreach (var v in variants)
                    variantCodes.Add((v.ProductId, v.Barcode.ToUpperInvariant()));
            }
            foreach (var w in owned)
            {
                var p = ownById[w.ProductId];
                // Example: product 7 has barcode X1. A line "x1 " keeps "x1 ", and a line matching
                // a variant of product 7 keeps its own code. A line "OLD" that matches neither is
                // saved as X1.
                bool normalized = !SameCode(p.Barcode, w.Code)
                    && !variantCodes.Contains((p.Id, w.Code.ToUpperInvariant())); // لا يطابق الصنف ولا متغيّراته: خذ باركود القاعدة
                map[w.Code] = new Resolved { Product = p, SaveBarcode = normalized ? p.Barcode : w.Code };
            }
        }

        // ② من بقي بلا حلّ: بحثٌ حيّ بالباركود، بترجيح التطابق الحرفيّ.
        var missing = wants.Where(w => !map.ContainsKey(w.Code)).Select(w => w.Code).ToList();
        if (missing.Count > 0)
        {
            // All remaining codes are looked up in one query, and the loop then chooses a row for
            // each code from those returned.
            var live = await context.Products.AsNoTracking()
                .Where(p => p.IsActive && missing.Contains(p.Barcode)).ToListAsync();
            foreach (var code in missing)
            {
                // An exact ordinal match wins over a trimmed, case-insensitive one when several
                // active products are returned for a code.
                var p = live.FirstOrDefault(x => string.Equals(x.Barcode, code, StringComparison.Ordinal))
                     ?? live.FirstOrDefault(x => SameCode(x.Barcode, code));
                if (p != null) map[code] = new Resolved { Product = p, SaveBarcode = code };
            }
        }

        // ③ ما بقي: باركود متغيّرٍ لصنفٍ أبٍ نشط، بترتيب Id.
        missing = missing.Where(c => !map.ContainsKey(c)).ToList();
        if (missing.Count > 0)
        {
            // Rows are ordered by variant Id, so when several variants match a code, the lowest Id
            // is picked within each match kind below.
            var rows = await context.ProductVariants.AsNoTracking()
                .Where(v => missing.Contains(v.Barcode) && v.Product.IsActive)
                .OrderBy(v => v.Id)
                .Select(v => new { v.Barcode, v.Product })
                .ToListAsync();
            foreach (var code in missing)
            {
                var owner = rows.FirstOrDefault(x => string.Equals(x.Barcode, code, StringComparison.Ordinal))
                         ?? rows.FirstOrDefault(x => SameCode(x.Barcode, code));
                // Codes still unmatched after this stage stay out of the map, which is how
                // CheckCartAsync detects unresolved lines.
                if (owner?.Product != null) map[code] = new Resolved { Product = owner.Product, SaveBarcode = code };
            }
        }

        return map;
    }

    /// <summary>
    /// رسالةٌ موحَّدةٌ لسطرٍ لم يُحلَّ: تفرِّق «صنف محذوف/مؤرشف» (صنف غير نشط بالمعرّف،
    /// أو بالباركود نفسه أو بباركود مدموغ _DELETED_/_MERGED_) عن «غير موجود إطلاقاً».
    /// </summary>
    public static async Task<string> MissingMessageAsync(AppDbContext context, string barcode,
        int productId, string? name, string document = "الفاتورة", bool atSave = true)
    {
        string nothingSaved = atSave ? " — لم يُحفظ شيء" : string.Empty;
        // The trimmed product name is preferred for display, and a blank name falls back to the
        // raw barcode.
        string shown = !string.IsNullOrWhiteSpace(name) ? name!.Trim() : barcode ?? string.Empty;
        bool deleted = false;
        // Any exception in the lookup is swallowed and leaves deleted false, so a failing query
        // still yields the not-found message instead of throwing.
        try
        {
            string code = (barcode ?? string.Empty).Trim();
            // The second check runs only if the first is false. It looks for an inactive product
            // whose barcode is the trimmed code itself, or that code stamped with the product's
            // own id after the _DELETED_ or _MERGED_ prefix.
            deleted = (productId > 0 && await context.Products.AsNoTracking()
                           .AnyAsync(p => p.Id == productId && !p.IsActive))
                   || (code.Length > 0 && await context.Products.AsNoTracking().AnyAsync(p =>
                           !p.IsActive && (p.Barcode == code || p.Barcode == "_DELETED_" + p.Id + "_" + code
                                                             || p.Barcode == "_MERGED_" + p.Id + "_" + code)));
        }
        catch { /* تشخيصُ الرسالة لا يفشل التدفّق */ }
        return deleted
            ? $"الصنف «{shown}» {DeletedMarker}{nothingSaved}.\nاحذف سطره من {document} ثم أعد المحاولة (أو أضِفه من جديد في المخزون بالباركود نفسه)."
            : $"المنتج \"{shown}\" غير موجود في قاعدة البيانات{nothingSaved}.\nاحذف سطره من {document} ثم أعد المحاولة.";
    }

    /// <summary>
    /// <b>بوّابة موحَّدة</b> قبل الحفظ: تُحلّ السلّة كلّها في نطاق خدمات جديد، وتُعيد
    /// رسالة أوّل سطرٍ لم يُحلّ (<see cref="MissingMessageAsync"/>)، وإلّا null.
    /// </summary>
    public static async Task<string?> CheckCartAsync(
        IEnumerable<(string Barcode, int ProductId, string? Name)> lines, string document)
    {
        var list = lines.Where(l => !string.IsNullOrEmpty(l.Barcode)).ToList();
        // When no service provider is available, the check is skipped and reports success by
        // returning null.
        if (list.Count == 0 || App.ServiceProvider is null) return null;
        // The new scope gives this check its own AppDbContext, which is disposed when the method
        // returns after the awaited check has finished.
        using var scope = App.ServiceProvider.CreateScope();
        return await CheckCartAsync(scope.ServiceProvider.GetRequiredService<AppDbContext>(), list, document);
    }

    /// <summary>نسخةٌ مرنةٌ بقاعدةٍ مُعطاةٍ (الواجهة).</summary>
    public static async Task<string?> CheckCartAsync(
        AppDbContext context, IEnumerable<(string Barcode, int ProductId, string? Name)> lines, string document)
    {
        var list = lines.Where(l => !string.IsNullOrEmpty(l.Barcode)).ToList();
        if (list.Count == 0) return null;
        // Barcodes are passed unchanged, so each line is found in the map under its exact string.
        var map = await ResolveAsync(context, list.Select(l => (l.Barcode, l.ProductId)));
        foreach (var l in list)
        {
            // Lines are checked in input order, and only the first unresolved one produces a
            // message. atSave is false, which drops the nothing-saved suffix.
            if (!map.ContainsKey(l.Barcode))
                return await MissingMessageAsync(context, l.Barcode, l.ProductId, l.Name, document, atSave: false);
        }
        return null;
    }

    /// <summary>
    /// يُعيد معرّف أوّل صنفٍ من المعرّفات المُعطاة ليس نشطاً (مؤرشف/محذوف أو غير موجود)؛
    /// وإلّا null.
    /// </summary>
    public static async Task<int?> FirstNoLongerAliveAsync(AppDbContext context, IReadOnlyCollection<int> productIds)
    {
        // One query collects which of the ids are active, so ids with no row at all also count as
        // not alive.
        var active = await context.Products.AsNoTracking()
            .Where(p => p.IsActive && productIds.Contains(p.Id))
            .Select(p => p.Id).ToListAsync();
        // Input order decides which id is returned, and an empty collection returns null. Example:
        // ids [3,5] with only 3 active returns 5.
        foreach (var id in productIds)
            if (!active.Contains(id)) return id;
        return null;
    }
}
