/*
 * Turns a Product into the edit form's text fields and reads those texts back into a
 * ProductFormPlan: which fields changed, their parsed values, and the error messages. FromProduct
 * formats every field once, and WithField reuses it to refresh a single box. PlanEdit compares the
 * current texts with the texts the form was loaded with and parses only what Differs reports as
 * changed; ReadNew parses every field for a new product. Both send every number through Normalize
 * and the Read helpers. Both route mistakes through a local Fail, which keeps the first message as
 * the banner error and one message per field.
 */
using System.Collections.Generic;
using System.Globalization;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs;

/// <summary>
/// Pure logic behind the product screens: load a product into the form's
/// text fields (and put one corrected field back), and read the form back
/// into a change — or into a clean list of mistakes. Shared by
/// "تعديل صنف" and the bulk-entry editor; no WinForms, so it is tested.
///
/// Digits are normalised (Arabic-Indic / Persian → Latin) and "," read as
/// the decimal separator — a آ-ي keyboard types ",". Everything is
/// invariant-culture parsed, so Arab and Western layouts agree.
/// </summary>
public static class ProductEditForm
{
    /// <summary>
    /// Invariant culture is used for formatting and for parsing, so '.' is always the decimal point
    /// in the boxes, whatever the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The form's fields as text — general, sale, supplier, expiry,
    /// packaging and pricing accounts. Quantity loads as its plain display
    /// (24), not the saved 24.000; blank numeric fields load as "".</summary>
    public static ProductFormTexts FromProduct(Product p) => new(
        p.Barcode ?? string.Empty,
        p.Name ?? string.Empty,
        QuantityDisplay.Text(p.Quantity),
        p.PurchasePrice.ToString("F3", Inv),
        p.SalePrice.ToString("F2", Inv),
        p.MinimumQuantity?.ToString(Inv) ?? string.Empty,
        p.ExpiryDay?.ToString(Inv) ?? string.Empty,
        p.ExpiryMonth?.ToString(Inv) ?? string.Empty,
        p.ExpiryYear?.ToString(Inv) ?? string.Empty,
        p.ExpiryReminderDays?.ToString(Inv) ?? string.Empty,
        p.CategoryId);

    /// <summary>Re-load one product field into the text box it shows as
    /// ("قراءة من جدول الأصناف") — the form keeps everything else.</summary>
    public static ProductFormTexts WithField(
        ProductFormTexts t, ProductField f, Product source)
    {
        // Formats the whole source product with the same rules as the first load, so a refreshed
        // box reads exactly as it would after reopening the form.
        var v = FromProduct(source);
        // Only the matching field is replaced, and Expiry copies day, month and year together. Any
        // other value, including None or several flags combined, falls to the discard arm and
        // returns the texts unchanged.
        return f switch
        {
            ProductField.Name => t with { Name = v.Name },
            ProductField.Barcode => t with { Barcode = v.Barcode },
            ProductField.Quantity => t with { Quantity = v.Quantity },
            ProductField.MinimumQuantity => t with { MinimumQuantity = v.MinimumQuantity },
            ProductField.PurchasePrice => t with { PurchasePrice = v.PurchasePrice },
            ProductField.SalePrice => t with { SalePrice = v.SalePrice },
            ProductField.CategoryId => t with { CategoryId = v.CategoryId },
            ProductField.Expiry => t with
            {
                ExpiryDay = v.ExpiryDay, ExpiryMonth = v.ExpiryMonth, ExpiryYear = v.ExpiryYear
            },
            ProductField.ExpiryReminderDays => t with
            {
                ExpiryReminderDays = v.ExpiryReminderDays
            },
            _ => t,
        };
    }

