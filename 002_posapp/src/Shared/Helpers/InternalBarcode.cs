/*
 * Creates and recognises in-store EAN-13 codes made of prefix 20, a ten-digit serial and a check
 * digit. TrySerial is the single recogniser. NextMany uses it to collect taken serials, then fills
 * the lowest free ones through Make.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace pos_app.Shared.Helpers;

/// <summary>
/// باركود داخلي EAN-13 لصنف بلا باركود.
/// </summary>
public static class InternalBarcode
{
    /// <summary>بادئة GS1 محجوزة للاستخدام الداخلي لا يصدر عنها باركود حقيقي.</summary>
    public const string Prefix = "20";

    public const int Length = 13;

    public const long MaxSerial = 9999999999L;

    /// <summary>يصنع باركوداً للتسلسل المعطى.</summary>
    public static string Make(long serial)
    {
        if (serial < 1 || serial > MaxSerial)
        {
            throw new ArgumentOutOfRangeException(nameof(serial));
        }
        // Serial 1 gives 200000000001, whose check digit is 5, so the code is 2000000000015.
        string head = Prefix + serial.ToString("D10", CultureInfo.InvariantCulture);
        return head + CheckDigit(head);
    }

    /// <summary>
    /// الخانة الفاحصة لأول اثنتي عشرة خانة: الخانات في المواضع الفرديّة بوزن ١ وفي الزوجيّة بوزن ٣.
    /// </summary>
    public static char CheckDigit(string twelveDigits)
    {
        if (twelveDigits is not { Length: 12 } || !twelveDigits.All(char.IsDigit))
        {
            throw new ArgumentException("اثنتا عشرة خانة رقمية", nameof(twelveDigits));
        }
        int sum = 0;
        for (int i = 0; i < twelveDigits.Length; i++)
        {
            int d = twelveDigits[i] - '0';
            sum += i % 2 == 0 ? d : d * 3;
        }
        // For 200000000001 the sum is 2 + 1·3 = 5, so the digit is (10 − 5) % 10 = 5. The outer %
        // 10 turns a sum that is already a multiple of ten into 0, not 10.
        return (char)('0' + (10 - sum % 10) % 10);
    }

    /// <summary>
    /// التسلسل إن كان المعطى باركودنا سليماً، وإلّا <c>false</c>.
    /// الخانة الفاحصة الخاطئة ⇐ <c>false</c>: الباركود الخارجي يُرفض لا يُؤخذ قسراً.
    /// </summary>
    public static bool TrySerial(string? barcode, out long serial)
    {
        serial = 0;
        if (barcode is null)
        {
            return false;
        }
        var s = barcode.Trim();
        if (s.Length != Length || !s.StartsWith(Prefix, StringComparison.Ordinal)
            || !s.All(char.IsDigit))
        {
            return false;
        }
        if (CheckDigit(s[..12]) != s[12])
        {
            return false;
        }
        serial = long.Parse(s[Prefix.Length..12], CultureInfo.InvariantCulture);
        // An all-zero serial can pass the check digit but is still refused, since serials start at
        // 1.
        return serial >= 1;
    }

    /// <summary>هل الباركود من تسلسلنا — <see cref="TrySerial"/> دون إخراج.</summary>
    public static bool IsInternal(string? barcode) => TrySerial(barcode, out _);

    /// <summary>
    /// أول باركود داخلي غير مستعمل في المعطى.
    /// </summary>
    public static string Next(IEnumerable<string?> usedBarcodes)
    {
        return NextMany(usedBarcodes, 1)[0];
    }

    /// <summary>
    /// <paramref name="count"/> باركوداً غير مستعمل، بأصغر التسلسلات الشاغرة.
    /// </summary>
    public static IReadOnlyList<string> NextMany(IEnumerable<string?> usedBarcodes, int count)
    {
        var used = new HashSet<long>();
        foreach (var b in usedBarcodes)
        {
            // Codes that are not valid internal ones are ignored, so external barcodes never block
            // a serial.
            if (TrySerial(b, out var serial))
            {
                used.Add(serial);
            }
        }
        var created = new List<string>(Math.Max(0, count));
        long next = 1;
        // Fills the lowest gaps first: used {1, 2, 4} with count 2 gives serials 3 and 5. A count
        // of zero or less returns an empty list, and running past MaxSerial makes Make throw.
        while (created.Count < count)
        {
            if (!used.Contains(next))
            {
                created.Add(Make(next));
            }
            next++;
        }
        return created;
    }
}
