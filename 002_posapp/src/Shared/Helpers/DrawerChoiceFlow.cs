/*
 * Asks the user to confirm a destructive change and, when the document affects cash, which drawer
 * should carry the effect, returning both for the caller to pass to the service. The late variants
 * skip the question entirely when there is no cash effect, and the purchase variant first computes
 * the movement and fetches its drawer impact.
 */
using System.Threading.Tasks;
using pos_app.Shared.Dialogs;
using pos_app.Shared.Services.Drawer;
using pos_app.Shared.Services.PurchaseEdit;

namespace pos_app.Shared.Helpers;

/// <summary>
/// التأكيد المشترك بين الحذف والتعديل: إن كان للمستند أثرٌ نقديّ يُسأل عن الصندوق
/// ويُعاد الخيار للنداء ليمرّره إلى الخدمة؛ وإلا فتأكيدٌ عاديّ.
/// </summary>
public static class DrawerChoiceFlow
{
    public static async Task<(bool Confirmed, DrawerChoice? Drawer)> ConfirmAsync(
        string message, string title, string confirmText,
        DrawerImpact impact, string documentType)
    {
        // A missing impact or one needing no choice gets a plain confirmation, and the drawer is
        // then always null.
        if (impact is null || !impact.NeedsChoice)
            return (DialogHelper.ConfirmDestructive(message, title, confirmText), null);

        // Managers get the owner list from the gateway; other users get an empty list and their
        // own drawer as the default.
        var manager = AccessGate.IsAdminOrNoLogin(App.CurrentUser);
        // العامل لا يرى قائمة المحافظ.
        var owners = manager ? await DrawerOwnersGateway.ListAsync() : new List<DrawerOwner>();
        var question = DrawerRules.QuestionFor(impact, documentType ?? string.Empty, owners);
        if (!manager)
            // الصندوق الافتراضيّ للعامل صندوقه هو.
            question = question with { DefaultOwnerId = DrawerLedger.Owner(App.CurrentUser?.Id) };
        var choice = DialogHelper.ConfirmDestructiveWithDrawer(message, title, confirmText, question);
        // The dialog returns null on cancel, so confirmed is derived from a non-null choice.
        return (choice != null, choice);
    }

    public static async Task<(bool Confirmed, DrawerChoice? Drawer)> ConfirmLateAsync(
        DrawerImpact impact, string documentType, string title, string confirmText)
    {
        // Unlike ConfirmAsync, this reports confirmed without showing any dialog when there is no
        // cash effect.
        if (!impact.NeedsChoice)
            return (true, null);   // لا أثر نقديّ: لا سؤال عن الصندوق
        return await ConfirmAsync(
            DrawerRules.LateText(documentType, impact.DocumentDate, impact.Delta),
            title, confirmText, impact, documentType);
    }

    /// <summary>تأكيد الصندوق لفاتورة شراءٍ أو مرتجع شراء.</summary>
    public static async Task<(bool Confirmed, DrawerChoice? Drawer)> ConfirmLatePurchaseAsync(
        bool isReturn, System.DateTime documentDate, string? paymentMethod, decimal total,
        decimal cashAmount, string title, string confirmText)
    {
        var movement = PurchaseEditPlanner.DrawerOut(paymentMethod, total, cashAmount);
        // The planner's movement is passed as-is for a return and negated for a purchase, and the
        // impact is looked up for the current user and the document's date.
        var impact = await DrawerImpactGateway.ForAsync(isReturn ? movement : -movement,
            App.CurrentUser?.Id, documentDate);
        return await ConfirmLateAsync(impact, isReturn ? "PurchaseReturn" : "Purchase", title, confirmText);
    }
}