    /// <summary>
    /// An edit form's texts → the change to save, vs what the form was
    /// loaded with.
    ///
    /// Every mistake is COLLECTED — the first also drives the banner error,
    /// and `FieldErrors` carries the rest so each box can show its own
    /// message and outline. Nothing is read while any error stood:
    /// the guard kept that behavior (no half parse yields a change).
    /// </summary>
    public static ProductFormPlan PlanEdit(
        ProductFormTexts loaded, ProductFormTexts now, bool loadedCategoryListed,
        bool barcodeEditable)
    {
        // error holds only the first failure, which drives the banner. errs holds one message per
        // field, and the first one wins, so the three expiry boxes share a single Expiry entry.
        string? error = null;
        var errs = new Dictionary<ProductField, string>();
        void Fail(ProductField field, string message)
        {
            error ??= message;
            errs.TryAdd(field, message);
        }

        // values carries only the changed fields. Untouched properties keep Product's defaults and
        // are told apart by the touched flags, not by their values.
        var values = new Product();
        var touched = ProductField.None;

        // Name is compared raw and ordinally, so a whitespace-only edit still counts as a change;
        // the space-collapsed text is what gets stored.
        if (!string.Equals(now.Name, loaded.Name, System.StringComparison.Ordinal))
        {
            var name = ArabicTextHelper.CollapseSpaces(now.Name);
            if (name.Length == 0)
                Fail(ProductField.Name, "الرجاء إدخال اسم المنتج");
            // The value and the flag are set even after a failure. The final return drops every
            // flag when any error exists, so a half-read form never yields a change.
            values.Name = name;
            touched |= ProductField.Name;
        }
        // When the barcode is not editable, its text is ignored even if it differs.
        if (barcodeEditable)
        {
            // Both sides are trimmed, so adding spaces around the barcode is not a change.
            if (!string.Equals((now.Barcode ?? "").Trim(), (loaded.Barcode ?? "").Trim(),
                    System.StringComparison.Ordinal))
            {
                var barcode = (now.Barcode ?? string.Empty).Trim();
                if (barcode.Length == 0)
                    Fail(ProductField.Barcode, "الرجاء إدخال الباركود");
                values.Barcode = barcode;
                touched |= ProductField.Barcode;
            }
        }
        // Differs compares the read numbers, so '24' against a loaded '24.000' is no change.
        if (Differs(loaded.Quantity, now.Quantity, ReadDouble))
        {
            // A cleared quantity box reads as 0 instead of failing.
            if (ReadDouble(Blank(now.Quantity, "0")) is { } qty)
            {
                values.Quantity = qty;
                touched |= ProductField.Quantity;
            }
            else Fail(ProductField.Quantity, "الكمية يجب أن تكون رقماً — مثال: 12 أو 2.5");
        }
        if (Differs(loaded.PurchasePrice, now.PurchasePrice, ReadDecimal))
        {
            // Blank reads as 0, which passes cost >= 0; a negative or unreadable cost fails.
            if (ReadDecimal(Blank(now.PurchasePrice, "0")) is { } cost && cost >= 0)
            {
                values.PurchasePrice = cost;
                touched |= ProductField.PurchasePrice;
            }
            else Fail(ProductField.PurchasePrice,
                "سعر الشراء يجب أن يكون رقماً (صفراً أو أكثر) — مثال: 4.250");
        }
        if (Differs(loaded.SalePrice, now.SalePrice, ReadDecimal))
        {
            // Blank also reads as 0 here, and 0 fails price > 0, so clearing the sale price is
            // always a mistake.
            if (ReadDecimal(Blank(now.SalePrice, "0")) is { } price && price > 0)
            {
                values.SalePrice = price;
                touched |= ProductField.SalePrice;
            }
            else Fail(ProductField.SalePrice,
                "الرجاء إدخال سعر البيع — رقماً أكبر من صفر");
        }
        if (Differs(loaded.MinimumQuantity, now.MinimumQuantity, ReadDouble))
        {
            // Unlike quantity and the prices, a blank minimum clears the stored value to null.
            if (string.IsNullOrWhiteSpace(now.MinimumQuantity))
            {
                values.MinimumQuantity = null;
                touched |= ProductField.MinimumQuantity;
            }
            else if (ReadDouble(now.MinimumQuantity) is { } minimum)
            {
                values.MinimumQuantity = minimum;
                touched |= ProductField.MinimumQuantity;
            }
            else Fail(ProductField.MinimumQuantity,
                "الحدّ الأدنى يجب أن يكون رقماً — أو اتركه فارغاً");
        }
        // A change in any one of the three expiry boxes re-reads all three, so the date is always
        // saved as the current day, month and year together.
        if (Differs(loaded.ExpiryDay, now.ExpiryDay, ReadInt)
            || Differs(loaded.ExpiryMonth, now.ExpiryMonth, ReadInt)
            || Differs(loaded.ExpiryYear, now.ExpiryYear, ReadInt))
        {
            // The single & (not &&) makes all three reads run even after one fails, so each bad
            // box reports its own message. All three must succeed before any part is stored. A
            // blank box passes with null, and that null is stored for its part.
            if (ReadOptionalInt(now.ExpiryDay, "يوم الصلاحية", out var day,
                    m => Fail(ProductField.Expiry, m))
                & ReadOptionalInt(now.ExpiryMonth, "شهر الصلاحية", out var month,
                    m => Fail(ProductField.Expiry, m))
                & ReadOptionalInt(now.ExpiryYear, "سنة الصلاحية", out var year,
                    m => Fail(ProductField.Expiry, m)))
            {
                values.ExpiryDay = day;
                values.ExpiryMonth = month;
                values.ExpiryYear = year;
                touched |= ProductField.Expiry;
            }
        }
        // تذكير الصلاحية — days BEFORE expiry a date earns its banner; blank =
        // default. Own field, own box.
        if (Differs(loaded.ExpiryReminderDays, now.ExpiryReminderDays, ReadInt)
            && ReadOptionalInt(now.ExpiryReminderDays, "تذكير الصلاحية", out var reminderDays,
                m => Fail(ProductField.ExpiryReminderDays, m)))
        {
            // The && short-circuits, so the reminder is read only when its text differs. A failed
            // read skips this assignment after recording its own field error.
            values.ExpiryReminderDays = reminderDays;
            touched |= ProductField.ExpiryReminderDays;
        }
        // A category change counts when a category is picked, or when clearing is allowed because
        // the loaded category was listed. A null pick is ignored when the loaded category was not
        // listed: loaded 7 and unlisted, now null, gives no change.
        if (now.CategoryId != loaded.CategoryId && (now.CategoryId != null || loadedCategoryListed))
        {
            values.CategoryId = now.CategoryId;
            touched |= ProductField.CategoryId;
        }

        // touched is reported only when error is null; FieldErrors always carries every collected
        // message.
        return new ProductFormPlan(error == null ? touched : ProductField.None, values, error)
        {
            FieldErrors = errs,
        };
    }

