/*
 * Collects a new admin password in one of two modes. Set mode asks for a new password and its
 * confirmation. Change mode, from the one-argument constructor, first verifies the old password
 * against the given value through PasswordHash.VerifyAsync. NewPassword is filled and DialogResult
 * set true only after every check passes, and the window size is scaled to the primary screen
 * width.
 */
using System;
using System.Windows;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;


namespace pos_app.Shared.Windows;


public partial class ChangeAdminPasswordWindow : Window
{
    private readonly bool _isChangeMode;
    private readonly string? _currentPassword;
    /// <summary>
    /// True while the old password is being verified, so extra Save clicks during the await are
    /// ignored.
    /// </summary>
    private bool _checkingOld;

    public string? NewPassword { get; private set; }

    public ChangeAdminPasswordWindow()
    {
        InitializeComponent();
        _isChangeMode = false;
        TitleText.Text = "🔐 تعيين كلمة المرور";
        ApplyResponsiveScale();
        Loaded += (s, e) => NewPasswordBox.Focus();
    }

    public ChangeAdminPasswordWindow(string currentPassword)
    {
        InitializeComponent();
        _isChangeMode = true;
        _currentPassword = currentPassword;
        TitleText.Text = "🔐 تغيير كلمة المرور";
        OldPasswordPanel.Visibility = Visibility.Visible;
        Height = 350;
        ApplyResponsiveScale();
        Loaded += (s, e) => OldPasswordBox.Focus();
    }

    private void ApplyResponsiveScale()
    {
        const double baseWidth = 1200;
        var screenWidth = SystemParameters.PrimaryScreenWidth;
        // The ratio of screen width to 1200 is clamped to 0.67–1.8. A 1920-pixel screen gives 1.6,
        // so the window is 560 wide and 448 high in set mode, or 560 high in change mode.
        var scale = Math.Max(0.67, Math.Min(screenWidth / baseWidth, 1.8));
        Width = 350 * scale;
        Height = (_isChangeMode ? 350 : 280) * scale;
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_checkingOld) return;

        if (_isChangeMode)
        {
            if (string.IsNullOrWhiteSpace(OldPasswordBox.Password))
            {
                DialogHelper.ShowWarning("الرجاء إدخال كلمة المرور القديمة", "تنبيه");
                OldPasswordBox.Focus();
                return;
            }

            _checkingOld = true;
            bool oldMatches;
            try
            {
                oldMatches = await PasswordHash.VerifyAsync(OldPasswordBox.Password, _currentPassword);
            }
            finally
            {
                _checkingOld = false;
            }

            // The window may have been closed during the await, so nothing further is shown or set
            // in that case.
            if (!IsVisible) return;

            if (!oldMatches)
            {
                DialogHelper.SafeShow("كلمة المرور القديمة غير صحيحة", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                // A wrong old password clears only that box, and the new entries stay.
                OldPasswordBox.Clear();
                OldPasswordBox.Focus();
                return;
            }
        }

        // Blank or whitespace-only passwords are rejected, but the match check below compares
        // exactly, spaces included.
        if (string.IsNullOrWhiteSpace(NewPasswordBox.Password))
        {
            DialogHelper.ShowWarning("الرجاء إدخال كلمة المرور الجديدة", "تنبيه");
            NewPasswordBox.Focus();
            return;
        }

        if (NewPasswordBox.Password != ConfirmPasswordBox.Password)
        {
            DialogHelper.SafeShow("كلمة المرور وتأكيد كلمة المرور غير متطابقتين", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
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
