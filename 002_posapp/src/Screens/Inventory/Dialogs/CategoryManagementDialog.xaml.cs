/*
 * Runs the category management dialog. The code-behind creates the view model, lets Enter in the
 * new-name box trigger the add command, and clears the search when the ✕ button is clicked. The
 * view model keeps an observable list of category rows and exposes it through a filtered default
 * collection view. It reloads the whole list from ICategoryService after each successful add or
 * delete, while a rename updates only the affected row. Each service call runs in its own DI
 * scope; failed results are shown as warnings and exceptions as error messages.
 */
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using pos_app.Shared.Services;
using Microsoft.Extensions.DependencyInjection;

namespace pos_app.Screens.Inventory.Dialogs
{
    public partial class CategoryManagementDialog : BaseResponsiveDialog
    {
        /// <summary>
        /// Passes itself to the view model so CloseCommand can set DialogResult and close this
        /// window. Loading of categories starts as soon as the view model is constructed.
        /// </summary>
        public CategoryManagementDialog()
        {
            InitializeComponent();
            DataContext = new CategoryManagementDialogViewModel(this);

            // ربط المفاتيح
            NewCategoryTextBox.PreviewKeyDown += OnNewCategoryEnterPressed;
        }

        /// <summary>
        /// Focuses the new-name box after the base dialog setup, so typing can start right away.
        /// </summary>
        protected override void OnDialogInitialized()
        {
            base.OnDialogInitialized();
            NewCategoryTextBox.Focus();
        }

