/*
 * Lists the sellable services and lets the manager add, edit or delete them through dialogs. Every
 * action resolves IServiceManagementService from its own DI scope, and any completed change
 * reloads the whole list through LoadServicesAsync.
 */
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Screens.Sales.Dialogs;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Settings.Services
{
    /// <summary>
    /// قائمة الخدمات التي يضيفها البائع بسعرها وقت الطلب.
    /// </summary>
    public partial class ServicesSettingsTab : UserControl
    {
        /// <summary>
        /// Set while a load runs; a call made in the meantime returns without loading, so reloads
        /// never overlap.
        /// </summary>
        private bool _loading;

        public ServicesSettingsTab()
        {
            InitializeComponent();
            // Loaded fires each time the control is loaded into the visual tree, so the list is
            // fetched again whenever it is shown anew.
            Loaded += async (_, _) => await LoadServicesAsync();
        }

        private async Task LoadServicesAsync()
        {
            if (_loading) return;
            _loading = true;
            try
            {
                using var scope = App.ServiceProvider!.CreateScope();
                var services = scope.ServiceProvider.GetRequiredService<IServiceManagementService>();
                var list = await services.GetAllAsync();
                ServicesList.ItemsSource = list;
                // An empty list shows the placeholder; a failed load leaves the previous list and
                // message as they were.
                EmptyMessage.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"تعذّر تحميل الخدمات.\n\n{ex.Message}", "خطأ");
            }
            finally
            {
                _loading = false;
            }
        }

        private async void AddButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ServiceDialog { Owner = Window.GetWindow(this) };
            // Reloads only when the dialog reports a save; cancelling leaves the list as it is.
            if (dialog.ShowDialog() == true)
            {
                await LoadServicesAsync();
            }
        }

        private async void EditButton_Click(object sender, RoutedEventArgs e)
        {
            // Rows are bound to Service items, so the clicked button's DataContext identifies the
            // service.
            if (sender is not FrameworkElement { DataContext: Service bound }) return;

            // عمر نسخة التصفح أساسه آخر تحميل - أجلب الخدمة الحية (قد تكون تغيّرت أو حُذفت من المدير)
            using var scope = App.ServiceProvider!.CreateScope();
            var services = scope.ServiceProvider.GetRequiredService<IServiceManagementService>();
            var service = await services.GetByIdAsync(bound.Id);
            // A service deleted since the last load comes back null, and the edit is dropped
            // without a message.
            if (service == null) return;

            var dialog = new ServiceDialog(service) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                await LoadServicesAsync();
            }
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { DataContext: Service service }) return;

            if (!DialogHelper.ConfirmDestructive(
                    $"هل تريد حذف الخدمة «{service.Name}»؟\n\nستختفي من قوائم الاختيار، ويبقى اسمها ظاهراً في تقاريرها السابقة.",
                    "تأكيد الحذف", "حذف الخدمة"))
            {
                return;
            }

            using var scope = App.ServiceProvider!.CreateScope();
            var services = scope.ServiceProvider.GetRequiredService<IServiceManagementService>();
            // On failure the service's message is shown and the list is not reloaded.
            var (success, message) = await services.DeleteServiceAsync(service.Id);
            if (success)
            {
                await LoadServicesAsync();
            }
            else
            {
                DialogHelper.ShowError(message, "خطأ");
            }
        }
    }
}
