/*
 * Hosts the bulk profit-margin dialog and hands all its logic to BulkProfitEditDialogViewModel,
 * which each working constructor sets as DataContext along with a reference to this window. The
 * view model is disposed when the window closes.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using pos_app.Shared.Base;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs
{
    /// <summary>
    /// BulkProfitEditDialog - نافذة تحديد هامش الربح وسعر التقريب التصاعدي لتحديث الأسعار بالجملة (responsive).
    /// </summary>
    public partial class BulkProfitEditDialog : BaseResponsiveDialog
    {
        [Obsolete("XAML self-test only")]
        public BulkProfitEditDialog()
        {
            // Sets no DataContext, so nothing is bound when the dialog is built this way.
            InitializeComponent();
        }

        public BulkProfitEditDialog(IReadOnlyList<int> productIds)
        {
            InitializeComponent();
            var vm = new BulkProfitEditDialogViewModel(this, productIds);
            DataContext = vm;
        }

        /// <summary>
        /// The planner takes a double and returns a plan that may be null; count and message are
        /// passed through to the view model unchanged.
        /// </summary>
        public BulkProfitEditDialog(int count, Func<double, Task<ProfitMarginPlan?>> planner, string message)
        {
            InitializeComponent();
            DataContext = new BulkProfitEditDialogViewModel(this, count, planner, message);
        }

        protected override void OnDialogInitialized()
        {
            base.OnDialogInitialized();
            // Focus on first field
            ProfitPercentageTextBox.Focus();
            // Selecting all lets the first keystroke replace the current percentage.
            ProfitPercentageTextBox.SelectAll();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Disposal follows the base close handling and runs only if the DataContext is still
            // this view model type.
            if (DataContext is BulkProfitEditDialogViewModel vm) vm.Dispose();
        }
    }
}
