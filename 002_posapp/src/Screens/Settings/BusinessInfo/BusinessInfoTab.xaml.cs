/*
 * Code-behind for the business-info tab. It opens a DI scope, resolves an AppDbContext from it and
 * gives that context to the view model it sets as DataContext. On Loaded it shows the cashier-join
 * button only when the stored database config is detected as Server mode. Clicking that button
 * opens a modal dialog owned by the window that contains the tab.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Configuration;
using pos_app.Data;
using pos_app.Setup;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Settings.BusinessInfo
{
    public partial class BusinessInfoTab : System.Windows.Controls.UserControl
    {
        public BusinessInfoTab()
        {
            InitializeComponent();

            // نافذةٌ تنشأ في كل فتح: نطاقٌ خاصّ بها يُغلَق عند إيقاف التطبيق.
            var scope = App.ServiceProvider.CreateScope();
            // The scope is disposed only when the dispatcher shuts down, not when the tab unloads,
            // so each tab instance keeps its own context until the app exits.
            Dispatcher.ShutdownStarted += (_, _) => scope.Dispose();
            var context = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            DataContext = new BusinessInfoTabViewModel(context);

            // Runs on every Loaded; a repeat run just sets the button Visible again.
            Loaded += (_, _) => ShowCashierJoinIfServer();
        }

        private void ShowCashierJoinIfServer()
        {
            // Any failure while loading or reading the config is swallowed, leaving the button
            // collapsed.
            try
            {
                var cfg = DatabaseConfigManager.LoadConfig();
                if (cfg != null && DatabaseConfigManager.DetectModeFromConfig(cfg) == "Server")
                {
                    CashierJoinButton.Visibility = System.Windows.Visibility.Visible;
                }
            }
            catch { }
        }

        private void CashierJoinButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var dialog = new CashierJoinDialog
                {
                    Owner = Window.GetWindow(this)
                };
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                // A failure to create or show the dialog is reported in a message instead of
                // propagating.
                DialogHelper.SafeShow($"تعذّر فتح نافذة ربط الكاشير: {ex.Message}",
                    "المنارة POS", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
