/*
 * Swaps the search container's border color between a focus color and a resting color as the text
 * box gains or loses keyboard focus. A new brush is built on every change.
 */
namespace pos_app.Screens.Suppliers.Components;

public partial class SupplierSearchBar : System.Windows.Controls.UserControl
{
    public SupplierSearchBar()
    {
        InitializeComponent();
        // The handlers need SearchInput, which exists only after InitializeComponent.
        SearchInput.GotFocus += OnSearchGotFocus;
        SearchInput.LostFocus += OnSearchLostFocus;
    }

    /// <summary>
    /// Lets a parent screen move keyboard focus into the search box.
    /// </summary>
    public void FocusSearchInput() => SearchInput?.Focus();

    void OnSearchGotFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        SearchContainer.BorderBrush = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F59E0B"));
    }

    void OnSearchLostFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        SearchContainer.BorderBrush = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#cbd5e1"));
    }
}
