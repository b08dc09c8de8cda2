/*
 * Code-behind for the audit search bar, working against an InventoryAuditDialogViewModel found in
 * DataContext. Key timing goes to a ScanBurstDetector, which tells scanner bursts from typing. On
 * Enter, a scan has its text cut to the scanned span and Arabic-layout characters converted, then
 * the search is submitted with a scan flag. Up, Down and Escape move through or close the results
 * popup. Clicks outside the search border, window deactivation or hiding the bar close the
 * floating results and notice.
 */
using pos_app.Shared.Behaviors;
using pos_app.Shared.Converters;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.Diagnostics;
using pos_app.Screens.Inventory.Dialogs.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace pos_app.Screens.Inventory.Dialogs.Components;

/// <summary>
/// شريط منتجات الجرد (AuditToolbarBorder) في AuditDialog.
/// - يحتوي حقل البحث ونتائجه + أزرار الهواتف والمتبقي وتبديل الحالة.
/// - يربط جدلاً بـ InventoryAuditDialogViewModel عبر DataContext.
/// </summary>
public partial class AuditToolbar : UserControl {
    public AuditToolbar() {
        InitializeComponent();
        // Host window events are attached on Loaded and detached on Unloaded, so a reused control
        // never stays subscribed to a window it left.
        Loaded += (_, _) => HookWindow();
        Unloaded += (_, _) => UnhookWindow();
        // إخفاء الشريط يُغلق نتائج البحث وإشعاره.
        IsVisibleChanged += (_, e) => {
            // The pattern matches only when the new value is false, so becoming visible closes
            // nothing.
            if (e.NewValue is bool v and false) CloseFloating();
        };
    }

    // النافذة المضيفة:
    //    → PreviewMouseDown  - نقرة خارج حقل البحث تُغلق النتائج والإشعار.
    //    → Deactivated       - فقدان النافذة للتفعيل يُغلقهما أيضًا.
    private ScanEntrySpan _scanSpan;
    private Window? _host;
    /// <summary>
    /// Holds keystroke timing across PreviewKeyDown calls; it is reset on every non-character key.
    /// </summary>
    private readonly ScanBurstDetector _burst = new ScanBurstDetector();

    private void HookWindow() {
        var w = Window.GetWindow(this);
        // Compared before the null check, so leaving every window (GetWindow returns null) still
        // unhooks the old host and leaves _host null.
        if (ReferenceEquals(w, _host)) return;
        UnhookWindow();
        _host = w;
        if (_host is null) return;
        _host.PreviewMouseDown += Host_PreviewMouseDown;
        _host.Deactivated += Host_Deactivated;
    }

    private void UnhookWindow() {
        if (_host is null) return;
        _host.PreviewMouseDown -= Host_PreviewMouseDown;
        _host.Deactivated -= Host_Deactivated;
        _host = null;
    }

