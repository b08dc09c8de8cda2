/*
 * Shows startup messages and fatal errors above other windows after closing the splash screen.
 * ShowFatal and ConfirmFatal both pass through NoteFatal, which marks FatalShown, logs the failure
 * with its code and appends the code to the cleaned message. Show and Confirm then log and display
 * the text. When FatalDisplayOverride is set, it receives the fatal text instead of any dialog.
 */
using System;
using System.Threading;
using System.Windows;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services;

/// <summary>
/// واجهة رسائل التشغيل.
/// كل رسالة تمرّ من <see cref="FriendlyError"/> قبل أن تُعرَض للمستخدم.
/// </summary>
public static class StartupUi
{
    /// <summary>وسم الرمز في نهاية رسالة العطل.</summary>
    internal const string CodeLabel = "رمز العطل: ";

    /// <summary>
    /// إن وُضع تُسلَّم إليه رسالة العطل الفادح وعنوانها بدل عرضها.
    /// </summary>
    internal static Action<string, string>? FatalDisplayOverride;

    public static MessageBoxResult ShowError(string message, string title = "خطأ - المنارة POS")
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);

    public static MessageBoxResult ShowWarning(string message, string title = "تنبيه - المنارة POS")
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);

    public static MessageBoxResult ShowInfo(string message, string title = "تنبيه - المنارة POS")
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// هل ظهر عطل فادح في هذا التشغيل؟
    /// </summary>
    public static bool FatalShown { get; private set; }

    /// <summary>
    /// يعرض عطلاً فادحاً مع رمزه ويسجّله.
    /// </summary>
    public static MessageBoxResult ShowFatal(
        StartupStage stage,
        StartupFailure kind,
        string message,
        string title = "خطأ - المنارة POS",
        string? reason = null,
        MessageBoxImage icon = MessageBoxImage.Error)
    {
        // The fatal is logged and FatalShown is set before the override check, so both happen even
        // when no dialog appears.
        var display = NoteFatal(stage, kind, message, title, reason);
        if (FatalDisplayOverride is { } sink)
        {
            // With an override the text is only handed over, and OK is returned as if the user had
            // dismissed a box.
            sink(display, title);
            return MessageBoxResult.OK;
        }
        return Show(display, title, MessageBoxButton.OK, icon);
    }

    /// <summary>
    /// مثل السابقة، والنوع يُستنتج من الاستثناء ويُسجَّل نصه سبباً.
    /// </summary>
    public static MessageBoxResult ShowFatal(
        StartupStage stage,
        Exception ex,
        string message,
        string title = "خطأ - المنارة POS",
        MessageBoxImage icon = MessageBoxImage.Error)
        => ShowFatal(stage, StartupCodes.KindOf(ex), message, title, ex.ToString(), icon);

    /// <summary>
    /// عطل فادح بسؤال: يعيد true عند التأكيد. عند وجود <see cref="FatalDisplayOverride"/> يعيد false.
    /// </summary>
    public static bool ConfirmFatal(
        StartupStage stage,
        StartupFailure kind,
        string message,
        string title,
        string confirmText,
        string cancelText,
        string? reason = null)
    {
        // Both paths go through NoteFatal, so a retry question is logged and coded like any other
        // fatal message.
        var display = NoteFatal(stage, kind, message, title, reason);
        if (FatalDisplayOverride is { } sink)
        {
            sink(display, title);
            // The override path returns false, so the startup server check's Flow treats it as the
            // user choosing to close.
            return false;
        }
        return Confirm(display, title, confirmText, cancelText);
    }

    private static string NoteFatal(StartupStage stage, StartupFailure kind, string message, string title, string? reason)
    {
        // FatalShown is set before logging and display, so it stays true even if showing the
        // message fails.
        FatalShown = true;
        var code = StartupCodes.Code(stage, kind);
        var cleaned = FriendlyError.Clean(message);
        try { StartupLog.Write($"FATAL {code} {stage}/{kind} {title}", reason ?? message); } catch { }
        // The user sees the cleaned message, then a blank line, then CodeLabel followed by the
        // code built from stage and kind.
        return cleaned.TrimEnd() + "\n\n" + CodeLabel + code;
    }

    /// <summary>
    /// سؤال تأكيد بعد إغلاق السبلاش. يرجع true عند التأكيد.
    /// </summary>
    public static bool Confirm(string message, string title, string confirmText, string cancelText)
    {
        // Only the first line of the question is logged, and a logging failure never stops the
        // question from being asked.
        try { StartupLog.Write("UI-QUESTION " + title, FirstLine(message)); } catch { }
        try { SplashHost.Instance.Close(); } catch { /* مظهر فقط */ }
        return DialogHelper.Confirm(message, title, confirmText, cancelText);
    }

    public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage icon)
    {
        // filtered reports whether FriendlyError changed the text; the log keeps the full original
        // only in that case.
        var displayed = FriendlyError.Clean(message, out var filtered);
        // السجل يحفظ النص الكامل إن نُظّفت الرسالة، وإلا سطرها الأول.
        try { StartupLog.Write($"UI-MESSAGE [{icon}] {title}", filtered ? message : FirstLine(message)); } catch { }

        // إغلاق السبلاش أولاً حتى لا يغطي الرسالة.
        try { SplashHost.Instance.Close(); } catch { /* مظهر فقط */ }
        return ShowTopmost(displayed, title, buttons, icon);
    }

    /// <summary>
    /// يعرض الرسالة فوق كل النوافذ.
    /// </summary>
    public static MessageBoxResult ShowTopmost(string message, string title, MessageBoxButton buttons, MessageBoxImage icon)
    {
        try
        {
            // خارج خيط STA لا يمكن إنشاء نافذة مالكة.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                // Off an STA thread no WPF owner window can be made, so the box is shown with the
                // ServiceNotification option and no owner.
                return MessageBox.Show(message, title, buttons, icon, MessageBoxResult.None, MessageBoxOptions.ServiceNotification);
            }

            // A zero-size, transparent, topmost window with no taskbar entry is shown only to own
            // the message box, so the box opens above other windows and centred.
            var owner = new Window { Width = 0, Height = 0, WindowStyle = WindowStyle.None, ShowInTaskbar = false, AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent, Topmost = true, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            owner.Show();
            try
            {
                return MessageBox.Show(owner, message, title, buttons, icon);
            }
            finally
            {
                // The owner window is closed whatever the box returns or throws.
                try { owner.Close(); } catch { }
            }
        }
        catch
        {
            // بديل أخير لا يُسقط
            try { return MessageBox.Show(message, title, buttons, icon); } catch { return MessageBoxResult.None; }
        }
    }

    private static string FirstLine(string s)
    {
        // Null or empty input gives an empty string. Otherwise the result is the text before the
        // first line feed, with a trailing carriage return removed.
        if (string.IsNullOrEmpty(s)) return string.Empty;
        var i = s.IndexOf('\n');
        return i < 0 ? s : s.Substring(0, i).TrimEnd('\r');
    }
}
