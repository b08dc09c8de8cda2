/*
 * Counters and flags behind loading: _memFilterGen orders in-memory filter runs, _loadingEpoch
 * orders overlay begins, and IsLoading drives the overlay.
 */
using System.Collections.ObjectModel;
using pos_app.Screens.Invoices.Models;

namespace pos_app.Shared.Base
{
    public abstract partial class BaseInvoicesViewModel
    {
        private int _memFilterGen;

        private int _loadingEpoch;

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public bool IsDirty => _isDirty;

        /// <summary>
        /// Backing store of Invoices; only assigning through the Invoices setter also updates Rows.
        /// </summary>
        private ObservableCollection<InvoiceDisplayModel> _invoices = new ObservableCollection<InvoiceDisplayModel>();
    }
}
