/*
 * The inventory top bar: search box, action buttons, status chips and category chips, all bound to
 * an InventoryTopBarViewModel it creates for itself with the screen that holds it. The view model's
 * ShouldFocusSearchBox pulse moves focus to the search box.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using pos_app.Screens.Inventory.ViewModels;

namespace pos_app.Screens.Inventory.Components
{
    public partial class InventoryTopBar : UserControl
    {
        public InventoryTopBar()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is InventoryTopBarViewModel)
                return;
            var vm = new InventoryTopBarViewModel(FindScreen());
            vm.PropertyChanged += OnViewModelPropertyChanged;
            DataContext = vm;
        }

        private InventoryScreen FindScreen()
        {
            DependencyObject node = this;
            while (node != null && node is not InventoryScreen)
                node = System.Windows.Media.VisualTreeHelper.GetParent(node);
            return node as InventoryScreen;
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InventoryTopBarViewModel.ShouldFocusSearchBox)
                && sender is InventoryTopBarViewModel { ShouldFocusSearchBox: true })
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
            }
        }
    }
}
