/*
 * Shows a loading status that can be set from any thread. A once-a-second dispatcher timer reveals
 * a hint when the status has not changed for _slowAfter. The hint shows slow-load advice normally
 * and a data-critical warning while closing is blocked. The close button does not close the
 * window; it raises CloseRequested for the owner and is ignored while closing is blocked.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace pos_app.Shared.Windows;

public partial class SplashWindow : Window
{
    internal const int SlowHintAfterSeconds = 20;
    internal const string SlowHintText =
        "يستغرق وقتاً أطول من المعتاد. تأكد من الشبكة أو الإنترنت،\nأو اضغط «إغلاق» وحاول لاحقاً.";

    internal const string CriticalHintText =
        "هذه خطوةٌ حسّاسة للبيانات، انتظر حتى تنتهي ولا تُطفئ الجهاز.";

    /// <summary>
    /// Changed only through SetCloseAllowed, which keeps it in step with the button's enabled
    /// state.
    /// </summary>
    bool _closeAllowed = true;

    /// <summary>
    /// Measures time since the last SetStatus, which restarts it.
    /// </summary>
    private readonly Stopwatch _sinceStatusChange = Stopwatch.StartNew();
    private readonly DispatcherTimer _slowTimer;
    /// <summary>
    /// Not readonly, so ShortenSlowHintForTest can replace it.
    /// </summary>
    private TimeSpan _slowAfter = TimeSpan.FromSeconds(SlowHintAfterSeconds);

    public event EventHandler? CloseRequested;

    public SplashWindow()
    {
        InitializeComponent();

        // يلغي أي تصغير
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal; };

        Loaded += (_, _) =>
        {
            // اجلبها للواجهة + أبق الفوكس عليها
            Activate();
            Focus();
        };

        // Background priority runs the ticks after input and rendering work.
        _slowTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _slowTimer.Tick += (_, _) => RefreshHint();
        _slowTimer.Start();
        Closed += (_, _) => _slowTimer.Stop();
    }

    public void SetStatus(string text)
    {
        // Callers on loading threads block until the UI update has been applied.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => SetStatus(text));
            return;
        }
        StatusTextBlock.Text = text;
        _sinceStatusChange.Restart();
        // A new status hides the hint. With the default 20 seconds, the hint returns only if no
        // other status arrives within 20 seconds of this call.
        HintTextBlock.Visibility = Visibility.Collapsed;
    }

    // يمكن استدعاؤها من أي خيط؛ تُنقل إلى خيط الواجهة عند الحاجة
    public void SetCloseAllowed(bool allowed)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => SetCloseAllowed(allowed));
            return;
        }
        _closeAllowed = allowed;
        CloseButton.IsEnabled = allowed;
        // A close request refused during a blocked step leaves the closing label; it goes back
        // with the button so the user can ask again.
        if (allowed) CloseButton.Content = "إغلاق";
        CloseButton.ToolTip = allowed
            ? null
            : "خطوةٌ حسّاسة للبيانات — تنتهي خلال لحظات ثم يمكنك الإغلاق";

        // إن كان التلميح ظاهراً نحدّث نصّه حسب إمكانية الإغلاق
        if (HintTextBlock.Visibility == Visibility.Visible)
            ShowHint();
    }

    private void RefreshHint()
    {
        // For example, at 19.4 seconds the method returns; the first tick at or after 20 seconds
        // shows the hint.
        if (_sinceStatusChange.Elapsed < _slowAfter)
            return;
        ShowHint();
    }

    private void ShowHint()
    {
        HintTextBlock.Text = _closeAllowed ? SlowHintText : CriticalHintText;
        HintTextBlock.Visibility = Visibility.Visible;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Also covers invocations that bypass the disabled button.
        if (!_closeAllowed) return;
        // Disabled and relabelled so a close is requested only once. Only a later
        // SetCloseAllowed(true) re-enables it and restores the label.
        CloseButton.IsEnabled = false;
        CloseButton.Content = "جارٍ الإغلاق…";
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    // ── دوال للاختبار الآلي ──

    // نسخة من آخر حالة (الزر + نص المساعدة)
    internal (bool ButtonEnabled, string ButtonText, bool HintVisible, string HintText) SnapshotForTest()
    {
        return Dispatcher.Invoke(() => (
            CloseButton.IsEnabled,
            CloseButton.Content?.ToString() ?? "",
            HintTextBlock.Visibility == Visibility.Visible,
            HintTextBlock.Text
        ));
    }

    // ينفّذ الضغط على زر الإغلاق عَبر طبقة إتاحة النظام (Invoke provider)
    internal void ClickCloseForTest()
    {
        Dispatcher.Invoke(() =>
        {
            // Clicks through the automation invoke pattern, so the handler runs exactly as it
            // would for a user click.
            var peer = new ButtonAutomationPeer(CloseButton);
            var provider = (IInvokeProvider)peer.GetPattern(PatternInterface.Invoke);
            provider.Invoke();
        });
    }

    internal void RaiseCloseRequestedForTest()
    {
        Dispatcher.Invoke(() => CloseRequested?.Invoke(this, EventArgs.Empty));
    }

    // يُقصّر مهلة ظهور «بطء التحميل» للاختبار
    internal void ShortenSlowHintForTest(TimeSpan after)
    {
        Dispatcher.Invoke(() =>
        {
            // The stopwatch is restarted too, so the shortened delay counts from now.
            _slowAfter = after;
            _sinceStatusChange.Restart();
        });
    }
}
