/*
 * Shows one drawer question with yes and no choices and, when the question asks about a drawer, a
 * list of owners; Choice turns the current selection into a DrawerChoice.
 */
using System.Windows;
using System.Windows.Controls;
using pos_app.Models;
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Components;

public partial class DrawerQuestionPanel : UserControl
{
    private readonly int? _defaultOwnerId;

    public DrawerQuestionPanel()
    {
        InitializeComponent();
    }

    public DrawerQuestionPanel(DrawerQuestion question) : this()
    {
        Question = question;
        _defaultOwnerId = question.DefaultOwnerId;
        CaptionText.Text = question.Caption;
        QuestionText.Text = question.Question;
        YesLabel.Text = question.YesLabel;
        YesHint.Text = question.YesHint;
        NoLabel.Text = question.NoLabel;
        NoHint.Text = question.NoHint;
        if (question.AsksDrawer)
        {
            OwnerBox.ItemsSource = question.Owners;
            // Preselects the owner whose UserId equals DefaultOwnerId, falling back to the first
            // owner.
            OwnerBox.SelectedItem = question.Owners.FirstOrDefault(o => o.UserId == question.DefaultOwnerId)
                                    ?? question.Owners[0];
            OwnerRow.Visibility = Visibility.Visible;
        }
        // Starts on "yes", the landing DialogHelper takes when nothing else is chosen, so a plain
        // confirm does not record the change as having no cash effect.
        YesOption.IsChecked = true;
    }

    public DrawerQuestion Question { get; }

    /// <summary>
    /// Yes gives cash now with the selected owner's id, or the default owner id when none is
    /// selected; No or no selection gives CorrectionOnly with no owner.
    /// </summary>
    public DrawerChoice Choice => YesOption.IsChecked == true
        ? new DrawerChoice(DrawerLanding.CashNow, (OwnerBox.SelectedItem as DrawerOwner)?.UserId ?? _defaultOwnerId)
        : new DrawerChoice(DrawerLanding.CorrectionOnly, null);

    /// <summary>تمكين مالكيّ الدرج فقط حين يختار «نعم» — يمنع ترك قيمة غير مؤكَّدة.</summary>
    private void OnLandingChanged(object sender, RoutedEventArgs e)
    {
        // Named elements may still be unassigned while the XAML loads.
        if (OwnerRow == null || YesOption == null) return;
        OwnerRow.IsEnabled = YesOption.IsChecked == true;
    }
}
