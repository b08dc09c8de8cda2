/*
 * Shows a closed session read-only through the view model set as DataContext; the dialog itself
 * only builds its layout and closes.
 */
using System.Windows;

namespace pos_app.Screens.Treasury.Dialogs;

/// <summary>
/// Read-only receipt of a closed cash-control session: opening
/// float, per-method total+count lines, expected/actual/difference, and the late
/// cash-correction adjustment / corrected difference when present.
/// </summary>
public partial class ClosedSessionDialog : Shared.Base.BaseResponsiveDialog
{
    public ClosedSessionDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor, so InitializeComponent runs before the DataContext
    /// is set.
    /// </summary>
    public ClosedSessionDialog(ClosedSessionViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
