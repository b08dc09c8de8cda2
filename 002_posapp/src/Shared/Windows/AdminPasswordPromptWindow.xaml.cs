/*
 * Modal prompt that returns the typed admin password. Enter or the confirm button copies it into
 * EnteredPassword and sets DialogResult true. Escape or cancel sets DialogResult false and leaves
 * EnteredPassword empty.
 */
using System.Windows;
using System.Windows.Input;


namespace pos_app.Shared.Windows;


public partial class AdminPasswordPromptWindow : Window
{
    public string EnteredPassword { get; private set; } = string.Empty;

    public AdminPasswordPromptWindow()
    {
        InitializeComponent();
        // Focus moves to the password box once the window has loaded, so typing can start at once.
        Loaded += (_, _) => PasswordBox.Focus();
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        EnteredPassword = PasswordBox.Password;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            ConfirmButton_Click(sender, e);
        else if (e.Key == Key.Escape)
            CancelButton_Click(sender, e);
    }
}
