/*
 * Wires the link-to-product dialog to its view model. It closes when the view model completes and
 * lets the search box drive the results list from the keyboard.
 */
using System.Windows;
using System.Windows.Input;
using pos_app.Shared.Base;

namespace pos_app.Screens.Purchases.Dialogs
{
    public partial class LinkToProductDialog : BaseResponsiveDialog
    {
        private readonly LinkToProductDialogViewModel? _vm;

        public LinkToProductDialog()
        {
            InitializeComponent();
        }

        public LinkToProductDialog(LinkToProductDialogViewModel vm) : this()
        {
            _vm = vm;
            DataContext = vm;

            // A non-null pick closes with a positive result; null closes as cancelled.
            vm.Completed += pick => SafeClose(pick != null);
            vm.SelectAllRequested += () =>
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
            };
            Loaded += (_, _) => Keyboard.Focus(SearchBox);
        }

        protected override void OnEscapePressed()
        {
            if (_vm != null) _vm.CancelCommand.Execute(null);
            else base.OnEscapePressed();
        }

        private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Up and Down move the list selection while focus stays in the search box; marking the
            // key handled stops the text box acting on it too.
            if (_vm == null || e.Key != Key.Down && e.Key != Key.Up) return;
            _vm.MoveSelection(e.Key == Key.Down ? 1 : -1);
            if (_vm.SelectedResult != null) ResultsList.ScrollIntoView(_vm.SelectedResult);
            e.Handled = true;
        }
    }
}
