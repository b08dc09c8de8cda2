/*
 * Hosts the suppliers screen, using SuppliersScreenViewModel resolved from the application's
 * service provider as its DataContext. Once loaded it clears both bounds of the date filter, and
 * it reports every visibility change to the view model. Each time the screen becomes visible,
 * focus moves to the supplier search box.
 */
using System;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace pos_app.Screens.Suppliers
{
    public partial class SuppliersScreen : UserControl
    {
        public SuppliersScreen()
        {
            InitializeComponent();
            
            // ربط الـ ViewModel مع الـ View
            var viewModel = App.ServiceProvider.GetRequiredService<SuppliersScreenViewModel>();
            DataContext = viewModel;

            // إضافة حدث لتتبع رؤية الشاشة
            IsVisibleChanged += OnVisibilityChanged;
            
            // ضمان مسح الفلتر الزمني عند التحميل الأولي لمنع إخفاء الحركات القديمة
            Loaded += (s, e) =>
            {
                DateFilter.FromDate = null;
                DateFilter.ToDate = null;
            };
        }

        /// <summary>
        /// IsScreenVisible is static on the view model class, so every instance shares it, and it
        /// is updated on both show and hide.
        /// </summary>
        private void OnVisibilityChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // تحديث حالة رؤية الشاشة
            SuppliersScreenViewModel.IsScreenVisible = IsVisible;
            
            if (IsVisible)
            {
                // طلب التركيز على حقل البحث دائمًا عند فتح الشاشة
                this.Dispatcher.BeginInvoke(new Action(() => 
                {
                    // Queued at Input priority, so it runs after higher-priority dispatcher work
                    // already pending, such as layout and render of the newly shown control.
                    if (SupplierSearchBar != null)
                    {
                        SupplierSearchBar.FocusSearchInput();
                    }
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }
    }
}
