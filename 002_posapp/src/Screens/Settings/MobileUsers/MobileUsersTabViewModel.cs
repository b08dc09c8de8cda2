/*
 * Runs the mobile staff settings tab. Every action opens a fresh DI scope, resolves
 * IMobileUserService, calls it and reports the outcome through DialogHelper. LoadAsync is the
 * central refresh: it asks whether mobile is ready, then reloads the users and the desktop
 * employee list, and restores the previous selection by Id. Adding, deleting and saving a
 * safety-stopped user all end with LoadAsync, while toggling active updates the row in place.
 * IsBusy wraps each operation and gates the commands, and the pending password is tied to the
 * current selection so it never carries over to another user.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Settings.MobileUsers;

/// <summary>
/// شاشة «موظفو الموبايل»: إضافة موظفي الهاتف وضبط صلاحياتهم.
/// كل عملية تمر على <see cref="IMobileUserService"/>.
/// </summary>
public class MobileUsersTabViewModel : BaseViewModel
{
    /// <summary>
    /// The user shown in the editor. When it is null the editor is hidden and, if mobile is ready,
    /// the pick hint shows.
    /// </summary>
    private MobileUserItemViewModel? _selectedUser;

    private bool _isBusy;

    /// <summary>
    /// Starts true so the not-ready hint stays hidden until LoadAsync has asked the service.
    /// </summary>
    private bool _isMobileReady = true;

    public MobileUserItemViewModel? SelectedUser
    {
        get => _selectedUser;
        set
        {
            // نصّ «كلمة جديدة» يخصّ موظفاً بعينه؛ يفرغ حالما يغيّر المحرر موظفه كي لا تمر كلمة
            // موظف إلى موظف آخر بالخطأ.
            if (SetProperty(ref _selectedUser, value))
            {
                NewPasswordForSelected = string.Empty;
                // HasSelection and ShowPickHint are computed from SelectedUser and have no change
                // events of their own, so they are raised here so their bindings refresh.
                OnPropertyChanged(nameof(HasSelection));
                OnPropertyChanged(nameof(ShowPickHint));
            }
        }
    }

    /// <summary>هل في المحرر موظف معروض.</summary>
    public bool HasSelection => SelectedUser != null;

    /// <summary>هل الموبايل جاهز للإدارة من هنا.</summary>
    public bool IsMobileReady
    {
        get => _isMobileReady;
        private set
        {
            // Both hints read IsMobileReady, so they are raised only when the value actually
            // changes.
            if (SetProperty(ref _isMobileReady, value))
            {
                OnPropertyChanged(nameof(ShowNotReadyHint));
                OnPropertyChanged(nameof(ShowPickHint));
            }
        }
    }

    /// <summary>عكس <see cref="IsMobileReady"/> دون مُحوِّلات.</summary>
    public bool ShowNotReadyHint => !IsMobileReady;

    /// <summary>موبايل جاهز ولا موظف معروض — تلميح «اختر موظفاً».</summary>
    public bool ShowPickHint => IsMobileReady && SelectedUser == null;

    /// <summary>مشغول — قفل أزرار الإجراء كي لا تُدار عمليتان بالتوازي.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    /// <summary>
    /// موظفو سطح المكتب النشطون للربط الاختياري. أول خيار «— مستقل».
    /// </summary>
    public ObservableCollection<DesktopEmployeeOption> DesktopEmployees { get; } = new()
    {
        new DesktopEmployeeOption
        {
            Id = null,
            Name = "— مستقل (بلا مستخدم) —"
        }
    };

    /// <summary>
    /// Rebuilds DesktopEmployees from IUserService and keeps the standalone option in slot 0. If
    /// the fetch throws, the existing list stays as it was, because Clear only runs after the fetch
    /// returns.
    /// </summary>
    private async Task LoadDesktopEmployeesAsync()
    {
        try
        {
            using var scope = App.ServiceProvider.CreateScope();
            var list = await scope.ServiceProvider.GetRequiredService<IUserService>().GetAllEmployeesAsync();

            // الخيار «— مستقل» يبقى أولاً، وتُبنى بقية القائمة كاملة من جديد في كل تحميل.
            var header = DesktopEmployees[0];
            DesktopEmployees.Clear();
            DesktopEmployees.Add(header);
            // Only active employees with a positive Id are offered, sorted by username, so an Id
            // of 0 or an inactive account never appears.
            foreach (var u in list
                         .Where(e => e.Id > 0 && e.IsActive)
                         .OrderBy(e => e.Username))
                DesktopEmployees.Add(new DesktopEmployeeOption { Id = u.Id, Name = u.Username });
        }
        catch (Exception)
        {
            // القائمة تكميلية ولا تؤثّر على الصلاحيات
        }
    }

    private string _newUsername = string.Empty;
    private string _newPassword = string.Empty;
    private bool _newIsAdmin;
    /// <summary>
    /// null means standalone, which matches the Id of the header option in DesktopEmployees.
    /// </summary>
    private int? _newLinkedUserId;

    public string NewUsername { get => _newUsername; set => SetProperty(ref _newUsername, value); }
    public string NewPassword { get => _newPassword; set => SetProperty(ref _newPassword, value); }
    public bool NewIsAdmin
    {
        get => _newIsAdmin;
        set => SetProperty(ref _newIsAdmin, value);
    }

    /// <summary>موظف سطح المكتب المربوط للموظف الجديد اختيارياً؛ null = مستقل.</summary>
    public int? NewLinkedUserId
    {
        get => _newLinkedUserId;
        set => SetProperty(ref _newLinkedUserId, value);
    }

    /// <summary>
    /// This is kept apart from the user item so that a typed password can be cleared when the
    /// selection changes and after a successful save.
    /// </summary>
    private string _newPasswordForSelected = string.Empty;

    /// <summary>كلمة عبور جديدة للموظف المختار — إن فُرغت تبقى كما هي.</summary>
    public string NewPasswordForSelected
    {
        get => _newPasswordForSelected;
        set => SetProperty(ref _newPasswordForSelected, value);
    }

    public ICommand AddCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand ToggleActiveCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand SelectUserCommand { get; }

    public ObservableCollection<MobileUserItemViewModel> Users { get; } = new();

    public MobileUsersTabViewModel()
    {
        // Every command except SelectUserCommand is disabled while IsBusy, and Save also needs a
        // selected user.
        AddCommand = new RelayCommand(async _ => await AddAsync(), _ => !IsBusy);
        SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => HasSelection && !IsBusy);
        DeleteCommand = new RelayCommand(async p => await DeleteAsync(p as MobileUserItemViewModel), _ => !IsBusy);
        ToggleActiveCommand = new RelayCommand(async p => await ToggleActiveAsync(p as MobileUserItemViewModel), _ => !IsBusy);
        RefreshCommand = new RelayCommand(async _ => await LoadAsync(), _ => !IsBusy);
        // Selection is synchronous and IsBusy never blocks it. A parameter that is not a
        // MobileUserItemViewModel clears the selection.
        SelectUserCommand = new RelayCommand(p => SelectedUser = p as MobileUserItemViewModel);

        // The initial load runs without being awaited, and LoadAsync catches and shows its own
        // errors.
        _ = LoadAsync();
    }

    /// <summary>يعيد قراءة الموظفين.</summary>
    private async Task LoadAsync()
    {
        try
        {
            IsBusy = true;
            using var scope = App.ServiceProvider.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IMobileUserService>();

            // When mobile is not ready, the list and the selection are emptied and nothing else is
            // read, so DesktopEmployees keeps whatever it already had.
            IsMobileReady = await service.IsMobileReadyAsync();
            if (!IsMobileReady)
            {
                Users.Clear();
                SelectedUser = null;
                return;
            }

            // Only the Id is kept. After the rebuild the selection is matched against the new item
            // objects by that Id, and it becomes null if the user is gone.
            var previousId = SelectedUser?.Id;
            var rows = await service.GetAllAsync();
            // Desktop employees are reloaded on every refresh, before the user rows are rebuilt.
            await LoadDesktopEmployeesAsync();

            Users.Clear();
            foreach (var row in rows)
                Users.Add(new MobileUserItemViewModel(row.User, row.Permissions, row.StoppedForSafety));
            // إن ظلّ الموظف المعروض موجوداً نُبقيه معروضاً لا يُفرَّغ عند كل تحديث.
            SelectedUser = previousId == null
                ? null
                : Users.FirstOrDefault(u => u.Id == previousId.Value);
            // This is raised explicitly because SelectedUser may not change (for example null to
            // null), and then its setter raises nothing.
            OnPropertyChanged(nameof(ShowPickHint));
        }
        catch (Exception ex)
        {
            // يظهر سبب الفشل بدل فشل صامت.
            Users.Clear();
            SelectedUser = null;
            DialogHelper.ShowError(
                "تعذّر قراءة موظفي الموبايل.\n" +
                "أغلق التطبيق وافتحه مرة واحدة (يُكمل تحديث القاعدة)، فإن تكرّرت أرسِل تقرير تشخيص.\n\n" +
                "التفصيل التقني: " + ex.Message, "خطأ");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Sends the new-user fields with a default MobileUserPermission, passing NewUsername as both
    /// the first and the third argument. On failure the inputs are kept so they can be corrected.
    /// On success the inputs are reset, the list is reloaded, and the new user is selected by the
    /// returned userId.
    /// </summary>
    private async Task AddAsync()
    {
        try
        {
            IsBusy = true;
            using var scope = App.ServiceProvider.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IMobileUserService>();

            var submitted = new MobileUserPermission();
            var result = await service.AddAsync(
                NewUsername, NewPassword, NewUsername, NewIsAdmin, submitted, NewLinkedUserId);
            if (!result.Success)
            {
                DialogHelper.ShowError(result.Message, "خطأ");
                return;
            }

            NewUsername = string.Empty;
            NewPassword = string.Empty;
            NewIsAdmin = false;
            NewLinkedUserId = null;
            await LoadAsync();
            // Selection happens after the reload so it points at an item in the rebuilt Users. If
            // the Id is not found, the selection is null.
            SelectedUser = Users.FirstOrDefault(u => u.Id == result.UserId);
            DialogHelper.ShowSuccess(result.Message, "نجح");
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError("تعذّر الإضافة: " + ex.Message, "خطأ");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// يحفظ الصلاحيات والدور والاسم المعروضين، وكلمة العبور الجديدة إن كُتبت.
    /// </summary>
    private async Task SaveAsync()
    {
        // The selection is copied first, so a selection change during the awaits does not change
        // which user is saved.
        var user = SelectedUser;
        if (user == null) return;
        try
        {
            IsBusy = true;
            using var scope = App.ServiceProvider.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IMobileUserService>();

            // The item's edited fields are sent as they stand. An empty NewPasswordForSelected
            // leaves the password unchanged, as the property describes.
            var result = await service.UpdateAsync(
                user.Id, user.DisplayName, user.IsAdmin, NewPasswordForSelected,
                user.Permissions, user.LinkedUserId);
            if (result.Success)
            {
                // Cleared only on success, so a failed save keeps the typed password for a retry.
                NewPasswordForSelected = string.Empty;
                // الموظف الموقوف للسلامة يحتاج إعادة التحميل ليظهر وضعه الجديد.
                if (user.IsStoppedForSafety)
                    await LoadAsync();
                DialogHelper.ShowSuccess(result.Message + "\nتسري على الهاتف بمجرّد إغلاق التطبيق وفتحه.", "نجح");
            }
            else
                DialogHelper.ShowError(result.Message, "خطأ");
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError("تعذّر الحفظ: " + ex.Message, "خطأ");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Works out the opposite of the item's current state and asks the service to apply it. The
    /// item is flipped only once the service accepts; if it refuses or fails, RefreshActive resyncs
    /// the switch.
    /// </summary>
    private async Task ToggleActiveAsync(MobileUserItemViewModel? user)
    {
        if (user == null) return;
        try
        {
            IsBusy = true;
            using var scope = App.ServiceProvider.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IMobileUserService>();

            var target = !user.IsActive;
            var result = await service.SetActiveAsync(user.Id, target);
            if (result.Success)
                user.IsActive = target;
            else
            {
                // نُعيد المفتاح إلى حالة القاعدة
                user.RefreshActive();
                DialogHelper.ShowError(result.Message, "خطأ");
            }
        }
        catch (Exception ex)
        {
            user.RefreshActive();
            DialogHelper.ShowError("تعذّر تغيير الحالة: " + ex.Message, "خطأ");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>الحذف النهائي بعد التأكيد.</summary>
    private async Task DeleteAsync(MobileUserItemViewModel? user)
    {
        // Nothing is deleted unless the destructive confirmation returns true.
        if (user == null) return;
        if (!DialogHelper.ConfirmDestructive(
                $"حذف الموظف «{user.DisplayName}» نهائياً؟\n\n" +
                "الأفضل عادةً حجبه بدل حذفه: الحجب يمنع دخوله ويُبقي اسمه\n" +
                "على ما سجّله من فواتير وجرد.",
                "حذف موظف موبايل",
                "حذف نهائياً"))
            return;

        try
        {
            IsBusy = true;
            using var scope = App.ServiceProvider.CreateScope();
            var result = await scope.ServiceProvider.GetRequiredService<IMobileUserService>()
                .DeleteAsync(user.Id);
            if (result.Success)
            {
                // The reload removes the deleted row, and the selection becomes null if it was
                // that user.
                await LoadAsync();
                DialogHelper.ShowSuccess(result.Message, "نجح");
            }
            else
                DialogHelper.ShowError(result.Message, "خطأ");
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError("تعذّر الحذف: " + ex.Message, "خطأ");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>خيار في قائمة موظفي سطح المكتب؛ خيار «مستقل» فيه Id فارغ.</summary>
    public sealed class DesktopEmployeeOption
    {
        /// <summary>
        /// null marks the standalone option; every other entry carries an active desktop employee
        /// Id.
        /// </summary>
        public int? Id { get; init; }
        public string Name { get; init; } = string.Empty;
    }
}
