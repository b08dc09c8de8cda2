/*
 * Names three shortage notice kinds: Error, Added and Found.
 */
using pos_app.Screens.Treasury.Dialogs;
using pos_app.Shared.Dialogs;

namespace pos_app.Screens.Sales.Dialogs
{
    public enum ShortageNoticeKind { Error, Added, Found }
}