        /// <summary>
        /// Enter is marked handled before any check, so it goes no further even when the name is
        /// blank. The add command runs only when CanExecute allows it, which is the same
        /// non-whitespace rule the add button uses.
        /// </summary>
        private void OnNewCategoryEnterPressed(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                if (DataContext is CategoryManagementDialogViewModel vm && vm.AddCategoryCommand.CanExecute(null))
                {
                    vm.AddCategoryCommand.Execute(null);
                }
            }
        }
        /// <summary>
        /// Setting SearchText through the view model refreshes the filter, so every row shows
        /// again.
        /// </summary>
        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is CategoryManagementDialogViewModel vm)
            {
                vm.SearchText = string.Empty;
            }
        }
    }

    public class CategoryManagementDialogViewModel : BaseViewModel
    {
        private readonly Window _dialog;

        public string NewCategoryName
        {
            get => _newCategoryName;
            set => SetProperty(ref _newCategoryName, value);
        }

        /// <summary>
        /// Default view over Categories. Its filter reads _searchText, so the view must be
        /// refreshed whenever that text changes.
        /// </summary>
        public ICollectionView FilteredCategories { get; }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // SetProperty returns false for an equal value, so the view is refreshed only on a
                // real change.
                if (SetProperty(ref _searchText, value))
                {
                    FilteredCategories.Refresh();
                }
            }
        }

        public RelayCommand AddCategoryCommand { get; }
        public RelayCommand EditCategoryCommand { get; }
        public RelayCommand DeleteCategoryCommand { get; }
        public RelayCommand CloseCommand { get; }

        private string _newCategoryName = string.Empty;

        public ObservableCollection<CategoryItemViewModel> Categories { get; } = new ObservableCollection<CategoryItemViewModel>();

        private string _searchText = string.Empty;

        public CategoryManagementDialogViewModel(Window dialog)
        {
            _dialog = dialog;

            // Add is disabled while the name is empty or whitespace. Edit and delete receive the
            // clicked row as their parameter from the item template.
            AddCategoryCommand = new RelayCommand(async _ => await AddCategoryAsync(), _ => !string.IsNullOrWhiteSpace(NewCategoryName));
            EditCategoryCommand = new RelayCommand(async p => await EditCategoryAsync(p as CategoryItemViewModel));
            DeleteCategoryCommand = new RelayCommand(async p => await DeleteCategoryAsync(p as CategoryItemViewModel));
            CloseCommand = new RelayCommand(_ => CloseDialog());

            FilteredCategories = CollectionViewSource.GetDefaultView(Categories);
            // An empty or whitespace search shows every row. Otherwise the text is parsed by
            // SmartSearch and matched against the category name only, and any item that is not a
            // row is hidden.
            FilteredCategories.Filter = obj =>
            {
                if (string.IsNullOrWhiteSpace(_searchText)) return true;
                var c = obj as CategoryItemViewModel;
                if (c == null) return false;
                var search = Shared.Helpers.SmartSearch.Parse(_searchText);
                return Shared.Helpers.SmartSearch.MatchesText(search, c.Name);
            };

            // The load is started without awaiting, so the constructor returns at once and the
            // list fills when the load finishes.
            _ = LoadCategoriesAsync();
        }

        /// <summary>
        /// Fetches all categories, then asks for each one's product count in turn, building the
        /// rows in a separate list. The collection is then replaced in a single dispatcher call on
        /// the UI thread. For three categories this makes one list call and three count calls
        /// before that one replacement.
        /// </summary>
        private async Task LoadCategoriesAsync()
        {
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var categoryService = scope.ServiceProvider.GetRequiredService<ICategoryService>();

                var categories = await categoryService.GetAllCategoriesAsync();
                var items = new List<CategoryItemViewModel>();
                foreach (var cat in categories)
                {
                    var count = await categoryService.GetProductsCountAsync(cat.Id);
                    items.Add(new CategoryItemViewModel { Id = cat.Id, Name = cat.Name, ProductsCount = count });
                }

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Categories.Clear();
                    foreach (var i in items) Categories.Add(i);
                });
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow($"حدث خطأ: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sends the trimmed name to the service. On success the input is cleared and the list
        /// reloaded, so the new row shows with its count. On failure the service message is shown
        /// and the typed name is kept.
        /// </summary>
        private async Task AddCategoryAsync()
        {
            if (string.IsNullOrWhiteSpace(NewCategoryName)) return;

            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var categoryService = scope.ServiceProvider.GetRequiredService<ICategoryService>();

                var result = await categoryService.AddCategoryAsync(NewCategoryName.Trim());
                if (result.Success)
                {
                    NewCategoryName = string.Empty;
                    await LoadCategoriesAsync();
                }
                else
                {
                    DialogHelper.ShowWarning(result.Message, "تنبيه");
                }
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow($"حدث خطأ: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens CategoryEditDialog modally, owned by the active window or else the main window.
        /// Nothing is saved unless the dialog is confirmed and the name differs by ordinal
        /// comparison, so a change of letter case alone still counts as a rename.
        /// </summary>
        private async Task EditCategoryAsync(CategoryItemViewModel? item)
        {
            if (item == null) return;

            var dlg = new CategoryEditDialog(item.Name);

            var parentWin = Application.Current?.Windows
                                .OfType<Window>()
                                .FirstOrDefault(w => w.IsActive)
                            ?? Application.Current?.MainWindow;
            if (parentWin != null) dlg.Owner = parentWin;

            if (dlg.ShowDialog() != true) return;

            var newName = dlg.CategoryName;
            if (string.Equals(newName, item.Name, StringComparison.Ordinal)) return;

            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var categoryService = scope.ServiceProvider.GetRequiredService<ICategoryService>();

                var result = await categoryService.UpdateCategoryAsync(item.Id, newName);
                if (result.Success)
                {
                    // Only this row's name changes, with no reload; Name raises PropertyChanged,
                    // so the list text updates.
                    item.Name = newName;
                }
                else
                {
                    DialogHelper.ShowWarning(result.Message, "تنبيه");
                }
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow($"حدث خطأ: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Asks for confirmation first; the prompt says the category's products become
        /// uncategorised, not deleted. A successful delete reloads the list.
        /// </summary>
        private async Task DeleteCategoryAsync(CategoryItemViewModel? item)
        {
            if (item == null) return;
            if (!pos_app.Shared.Helpers.DialogHelper.ConfirmDestructive(
                    $"حذف التصنيف «{item.Name}»؟\n\nأصنافه لا تُحذف — تصير «بدون تصنيف».",
                    "تأكيد حذف التصنيف", "حذف التصنيف"))
            {
                return;
            }
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var categoryService = scope.ServiceProvider.GetRequiredService<ICategoryService>();

                var result = await categoryService.DeleteCategoryAsync(item.Id);
                if (result.Success)
                {
                    await LoadCategoriesAsync();
                }
                else
                {
                    DialogHelper.ShowWarning(result.Message, "تنبيه");
                }
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow($"حدث خطأ: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// DialogResult is set to true before closing, so whoever showed the dialog sees an
        /// accepted result.
        /// </summary>
        private void CloseDialog()
        {
            _dialog.DialogResult = true;
            _dialog.Close();
        }
    }

    /// <summary>
    /// Row model for one category. It raises its own change notifications instead of deriving from
    /// BaseViewModel.
    /// </summary>
    public class CategoryItemViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public int Id { get; set; }

        private string _name = string.Empty;
        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
                }
            }
        }

        /// <summary>
        /// Raises no change notification, so a new count appears only when a reload rebuilds the
        /// rows.
        /// </summary>
        public int ProductsCount { get; set; }

        private bool _isEditing;
        /// <summary>
        /// Changing IsEditing also notifies the three properties derived from it, so their bindings
        /// update together.
        /// </summary>
        public bool IsEditing
        {
            get => _isEditing;
            set
            {
                if (_isEditing != value)
                {
                    _isEditing = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEditing)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNotEditing)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EditButtonText)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EditBackground)));
                }
            }
        }
        public bool IsNotEditing => !IsEditing;
        public string EditButtonText => !IsEditing ? "تعديل" : "حفظ";
        public Brush EditBackground => !IsEditing ? Brushes.White : Brushes.LightYellow;
    }
}
