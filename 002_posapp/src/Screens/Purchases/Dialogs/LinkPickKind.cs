using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Purchases.Dialogs
{
    /// <summary>
    /// نوع الاختيار في نافذة الربط
    /// </summary>
    public enum LinkPickKind
    {
        /// <summary>اختيار منتج موجود في المخزن</summary>
        Product,
        /// <summary>باركود جديد</summary>
        NewBarcode,
        /// <summary>اسم جديد</summary>
        NewName,
    }
}
