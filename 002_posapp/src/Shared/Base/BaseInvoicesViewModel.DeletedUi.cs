/*
 * Deletes a row through an override or the standard flow and reloads unless the user cancelled.
 */
using System;
using System.Threading.Tasks;
using pos_app.Screens.Invoices.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Base
{
    public abstract partial class BaseInvoicesViewModel
    {
        /// <summary>
        /// Blocks a second delete while one is running; cleared in finally.
        /// </summary>
        private bool _isDeletingRow;

        private async Task DeleteRowAsync(object row)
        {
            if (row == null || _isDeletingRow) return;
            var target = DeleteTargetOf(row);
            if (target == null) return;

            _isDeletingRow = true;
            try
            {
                // Null from DeleteRowOverrideAsync means the standard DocumentDeleteFlow runs with
                // the row's note.
                var custom = DeleteRowOverrideAsync(row, target);
                var outcome = custom != null
                    ? await custom
                    : await DocumentDeleteFlow.RunAsync(target, DeleteNoteOf(row));
                // Any outcome other than NotDeleted (declined or refused) reloads the list.
                if (outcome != DeleteFlowOutcome.NotDeleted)
                    await LoadInvoicesAsync();
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في حذف السطر: " + ex.Message, "خطأ");
            }
            finally
            {
                _isDeletingRow = false;
            }
        }
    }
}
