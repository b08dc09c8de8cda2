/*
 * Hosts the spreadsheet import window, whose buttons bind to an ExcelImportDialogViewModel;
 * closing goes through SafeClose with the view model's IsDone flag.
 */
using pos_app.Shared.Base;

namespace pos_app.Screens.Inventory.Dialogs
{
    public partial class ExcelImportDialog : BaseResponsiveDialog
    {
        private readonly ExcelImportDialogViewModel _vm;

        public ExcelImportDialog()
        {
            InitializeComponent();
            _vm = new ExcelImportDialogViewModel(() => SafeClose(_vm.IsDone));
            DataContext = _vm;
        }

        internal ExcelImportDialog(ExcelImportDialogViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = vm;
        }

        /// <summary>
        /// A background click never closes the dialog; Escape closes it only when the view model is
        /// not busy.
        /// </summary>
        protected override void OnBackgroundClick() { }
        protected override void OnEscapePressed()
        {
            if (!_vm.IsBusy) SafeClose(_vm.IsDone);
        }
    }
}
