/*
 * Shows the shop-kind bar and an options panel whose owner is fixed to -1 in markup, with its own
 * view model as the data context.
 */
using pos_app.Screens.Settings.Invoices;
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Settings.ScreenOptions
{
    /// <summary>
    /// تبويبة خيارات الشاشات (للنظام): نوع المحل + التنقّل والمحررات (مشترك
    /// مع تبويبة الموظفين، والنظام يُمثَّل فيها بالموظف الخاص -1).
    /// </summary>
    public partial class ScreenOptionsTab : UserControl
    {
        public ScreenOptionsTabViewModel ViewModel { get; } = new ScreenOptionsTabViewModel();

        public ScreenOptionsTab()
        {
            InitializeComponent();
            DataContext = ViewModel;

            // تُحدَّث بيانات التبويبة في كل مرة تظهر فيها
            IsVisibleChanged += (_, e) =>
            {
                // Activation runs every time the tab becomes visible and is not awaited; the
                // change to hidden is ignored.
                if ((bool)e.NewValue) _ = ViewModel.ActivateAsync();
            };
        }
    }
}
