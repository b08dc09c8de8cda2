/*
 * The name a dialog aliases MessageBox to, so that its messages go through the app's own dialogs
 * (DialogHelper) rather than the system box. The dialog that aliases it calls no member of it.
 */
namespace pos_app.Shared.Helpers
{
    public static class WpfMessageBox
    {
    }
}
