/*
 * Shows whether the shop is retail or wholesale and lets the user change it, always reading the
 * owner's saved settings under the reserved id -1. ActivateAsync loads those settings off the UI
 * thread and updates IsRetail and IsWholesale through SetKind. It then broadcasts the settings as
 * an employee selection, so the other settings tabs show the owner's values. SetShopKindCommand
 * asks for confirmation, after which ApplyAsync rewrites every settings row through ShopKind.Apply
 * and calls ActivateAsync again to reload. The _saving flag disables the command and mutes
 * SettingsChanged refreshes during a write, and _activation drops loads that a newer load has
 * overtaken.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Base;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Models;

namespace pos_app.Screens.Settings.ScreenOptions
{
    /// <summary>
    /// تبويب «خيارات الشاشات» داخل الإعدادات: اختيار نوع المحل (قطاعي أو جملة)، ويُحفظ على كل الموظفين.
    /// </summary>
    public class ScreenOptionsTabViewModel : BaseViewModel
    {
        /// <summary>المعرّف المصطنع لحساب المالك في نطاق سجلّاته، والذي لا تطابق قيمته موظفاً.</summary>
        public const int AdminUserId = -1;

        /// <summary>السؤال عند جَعل المحلّ جملةً: ما الذي يتغيّر معناه وما الذي لا يتغيّر.</summary>
        internal const string WholesaleQuestion =
            "محل جملة: البيع والمرتجع والشراء ونافذة المنتج ونقل البضاعة والتوالف بالتعبئة الأكبر، والكميات في الجداول بالصندوق — لكل الموظفين. وتُفعَّل التعبئة.";
        internal const string RetailQuestion =
            "محل قطاعي: البيع والمرتجع ونافذة المنتج ونقل البضاعة والتوالف بالقطعة، والشراء بالتعبئة الأكبر، والكميات في الجداول بالقطعة — لكل الموظفين.";

        /// <summary>
        /// Ticket counter for ActivateAsync; only the most recent call may apply the settings it
        /// loaded.
        /// </summary>
        private int _activation;

        public ScreenOptionsTabViewModel()
        {
            // Parameter "Wholesale" chooses wholesale; any other string, or null, chooses retail.
            SetShopKindCommand = new RelayCommand(async p => await ChooseAsync(p as string == "Wholesale"), _ => !_saving);
            // Refreshes are skipped while ApplyAsync is writing; after a successful write
            // ApplyAsync reloads through ActivateAsync itself.
            SettingsEvents.SettingsChanged += (_, __) => { if (!_saving) _ = RefreshKindAsync(); };
        }

        /// <summary>جَعل المحلّ قطاعياً أو جملةً، بسؤالٍ يشرح الأثر قبل الحفظ. يُحفظ على كل الموظفين — هو قرارُ المحلّ.</summary>
        public System.Windows.Input.ICommand SetShopKindCommand { get; }

        /// <summary>محلّ قطاعي.</summary>
        public bool IsRetail => _kind == ShopKindChoice.Retail;
        /// <summary>محلّ جملة.</summary>
        public bool IsWholesale => _kind == ShopKindChoice.Wholesale;

        /// <summary>نوع المحل المعروض، يُعاد تحميله عند كل دخول إلى التبويب مثل كل ما فيه.</summary>
        private ShopKindChoice _kind;
        private bool _saving;

        public async Task ActivateAsync()
        {
            // Example: calls one and two take tickets 1 and 2; if call one's load finishes last, 1
            // differs from 2 and its result is dropped.
            var mine = ++_activation;
            try
            {
                var settings = await LoadOwnerAsync();
                if (mine != _activation) return;
                SetKind(ShopKind.Of(settings));
                // UserId -1 with custom settings set to true makes the listening tabs load the
                // owner's values as editable and save them under -1.
                SettingsEvents.RaiseEmployeeSelectionChanged(AdminUserId, settings, true);
            }
            catch (Exception ex)
            {
                if (mine == _activation)
                    DialogHelper.ShowError("تعذّر تحميل إعدادات المحل: " + FriendlyError.Clean(ex.Message), "خطأ");
            }
        }

        /// <summary>الإعدادات المحفوظة للمالك — لا التصميم المحمّل في الذاكرة، أو لا نُريهم ما لم يُحفظ قطّ.</summary>
        private static Task<AppSettings> LoadOwnerAsync() => Task.Run(async () =>
        {
            // A fresh scope per load holds the settings service and is disposed when the lambda
            // ends.
            using var scope = App.ServiceProvider.CreateScope();
            var employeeSettings = scope.ServiceProvider.GetRequiredService<IEmployeeSettingsService>();
            return await employeeSettings.GetEffectiveSettingsAsync(AdminUserId);
        });

        /// <summary>يُحدّث «شكل المحل» دون أن يوقظ الحفظ التلقائي.</summary>
        private void SetKind(ShopKindChoice kind)
        {
            // An unchanged kind raises no notifications.
            if (_kind == kind) return;
            _kind = kind;
            OnPropertyChanged(nameof(IsRetail));
            OnPropertyChanged(nameof(IsWholesale));
        }

        /// <summary>
        /// يعيد قراءة نوع المحل من إعدادات المالك المحفوظة بعد تغيّر الإعدادات.
        /// </summary>
        private async Task RefreshKindAsync()
        {
            try { SetKind(ShopKind.Of(await LoadOwnerAsync())); }
            catch (Exception) { }
        }

        private async Task ChooseAsync(bool wholesale)
        {
            // Picking the kind already shown does nothing and opens no dialog.
            if (wholesale && IsWholesale || !wholesale && IsRetail) return;
            if (!DialogHelper.ShowQuestion(wholesale ? WholesaleQuestion : RetailQuestion, "نوع المحل",
                    wholesale ? "اجعله محل جملة" : "اجعله محل قطاعي", null)) return;
            await ApplyAsync(wholesale);
        }

        /// <summary>التطبيق بعد الثقة: في كل صفوف الإعدادات، ومن ثمّ تَحميل الأرقام الظاهرة من الخيارات الجديدة.</summary>
        internal async Task ApplyAsync(bool wholesale)
        {
            // Set before the write, so the command and SettingsChanged refreshes stay off until
            // finally clears it.
            _saving = true;
            try
            {
                await Task.Run(async () =>
                {
                    using var scope = App.ServiceProvider.CreateScope();
                    var employeeSettings = scope.ServiceProvider.GetRequiredService<IEmployeeSettingsService>();
                    await employeeSettings.UpdateAllSettingsRowsAsync(s => ShopKind.Apply(s, wholesale));
                });
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("تعذّر حفظ نوع المحل: " + FriendlyError.Clean(ex.Message), "خطأ");
                // On failure the kind shown stays as it was and no reload runs; finally still
                // clears _saving.
                return;
            }
            finally
            {
                _saving = false;
            }
            // Reached only after a successful write; it shows the saved kind and re-broadcasts the
            // owner's settings.
            await ActivateAsync();
        }
    }
}
