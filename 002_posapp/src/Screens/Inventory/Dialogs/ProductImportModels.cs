using pos_app.Models;

namespace pos_app.Screens.Inventory.Dialogs
{
    /// <summary>
    /// رسائل شريط الحالة بتلوين حسب القصد
    /// </summary>
    public enum ImportMessageKind { None, Info, Success, Warning, Error }

    /// <summary>
    /// عرض العبوة: الأصغر أو الأكبر
    /// </summary>
    public enum PackView { Smallest, Largest }
}
