/*
 * Keeps a discount text box in step with the sales screen view model's DiscountAmount. Keystrokes
 * are filtered to a plain decimal form, and the parsed value is pushed back to the view model on
 * Enter or when focus leaves. The view model is picked up when the DataContext changes, and its
 * changes refresh the box only while the cashier is not typing in it. Enter, Escape and leaving
 * the box all raise DiscountFieldCompleted after the text is settled, so listeners see the final
 * value.
 */
using pos_app.Screens.Sales;
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace pos_app.Screens.Sales.Components
{
    public partial class SalesTotalBar : UserControl
    {
        /// <summary>
        /// Raised after every Enter, Escape or focus loss in the discount box, once the text and
        /// the view model have been brought in line.
        /// </summary>
        public event Action? DiscountFieldCompleted;

        public SalesTotalBar()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs args)
        {
            if (sender is SalesScreenViewModel vm && args.PropertyName == nameof(SalesScreenViewModel.DiscountAmount))
            {
                // Skipping the refresh while the box is focused keeps a view model change
                // from overwriting digits the cashier is still typing.
                if (!DiscountTextBox.IsFocused)
                {
                    DiscountTextBox.Text = vm.DiscountAmount > 0
                        ? vm.DiscountAmount.ToString("F2")
                        : string.Empty;
                }
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is SalesScreenViewModel oldVm)
            {
                oldVm.PropertyChanged -= OnViewModelPropertyChanged;
            }
            if (e.NewValue is SalesScreenViewModel vm)
            {
                vm.PropertyChanged += OnViewModelPropertyChanged;

                // Shows the current value at once, because no change notification will arrive for
                // a value that is already set; zero or less gives an empty box, and 12.5 shows as
                // 12.50.
                DiscountTextBox.Text = vm.DiscountAmount > 0
                    ? vm.DiscountAmount.ToString("F2")
                    : string.Empty;
            }
        }

        private void ApplyDiscount()
        {
            if (DataContext is SalesScreenViewModel vm)
            {
                // Empty text, a lone dot or zero all fail this test, so they clear the discount to
                // 0 rather than keep the old value.
                if (decimal.TryParse(DiscountTextBox.Text, out decimal discount) && discount > 0)
                {
                    vm.DiscountAmount = discount;
                }
                else
                {
                    vm.DiscountAmount = 0;
                }
                // Rewrites the box from the stored value, so typing "7" leaves "7.00" in the box.
                DiscountTextBox.Text = vm.DiscountAmount > 0
                    ? vm.DiscountAmount.ToString("F2")
                    : string.Empty;
            }
        }

        private void DiscountTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ApplyDiscount();
                DiscountFieldCompleted?.Invoke();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape throws away the typed text and shows the stored discount again without
                // applying anything.
                if (DataContext is SalesScreenViewModel vm)
                {
                    DiscountTextBox.Text = vm.DiscountAmount > 0
                        ? vm.DiscountAmount.ToString("F2")
                        : string.Empty;
                }
                DiscountFieldCompleted?.Invoke();
                e.Handled = true;
            }
        }

        private void DiscountTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ApplyDiscount();
            DiscountFieldCompleted?.Invoke();
        }

        private void DiscountTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            // Builds the text as it would look after the keystroke, replacing any selection: with
            // "12.5" in the box, the caret after "12" and "3" typed, the result is "123.5", which
            // passes.
            string fullText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength)
                                             .Insert(textBox.SelectionStart, e.Text);
            // Accepts digits with at most one dot, so "1.2.3" and "-5" are blocked.
            e.Handled = !Regex.IsMatch(fullText, @"^\d*\.?\d*$");
        }

        private void DiscountTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Queued at Input priority instead of run directly, so the selection is made after the
            // current focus handling finishes.
            DiscountTextBox.Dispatcher.BeginInvoke(new Action(() => DiscountTextBox.SelectAll()), DispatcherPriority.Input);
        }

        public void FocusDiscountField()
        {
            DiscountTextBox.Focus();
        }
    }
}
