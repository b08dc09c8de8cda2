/*
 * Builds the packagings for an imported product. It always includes a single-piece packaging at
 * the piece price, and adds a second carton packaging when the carton holds more than one piece.
 * The carton's price comes from PackagingListRule.Proportional.
 */
using System.Globalization;
using pos_app.Models;

namespace pos_app.Shared.Helpers.ProductImport;

/// <summary>
/// عبوات الصنف المستورَد: «قطعة» بعدد قطع واحد، وثانيةٌ بعدد قطعه لو كان
/// مجمَّعاً — سعرها برياضيات <see cref="PackagingListRule.Proportional"/>.
/// </summary>
public static class ImportPackagings
{
    /// <summary>
    /// العبوات الأولى: «قطعة» (للوحدة) ومعها عبوة أكبر لو عدد قطعها أكثر من
    /// واحد — وإلا فـ«قطعة» وحدها (لا تكرار عبوتين بعدد قطع واحد).
    /// </summary>
    /// <param name="piecePrice">سعر بيع القطعة.</param>
    /// <param name="units">عدد القطع في الكرتونة؛ واحد أو أقلّ يعني القطعة وحدها.</param>
    public static List<ProductPackaging> For(decimal piecePrice, int units)
    {
        var packagings = new List<ProductPackaging>
        {
            new()
            {
                Name = "قطعة",
                UnitsCount = 1,
                SalePrice = piecePrice,
                IsActive = true,
                SortOrder = 0,
            },
        };

        // A units value of one, zero or a negative number yields only the piece packaging, so no
        // two packagings share a unit count.
        if (units > 1)
        {
            // The carton is named with its count in invariant digits, so 12 units gives the name
            // "12" and a sort order after the piece.
            packagings.Add(new ProductPackaging
            {
                Name = units.ToString(CultureInfo.InvariantCulture),
                UnitsCount = units,
                SalePrice = PackagingListRule.Proportional(piecePrice, units),
                IsActive = true,
                SortOrder = 1,
            });
        }

        return packagings;
    }
}
