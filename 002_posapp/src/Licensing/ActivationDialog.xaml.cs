/*
 * Runs the licence activation window: a WPF window hosts a view model that checks a 16-character
 * card code, activates online or from a bundle issued by support, binds the database to this
 * device and then offers a cloud restore. The window hands the view model delegates for the
 * clipboard, saving to the desktop and picking a file, plus a close event, so the view model never
 * calls system UI itself. The view model subscribes to LicenseService.StateChanged when it is
 * built and re-raises its derived properties on each change; the window's Closed handler calls
 * Detach to unsubscribe. IsBusy gates every activation path, and Succeeded hides code entry once
 * activation completes.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Licensing;

/// <summary>
/// نافذة التفعيل: إعلان الحالة، حقل الكود، رسالة، التفعيل بلا إنترنت، زرّان.
/// </summary>
public partial class ActivationDialog : Window
{
    /// <summary>
    /// The same instance becomes the DataContext; CodeBox_KeyDown reaches the activate command
    /// through it.
    /// </summary>
    public ActivationDialogViewModel ViewModel { get; }

    /// <summary>
    /// Builds a fresh view model in plain activation mode, with renew false and no note.
    /// </summary>
    public ActivationDialog() : this(new ActivationDialogViewModel()) { }

    public ActivationDialog(ActivationDialogViewModel vm)
    {
        InitializeComponent();
        ViewModel = vm;

        // جسر واجهة ← ملف (الموديل لا يمسّ واجهة النظام).
        vm.CopyToClipboard = text =>
        {
            // Clipboard errors are swallowed, and CopyRequestCommand shows its "copied" message
            // either way.
            try { Clipboard.SetText(text); } catch { }
        };
        // Returns false on any failure so SaveRequestCommand can show an error; File.WriteAllText
        // replaces any desktop file that has the same name.
        vm.SaveTextFile = (name, content) =>
        {
            try
            {
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                File.WriteAllText(Path.Combine(desktop, name), content);
                return true;
            }
            catch { return false; }
        };
        // Returns the whole file text, or null on cancel or a read error; LoadBundleCommand
        // ignores null or blank results and keeps whatever bundle was already pasted.
        vm.PickTextFile = () =>
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "ملف الترخيص|*.txt;*.lic;*.*",
                    Title  = "اختر ملف حزمة الترخيص",
                };
                // Passing this as owner makes the picker modal to the activation window.
                return dlg.ShowDialog(this) == true ? File.ReadAllText(dlg.FileName) : null;
            }
            catch { return null; }
        };
        // CloseCommand cancels any pending restore offer before raising this event.
        vm.RequestClose += () => { try { Close(); } catch { } };
        DataContext = vm;

        // ضبط: الكتابة جاهزة فور الفتح (عادةً الموظّف يُلصق الكود ثم يضغط Enter).
        Loaded += (_, _) => { try { CodeBox.Focus(); } catch { } };
        // SizeToContent grows the window when the message or offline panel appears, so each resize
        // re-checks the bottom edge.
        SizeChanged += (_, _) => KeepOnScreen();
        // LicenseService.StateChanged is a static event, so without Detach it keeps a reference to
        // the view model and keeps notifying it after the window closes.
        Closed += (_, _) => vm.Detach();
    }

    /// <summary>
    /// Only the bottom edge is corrected. For a work area from 0 to 1040 and a window with Top 700
    /// and height 400, the bottom (1100) overflows, so Top becomes 640. Math.Max pins a window
    /// taller than the work area to its top.
    /// </summary>
    private void KeepOnScreen()
    {
        var work = SystemParameters.WorkArea;
        if (Top + ActualHeight > work.Bottom)
            Top = Math.Max(work.Top, work.Bottom - ActualHeight);
    }

    /// <summary>
    /// With WindowStyle None there is no title bar, so dragging the header is the only way to move
    /// the window; DragMove throws unless the left button is down, hence the check and the catch.
    /// </summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
        catch { }
    }

    private void CodeBox_KeyDown(object sender, KeyEventArgs e)
    {
        // The button has IsDefault false, so Enter works only here, and only when the command is
        // enabled (not busy, code entry allowed); Handled stops the key going further.
        if (e.Key == Key.Enter && ViewModel.ActivateCommand.CanExecute(null))
        {
            ViewModel.ActivateCommand.Execute(null);
            e.Handled = true;
        }
    }
}

/// <summary>نافذة التفعيل — الموديل.</summary>
public sealed class ActivationDialogViewModel : BaseViewModel
{
    // سطح الاختبار: بدائل للتفعيل والربط.
    internal static Func<string, string, Task<LicenseActivationResult>>? ActivateForTest;
    /// <summary>
    /// When set, these replace the real activator and database binding calls.
    /// </summary>
    internal static Func<Task<DatabaseBindingResult>>? BindForTest;

    /// <summary>
    /// Renew mode keeps code entry open even on an activated device; a renewNote is shown as an
    /// error and takes the place of the renew hint.
    /// </summary>
    public ActivationDialogViewModel(bool renew = false, string? renewNote = null)
    {
        Renew = renew;
        // The task is discarded; ActivateAsync catches its own exceptions and re-checks the same
        // guards.
        ActivateCommand       = new RelayCommand(() => _ = ActivateAsync(), () => !IsBusy && CanEnterCode);
        ToggleOfflineCommand  = new RelayCommand(ToggleOffline, () => !IsBusy && CanEnterCode);
        CopyRequestCommand    = new RelayCommand(() =>
        {
            // Does nothing until ToggleOffline has built a request.
            if (OfflineRequest.Length > 0) { CopyToClipboard?.Invoke(OfflineRequest); SetInfo("نُسخ الطلب — أرسله للدعم على واتساب."); }
        });
        SaveRequestCommand    = new RelayCommand(() =>
        {
            if (OfflineRequest.Length == 0) return;
            // Comparing with true treats a missing delegate as a failed save.
            if (SaveTextFile?.Invoke("طلب-تفعيل-المنارة.txt", OfflineRequest) == true)
                SetInfo("حُفظ الطلب على سطح المكتب: طلب-تفعيل-المنارة.txt");
            else SetError("تعذّر حفظ الملف.");
        });
        // Only non-blank file text replaces the bundle box.
        LoadBundleCommand     = new RelayCommand(() => { var t = PickTextFile?.Invoke(); if (!string.IsNullOrWhiteSpace(t)) OfflineBundle = t; });
        ActivateOfflineCommand = new RelayCommand(() => _ = ActivateOfflineAsync(), () => !IsBusy && CanEnterCode);
        // Cancelling stops a restore offer that is still waiting, so closing does not leave it
        // running.
        CloseCommand          = new RelayCommand(() => { _restoreOffer?.Cancel(); RequestClose?.Invoke(); });
        // Subscribed here and removed only by Detach.
        LicenseService.StateChanged += OnStateChanged;
        RefreshFromState();
        if (renewNote != null) SetError(renewNote);
        else if (renew) SetInfo("اكتب كود بطاقتك. بياناتك لا تتأثّر.");
    }

    private void OnStateChanged()
    {
        RefreshFromState();
    }

    /// <summary>
    /// These values are read live from LicenseService, so only notifications are needed; the
    /// commands' CanExecute depends on IsActivated through CanEnterCode.
    /// </summary>
    private void RefreshFromState()
    {
        OnPropertyChanged(nameof(Headline));
        OnPropertyChanged(nameof(ChipText));
        OnPropertyChanged(nameof(IsActivated));
        OnPropertyChanged(nameof(ShowCodeEntry));
        OnPropertyChanged(nameof(Title));
        (ActivateCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ToggleOfflineCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ActivateOfflineCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    // ── الحالة المعروضة ──
    public string Title => Renew ? "إعادة التفعيل" : (IsActivated ? "المنارة365 مفعّل" : "تفعيل المنارة365");
    public string Headline => LicenseService.HeadlineAr;
    public string ChipText => LicenseService.ChipTextAr;
    public bool IsActivated => LicenseService.IsActivated;
    public bool Renew { get; }

    /// <summary>
    /// Entry is allowed when not activated, or always in renew mode.
    /// </summary>
    private bool CanEnterCode => !IsActivated || Renew;
    public bool ShowCodeEntry => CanEnterCode && !Succeeded;

    // ── الكود ──
    private string _code = "";
    /// <summary>الكود بصيغته 4×4. يُقصّ الطول الزائد عند اللصق.</summary>
    public string Code
    {
        get => _code;
        set
        {
            // Every assignment, typed or pasted, is stored in canonical form, so the binding
            // echoes the formatted text back to the box.
            var canon = FormatCode(value);
            // Editing the code clears an error but leaves an info message in place.
            if (SetProperty(ref _code, canon) && IsError) ClearMessage();
        }
    }

    /// <summary>
    /// Example: " ab12-cd34 ef56gh78xyz" becomes AB12CD34EF56GH78XYZ (19 characters), is cut to 16
    /// and gives AB12-CD34-EF56-GH78. "abcde" gives (5+3)/4 = 2 groups, ABCD-E; empty input gives
    /// an empty string. char.IsLetterOrDigit also keeps letters outside ASCII.
    /// </summary>
    public static string FormatCode(string? raw)
    {
        var clean = new string((raw ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        if (clean.Length > 16) clean = clean[..16];
        var parts = Enumerable.Range(0, (clean.Length + 3) / 4)
            .Select(i => clean.Substring(i * 4, Math.Min(4, clean.Length - i * 4)));
        return string.Join("-", parts);
    }

    /// <summary>الكود بلا فواصل للإرسال.</summary>
    public static string NormalizeCode(string? raw)
        => new((raw ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    // ── الرسالة ──
    private string _message = "";
    public string Message { get => _message; private set => SetProperty(ref _message, value); }
    private bool _isError;
    public bool IsError { get => _isError; private set => SetProperty(ref _isError, value); }
    /// <summary>
    /// The setters do not raise this property, so SetError, SetInfo and ClearMessage raise it
    /// themselves.
    /// </summary>
    public bool HasMessage => Message.Length > 0;

    // ── التنفيذ ──
    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // A change of busy state updates the button text and re-evaluates all three activation
            // commands.
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(ActivateButtonText));
                (ActivateCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (ActivateOfflineCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (ToggleOfflineCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }
    public string ActivateButtonText => IsBusy ? "جارٍ التفعيل…" : "تفعيل";

    private bool _succeeded;
    public bool Succeeded
    {
        get => _succeeded;
        // Nothing resets this, so after success code entry stays hidden and the close button reads
        // as "continue".
        private set { if (SetProperty(ref _succeeded, value)) { OnPropertyChanged(nameof(CloseButtonText)); OnPropertyChanged(nameof(ShowCodeEntry)); } }
    }
    public string CloseButtonText => Succeeded ? "متابعة" : "إغلاق";

    private bool _showOffline;
    public bool ShowOfflinePanel
    {
        get => _showOffline;
        private set { if (SetProperty(ref _showOffline, value)) OnPropertyChanged(nameof(OfflineLinkText)); }
    }
    public string OfflineLinkText => ShowOfflinePanel ? "إخفاء التفعيل بلا إنترنت" : "لا يوجد إنترنت؟ التفعيل عبر الدعم";
    private string _offlineRequest = "";
    /// <summary>
    /// Set only by ToggleOffline; copy and save do nothing while it is empty.
    /// </summary>
    public string OfflineRequest { get => _offlineRequest; private set => SetProperty(ref _offlineRequest, value); }
    private string _offlineBundle = "";
    public string OfflineBundle { get => _offlineBundle; set => SetProperty(ref _offlineBundle, value); }

    public ICommand ActivateCommand { get; }
    public ICommand ToggleOfflineCommand { get; }
    public ICommand CopyRequestCommand { get; }
    public ICommand SaveRequestCommand { get; }
    public ICommand LoadBundleCommand { get; }
    public ICommand ActivateOfflineCommand { get; }
    public ICommand CloseCommand { get; }

    // جسر واجهة↔ملف (تُعيّنها النافذة؛ الاختبار لا يحتاجها).
    public Action<string>? CopyToClipboard { get; set; }
    public Func<string, string, bool>? SaveTextFile { get; set; }
    public Func<string?>? PickTextFile { get; set; }
    public event Action? RequestClose;

    /// <summary>
    /// Error text goes through FriendlyError.Clean; info text is shown as given.
    /// </summary>
    private void SetError(string m) { Message = FriendlyError.Clean(m); IsError = true; OnPropertyChanged(nameof(HasMessage)); }
    private void SetInfo(string m)  { Message = m; IsError = false; OnPropertyChanged(nameof(HasMessage)); }
    private void ClearMessage()     { Message = ""; IsError = false; OnPropertyChanged(nameof(HasMessage)); }

    /// <summary>معرّف الفرع الأم المحفوظ قبل الربط — لبطاقة عميل.</summary>
    private static string? ReadParentSlug()
    {
        // Any config failure yields null, so client activation still proceeds without a parent
        // branch.
        try { return Configuration.DatabaseConfigManager.LoadConfig()?.ParentSlug; }
        catch { return null; }
    }

    // ─── التنشيط بالإنترنت ───
    public async Task ActivateAsync()
    {
        // The guard is repeated because tests call this method directly, not only through the
        // command.
        if (IsBusy || !CanEnterCode) return;
        var code = NormalizeCode(Code);
        // Separators are ignored, so "ABCD-EFGH-IJKL-MNO" has 15 characters and is rejected before
        // any call is made.
        if (code.Length != 16)
        { SetError("اكتب كود البطاقة كاملاً (16 حرفاً ورقماً)."); return; }

        // Set before the first await so Enter and the buttons are disabled; the finally block
        // resets it on every exit path, early returns included.
        IsBusy = true;
        try
        {
            ClearMessage();
            var edition = BuildInfo.Edition();
            var result = ActivateForTest != null
                ? await ActivateForTest(code, edition)
                : await LicenseActivator.ActivateAsync(code, edition, "", "",
                        edition == "client" ? ReadParentSlug() : null);
            // A failed activation returns before binding, so the database is never bound without a
            // licence.
            if (!result.Success) { SetError(result.ErrorMessage); return; }

            // نسخة العميل لا تربط القاعدة؛ غيرها يربطها مع إبقاء الترخيص عند فشل الربط.
            if (edition != "client")
                await BindKeepingLicenseAsync();

            // Binding failures are only logged, so success is reported even when the database
            // could not be bound.
            Succeeded = true;
            LicenseService.ScheduleUi();
            // The restore offer reports through SetInfo and may replace this message; IsBusy stays
            // true until the offer finishes or is cancelled.
            SetInfo("تم التفعيل بنجاح — النظام مفعّل على هذا الجهاز.");

            // عرض استعادة بيانات هذا الفرع من التخزين السحابي.
            await OfferCloudRestoreAsync();
        }
        catch (Exception ex) { SetError("حدث خطأ غير متوقع: " + ex.Message); }
        finally { IsBusy = false; }
    }

    // ─── التفعيل بلا إنترنت ───
    private void ToggleOffline()
    {
        // Hiding keeps the request and the pasted bundle.
        if (ShowOfflinePanel)
        { ShowOfflinePanel = false; return; }
        var code = NormalizeCode(Code);
        if (code.Length != 16)
        { SetError("اكتب كود البطاقة أوّلاً ليُبنى الطلب."); return; }
        try
        {
            var edition = BuildInfo.Edition();
            // The request is rebuilt from the current code each time the panel opens, so editing
            // the code and reopening gives a new request.
            OfflineRequest = LicenseActivator.BuildOfflineRequest(code, "", "", edition,
                edition == "client" ? ReadParentSlug() : null);
            ClearMessage();
            ShowOfflinePanel = true;
        }
        catch (Exception ex) { SetError("تعذّر بناء الطلب: " + ex.Message); }
    }

    public async Task ActivateOfflineAsync()
    {
        if (IsBusy || !CanEnterCode) return;
        var blob = (OfflineBundle ?? "").Trim();
        if (blob.Length == 0) { SetError("الصق حزمة الترخيص التي وصلتك من الدعم."); return; }

        IsBusy = true;
        try
        {
            ClearMessage();
            // تحقّق مسبق بلا كتابة ولا ربط.
            var pre = LicenseActivator.ActivateFromBundle(blob, false);
            if (!pre.Success) { SetError(pre.ErrorMessage); return; }

            // ترخيص العميل لا يربط القاعدة.
            if (pre.LicenseData?.LicenseType != "CLIENT")
                await BindKeepingLicenseAsync();
            // The licence is written only after binding; if this write fails, the binding has
            // already taken place.
            var result = LicenseActivator.ActivateFromBundle(blob, true);
            if (!result.Success) { SetError(result.ErrorMessage); return; }

            // Offline activation offers no cloud restore.
            Succeeded = true;
            LicenseService.ScheduleUi();
            SetInfo("تم التفعيل بنجاح (بدون إنترنت) — النظام مفعّل على هذا الجهاز.");
        }
        catch (Exception ex) { SetError("خطأ غير متوقع: " + ex.Message); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// ربط القاعدة مع إبقاء الترخيص عند الفشل (يُسجَّل الفشل فقط).
    /// </summary>
    private static async Task BindKeepingLicenseAsync()
    {
        var bind = await BindAsync();
        if (!bind.Success)
        {
            try { StartupLog.Write("Activation",
                "لم يُكتب الربط، والترخيص باقٍ: " + bind.ErrorMessage); }
            catch { }
        }
    }

    /// <summary>
    /// Created for each restore offer and cancelled by CloseCommand; it stays null until an online
    /// activation succeeds.
    /// </summary>
    private CancellationTokenSource? _restoreOffer;

    /// <summary>
    /// بعد تفعيل ناجح: عرض استعادة بيانات الفرع من التخزين السحابي.
    /// الأخطاء تُسجَّل ولا تغيّر حالة التفعيل.
    /// </summary>
    private async Task OfferCloudRestoreAsync()
    {
        _restoreOffer = new CancellationTokenSource();
        try
        {
            // Offer text is routed into the dialog's message area.
            await NewPcRestoreOffer.TryAsync(
                text => SetInfo(text),
                _restoreOffer.Token);
        }
        catch (Exception ex)
        {
            try { StartupLog.Write("Activation",
                "تعذّر عرض الاسترجاع: " + ex.Message); }
            catch { }
        }
    }

    /// <summary>ربط القاعدة بهذا الجهاز.</summary>
    private static async Task<DatabaseBindingResult> BindAsync()
    {
        if (BindForTest != null) return await BindForTest();
        // The scope is disposed when the method ends, so the DbContext lives only for this binding
        // call.
        using var scope = App.ServiceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<Data.AppDbContext>();
        return await DatabaseBindingService.EnsureDatabaseBoundSafelyAsync(db);
    }

    /// <summary>فكّ الاشتراك (يستدعيه إغلاق النافذة أو التنظيف).</summary>
    public void Detach() => LicenseService.StateChanged -= OnStateChanged;
}
