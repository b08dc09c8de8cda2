/*
 * Code-behind for the customer search and statistics bar. It exposes a way to focus the search box
 * and changes the search container's border colour while the box has focus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Customers.Components
{
    /// <summary>
    /// شريط البحث والإحصائيات
    /// </summary>
    public partial class CustomerSearchBar : UserControl
    {
        public CustomerSearchBar()
        {
            InitializeComponent();
            // The focus handlers only switch the border brush between two fixed colours. They do
            // not touch the text or the search.
            SearchInput.GotFocus += OnSearchGotFocus;
            SearchInput.LostFocus += OnSearchLostFocus;
        }

        public void FocusSearchInput()
        {
            // The null-conditional skips the focus call if the box is not yet created.
            SearchInput?.Focus();
        }

        private void OnSearchGotFocus(object sender, RoutedEventArgs e)
        {
            SearchContainer.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9C27B0"));
        }

        private void OnSearchLostFocus(object sender, RoutedEventArgs e)
        {
            SearchContainer.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#cbd5e1"));
        }
    }
}
