/*
 * Shows the recovery view model in a borderless, draggable card and supplies the window-side hooks
 * it needs. It binds OpenActivation to a modal activation dialog owned by this window, turns
 * RequestClose into a queued Close, and refuses to close while the view model is busy.
 */
using pos_app.Shared.Services;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace pos_app.Setup;

/// <summary>نافذة الاسترجاع الظاهرة للمستخدم (نهاية مسار بدء التشغيل).</summary>
public partial class DatabaseRecoveryWindow : Window
{
    public DatabaseRecoveryViewModel ViewModel { get; }

    /// <summary>للاختبار البرمجي فقط: تحميل XAML بلا نافذة ظاهرة.</summary>
    [Obsolete("XAML self-test only")]
    public DatabaseRecoveryWindow()
    {
        // Leaves ViewModel and DataContext unset, so the bindings have no source.
        InitializeComponent();
    }

    public DatabaseRecoveryWindow(DatabaseRecoveryViewModel vm)
    {
        InitializeComponent();
        try
        {
            // A failure to load the icon is swallowed so it cannot stop the window from opening.
            Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/Logos/torromex.ico", UriKind.Absolute));
        }
        catch
        {
        }
        ViewModel = vm;
        DataContext = vm;
        vm.OpenActivation = () => new global::pos_app.Licensing.ActivationDialog(new global::pos_app.Licensing.ActivationDialogViewModel(true, null)) { Owner = this }.ShowDialog();
        // The close is queued on the dispatcher, so it works from any thread and runs after the
        // caller's current work, such as clearing IsBusy.
        vm.RequestClose += () => _ = Dispatcher.InvokeAsync(() =>
        {
            try { Close(); } catch { }
        });
        Closing += (_, e) => e.Cancel = vm.IsBusy;
        ContentRendered += (_, _) =>
        {
            // ضمان الظهور فوق النوافذ الأخرى.
            try
            {
                Activate();
                // Setting and then clearing Topmost raises the window without leaving it always on
                // top.
                Topmost = true;
                Topmost = false;
            }
            catch { }
        };
    }

    private void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // DragMove needs the left button held down, so this check and the catch keep the
            // handler from throwing.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
        catch
        {
        }
    }
}