    /// <summary>
    /// The add-new screens' text fields → a new product's values, or a
    /// plain message of the first mistake. A product needs a name and a
    /// price; everything else is optional and reads as nothing when blank.
    ///
    /// <paramref name="requireBarcode"/>: true when the barcode is THE
    /// thing that identifies the product (manual add, bulk entry, a camera
    /// result) and blank is a mistake; false when the caller has a fallback
    /// — the add flow issues a product number the moment the barcode comes
    /// back blank.
    /// </summary>
    public static ProductFormPlan ReadNew(ProductFormTexts now, bool requireBarcode)
    {
        // Uses the same collect-everything pattern as PlanEdit: the first message becomes the
        // banner, and each field keeps one message.
        string? error = null;
        var errs = new Dictionary<ProductField, string>();
        void Fail(ProductField field, string message)
        {
            error ??= message;
            errs.TryAdd(field, message);
        }

        var values = new Product();
        // The trimmed barcode is stored even when it is blank and not required.
        values.Barcode = (now.Barcode ?? string.Empty).Trim();
        if (requireBarcode && values.Barcode.Length == 0)
            Fail(ProductField.Barcode, "الرجاء إدخال الباركود");
        values.Name = ArabicTextHelper.CollapseSpaces(now.Name);
        if (values.Name.Length == 0) Fail(ProductField.Name, "الرجاء إدخال اسم المنتج");
        // A blank sale price reads as 0 and fails, so a price is mandatory. Blank quantity and
        // blank purchase price also read as 0, but they pass.
        if (ReadDecimal(Blank(now.SalePrice, "0")) is { } price && price > 0)
            values.SalePrice = price;
        else Fail(ProductField.SalePrice, "الرجاء إدخال سعر البيع — رقماً أكبر من صفر");
        if (ReadDouble(Blank(now.Quantity, "0")) is { } qty) values.Quantity = qty;
        else Fail(ProductField.Quantity, "الكمية يجب أن تكون رقماً — مثال: 12 أو 2.5");
        if (ReadDecimal(Blank(now.PurchasePrice, "0")) is { } cost && cost >= 0)
            values.PurchasePrice = cost;
        else Fail(ProductField.PurchasePrice,
            "سعر الشراء يجب أن يكون رقماً (صفراً أو أكثر) — مثال: 4.250");
        // A blank minimum quantity leaves MinimumQuantity unset instead of failing.
        if (!string.IsNullOrWhiteSpace(now.MinimumQuantity))
        {
            if (ReadDouble(now.MinimumQuantity) is { } minimum)
                values.MinimumQuantity = minimum;
            else Fail(ProductField.MinimumQuantity,
                "الحدّ الأدنى يجب أن يكون رقماً — أو اتركه فارغاً");
        }
        // Each expiry part is read on its own, so a bad day does not stop the month and year from
        // being read. All three parts share the Expiry error slot.
        if (ReadOptionalInt(now.ExpiryDay, "يوم الصلاحية", out var day, m => Fail(ProductField.Expiry, m))) values.ExpiryDay = day;
        if (ReadOptionalInt(now.ExpiryMonth, "شهر الصلاحية", out var month, m => Fail(ProductField.Expiry, m))) values.ExpiryMonth = month;
        if (ReadOptionalInt(now.ExpiryYear, "سنة الصلاحية", out var year, m => Fail(ProductField.Expiry, m))) values.ExpiryYear = year;
        // تذكير الصلاحية — its own read & own box.
        if (ReadOptionalInt(now.ExpiryReminderDays, "تذكير الصلاحية", out var reminderDays,
                m => Fail(ProductField.ExpiryReminderDays, m)))
            values.ExpiryReminderDays = reminderDays;
        // CategoryId is copied as chosen, including null, with no listed check.
        values.CategoryId = now.CategoryId;

        // Every field is flagged, since the whole product is new, but the flags are again returned
        // only when no mistake was found.
        var all = ProductField.None;
        foreach (var f in ProductEditRule.AllFields) all |= f;
        return new ProductFormPlan(error == null ? all : ProductField.None, values, error)
        {
            FieldErrors = errs,
        };
    }

