using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Base;

public abstract class BaseResponsiveDialog : Window
{
    private FrameworkElement? _mainContentGrid;
    protected const double ScreenBreathe = 0.97;

    // Test-only override. Non-null → windowed WPF, off screen, no taskbar button.
    internal static Size? SelfTestOffScreenSize;

    protected BaseResponsiveDialog()
    {
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowState = WindowState.Maximized;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromArgb(128, 0, 0, 0));
        FlowDirection = FlowDirection.RightToLeft;
        AllowsTransparency = true;

        if (SelfTestOffScreenSize is { } testSize)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            WindowState = WindowState.Normal;
            Left = -6000;
            Top = -6000;
            Width = testSize.Width;
            Height = testSize.Height;
            ShowActivated = false;
            ShowInTaskbar = false;
        }

        ModalOverlayHelper.EnableModalBlur(this, false);

        Loaded += OnDialogLoaded;
        SizeChanged += OnDialogSizeChanged;

        MouseDown += (s, e) =>
        {
            if (ReferenceEquals(e.OriginalSource, this))
            {
                OnBackgroundClick();
            }
        };

        PreviewKeyDown += (s, e) =>
        {
            if (e.Key == Key.Escape)
            {
                OnEscapePressed();
                e.Handled = true;
            }
        };
    }

    private void OnDialogLoaded(object? sender, RoutedEventArgs e)
    {
        _mainContentGrid = FindName("MainContentGrid") as FrameworkElement;
        ApplyResponsiveScale();
        OnDialogInitialized();
    }

    private void OnDialogSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ApplyResponsiveScale();
    }

    private void ApplyResponsiveScale()
    {
        if (_mainContentGrid is null)
        {
            return;
        }

        double windowWidth = ActualWidth > 0 ? ActualWidth : SystemParameters.PrimaryScreenWidth;
        double windowHeight = ActualHeight > 0 ? ActualHeight : SystemParameters.PrimaryScreenHeight;

        if (windowWidth <= 0 || windowHeight <= 0)
        {
            return;
        }

        // A window that claims its screen is MORE than the screen gets clamped
        // to what's actually visible before anything else sees it.
        windowHeight = VisibleHeight(windowHeight,
                                     SystemParameters.PrimaryScreenHeight,
                                     SystemParameters.WorkArea.Height,
                                     !SelfTestOffScreenSize.HasValue
                                         && WindowState == WindowState.Maximized);

        double scaleFactor = Math.Max(0.67, Math.Min(windowWidth / 1200.0, 1.8));

        // Measure the content at natural (unscaled) size FIRST, then shrink the
        // scale to whatever actually fits the visible height/width — so a tall
        // dialog (like the settings windows) never renders below the visible
        // screen. Measure() with no transform reports the natural desired size.
        _mainContentGrid.LayoutTransform = Transform.Identity;
        _mainContentGrid.Measure(new Size(windowWidth, windowHeight));
        Size desired = _mainContentGrid.DesiredSize;
        if (desired.Width >= 1 && desired.Height >= 1)
        {
            double fitScale = Math.Min(windowWidth * ScreenBreathe / desired.Width,
                                       windowHeight * ScreenBreathe / desired.Height);
            scaleFactor = Math.Min(scaleFactor, fitScale);
        }

        if (scaleFactor <= 0)
        {
            scaleFactor = 0.5;
        }

        _mainContentGrid.LayoutTransform = new ScaleTransform(scaleFactor, scaleFactor);
        OnScaleApplied(scaleFactor);
    }

    /// <summary>The height the dialog can actually occupy. A window that claims
    /// its whole screen is clipped by the Windows work area, and the part below
    /// the work area — where the OK/close buttons live — is drawn and accepts
    /// clicks but never SHOWS on screen. Halving the claim covers a visible
    /// taskbar on either edge of the screen; 0.5 floors the worst case before
    /// the scroll viewers take over.</summary>
    internal static double VisibleHeight(double windowH, double screenH, double workH, bool coversScreen)
    {
        if (!coversScreen || windowH < screenH - 1)
        {
            return windowH;
        }
        double taskbarH = Math.Max(0, screenH - workH);
        return Math.Max(windowH * 0.5, windowH - 2 * taskbarH);
    }

    /// <summary>Re-applies the scale — for dialogs whose content changes size
    /// after load (a logo, a device finishing a slow connect), which is a
    /// content change, not a window resize, so SizeChanged never fires.</summary>
    protected void RefitToScreen()
    {
        ApplyResponsiveScale();
    }

    protected void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        OnCloseButtonClick();
    }

    protected virtual void OnDialogInitialized()
    {
    }

    protected virtual void OnScaleApplied(double scaleFactor)
    {
    }

    protected virtual void OnBackgroundClick()
    {
        SafeClose(false);
    }

    protected virtual void OnEscapePressed()
    {
        SafeClose(false);
    }

    protected virtual void OnCloseButtonClick()
    {
        SafeClose(false);
    }

    public void SafeClose(bool? dialogResult)
    {
        try
        {
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            if (IsLoaded && IsVisible)
            {
                DialogResult = dialogResult;
            }
        }
        catch (InvalidOperationException)
        {
        }
        finally
        {
            Close();
        }
    }
}
