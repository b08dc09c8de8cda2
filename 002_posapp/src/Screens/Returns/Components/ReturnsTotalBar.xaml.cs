/*
 * Keeps the discount text box in step with the view model's DiscountAmount, which is shown with
 * the F2 format or as an empty box when it is zero or less. Enter and focus loss parse the text
 * and store it, Escape restores the stored value, and each of the three raises
 * DiscountFieldCompleted. Typing is filtered to digits and at most one dot. Changes from the view
 * model are copied in only while the box lacks focus, so they never overwrite text being typed.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace pos_app.Screens.Returns.Components;

public partial class ReturnsTotalBar : UserControl
{
    public event Action? DiscountFieldCompleted;

    public ReturnsTotalBar()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // A change pushed from the view model is skipped while the box is focused, so the
        // user's partial entry is not replaced.
        if (sender is ReturnsScreenViewModel vm && args.PropertyName == nameof(ReturnsScreenViewModel.DiscountAmount) && !DiscountTextBox.IsFocused)
        {
            DiscountTextBox.Text = vm.DiscountAmount > 0 
                ? vm.DiscountAmount.ToString("F2") 
                : string.Empty;
        }
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ReturnsScreenViewModel oldVm)
        {
            oldVm.PropertyChanged -= OnViewModelPropertyChanged;
        }
        if (e.NewValue is ReturnsScreenViewModel vm)
        {
            vm.PropertyChanged += OnViewModelPropertyChanged;
            // Shows the current amount as soon as the view model is attached.
            DiscountTextBox.Text = vm.DiscountAmount > 0 
                ? vm.DiscountAmount.ToString("F2") 
                : string.Empty;
        }
    }

    private void ApplyDiscount()
    {
        if (DataContext is ReturnsScreenViewModel vm)
        {
            // For example, "12.5" is stored as 12.5 and shown as "12.50". Empty text, "." or "0"
            // fail to parse or are not positive, so the amount is reset to 0 and the box is
            // cleared.
            if (decimal.TryParse(DiscountTextBox.Text, out var amount) && amount > 0)
            {
                vm.DiscountAmount = amount;
            }
            else
            {
                vm.DiscountAmount = 0;
            }
            
            // Rewrites the text from the stored value, so what stays visible is what was saved.
            DiscountTextBox.Text = vm.DiscountAmount > 0 
                ? vm.DiscountAmount.ToString("F2") 
                : string.Empty;
        }
    }

    private void DiscountTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // The amount is applied before the event is raised, so listeners see the updated
            // DiscountAmount.
            ApplyDiscount();
            DiscountFieldCompleted?.Invoke();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            if (DataContext is ReturnsScreenViewModel vm)
            {
                // Escape throws away the typed text and writes nothing to the view model.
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
        // Leaving the field by clicking elsewhere commits the same way Enter does.
        DiscountFieldCompleted?.Invoke();
    }

    private void DiscountTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var textBox = (TextBox)sender;
        // Builds the text as it would read after the input replaces the selection. With "12.5" and
        // ".5" selected, typing "3" gives "123".
        var newText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength)
                                      .Insert(textBox.SelectionStart, e.Text);
        // The pattern accepts empty text, digits and a single dot, so "1.2." is blocked; Handled
        // true drops the keystroke.
        e.Handled = !Regex.IsMatch(newText, @"^\d*\.?\d*$");
    }

    private void DiscountTextBox_GotFocus(object sender, RoutedEventArgs e)
    {
        // Deferred at Input priority so the select-all runs after the click that gave focus has
        // placed the caret, which would otherwise clear the selection.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => DiscountTextBox.SelectAll());
    }

    public void FocusDiscountField()
    {
        // Lets callers outside the control move keyboard focus into the discount field.
        DiscountTextBox.Focus();
    }
}