    /// <summary>True when the text reads to a number that differs from what
    /// was loaded with. "5" and "5.000" are the same change; clearing a box
    /// (again or for the first time) is a change; a box nobody touched never.</summary>
    private static bool Differs<T>(string loaded, string now, System.Func<string, T?> read)
        where T : struct
    {
        // Identical texts never count as a change, with null treated as empty; this covers a box
        // nobody touched.
        if (string.Equals(loaded ?? string.Empty, now ?? string.Empty,
                System.StringComparison.Ordinal))
            return false;
        // Both sides are read before the blank check, and a blank side reads as null.
        var before = string.IsNullOrWhiteSpace(loaded) ? null : read(loaded!);
        var after = string.IsNullOrWhiteSpace(now) ? null : read(now!);
        // Exactly one blank side is a change: either clearing a filled box or filling a blank one.
        if (string.IsNullOrWhiteSpace(loaded) != string.IsNullOrWhiteSpace(now))
            return true;
        // Otherwise the read numbers decide: '5' against '5.000' both read 5, so the result is
        // false. If either text is unreadable, the texts already differ, so a change is reported
        // and the caller's own read then fails it.
        return !before.HasValue || !after.HasValue || !before.Value.Equals(after.Value);
    }

    /// <summary>
    /// Used for fields where an empty box means zero rather than nothing.
    /// </summary>
    private static string Blank(string text, string fallback) =>
        string.IsNullOrWhiteSpace(text) ? fallback : text;

    /// <summary>Digits of any script → Latin; "," (a آ-ي keyboard's
    /// separator) → ".".</summary>
    internal static string Normalize(string text)
    {
        // Trims first and then maps character by character, so the output is exactly as long as
        // the trimmed input.
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var c in text.Trim())
        {
            // Arabic-Indic (U+0660–U+0669) and Extended Arabic-Indic (U+06F0–U+06F9) digits map by
            // offset to '0'–'9'. The Arabic decimal separator, the Arabic comma and ',' all become
            // '.'. For example, '١٢٫٥' becomes '12.5'. Because ',' becomes a decimal point,
            // '1,000' reads as 1, never as a thousands group.
            if (c is >= '\u0660' and <= '\u0669') sb.Append((char)('0' + (c - '\u0660')));
            else if (c is >= '\u06F0' and <= '\u06F9') sb.Append((char)('0' + (c - '\u06F0')));
            else if (c is '\u066B' or '،' or ',') sb.Append('.');
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// NumberStyles.Number allows surrounding spaces, a leading sign and one decimal point.
    /// Unparseable or out-of-range text gives null.
    /// </summary>
    internal static decimal? ReadDecimal(string text) =>
        decimal.TryParse(Normalize(text), NumberStyles.Number, Inv, out var v) ? v : null;

    /// <summary>
    /// Only finite results are kept: a value that parses to NaN or infinity reads as null, like any
    /// other bad text.
    /// </summary>
    internal static double? ReadDouble(string text) =>
        double.TryParse(Normalize(text), NumberStyles.Number, Inv, out var v)
        && !double.IsNaN(v) && !double.IsInfinity(v) ? v : null;

    /// <summary>
    /// Only whole numbers are read; '2.5', or a value beyond int range, reads as null. A leading
    /// minus parses, so callers must reject negatives themselves.
    /// </summary>
    internal static int? ReadInt(string text) =>
        int.TryParse(Normalize(text), NumberStyles.Integer, Inv, out var v) ? v : null;

    /// <summary>True when the text is neither blank nor a whole number >= 0.
    /// The bulk read's rule: blank reads as nothing, so only garbage fails.</summary>
    internal static bool BadOptionalInt(string text) =>
        !string.IsNullOrWhiteSpace(text) && (ReadInt(text) is not { } v || v < 0);

    /// <summary>The day / month / year boxes. Blank is "don't touch"; garbage
    /// is a mistake, NOT "clear it".</summary>
    private static bool ReadOptionalInt(
        string text, string label, out int? value, System.Action<string> fail)
    {
        // value stays null on every path except a successful read, so both blank and failed input
        // leave null.
        value = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (ReadInt(text) is { } v && v >= 0) { value = v; return true; }
        // The label is put in front of a shared message, so the day, month, year and reminder
        // boxes each name themselves.
        fail(label + " يجب أن يكون رقماً صحيحاً — أو اتركه فارغاً");
        return false;
    }
}
