/*
 * Builds the payment-method and operation-type chip lists and turns chip clicks into in-memory
 * filtering. Each handler stores the chosen Value in a selection field, marks only the clicked
 * chip as selected, raises the visibility properties that depend on it and calls
 * ApplyInMemoryFilters. The Matches methods read those same fields to test each row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using pos_app.Screens.Invoices.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Base
{
    public abstract partial class BaseInvoicesViewModel
    {
        private ObservableCollection<PaymentMethodFilter> _paymentMethodFilters = new ObservableCollection<PaymentMethodFilter>();

        public ObservableCollection<PaymentMethodFilter> PaymentMethodFilters
        {
            get => _paymentMethodFilters;
            set => SetProperty(ref _paymentMethodFilters, value);
        }

        /// <summary>
        /// Fills the existing collection with a fixed list of four entries, with "الكل" selected.
        /// </summary>
        protected async Task LoadPaymentMethodFiltersAsync()
        {
            try
            {
                PaymentMethodFilters.Clear();
                PaymentMethodFilters.Add(new PaymentMethodFilter { Name = "الكل", Value = "الكل", IsSelected = true });
                PaymentMethodFilters.Add(new PaymentMethodFilter { Name = "نقدي", Value = "نقدي" });
                PaymentMethodFilters.Add(new PaymentMethodFilter { Name = "آجل", Value = "آجل" });
                PaymentMethodFilters.Add(new PaymentMethodFilter { Name = "خدمات", Value = "خدمات" });
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow("خطأ في تحميل فلاتر طريقة الدفع: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Replaces the chip list with "الكل" plus the known methods found in availableMethods, in
        /// a fixed order, and keeps the previous selection. When the previous selection is missing
        /// from the data and is not "الكل", it falls back to "الكل". Example: selected "آجل" with
        /// available {نقدي} gives chips [الكل, نقدي] with الكل selected.
        /// </summary>
        protected void UpdatePaymentMethodFilters(HashSet<string> availableMethods)
        {
            var prevFilter = _selectedPaymentMethodFilter;
            var newFilters = new ObservableCollection<PaymentMethodFilter>();
            newFilters.Add(new PaymentMethodFilter { Name = "الكل", Value = "الكل", IsSelected = prevFilter == "الكل" });

            if (availableMethods.Contains("نقدي"))
                newFilters.Add(new PaymentMethodFilter { Name = "نقدي", Value = "نقدي", IsSelected = prevFilter == "نقدي" });
            if (availableMethods.Contains("آجل"))
                newFilters.Add(new PaymentMethodFilter { Name = "آجل", Value = "آجل", IsSelected = prevFilter == "آجل" });
            if (availableMethods.Contains("خدمات"))
                newFilters.Add(new PaymentMethodFilter { Name = "خدمات", Value = "خدمات", IsSelected = prevFilter == "خدمات" });

            if (!availableMethods.Contains(prevFilter) && prevFilter != "الكل")
            {
                _selectedPaymentMethodFilter = "الكل";
                newFilters.First().IsSelected = true;
                OnPropertyChanged(nameof(IsPaymentMethodFiltered));
                OnPropertyChanged(nameof(ShowServiceTypeFilter));
            }

            PaymentMethodFilters = newFilters;
            OnPropertyChanged(nameof(ShowPaymentMethodFilter));
        }

        /// <summary>
        /// Runs synchronously; the returned task is already complete.
        /// </summary>
        protected Task UpdatePaymentMethodFiltersAsync(HashSet<string> availableMethods)
        {
            UpdatePaymentMethodFilters(availableMethods);
            return Task.CompletedTask;
        }

        protected void FilterByPaymentMethod(PaymentMethodFilter? filter)
        {
            if (filter == null) return;

            _selectedPaymentMethodFilter = filter.Value;

            // Chips are compared by reference, so the passed filter must be an item of
            // PaymentMethodFilters for any chip to end up selected.
            foreach (var f in PaymentMethodFilters)
                f.IsSelected = f == filter;

            OnPropertyChanged(nameof(IsPaymentMethodFiltered));
            // The service chip row depends on the payment selection being "خدمات".
            OnPropertyChanged(nameof(ShowServiceTypeFilter));

            ApplyInMemoryFilters();
        }

        /// <summary>
        /// Compares the stored RawPaymentMethod, not the display text, with the selection; "الكل"
        /// passes every row.
        /// </summary>
        protected bool MatchesPaymentMethodFilter(InvoiceDisplayModel invoice)
        {
            var paymentMethod = invoice.RawPaymentMethod;
            var serviceName = invoice.ServiceName;

            if (_selectedPaymentMethodFilter == "الكل")
                return true;

            if (_selectedPaymentMethodFilter == "متعدد")
                return paymentMethod == "متعدد";
            if (_selectedPaymentMethodFilter == "خدمات")
                return paymentMethod == "خدمات";

            // فلتر دفع صريح (نقدي/آجل/متعدد): تطابق الطريقة المخزنة فقط
            return paymentMethod == _selectedPaymentMethodFilter;
        }

        /// <summary>
        /// Wraps the two values in a temporary model so callers holding plain strings get the same
        /// rules.
        /// </summary>
        protected bool MatchesPaymentMethodFilter(string paymentMethod, string serviceName)
        {
            var invoice = new InvoiceDisplayModel
            {
                RawPaymentMethod = paymentMethod,
                ServiceName = serviceName
            };
            return MatchesPaymentMethodFilter(invoice);
        }

        protected void FilterByOperationType(PaymentMethodFilter? filter)
        {
            if (filter == null) return;

            _selectedOperationTypeFilter = filter.Value;

            foreach (var f in OperationTypeFilters)
                f.IsSelected = f == filter;

            OnPropertyChanged(nameof(IsOperationTypeFiltered));

            // Choosing an operation type sets the payment selection back to "الكل", so a payment
            // choice made under the previous type does not carry over.
            _selectedPaymentMethodFilter = "الكل";
            foreach (var pf in PaymentMethodFilters)
                pf.IsSelected = pf.Value == "الكل";
            OnPropertyChanged(nameof(IsPaymentMethodFiltered));
            OnPropertyChanged(nameof(ShowPaymentMethodFilter));
            OnPropertyChanged(nameof(ShowServiceTypeFilter));

            ApplyInMemoryFilters();
        }

        protected bool MatchesOperationTypeFilter(InvoiceDisplayModel invoice)
        {
            if (_selectedOperationTypeFilter == "الكل")
                return true;
            return invoice.OperationType == _selectedOperationTypeFilter;
        }

        /// <summary>
        /// Resets the operation chips to "الكل" plus the given types, with "الكل" selected. With no
        /// types the list has one entry, so ShowOperationTypeFilter is false, which also drops the
        /// operation-type condition from ShowPaymentMethodFilter.
        /// </summary>
        protected void SetupOperationTypeFilters(params string[] types)
        {
            var newFilters = new ObservableCollection<PaymentMethodFilter>();
            newFilters.Add(new PaymentMethodFilter { Name = "الكل", Value = "الكل", IsSelected = true });
            foreach (var t in types)
                newFilters.Add(new PaymentMethodFilter { Name = t, Value = t });
            OperationTypeFilters = newFilters;
            _selectedOperationTypeFilter = "الكل";
            OnPropertyChanged(nameof(ShowOperationTypeFilter));
        }

        /// <summary>
        /// Unlike the other handlers, raises no property change; the service row's visibility
        /// depends only on the payment selection.
        /// </summary>
        protected void FilterByServiceType(PaymentMethodFilter? filter)
        {
            if (filter == null) return;
            _selectedServiceTypeFilter = filter.Value;
            foreach (var f in ServiceTypeFilters)
                f.IsSelected = f == filter;
            ApplyInMemoryFilters();
        }
    }
}
