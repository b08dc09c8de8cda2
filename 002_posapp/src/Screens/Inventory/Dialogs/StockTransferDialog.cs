/*
 * Code-behind for the transfer window. Both constructors build the view model with the window's
 * own Close as its close callback, make it the DataContext, focus the search box once loaded and
 * map Ctrl+P to clearing the search. The text-box handlers filter numeric keystrokes and write
 * typed quantities into the row held in each box's Tag. They also recount the footer totals when a
 * price is edited.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs
{
    public partial class StockTransferDialog : Window
    {
        private readonly StockTransferDialogViewModel _viewModel;

        public StockTransferDialog()
        {
            InitializeComponent();
            // Passing Close lets the view model end the dialog itself, either after a confirmed
            // transfer or when the operator accepts its close question.
            _viewModel = new StockTransferDialogViewModel(Close);
            DataContext = _viewModel;
            Loaded += StockTransferDialog_Loaded;

            // Ctrl+P بحث الموظف في المنتجات أثناء الشاشة.
            PreviewKeyDown += (_, e) =>
            {
                // Ctrl+P runs ClearSearchCommand, which empties the query and the results and
                // refocuses the search box. Marking the event handled keeps the key from also
                // reaching the focused control.
                if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    _viewModel.ClearSearchCommand.Execute(null);
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Same setup as the parameterless constructor, except that the given transfer type sets
        /// the direction. The parameterless one relies on the view model's default type.
        /// </summary>
        public StockTransferDialog(string transferType)
        {
            InitializeComponent();
            _viewModel = new StockTransferDialogViewModel(Close, transferType);
            DataContext = _viewModel;
            Loaded += StockTransferDialog_Loaded;

            // Ctrl+P بحث الموظف في المنتجات أثناء الشاشة.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    _viewModel.ClearSearchCommand.Execute(null);
                    e.Handled = true;
                }
            };
        }

        private void StockTransferDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Focus search box
            _viewModel.RefocusSearchBox();
        }

        /// <summary>
        /// The row comes from the text box's Tag, not from SelectedItem, so typing in any row
        /// updates that row even when another row is selected.
        /// </summary>
        private void QuantityTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox &&
                textBox.Tag is StockTransferItem item)
            {
                // Text that does not parse under the current culture, such as an empty box or a
                // lone ".", leaves the previous quantity in place instead of resetting it.
                if (double.TryParse(textBox.Text, out double quantity))
                {
                    item.Quantity = quantity;
                }
            }
        }

        private void QuantityTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            foreach (char c in e.Text)
            {
                // Multi-character input, such as a paste, is rejected whole if any one character
                // is not a digit or '.'.
                if (!char.IsDigit(c) && c != '.')
                {
                    e.Handled = true;
                    return;
                }
            }

            // Prevent multiple decimal points
            if (e.Text == "." && sender is TextBox textBox)
            {
                // A second '.' is refused only when it is typed on its own and the box already
                // holds one, so "1.5" cannot become "1.5.".
                if (textBox.Text.Contains("."))
                {
                    e.Handled = true;
                }
            }
        }

        private void PriceTextChanged(object sender, TextChangedEventArgs e)
        {
            // Sums each row's Total into the same three footer values that the view model's
            // RecalculateTotals sets, but without scheduling a draft save.
            if (DataContext is StockTransferDialogViewModel viewModel)
            {
                // Trigger recalculation
                var items = viewModel.TransferItems;
                decimal total = 0;

                foreach (var item in items)
                {
                    total += item.Total;
                }

                viewModel.TotalAmount = total;
                viewModel.ProductCount = items.Count;
                viewModel.HasItems = items.Count > 0;
            }
        }

        private void PriceTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            foreach (char c in e.Text)
            {
                if (!char.IsDigit(c) && c != '.')
                {
                    e.Handled = true;
                    return;
                }
            }

            // Prevent multiple decimal points
            if (e.Text == "." && sender is TextBox textBox)
            {
                if (textBox.Text.Contains("."))
                {
                    e.Handled = true;
                }
            }
        }
    }
}
