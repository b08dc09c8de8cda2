/*
 * Lists all branches and opens BranchDialog to add one or to edit a clicked row, reloading the
 * list whenever that dialog returns true. The service arrives through the constructor, and the
 * first load runs when the window fires Loaded. LoadBranchesAsync sets both the list source and
 * the empty message.
 */
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace pos_app.Screens.Settings.Inventory
{
    /// <summary>
    /// حوار إدارة الفروع
    /// </summary>
    public partial class ManageBranchesDialog : BaseResponsiveDialog
    {
        private readonly IBranchService _branchService;

        [Obsolete("XAML self-test only")]
        public ManageBranchesDialog()
        {
            InitializeComponent();
        }

        public ManageBranchesDialog(IBranchService branchService)
        {
            InitializeComponent();
            _branchService = branchService;

            // Loading waits for Loaded, so the first query starts only after the window's controls
            // exist.
            Loaded += async (_, _) => await LoadBranchesAsync();
        }

        private async Task LoadBranchesAsync()
        {
            var branches = await _branchService.GetAllAsync();
            BranchesList.ItemsSource = branches;
            // The empty message shows only when exactly zero branches are returned.
            EmptyMessage.Visibility = branches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void AddButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new BranchDialog { Owner = this };
            var result = dialog.ShowDialog();

            if (result == true)
            {
                // Reloading on true covers add, edit and delete, since BranchDialog returns true
                // for all three.
                await LoadBranchesAsync();
            }
        }

        private async void BranchRow_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is Branch branch)
            {
                // جلب الفرع من قاعدة البيانات مباشرة لضمان البيانات المحدثة
                var freshBranch = await _branchService.GetByIdAsync(branch.Id);
                // A branch the service no longer returns is ignored without opening the dialog.
                if (freshBranch == null) return;

                var dialog = new BranchDialog(freshBranch) { Owner = this };
                var result = dialog.ShowDialog();

                if (result == true)
                {
                    await LoadBranchesAsync();
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
