/*
 * Manages keyboard focus and column sorting for the sales invoice tab. Typing anywhere other than
 * an editable text box sends focus to the search box. Leaving, or typing in, another editable text
 * box starts a 1.5-second timer that returns focus to search unless some control gains focus
 * first. When the screen becomes visible, it awaits the view model's data load, then focuses the
 * search box and selects its text. Two sort fields remember the last click, so a third click on
 * the same column clears the sort.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using pos_app.Shared.Components;

namespace pos_app.Screens.Invoices.SalesTab
{
    public partial class SalesTabScreen : UserControl
    {
        /// <summary>
        /// The timer runs once per start: Tick stops it before acting, and each Stop/Start pair
        /// restarts the full 1.5-second wait.
        /// </summary>
        private DispatcherTimer _autoReturnFocusTimer;

        public SalesTabScreen()
        {
            InitializeComponent();

            InitializeSmartAutoFocusSystem();

            this.IsVisibleChanged += Screen_IsVisibleChanged;
        }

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

            this.PreviewTextInput += Screen_PreviewTextInput;

            // Passing true makes these handlers run even when a child control has already marked
            // the focus event handled.
            this.AddHandler(UIElement.GotFocusEvent, new RoutedEventHandler(OnAnyControlGotFocus), true);
            this.AddHandler(UIElement.LostFocusEvent, new RoutedEventHandler(OnAnyControlLostFocus), true);
        }

        private void Screen_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typing in an editable box restarts the idle countdown instead of moving focus, so
            // the keystroke stays in that box.
            if (e.OriginalSource is TextBox textBox && !textBox.IsReadOnly)
            {
                _autoReturnFocusTimer?.Stop();
                _autoReturnFocusTimer?.Start();
            }
            else
            {
                if (SearchBox != null && !SearchBox.IsFocused)
                {
                    SearchBox.Focus();
                }
            }
        }

        private void OnAnyControlGotFocus(object sender, RoutedEventArgs e)
        {
            _autoReturnFocusTimer?.Stop();
        }

        private void OnAnyControlLostFocus(object sender, RoutedEventArgs e)
        {
            // Only leaving a text box other than SearchBox starts the countdown; leaving SearchBox
            // itself does nothing.
            if (e.OriginalSource is TextBox textBox && textBox != SearchBox && SearchBox != null)
            {
                _autoReturnFocusTimer?.Stop();
                _autoReturnFocusTimer?.Start();
            }
        }

        private void ReturnFocusToSearchBox()
        {
            // If an editable text box has focus when the timer fires, focus is left there.
            if (Keyboard.FocusedElement is TextBox focusedTb && !focusedTb.IsReadOnly)
            {
                return; 
            }

            SearchBox?.Focus();
        }

        private async void Screen_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible && e.NewValue is bool and true)
            {
                if (this.DataContext is SalesTabViewModel viewModel)
                {
                    await viewModel.EnsureDataLoadedAsync();
                }

                this.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                {
                    SearchBox?.Focus();
                    SearchBox?.SelectAll();
                });
            }
        }

        private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            var dataGrid = (DataGrid)sender;
            var propertyName = e.Column.SortMemberPath;

            // Example with column "Total": the first click stores Ascending because SortDirection
            // was null, and the second stores Descending. The third click matches here, cancels
            // DataGrid's own sort, and clears SortDescriptions and CustomSort. It then resets the
            // fields, so the fourth click sorts ascending again.
            if (propertyName == _lastSortColumn && _lastSortDirection == ListSortDirection.Descending)
            {
                e.Handled = true;

                e.Column.SortDirection = null;
                var dataView = CollectionViewSource.GetDefaultView(dataGrid.ItemsSource);

                if (dataView != null)
                {
                    dataView.SortDescriptions.Clear();

                    if (dataView is ListCollectionView listCollectionView)
                    {
                        listCollectionView.CustomSort = null;
                    }
                }

                _lastSortColumn = null;
                _lastSortDirection = null;
                return;
            }

            _lastSortColumn = propertyName;
            // Predicts the direction DataGrid is about to apply: a column that is currently
            // Ascending flips to Descending, and anything else becomes Ascending.
            _lastSortDirection = e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
        }

        private string _lastSortColumn;
        private ListSortDirection? _lastSortDirection;
    }
}
