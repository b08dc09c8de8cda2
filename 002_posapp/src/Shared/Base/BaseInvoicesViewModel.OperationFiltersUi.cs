/*
 * Holds the operation-type and service-type chip collections and the values that decide whether
 * each chip row is shown.
 */
using System.Collections.ObjectModel;
using pos_app.Screens.Invoices.Models;

namespace pos_app.Shared.Base
{
    public abstract partial class BaseInvoicesViewModel
    {
        private ObservableCollection<PaymentMethodFilter> _operationTypeFilters = new ObservableCollection<PaymentMethodFilter>();
        private ObservableCollection<PaymentMethodFilter> _serviceTypeFilters = new ObservableCollection<PaymentMethodFilter>();

        public ObservableCollection<PaymentMethodFilter> OperationTypeFilters
        {
            get => _operationTypeFilters;
            set => SetProperty(ref _operationTypeFilters, value);
        }

        public bool IsOperationTypeFiltered => _selectedOperationTypeFilter != "الكل";

        /// <summary>
        /// "الكل" alone (Count 1) hides the row; at least one real type is needed.
        /// </summary>
        public bool ShowOperationTypeFilter => OperationTypeFilters.Count > 1;

        public ObservableCollection<PaymentMethodFilter> ServiceTypeFilters
        {
            get => _serviceTypeFilters;
            set => SetProperty(ref _serviceTypeFilters, value);
        }

        /// <summary>
        /// Shown only when service chips exist, the payment selection is "خدمات" and the payment
        /// row itself is shown.
        /// </summary>
        public bool ShowServiceTypeFilter =>
            ServiceTypeFilters.Count > 0 && _selectedPaymentMethodFilter == "خدمات"
            && ShowPaymentMethodFilter;
    }
}
