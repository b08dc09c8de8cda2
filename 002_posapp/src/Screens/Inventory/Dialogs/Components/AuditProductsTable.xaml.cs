/*
 * Code-behind for the audited-products grid, which drives everything through an
 * InventoryAuditDialogViewModel found in DataContext. Header clicks go through a three-state sort
 * that rewrites the SortDescriptions of the items' default collection view, and ResetSort is
 * called on the view model when sorting is cleared. Header filter buttons fetch candidate values
 * from the view model and toggle the shared ColumnFilterPopup. Escape or window deactivation
 * closes the history popup through the view model. The host window is hooked on Loaded and
 * unhooked on Unloaded.
 */
using pos_app.Shared.Components;
using pos_app.Shared.Converters;
using pos_app.Shared.Helpers;
using pos_app.Screens.Inventory.Dialogs.ViewModels;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace pos_app.Screens.Inventory.Dialogs.Components;

/// <summary>
/// جدول منتجات الجرد الرئيسي داخل AuditDialog.
/// - يربط جدلاً معه InventoryAuditDialogViewModel كـ DataContext.
/// - يدير ترتيب الأعمدة وفلاتر البحث الجماعي عبر FilterPopupHost.
/// - يُظهر popup تاريخ الكمية الرقابية عند الضغط على زر "المزيد".
/// </summary>
public partial class AuditProductsTable : UserControl {
    /// <summary>
    /// Last column and direction set by this handler, used to spot the third click on the same
    /// header; both null means no custom sort is active.
    /// </summary>
    private string? _lastSortColumn;
    private ListSortDirection? _lastSortDirection;

    public AuditProductsTable() {
        InitializeComponent();
        // Hooking waits for Loaded because Window.GetWindow finds no window before the control is
        // in one; Unloaded detaches so the window keeps no handlers pointing at this control.
        Loaded += (_, _) => HookWindow();
        Unloaded += (_, _) => UnhookWindow();
    }

    #region Host window hooks

    private Window? _hookedWindow;

    /// <summary>
    /// يربط PreviewKeyDown و Deactivated بالنافذة المضيفة لإغلاق popup السجل.
    /// </summary>
    private void HookWindow() {
        var w = Window.GetWindow(this);
        // Loaded can fire more than once, so an already hooked window is not subscribed twice; a
        // different window first has the old subscriptions dropped.
        if (w is null || ReferenceEquals(w, _hookedWindow)) return;
        UnhookWindow();
        _hookedWindow = w;
        w.PreviewKeyDown += OnWindowPreviewKeyDown;
        w.Deactivated += OnWindowDeactivated;
    }

