/*
 * Shows a report's pages in this dialog, lets the user zoom and pick columns, and hands the whole
 * report to printing or to a WhatsApp PDF send. Everything is driven by a ReportSource: a negative
 * TotalPages means all pages come from one BuildAll call; otherwise pages are built one at a time
 * with Build(i, 1), with a dispatcher yield between pages so the window stays responsive. The
 * preview, print and send paths share _source, _docName and the busy flag. A column change swaps
 * in a new source and restarts the preview, and a generation counter stops any build that a newer
 * one overtakes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using pos_app.Shared.Helpers;
using pos_app.Shared.Helpers.Printing;
using pos_app.Shared.Services;

namespace pos_app.Shared.Dialogs;

/// <summary>
/// مُعاينة التَّقرير مع أزرار: طباعة / واتساب.
///
/// الحَلقة:
///   • التَّقرير الصَّغير يُبنى مَرَّة (HFR) — كما هو.
///   • التَّقرير الكَبير: نَبني الصَّفحة تِلو الأُخرى (عدد صَفَحاتِه مَعلوم بالعَدّ الخَفيف)،
///     ونَعرِض أَوَّل ثَلاثين (MaxPreviewPages) فَقط.
///   • «الطِّباعة» تَطبَع كُلّ الصَّفحات — بلا حَدّ.
///   • «واتساب» يَأخُذ كُلّ الصَّفحات — حَدّه 100 صَفحة.
/// </summary>
public partial class ReportPreviewDialog : Window
{
    /// <summary>
    /// Cap on the pages placed in the preview only. With 45 pages, 30 are hosted and the truncation
    /// note still reports all 45. Printing is not bound by this cap.
    /// </summary>
    private const int MaxPreviewPages = 30;

    // ───────── زوم ─────────
    // الزوم بَصَريّ فَقط عبر ScaleTransform — لا يَلمس تَخطيط الصَّفحات ولا الطِّباعة.
    private const double MinZoom = 0.25;
    private const double MaxZoom = 2.0;
    private const double ZoomStep = 0.10;
    /// <summary>
    /// Current scale. SetZoom always keeps it within MinZoom..MaxZoom.
    /// </summary>
    private double _zoom = 1.0;

    /// <summary>
    /// Replaced as a whole when the columns change. Preview and print copy it to a local first, so
    /// a later swap cannot mix two sources within one run.
    /// </summary>
    private pos_app.Shared.Helpers.Printing.ReportSource _source;
    private string _docName;
    private string _whatsappCaption;

    /// <summary>
    /// Null unless the columns constructor was used. OnColumnsChanged does nothing while it is
    /// null.
    /// </summary>
    private readonly IReportColumnsChoice? _columns;

    // جيل بِناء المُعاينة — فَقَط آخر بِناء يُعيد تَفعيل الزِّرَّين.
    private int _buildGeneration;

    // خِلال بِناء المُعاينة/الطِّباعة/واتساب: الزِّران مُعَطَّلان فَقط (لا مُؤَشِّر).
    private bool _busy;
    // True while a print or WhatsApp job runs, so a preview rebuild leaves the buttons disabled.
    private bool _jobBusy;

    // تَغليفات للاختبار (Print + WhatsApp).
    internal static Func<List<Grid>, string, bool>? PrintForTest;
    /// <summary>
    /// When set, these hooks replace the settings lookup and the real sender, so the send path runs
    /// without any messaging.
    /// </summary>
    internal static Func<List<string>?>? RecipientsForTest;
    internal static Func<IList<Grid>, string, string, IList<string>, Task<(int sent, int failed)>>? SendForTest;

    // Parameterless ctor لاختبارات XAML self-test.
    [Obsolete("XAML self-test only")] public ReportPreviewDialog()
    {
        // Only builds the visual tree. No Loaded handler is attached, so no preview build ever
        // runs.
        InitializeComponent();
    }

    /// <summary>
    /// CTOR قَديم (factory) — يَلتَفّ حَول ReportSource.Whole ويُحوّله إلى ctor الجَديد.
    /// كُلّ الصَّفَحات تُبنى مَرَّة واحِدة — للتَّقارير الصَّغيرة.
    /// </summary>
    public ReportPreviewDialog(Func<List<Grid>> pageFactory, string docName, string whatsappCaption)
        : this(ReportSource.Whole(pageFactory), docName, whatsappCaption)
    {
    }

    public ReportPreviewDialog(ReportSource source, string docName, string whatsappCaption)
    {
        InitializeComponent();
        _source = source;
        _docName = docName;
        _whatsappCaption = whatsappCaption;

        TitleText.Text = docName;

        // نَبني الصَّفَحات بَعد الإظهار — async لا يَقفِل Modal حَتَّى على التَّقارير الكَبيرة.
        Loaded += async (_, _) => await BuildPreviewAsync();
    }

    /// <summary>CTOR الجَديد — الأعمِدة + المُعاينة مَعاً، تَغييرات الأعمِدة تُعيد بِناء المُعاينة (ReportSource جَديد).</summary>
    public ReportPreviewDialog(IReportColumnsChoice columns, ReportPreviewContent content)
        : this(content.Source, content.DocName, content.WhatsAppCaption)
    {
        // Assigned after the chained constructor has already hooked Loaded. This works because
        // Loaded fires only once the window is shown.
        _columns = columns;

        // The column list binds to Columns, Header and IsVisible on this object. Its Changed event
        // is what drives the rebuild.
        ColumnsPanel.DataContext = columns;
        ColumnsPanel.Visibility = Visibility.Visible;

        columns.Changed += OnColumnsChanged;
        // Unsubscribing on Closed stops a longer-lived columns object from calling into a closed
        // window.
        Closed += (_, _) => columns.Changed -= OnColumnsChanged;
    }

    /// <summary>
    /// An async void event handler, so every failure, including one thrown by Build(), is caught
    /// here and shown to the user.
    /// </summary>
    private async void OnColumnsChanged(object? sender, EventArgs e)
    {
        if (_columns == null) return;

        try
        {
            // Build runs on the UI thread and returns a fresh source, name and caption together.
            var content = _columns.Build();
            // ReportSource جَديد — لا يَخلُط مع المُعاينة الحاليّة.
            _source = content.Source;
            _docName = content.DocName;
            _whatsappCaption = content.WhatsAppCaption;
            TitleText.Text = _docName;

            await BuildPreviewAsync();
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError("خطأ في تجهيز المعاينة:\n" + ex.Message, "خطأ");
        }
    }

    // ───────────────── بِناء المُعاينة (صَفحة صَفحة) ─────────────────

    /// <summary>
    /// يَبني PagesHost حَسب نَوع المَصدر:
    ///   • صَغير → BuildAll() مَرَّة واحِدة + Take(30).
    ///   • كَبير → عَدّ خَفيف (TotalPages) + Build(i, 1) لِكُلّ صَفحة نَعرضها (≤30).
    /// بَعد كُلّ صَفحة يُعطي dispatch-yield كَي تُرسَم على الشّاشة.
    /// الجَيل يَضمَن أنَّ بِناءً قَديماً يَتوقَّف إذا بَدأ بِناء جَديد.
    /// </summary>
    private async Task BuildPreviewAsync()
    {
        // Each call claims a new generation. An older build still paused at its yield sees the
        // mismatch and stops without hosting more pages.
        int generation = ++_buildGeneration;
        var src = _source;

        PagesHost.Children.Clear();
        TruncationNote.Visibility = Visibility.Collapsed;
        SetBusy(true);

        try
        {
            // A negative TotalPages marks a source that can only build everything at once. The
            // full list is built even though only 30 are shown, and its Count becomes the total.
            if (src.TotalPages < 0) // صَغير (HFR) — كُل الصَّفَحات تُبنى مَرَّة واحِدة
            {
                var all = src.BuildAll();
                foreach (var page in all.Take(MaxPreviewPages))
                {
                    HostPage(page);
                }
                ShowCounts(all.Count);
            }
            else // كَبير — صَفحة صَفحة (≤30 مَعروض)
            {
                int total = src.TotalPages;
                // For 12 pages, all 12 are built. For 500, only indexes 0..29 are built, and
                // ShowCounts still gets 500.
                int shown = Math.Min(MaxPreviewPages, total);

                for (int i = 0; i < shown; i++)
                {
                    PageCountText.Text = $"تجهيز المعاينة… {i + 1:N0} / {shown:N0}";

                    // Build(i, 1) asks for the single page at index i. Every Grid it returns is
                    // hosted.
                    foreach (var page in src.Build(i, 1))
                    {
                        HostPage(page);
                    }

                    // yield: السماح للرَّسم قَبل بَدء الصَّفحة التّالية.
                    await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Loaded);

                    // Checked right after the yield, because that is where another build can
                    // start. Returning skips ShowCounts and leaves the buttons to the newer build.
                    if (generation != _buildGeneration) return; // بِناء أَحدث بَدأ → توقف
                }

                ShowCounts(total);
            }
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError("خطأ في تجهيز المعاينة:\n" + ex.Message, "خطأ");
        }
        finally
        {
            // Only the current build clears busy. An overtaken build leaves the state that the
            // newer build set.
            if (generation == _buildGeneration && !_jobBusy) SetBusy(false);
        }
    }

    /// <summary>للاختبار — يُعاد false أثناء بِناء المُعاينة، true بَعد الانتهاء أو الخَطأ.</summary>
    internal bool IsPreviewReady => !_busy;

    /// <summary>
    /// Wraps each page Grid in a white Border with a shadow, for screen display only.
    /// </summary>
    private void HostPage(Grid page)
    {
        // إطار + ظِلّ خَفيف (نَمَط العَرض لا الطِّباعة).
        var frame = new Border
        {
            Background = Brushes.White,
            Margin = new Thickness(0, 0, 0, 18),
            Child = page,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black, BlurRadius = 16, ShadowDepth = 0, Opacity = 0.30,
            },
        };
        PagesHost.Children.Add(frame);
    }

    private void ShowCounts(int total)
    {
        // A single page shows no count. 1234 pages show "(1,234 …)" in N0 format.
        PageCountText.Text = total > 1 ? $"({total:N0} صَفحة)" : "";

        // The note appears only beyond 30 pages. BuildPreviewAsync collapses it at each start, so
        // rebuilding a smaller report hides it again.
        if (total > MaxPreviewPages)
        {
            TruncationNote.Visibility = Visibility.Visible;
            TruncationText.Text = $"المُعايَنة تَعرِض أَوَّل {MaxPreviewPages} صَفحة من {total:N0} — وسَتُطبَع كُل الصَّفحات.";
        }
    }

    /// <summary>
    /// Both buttons follow the flag. The click handlers also test _busy, so a click that arrives
    /// while busy returns at once.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        PrintButton.IsEnabled = !busy;
        WhatsAppButton.IsEnabled = !busy;
        // لا مُؤَشِّر — الزِّران المُعَطَّلان يَكفيان.
    }

    // ───────────────── زوم — بَصَرياً فَقط، ScaleTransform ─────────────────
    // يُطَبَّق على ZoomTransform وَحده — لا لَمس لـ Width/Height ولا لتَخطيط الطِّباعة.
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => SetZoom(_zoom + ZoomStep);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => SetZoom(_zoom - ZoomStep);
    private void ZoomReset_Click(object sender, RoutedEventArgs e) => SetZoom(1.0);

    private void SetZoom(double z)
    {
        // Clamped to [0.25, 2.0]. From 0.30, zooming out gives 0.20, which is stored as 0.25. From
        // 1.0, zooming in gives 1.1, shown as "110%" because the percentage is rounded to the
        // nearest int.
        _zoom = Math.Max(MinZoom, Math.Min(z, MaxZoom));
        ZoomTransform.ScaleX = _zoom;
        ZoomTransform.ScaleY = _zoom;
        ZoomPercentage.Text = $"{(int)Math.Round(_zoom * 100)}%";
    }

    private void PreviewScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Only Ctrl+wheel zooms, and that event is marked handled. A plain wheel still scrolls.
        if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
        {
            SetZoom(_zoom + (e.Delta > 0 ? ZoomStep : -0.10));
            e.Handled = true;
        }
    }

    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // As a window-level preview handler, this sees Up/Down and the plus/minus keys before any
        // focused child control does.
        base.OnPreviewKeyDown(e);
        switch (e.Key)
        {
            case System.Windows.Input.Key.Up:
            case System.Windows.Input.Key.Add:
            case System.Windows.Input.Key.OemPlus:
                SetZoom(_zoom + ZoomStep);
                e.Handled = true;
                break;
            case System.Windows.Input.Key.Down:
            case System.Windows.Input.Key.Subtract:
            case System.Windows.Input.Key.OemMinus:
                SetZoom(_zoom - ZoomStep);
                e.Handled = true;
                break;
        }
    }

    // ───────────────── طباعة / واتساب ─────────────────

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // The test hook builds all pages synchronously and skips the busy state and error
        // handling.
        if (PrintForTest != null)
        {
            PrintForTest(_source.BuildAll(), _docName);
            return;
        }
        // Source and name are copied before the first await, so a column change during printing
        // cannot alter the job.
        var source = _source;
        var docName = _docName;
        // PageCountText doubles as the progress display for lazy printing. Its earlier text is
        // restored in finally.
        var before = PageCountText.Text;
        SetBusy(true);
        _jobBusy = true;
        // Printing branches on IsLarge rather than on the sign of TotalPages. The large path
        // reports progress text through the callback.
        try
        {
            // التَّقارير الكَبيرة تُطبَع صَفحة صَفحة (PrintReportPagesLazyAsync)؛
            // الصَّغيرة تُبنى كامِلة مَرَّة واحِدة.
            if (!source.IsLarge)
                await PrintHelperExtensions.PrintReportPagesAsync(() => source.BuildAll(), docName);
            else
                await PrintHelperExtensions.PrintReportPagesLazyAsync(source, docName,
                    t => PageCountText.Text = t);
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError("خطأ في الطباعة:\n" + ex.Message, "خطأ");
        }
        finally
        {
            PageCountText.Text = before;
            _jobBusy = false;
            SetBusy(false);
        }
    }

    private async void WhatsApp_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return; // القَفل نَفسه الذي يَمنَع تَشغيل بثّين مُتَوازيَين
        var source = _source;
        var docName = _docName;
        var caption = _whatsappCaption;
        // The limit is checked against the reported TotalPages before any page is built.
        const int MaxPages = 100;
        if (source.TotalPages > MaxPages)
        {
            DialogHelper.ShowWarning(
                $"التقرير أكبر من أن يُرسل عبر واتساب ({source.TotalPages:N0} صفحة، والحدّ {MaxPages}).\n\n" +
                "ضيّق الفترة أو الفلتر، أو اطبعه.", "تحذير");
            return;
        }

        // The test hook wins. Otherwise the recipients are admins with ReceiveDailyReport set and
        // a non-blank phone, trimmed and de-duplicated, so " +x" and "+x" count once. A null
        // recipient list yields an empty list.
        var phones = RecipientsForTest?.Invoke() ?? pos_app.Shared.Services.WhatsAppCentralSettings.Get().AdminRecipients
                            ?.Where(r => r.ReceiveDailyReport && !string.IsNullOrWhiteSpace(r.Phone))
                            .Select(r => r.Phone.Trim())
                            .Distinct().ToList() ?? new List<string>();

        // With no recipients, this returns before busy is set or any page is built.
        if (phones.Count == 0)
        {
            DialogHelper.ShowWarning("لا يوجد مَسؤولون مُعَيَّنون لاستِقبال التَّقارير.\n\n" +
                            "أَضِفهم من: الإعدادات ← واتساب ← المُستلِمون (مَع تَفعيل «استِقبال التَّقرير»).", "تحذير");
            return;
        }

        var before = PageCountText.Text;
        SetBusy(true);
        _jobBusy = true;
        try
        {
            // نَبني كُل الصَّفَحات ونَضُمَّها في PDF واحِد ثمّ نُرسله (مَحصور بـ MaxPages فَوق).
            List<Grid> pages;
            if (source.TotalPages < 0)
            {
                pages = source.BuildAll();
            }
            else
            {
                // Capacity is the page count, though Build may add more than one Grid per index.
                pages = new List<Grid>(source.TotalPages);
                for (int i = 0; i < source.TotalPages; i++)
                {
                    PageCountText.Text = $"تجهيز ملف الواتساب… {i + 1:N0} / {source.TotalPages:N0}";
                    pages.AddRange(source.Build(i, 1));
                    // Yields after each page so the progress text gets painted.
                    await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Loaded);
                }
            }

            // Progress text is restored before the send starts, and again in finally for the
            // failure path.
            PageCountText.Text = before;
            // The name is the cleaned title, a dash, the local time to the minute, and ".pdf".
            var fileName = SafeFileName(docName) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".pdf";
            Task<(int sent, int failed)> sendTask;
            // The test hook receives the same pages, file name, caption and phones as the real
            // sender.
            if (SendForTest != null) sendTask = SendForTest(pages, fileName, caption, phones);
            else sendTask = WhatsAppDocumentSender.SendVisualPagesToManyAsync(pages, fileName, caption, phones, this);
            await sendTask;
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError("خطأ في الإرسال:\n" + ex.Message, "خطأ");
        }
        finally
        {
            PageCountText.Text = before;
            _jobBusy = false;
            SetBusy(false);
        }
    }

    private static string SafeFileName(string s)
    {
        // A null, empty or blank title falls back to a fixed default name.
        if (string.IsNullOrWhiteSpace(s)) return "تقرير";
        // Each invalid file-name character, such as a slash in a title, becomes '-'. The result is
        // cut to 50 characters, so a 70-character title keeps its first 50.
        foreach (var c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '-');
        return s.Length > 50 ? s[..50] : s;
    }

    /// <summary>
    /// The same button is IsCancel, so Esc also closes through this handler.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
