using pos_app.Models;

namespace pos_app.Screens.Inventory.Dialogs.ViewModels
{
    /// <summary>
    /// حالة حفظ الصف
    /// </summary>
    public enum SaveStatus { NotAudited, Pending, Saving, Saved, Error }
}
