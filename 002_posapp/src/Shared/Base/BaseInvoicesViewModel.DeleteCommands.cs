/*
 * Hooks a subclass overrides to make rows deletable: DeleteTargetOf picks the target, DeleteNoteOf
 * an optional note, and DeleteRowOverrideAsync can replace the standard flow.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using pos_app.Screens.Invoices.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Shared.Base
{
    public abstract partial class BaseInvoicesViewModel
    {
        public ICommand DeleteMovementCommand { get; }

        /// <summary>
        /// The default null makes DeleteRowAsync ignore every row.
        /// </summary>
        protected virtual DeleteTarget? DeleteTargetOf(object row) => null;

        protected virtual string? DeleteNoteOf(object row) => null;

        /// <summary>
        /// Returning null, the default, makes DeleteRowAsync use DocumentDeleteFlow.
        /// </summary>
        protected virtual Task<DeleteFlowOutcome>? DeleteRowOverrideAsync(object row, DeleteTarget target) => null;
    }
}