    private void UnhookWindow() {
        if (_hookedWindow is null) return;
        _hookedWindow.PreviewKeyDown -= OnWindowPreviewKeyDown;
        _hookedWindow.Deactivated -= OnWindowDeactivated;
        _hookedWindow = null;
    }

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Escape while the history popup is open is taken; any other key, or Escape with the
        // popup closed, passes through to the window.
        if (!HistoryPopup.IsOpen || e.Key != Key.Escape) return;
        e.Handled = true;
        InventoryScreen.NotifyDialogClosed();
        // Closing through the view model keeps its state in step; direct closing is the fallback
        // when DataContext is some other type.
        if (DataContext is InventoryAuditDialogViewModel vm)
            vm.CloseHistory();
        else
            HistoryPopup.IsOpen = false;
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        if (HistoryPopup.IsOpen && DataContext is InventoryAuditDialogViewModel vm)
            vm.CloseHistory();
    }

    #endregion
    /// <summary>
    /// زر الفلتر داخل رأس العمود.
    /// e.Handled = true يمنع DataGrid من تنفيذ الترتيب عند Click.
    /// </summary>
    private void FilterButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Handled is set before every check, so even an early return never lets the header click
        // start a sort.
        e.Handled = true;
        if (sender is not FrameworkElement fe) return;
        // Tag is bound to the column's SortMemberPath, so a column without one, such as the More
        // button column, opens no filter.
        if (fe.Tag is not string key || string.IsNullOrEmpty(key)) return;
        if (DataContext is not InventoryAuditDialogViewModel vm) return;

        var candidates = vm.CandidatesFor(key);
        // Toggle with the button as target, so a second click on the same header closes the popup.
        FilterPopupHost.Toggle(key, candidates, fe);
    }

    /// <summary>
    /// فتح فلتر العمود على الفور.
    /// </summary>
    internal void OpenFilterFor(InventoryAuditDialogViewModel vm, string key, FrameworkElement target)
        => FilterPopupHost.Open(key, vm.CandidatesFor(key), target);

    internal ColumnFilterPopup FilterPopupComponent => FilterPopupHost;

    private void MoreButton_Click(object sender, RoutedEventArgs e) {
        if (sender is UIElement target) {
            // نربط Popup بالزر ذاته لتحديد موقعه.
            HistoryPopup.PlacementTarget = target;
        }
    }

    /// <summary>
    /// Esc داخل popup الـ History: يُغلقه ويُبلغ الشاشة بإغلاق الحوار.
    /// </summary>
    private void HistoryPopup_PreviewKeyDown(object sender, KeyEventArgs e) {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        InventoryScreen.NotifyDialogClosed();
        if (DataContext is InventoryAuditDialogViewModel vm)
            vm.CloseHistory();
    }

    internal Popup HistoryPopupControl => HistoryPopup;

    internal ItemsControl HistoryListControl => HistoryList;

    #region Row interactions

    /// <summary>
    /// نقر مزدوج على صف → فتح نافذة تعديل الصنف.
    /// Handled = true يمنع DataGrid من أي سلوكيّة افتراضية على النقر المزدوج.
    /// </summary>
    private void DataGridRow_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
        if (sender is DataGridRow row && row.DataContext is AuditProductRow item) {
            e.Handled = true;
            // CanExecute gets the row item; a null command makes the ?. yield null, which == true
            // treats as not executable.
            if (DataContext is InventoryAuditDialogViewModel vm
                && vm.EditAuditItemCommand?.CanExecute(item) == true)
                vm.EditAuditItemCommand.Execute(item);
        }
    }

    #endregion

    /// <summary>
    /// دعم ترتيب 3 حالات لكل عمود (toggle): Ascending → Descending → None.
    /// الحالة الثالثة (None) تُعطّل الترتيب المخصص وتُعيد العرض للحالة الافتراضية.
    /// </summary>
    private void AuditedProductsDataGrid_Sorting(object sender, DataGridSortingEventArgs e) {
        var sortBy = e.Column.SortMemberPath;
        if (string.IsNullOrEmpty(sortBy)) {
            // Columns with no SortMemberPath are never sorted, and Handled stops the grid's
            // built-in sort for them.
            e.Handled = true;
            return;
        }

        // 3rd state: إذا كان العمود يتم ترتيبه Descending بالفعل → الضغط الجديد = None
        if (sortBy == _lastSortColumn && _lastSortDirection == ListSortDirection.Descending) {
            // Reached on the third click of one header, as the second click stored it as
            // Descending.
            e.Handled = true;
            // e.Handled = true يُبقي DataGrid خارج التعامل مع الترتيب، لذا نُعيد SortDirection يدوياً.
            e.Column.SortDirection = null;
            var cv = CollectionViewSource.GetDefaultView(AuditedProductsDataGrid.ItemsSource);
            if (cv != null) {
                // Reset clears both SortDescriptions and CustomSort so no ordering is left on the
                // view before the view model restores its own.
                cv.SortDescriptions.Clear();
                if (cv is ListCollectionView lcvReset)
                    lcvReset.CustomSort = null;
            }
            _lastSortColumn = null;
            _lastSortDirection = null;
            if (DataContext is InventoryAuditDialogViewModel vm)
                vm.ResetSort();
            return;
        }

        // نُبطل الترتيب الافتراضي للـ DataGrid والـ اعتمد على SortDescriptions المخصص
        e.Handled = true;
        // Next direction from the column's current arrow: null or Descending gives Ascending,
        // Ascending gives Descending. Example: clicks on column A give Ascending, then Descending,
        // then the reset branch; switching to column B always starts it at Ascending.
        var nextDirection = e.Column.SortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;
        e.Column.SortDirection = nextDirection;

        // نُغيّر ترتيب الـ CollectionView الأساسي
        var view = CollectionViewSource.GetDefaultView(AuditedProductsDataGrid.ItemsSource);
        if (view is not null) {
            view.SortDescriptions.Clear();

            // نُلغي أي ترتيب مخصص سابق ليعمل SortDescription
            if (view is ListCollectionView lcv) {
                lcv.CustomSort = null;
            }
            // Exactly one SortDescription by property path, so sorting a new column replaces the
            // previous one instead of adding a tie-breaker.
            view.SortDescriptions.Add(new SortDescription(sortBy, nextDirection));
        }
        // إعادة تعيين الأعمدة الأخرى لإصلاح consistency المرئي
        foreach (var col in AuditedProductsDataGrid.Columns) {
            // Other headers lose their arrows, since the view now sorts by one column only.
            if (!ReferenceEquals(col, e.Column))
                col.SortDirection = null;
        }

        _lastSortColumn = sortBy;
        _lastSortDirection = nextDirection;
    }
}
