/*
 * Code-behind for the treasury screen. It keeps TreasuryScreenViewModel's static visibility flag
 * in step with the control and drives the password gate. The box's password goes to the view model
 * by button click or Enter, and the box is cleared and refocused each time it becomes visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using pos_app.Screens.Treasury.Banking;

namespace pos_app.Screens.Treasury;

/// <summary>
/// Native treasury screen: two tabs over one view model. The screen's visibility is
/// passed to the view model, so its refresh only runs while the screen is shown.
/// </summary>
public partial class TreasuryScreen : UserControl
{
    public TreasuryScreen()
    {
        InitializeComponent();
        // The flag is static and rewritten on every visibility change, so the latest change from
        // any instance decides it.
        IsVisibleChanged += (_, _) => TreasuryScreenViewModel.IsScreenVisible = IsVisible;
    }

    // The sensitive surface is unlocked by re-entering the current password; Enter in the
    // password box submits like the button.
    private void GateUnlock_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is TreasuryScreenViewModel vm)
        {
            // The password is read from the box directly because PasswordBox.Password is not a
            // bindable property.
            vm.TryUnlockAsync(GatePasswordBox.Password);
        }
    }

    private void GatePassword_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            GateUnlock_Click(sender, e);
        }
    }

    private void GatePassword_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
        {
            // Clearing on each show keeps an earlier entry from remaining when the gate reappears.
            GatePasswordBox.Clear();
            GatePasswordBox.Focus();
        }
    }
}