    private void Host_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
        var vm = Vm;
        // Nothing is open, so the tree walk is skipped for most clicks.
        if (vm is null || (!vm.HasSearchResults && !vm.HasSearchNotice)) return;
        if (e.OriginalSource is DependencyObject src && IsWithin(src, SearchBorder))
            return; // نقرة داخل حقل البحث نفسه
        CloseFloating();
    }

    private void Host_Deactivated(object? sender, EventArgs e) => CloseFloating();

    /// <summary>
    /// إغلاق نتائج البحث وإشعاره.
    /// </summary>
    private void CloseFloating() {
        var vm = Vm;
        if (vm is null) return;
        if (vm.HasSearchResults) vm.CloseSearchResults();
        if (vm.HasSearchNotice) vm.ClearSearchNotice();
    }

    /// <summary>
    /// Walks up from the clicked element to root, using the visual parent for Visual and Visual3D
    /// nodes and the logical parent for content elements that have no visual parent.
    /// </summary>
    private static bool IsWithin(DependencyObject? node, DependencyObject root) {
        while (node != null) {
            if (ReferenceEquals(node, root)) return true;
            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    public TextBox SearchTextBox => SearchBox;

    private InventoryAuditDialogViewModel? Vm => DataContext as InventoryAuditDialogViewModel;

    /// <summary>
    /// تركيز حقل البحث واختيار المحتوى, طلبٌ من خارج العرض نفسه.
    /// </summary>
    public void FocusSearch() {
        // Focus and select-all are queued at Input priority, so they run after the caller's
        // current work instead of inside it.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
            new Action(() => { SearchBox.Focus(); SearchBox.SelectAll(); }));
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e) {
        var vm = Vm;
        if (vm == null) return;

        // Alt chords arrive as Key.System and IME input as Key.ImeProcessed; unwrapping gives the
        // detector the real key.
        Key key = e.Key == Key.System ? e.SystemKey
                : e.Key == Key.ImeProcessed ? e.ImeProcessedKey
                : e.Key;
        if (ScanBurstDetector.IsModifierKey(key)) return; // مفاتيح التعديل لا تُحسب

        // Event timestamp in milliseconds, with Environment.TickCount as fallback when the event
        // carries none.
        int now = e.Timestamp != 0 ? e.Timestamp : Environment.TickCount;
        if (ScanBurstDetector.IsCharKey(key)) {
            // Character keys are timed but never handled, so the character still reaches the
            // TextBox; a fresh scan span is captured whenever OnChar returns true.
            if (_burst.OnChar(now, e.IsRepeat))
                _scanSpan = ScanEntrySpan.At(SearchBox);
            return;
        }

        switch (key) {
            case Key.Enter:
                // Either signal counts: the burst timing or the shared scanner flag.
                bool scan = _burst.IsScanEnter(now) || SmartBarcodeInputBehavior.WasLastInputFromScanner;
                if (scan) {
                    string rep = _burst.HiccupSummary;
                    if (rep != null) AppLog.Info("Scanner", "حقل الجرد: " + rep);
                }
                // Reset before submitting so the next entry starts timing from zero.
                _burst.Reset();
                // Enter is always handled, scan or not, so the TextBox never acts on it.
                e.Handled = true;
                if (scan) {
                    // نُبقي في الحقل ما أدخله الماسح فقط، ونحوّل المدخل العربي إلى مقابله الإنجليزي
                    string q = _scanSpan.Cut(SearchBox.Text ?? string.Empty);
                    if (ArabicToEnglishKeyConverter.ContainsArabic(q))
                        q = ArabicToEnglishKeyConverter.ConvertText(q);
                    // The text is reassigned only when cutting or converting changed it, with the
                    // caret moved to the end.
                    if (q != SearchBox.Text) {
                        SearchBox.Text = q;
                        SearchBox.CaretIndex = q.Length;
                    }
                }

                // The scan flag tells the view model how the query was entered.
                vm.SubmitSearchAsync(scan);
                break;

            case Key.Down:
                _burst.Reset();
                if (vm.HasSearchResults) {
                    vm.MoveSearchSelection( 1);
                    e.Handled = true;
                } else if (vm.ReopenSearchResults()) {
                    e.Handled = true; // إعادة فتح آخر قائمة نتائج
                }
                break;

            case Key.Up:
                _burst.Reset();
                if (vm.HasSearchResults) {
                    vm.MoveSearchSelection(-1);
                    e.Handled = true;
                }
                break;

            case Key.Escape:
                _burst.Reset();
                // Esc تغلق الإشعار أيضًا لا النتائج فقط.
                if (vm.HasSearchResults || vm.HasSearchNotice || !string.IsNullOrEmpty(SearchBox.Text)) {
                    vm.CloseSearchResults();
                    vm.ClearSearchNotice();
                    InventoryScreen.NotifyDialogClosed();
                    e.Handled = true;
                }
                break;

            default:
                // Any other key, such as Backspace or Tab, breaks the burst, so a scan must start
                // over.
                _burst.Reset();
                break;
        }
    }

    // نقر على عنصر نتائج البحث: يختار العنصر تحت المؤشر ويُرسل البحث مباشرة.
    private void SearchResultsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
        var vm = Vm;
        // A click before any result is selected does nothing.
        if (vm == null || vm.SelectedSearchResult == null) return;

        var src = e.OriginalSource as DependencyObject;
        if (src is null) return;
        // Maps the clicked element to its ListBoxItem; clicks on the scrollbar or empty list space
        // find no container and are ignored.
        if (ItemsControl.ContainerFromElement(SearchResultsList, src)
                is not ListBoxItem container) return;
        if (container.DataContext is CountSearchItem item)
            vm.SelectedSearchResult = item;
        e.Handled = true;
        // False because a mouse choice is never a scan.
        vm.SubmitSearchAsync(false);
    }
}
