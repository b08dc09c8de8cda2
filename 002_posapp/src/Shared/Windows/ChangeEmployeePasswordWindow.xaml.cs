/*
 * Collects a new password for a named employee, with no old-password check; the mode flag changes
 * only the title. NewPassword is set and DialogResult true only when the new password is non-blank
 * and equals the confirmation.
 */
using System;
using System.Windows;
using pos_app.Shared.Helpers;


namespace pos_app.Shared.Windows;


public partial class ChangeEmployeePasswordWindow : Window
{
    public string? NewPassword { get; private set; }

    /// <summary>
    /// Leaves the title empty and the XAML size unscaled.
    /// </summary>
    [Obsolete("XAML self-test only")]
    public ChangeEmployeePasswordWindow()
    {
        InitializeComponent();
    }

    public ChangeEmployeePasswordWindow(string employeeName, bool isChangeMode)
    {
        InitializeComponent();
        TitleText.Text = isChangeMode
            ? "🔐 تغيير كلمة مرور " + employeeName
            : "🔐 تعيين كلمة مرور " + employeeName;
        ApplyResponsiveScale();
        Loaded += (s, e) => NewPasswordBox.Focus();
    }

    private void ApplyResponsiveScale()
    {
        const double baseWidth = 1200;
        var screenWidth = SystemParameters.PrimaryScreenWidth;
        // Uses the same clamp as the admin dialog. A 1366-pixel screen gives about 1.138, so the
        // window is roughly 398 by 296.
        var scale = Math.Max(0.67, Math.Min(screenWidth / baseWidth, 1.8));
        Width = 350 * scale;
        Height = 260 * scale;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NewPasswordBox.Password))
        {
            DialogHelper.ShowWarning("الرجاء إدخال كلمة المرور الجديدة", "تنبيه");
            NewPasswordBox.Focus();
            return;
        }

        if (NewPasswordBox.Password != ConfirmPasswordBox.Password)
        {
            DialogHelper.SafeShow("كلمة المرور وتأكيد كلمة المرور غير متطابقتين", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            // A mismatch clears only the confirmation box, keeping the new entry to retype
            // against.
            ConfirmPasswordBox.Clear();
            ConfirmPasswordBox.Focus();
            return;
        }

        NewPassword = NewPasswordBox.Password;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
