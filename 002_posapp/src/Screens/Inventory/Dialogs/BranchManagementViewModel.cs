/*
 * Keeps the list in the branch management dialog in step with the branch service. Every add,
 * rename and delete opens a fresh DI scope and calls IBranchService. On success it reloads the
 * whole list through LoadAsync, which swaps the items on the UI dispatcher and recomputes whether
 * any active branch remains. The list is shown through a filtered collection view that is re-run
 * on every SearchText change. Renaming takes two clicks on a BranchItemViewModel row: the first
 * turns on IsEditing and the second saves the trimmed name.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;

using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs
{
    public class BranchManagementViewModel : BaseViewModel
    {
        /// <summary>
        /// The default view of Branches; bindings that use it see only the items that pass the
        /// search filter set up in the constructor.
        /// </summary>
        public System.ComponentModel.ICollectionView FilteredBranches { get; }

        private string _newBranchName = string.Empty;
        public string NewBranchName
        {
            get => _newBranchName;
            set => SetProperty(ref _newBranchName, value);
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            // Refresh runs only when the text really changed, and it is needed because the filter
            // reads _searchText but is not re-run on its own.
            set { if (SetProperty(ref _searchText, value)) FilteredBranches.Refresh(); }
        }

        /// <summary>
        /// Starts true so the missing-branch hint stays hidden until the first load reports
        /// otherwise.
        /// </summary>
        private bool _hasActiveBranch = true;
        /// <summary>
        /// NeedsBranch has no field of its own, so this setter raises its change whenever
        /// HasActiveBranch flips.
        /// </summary>
        public bool HasActiveBranch { get => _hasActiveBranch; private set { if (SetProperty(ref _hasActiveBranch, value)) OnPropertyChanged(nameof(NeedsBranch)); } }
        public bool NeedsBranch => !HasActiveBranch;

        public RelayCommand AddBranchCommand { get; }
        public RelayCommand EditBranchCommand { get; }
        public RelayCommand DeleteBranchCommand { get; }

        public ObservableCollection<BranchItemViewModel> Branches { get; } = new ObservableCollection<BranchItemViewModel>();

        public BranchManagementViewModel()
        {
            // Add is enabled only while NewBranchName holds non-blank text; AddAsync checks the
            // trimmed name again before saving.
            AddBranchCommand = new RelayCommand(async _ => await AddAsync(), _ => !string.IsNullOrWhiteSpace(NewBranchName));
            // Edit and delete take the row item as the command parameter; anything that is not a
            // BranchItemViewModel becomes null and the handler returns at once.
            EditBranchCommand = new RelayCommand(async p => await EditAsync(p as BranchItemViewModel));
            DeleteBranchCommand = new RelayCommand(async p => await DeleteAsync(p as BranchItemViewModel));

            // === مُرشّحٌ عرضي على القائمة المرئية فقط — لا يلمسُ قاعدة البيانات/التخزين ===
            FilteredBranches = CollectionViewSource.GetDefaultView(Branches);
            FilteredBranches.Filter = o =>
            {
                // An empty or blank search shows every branch; otherwise the text is parsed on
                // each call and matched against the branch name only.
                if (string.IsNullOrWhiteSpace(_searchText)) return true;
                var b = o as BranchItemViewModel;
                return b != null && SmartSearch.MatchesText(SmartSearch.Parse(_searchText), b.Name);
            };

            // Loading starts without being awaited, so the constructor returns with an empty list
            // that fills once the service answers.
            _ = LoadAsync();
        }

        private async Task LoadAsync()
        {
            try
            {
                // A new scope per call gives each operation its own service instance, released
                // when the using block ends.
                using var scope = App.ServiceProvider.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IBranchService>();
                var branches = await svc.GetAllAsync();

                // Items are built first and then applied in one dispatched step, so the bound
                // collection is only changed on the UI thread.
                var items = new System.Collections.Generic.List<BranchItemViewModel>();
                foreach (var b in branches!) items.Add(new BranchItemViewModel { Id = b.Id, Name = b.Name });
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Branches.Clear();
                    foreach (var vm in items) Branches.Add(vm);
                    // Inactive branches stay in the list but only active ones count here: two
                    // branches that are both inactive give false, so NeedsBranch becomes true, and
                    // an empty result does the same.
                    HasActiveBranch = branches!.Any(b => b.IsActive);
                });
            }
            catch (Exception ex)
            {
                DialogHelper.SafeShow("حدث خطأ: " + ex.Message, "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private async Task AddAsync()
        {
            // Trimming means "  Main  " is stored as "Main", and an all-space name stops here
            // without any service call.
            var name = (NewBranchName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name)) return;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IBranchService>();
                // One timestamp is reused, so CreatedAt and UpdatedAt of a new branch are equal.
                var now = DateTime.Now;
                var result = await svc.AddAsync(new Branch { Name = name, IsActive = true, CreatedAt = now, UpdatedAt = now });
                if (result.Success)
                {
                    NewBranchName = string.Empty;
                    // The list is reloaded rather than the item appended, so the new row carries
                    // the Id assigned by the store.
                    await LoadAsync();
                }
                else DialogHelper.ShowWarning(result.Message, "تنبيه");
            }
            catch (Exception ex) { DialogHelper.SafeShow("حدث خطأ: " + ex.Message, "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
        }

        private async Task EditAsync(BranchItemViewModel? item)
        {
            if (item == null) return;
            // The first click only switches the row into edit mode; the save below runs on the
            // next click, while IsEditing is true.
            if (!item.IsEditing) { item.IsEditing = true; return; }
            var name = (item.Name ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name)) { DialogHelper.ShowWarning("يجب إدخال اسم الفرع", "تنبيه"); return; }
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IBranchService>();
                var branch = await svc.GetByIdAsync(item.Id);
                if (branch != null)
                {
                    branch.Name = name;
                    branch.UpdatedAt = DateTime.Now;
                    var result = await svc.UpdateAsync(branch);
                    // A rejected update reloads the list, which replaces the edited row with the
                    // stored name in a fresh item that is not in edit mode.
                    if (!result.Success) { DialogHelper.ShowWarning(result.Message, "تنبيه"); await LoadAsync(); return; }
                }
                // Also reached when no branch is found for the Id, which ends edit mode without
                // saving anything.
                item.IsEditing = false;
            }
            catch (Exception ex) { DialogHelper.SafeShow("حدث خطأ: " + ex.Message, "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
        }

        private async Task DeleteAsync(BranchItemViewModel? item)
        {
            if (item == null) return;
            // Nothing is sent to the service unless the user confirms.
            if (!DialogHelper.ConfirmDestructive($"حذف الفرع «{item.Name}»؟", "تأكيد حذف الفرع", "حذف الفرع")) return;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IBranchService>();
                var result = await svc.DeleteAsync(item.Id);
                // A reload after success also recomputes HasActiveBranch, in case the last active
                // branch was removed.
                if (result.Success) await LoadAsync();
                else DialogHelper.ShowWarning(result.Message, "تنبيه");
            }
            catch (Exception ex) { DialogHelper.SafeShow("حدث خطأ: " + ex.Message, "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
        }

        internal const string AddBranchFirstHint = "أضف فرعاً أوّلاً — اكتب اسمه في «إدارة الفروع» أدناه ثم «إضافة»";
    }

    /// <summary>
    /// An item in the BranchManagementDialog that can be edited.
    /// </summary>
    public class BranchItemViewModel : INotifyPropertyChanged
    {
        public int Id { get; set; }

        private string _name = string.Empty;

        public string Name
        {
            get => _name;
            set
            {
                // Raises only on a real change, so setting the same name again sends no
                // notification.
                if (_name != value) { _name = value; Raise(nameof(Name)); }
            }
        }

        private bool _isEditing;

        public bool IsEditing
        {
            get => _isEditing;
            set
            {
                // IsNotEditing, EditButtonText and EditBackground all derive from IsEditing, so
                // all three are raised with it to keep the row's bindings in step.
                if (_isEditing != value)
                {
                    _isEditing = value;
                    Raise(nameof(IsEditing));
                    Raise(nameof(IsNotEditing));
                    Raise(nameof(EditButtonText));
                    Raise(nameof(EditBackground));
                }
            }
        }

        public bool IsNotEditing => !IsEditing;

        public string EditButtonText => IsEditing ? "حفظ" : "تعديل";

        /// <summary>
        /// Yellow marks a row in edit mode; white otherwise.
        /// </summary>
        public System.Windows.Media.Brush EditBackground => IsEditing
            ? System.Windows.Media.Brushes.LightYellow
            : System.Windows.Media.Brushes.White;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
