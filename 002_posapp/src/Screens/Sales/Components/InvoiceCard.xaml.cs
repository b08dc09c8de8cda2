/*
 * Card for one invoice tab: a toggle button whose template adds link-customer and delete buttons,
 * raising InvoiceSelected, LinkCustomerRequested and InvoiceDeleted for the owner. A preview mouse
 * handler keeps clicks on the inner buttons from toggling the card and keeps a selected card from
 * being unselected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace pos_app.Screens.Sales.Components;
public partial class InvoiceCard : UserControl
{
    public static readonly DependencyProperty IsCompactProperty =
        DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(InvoiceCard),
            new PropertyMetadata(false));

    /// <summary>حد العرض المضغوط.</summary>
    public const double CompactWidth = 150;

    public bool IsCompact
    {
        get => (bool)GetValue(IsCompactProperty);
        private set => SetValue(IsCompactProperty, value);
    }

    public InvoiceCard()
    {
        InitializeComponent();

        // IsCompact follows the width: a card 140 wide is compact, and one 150 or wider is not.
        SizeChanged += (_, e) =>
        {
            if (e.WidthChanged)
                IsCompact = e.NewSize.Width < CompactWidth;
        };

        // Raised only when the card becomes checked, not when it unchecks.
        CardButton.Checked += (s, e) =>
        {
            InvoiceSelected?.Invoke(this, EventArgs.Empty);
        };

        CardButton.PreviewMouseLeftButtonDown += CardButton_PreviewMouseLeftButtonDown;
    }

    private void CardButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // If user clicked the delete button or the link customer button, don't toggle
        if (e.OriginalSource is FrameworkElement element)
        {
            var parent = element;
            // Walks up from the clicked element; reaching one of the two inner buttons returns
            // without handling the press, so that button's Click still runs.
            while (parent != null)
            {
                if (parent is Button btn)
                {
                    if (btn.ToolTip?.ToString() == "حذف الفاتورة" || btn.Name == "LinkCustomerBtn")
                    {
                        return;
                    }
                }
                parent = VisualTreeHelper.GetParent(parent) as FrameworkElement;
            }
        }

        // Prevent unselecting if already selected
        if (CardButton.IsChecked == true)
        {
            // Handling the press on an already checked card stops the toggle from unchecking it.
            e.Handled = true;
        }
    }

    public event EventHandler InvoiceSelected;
    public event EventHandler InvoiceDeleted;
    public event EventHandler LinkCustomerRequested;

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        InvoiceDeleted?.Invoke(this, EventArgs.Empty);
    }

    private void LinkCustomerButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        LinkCustomerRequested?.Invoke(this, EventArgs.Empty);
    }
}
