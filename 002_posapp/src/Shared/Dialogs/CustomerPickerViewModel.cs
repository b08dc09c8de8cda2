/*
 * Backs the customer picker: it loads every customer once into a private list of rows, and
 * rebuilds the bound FilteredCustomers collection from that list whenever the search text changes.
 * Filtering happens in memory, is sorted by name and capped, and StatusText reports the outcome.
 * Rows also carry a phone-edit mode for customers without a phone. The view model keeps at most
 * one row in that mode and drops it whenever the filter changes. LoadCustomersAsync must run
 * before anything appears, because the list starts empty.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Services;
using System.Collections.Generic;
using pos_app.Models;

namespace pos_app.Shared.Dialogs
{
    public class CustomerPickerViewModel : INotifyPropertyChanged
    {
        public ObservableCollection<CustomerRow> FilteredCustomers { get; } = new();
        /// <summary>
        /// This is the full unfiltered set. It is replaced wholesale on each load and never
        /// filtered in place, so clearing the search brings every row back.
        /// </summary>
        private List<CustomerRow> _allRows = new();

        private CustomerRow? _selectedCustomer;
        public CustomerRow? SelectedCustomer
        {
            get => _selectedCustomer;
            set { _selectedCustomer = value; OnPropertyChanged(); }
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                // Setting the same text again returns early, so it neither cancels an edit nor
                // rebuilds the grid.
                if (_searchText == value) return;
                _searchText = value;
                OnPropertyChanged();
                // Any edit in progress is abandoned when the filter changes.
                CancelPhoneEdit();
                ApplyFilter();
            }
        }

        private string _statusText = string.Empty;
        public string StatusText { get => _statusText; set { _statusText = value; OnPropertyChanged(); } }

        /// <summary>
        /// The row currently in phone-edit mode, or null.
        /// </summary>
        public CustomerRow? EditingRow => _allRows.FirstOrDefault(r => r.IsEditingPhone);

        /// <summary>
        /// Puts <paramref name="row"/> into phone-edit mode. Returns false
        /// (and does nothing) when the row already has a phone. Any other
        /// row that is in edit mode is cancelled first, so only one row
        /// is edited at a time.
        /// </summary>
        public bool BeginPhoneEdit(CustomerRow row)
        {
            // A row that already has a phone can never enter edit mode here.
            if (row.HasPhone) return false;

            // Other rows are reset together with their typed input, so a later BeginPhoneEdit on
            // them starts blank.
            foreach (var other in _allRows.Where(r => r.IsEditingPhone && r != row))
            {
                other.IsEditingPhone = false;
                other.PhoneInput = string.Empty;
            }

            row.IsEditingPhone = true;
            return true;
        }

        /// <summary>
        /// Cancels the in-progress row edit without touching the DB
        /// or the selection. Returns false when nothing was in edit mode.
        /// </summary>
        public bool CancelPhoneEdit()
        {
            var editing = EditingRow;
            if (editing == null) return false;
            editing.IsEditingPhone = false;
            editing.PhoneInput = string.Empty;
            return true;
        }

        public async System.Threading.Tasks.Task LoadCustomersAsync()
        {
            try
            {
                // Each load gets a new DI scope, and the service lives only until the load
                // finishes.
                using var scope = App.ServiceProvider.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<ICustomerService>();
                var customers = await service.GetAllCustomersAsync();
                _allRows = customers.Select(c => new CustomerRow(c)).ToList();
                ApplyFilter();
            }
            catch (System.Exception ex)
            {
                // On failure the previous rows stay as they were, and the error is shown rather
                // than rethrown.
                Helpers.DialogHelper.ShowError($"فشل تحميل قائمة الزبائن: {ex.Message}", "خطأ");
            }
        }

        private void ApplyFilter()
        {
            FilteredCustomers.Clear();

            // Null counts as empty and outer spaces are ignored, so a search of only spaces lists
            // everyone.
            var q = (SearchText ?? string.Empty).Trim();
            IEnumerable<CustomerRow> source = _allRows;

            if (!string.IsNullOrEmpty(q))
            {
                // Rows are matched on phone and name; the result is capped
                // below to keep the grid responsive.
                var parsed = Helpers.SmartSearch.Parse(q);
                source = _allRows.Where(r =>
                    Helpers.SmartSearch.Matches(parsed, new[] { r.Phone }, new[] { r.Name }));
            }

            // Sorting comes before the cap, so the first 300 by name are kept. With 450 matches,
            // the grid shows 300 rows and the status reports 300, not 450.
            foreach (var r in source.OrderBy(r => r.Name).Take(300))
                FilteredCustomers.Add(r);

            // An empty result tells apart the case of no customers at all from no match for a
            // non-empty query.
            StatusText = FilteredCustomers.Count == 0
                ? (string.IsNullOrEmpty(q) ? "لا يوجد زبائن" : "لا نتائج مطابقة للبحث")
                : $"عدد النتائج: {FilteredCustomers.Count}";
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
