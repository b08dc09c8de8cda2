/*
 * The change-log button of a document list: the count of changes on the page, the unread pill,
 * and a click that opens the log. It shows a ChangeLogBadge, found as the host's Changes.Badge
 * (a ChangeStripViewModel), as Badge, or as the DataContext itself.
 */
using System.Windows.Controls;

namespace pos_app.Shared.Components;

public partial class ChangeLogButton : UserControl
{
    public ChangeLogButton()
    {
        InitializeComponent();
    }
}
