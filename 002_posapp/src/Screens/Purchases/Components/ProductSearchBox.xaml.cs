/*
 * A search text box with a results popup, driven from the keyboard or mouse, that raises
 * ProductSelected when a product is picked. The popup is opened or closed from the view model's
 * current SearchResults each time the text changes. Down moves into the list, Enter picks, and
 * Escape closes. Every pick goes through SelectProduct.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Models;

namespace pos_app.Screens.Purchases.Components
{
    public partial class ProductSearchBox : UserControl
    {
        public event EventHandler<Product>? ProductSelected;

        public ProductSearchBox()
        {
            InitializeComponent();
            SearchTextBox.TextChanged += OnSearchTextChanged;
            SearchTextBox.PreviewKeyDown += OnSearchTextBoxKeyDown;
            SearchResultsListBox.MouseDoubleClick += OnResultDoubleClick;
            SearchResultsListBox.PreviewKeyDown += OnResultsListBoxKeyDown;
        }

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            // Blank or whitespace-only text always closes the popup, whatever results remain.
            if (string.IsNullOrWhiteSpace(SearchTextBox.Text?.Trim()))
            {
                SearchPopup.IsOpen = false;
                return;
            }

            // If DataContext is not a ProductSearchBoxViewModel, the popup keeps its current
            // state.
            if (DataContext is ProductSearchBoxViewModel viewModel)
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

        private void OnSearchTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            // Keys pass through untouched unless the popup is open with at least one result.
            if (!SearchPopup.IsOpen || SearchResultsListBox.Items.Count <= 0)
                return;

            if (e.Key == Key.Down)
            {
                SearchResultsListBox.Focus();
                // Moving into the list always starts at the first result.
                SearchResultsListBox.SelectedIndex = 0;
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Enter in the text box takes the first result, not whichever item was last
                // highlighted.
                if (SearchResultsListBox.Items.Count > 0 && SearchResultsListBox.Items[0] is Product product)
                {
                    SelectProduct(product);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape)
            {
                SearchPopup.IsOpen = false;
                e.Handled = true;
            }
        }

        private void OnResultsListBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (SearchResultsListBox.SelectedItem is Product product)
                {
                    SelectProduct(product);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape)
            {
                SearchPopup.IsOpen = false;
                // Focus returns to the text box so typing can continue after the popup closes.
                SearchTextBox.Focus();
                e.Handled = true;
            }
        }

        private void OnResultDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (SearchResultsListBox.SelectedItem is Product product)
            {
                SelectProduct(product);
            }
        }

        private void SelectProduct(Product product)
        {
            SearchPopup.IsOpen = false;
            // The box is left showing the picked product's barcode.
            SearchTextBox.Text = product.Barcode;
            ProductSelected?.Invoke(this, product);
        }

        /// <summary>
        /// This hides UIElement.Focus, so it runs only when called through a ProductSearchBox
        /// reference; it forwards focus to the inner text box.
        /// </summary>
        public new void Focus()
        {
            SearchTextBox.Focus();
        }

        public void Clear()
        {
            SearchTextBox.Clear();
            SearchPopup.IsOpen = false;
        }
    }
}
