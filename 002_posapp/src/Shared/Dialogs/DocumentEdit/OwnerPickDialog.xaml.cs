/*
 * Shows a modal list of customers or suppliers other than the document's current party, lets the
 * accountant filter it by name or phone, and returns the chosen party's id and name.
 * OwnerPicker.Pick builds the dialog from an OwnerPickRequest, and the dialog creates an
 * OwnerPickViewModel as its DataContext; loading starts only after the window has loaded. The view
 * model keeps the full sorted list in _all and copies the matching subset into Rows on every
 * search change, restoring the selection by id. Confirming reads the view model's Result, and
 * closing with true is the only path that sets Picked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Shared.Dialogs.DocumentEdit;

/// <summary>
/// أداة اختيار لنقل مستند إلى طرف آخر، تُظهر رصيد كل طرف قبل التأكيد.
/// </summary>
public partial class OwnerPickDialog : BaseResponsiveDialog
{
    /// <summary>
    /// Left unset by the parameterless constructor, which is why Confirm reads it with a
    /// null-conditional and returns false instead of throwing.
    /// </summary>
    private readonly OwnerPickViewModel _model = null!;

    /// <summary>للـ XAML فقط.</summary>
    public OwnerPickDialog() => InitializeComponent();

    /// <summary>
    /// Chains to this() so InitializeComponent runs first; NameColumn, BalanceColumn and SearchBox
    /// are used below and exist only after it.
    /// </summary>
    public OwnerPickDialog(OwnerPickRequest request) : this()
    {
        _model = new OwnerPickViewModel(request);
        DataContext = _model;

        // رؤوس الأعمدة من النموذج حسب الجهة.
        NameColumn.Header = _model.NameHeader;
        // DataGrid columns do not inherit the window's DataContext, so the side-specific headers
        // are assigned here once.
        BalanceColumn.Header = _model.BalanceHeader;

        // التحميل بعد العرض، ثم التركيز على حقل البحث.
        Loaded += async (_, _) =>
        {
            // On failure the error is shown and the dialog stays open; LoadAsync's finally has
            // already cleared IsLoading, so the grid shows the empty note instead of the loading
            // text.
            try { await _model.LoadAsync(); }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"فشل تحميل القائمة:\n{ex.Message}", "خطأ");
            }
            SearchBox.Focus();
        };
    }

    internal OwnerPickViewModel Model => _model;

    /// <summary>الطرف الذي وقع الاختيار عليه، أو فارغ إن أُلغي.</summary>
    public OwnerPick? Picked { get; private set; }

    /// <summary>
    /// مسار التأكيد؛ يبقى المتصفح مفتوحًا إن لم يُختر أحد.
    /// </summary>
    internal bool Confirm()
    {
        // Result is null while no row is selected, including before loading finishes, so the
        // button, Enter and double-click all leave the dialog open then.
        var picked = _model?.Result;
        if (picked == null) return false;
        // Set before closing so OwnerPicker.Pick can read it once ShowDialog returns true.
        Picked = picked;
        SafeClose(true);
        return true;
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e) => Confirm();

    private void CancelButton_Click(object sender, RoutedEventArgs e) => SafeClose(false);

    /// <summary>
    /// Confirms whatever row is currently selected, no matter where inside the grid the
    /// double-click landed.
    /// </summary>
    private void OwnersGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Confirm();

    /// <summary>
    /// Enter يؤكد، والسهم لأسفل ينقل التركيز إلى الشبكة من حقل البحث.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Caught in the preview phase at window level, so Enter confirms from the search box or
        // the grid; marking it handled keeps the grid from also moving its selection down a row.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            Confirm();
        }
        else if (e.Key == Key.Down && SearchBox.IsFocused && OwnersGrid.Items.Count > 0)
        {
            // Selects the first row only if nothing is selected yet, so an auto-selected or
            // restored row is kept when focus moves to the grid.
            e.Handled = true;
            if (OwnersGrid.SelectedIndex < 0) OwnersGrid.SelectedIndex = 0;
            OwnersGrid.Focus();
        }
    }
}

/// <summary>
/// يعرض أداة اختيار الطرف؛ <see cref="BeforeShowForTest"/> يتيح للاختبارات فحص
/// الحوار قبل عرضه.
/// </summary>
public static class OwnerPicker
{
    /// <summary>
    /// Invoked after Owner is set and before ShowDialog, so a test can reach the dialog and its
    /// Model before the modal loop starts.
    /// </summary>
    internal static Action<OwnerPickDialog>? BeforeShowForTest { get; set; }

    /// <summary>
    /// يعرض المتصفح ويعيد الطرف المختار، أو فارغ عند الإلغاء.
    /// </summary>
    public static OwnerPick? Pick(OwnerPickRequest request, Window owner)
    {
        var dialog = new OwnerPickDialog(request) { Owner = owner };
        BeforeShowForTest?.Invoke(dialog);
        // Any result other than true, such as cancel or closing the window, yields null.
        return dialog.ShowDialog() == true ? dialog.Picked : null;
    }
}

/// <summary>
/// ما يحتاجه المتصفح ليُعرض ويختار.
/// </summary>
/// <param name="CustomerSide"><c>true</c> يختار زبونًا،
/// <c>false</c> مورّدًا.</param>
/// <param name="CurrentId">الطرف الحالي لاستثنائه من القائمة.</param>
/// <param name="CurrentName">اسمه لعنوان يوضّح السياق.</param>
/// <param name="DocumentTitle">نوع الفاتورة مثل: «فاتورة المبيعات».</param>
/// <param name="Number">رقم الفاتورة.</param>
public sealed record OwnerPickRequest(
    bool CustomerSide,
    int? CurrentId,
    string CurrentName,
    string DocumentTitle,
    string Number);

/// <summary>
/// الطرف الذي وقع الاختيار عليه في <see cref="OwnerPickDialog"/>.
/// </summary>
public sealed record OwnerPick(int Id, string Name);

/// <summary>
/// صف في قائمة الأطراف مع هاتفه ورصيده.
/// </summary>
public sealed class OwnerRow
{
    public int Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public string Phone { get; init; } = string.Empty;

    /// <summary>
    /// BalanceText keeps the sign, so -20 is shown as "-20.00".
    /// </summary>
    public decimal Balance { get; init; }

    /// <summary><c>—</c> لرصيد صفر، وإلا <c>1,234.50</c>.</summary>
    public string BalanceText =>
        Balance == 0 ? "—" : Balance.ToString("N2", CultureInfo.InvariantCulture);
}

/// <summary>
/// نموذج أداة اختيار الطرف: تحميل القائمة والبحث فيها والاختيار منها.
/// </summary>
public sealed class OwnerPickViewModel : BaseViewModel
{
    private readonly OwnerPickRequest _request;

    /// <summary>
    /// Every loaded row except the current party, already sorted; Filter rebuilds Rows from it in
    /// place, so the grid stays bound to the same collection.
    /// </summary>
    private List<OwnerRow> _all = new();
    private string _searchText = string.Empty;
    private OwnerRow? _selected;
    /// <summary>
    /// Starts true so IsEmpty is false and the loading text shows until LoadAsync's finally clears
    /// it.
    /// </summary>
    private bool _isLoading = true;

    public ObservableCollection<OwnerRow> Rows { get; } = new();

    public OwnerPickViewModel(OwnerPickRequest request)
    {
        _request = request;
    }

    // ---------------------------------------------------------------- ظاهر

    public string Title => _request.CustomerSide ? "نقل إلى زبون آخر" : "نقل إلى مورد آخر";

    public string Hint
    {
        get
        {
            // A blank CurrentName drops the whole suffix, leaving only the title and number, e.g.
            // "<title> 17".
            var owner = string.IsNullOrWhiteSpace(_request.CurrentName)
                ? string.Empty
                : $" — {(_request.CustomerSide ? "على الزبون" : "على المورد")} «{_request.CurrentName.Trim()}» الآن";
            return $"{_request.DocumentTitle} {_request.Number}{owner}";
        }
    }

    public string SearchHint =>
        _request.CustomerSide ? "ابحث باسم الزبون أو هاتفه" : "ابحث باسم المورد أو هاتفه";

    /// <summary>عنوان عمود الاسم حسب الجهة.</summary>
    public string NameHeader => _request.CustomerSide ? "الزبون" : "المورد";

    /// <summary>عنوان عمود الرصيد حسب الجهة.</summary>
    public string BalanceHeader => _request.CustomerSide ? "دينه" : "دينك له";

    // ---------------------------------------------------------------- البحث

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is stored as empty, so assigning null when the text is already empty raises
            // nothing and does not re-filter.
            if (_searchText == (value ?? string.Empty)) return;
            _searchText = value ?? string.Empty;
            OnPropertyChanged(nameof(SearchText));
            // Runs on every keystroke, because the search box binds with UpdateSourceTrigger
            // PropertyChanged.
            Filter();
        }
    }

    public OwnerRow? Selected
    {
        get => _selected;
        set
        {
            // Compared by reference; Filter reuses the same OwnerRow instances from _all, so
            // restoring a row after re-filtering is not treated as a change.
            if (ReferenceEquals(_selected, value)) return;
            _selected = value;
            OnPropertyChanged(nameof(Selected));
            // CanConfirm is derived from the selection, so it is raised here to re-enable or
            // disable the confirm button.
            OnPropertyChanged(nameof(CanConfirm));
        }
    }

    public bool CanConfirm => _selected != null;

    public bool IsLoading => _isLoading;

    /// <summary>
    /// False while loading, so the loading text and the empty note never show together.
    /// </summary>
    public bool IsEmpty => !_isLoading && Rows.Count == 0;

    /// <summary>
    /// Tells "no other party at all" apart from "nothing matches the search" by checking the
    /// unfiltered list.
    /// </summary>
    public string EmptyText => _all.Count == 0
        ? (_request.CustomerSide ? "لا زبون آخر يُنقل إليه." : "لا مورد آخر يُنقل إليه.")
        : "لا نتيجة لهذا البحث.";

    /// <summary>الطرف الذي وقع عليه اختيار المحاسب، أو فارغ إن لم يختر.</summary>
    public OwnerPick? Result => _selected == null
        ? null
        : new OwnerPick(_selected.Id, _selected.Name);

    /// <summary>
    /// يحمّل أطراف الجهة المطلوبة في الخلفية، ويستثني الطرف الحالي ويرتّب
    /// الباقي بالاسم.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            bool customers = _request.CustomerSide;
            // ReadAsync runs on the thread pool; ConfigureAwait(true) resumes on the UI thread,
            // which is required because _all, Rows and the change notifications are touched
            // afterwards.
            var loaded = LoaderForTest != null
                ? await LoaderForTest(customers)
                : await Task.Run(() => ReadAsync(customers)).ConfigureAwait(true);
            // With CurrentId null no row equals it, so nothing is excluded; with CurrentId 7, only
            // the row with Id 7 is dropped.
            _all = loaded.Where(r => r.Id != _request.CurrentId)
                         .OrderBy(r => r.Name, StringComparer.CurrentCulture)
                         .ToList();
        }
        finally
        {
            // Runs on failure too, before the exception reaches the dialog's Loaded handler, so
            // the list always leaves the loading state.
            _isLoading = false;
            Filter();
            OnPropertyChanged(nameof(IsLoading));
        }
    }

    /// <summary>
    /// بديل القراءة في الاختبارات.
    /// </summary>
    internal static Func<bool, Task<List<OwnerRow>>>? LoaderForTest { get; set; }

    private static async Task<List<OwnerRow>> ReadAsync(bool customers)
    {
        // A fresh DI scope per load, disposed when the method returns, so the resolved services
        // live only for this read.
        using var scope = App.ServiceProvider.CreateScope();
        if (customers)
        {
            var service = scope.ServiceProvider.GetRequiredService<ICustomerService>();
            // Customers flagged IsOilChangeOnly and inactive suppliers are left out; null phones
            // become empty strings so Filter's Contains always has text to search.
            return (await service.GetAllCustomersAsync())
                .Where(c => !c.IsOilChangeOnly)
                .Select(c => new OwnerRow { Id = c.Id, Name = c.Name, Phone = c.Phone ?? string.Empty, Balance = c.Balance })
                .ToList();
        }

        var suppliers = scope.ServiceProvider.GetRequiredService<ISupplierService>();
        return (await suppliers.GetAllSuppliersAsync())
            .Where(s => s.IsActive)
            .Select(s => new OwnerRow { Id = s.Id, Name = s.Name, Phone = s.Phone ?? string.Empty, Balance = s.Balance })
            .ToList();
    }

    /// <summary>
    /// يطبّق البحث ويحفظ <see cref="Selected"/> برقمه؛ وإن بقي صف وحيد بلا
    /// اختيار سابق يُختار تلقائيًا.
    /// </summary>
    private void Filter()
    {
        // Trimmed first, so " 091 " searches for "091"; names match case-insensitively under the
        // current culture, while phones need an exact ordinal substring.
        var query = _searchText.Trim();
        var filtered = query.Length == 0
            ? _all
            : _all.Where(r => r.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || r.Phone.Contains(query, StringComparison.Ordinal)).ToList();

        // The id is captured before Clear so the selection can be restored by id even if clearing
        // resets the grid's bound selection.
        int? keep = _selected?.Id;
        Rows.Clear();
        foreach (var r in filtered) Rows.Add(r);
        // If the selected id 5 is still listed it stays selected; otherwise a single remaining row
        // is selected automatically, and any other count clears the selection and disables
        // confirm.
        Selected = Rows.FirstOrDefault(r => r.Id == keep) ?? (Rows.Count == 1 ? Rows[0] : null);

        // Rebuilding Rows does not notify these derived properties by itself.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyText));
    }
}
