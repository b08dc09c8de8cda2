/*
 * Shows the sales of one chart bar; its view model loads the slice's products and invoices once
 * the window is up.
 */
using System.Windows;
using pos_app.Shared.Base;

namespace pos_app.Screens.Statistics.Dialogs
{
    public partial class BarSalesDialog : BaseResponsiveDialog
    {
        public BarSalesDialog(BarSalesDialogViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            Loaded += async (_, _) => await viewModel.LoadAsync();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
