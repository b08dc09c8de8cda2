/*
 * Hosts the customers screen: it binds a view model from the app's service provider and clears the
 * date filter on load. Each time the screen is shown, it updates a shared visibility flag and
 * focuses the search box.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Screens.Customers.Components;

namespace pos_app.Screens.Customers
{
    public partial class CustomersScreen : UserControl
    {
        public CustomersScreen()
        {
            InitializeComponent();

            var viewModel = App.ServiceProvider.GetRequiredService<CustomersScreenViewModel>();
            DataContext = viewModel;
            
            // تتبع حالة ظهور الشاشة
            IsVisibleChanged += OnVisibilityChanged;
            
            // تعيين NULL للتواريخ في DateRangeFilter
            Loaded += (s, e) => {
                // Loaded can fire again when the control re-enters the visual tree, so both dates
                // are set back to null each time.
                DateFilter.FromDate = null;
                DateFilter.ToDate = null;
            };
        }

        private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // تحديث حالة ظهور الشاشة
            CustomersScreenViewModel.IsScreenVisible = IsVisible;

            // عند ظهور الشاشة: ركّز حقل البحث للاستعلام من أول الشاشة وبدون نقر على حقل العميل
            if (IsVisible)
            {
                // Input priority puts the focus call after the visibility change has been
                // processed; the null check skips it when the search bar is absent.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    CustomerSearchBar?.FocusSearchInput();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }
    }
}
