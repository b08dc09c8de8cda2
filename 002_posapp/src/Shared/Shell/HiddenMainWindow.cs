/*
 * The invisible window that stands as Application.MainWindow while no real main window is up
 * (start-up, login), so a dialog shown then is not taken as the main window and its closing does
 * not end the application. DialogHelper never restores it as the main window.
 */
using System.Windows;

namespace pos_app.Shared.Shell;

public sealed class HiddenMainWindow : Window
{
    public HiddenMainWindow()
    {
        Width = 0;
        Height = 0;
        WindowStyle = WindowStyle.None;
        ShowInTaskbar = false;
        ShowActivated = false;
        Visibility = Visibility.Hidden;
    }
}
