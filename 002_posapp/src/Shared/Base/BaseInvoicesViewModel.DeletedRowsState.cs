/*
 * Keeps deleted rows visible next to live invoices. Assigning Invoices merges the rows given to
 * SetDeletedShown into Rows by date, applies change marks to the merged list and publishes it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using pos_app.Screens.Invoices.Models;
using pos_app.Shared.Components;
using pos_app.Shared.Services.DocumentChanges;
using pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Shared.Base
{
    public abstract partial class BaseInvoicesViewModel
    {
        private IReadOnlyList<InvoiceDisplayModel> _rows = System.Array.Empty<InvoiceDisplayModel>();
        public IReadOnlyList<InvoiceDisplayModel> Rows
        {
            get => _rows;
            private set => SetProperty(ref _rows, value);
        }

        private IReadOnlyList<InvoiceDisplayModel> _deletedShown = System.Array.Empty<InvoiceDisplayModel>();

        public ObservableCollection<InvoiceDisplayModel> Invoices
        {
            get => _invoices;
            set
            {
                if (SetProperty(ref _invoices, value))
                {
                    // The merge and the change marks run only when a different collection is
                    // assigned, so SetDeletedShown must be called before the assignment. With no
                    // deleted rows, Rows is the same collection as Invoices.
                    var merged = _deletedShown.Count == 0
                        ? (IReadOnlyList<InvoiceDisplayModel>)value
                        : DeletedRows.Merge(value, _deletedShown, i => i.DateTime);
                    Changes.Apply(merged);
                    Rows = merged;
                }
            }
        }

        protected void SetDeletedShown(IReadOnlyList<InvoiceDisplayModel> rows) => _deletedShown = rows;

        private ChangeStripViewModel? _changes;

        /// <summary>
        /// Created on first use, with ChangesLogTitle read at that moment.
        /// </summary>
        public ChangeStripViewModel Changes => _changes ??= new ChangeStripViewModel(ChangesLogTitle);

        protected virtual IReadOnlyCollection<string> ChangeKinds => System.Array.Empty<string>();

        protected virtual string ChangesLogTitle => "سجل التغييرات";

        /// <summary>
        /// Marks are requested for ChangeKinds, which is empty by default, within the given dates.
        /// </summary>
        protected Task<ChangeMarks> LoadChangeMarksAsync(System.DateTime? from, System.DateTime? to)
            => DocumentChangeLogGateway.MarksAsync(ChangeKinds, from, to);
    }
}
