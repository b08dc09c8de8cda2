/*
 * Shows a document's version history. The header gets the title and a count of edits, with the
 * time and user of the latest one, and the list binds every version, creation included.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using pos_app.Shared.Base;
using pos_app.Shared.Services.DocumentEdit;

namespace pos_app.Shared.Dialogs.DocumentEdit;

/// <summary>عرض سجل نسخ المستند: من عدّل ومتى.</summary>
public partial class DocumentVersionsDialog : BaseResponsiveDialog
{
    public DocumentVersionsDialog()
    {
        InitializeComponent();
    }

    public DocumentVersionsDialog(string title, IReadOnlyList<DocumentVersionInfo> versions) : this()
    {
        HeaderTitle.Text = title;
        var edits = versions.Count(v => !v.IsCreation);
        // Creation entries are excluded, so `last` is null only when `edits` is 0, and the ternary
        // never dereferences it then.
        var last = versions.Where(v => !v.IsCreation).OrderByDescending(v => v.Number).FirstOrDefault();
        HeaderHint.Text = edits == 0
            ? "لم يُعدَّل هذا المستند منذ حفظه."
            : $"عدد التعديلات: {edits} — آخرها {last!.AtText} بواسطة {last.User}";
        VersionsList.ItemsSource = versions;
    }
}
