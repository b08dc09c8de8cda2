/*
 * Builds a diagnostics file through a collector, reports where it was saved and how large it is,
 * and lets the user open its folder. Every long action runs under IsBusy. IsBusy disables the
 * collect and send commands and is reset in a finally block, so a failure cannot leave the buttons
 * stuck. CollectCoreAsync serves the collect button and both send routes, and it signals failure
 * by returning null after setting ErrorMessage. The constructor must call InitRemote, because the
 * remote commands are created there.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Screens.Settings.Diagnostics;

/// <summary>
/// تبويب التشخيص: تجميع ملف، إظهار مكانه، وإرساله للدعم.
/// </summary>
public partial class DiagnosticsTabViewModel : BaseViewModel
{
    private bool _isBusy;
    private string _busyText = "";
    private string _resultPath = "";
    private string _resultSize = "";
    private string _errorMessage = "";
    private string _sendResult = "";
    private bool _sendOk;

    public bool IsBusy
    {
        get => _isBusy;
        // Only a real change re-queries every command's canExecute, so the collect and send
        // buttons disable and re-enable as soon as work starts or ends.
        set { if (SetProperty(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    /// <summary>نصّ ما يفعله المجمّع الآن — يظهر أثناء العمل.</summary>
    public string BusyText { get => _busyText; set => SetProperty(ref _busyText, value); }

    public string ResultPath
    {
        get => _resultPath;
        set
        {
            // HasResult and ResultFileName are computed from the path and have no setters, so they
            // are announced here whenever the path changes.
            if (SetProperty(ref _resultPath, value))
            {
                OnPropertyChanged(nameof(HasResult));
                OnPropertyChanged(nameof(ResultFileName));
            }
        }
    }

    public bool HasResult => !string.IsNullOrEmpty(ResultPath);

    /// <summary>اسم الملف على القرص.</summary>
    public string ResultFileName => string.IsNullOrEmpty(ResultPath) ? "" : Path.GetFileName(ResultPath);

    public string ResultSize { get => _resultSize; set => SetProperty(ref _resultSize, value); }

    public string ErrorMessage
    {
        get => _errorMessage;
        // The stored text is whatever FriendlyError.ForPanel returns for the input, and HasError
        // is derived from that stored text rather than from the raw value passed in.
        set { if (SetProperty(ref _errorMessage, FriendlyError.ForPanel(value))) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>نتيجة الإرسال للدعم (نجاح/فشل).</summary>
    public string SendResult
    {
        get => _sendResult;
        set { if (SetProperty(ref _sendResult, FriendlyError.Clean(value))) OnPropertyChanged(nameof(HasSendResult)); }
    }

    public bool HasSendResult => !string.IsNullOrEmpty(SendResult);

    public bool SendOk { get => _sendOk; set => SetProperty(ref _sendOk, value); }

    /// <summary>رقم الدعم الذي يتواصل معه العميل.</summary>
    public string SupportNumber => DiagnosticsSender.SupportForCustomer;

    public ICommand CollectCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand SendWhatsAppCommand { get; }
    public ICommand SendEmailCommand { get; }

    public DiagnosticsTabViewModel()
    {
        // Collect is blocked only by IsBusy. Each send button also needs its route to be
        // reachable, and Open Folder needs a path from a completed collection.
        CollectCommand = new RelayCommand(async _ => await CollectAsync(), _ => !IsBusy);
        OpenFolderCommand = new RelayCommand(_ => OpenFolder(), _ => HasResult);
        SendWhatsAppCommand = new RelayCommand(async _ => await CollectAndSendAsync(false), _ => !IsBusy && WhatsAppReady);
        SendEmailCommand = new RelayCommand(async _ => await CollectAndSendAsync(true), _ => !IsBusy && InternetReady);
        InitRemote();
    }

    private async Task CollectAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        SendResult = "";
        try { await CollectCoreAsync().ConfigureAwait(true); }
        finally { IsBusy = false; BusyText = ""; }
    }

    /// <summary>التجميع بذاته — يعيد مسار الملف الناتج أو null عند الفشل.</summary>
    private async Task<string?> CollectCoreAsync()
    {
        // The previous path, size and error are cleared first, so a failed run never shows a stale
        // file next to its new error.
        ErrorMessage = "";
        ResultPath = "";
        ResultSize = "";
        BusyText = "جارٍ التجهيز...";
        try
        {
            // The Progress object is created on the UI thread, so each status text is posted back
            // to that thread before BusyText changes.
            var progress = new Progress<string>(s => BusyText = s);
            // When the test hook is set it replaces the real collector. ConfigureAwait(true) keeps
            // the property updates below on the UI thread.
            var path = await (CollectorForTest ?? DiagnosticsCollector.CollectAsync)(progress, CancellationToken.None).ConfigureAwait(true);
            ResultPath = path;
            ResultSize = SizeText(path);
            return path;
        }
        catch (Exception ex)
        {
            ErrorMessage = "تعذّر إنشاء ملف التشخيص: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Formats a file length for display: 1,572,864 bytes gives 1.5 megabytes and 512,000 bytes
    /// gives 500 kilobytes, while 1,048,575 bytes rounds to 1024 kilobytes. Any failure, such as a
    /// missing file, yields an empty string.
    /// </summary>
    internal static string SizeText(string path)
    {
        try
        {
            var size = new FileInfo(path).Length;
            return size >= 1_048_576 ? $"{size / 1_048_576.0:F1} ميجابايت" : $"{size / 1024.0:F0} كيلوبايت";
        }
        catch { return ""; }
    }

    private void OpenFolder()
    {
        try
        {
            // The file may have been moved or deleted since it was collected, so its presence is
            // checked before Explorer is launched with the file selected.
            if (!File.Exists(ResultPath))
            {
                ErrorMessage = "الملف لم يعد موجوداً في مكانه.";
                return;
            }
            // الملف محدّد داخل المجلد — يظهر للعميل أين حُفظ
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "explorer.exe", $"/select,\"{ResultPath}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ErrorMessage = "تعذّر فتح المجلد: " + ex.Message;
        }
    }

}
