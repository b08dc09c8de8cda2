/*
 * Opens the shared document change-log dialog, either after fetching changes for given edit and
 * archive ids through DocumentChangeLogGateway, or from cards already built. Both paths end in
 * Show, which hands the dialog to the ShowForTest hook when a test has set one. Otherwise it shows
 * the dialog modally over the application's main window.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using pos_app.Shared.Dialogs.DocumentChanges;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.DocumentChanges;

namespace pos_app.Shared.Services.DocumentChanges;

/// <summary>
///   فتح سجلّ التغييرات المشترك لجميع الشاشات.</summary>
public static class DocumentChangesFlow
{
    /// <summary>
    /// When set, this receives the constructed dialog instead of it being shown, so tests can
    /// inspect it without a modal.
    /// </summary>
    internal static Action<DocumentChangesDialog>? ShowForTest { get; set; }

    public static Task ShowAsync(string title, IReadOnlyCollection<long> editIds, IReadOnlyCollection<int> archiveIds)
        => ShowAsync(new ChangeLogRequest(title, editIds, archiveIds));

    public static async Task ShowAsync(ChangeLogRequest request)
    {
        IReadOnlyList<DocumentChange> changes;
        try
        {
            // A failed read shows a warning, or reaches the connection policy through ShowWarning,
            // and opens nothing.
            changes = await DocumentChangeLogGateway.ChangesAsync(request.EditIds, request.ArchiveIds, request.First);
        }
        catch (Exception ex)
        {
            DialogHelper.ShowWarning($"تعذّرت قراءة سجلّ التغييرات: {ex.Message}", "سجل التغييرات");
            return;
        }
        // Unlike ShowCards, errors while building or showing the dialog are not caught here and
        // reach the awaiting caller.
        Show(new DocumentChangesDialog(request.Title, changes, request.ExpandAll));
    }

    /// <summary>
    ///   فتح السجلّ من بطاقات جاهزة؛ لا يُفتح شيء إن خلت.</summary>
    public static void ShowCards(string title, IReadOnlyList<DocumentChange> cards, bool expandAll = false)
    {
        if (cards == null || cards.Count == 0) return;
        try
        {
            Show(new DocumentChangesDialog(title, cards, expandAll));
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError($"تعذّر فتح سجل التغييرات: {ex.Message}", "خطأ");
        }
    }

    private static void Show(DocumentChangesDialog dialog)
    {
        if (ShowForTest is not null)
        {
            ShowForTest(dialog);
            return;
        }
        // A null MainWindow simply leaves the dialog unowned.
        dialog.Owner = Application.Current?.MainWindow;
        dialog.ShowDialog();
    }
}
