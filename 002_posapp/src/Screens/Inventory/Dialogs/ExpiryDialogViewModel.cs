/*
 * Loads active products that have a full expiry date and a reminder setting, keeps those the
 * product model marks as near expiry, and shows them in a filterable list. LoadDataAsync fills the
 * master list _all once. LoadCategoriesAsync then builds category chips from the categories
 * present in that list, and ApplyFilters rebuilds the bound Products collection from _all. Every
 * filter property setter reruns ApplyFilters, so Products is always a filtered copy of _all,
 * changed directly only on removal. RemoveAsync clears a product's expiry tracking in the database
 * and drops it from both lists without a reload. ExpiryProductItem turns each product into text
 * and colour values ready to bind.
 */
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Input;

namespace pos_app.Screens.Inventory.Dialogs
{
    public class ExpiryDialogViewModel : BaseViewModel
    {
        private readonly Window _window;
        /// <summary>
        /// Master list of every loaded item in sort order; the counts and all filters read from it,
        /// and only LoadDataAsync and RemoveAsync change it.
        /// </summary>
        private List<ExpiryProductItem> _all = new();
        public ObservableCollection<ExpiryProductItem> Products { get; } = new();

        private string _searchText = string.Empty;
        /// <summary>
        /// ApplyFilters and the Filter* properties compare this by exact string, so any other value
        /// leaves every item shown.
        /// </summary>
        private string _statusFilter = "الكل";   // "الكل" | "قارب" | "منتهٍ"
        private int? _selectedCategoryId;
        private bool _hasCategories;
        private bool _isLoading;
        private bool _isEmpty;
        private int _totalCount;
        private int _filteredCount;

        public ObservableCollection<LowStockCategoryFilter> CategoryFilters { get; } = new();

        public string SearchText
        {
            get => _searchText;
            set { if (SetProperty(ref _searchText, value)) ApplyFilters(); }
        }

        public string StatusFilter
        {
            get => _statusFilter;
            set
            {
                // Raising all three Filter* flags keeps radio-style bindings in step, so only the
                // flag matching the new value reads true.
                if (SetProperty(ref _statusFilter, value))
                {
                    OnPropertyChanged(nameof(FilterAll));
                    OnPropertyChanged(nameof(FilterNear));
                    OnPropertyChanged(nameof(FilterExpired));
                    ApplyFilters();
                }
            }
        }

        /// <summary>
        /// Setting one of these to false is ignored, so unchecking a radio button never leaves the
        /// status unset; setting one to true switches StatusFilter.
        /// </summary>
        public bool FilterAll { get => _statusFilter == "الكل"; set { if (value) StatusFilter = "الكل"; } }
        public bool FilterNear { get => _statusFilter == "قارب"; set { if (value) StatusFilter = "قارب"; } }
        public bool FilterExpired { get => _statusFilter == "منتهٍ"; set { if (value) StatusFilter = "منتهٍ"; } }

        /// <summary>
        /// GetValueOrDefault makes an item with no day count count as near, while ExpiredCount
        /// leaves it out because comparing null with 0 is false, so the two counts always add up to
        /// the size of _all.
        /// </summary>
        public int NearCount => _all.Count(i => i.DaysToExpiry.GetValueOrDefault() >= 0);
        public int ExpiredCount => _all.Count(i => i.DaysToExpiry < 0);

        public int? SelectedCategoryId
        {
            get => _selectedCategoryId;
            set { if (SetProperty(ref _selectedCategoryId, value)) ApplyFilters(); }
        }

        public bool HasCategories
        {
            get => _hasCategories;
            set { if (SetProperty(ref _hasCategories, value)) OnPropertyChanged(nameof(ShowCategories)); }
        }

        public bool ShowCategories => HasCategories && CategoriesSwitch.Enabled;
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
        public bool IsEmpty { get => _isEmpty; set => SetProperty(ref _isEmpty, value); }
        public int TotalCount { get => _totalCount; set => SetProperty(ref _totalCount, value); }
        public int FilteredCount { get => _filteredCount; set => SetProperty(ref _filteredCount, value); }

        public ICommand RemoveCommand { get; }
        public ICommand CloseCommand { get; }
        public ICommand ClearSearchCommand { get; }
        public ICommand SelectCategoryCommand { get; }

        public ExpiryDialogViewModel(Window window)
        {
            _window = window;
            // The parameter is cast with as, so a missing or wrong parameter becomes null and
            // RemoveAsync returns at once.
            RemoveCommand = new RelayCommand(async p => await RemoveAsync(p as ExpiryProductItem));
            CloseCommand = new RelayCommand(_ => _window.Close());
            ClearSearchCommand = new RelayCommand(_ => SearchText = string.Empty);
            SelectCategoryCommand = new RelayCommand(p => SelectCategory(p as int?));
            // Loading starts without being awaited; LoadDataAsync catches its own exceptions, so a
            // failed load leaves the lists empty instead of throwing from the constructor.
            _ = LoadDataAsync();
        }

