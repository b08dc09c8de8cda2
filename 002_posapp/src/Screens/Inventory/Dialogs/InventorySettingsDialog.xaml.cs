/*
 * A dialog for shop-wide stocktake settings, backed by a view model whose properties mirror the
 * inventory settings. When a setter really changes a value outside loading, it starts
 * SaveShopWide, which writes the change to every settings row and then refreshes the effective
 * settings. LoadFrom raises _isLoading around its assignments so that filling the form triggers no
 * writes. Two commands push the default minimum quantity or the expiry reminder to every product
 * on a background thread, and they share the IsApplyingDefault busy flag, so both are disabled
 * while either runs. A third command opens the branch management dialog.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Screens.Settings.Inventory;

namespace pos_app.Screens.Inventory.Dialogs;

/// <summary>
/// حوار إعدادات الجرد — تُحفظ التغييرات لكل المتجر فوراً.
/// </summary>
public partial class InventorySettingsDialog : BaseResponsiveDialog
{
    public InventorySettingsDialog()
    {
        InitializeComponent();
        // The parameterless view model constructor loads the current settings at once, so the
        // dialog opens already filled.
        DataContext = new InventorySettingsDialogViewModel();
    }
}

/// <summary>
/// ViewModel لحوار إعدادات الجرد. كل setter يكتب عبر UpdateAllSettingsRowsAsync (كل الصفوف)
/// ثم تُعاد تعبئة الإعدادات الفعّالة.
/// </summary>
public class InventorySettingsDialogViewModel : BaseViewModel
{
    public ICommand ApplyDefaultMinimumQuantityCommand { get; }
    public ICommand ApplyDefaultExpiryReminderDaysCommand { get; }
    public ICommand ManageBranchesCommand { get; }

    public InventorySettingsDialogViewModel() : this(true)
    {
    }

    // loadNow=false: بلا قراءة الإعدادات، للتعبئة لاحقاً عبر LoadFrom.
    public InventorySettingsDialogViewModel(bool loadNow)
    {
        // Both apply commands check the same flag (CanApplyDefault equals !IsApplyingDefault), so
        // while one is running neither can start.
        ApplyDefaultExpiryReminderDaysCommand = new RelayCommand(async _ => await ApplyDefaultExpiryReminderDaysAsync(), _ => CanApplyDefault);
        ApplyDefaultMinimumQuantityCommand = new RelayCommand(async _ => await ApplyDefaultMinimumQuantityAsync(), _ => !IsApplyingDefault);
        // The command parameter is expected to be the owning Window; anything else becomes null
        // and the main window is used as owner.
        ManageBranchesCommand = new RelayCommand(p => OpenManageBranchesDialog(p as Window));
        if (loadNow) LoadCurrent();
    }

    private double _defaultMinimumQuantity;
    public double DefaultMinimumQuantity
    {
        get => _defaultMinimumQuantity;
        set
        {
            // A save starts only when SetProperty returns true and no load is in progress; the
            // other setters follow the same pattern.
            if (SetProperty(ref _defaultMinimumQuantity, value) && !_isLoading)
                SaveShopWide(i => i.DefaultMinimumQuantity = value);
        }
    }

    /// <summary>
    /// True only inside LoadFrom, and it stops the setters from writing values that were just read
    /// back.
    /// </summary>
    private bool _isLoading;
    private bool _isApplyingDefault;
    /// <summary>
    /// Starts at 30, which stays if loading fails or never runs.
    /// </summary>
    private int _defaultExpiryReminderDays = 30;
    public int DefaultExpiryReminderDays
    {
        get => _defaultExpiryReminderDays;
        set
        {
            if (SetProperty(ref _defaultExpiryReminderDays, value) && !_isLoading)
                SaveShopWide(i => i.DefaultExpiryReminderDays = value);
        }
    }

    private bool _enablePackaging;
    public bool EnablePackaging
    {
        get => _enablePackaging;
        set
        {
            if (SetProperty(ref _enablePackaging, value) && !_isLoading)
                SaveShopWide(i => i.EnablePackaging = value);
        }
    }

    private bool _showExpiryDate;
    public bool ShowExpiryDate
    {
        get => _showExpiryDate;
        set
        {
            if (SetProperty(ref _showExpiryDate, value) && !_isLoading)
                SaveShopWide(i => i.ShowExpiryDate = value);
        }
    }

    private bool _showCategoriesRow;
    public bool ShowCategoriesRow
    {
        get => _showCategoriesRow;
        set
        {
            // The view model's ShowCategoriesRow is stored as the setting ShowCategoriesButton.
            if (SetProperty(ref _showCategoriesRow, value) && !_isLoading)
                SaveShopWide(i => i.ShowCategoriesButton = value);
        }
    }

    private bool _showMinimumQuantityField;
    public bool ShowMinimumQuantityField
    {
        get => _showMinimumQuantityField;
        set
        {
            if (SetProperty(ref _showMinimumQuantityField, value) && !_isLoading)
                SaveShopWide(i => i.ShowMinimumQuantityField = value);
        }
    }

    public bool IsApplyingDefault
    {
        get => _isApplyingDefault;
        set
        {
            // CanApplyDefault is derived, so its change is raised here for bindings on it to
            // update.
            if (SetProperty(ref _isApplyingDefault, value))
                OnPropertyChanged(nameof(CanApplyDefault));
        }
    }
    public bool CanApplyDefault => !IsApplyingDefault;

    private void LoadCurrent()
    {
        // If reading the settings fails, the fields keep their defaults: 0, 30 and false.
        try { LoadFrom(SettingsService.Load().Inventory); } catch { /* نبقى بالافتراضات */ }
    }

    /// <summary>تعبئة الإعدادات من نموذج الفعّال (بلا قراءة ملف — قابل للاختبار في الذاكرة).</summary>
    public void LoadFrom(InventorySettings inv)
    {
        // The flag is set before any assignment, and the finally block clears it even if reading
        // inv throws part way, for example when inv is null.
        _isLoading = true;
        try
        {
            DefaultMinimumQuantity = inv.DefaultMinimumQuantity;
            DefaultExpiryReminderDays = inv.DefaultExpiryReminderDays;
            EnablePackaging = inv.EnablePackaging;
            ShowExpiryDate = inv.ShowExpiryDate;
            ShowCategoriesRow = inv.ShowCategoriesButton;
            ShowMinimumQuantityField = inv.ShowMinimumQuantityField;
        }
        catch { /* نبقى بالافتراضات عند تعذر القراءة */ }
        finally { _isLoading = false; }
    }

    /// <summary>
    /// The setters start this without awaiting it; any exception is shown to the user, and the form
    /// is then refilled from the stored settings.
    /// </summary>
    private async void SaveShopWide(Action<InventorySettings> change)
    {
        try
        {
            using var scope = App.ServiceProvider.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IEmployeeSettingsService>();
            // The same change is applied to the Inventory part of every settings row, so the
            // option holds for all users of the shop.
            await svc.UpdateAllSettingsRowsAsync(s => change(s.Inventory));
            // أعِد تعبئة الإعدادات الفعّالة ثم أخبر الشاشات.
            await SettingsService.RefreshEffectiveAndNotifyAsync();
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError($"حدث خطأ أثناء حفظ الإعدادات: {ex.Message}", "خطأ");
            LoadCurrent();
        }
    }

    private void OpenManageBranchesDialog(Window? owner)
    {
        // The scope stays alive until the modal dialog closes, because ShowDialog blocks until
        // then.
        using var scope = App.ServiceProvider.CreateScope();
        var branchService = scope.ServiceProvider.GetRequiredService<IBranchService>();
        var win = new ManageBranchesDialog(branchService) { Owner = owner ?? System.Windows.Application.Current.MainWindow };
        win.ShowDialog();
    }

    private async Task ApplyDefaultMinimumQuantityAsync()
    {
        // A negative default is rejected before the confirmation is shown.
        if (DefaultMinimumQuantity < 0)
        {
            DialogHelper.ShowWarning("القيمة الافتراضية يجب أن تكون صفر أو أكبر", "تحذير");
            return;
        }

        // وحدة الحد الأدنى من الإعدادات: بالصناديق أو بالقطع.
        var settings = SettingsService.Load().Inventory;
        // The unit comes from freshly loaded settings, not from a view model property, and decides
        // both the wording and which bulk method runs.
        var byBox = settings.MinimumInBoxes();
        var unitWord = byBox ? " صندوق" : string.Empty;

        // Cancelling returns before the busy flag is set, so the commands stay enabled.
        if (!DialogHelper.ConfirmDestructive(
            $"هل تريد تطبيق الحد الأدنى ({DefaultMinimumQuantity:N0}{unitWord}) على جميع المنتجات؟\n\n" +
            (byBox ? "كل صنفٍ له تعبئة يأخذ العدد مضروباً في قطع أكبر تعبئته، وما لا تعبئة له يأخذه بالقطعة.\n" : string.Empty) +
            "سيتم تحديث الحد الأدنى لجميع المنتجات في المخزون.",
            "تأكيد التطبيق", "تطبيق على كل المنتجات"))
            return;

        IsApplyingDefault = true;
        // The confirmed value is captured so that the background work uses it even if the field is
        // edited meanwhile.
        var value = DefaultMinimumQuantity;

        try
        {
            // عملية واحدة تُقيَّد كاستثناء في سجل التنبيهات بدل تنبيه لكل صنف.
            var actor = App.CurrentUser?.Username ?? "المدير الافتراضي";
            // The bulk context covers the whole update and its result dialogs, and it is disposed
            // when the block ends.
            using (WhatsAppService.Instance.BeginBulkSecurityContext(
                $"تطبيق الحد الأدنى ({value:N0}{unitWord}) على كل الأصناف", actor))
            {
                // التحديث في خيط خلفي بنطاق خدمات مستقل.
                var (updatedCount, message) = await System.Threading.Tasks.Task.Run(async () =>
                {
                    using var scope = App.ServiceProvider.CreateScope();
                    var productService = scope.ServiceProvider.GetRequiredService<pos_app.Shared.Services.IProductService>();
                    // In box mode, as the confirmation text states, each product with a packaging
                    // gets the value times the pieces of its largest pack.
                    return byBox
                        ? await productService.SetMinimumBoxesForAllAsync(value)
                        : await productService.SetMinimumQuantityForAllAsync(value);
                });

                // A negative count signals failure with a message; otherwise it is the number of
                // products updated.
                if (updatedCount < 0)
                {
                    DialogHelper.ShowError(message, "خطأ");
                }
                else
                {
                    // إشعار عام بتغيّر المنتجات.
                    Shared.Events.InventoryEvents.RaiseProductsChanged();

                    DialogHelper.ShowSuccess(
                        $"تم تطبيق الحد الأدنى ({value:N0}{unitWord}) على {updatedCount} منتج بنجاح",
                        "نجح");
                }
            }
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError($"حدث خطأ أثناء التطبيق: {ex.Message}", "خطأ");
        }
        finally
        {
            // Runs on success, error and exception alike, so both apply commands become available
            // again.
            IsApplyingDefault = false;
        }
    }

    private async Task ApplyDefaultExpiryReminderDaysAsync()
    {
        // As with the minimum, a negative number of days is refused before any confirmation.
        if (DefaultExpiryReminderDays < 0)
        {
            DialogHelper.ShowWarning("قيمة التذكير يجب أن تكون صفر أو أكبر", "تحذير");
            return;
        }

        if (!DialogHelper.ConfirmDestructive(
            $"هل تريد تطبيق تذكير الصلاحية ({DefaultExpiryReminderDays:N0} يوم) على جميع المنتجات؟\n\n" +
            $"سيتم تحديث تذكير الصلاحية لجميع المنتجات في المخزون.",
            "تأكيد التطبيق", "تطبيق على كل المنتجات"))
            return;

        IsApplyingDefault = true;
        // The days are captured for the same reason as the minimum value: the background task must
        // use the confirmed number.
        var days = DefaultExpiryReminderDays;

        try
        {
            var (updatedCount, message) = await System.Threading.Tasks.Task.Run(async () =>
            {
                using var scope = App.ServiceProvider.CreateScope();
                var productService = scope.ServiceProvider.GetRequiredService<pos_app.Shared.Services.IProductService>();
                return await productService.SetExpiryReminderDaysForAllAsync(days);
            });

            if (updatedCount < 0)
            {
                DialogHelper.ShowError(message, "خطأ");
            }
            else
            {
                // Screens listening for product changes reload only after a successful bulk
                // update.
                Shared.Events.InventoryEvents.RaiseProductsChanged();

                DialogHelper.ShowSuccess(
                    $"تم تطبيق تذكير الصلاحية ({days:N0} يوم) على {updatedCount} منتج بنجاح",
                    "نجح");
            }
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError($"حدث خطأ أثناء التطبيق: {ex.Message}", "خطأ");
        }
        finally
        {
            IsApplyingDefault = false;
        }
    }
}
