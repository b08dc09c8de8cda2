/*
 * Hosts the stock-audit page inside the inventory screen's overlay. On its first Loaded event it
 * finds the nearest InventoryScreen ancestor and builds the audit view model from application
 * services, with a close callback that hides that overlay. It then wires the model's focus
 * requests to the toolbar and list page and binds the model as DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs
{
    public partial class InventoryAuditDialogContent : UserControl
    {
        private InventoryAuditDialogViewModel? _viewModel;

        public InventoryAuditDialogContent()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        /// <summary>Search box of the audit toolbar.</summary>
        public TextBox SearchBox => Toolbar.SearchTextBox;

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded fires each time the control enters the visual tree, so the view model is
            // built only once; if no InventoryScreen ancestor is found, nothing is set and the
            // next Loaded tries again.
            if (_viewModel != null)
                return;

            var inventoryScreen = FindParentInventoryScreen();
            if (inventoryScreen == null)
                return;

            var auditService = App.ServiceProvider.GetRequiredService<IInventoryAuditService>();
            var productCacheService = App.ServiceProvider.GetRequiredService<IProductCacheService>();

            _viewModel = new InventoryAuditDialogViewModel(
                () => inventoryScreen.HideAuditOverlay(),
                auditService,
                productCacheService);

            AttachViewModel(_viewModel);
            DataContext = _viewModel;
        }

        /// <summary>
        /// Wires the focus actions requested by the view model.
        /// </summary>
        public void AttachViewModel(InventoryAuditDialogViewModel vm)
        {
            // Each call adds new handlers, so attaching the same view model twice runs each focus
            // action twice.
            vm.RequestFocusSearchBox += (_, _) => Toolbar.FocusSearch();
            vm.RequestFocusAuditName += (_, _) => ListPage.FocusAuditName();
        }

        private InventoryScreen? FindParentInventoryScreen()
        {
            DependencyObject? parent = this;
            while (parent != null)
            {
                // The walk moves up before testing, so the control itself is never returned and
                // the closest InventoryScreen above it wins.
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
                if (parent is InventoryScreen screen)
                    return screen;
            }
            return null;
        }
    }
}
