/*
 * Pure decisions about where focus goes when arrow keys move it from the product search box into
 * the purchase grid, with no window or dispatcher state, so they can be unit tested.
 * RowFromSearchBox returns a row index or NoMove, and LeavesGridUpward says whether an Up arrow
 * inside the grid hands focus back upward.
 */
using System.Windows.Input;

namespace pos_app.Screens.Purchases.ViewModels;

/// <summary>
/// قرارات خالصة لتنقّل الأسهم من خلية البحث إلى الـ Grid،
/// بلا اعتماد على Dispatcher/النافذة لتغطيتها باختبارات وحدة.
///
/// السلوك:
///   - السهم العلوي ⇒ إلى الصف المحدد إن وُجد، وإلا لا انتقال.
///   - السهم السفلي ⇒ إلى الصف المحدد إن وُجد، وإلا إلى أول صف.
///   - Enter ⇒ لا انتقال.
/// </summary>
public static class PurchaseGridNavigation
{
    /// <summary>لا حركة.</summary>
    public const int NoMove = -1;

    /// <summary>
    /// أين يجب أن يقف التركيز إثر مفتاح من خلية البحث.
    /// يعيد NoMove إذا كانت الصفوف فارغة أو قائمة المقترحات مفتوحة.
    /// </summary>
    public static int RowFromSearchBox(Key key, bool suggestionsOpen, bool searchTextEmpty, int selectedIndex, int rowCount)
    {
        // Both cases return NoMove before the key is looked at.
        if (rowCount <= 0 || suggestionsOpen)
            return NoMove;

        // An index outside 0..rowCount-1 counts as no selection, so with 3 rows and selectedIndex
        // 5, Down goes to row 0 and Up goes nowhere.
        bool hasSelection = selectedIndex >= 0 && selectedIndex < rowCount;
        switch (key)
        {
            case Key.Enter:
                return NoMove;
            case Key.Up:
                return hasSelection ? selectedIndex : NoMove;
            case Key.Down:
                return hasSelection ? selectedIndex : 0;
            default:
                return NoMove;
        }
    }

    /// <summary>
    /// هل السهم العلوي من الصف الأول (أو بلا صف) سيخرج التركيز من الـ Grid إلى الأعلى.
    /// </summary>
    public static bool LeavesGridUpward(Key key, int focusedRowIndex)
        => key == Key.Up && focusedRowIndex <= 0;
}
