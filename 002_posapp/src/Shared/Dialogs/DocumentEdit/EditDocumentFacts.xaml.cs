/*
 * Code-behind that only loads the layout of the document-date and owning-branch controls.
 */
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Shared.Dialogs.DocumentEdit;

/// <summary>
/// الحقائق الثابتة للمستند أثناء التعديل: تاريخ المستند والفرع المالك.
/// </summary>
public partial class EditDocumentFacts : UserControl
{
    public EditDocumentFacts()
    {
        InitializeComponent();
    }
}
