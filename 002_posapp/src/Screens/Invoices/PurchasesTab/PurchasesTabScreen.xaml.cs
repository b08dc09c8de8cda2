/*
 * Handles the screen's UI-only behaviour while the view model handles the business logic. A shared
 * one-shot timer restarts when text is typed into an editable TextBox or an editable TextBox other
 * than SearchBox loses focus. It stops when any control gains focus, and on tick it sends focus
 * back to SearchBox. Each time the screen becomes visible, data loading is awaited and then the
 * search text is focused and selected. Sorting keeps the last column and direction so that a third
 * click clears the sort.
 */
using pos_app.Shared;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace pos_app.Screens.Invoices.PurchasesTab
{
    /// <summary>
    /// Purchases Tab Screen (ViewModel-driven)
    /// 
    /// Pattern: MVVM for business logic + Event handlers for UI-specific behavior
    /// </summary>
    public partial class PurchasesTabScreen : UserControl
    {
        // === SMART AUTO-FOCUS SYSTEM ===
        private DispatcherTimer? _autoReturnFocusTimer;

        /// <summary>
        /// These hold the last column and direction sorted. They are null when nothing is sorted or
        /// after a clear.
        /// </summary>
        private string? _lastSortColumn;
        private ListSortDirection? _lastSortDirection;
        public PurchasesTabScreen()
        {
            InitializeComponent();
            InitializeSmartAutoFocusSystem();

            // Subscribe to multi-tab system changes  
            IsVisibleChanged += Screen_IsVisibleChanged;
        }

        /// <summary>
        /// SMART AUTO-FOCUS: Hệ thống tự động focus thông minh
        /// </summary>
        private void InitializeSmartAutoFocusSystem()
        {
            _autoReturnFocusTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };

            _autoReturnFocusTimer.Tick += (s, e) =>
            {
                _autoReturnFocusTimer.Stop();
                ReturnFocusToSearchBox();
            };

            PreviewTextInput += Screen_PreviewTextInput;
            // Passing true as the last argument means these handlers still run when a child
            // control has already marked the focus event handled.
            AddHandler(UIElement.GotFocusEvent, new RoutedEventHandler(OnAnyControlGotFocus), true);
            AddHandler(UIElement.LostFocusEvent, new RoutedEventHandler(OnAnyControlLostFocus), true);
        }

        private void Screen_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
        // Typing in an editable TextBox restarts the countdown instead of moving focus. Any other
        // typed key pulls focus to SearchBox.
        if (e.OriginalSource is TextBox tb && tb.IsReadOnly == false)
            {
                _autoReturnFocusTimer?.Stop();
                _autoReturnFocusTimer?.Start();
            return;
            }

        if (SearchBox != null && !SearchBox.IsFocused)
        {
            SearchBox.Focus();
        }
        return;
    }

    private void OnAnyControlGotFocus(object sender, RoutedEventArgs e)
        {
            _autoReturnFocusTimer?.Stop();
        }

        private void OnAnyControlLostFocus(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is TextBox lostTb && !lostTb.IsReadOnly && SearchBox != null && e.OriginalSource != SearchBox)
            {
                _autoReturnFocusTimer?.Stop();
                _autoReturnFocusTimer?.Start();
            }
        }

        private void ReturnFocusToSearchBox()
        {
            // The timer never takes focus away from an editable TextBox, only from other controls.
            if (Keyboard.FocusedElement is TextBox tb && !tb.IsReadOnly) return;
            SearchBox?.Focus();
        }

        /// <summary>
        /// ✅ MULTI-TAB: Handle screen visibility change to trigger EnsureDataLoadedAsync
        /// </summary>
        private async void Screen_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Both checks require that the screen has just become visible. A change to hidden does
            // nothing.
            if (this.IsVisible && e.NewValue is bool isVisible && isVisible)
            {
                if (this.DataContext is PurchasesTabViewModel viewModel)
                {
                    // This is awaited so that focus moves only after loading finishes. If the
                    // DataContext is another type, nothing loads, but focus still moves.
                    await viewModel.EnsureDataLoadedAsync();
                }
            // Input priority queues the focus call behind pending layout and render work.
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    SearchBox?.Focus();
                    SearchBox?.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            var dataGrid = (DataGrid)sender;
            var columnHeader = e.Column.SortMemberPath;

            // Clear sorting on the third click of the same column
            if (columnHeader == _lastSortColumn && _lastSortDirection == ListSortDirection.Descending)
            {
                // Marking the event handled stops the DataGrid from applying its own next sort
                // direction.
                e.Handled = true;
                e.Column.SortDirection = null;
                var view = CollectionViewSource.GetDefaultView(dataGrid.ItemsSource);
                if (view != null)
                {
                    view.SortDescriptions.Clear();
                    if (view is ListCollectionView listView) listView.CustomSort = null;
                }
                _lastSortColumn = null;
                _lastSortDirection = null;
                return;
            }

            _lastSortColumn = columnHeader;
            // For example, the first click sees a null direction and stores Ascending. The second
            // click sees Ascending and stores Descending. The third click on the same column then
            // takes the clear branch above.
            _lastSortDirection = e.Column.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        }
    }
}