        /// <summary>
        /// Marks as selected only the chip whose Id equals categoryId, with null matching the
        /// all-categories chip, then sets SelectedCategoryId, which reruns ApplyFilters.
        /// </summary>
        private void SelectCategory(int? categoryId)
        {
            foreach (var f in CategoryFilters)
                f.IsSelected = f.Id == categoryId;
            SelectedCategoryId = categoryId;
        }

        private async Task LoadCategoriesAsync()
        {
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<Data.AppDbContext>();
                // Only categories used by the loaded items are queried, so every chip after the
                // first matches at least one item in _all.
                var categoryIds = _all.Where(p => p.CategoryId.HasValue).Select(p => p.CategoryId!.Value).Distinct().ToList();
                var categories = await db.Categories.AsNoTracking().Where(c => categoryIds.Contains(c.Id)).OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToListAsync();

                // CategoryFilters is bound to the view, so it and HasCategories are changed
                // through the dispatcher.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The current selection is read before clearing so the rebuilt chips keep it;
                    // the all chip is first and carries Id null.
                    var selectedId = _selectedCategoryId;
                    CategoryFilters.Clear();
                    CategoryFilters.Add(new LowStockCategoryFilter { Id = null, Name = "الكل", IsSelected = selectedId == null });
                    foreach (var c in categories)
                        CategoryFilters.Add(new LowStockCategoryFilter { Id = c.Id, Name = c.Name, IsSelected = selectedId == c.Id });
                    // With no categorised items only the all chip exists, and HasCategories false
                    // hides the strip through ShowCategories.
                    HasCategories = categories.Count > 0;
                });
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"ExpiryDialog.LoadCategories: {ex.Message}"); }
        }

        private async Task LoadDataAsync()
        {
            IsLoading = true;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<Data.AppDbContext>();
                // The database query keeps only active products with a reminder setting and all
                // three expiry parts. The in-memory step then keeps those IsNearExpiry selects and
                // sorts by days left, with nulls last through int.MaxValue, then by name; for
                // example, days -3, 0, 12 and null come out in that order.
                var products = await db.Products.AsNoTracking()
                    .Where(p => p.IsActive
                        && p.ExpiryReminderDays != null
                        && p.ExpiryYear != null && p.ExpiryMonth != null && p.ExpiryDay != null)
                    .ToListAsync();

                // نعرض فقط المواد التي قاربت انتهاءها أو انتهت
                _all = products.Where(p => p.IsNearExpiry)
                               .OrderBy(p => p.DaysToExpiry ?? int.MaxValue)
                               .ThenBy(p => p.Name)
                               .Select(p => new ExpiryProductItem(p))
                               .ToList();

                // Pack data for all item ids is fetched in one call and copied onto each item
                // afterwards, which is why BoxUnits and BoxNameText are settable.
                var packMap = await InventoryDialogsBox.LoadPacksAsync(_all.Select(i => i.Id));
                foreach (var item in _all)
                {
                    (item.BoxUnits, item.BoxNameText) = InventoryDialogsBox.Of(packMap, item.Id);
                }

                // TotalCount and IsEmpty describe _all, not the filtered view.
                TotalCount = _all.Count;
                IsEmpty = TotalCount == 0;
                OnPropertyChanged(nameof(NearCount));
                OnPropertyChanged(nameof(ExpiredCount));
                // Categories load before ApplyFilters so the chips exist when the list first
                // shows; LoadCategoriesAsync catches its own errors, so a category failure still
                // lets ApplyFilters run.
                await LoadCategoriesAsync();
                ApplyFilters();
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"ExpiryDialog.LoadData: {ex.Message}"); }
            finally { IsLoading = false; }
        }

        /// <summary>
        /// Applies the status, category and search filters in turn, skipping any that is unset;
        /// with all at their defaults every item in _all is shown in load order.
        /// </summary>
        private void ApplyFilters()
        {
            IEnumerable<ExpiryProductItem> result = _all;

            // الفلتر الزمني
            if (_statusFilter == "قارب")
                result = result.Where(i => i.DaysToExpiry.GetValueOrDefault() >= 0);
            else if (_statusFilter == "منتهٍ")
                result = result.Where(i => i.DaysToExpiry < 0);

            // القسم
            if (_selectedCategoryId.HasValue) result = result.Where(i => i.CategoryId == _selectedCategoryId.Value);

            // بحث كلمات
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Barcode matching keeps the trimmed raw text. Name matching uses the normalised
                // text, split on spaces, commas, the Arabic comma, hyphens and underscores, then
                // lowercased.
                var original = SearchText.Trim();
                var normalized = ArabicTextHelper.Normalize(original);
                var words = normalized
                    .Split(new[] { ' ', ',', '،', '-', '_' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(w => !string.IsNullOrWhiteSpace(w))
                    .Select(w => w.ToLower())
                    .ToList();

                // A name matches only when it contains every word after normalising; a barcode
                // matches when it contains the whole trimmed text, ignoring case. For example, "
                // 6281 " matches barcode "62810005" whatever the name is. Text made only of
                // separators yields no words, so only the barcode test can match it.
                result = result.Where(i =>
                {
                    var normalizedName = ArabicTextHelper.Normalize(i.Name ?? string.Empty);
                    bool matchName = words.Count > 0 && words.All(w => normalizedName.Contains(w));
                    bool matchBarcode = !string.IsNullOrEmpty(i.Barcode) && i.Barcode.Contains(original, StringComparison.OrdinalIgnoreCase);
                    return matchName || matchBarcode;
                });
            }

            // The query is materialised once, so Products and FilteredCount come from the same
            // snapshot.
            var filtered = result.ToList();
            Products.Clear();
            foreach (var p in filtered) Products.Add(p);
            FilteredCount = filtered.Count;
            // A filter that hides every item leaves IsEmpty false with FilteredCount 0; IsEmpty is
            // true only when nothing was loaded at all.
            IsEmpty = _all.Count == 0;
        }

        /// <summary>
        /// Clears ExpiryDate and ExpiryReminderDays on the stored product; with ExpiryReminderDays
        /// null the load query excludes it, so it stays gone after the next load.
        /// </summary>
        private async Task RemoveAsync(ExpiryProductItem? item)
        {
            if (item is null) return;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<Data.AppDbContext>();
                // Unlike the reads above, the entity is loaded with tracking, so SaveChangesAsync
                // writes the two cleared fields. If the product no longer exists, nothing changes
                // and the item stays listed.
                var entity = await db.Products.FirstOrDefaultAsync(p => p.Id == item.Id);
                if (entity is null) return;

                entity.ExpiryDate = null;
                entity.ExpiryReminderDays = null;
                await db.SaveChangesAsync();

                // Removing the item from both lists instead of reloading keeps the current
                // filters; the chips are rebuilt so that a category left with no items drops out.
                await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    _all.Remove(item);
                    Products.Remove(item);
                    OnPropertyChanged(nameof(NearCount));
                    OnPropertyChanged(nameof(ExpiredCount));
                    TotalCount = _all.Count;
                    FilteredCount = Products.Count;
                    IsEmpty = _all.Count == 0;
                    await LoadCategoriesAsync();
                });
            }
            catch (Exception ex)
            {
                // A failure while looking up or saving the product is reported to the user, and
                // the item stays in both lists.
                DialogHelper.ShowError($"فشل الإزالة: {ex.Message}", "خطأ");
            }
        }
    }

    /// <summary>
    /// Display snapshot of a product taken at load time; only the pack fields are filled in
    /// afterwards.
    /// </summary>
    public class ExpiryProductItem
    {
        public int    Id           { get; }
        public string Name         { get; }
        public string Barcode      { get; }
        public double Quantity     { get; }
        public int    BoxUnits     { get; set; }
        public string BoxNameText  { get; set; }
        public string ExpiryDateText { get; }
        public int?   DaysToExpiry { get; }
        public string DaysText     { get; }
        public string StatusColor  { get; }
        public int?   CategoryId   { get; }

        public ExpiryProductItem(Models.Product p)
        {
            Id          = p.Id;
            // Null name and barcode become empty strings, so the name and barcode tests in
            // ApplyFilters always have a string to search.
            Name        = p.Name ?? string.Empty;
            Barcode     = p.Barcode ?? string.Empty;
            Quantity    = p.Quantity;
            CategoryId  = p.CategoryId;
            ExpiryDateText = p.ExpiryDate?.ToString("yyyy/MM/dd") ?? "";
            DaysToExpiry   = p.DaysToExpiry;

            // The day count picks text and colour. Below 0 gives an expired-since text showing
            // -days (so -3 shows 3). Exactly 0 uses the same colour with a due-today text. From 1
            // to 7 uses "#EA580C", and above 7 uses "#D97706". No count gives empty text and
            // "#6B7280".
            if (DaysToExpiry is int days)
            {
                if (days < 0)
                {
                    DaysText    = $"منتهٍ منذ {-days} يوم";
                    StatusColor = "#DC2626";
                }
                else if (days == 0)
                {
                    DaysText    = "ينتهي اليوم";
                    StatusColor = "#DC2626";
                }
                else
                {
                    DaysText    = $"باقٍ {days} يوم";
                    StatusColor = days <= 7 ? "#EA580C" : "#D97706";
                }
            }
            else
            {
                DaysText    = "";
                StatusColor = "#6B7280";
            }
        }
    }
}
