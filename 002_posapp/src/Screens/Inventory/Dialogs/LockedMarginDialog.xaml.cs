/*
 * A modal dialog for entering the locked margin percentage of a packaging with a given unit count.
 * Ask opens it with the current value and returns the new one, or null when cancelled. Enter and
 * Save both go through TrySave. TrySave accepts only a non-negative number that TryMoney can parse
 * and keeps the dialog open with an error otherwise.
 */
using System;
using System.Windows;
using System.Windows.Input;
using pos_app.Shared.Base;

namespace pos_app.Screens.Inventory.Dialogs;

/// <summary>حوار إدخال الهامش المقفل لتعبئة.</summary>
public partial class LockedMarginDialog : BaseResponsiveDialog
{
    /// <summary>
    /// Null until a valid save; Ask returns it only when the dialog result is true.
    /// </summary>
    public decimal? Result { get; private set; }

    public LockedMarginDialog()
    {
        InitializeComponent();
    }

    public LockedMarginDialog(int units, decimal current) : this()
    {
        UnitsText.Text = $"للتعبئة {units}";
        // Written in invariant form without trailing zeros, so 12.50 shows as "12.5" and 15 as
        // "15".
        MarginBox.Text = current.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>يفتح الحوار ويعيد القيمة أو <c>null</c> عند الإلغاء.</summary>
    public static decimal? Ask(Window owner, int units, decimal current)
    {
        var dlg = new LockedMarginDialog(units, current) { Owner = owner };
        return dlg.ShowDialog() == true ? dlg.Result : null;
    }

    protected override void OnDialogInitialized()
    {
        MarginBox.Focus();
        MarginBox.SelectAll();
    }

    private void MarginBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Return)) return;
        // Marking the key handled keeps Enter from reaching any other handler once it has
        // triggered a save.
        e.Handled = true;
        TrySave();
    }

    private void Save_Click(object sender, RoutedEventArgs e) => TrySave();
    private void Cancel_Click(object sender, RoutedEventArgs e) => SafeClose(false);

    private void TrySave()
    {
        if (!PackagingRowViewModel.TryMoney(MarginBox.Text, out var value) || value < 0)
        {
            ErrorText.Text = "اكتب النسبة رقماً — صفر فأكثر";
            ErrorText.Visibility = Visibility.Visible;
            MarginBox.Focus();
            MarginBox.SelectAll();
            return;
        }
        // Math.Round on a decimal uses banker's rounding, so 12.345 is stored as 12.34 and 12.355
        // as 12.36.
        Result = Math.Round(value, 2);
        SafeClose(true);
    }
}
