/*
 * Drives the startup recovery screen: the constructor receives the trouble kind, the local copies
 * and an optional cloud copy, and the text and visibility properties are derived from those three.
 * Each action either stays on screen and shows a Problem message, or calls Finish, which stores
 * Result and raises RequestClose for the window to act on. IsBusy is the shared lock: while a
 * restore runs, every command is disabled and the window refuses to close. The caller should read
 * Result after the window has closed; it stays Exit unless an action completes.
 */
using System.IO;
using System.Windows;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Setup;

/// <summary>منطق نافذة استرجاع البيانات (نهاية مسار بدء التشغيل).</summary>
public sealed class DatabaseRecoveryViewModel : BaseViewModel
{
    /// <summary>
    /// RestoreLocalAsync tries these in list order, and LocalCopyText describes the first entry.
    /// </summary>
    private readonly IReadOnlyList<LocalBackupService.LocalCopy> _copies;
    private readonly CloudBackupService.BackupItem? _cloud;
    private readonly DatabaseRecovery.Trouble _trouble;
    private bool _isBusy;

    /// <summary>يفتح مربع التفعيل (كود البطاقة) — تربطه النافذة.</summary>
    public Action? OpenActivation { get; set; }

    public DatabaseRecoveryViewModel(DatabaseRecovery.Trouble trouble,
        IReadOnlyList<LocalBackupService.LocalCopy> copies, CloudBackupService.BackupItem? cloud)
    {
        _trouble = trouble;
        _copies = copies;
        _cloud = cloud;

        // Each CanExecute checks IsBusy, which is why the IsBusy setter re-queries all five
        // commands.
        RestoreLocalCommand = new RelayCommand(async () => await RestoreLocalAsync(), () => !IsBusy && HasLocalCopy);
        RestoreCloudCommand = new RelayCommand(async () => await RestoreCloudAsync(), () => !IsBusy && HasCloudCopy);
        ReactivateCommand = new RelayCommand(Reactivate, () => !IsBusy);
        ContinueEmptyCommand = new RelayCommand(ContinueEmpty, () => !IsBusy);
        CloseCommand = new RelayCommand(() => Finish(Outcome.Exit), () => !IsBusy);
    }

    /// <summary>
    /// Starts as Exit, so closing without a completed action reports Exit.
    /// </summary>
    public Outcome Result { get; private set; } = Outcome.Exit;

    /// <summary>يغلق نافذة العرض وحدها، من أي خيط.</summary>
    public event Action? RequestClose;

    /// <summary>
    /// The guarded NoKey arm must stay above the plain NoKey arm, because arms are tried top to
    /// bottom; otherwise a foreign-machine NoKey would get the generic text.
    /// </summary>
    public string Title => _trouble switch
    {
        DatabaseRecovery.Trouble.Missing => "لم نجد بيانات المحل على هذا الجهاز",
        DatabaseRecovery.Trouble.NoKey when Activation.IsForeignMachine => "هذه البيانات من جهازٍ آخر",
        DatabaseRecovery.Trouble.NoKey => "البرنامج لا يستطيع فتح بيانات المحل",
        _ => "بيانات المحل على هذا الجهاز لا تُقرأ"
    };

    /// <summary>
    /// The key is the trouble plus whether any backup exists. The foreign-machine arm comes first,
    /// so it wins whether or not backups exist. Any trouble other than NoKey with no backup falls
    /// through to the last arm.
    /// </summary>
    public string Body => (_trouble, HasLocalCopy || HasCloudCopy) switch
    {
        (DatabaseRecovery.Trouble.NoKey, _) when Activation.IsForeignMachine =>
            "لا تُفتح على هذا الجهاز. فعّل النسخة على الجهاز الذي سُجّلت عليه، ثم انقلها إلى هنا " +
            "بنسخة الفلاشة. وإن تعطّل ذلك الجهاز فاتصل بالدعم. لا تحذف أي ملف.",
        (DatabaseRecovery.Trouble.NoKey, true) =>
            "استرجع النسخة المحفوظة، أو أعد التفعيل بكود بطاقتك إن كانت لديك بطاقة. الملف الحالي يبقى محفوظاً جانباً.",
        (DatabaseRecovery.Trouble.NoKey, false) =>
            "أعد التفعيل بكود بطاقتك كي يفتحها البرنامج، أو اتصل بالدعم ولا تحذف أي ملف.",
        (_, true) => _trouble == DatabaseRecovery.Trouble.Missing
            ? "توجد نسخة محفوظة من بياناتك. ما سُجّل بعد تاريخها لن يظهر."
            : "قد يكون السبب انقطاع الكهرباء أو خللاً في القرص. الملف الحالي يبقى محفوظاً جانباً، وما سُجّل بعد تاريخ النسخة لن يظهر.",
        _ => "لا توجد نسخة محفوظة يمكن استرجاعها الآن. اتصل بالدعم ولا تحذف أي ملف."
    };

    public bool HasLocalCopy => _copies.Count > 0;
    public string LocalCopyText => HasLocalCopy ? CopyLine(_copies[0].Date, _copies[0].Size) : "";
    public bool HasCloudCopy => _cloud != null;
    public string CloudCopyText => _cloud == null ? "" : CopyLine(_cloud.Uploaded, _cloud.Size);

    /// <summary>
    /// Hidden on a foreign machine, which matches the Body text that sends the user to the
    /// registered machine instead.
    /// </summary>
    public bool ShowReactivate => _trouble == DatabaseRecovery.Trouble.NoKey && !Activation.IsForeignMachine;
    public bool ShowContinueEmpty => _trouble == DatabaseRecovery.Trouble.Missing;

    public string SupportLine => "للدعم واتساب: 0" + "218910000000"[3..];

