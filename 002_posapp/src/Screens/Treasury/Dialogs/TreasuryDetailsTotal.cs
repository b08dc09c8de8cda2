/*
 * Writes a shift total into a TextBlock as a large figure over a smaller, centered caption that
 * includes the number of rows shown; details dialogs call it through ShowShiftTotal.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using pos_app.Shared.Converters;

namespace pos_app.Screens.Treasury.Dialogs
{
    /// <summary>
    /// المجموع المعروض لنوعٍ تفصيليٍّ حوار تفاصيل التشغيلة — هو دائماً إجماليُّ التشغيلة لذلك النوع، لا أعلى N صفاً.
    /// The total shown for a treasury *details* dialog — always that type's whole-shift sum, never the top-N rows.
    /// </summary>
    internal static class TreasuryDetailsTotal
    {
        public static void Apply(TextBlock target, decimal shiftTotal, int shownRows)
        {
            // Text is emptied and Inlines cleared first, so a repeated call replaces the earlier
            // figure instead of appending to it.
            target.Text = string.Empty;
            target.Inlines.Clear();
            target.Inlines.Add(new Run(shiftTotal.ToString("N2")));
            target.Inlines.Add(new LineBreak());
            // الشرح بحجمٍ أصغر ووزنٍ عادي حتى لا يبدو زوج السطرين كبطاقتين متساويتين
            target.Inlines.Add(new Run($"(تُعرض أحدث {shownRows} عملية — الإجمالي للوردية كلّها)")
            {
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.Normal,
            });
            // وسَّط النصّ — وإلا اصطفّ السطر الثاني إلى الشمال تحت رقمٍ محوريٍّ في وسط بطاقةٍ إطارية
            target.TextAlignment = TextAlignment.Center;
            target.TextWrapping = TextWrapping.Wrap;
        }
    }
}
