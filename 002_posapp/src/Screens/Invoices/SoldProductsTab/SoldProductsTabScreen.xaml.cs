/*
 * Manages keyboard focus and column sorting for the sold-products grid. A DispatcherTimer waits
 * 1.5 seconds and then sends focus back to SearchBox, unless an editable text box holds focus at
 * that moment. The timer restarts when the user types in an editable box or leaves a text box
 * other than SearchBox, and it stops whenever any element gains focus. Text typed while no
 * editable box has focus moves focus to SearchBox. When the screen becomes visible, it asks the
 * view model to load data and then focuses SearchBox and selects its text.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace pos_app.Screens.Invoices.SoldProductsTab
{
    public partial class SoldProductsTabScreen : UserControl
    {
        private DispatcherTimer _autoReturnFocusTimer;
        /// <summary>
        /// These two fields keep sort state between Sorting events, and null means no tracked sort.
        /// </summary>
        private string _lastSortColumn;
        private ListSortDirection? _lastSortDirection;

        public SoldProductsTabScreen()
        {
            InitializeComponent();

            InitializeSmartAutoFocusSystem();
            IsVisibleChanged += Screen_IsVisibleChanged;
        }

        #region Smart Auto-Focus System

        private void InitializeSmartAutoFocusSystem()
        {
            _autoReturnFocusTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            // The timer fires only once per start, so focus is not pulled back repeatedly.
            _autoReturnFocusTimer.Tick += (s, e) =>
            {
                _autoReturnFocusTimer.Stop();
                ReturnFocusToSearchBox();
            };

            PreviewTextInput += Screen_PreviewTextInput;
            // Passing true means focus events already handled by child controls still reach these
            // handlers.
            AddHandler(UIElement.GotFocusEvent, new RoutedEventHandler(OnAnyControlGotFocus), true);
            AddHandler(UIElement.LostFocusEvent, new RoutedEventHandler(OnAnyControlLostFocus), true);
        }

        private void Screen_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var focusedControl = e.OriginalSource as TextBox;
            // Each keystroke in an editable box stops and restarts the countdown, so it runs from
            // the last keystroke.
            if (focusedControl != null && !focusedControl.IsReadOnly)
            {
                _autoReturnFocusTimer?.Stop();
                _autoReturnFocusTimer?.Start();
                return;
            }

            if (SearchBox != null && !SearchBox.IsFocused)
            {
                SearchBox.Focus();
            }
        }

        private void OnAnyControlGotFocus(object sender, RoutedEventArgs e)
        {
            _autoReturnFocusTimer?.Stop();
        }

        private void OnAnyControlLostFocus(object sender, RoutedEventArgs e)
        {
            var lost = e.OriginalSource as TextBox;
            // Leaving SearchBox itself never starts the countdown.
            if (lost != null && SearchBox != null && lost != SearchBox)
            {
                _autoReturnFocusTimer?.Stop();
                _autoReturnFocusTimer?.Start();
            }
        }

        private void ReturnFocusToSearchBox()
        {
            var focused = Keyboard.FocusedElement as TextBox;
            // An editable box that still has focus when the timer fires keeps it.
            if (focused != null && !focused.IsReadOnly)
                return;

            SearchBox?.Focus();
        }

        #endregion

        /// <summary>
        /// When the screen becomes visible, ensure the data is loaded
        /// and focus the search box for better UX.
        /// </summary>
        private async void Screen_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The handler goes on only when the screen changes to visible.
            if (!(IsVisible && e.NewValue is bool b && b))
                return;

            if (DataContext is pos_app.Screens.Invoices.SoldProductsTab.SoldProductsTabViewModel vm)
            {
                try
                {
                    await vm.EnsureDataLoadedAsync();
                }
                catch
                {
                    // Load errors are not critical for UI focus; keep silent here
                }
            }

            // Background priority runs the focus call after higher-priority dispatcher work
            // already queued, such as layout.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SearchBox?.Focus();
                SearchBox?.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            var dataGrid = (DataGrid)sender;
            var column = e.Column;
            string? sortMemberPath = column.SortMemberPath;

            // The DataGrid's own sort is handled in the else branch, and this branch is the third
            // click that clears it. First click, unsorted: the stored direction becomes Ascending.
            // Second click: Descending is stored. Third click: the state matches, so the sort is
            // cleared.
            if (sortMemberPath == _lastSortColumn &&
                _lastSortDirection == ListSortDirection.Descending)
            {
                // Marking the event handled stops the DataGrid from applying its own next sort.
                e.Handled = true;

                column.SortDirection = null;

                var view = CollectionViewSource.GetDefaultView(dataGrid.ItemsSource);
                if (view != null)
                {
                    // Both the sort descriptions and any custom sort are cleared so no ordering
                    // remains.
                    view.SortDescriptions.Clear();

                    if (view is ListCollectionView listView)
                    {
                        listView.CustomSort = null;
                    }
                }

                _lastSortColumn = null;
                _lastSortDirection = null;
            }
            else
            {
                _lastSortColumn = sortMemberPath;
                // The stored value is the direction the grid applies next: the opposite of the
                // current direction, or Ascending when the column is unsorted.
                _lastSortDirection = column.SortDirection == ListSortDirection.Ascending
                    ? ListSortDirection.Descending
                    : ListSortDirection.Ascending;
            }
        }
    }
}