    /// <summary>رمز العطل للدعم.</summary>
    public string FailureCodeLine => "رمز العطل: " + StartupCodes.Code(StartupStage.DatabaseRecovery, DatabaseRecovery.KindOf(_trouble));

    private static string CopyLine(DateTime date, long size) => $"نسخة يوم {date:yyyy-MM-dd} · الحجم {SizeText(size)}";

    /// <summary>
    /// Below one MiB the size is shown in whole KiB, floored and never below 1: 500 bytes gives
    /// 500/1024 = 0, which is raised to 1. From one MiB up it is shown with one decimal: 2621440
    /// bytes gives 2.5.
    /// </summary>
    internal static string SizeText(long size) => size < 1024 * 1024 ? $"{Math.Max(1, size / 1024)} ك.ب" : $"{size / 1024.0 / 1024.0:F1} م.ب";

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Only a real change re-queries the commands, so the buttons disable when a restore
            // starts and re-enable in its finally block.
            if (!SetProperty(ref _isBusy, value))
            {
                return;
            }
            foreach (var command in new System.Windows.Input.ICommand[] { RestoreLocalCommand, RestoreCloudCommand, ReactivateCommand, ContinueEmptyCommand, CloseCommand })
            {
                (command as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    private string _status = "";
    public string Status
    {
        get => _status;
        private set { if (SetProperty(ref _status, value)) OnPropertyChanged(nameof(HasStatus)); }
    }

    public bool HasStatus => _status.Length > 0;

    private string _problem = "";
    public string Problem
    {
        get => _problem;
        // Each message passes through FriendlyError.Clean before it is stored, and HasProblem
        // tests the stored value.
        private set { if (SetProperty(ref _problem, FriendlyError.Clean(value))) OnPropertyChanged(nameof(HasProblem)); }
    }

    public bool HasProblem => _problem.Length > 0;

    public System.Windows.Input.ICommand RestoreLocalCommand { get; }
    public System.Windows.Input.ICommand RestoreCloudCommand { get; }
    public System.Windows.Input.ICommand ReactivateCommand { get; }
    public System.Windows.Input.ICommand ContinueEmptyCommand { get; }
    public System.Windows.Input.ICommand CloseCommand { get; }

    /// <summary>يستعيد أحدث نسخة محلية صالحة ثم يطلب إعادة التشغيل.</summary>
    public async Task RestoreLocalAsync()
    {
        // Repeats the CanExecute conditions for direct calls.
        if (IsBusy || !HasLocalCopy)
        {
            return;
        }
        IsBusy = true;
        Problem = "";
        Status = "جارٍ فحص النسخة...";
        try
        {
            // إن تعذّر استرجاع أحدث نسخة نجرّب ما يليها.
            string? lastError = null;
            foreach (var copy in _copies)
            {
                // Staging runs on a worker thread so the window stays responsive. The await
                // resumes on the calling UI thread, where Finish and the property setters run.
                var result = await Task.Run(() => CloudBackupService.StageLocalCopy(copy.Path, copy.Date, "local"));
                if (result.Success)
                {
                    // Finish only queues the close. The finally block clears IsBusy before that
                    // queued close runs, so the window's Closing handler does not cancel it.
                    Finish(Outcome.Relaunch);
                    return;
                }
                lastError = result.Error;
            }
            // Reached only when every copy failed, and only the last copy's error is shown.
            Problem = "تعذّر استرجاع نسخ هذا الجهاز: " + lastError;
        }
        catch (Exception error)
        {
            Problem = $"تعذّر الاسترجاع: {error.Message}";
        }
        finally
        {
            Status = "";
            IsBusy = false;
        }
    }

    /// <summary>ينزّل نسخة السحابة ويجهّزها لإعادة التشغيل.</summary>
    public async Task RestoreCloudAsync()
    {
        if (IsBusy || _cloud == null)
        {
            return;
        }
        IsBusy = true;
        Problem = "";
        try
        {
            // Created on the UI thread, so each progress report is posted back there before Status
            // is set.
            var progress = new Progress<string>(text => Status = text);
            var result = await CloudBackupService.StageRestoreAsync(_cloud.Key, progress);
            if (result.Success)
            {
                Finish(Outcome.Relaunch);
                return;
            }
            Problem = "تعذّر استرجاع نسخة السحابة: " + result.Error;
        }
        catch (Exception error)
        {
            Problem = $"تعذّر الاسترجاع: {error.Message}";
        }
        finally
        {
            Status = "";
            IsBusy = false;
        }
    }

    private void Reactivate()
    {
        Problem = "";
        try
        {
            // The window binds this to a modal dialog, so the call returns only after that dialog
            // is closed.
            OpenActivation?.Invoke();
        }
        catch (Exception error)
        {
            Problem = "تعذّر فتح نافذة التفعيل: " + error.Message;
            return;
        }
        // ما إن يوجد مفتاح المتجر فقد أُعيد التفعيل.
        if (CloudBackupService.GetShopKeyHex() != null)
        {
            Finish(Outcome.Relaunch);
        }
    }

    private void ContinueEmpty()
    {
        if (DialogHelper.ConfirmDanger(
            "سيفتح البرنامج بلا بيانات، والنسخة المحفوظة تبقى في مكانها.\n\nهل تريد المتابعة بلا بيانات؟",
            "المتابعة بلا بيانات", "المتابعة بلا بيانات", "رجوع"))
        {
            // Declining the confirmation leaves the screen open with nothing changed.
            Finish(Outcome.ContinueEmpty);
        }
    }

    private void Finish(Outcome outcome)
    {
        // Set before RequestClose so the value is already in place when the window closes.
        Result = outcome;
        RequestClose?.Invoke();
    }

    public enum Outcome { Exit, ContinueEmpty, Relaunch, }
}
