/*
 * The actions the main window's shortcut keys trigger, passed to ExecuteAction by value.
 */
namespace pos_app.Shared.Services.KeyboardShortcuts
{
    /// <summary>The actions the main window's keys trigger.</summary>
    public enum ShortcutAction
    {
        FocusSearch,
        OpenPendingInvoices,
        ToggleQuickMenu,
        Refresh,
        OpenCustomer,
        OpenDiscount,
        HoldInvoice,
        Pay,
        Cancel,
        ToggleFullscreen,
        Help,
    }
}
