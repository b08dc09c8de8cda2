/*
 * Hosts the document-edit view model and supplies the window-bound pieces it calls: a command
 * requery hook, handlers for its close and versions requests, payment and owner pickers owned by
 * this window, and a versions-count load once the window is shown. Escape and the title close
 * button go through the view model's CloseCommand instead of closing directly. Background clicks
 * are ignored.
 */
using System;
using System.Windows;
using System.Windows.Input;
using pos_app.Shared.Base;
using pos_app.Shared.Services.DocumentEdit;

namespace pos_app.Shared.Dialogs.DocumentEdit
{
    /// <summary>
    /// Document-edit console. Owns the code-behind seams between the ViewModel and the
    /// modal tier that the MVVM layer must not know: the payment pickers (entry vs change),
    /// the owner picker, the command-manager refresh and the versions window. Sub-dialogs
    /// are opened HERE, owned by this window, so they land on top of this dialog.
    /// </summary>
    public partial class DocumentEditDialog : BaseResponsiveDialog
    {
        public DocumentEditDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chaining to this() runs InitializeComponent first, so ReasonColumn exists before its
        /// visibility is set.
        /// </summary>
        public DocumentEditDialog(DocumentEditDialogViewModel viewModel) : this()
        {
            DataContext = viewModel;

            // The description column belongs to damage documents only.
            ReasonColumn.Visibility = viewModel.IsDamage ? Visibility.Visible : Visibility.Collapsed;

            // Lets the ViewModel ask WPF to re-query command states.
            viewModel.CommandManagerRefresh = System.Windows.Input.CommandManager.InvalidateRequerySuggested;

            // The saved flag from the view model becomes the dialog result unchanged.
            viewModel.CloseRequested += saved => SafeClose(saved);
            viewModel.VersionsRequested += (title, versions) =>
            {
                // Owner = this keeps the versions window above this dialog; ShowDialog blocks
                // until it closes.
                var dialog = new DocumentVersionsDialog(title, versions) { Owner = this };
                dialog.ShowDialog();
            };

            // ??= keeps any picker the caller already assigned and fills only null ones. IsEntry
            // on the request kind chooses the entry picker over the change picker.
            viewModel.PaymentPicker ??= request =>
                DocumentEditPlanner.IsEntry(request.Kind)
                    ? EntryPaymentPicker.Pick(request, this)
                    : PaymentChangePicker.Pick(request, this);
            viewModel.OwnerPicker ??= request => OwnerPicker.Pick(request, this);

            Loaded += async (_, _) => await viewModel.LoadVersionsCountAsync();
        }

        protected override void OnBackgroundClick() { /* never dismissible by background click */ }

        /// <summary>
        /// The view model decides the outcome. In this class the window itself closes only through
        /// the CloseRequested handler.
        /// </summary>
        protected override void OnEscapePressed()
        {
            (DataContext as DocumentEditDialogViewModel)?.CloseCommand.Execute(null);
        }

        protected override void OnCloseButtonClick()
        {
            (DataContext as DocumentEditDialogViewModel)?.CloseCommand.Execute(null);
        }
    }
}
