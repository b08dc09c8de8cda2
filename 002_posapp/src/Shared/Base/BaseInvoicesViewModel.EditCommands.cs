/*
 * Runs the edit flow for a row and reloads the list when the edit was saved.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Shared.Base
{
    public abstract partial class BaseInvoicesViewModel
    {
        /// <summary>
        /// Set while an edit flow is open, so further clicks are ignored until it ends; cleared in
        /// finally, even after an exception.
        /// </summary>
        private bool _isEditingRow;

        public ICommand EditMovementCommand { get; }

        /// <summary>
        /// Defaults to the delete target, so rows that can be deleted can also be edited unless a
        /// subclass overrides this.
        /// </summary>
        protected virtual DeleteTarget? EditTargetOf(object row) => DeleteTargetOf(row);

        private async Task EditRowAsync(object row)
        {
            if (row == null || _isEditingRow) return;
            var target = EditTargetOf(row);
            if (target == null) return;

            _isEditingRow = true;
            try
            {
                // Reloads only when the flow reports a save; a cancelled edit leaves the list as
                // it is.
                bool saved = await DocumentEditFlow.RunAsync(target);
                if (saved) await LoadInvoicesAsync();
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في تعديل السطر: " + ex.Message, "خطأ");
            }
            finally
            {
                _isEditingRow = false;
            }
        }
    }
}
