/*
 * Lets the user pick a product for the return invoice from a popup of search results and reports
 * the choice through ProductSelected. Typing only opens or closes the popup according to results
 * already held by the ReturnProductSearchBoxViewModel; the search itself is not run here.
 * From the text box, Down moves focus into the list, Enter takes the first result and Escape
 * closes the popup; inside the list, Enter or a double-click takes the selected product. Every
 * pick goes through SelectProduct, which closes the popup, writes the barcode into the box and
 * raises the event.
 */
using pos_app.Models;
using pos_app.Screens.PurchaseReturns.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace pos_app.Screens.PurchaseReturns.Components;

/// <summary>
/// UserControl بحث عن المنتج لإضافة في فاتورة مرتجع المشتريات
/// يدعم الاختيار بـ Enter/Double-click
/// </summary>
public partial class ReturnProductSearchBox : UserControl
{
    /// <summary>
    /// حدث يُطلق عند اختيار منتج
    /// </summary>
    public event EventHandler<Product>? ProductSelected;

    public ReturnProductSearchBox()
    {
        InitializeComponent();
        // Hook events explicitly
        SearchTextBox.TextChanged += OnSearchTextChanged;
        SearchTextBox.PreviewKeyDown += OnSearchTextBoxKeyDown;
        SearchResultsListBox.MouseDoubleClick += OnResultDoubleClick;
        SearchResultsListBox.PreviewKeyDown += OnResultsListBoxKeyDown;
    }

    /// <summary>
    /// عند تغيير نص الصندوق
    /// </summary>
    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // Empty or whitespace text always closes the popup; otherwise it opens only when the view
        // model already holds at least one result.
        var text = SearchTextBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            SearchPopup.IsOpen = false;
            return;
        }
        // With a DataContext of another type, the popup is left as it was.
        if (DataContext is ReturnProductSearchBoxViewModel viewModel)
        {
            if (viewModel.SearchResults?.Count > 0)
            {
                SearchPopup.IsOpen = true;
            }
            else
            {
                SearchPopup.IsOpen = false;
            }
        }
    }

    /// <summary>
    /// التعامل مع المفاتيح في صندوق البحث
    /// </summary>
    private void OnSearchTextBoxKeyDown(object sender, KeyEventArgs e)
    {
        // Keys are handled only while the popup is open and has items; otherwise they go to the
        // TextBox as usual.
        if (SearchPopup.IsOpen && SearchResultsListBox.Items.Count > 0)
        {
            if (e.Key == Key.Down)
            {
                // نقل التركيز إلى القائمة
                SearchResultsListBox.Focus();
                // Selecting index 0 right after focusing gives the list a current item, so arrow
                // keys and Enter work inside it at once.
                SearchResultsListBox.SelectedIndex = 0;
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // اختيار الأول من النتائج
                if (SearchResultsListBox.Items.Count > 0)
                {
                    // Enter picks the first result whatever is selected in the list; an item that
                    // is not a Product leaves Enter unhandled.
                    var firstProduct = SearchResultsListBox.Items[0] as Product;
                    if (firstProduct != null)
                    {
                        SelectProduct(firstProduct);
                        e.Handled = true;
                    }
                }
            }
            else if (e.Key == Key.Escape)
            {
                // إغلاق القائمة
                SearchPopup.IsOpen = false;
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// التعامل مع المفاتيح عندما يكون التركيز داخل قائمة النتائج
    /// </summary>
    private void OnResultsListBoxKeyDown(object sender, KeyEventArgs e)
    {
        // In WPF, Key.Return and Key.Enter share the same value, so both tests match the same key.
        if (e.Key == Key.Enter || e.Key == Key.Return)
        {
            if (SearchResultsListBox.SelectedItem is Product product)
            {
                SelectProduct(product);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Escape)
        {
            // العودة إلى صندوق البحث
            SearchPopup.IsOpen = false;
            // Focus returns to the text box so typing can continue after the popup closes.
            SearchTextBox.Focus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// التعامل مع ضغط مزدوج على عنصر في النتائج
    /// </summary>
    private void OnResultDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Uses SelectedItem, which the first click of the double-click has already set; a
        // double-click on an empty area does nothing.
        if (SearchResultsListBox.SelectedItem is Product product)
        {
            SelectProduct(product);
        }
    }

    /// <summary>
    /// اختيار المنتج وإطلاق الحدث
    /// </summary>
    private void SelectProduct(Product product)
    {
        // The popup closes and the text becomes the product's barcode before ProductSelected
        // handlers run, so they see the final text.
        SearchPopup.IsOpen = false;
        SearchTextBox.Text = product.Barcode;
        ProductSelected?.Invoke(this, product);
    }

    /// <summary>
    /// التركيز على صندوق البحث
    /// </summary>
    public new void Focus()
    {
        // Declared with new, so this applies only when called through this type, where it sends
        // focus to the inner TextBox.
        SearchTextBox.Focus();
    }

    /// <summary>
    /// مسح النص
    /// </summary>
    public void Clear()
    {
        // The explicit close also covers text that was already empty, where clearing raises no
        // TextChanged.
        SearchTextBox.Clear();
        SearchPopup.IsOpen = false;
    }
}
