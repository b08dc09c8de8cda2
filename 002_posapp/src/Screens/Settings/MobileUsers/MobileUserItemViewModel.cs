/*
 * View model for one row in the companion-app staff list. It copies a MobileUser and its
 * permissions into bindable properties. Each setter raises change notices for the read-only
 * properties derived from it, such as role text, subtitle and permission visibility, so the row
 * updates without those properties being set themselves. The safety-stop flag is fixed when the
 * row is created.
 */
using System.Text.Json;
using pos_app.Shared.Base;
using pos_app.Models;

namespace pos_app.Screens.Settings.MobileUsers;

// عَنصر مُفرد في قاعِمة المُستخدمين عَلى الجَوّال
public class MobileUserItemViewModel : BaseViewModel
{
    public int Id { get; }
    public string Username { get; }

    private string _displayName;
    public string DisplayName
    {
        get => _displayName;
        // Dependent notices are raised only when SetProperty reports a real change, so setting the
        // same value again refreshes nothing.
        set { if (SetProperty(ref _displayName, value)) OnPropertyChanged(nameof(SubtitleText)); }
    }

    private bool _isAdmin;
    public bool IsAdmin
    {
        get => _isAdmin;
        set
        {
            if (SetProperty(ref _isAdmin, value))
            {
                OnPropertyChanged(nameof(RoleText));
                // Admins get no permission section, because ShowPermissions is false whenever
                // IsAdmin is true.
                OnPropertyChanged(nameof(ShowPermissions));
                OnPropertyChanged(nameof(SubtitleText));
            }
        }
    }

    private bool _isActive;
    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    private MobileUserPermission _permissions;
    public MobileUserPermission Permissions
    {
        get => _permissions;
        set => SetProperty(ref _permissions, value);
    }

    private int? _linkedUserId;
    public int? LinkedUserId
    {
        get => _linkedUserId;
        set
        {
            if (SetProperty(ref _linkedUserId, value))
            {
                OnPropertyChanged(nameof(IsLinked));
                OnPropertyChanged(nameof(ShowPermissions));
                OnPropertyChanged(nameof(ShowLinkedHint));
            }
        }
    }

    public bool IsLinked => _linkedUserId.HasValue;
    public bool ShowLinkedHint => IsLinked;

    public string RoleText => IsAdmin ? "مدير" : "موظف";

    // Set when the account was paused for safety and awaits a fresh password.
    public bool IsStoppedForSafety { get; }

    /// <summary>
    /// While the account is stopped for safety, the subtitle shows the stop notice instead of the
    /// username and role.
    /// </summary>
    public string SubtitleText =>
        IsStoppedForSafety
            ? "موقوف للأمان — يحتاج كلمة مرور جديدة"
            : Username + " · " + RoleText;

    /// <summary>
    /// Raises IsActive again without changing the field, so bindings can re-read it when the value
    /// did not change.
    /// </summary>
    public void RefreshActive() => OnPropertyChanged(nameof(IsActive));

    public bool ShowPermissions => !IsAdmin && !IsLinked;

    public MobileUserItemViewModel(MobileUser user, MobileUserPermission permissions,
        bool stoppedForSafety = false)
    {
        Id = user.Id;
        Username = user.Username;
        // The display name falls back to the username when the user has none. Backing fields are
        // assigned directly here, so construction raises no change notices.
        _displayName = user.DisplayName ?? user.Username;
        _isAdmin = user.IsAdmin;
        _isActive = user.IsActive;
        _permissions = permissions;
        _linkedUserId = user.LinkedUserId;
        IsStoppedForSafety = stoppedForSafety;
    }
}
