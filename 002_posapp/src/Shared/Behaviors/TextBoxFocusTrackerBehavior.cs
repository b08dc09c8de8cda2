/*
 * Reports which named field on the purchase invoice screen has focus. A non-empty FieldName hooks
 * GotFocus and LostFocus: on focus the box's row becomes the screen view model's SelectedItem and
 * UpdateFocusedFieldInfo gets the name, and on loss IsFocusedFieldVisible is turned off.
 * FindViewModel reaches the screen view model directly from the DataContext or, for a row, through
 * the nearest enclosing UserControl that holds it.
 */
using System.Windows.Controls;
using System.Windows;
using pos_app.Screens.Purchases;
using System.Windows.Media;
using pos_app.Screens.Purchases.ViewModels;

namespace pos_app.Shared.Behaviors;

public static class TextBoxFocusTrackerBehavior
{
    public static readonly DependencyProperty FieldNameProperty =
        DependencyProperty.RegisterAttached(
            "FieldName",
            typeof(string),
            typeof(TextBoxFocusTrackerBehavior),
            new PropertyMetadata(string.Empty, OnFieldNameChanged));

    public static string GetFieldName(DependencyObject obj)
    {
        return (string)obj.GetValue(FieldNameProperty);
    }

    public static void SetFieldName(DependencyObject obj, string value)
    {
        obj.SetValue(FieldNameProperty, value);
    }

    private static void OnFieldNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TextBox textBox)
        {
            // A null or empty name unsubscribes; the default is empty, so boxes without a name are
            // never hooked.
            if (!string.IsNullOrEmpty((string?)e.NewValue))
            {
                textBox.GotFocus += OnTextBoxGotFocus;
                textBox.LostFocus += OnTextBoxLostFocus;
            }
            else
            {
                textBox.GotFocus -= OnTextBoxGotFocus;
                textBox.LostFocus -= OnTextBoxLostFocus;
            }
        }
    }

    private static void OnTextBoxGotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox textBox) return;

        string? fieldName = GetFieldName(textBox);
        if (string.IsNullOrEmpty(fieldName)) return;

        // Follow focus: select the row whose field got focus before updating
        // the focused field info.
        textBox.Dispatcher.BeginInvoke(() =>
        {
            if (FindViewModel(textBox) is not PurchaseInvoiceScreenViewModel viewModel) return;

            if (textBox.DataContext is PurchaseInvoiceItemViewModel row)
                viewModel.SelectedItem = row;

            viewModel.UpdateFocusedFieldInfo(fieldName);
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private static void OnTextBoxLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox textBox) return;

        // Not deferred, so the field info is hidden at once; when focus moves to another tracked
        // box, that box's queued GotFocus work runs after this.
        if (FindViewModel(textBox) is PurchaseInvoiceScreenViewModel viewModel)
        {
            viewModel.IsFocusedFieldVisible = false;
        }
    }

    private static object? FindViewModel(DependencyObject? element)
    {
        if (element is not FrameworkElement fe) return null;

        var dataContext = fe.DataContext;
        if (dataContext == null) return null;

        // For a row, climbs the visual tree and returns the first UserControl whose DataContext is
        // the screen view model; null if none is found.
        if (dataContext is PurchaseInvoiceItemViewModel _)
        {
            var parent = VisualTreeHelper.GetParent(element);
            while (parent != null)
            {
                if (parent is UserControl userControl &&
                    userControl.DataContext is PurchaseInvoiceScreenViewModel)
                {
                    return userControl.DataContext;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
        }
        else if (dataContext is PurchaseInvoiceScreenViewModel mainViewModel)
        {
            return mainViewModel;
        }

        return null;
    }
}
