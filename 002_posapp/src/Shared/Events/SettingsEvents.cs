/*
 * Publishes three settings-screen changes through UiEventDispatch: settings saved, a different
 * employee picked in the settings screen, and a changed user list. The first two hand subscribers
 * an AppSettings object to read instead of reloading it, while UsersChanged carries no data.
 */
using System;
using pos_app.Models;

namespace pos_app.Shared.Events;

/// <summary>
/// حدث تغيّر إعدادات التطبيق بعد حفظها — يحمل الإعدادات المحفوظة لتعيد
/// الشاشات المعروضة حالياً قراءتها دون إعادة تشغيل.
/// </summary>
public class SettingsChangedEventArgs : EventArgs
{
    public AppSettings Settings { get; }

    public SettingsChangedEventArgs(AppSettings settings)
    {
        // The constructor does not check for null. The raise methods pass their nullable argument
        // through with the ! operator, which only silences the compiler, so handlers can receive a
        // null Settings.
        Settings = settings;
    }
}

/// <summary>
/// حدث تغيير الموظف المختار في شاشة الإعدادات — يتضمن <see cref="UserId"/>
/// والإعدادات المحسوبة لذلك الموظف و<see cref="UseCustomSettings"/>.
/// </summary>
public class EmployeeSelectionChangedEventArgs : EventArgs
{
    public int? UserId { get; }
    public AppSettings Settings { get; }
    /// <summary>
    /// Forwarded exactly as the raiser gives it, alongside the Settings computed for that employee.
    /// </summary>
    public bool UseCustomSettings { get; }

    public EmployeeSelectionChangedEventArgs(int? userId, AppSettings settings, bool useCustomSettings)
    {
        UserId = userId;
        Settings = settings;
        UseCustomSettings = useCustomSettings;
    }
}

/// <summary>
/// بثّ سطوح الإعدادات: تغيّر الإعدادات بعد الحفظ، وتغيّر الموظف المختار،
/// وتغيّر قائمة المستخدمين.
/// </summary>
public static class SettingsEvents
{
    public static event EventHandler<SettingsChangedEventArgs>? SettingsChanged;

    public static event EventHandler<EmployeeSelectionChangedEventArgs>? EmployeeSelectionChanged;

    /// <summary>تغيرت قائمة المستخدمين.</summary>
    public static event EventHandler? UsersChanged;

    public static void RaiseUsersChanged() => UiEventDispatch.Raise(UsersChanged, EventArgs.Empty);

    /// <summary>إطلاقه آمن الخيط عبر <see cref="UiEventDispatch"/>.</summary>
    public static void RaiseSettingsChanged(AppSettings? settings)
        => UiEventDispatch.Raise(SettingsChanged, new SettingsChangedEventArgs(settings!));

    /// <summary>إطلاقه آمن الخيط — انظر <see cref="RaiseSettingsChanged"/>.</summary>
    public static void RaiseEmployeeSelectionChanged(int? userId, AppSettings? settings, bool useCustomSettings)
        => UiEventDispatch.Raise(
            EmployeeSelectionChanged,
            new EmployeeSelectionChangedEventArgs(userId, settings!, useCustomSettings));
}
